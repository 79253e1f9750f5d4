/*
 * Records one reason a group's comparison is incomplete or uncertain: the group it belongs to, its
 * kind and severity, the replicas it concerns and an optional reason the server gave. Title maps
 * the kind to a short heading. Describe builds the full sentence, passing every replica name
 * through a renderer the caller supplies and the server's reason through a separate text function.
 * For an unknown primary, PrimaryUnknownSentence sorts the replicas into three groups: those whose
 * role could not be read, those that were primary at a read that is now old, and the group's
 * replicas outside the workspace.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentJobVisibility.Core;

/// <summary>
/// A note on a group as a whole: something that keeps its comparison from being complete or sure.
/// </summary>
public sealed class GroupNote
{
    /// <summary>
    /// Only code in this assembly creates notes. The replica list is kept as given, and for most
    /// kinds the sentence reads only its first entry.
    /// </summary>
    internal GroupNote(GroupComparison group, GroupNoteKind kind, FindingSeverity severity,
                       IReadOnlyList<GroupReplica> replicas, string? reason = null)
    {
        Group = group;
        Kind = kind;
        Severity = severity;
        Replicas = replicas;
        Reason = reason;
    }

    public GroupComparison Group { get; }
    public GroupNoteKind Kind { get; }
    public FindingSeverity Severity { get; }
    public IReadOnlyList<GroupReplica> Replicas { get; }

    /// <summary>
    /// What the server said, when it said something that explains the note. Null when there is
    /// nothing to add.
    /// </summary>
    public string? Reason { get; }

    /// <summary>
    /// The discard arm covers every kind not listed, so a kind added to the enum later would show
    /// the heading for a contained group without jobs unless it gets its own arm.
    /// </summary>
    public string Title => Kind switch
    {
        GroupNoteKind.ReplicaNotInWorkspace => "Replica not in the workspace",
        GroupNoteKind.PrimaryUnknown        => "Primary unknown",
        GroupNoteKind.PrimaryConflict       => "Two servers report being primary",
        GroupNoteKind.RoleUnknown           => "Role unknown",
        GroupNoteKind.JobsNotRead           => "Jobs not read",
        GroupNoteKind.StaleData             => "Old data",
        GroupNoteKind.SingleReplica         => "One replica only",
        GroupNoteKind.ReplicaListUnknown    => "Replica list unknown",
        GroupNoteKind.ContainedJobsNotRead  => "Jobs inside the group not read",
        _                                    => "No jobs inside the group",
    };

    /// <summary>
    /// The sentence. The messages embed names; render supplies them, plain by default.
    /// <paramref name="text"/> is applied to the reason the server gave, when there is one.
    /// </summary>
    public string Describe(Func<GroupReplica, string>? name = null, Func<string, string>? text = null)
    {
        // Without a renderer, each replica is shown by its DisplayName. The same function formats
        // single names and the lists built by Plain, so any markup the caller adds is applied the
        // same way everywhere.
        name ??= r => r.DisplayName;
        string Plain(IEnumerable<GroupReplica> replicas) => string.Join(", ", replicas.Select(name));

        // Most kinds describe one replica and read only this first entry. The arms that use it
        // expect the list to hold at least one replica.
        var first = Replicas.Count > 0 ? Replicas[0] : null;

        // A null or empty reason counts as no reason. When no text function is given, the reason
        // is used unchanged. Only the sentence for an unknown replica list uses it, in
        // parentheses.
        string? reason = Reason is { Length: > 0 } r ? (text ?? (x => x))(r) : null;

        // The guarded ReplicaNotInWorkspace arm has to stay above the unguarded one. That way a
        // missing primary gets the sentence about copies being compared only with each other. A
        // missing secondary gets its ModeText in parentheses, and only when ModeText is not empty.
        return Kind switch
        {
            GroupNoteKind.ReplicaNotInWorkspace when first!.IsPrimary =>
                $"{name(first)} is the primary of this group and is not in the workspace: the copies here are " +
                $"compared with each other, not with what runs today. Add it with Add many servers, Availability groups.",
            GroupNoteKind.ReplicaNotInWorkspace =>
                $"{name(first!)}{(first!.ModeText.Length > 0 ? $" ({first.ModeText})" : "")} is not in the workspace, " +
                $"so its jobs are not compared. Add it with Add many servers, Availability groups.",
            GroupNoteKind.PrimaryUnknown => PrimaryUnknownSentence(Plain),
            GroupNoteKind.PrimaryConflict =>
                $"{Plain(Replicas)} each report being the primary. Refresh them; until they agree the findings " +
                $"that depend on the role are left out.",
            GroupNoteKind.RoleUnknown =>
                $"{name(first!)}: its role in this group is unknown (" +
                $"{(first!.ReportedRole is { } role ? $"it reports {role}" : "the role could not be read, VIEW SERVER STATE is needed")}), " +
                $"so nothing is said about jobs that are enabled there.",
            GroupNoteKind.JobsNotRead =>
                $"{name(first!)}: its instance jobs were not read, so it is left out of the comparison and no job " +
                $"counts as missing there.",
            GroupNoteKind.StaleData =>
                $"{name(first!)}: its last refresh failed. Its jobs are those of the last good read, and its role " +
                $"counts as unknown.",
            GroupNoteKind.SingleReplica =>
                $"Only {name(first!)} of this group is in the comparison: there is nothing to compare its jobs with.",
            GroupNoteKind.ReplicaListUnknown =>
                $"The replicas of this group could not be listed" + (reason is null ? "" : $" ({reason})") +
                $": replicas that are not in the workspace cannot be named, and how a replica takes over is unknown.",
            GroupNoteKind.ContainedJobsNotRead =>
                $"The group's own msdb is not read by any server in the workspace, so jobs kept inside the group " +
                $"are not compared with the instance jobs.",
            _ =>
                $"This contained group keeps no jobs in its own msdb: every job compared here " +
                $"({Group.Jobs.Count}) is an instance job, which has to be kept alike on every replica by hand.",
        };
    }

    /// <summary>
    /// Each of the three lists adds its clause only when it is not empty. The replicas outside the
    /// workspace come from all of the group's replicas, not just this note's. Example: A is outside
    /// the workspace and B last read PRIMARY (compared ignoring case) before a refresh failed. The
    /// sentence then names A in parentheses and says B was the primary at its last good read.
    /// </summary>
    private string PrimaryUnknownSentence(Func<IEnumerable<GroupReplica>, string> plain)
    {
        // The pattern { IsStale: false } also rules out replicas with no Source, so a replica that
        // was never read is not reported as having a role that could not be read.
        var unreadable = Replicas.Where(x => x.ReportedRole is null && x.Source is { IsStale: false }).ToList();
        var stale = Replicas.Where(x => x.Source is { IsStale: true } && string.Equals(x.ReportedRole, "PRIMARY", StringComparison.OrdinalIgnoreCase)).ToList();
        var unknown = Group.Replicas.Where(x => !x.InWorkspace).ToList();

        return "No server in the workspace that answers reports being the primary of this group" +
               (unknown.Count > 0 ? $" (not in the workspace: {plain(unknown)})" : "") + ". " +
               "Findings that depend on the role are left out; the differences between the copies are still listed." +
               (stale.Count > 0 ? $" {plain(stale)} was the primary at its last good read, but its refresh failed since." : "") +
               (unreadable.Count > 0 ? $" The role of {plain(unreadable)} could not be read: VIEW SERVER STATE is needed." : "");
    }
}
