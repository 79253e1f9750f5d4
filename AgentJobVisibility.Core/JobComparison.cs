/*
 * Holds one job name's copies across a group's replicas, the copy kept inside the group's own msdb
 * if there is one, and the findings about the job. ReplicaFinding ties a kind and a severity to
 * one job and the replicas it concerns. Its Title gives a heading, changing two of them depending
 * on how replicas take over or whether every replica was compared. Describe turns the finding into
 * a sentence from the group's primary, the job's copies and the finding's replicas. For step
 * findings it asks ReplicaComparer for a reference copy and the step differences against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentJobVisibility.Core;

/// <summary>
/// One job's coverage in a group: which replicas have a copy of it, and the findings about it.
/// </summary>
public sealed class JobComparison
{
    /// <summary>
    /// The copies are kept as given. Findings are not passed in here; they are set afterwards.
    /// </summary>
    internal JobComparison(string name, bool targetsGroup, IReadOnlyList<JobCopy> copies, AgentJob? contained)
    {
        Name = name;
        TargetsGroup = targetsGroup;
        Copies = copies;
        Contained = contained;
    }

    /// <summary>
    /// Code in this assembly sets this after construction. A job with no findings keeps the empty
    /// array, never null.
    /// </summary>
    public IReadOnlyList<ReplicaFinding> Findings { get; internal set; } = Array.Empty<ReplicaFinding>();

    public string Name { get; }

    /// <summary>
    /// Whether the job acts on the group's data: a step of it runs in a database of the group.
    /// </summary>
    public bool TargetsGroup { get; }

    public IReadOnlyList<JobCopy> Copies { get; }

    /// <summary>
    /// The job as it is kept inside the group's own msdb, when there is one with this name.
    /// </summary>
    public AgentJob? Contained { get; }

    /// <summary>
    /// Matches by reference, so the replica passed has to be the same GroupReplica instance held by
    /// the copy. Returns null when that replica has no copy, which Describe uses to tell a missing
    /// copy from a disabled one.
    /// </summary>
    public JobCopy? CopyOn(GroupReplica replica) => Copies.FirstOrDefault(c => ReferenceEquals(c.Replica, replica));
}

/// <summary>
/// A finding about one job in one group. What Replicas holds depends on the kind. For
/// MissingOnReplica and NotOnEveryReplica it holds the replicas without the job. For EnabledDiffers
/// it holds those where the job is disabled. SchedulesDiffer ignores it and lists every copy.
/// </summary>
public sealed class ReplicaFinding
{
    internal ReplicaFinding(
        GroupComparison group,
        JobComparison job,
        ReplicaFindingKind kind,
        FindingSeverity severity,
        IReadOnlyList<GroupReplica> replicas)
    {
        Group = group;
        Job = job;
        Kind = kind;
        Severity = severity;
        Replicas = replicas;
    }

    public GroupComparison Group { get; }
    public JobComparison Job { get; }
    public ReplicaFindingKind Kind { get; }
    public FindingSeverity Severity { get; }
    public IReadOnlyList<GroupReplica> Replicas { get; }

    /// <summary>
    /// MissingOnReplica gets the stronger heading when any listed replica takes over automatically.
    /// DisabledEverywhere says "every replica" only when AllReplicasCompared, that is, when the
    /// replica list is known and every replica not compared can never take over.
    /// </summary>
    public string Title => Kind switch
    {
        ReplicaFindingKind.MissingOnReplica => Replicas.Any(r => r.Takeover == Takeover.Automatic)
            ? "Missing on the failover partner" : "Missing on a replica",
        ReplicaFindingKind.DisabledOnReplica      => "To enable after a failover",
        ReplicaFindingKind.EnabledOnSecondary     => "Enabled on a secondary, no primary check",
        ReplicaFindingKind.DisabledOnPrimary      => "Disabled on the primary, enabled elsewhere",
        ReplicaFindingKind.DisabledEverywhere     => Group.AllReplicasCompared ? "Disabled on every replica" : "Disabled on every compared replica",
        ReplicaFindingKind.NotOnPrimary           => "Not on the primary",
        ReplicaFindingKind.NotOnEveryReplica      => "Not on every replica",
        ReplicaFindingKind.EnabledDiffers         => "Enabled on some replicas only",
        ReplicaFindingKind.SchedulesDiffer        => "Schedules differ",
        ReplicaFindingKind.StepsDiffer            => "Steps differ",
        _                                         => "In the group and on the instance",
    };

    /// <summary>
    /// The sentence for the finding: a message that can be acted on, not a label and a number. Names
    /// are embedded, so render them — in whatever form the report is shown to the person — by passing
    /// a function; without one the plain names are used.
    /// </summary>
    public string Describe(Func<GroupReplica, string>? name = null)
    {
        name ??= r => r.DisplayName;
        var primary = Group.Primary;
        // primaryName labels a replica as the primary in most sentences. thePrimary ends the two
        // sentences whose answer depends on the primary and, when a primary is known, describes it
        // as not compared here.
        var primaryName = primary is null ? "the primary" : name(primary);
        var thePrimary = primary is null ? "the primary, which is unknown here" : $"the primary, {primaryName}, which is not compared here";
        var copies = Job.Copies;

        // List adds each replica's RoleText in parentheses after the name; Names gives bare names.
        // Both join with commas.
        string List(IEnumerable<GroupReplica> replicas) =>
            string.Join(", ", replicas.Select(r => $"{name(r)} ({r.RoleText})"));

        string Names(IEnumerable<GroupReplica> replicas) =>
            string.Join(", ", replicas.Select(name));

        switch (Kind)
        {
            case ReplicaFindingKind.MissingOnReplica:
            {
                var where = List(Replicas);
                // The extra sentence appears only when no step runs in a database of the group,
                // because such a job may be meant to run on the primary's server alone.
                var takeover = Job.TargetsGroup ? ""
                    : " None of its steps runs in a database of the group, so it may belong to the primary's server on purpose.";
                return $"Enabled on {primaryName} (primary); no job of this name on {where}: " +
                       $"after a failover it does not run there.{takeover}";
            }

            case ReplicaFindingKind.DisabledOnReplica:
            {
                // A replica whose copy is disabled goes in the first list. Every other listed
                // replica, including one with no copy, since CopyOn returns null there, is
                // described as having its schedule disabled. Example: B's copy is disabled and C's
                // is enabled, which gives "disabled on B (…); its schedule is disabled on C (…)".
                var disabled = Replicas.Where(r => Job.CopyOn(r) is { Job.Enabled: false }).ToList();
                var scheduleOff = Replicas.Except(disabled).ToList();
                var detail = new List<string>();
                if (disabled.Count > 0)    detail.Add($"disabled on {List(disabled)}");
                if (scheduleOff.Count > 0) detail.Add($"its schedule is disabled on {List(scheduleOff)}");
                return $"Enabled on {primaryName} (primary); {string.Join("; ", detail)}: " +
                       $"it has to be enabled there by hand after a failover.";
            }

            case ReplicaFindingKind.EnabledOnSecondary:
            {
                var list = List(Replicas);
                var sentence = "Enabled with a schedule on " + list +
                               ", works in the group's databases, and no step checks whether the replica is the primary: " +
                               "there it fails or does the work a second time.";

                // Only copies with a recorded last run count. The success sentence is added only
                // when all of them succeeded. The failure sentence is added when any failed. Runs
                // with other outcomes and no failure add nothing.
                var runs = Replicas.Select(r => Job.CopyOn(r)).Where(c => c?.LastRun is not null).ToList();
                if (runs.Count > 0)
                {
                    if (runs.All(c => c!.LastRun!.Outcome == RunOutcome.Succeeded))
                        sentence += " Its last run there succeeded: it may only read, or check the role in a way the tool does not recognise.";
                    else if (runs.Any(c => c!.LastRun!.Outcome == RunOutcome.Failed))
                        sentence += " Its last run there failed.";
                }

                // The primary's own copy is checked only when the primary is one of the compared
                // replicas. Otherwise its copies were not read, and a missing copy would mean
                // nothing.
                if (primary is not null && Group.RolesUsable)
                {
                    var own = Job.CopyOn(primary);
                    if (own is null)
                        sentence += $" There is no copy on {primaryName} (primary).";
                    else if (!own.Job.Enabled)
                        sentence += $" The copy on {primaryName} (primary) is disabled: the switch after a failover may not have been made.";
                }

                return sentence;
            }

            case ReplicaFindingKind.DisabledOnPrimary:
                return $"Disabled on {primaryName} (primary), enabled on {List(Replicas)}. " +
                       $"If the job has to follow the primary, the switch after a failover was not made.";

            case ReplicaFindingKind.DisabledEverywhere:
            {
                // The primary is kept out of the "disabled too" list. There are three possible
                // endings. If every replica was compared, nothing runs the job. Otherwise the
                // sentence names the uncompared replicas that can take over. If there are none,
                // the replica list itself must be unknown, so it says so.
                var idle = Replicas.Where(r => !r.IsPrimary).ToList();
                var notCompared = Group.Replicas.Where(r => !r.IsCompared && r.Takeover != Takeover.Never).ToList();
                return $"Disabled on {primaryName} (primary); " +
                       (idle.Count == 0 ? "no other replica in the comparison has a copy" : $"disabled on {List(idle)} too") +
                       (Group.AllReplicasCompared
                            ? ": nothing runs this job."
                            : notCompared.Count > 0
                                ? $". Not compared: {string.Join(", ", notCompared.Select(name))}; an enabled copy may be there."
                                : ". The replicas of the group could not be listed: an enabled copy may be on one that is not in the workspace.");
            }

            case ReplicaFindingKind.NotOnPrimary:
                // The trailing remark is added only when every copy of the job is disabled.
                return $"On {List(Replicas)}, not on {primaryName} (primary)." +
                       (copies.All(c => !c.Job.Enabled) ? " It is disabled there." : "");

            case ReplicaFindingKind.NotOnEveryReplica:
            {
                // The replicas that have the job come from the copies; the replicas without it
                // come from the finding.
                var where = Names(copies.Select(c => c.Replica));
                var missing = string.Join(", ", Replicas.Select(name));
                return $"On {where}, not on {missing}. Which replica should run it depends on {thePrimary}.";
            }

            case ReplicaFindingKind.EnabledDiffers:
            {
                var yes = Names(copies.Where(c => c.Job.Enabled).Select(c => c.Replica));
                var no = Names(Replicas);
                return $"Enabled on {yes}, disabled on {no}. Which is right depends on {thePrimary}.";
            }

            case ReplicaFindingKind.SchedulesDiffer:
            {
                // Copies are grouped by schedule summary using ordinal comparison, so summaries
                // that differ only in case count as different. Example: A and B share S1 and C has
                // S2, which gives "A, B: S1 · C: S2".
                var parts = copies.GroupBy(c => c.Job.ScheduleSummary, StringComparer.Ordinal)
                                  .Select(g => $"{Names(g.Select(c => c.Replica))}: {g.Key}");
                return string.Join(" · ", parts);
            }

            case ReplicaFindingKind.StepsDiffer:
            {
                // Either the copies have different numbers of steps, or they have the same number
                // and some step reads differently from the reference copy.
                if (copies.Select(c => c.Job.Steps.Count).Distinct().Count() > 1)
                {
                    // Example: A and B have three steps and C has one, which gives "A, B: 3 steps
                    // · C: 1 step".
                    var parts = copies.GroupBy(c => c.Job.Steps.Count)
                                      .Select(g => $"{Names(g.Select(c => c.Replica))}: {g.Key} step{(g.Key == 1 ? "" : "s")}");
                    return string.Join(" · ", parts);
                }

                // With equal step counts, each listed replica's copy is compared with the
                // reference copy, and replicas without a copy are skipped. Only the first
                // difference is quoted. Example: three differences give the first, then "(and 2
                // more)".
                var reference = ReplicaComparer.Reference(Group, Job);
                var differences = new List<string>();
                foreach (var replica in Replicas)
                {
                    var copy = Job.CopyOn(replica);
                    if (copy is null) continue;
                    var steps = ReplicaComparer.StepDifferences(reference!.Job, copy.Job);
                    if (steps.Count > 0)
                        differences.Add($"{name(replica)} against {name(reference!.Replica)}: {steps[0]}" +
                                        (steps.Count > 1 ? $" (and {steps.Count - 1} more)" : ""));
                }
                return string.Join(" · ", differences);
            }

            default:
            {
                // The kind left over: the job exists both inside the group and as an instance job.
                // Each instance copy is shown with its enabled state. The double-work sentence
                // follows Severity being Risk, not a new check of the enabled flags.
                var contained = Job.Contained;
                var instance = string.Join(", ", copies.Select(c => $"{name(c.Replica)} ({(c.Job.Enabled ? "enabled" : "disabled")})"));
                return $"A job of this name is kept inside the group ({(contained is { Enabled: true } ? "enabled" : "disabled")}) " +
                       $"and as an instance job on {instance}." +
                       (Severity == FindingSeverity.Risk ? " Both are enabled: the work may be done twice." : "");
            }
        }
    }
}
