using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentJobVisibility.Core;

/// <summary>
/// The comparison of one availability group: its replicas, which of them is the primary, and the
/// jobs, findings and notes that come out of comparing their copies.
/// </summary>
public sealed class GroupComparison
{
    internal GroupComparison(Guid groupId, string name, bool isContained)
    {
        GroupId = groupId;
        Name = name;
        IsContained = isContained;
    }

    public Guid GroupId { get; }
    public string Name { get; }
    public bool IsContained { get; }

    /// <summary>
    /// The replica list starts empty rather than null. If the list is known and empty,
    /// AllReplicasCompared is true, because All over no replicas is true.
    /// </summary>
    public IReadOnlyList<GroupReplica> Replicas { get; internal set; } = Array.Empty<GroupReplica>();

    /// <summary>
    /// The primary, when exactly one compared replica reports being it. Null when none does, or when
    /// two do — which is a reading to make again, not a failover.
    /// </summary>
    public GroupReplica? Primary { get; internal set; }

    /// <summary>
    /// Whether the roles are known enough for a finding that depends on them: a primary is known and
    /// it is one of the compared replicas.
    /// </summary>
    public bool RolesUsable
    {
        get
        {
            // Primary is read once, so the null check and the IsCompared check see the same
            // replica. A primary that is known but not compared still leaves the roles unusable.
            var p = Primary;
            return p is not null && p.IsCompared;
        }
    }

    /// <summary>
    /// Whether the set of replicas of the group is known complete.
    /// </summary>
    public bool ReplicaListKnown { get; internal set; }

    /// <summary>
    /// Whether every replica a copy can be on is one of those compared. It is when the list is
    /// known and none of the others can take over at all — a replica that can is one that may run a
    /// copy the tool does not see.
    /// </summary>
    public bool AllReplicasCompared =>
        ReplicaListKnown && Replicas.All(r => r.IsCompared || r.Takeover == Takeover.Never);

    public IReadOnlyList<GroupNote> Notes { get; internal set; } = Array.Empty<GroupNote>();
    public IReadOnlyList<JobComparison> Jobs { get; internal set; } = Array.Empty<JobComparison>();
    public IReadOnlyList<ReplicaFinding> Findings { get; internal set; } = Array.Empty<ReplicaFinding>();

    /// <summary>Whether the jobs inside a contained group were read at all.</summary>
    public bool ContainedJobsRead { get; internal set; }

    /// <summary>
    /// How many jobs are inside the group's own msdb.
    /// </summary>
    public int ContainedJobCount { get; internal set; }

    /// <summary>
    /// This filter is lazy. It runs against Replicas each time it is enumerated, so it follows a
    /// later reassignment of the list.
    /// </summary>
    public IEnumerable<GroupReplica> Compared => Replicas.Where(r => r.IsCompared);
}
