using System.Diagnostics.CodeAnalysis;

namespace AgentJobVisibility.Core;

/// <summary>A saved copy of one server's jobs, as it is read for a replica.</summary>
public sealed record ReplicaSource(string DisplayName, ServerSnapshot Snapshot, bool IsStale = false);

/// <summary>
/// One replica of a failover group: its role and modes in the group, and what its copy of the
/// jobs holds.
/// </summary>
public sealed class GroupReplica
{
    /// <summary>
    /// Source starts out null, so until it is set the replica counts as outside the workspace and
    /// DisplayName falls back to ServerName.
    /// </summary>
    internal GroupReplica(string serverName) => ServerName = serverName;

    /// <summary>The server, as the availability group's own view names it.</summary>
    public string ServerName { get; }

    /// <summary>
    /// The copy on the disk, or null when the workspace does not include the server.
    /// </summary>
    public ReplicaSource? Source { get; internal set; }

    /// <summary>Whether there is a copy to read.</summary>
    public bool InWorkspace => Source != null;

    /// <summary>The name as the report uses it: the server's own name for a copy, the replica's name for one without.</summary>
    public string DisplayName => Source?.DisplayName ?? ServerName;

    /// <summary>The role the group gives it.</summary>
    public ReplicaRole Role { get; internal set; }

    /// <summary>True when the copy's own reading of its group disagrees with the group's view of itself.</summary>
    public bool RoleFromOthers { get; internal set; }

    /// <summary>The role this copy reported, for the disagreement above.</summary>
    public string? ReportedRole { get; internal set; }

    /// <summary>How transactions are acknowledged.</summary>
    public ReplicaAvailabilityMode AvailabilityMode { get; internal set; }

    /// <summary>When the group will fail this replica over, given the mode above.</summary>
    public ReplicaFailoverMode FailoverMode { get; internal set; }

    /// <summary>What the analysis makes of the two above together.</summary>
    public Takeover Takeover { get; internal set; }

    /// <summary>False when the copy could not be read at all.</summary>
    public bool JobsRead { get; internal set; }

    /// <summary>True when this is one of the replicas the comparison was asked about.</summary>
    public bool IsCompared { get; internal set; }

    /// <summary>How many jobs it holds.</summary>
    public int JobCount { get; internal set; }

    /// <summary>How many of them are enabled.</summary>
    public int EnabledJobCount { get; internal set; }

    /// <summary>Jobs the primary has which this replica does not.</summary>
    public int MissingJobs { get; internal set; }

    /// <summary>Of those, the ones that are switched off here.</summary>
    public int JobsToEnable { get; internal set; }

    /// <summary>True when this is the one writable copy.</summary>
    public bool IsPrimary => Role == ReplicaRole.Primary;

    /// <summary>For the report.</summary>
    public string RoleText => Role switch
    {
        ReplicaRole.Primary => "primary",
        var role when role == default => "role unknown",
        _ => Takeover switch
        {
            Takeover.Automatic => "automatic failover partner",
            Takeover.Planned => "synchronous, manual failover",
            Takeover.Forced => "asynchronous",
            Takeover.Never => "configuration only",
            _ => "secondary",
        },
    };

    /// <summary>The availability mode and failover mode together, as used in the summary text.</summary>
    public string ModeText
    {
        get
        {
            // A mode not named here gives an empty part, which the join below leaves out.
            var m = AvailabilityMode switch
            {
                ReplicaAvailabilityMode.SynchronousCommit => "synchronous commit",
                ReplicaAvailabilityMode.AsynchronousCommit => "asynchronous commit",
                ReplicaAvailabilityMode.ConfigurationOnly => "configuration only",
                _ => "",
            };
            // An unnamed failover mode also gives an empty part, so the result is an empty string
            // when neither mode is named.
            var f = FailoverMode switch
            {
                ReplicaFailoverMode.Automatic => "automatic failover",
                ReplicaFailoverMode.Manual => "manual failover",
                ReplicaFailoverMode.External => "failover by the cluster manager",
                _ => "",
            };
            // A configuration-only replica shows only its availability mode, whatever its failover
            // mode. Otherwise the two parts are joined, or the failover part stands alone when the
            // availability mode is unnamed. For example, synchronous commit with automatic
            // failover gives "synchronous commit, automatic failover", and configuration only with
            // manual failover gives "configuration only".
            return AvailabilityMode != ReplicaAvailabilityMode.ConfigurationOnly && f.Length > 0
                ? (m.Length > 0 ? m + ", " + f : f)
                : m;
        }
    }
}

/// <summary>One job on one replica: the copy of it there and the outcome of its last run.</summary>
public sealed class JobCopy
{
    /// <summary>
    /// lastRun is null for a job with no run to show on this replica.
    /// </summary>
    internal JobCopy(GroupReplica replica, AgentJob job, JobRun? lastRun, bool targetsGroup)
    {
        Replica = replica;
        Job = job;
        LastRun = lastRun;
        TargetsGroup = targetsGroup;
    }

    /// <summary>The replica it is on.</summary>
    public GroupReplica Replica { get; }

    /// <summary>The job itself, as read from that replica's msdb.</summary>
    public AgentJob Job { get; }

    /// <summary>Its most recent run, if any.</summary>
    public JobRun? LastRun { get; }

    /// <summary>Whether the job targets the group.</summary>
    public bool TargetsGroup { get; }
}
