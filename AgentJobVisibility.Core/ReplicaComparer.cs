/*
 * Groups each snapshot's availability groups by group id, merges the members' replica lists into
 * one row per server, and works out each replica's role and how it could take over from the
 * primary. It then compares the agent jobs read on each comparable replica, recording findings per
 * job and notes per group. Compare gathers the members and drops distributed or unreadable groups,
 * and CompareGroup does the per-group work in stages. The schedule and step helpers at the end
 * decide when two copies of a job count as the same.
 */
using AgentJobVisibility.Core.Msdb;

namespace AgentJobVisibility.Core;

/// <summary>
/// Builds the cross-replica comparison from the per-replica snapshots. The latest-run lookup
/// is injected by the caller.
/// </summary>
public static class ReplicaComparer
{
    /// <summary>
    /// Members keep the order in which the servers are given, and that order decides which member's
    /// group name and which replica listing win later. A null latestRun leaves every copy's last
    /// run unknown, which makes any enabled-on-secondary finding count as Risk.
    /// </summary>
    public static IReadOnlyList<GroupComparison> Compare(
        IReadOnlyList<ReplicaSource> servers, Func<JobKey, JobRun?>? latestRun = null)
    {
        // Keyed by group id, so groups reported without an id are never collected.
        var byGroup = new Dictionary<Guid, List<(ReplicaSource Server, AvailabilityGroupInfo Group)>>();
        foreach (var server in servers)
            // A contained session is excluded here: it sees the group from inside. Its jobs are
            // read separately, attributed to the group.
            if (!server.Snapshot.IsContainedSession)
                foreach (var group in server.Snapshot.AvailabilityGroups)
                    if (group.GroupId is { } id)
                    {
                        // Deduplication relies on Same, so a snapshot with a blank server name is
                        // never treated as a repeat, and each of its reports is added.
                        if (!byGroup.TryGetValue(id, out var members))
                            byGroup[id] = members = [];
                        // The same server reporting the group more than once is kept once.
                        if (!members.Any(m => Same(m.Server.Snapshot.ServerName, server.Snapshot.ServerName)))
                            members.Add((server, group));
                    }

        // Ordering by name and then by id keeps the output stable when two groups share a name.
        return byGroup
            // Distributed groups, and groups whose replica list could be read nowhere, are left out.
            .Where(kv => !Distributed(kv.Value))
            .Select(kv => CompareGroup(kv.Key, kv.Value, servers, latestRun))
            .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.GroupId)
            .ToList();
    }

    /// <summary>
    /// Trimmed, case-insensitive comparison of two server names; a blank first name matches nothing.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>A distributed group, or one whose replica list no member could read.</summary>
    internal static bool Distributed(List<(ReplicaSource Server, AvailabilityGroupInfo Group)> group) =>
        group.Any(m => m.Group.IsDistributed)
        || group.All(m => m.Group.Replicas.Count == 0
            && !string.IsNullOrWhiteSpace(m.Server.Snapshot.ReplicaListError)
            && AgentReader.MajorVersion(m.Server.Snapshot.ProductVersion) >= 13);

    /// <summary>A replica whose data is current rather than last-known.</summary>
    internal static bool Reported(GroupReplica r) => !r.Source.IsStale;

    /// <summary>
    /// Role strings compare case-insensitively, and a null reported role matches no role.
    /// </summary>
    internal static bool HasRole(GroupReplica r, string role) =>
        string.Equals(r.ReportedRole, role, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The stages must run in order: rows and their sources are placed before the primary is
    /// chosen, roles before takeover, takeover before IsCompared, and all job findings before the
    /// per-replica counts and group notes that read them.
    /// </summary>
    private static GroupComparison CompareGroup(Guid id,
        List<(ReplicaSource Server, AvailabilityGroupInfo Group)> members,
        IReadOnlyList<ReplicaSource> servers, Func<JobKey, JobRun?>? latestRun)
    {
        // The group takes its name from the first member, but it counts as contained if any member
        // says so.
        var group = new GroupComparison(id, members[0].Group.Name,
            members.Any(m => m.Group.IsContained));
        var notes = new List<GroupNote>();

        // Collects group-level notes, which are sorted only at the end.
        void Note(GroupNoteKind kind, FindingSeverity severity, IEnumerable<GroupReplica> about, string? reason = null) =>
            notes.Add(new GroupNote(group, kind, severity, about.ToList(), reason));

        // One replica per listed server.
        var replicas = new List<GroupReplica>();
        // Rows come from the union of all members' replica lists. When several members list one
        // server, the first listing's availability and failover modes are kept.
        foreach (var listed in members.SelectMany(m => m.Group.Replicas))
            if (!replicas.Any(r => Same(r.ServerName, listed.ServerName)))
                replicas.Add(new GroupReplica(listed.ServerName)
                {
                    AvailabilityMode = listed.AvailabilityMode,
                    FailoverMode = listed.FailoverMode,
                });
        // The list counts as known only if at least one member listed a replica. This later
        // decides whether an unmatched claimed primary gets a row of its own.
        group.ReplicaListKnown = replicas.Count > 0;

        // Maps each placed row to the group info its reporter gave. It is used for primary claims
        // and for the group name that a job's targets are matched against.
        var infoOf = new Dictionary<GroupReplica, AvailabilityGroupInfo>();
        // Reporters whose own server name matches no listed replica.
        var unplaced = new List<(ReplicaSource Source, AvailabilityGroupInfo Info)>();

        // Binds a reporting snapshot to a row. JobsRead is true when the snapshot has at least one
        // job source outside a contained group that did not fail, so a snapshot whose only
        // readable source is a contained group's counts as not read.
        void Place(GroupReplica replica, ReplicaSource source, AvailabilityGroupInfo info)
        {
            replica.Source = source;
            replica.ReportedRole = info.LocalRole;
            replica.JobsRead = source.Snapshot.Sources.Any(
                s => !s.IsContainedAg && !source.Snapshot.FailedSources.Contains(s.Database));
            infoOf[replica] = info;
        }

        // First pass: the reports about servers as the lists name them.
        foreach (var (source, info) in members)
            if (replicas.FirstOrDefault(r => r.Source is null && Same(r.ServerName, source.Snapshot.ServerName)) is { } own)
                Place(own, source, info);
            else
                unplaced.Add((source, info));

        // Second: the rest, matched by their agent server name, or added as rows of their own.
        foreach (var (source, info) in unplaced)
        {
            // Only rows not yet bound are eligible, so two reporters never share a row. A reporter
            // matching neither name becomes a row with no listed availability or failover mode.
            var listed = replicas.FirstOrDefault(r => r.Source is null
                && Same(r.ServerName, source.Snapshot.AgentServerName));
            if (listed is null)
                replicas.Add(listed = new GroupReplica(source.Snapshot.ServerName));
            Place(listed, source, info);
        }

        // Only workspace rows take part in self-reported roles and in primary claims.
        var workspaceReplicas = replicas.Where(r => r.InWorkspace).ToList();
        // A stale reporter's PRIMARY is not counted here.
        var reported = workspaceReplicas.Where(r => Reported(r) && HasRole(r, "PRIMARY")).ToList();
        // Sort rank: the primary first, then by how readily a replica can take over, with Never
        // and anything else last.
        static int Order(GroupReplica r) => r.IsPrimary ? 0 : r.Takeover switch {
            Takeover.Automatic => 1, Takeover.Planned => 2, Takeover.Forced => 3, Takeover.Unknown => 4, _ => 5 };

        // roleKnown records that replicas did answer even though no single primary came out. When
        // roleRead is false, other rows are not inferred to be secondaries.
        GroupReplica? primary = null;
        var roleKnown = false;
        var roleRead = true;

        // There are three cases, by the count of current self-declared primaries: one becomes the
        // primary; several are a conflict and leave no primary; none falls back to the names
        // others claim.
        if (reported.Count == 1)
            primary = reported[0];
        else if (reported.Count > 1)
        {
            roleKnown = true; // answered, even though the answers disagree
            Note(GroupNoteKind.PrimaryConflict, FindingSeverity.Attention, reported);
        }
        else
        {
            // No replica reports itself primary: take the primary the others name, together
            // with the servers whose contained session belongs to this group.
            var claims = workspaceReplicas.Where(Reported)
                .Select(r => infoOf[r].PrimaryReplica)
                .Concat(servers.Where(s => s.Snapshot.ContainedGroupId == id && !s.IsStale)
                    .Select(s => s.Snapshot.ServerName))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Only a single distinct claim is acted on. Two different names, or none, leave the
            // primary unresolved.
            if (claims.Count == 1)
            {
                // A claim can match a listed name, or either of the names its placed reporter
                // gave.
                var claimed = replicas.FirstOrDefault(r =>
                    Same(r.ServerName, claims[0])
                    || r.Source is { } cs && (Same(cs.Snapshot.ServerName, claims[0])
                                              || Same(cs.Snapshot.AgentServerName, claims[0])));
                if (claimed is null && !group.ReplicaListKnown)
                {
                    // Without a replica list the claimed primary gets a row of its own, and the
                    // other rows are not inferred to be secondaries.
                    replicas.Add(claimed = new GroupReplica(claims[0]));
                    roleRead = false;
                }
                if (claimed is not null)
                {
                    // A current workspace replica that reported a role for itself is not
                    // overridden by others' claims. So if the claimed replica reports SECONDARY,
                    // the group is left without a primary.
                    if (!claimed.InWorkspace || !Reported(claimed) || claimed.ReportedRole is null)
                    {
                        primary = claimed;
                        // RoleFromOthers is false only when the claimed row's own, possibly stale,
                        // role already said PRIMARY.
                        primary.RoleFromOthers = !HasRole(claimed, "PRIMARY");
                    }
                }
            }
        }

        group.Primary = primary;

        // Roles are set in priority order: the chosen primary, then Unknown for stale workspace
        // rows, then Secondary for current rows that report it. Next, rows that reported nothing
        // are inferred Secondary once a primary is known and the list was read. A current row
        // reporting any other role stays Unknown.
        foreach (var replica in replicas)
            if (ReferenceEquals(replica, primary))
                replica.Role = ReplicaRole.Primary;
            else if (replica.InWorkspace && !Reported(replica))
                replica.Role = ReplicaRole.Unknown;
            else if (replica.InWorkspace && HasRole(replica, "SECONDARY"))
                replica.Role = ReplicaRole.Secondary;
            else if (replica.ReportedRole is null && primary is not null && roleRead)
            {
                replica.Role = ReplicaRole.Secondary;
                replica.RoleFromOthers = true;
            }
            else
                replica.Role = ReplicaRole.Unknown;

        // How each replica could take over from the primary.
        foreach (var replica in replicas.Where(r => !r.IsPrimary))
            replica.Takeover =
                replica.AvailabilityMode == ReplicaAvailabilityMode.ConfigurationOnly ? Takeover.Never
                : primary is null || primary.AvailabilityMode == ReplicaAvailabilityMode.Unknown
                    || replica.AvailabilityMode == ReplicaAvailabilityMode.Unknown ? Takeover.Unknown
                : replica.AvailabilityMode == ReplicaAvailabilityMode.AsynchronousCommit
                  || primary.AvailabilityMode == ReplicaAvailabilityMode.AsynchronousCommit ? Takeover.Forced
                : replica.FailoverMode == ReplicaFailoverMode.Unknown
                  || primary.FailoverMode == ReplicaFailoverMode.Unknown ? Takeover.Unknown
                : replica.FailoverMode == ReplicaFailoverMode.Manual
                  || primary.FailoverMode == ReplicaFailoverMode.Manual ? Takeover.Planned
                : Takeover.Automatic;

        // Takeover, set just above for non-primary rows, looks at both ends. ConfigurationOnly
        // gives Never; after that, an unknown or asynchronous commit mode on either side decides
        // before failover mode is looked at. For example, a synchronous automatic replica with a
        // synchronous manual primary gets Planned, while either side asynchronous gives Forced.
        // Rows then sort by rank, workspace rows before others, then by name.
        replicas = replicas.OrderBy(Order).ThenBy(r => r.InWorkspace ? 0 : 1)
            .ThenBy(r => r.ServerName, StringComparer.OrdinalIgnoreCase).ToList();
        group.Replicas = replicas;
        // A replica is compared only if it is in the workspace, its jobs were read, and its
        // takeover is not Never. The copies built below follow this sorted order.
        foreach (var replica in replicas)
            replica.IsCompared = replica.InWorkspace && replica.JobsRead && replica.Takeover != Takeover.Never;

        var compared = replicas.Where(r => r.IsCompared).ToList();
        // Each compared replica's jobs are grouped by name case-insensitively; when a name
        // repeats, the first job read wins.
        var jobsOf = compared.ToDictionary(r => r, r => r.Source!.Snapshot.Jobs
            .Where(j => !j.Source.IsContainedAg) // contained-AG jobs are compared at group level below
            .GroupBy(j => j.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase));

        // The group's own jobs, read from a session that read this group's job source.
        Dictionary<string, AgentJob>? contained = null;
        // Contained jobs come from the first server with a readable source for this group. That
        // server need not be a member, since contained sessions were left out of the members.
        if (group.IsContained)
            if (servers.FirstOrDefault(s => s.Snapshot.Sources.Any(src => src.AvailabilityGroupId == id
                    && !s.Snapshot.FailedSources.Contains(src.Database))) is { } session)
            {
                // Duplicate names in the contained source also keep the first job.
                contained = session.Snapshot.Jobs
                    .Where(j => j.Source.AvailabilityGroupId == id)
                    .GroupBy(j => j.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                group.ContainedJobsRead = true;
                group.ContainedJobCount = contained.Count;
            }

        var rolesUsable = group.RolesUsable;

        var jobs = new List<JobComparison>();
        // Each job name seen on any compared replica, taken once, in case-insensitive order.
        foreach (var name in compared.SelectMany(r => jobsOf[r].Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            var copies = new List<JobCopy>();
            // TargetsGroup matches the job's target list against the group name as that particular
            // replica reported it.
            foreach (var replica in compared)
                if (jobsOf[replica].TryGetValue(name, out var found))
                    copies.Add(new JobCopy(replica, found, latestRun?.Invoke(found.Key),
                        found.TargetAvailabilityGroups.Contains(infoOf[replica].Name,
                            StringComparer.OrdinalIgnoreCase)));

            var targetsGroup = copies.Any(c => c.TargetsGroup);
            // A job with no target groups on any copy is kept with targetsGroup false. A job aimed
            // only at other groups is dropped and never counted.
            if (!targetsGroup)
            {
                if (copies.Any(c => c.Job.TargetAvailabilityGroups.Count > 0))
                    // Aimed at other availability groups only: not this group's job.
                    continue;
            }

            // The job is named as on the first copy in replica order.
            var job = new JobComparison(copies[0].Job.Name, targetsGroup, copies,
                contained?.GetValueOrDefault(name));
            var findings = new List<ReplicaFinding>();
            void Find(ReplicaFindingKind kind, FindingSeverity severity, IEnumerable<GroupReplica> about) =>
                findings.Add(new ReplicaFinding(group, job, kind, severity, about.ToList()));

            // Compared non-primary replicas that lack this job; the primary itself is never
            // counted as missing.
            var missing = compared.Where(r => !r.IsPrimary && job.CopyOn(r) is null).ToList();

            // An enabled job of the group itself takes the place of the primary checks.
            if (job.Contained is not { Enabled: true })
            {
                // With a usable primary, the state of the primary's copy (enabled, disabled or
                // absent) decides which checks run.
                if (rolesUsable)
                {
                    var onPrimary = job.CopyOn(primary);
                    var others = copies.Where(c => !c.Replica.IsPrimary).ToList();
                    if (onPrimary is { Job.Enabled: true })
                    {
                        if (missing.Count > 0)
                        {
                            // Missing copies are Risk when an automatic failover partner lacks
                            // them, and Attention otherwise. A job not aimed at this group drops
                            // one severity value lower.
                            var severity = missing.Any(r => r.Takeover == Takeover.Automatic)
                                ? FindingSeverity.Risk : FindingSeverity.Attention;
                            Find(ReplicaFindingKind.MissingOnReplica, targetsGroup ? severity : severity - 1, missing);
                        }
                        // A copy needs enabling if it is disabled, or if its schedules have all
                        // lapsed while the primary's copy still has active ones.
                        var toEnable = others.Where(c => NeedsEnabling(onPrimary.Job, c.Job))
                            .Select(c => c.Replica).ToList();
                        if (toEnable.Count > 0)
                            Find(ReplicaFindingKind.DisabledOnReplica,
                                toEnable.Any(r => r.Takeover == Takeover.Automatic)
                                    ? FindingSeverity.Attention : FindingSeverity.Note,
                                toEnable);
                    }
                    else if (onPrimary is not null)
                    {
                        var enabled = others.Where(c => c.Job.Enabled).ToList();
                        // A job that is off on the primary and on every other copy is Attention
                        // only when it targets this group and every replica was compared.
                        if (enabled.Count == 0)
                            // Off on the primary and everywhere else.
                            Find(ReplicaFindingKind.DisabledEverywhere,
                                targetsGroup && group.AllReplicasCompared
                                    ? FindingSeverity.Attention : FindingSeverity.Note,
                                copies.Select(c => c.Replica));
                        else
                        {
                            // Copies enabled elsewhere while off on the primary. Those already
                            // unguarded on a secondary are left to the EnabledOnSecondary check
                            // below.
                            var stale = enabled.Where(c => !IsUnguardedOnSecondary(c))
                                .Select(c => c.Replica).ToList();
                            if (stale.Count > 0)
                                Find(ReplicaFindingKind.DisabledOnPrimary, FindingSeverity.Attention, stale);
                        }
                    }
                    else
                        Find(ReplicaFindingKind.NotOnPrimary, FindingSeverity.Note, copies.Select(c => c.Replica));
                }
                else
                {
                    // Without a usable primary, only presence and the enabled flag are compared.
                    var absent = compared.Where(r => job.CopyOn(r) is null).ToList();
                    // Without a usable primary, the primary's row is checked for absence like any
                    // other replica.
                    if (absent.Count > 0)
                        Find(ReplicaFindingKind.NotOnEveryReplica,
                            targetsGroup ? FindingSeverity.Attention : FindingSeverity.Note, absent);
                    // EnabledDiffers lists only the replicas holding the disabled copies.
                    if (copies.Any(c => c.Job.Enabled) && copies.Any(c => !c.Job.Enabled))
                        Find(ReplicaFindingKind.EnabledDiffers, FindingSeverity.Note,
                            copies.Where(c => !c.Job.Enabled).Select(c => c.Replica));
                }
            }

            // Runs whatever the primary state, including for enabled contained jobs. The finding
            // is Attention only if every unguarded copy's last run succeeded; an unknown or failed
            // last run makes it Risk.
            var unguarded = copies.Where(IsUnguardedOnSecondary).ToList();
            if (unguarded.Count > 0)
                Find(ReplicaFindingKind.EnabledOnSecondary,
                    unguarded.All(c => c.LastRun is { Outcome: RunOutcome.Succeeded })
                        ? FindingSeverity.Attention : FindingSeverity.Risk,
                    unguarded.Select(c => c.Replica));

            if (copies.Count > 1)
            {
                // Copies are measured against the primary's copy where roles are usable, and
                // against the first copy otherwise. The reference copy itself never appears in the
                // difference lists.
                var reference = Reference(group, job);
                var schedulesDiffer = copies
                    .Where(c => !ReferenceEquals(c, reference) && !SameSchedules(reference.Job, c.Job))
                    .Select(c => c.Replica).ToList();
                if (schedulesDiffer.Count > 0)
                    Find(ReplicaFindingKind.SchedulesDiffer, FindingSeverity.Attention, schedulesDiffer);

                var stepsDiffer = copies
                    .Where(c => !ReferenceEquals(c, reference) && StepDifferences(reference.Job, c.Job).Count > 0)
                    .ToList();
                // Note when every differing copy differs only in step names, and Attention
                // otherwise.
                if (stepsDiffer.Count > 0)
                    Find(ReplicaFindingKind.StepsDiffer,
                        stepsDiffer.All(c => OnlyStepNamesDiffer(reference.Job, c.Job))
                            ? FindingSeverity.Note : FindingSeverity.Attention,
                        stepsDiffer.Select(c => c.Replica));
            }

            // A job present both in the contained group and on the instances is Risk when the
            // contained job and some instance copy are both enabled, and Attention otherwise.
            if (job.Contained is { } containedJob)
                Find(ReplicaFindingKind.ContainedAndInstance,
                    !containedJob.Enabled || !copies.Any(c => c.Job.Enabled)
                        ? FindingSeverity.Attention : FindingSeverity.Risk,
                    copies.Select(c => c.Replica));

            job.Findings = findings;
            jobs.Add(job);
        }
        group.Jobs = jobs;

        // Worse outcomes first, kinds of one outcome beside each other.
        group.Findings = jobs.SelectMany(j => j.Findings)
            .OrderByDescending(f => f.Severity).ThenBy(f => f.Kind)
            .ThenBy(f => f.Job.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // Counts cover only the jobs kept above. MissingJobs counts findings, at most one per job,
        // whichever of the two missing kinds applies.
        foreach (var r in compared)
        {
            var onIt = jobs.Select(j => j.CopyOn(r)).Where(c => c is not null).ToList();
            r.JobCount = onIt.Count;
            r.EnabledJobCount = onIt.Count(c => c!.Job.Enabled);
            r.MissingJobs = group.Findings.Count(f =>
                (f.Kind is ReplicaFindingKind.MissingOnReplica or ReplicaFindingKind.NotOnEveryReplica)
                && f.Replicas.Contains(r));
            r.JobsToEnable = group.Findings.Count(f =>
                f.Kind == ReplicaFindingKind.DisabledOnReplica && f.Replicas.Contains(r));
        }
        // Configuration-only rows are never noted as missing from the workspace.
        foreach (var r in replicas.Where(r => !r.InWorkspace && r.Takeover != Takeover.Never))
            Note(GroupNoteKind.ReplicaNotInWorkspace,
                // Attention for the primary or an automatic failover partner.
                r.IsPrimary || r.Takeover == Takeover.Automatic ? FindingSeverity.Attention : FindingSeverity.Note, [r]);
        foreach (var r in workspaceReplicas.Where(r => !r.JobsRead))
            Note(GroupNoteKind.JobsNotRead, FindingSeverity.Attention, [r]);
        foreach (var r in workspaceReplicas.Where(r => r.Source is { IsStale: true }))
            Note(GroupNoteKind.StaleData, FindingSeverity.Attention, [r]);

        // PrimaryUnknown is skipped on a conflict, which already has a note of its own.
        if (primary is null && !roleKnown)
            Note(GroupNoteKind.PrimaryUnknown, FindingSeverity.Attention,
                workspaceReplicas.Where(r => r.Role == ReplicaRole.Unknown));

        // Only current rows whose reported role gave no usable answer.
        if (primary is not null)
            foreach (var r in workspaceReplicas.Where(r => r.Role == ReplicaRole.Unknown && Reported(r)))
                Note(GroupNoteKind.RoleUnknown, FindingSeverity.Attention, [r]);

        // With a single compared replica there is nothing to compare its jobs against.
        if (compared.Count == 1)
            Note(GroupNoteKind.SingleReplica, FindingSeverity.Note, compared);

        // Carries the first non-blank replica-list error among the members as the reason.
        if (!group.ReplicaListKnown)
            Note(GroupNoteKind.ReplicaListUnknown, FindingSeverity.Note, [],
                members.Select(m => m.Server.Snapshot.ReplicaListError).FirstOrDefault(e => !string.IsNullOrWhiteSpace(e)));

        if (group.IsContained)
        {
            // ContainedGroupWithoutJobs is raised only when instance jobs exist while the group
            // holds none.
            if (!group.ContainedJobsRead)
                Note(GroupNoteKind.ContainedJobsNotRead, FindingSeverity.Note, []);
            else if (group.ContainedJobCount == 0 && jobs.Count > 0)
                Note(GroupNoteKind.ContainedGroupWithoutJobs, FindingSeverity.Note, []);
        }

        // Worst first, like the findings, ties in kind order.
        group.Notes = notes.OrderByDescending(n => n.Severity).ThenBy(n => n.Kind).ToList();
        return group;
    }

    /// <summary>
    /// Falls back to the first copy in replica order when roles are unusable or the primary has no
    /// copy.
    /// </summary>
    internal static JobCopy Reference(GroupComparison group, JobComparison job) =>
        group.RolesUsable ? job.CopyOn(group.Primary) ?? job.Copies[0] : job.Copies[0];

    /// <summary>Enabled and scheduled on a secondary, for this group, with neither AG awareness
    /// nor a primary guard.</summary>
    private static bool IsUnguardedOnSecondary(JobCopy c) =>
        c.Replica is { Role: ReplicaRole.Secondary } && c.Job.Enabled && c.Job.HasActiveSchedule
        && c.TargetsGroup
        && !c.Job.IsAgAware && !c.Job.HasPrimaryGuard;

    /// <summary>A copy needs enabling when it is disabled, or — where the primary's copy still has
    /// scheduled runs — has schedules that have all lapsed.</summary>
    private static bool NeedsEnabling(AgentJob onPrimary, AgentJob copy) =>
        !copy.Enabled || onPrimary.HasActiveSchedule && copy.Schedules.Count > 0 && !copy.HasActiveSchedule;

    /// <summary>The structural identity of a schedule, for comparing copies of a job: the start
    /// date counts where the schedule recurs at an interval above one, the end date where set.</summary>
    internal static string ScheduleKey(JobSchedule s)
    {
        // Starts from the description; two schedules with equal keys count as the same.
        var key = s.Description;
        // True when a schedule repeats every N days, weeks or months with N above one. With such
        // an interval the start date decides which days come up, so it joins the key. A daily
        // schedule with an interval of one ignores the start date.
        var recurs = s.Frequency switch
        {
            ScheduleFrequency.Daily => s.FreqInterval > 1,
            ScheduleFrequency.Weekly or ScheduleFrequency.Monthly or ScheduleFrequency.MonthlyRelative =>
                s.FreqRecurrenceFactor > 1,
            _ => false,
        };
        if (recurs)
            key += $" from {s.ActiveStartDate}";
        // An end date of 0 or below, or of 99991231 and above, is treated as unset and left out of
        // the key.
        if (s.ActiveEndDate is > 0 and < 99991231)
            key += $" until {s.ActiveEndDate}";
        return key;
    }

    /// <summary>Whether two job copies run on the same schedules.</summary>
    internal static bool SameSchedules(AgentJob a, AgentJob b)
    {
        // Keys are sorted, so the order of schedules on a job does not matter; duplicate keys
        // still count twice.
        static List<string> Keys(AgentJob job, bool enabledOnly) => job.Schedules
            .Where(s => !enabledOnly || s.Enabled)
            .Select(ScheduleKey)
            .OrderBy(k => k, StringComparer.Ordinal)
            .ToList();

        // Equal full sets match, including two jobs with no schedules. Otherwise only equal
        // non-empty enabled sets match, so differing disabled schedules are ignored, but two jobs
        // whose schedules are all disabled and differ do not match.
        return Keys(a, false).SequenceEqual(Keys(b, false))
            // Otherwise the same non-empty set of enabled schedules.
            || (Keys(a, true) is { Count: > 0 } enabled && enabled.SequenceEqual(Keys(b, true)));
    }

    /// <summary>How two copies of a job differ step by step.</summary>
    internal static List<string> StepDifferences(AgentJob reference, AgentJob copy)
    {
        var differences = new List<string>();
        // A different step count short-circuits: 1 step against 3 yields only "1 step instead of
        // 3", with no per-step checks.
        if (reference.Steps.Count != copy.Steps.Count)
        {
            differences.Add($"{copy.Steps.Count} step{(copy.Steps.Count == 1 ? "" : "s")} instead of {reference.Steps.Count}");
            return differences;
        }
        // Steps are paired by position, not by StepId, so one inserted step shows up as
        // differences in every later step.
        for (var i = 0; i < reference.Steps.Count; i++)
        {
            var a = reference.Steps[i];
            var b = copy.Steps[i];
            var at = $"step {a.StepId}";
            if (a.StepId != b.StepId)
                differences.Add($"{at} is numbered {b.StepId}");
            if (!string.Equals(a.Subsystem, b.Subsystem, StringComparison.OrdinalIgnoreCase))
                differences.Add($"{at} is another kind of step");
            // A null database counts as equal to an empty one.
            if (!string.Equals(a.Database ?? "", b.Database ?? "", StringComparison.OrdinalIgnoreCase))
                differences.Add($"{at} runs in another database");
            if (a.IsPrimaryGuard != b.IsPrimaryGuard || a.IsAgAware != b.IsAgAware)
                differences.Add($"{at} checks the replica role on one copy only");
            if (a.IsBackupFull != b.IsBackupFull || a.IsBackupLog != b.IsBackupLog
                || a.IsIndex != b.IsIndex || a.IsIntegrity != b.IsIntegrity || a.IsStatistics != b.IsStatistics)
                differences.Add($"{at} does another kind of work");
            // Names are trimmed and compared case-insensitively. The ending of this message is
            // what OnlyStepNamesDiffer matches on.
            if (!string.Equals(a.Name.Trim(), b.Name.Trim(), StringComparison.OrdinalIgnoreCase))
                differences.Add($"{at} has another name");
        }
        return differences;
    }

    /// <summary>
    /// Matches on message text, so rewording the name message in StepDifferences changes
    /// severities. An empty difference list would also pass here, but callers only pass copies that
    /// have differences.
    /// </summary>
    private static bool OnlyStepNamesDiffer(AgentJob reference, AgentJob copy) =>
        StepDifferences(reference, copy).All(d => d.EndsWith("has another name", StringComparison.Ordinal));
}
