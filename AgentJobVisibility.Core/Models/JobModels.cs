namespace AgentJobVisibility.Core;

/// <summary>A maintenance job as msdb knows it.</summary>
public sealed class AgentJob
{
    public string Server { get; init; } = "";
    public JobSource Source { get; init; } = JobSource.Instance;
    public Guid JobId { get; init; }
    public string Name { get; init; } = "";
    public bool Enabled { get; init; }
    public string? Description { get; init; }
    public string? Category { get; init; }
    public string? Owner { get; init; }
    public DateTime DateCreated { get; init; }
    public DateTime DateModified { get; init; }
    public List<JobStep> Steps { get; init; } = new();
    public List<JobSchedule> Schedules { get; init; } = new();

    /// <summary>Availability groups the job targets.</summary>
    public List<string> TargetAvailabilityGroups { get; } = [];

    /// <summary>
    /// Source supplies the database part, so the same JobId under two sources gives two keys.
    /// </summary>
    public JobKey Key => new JobKey(Server, Source.Database, JobId);

    /// <summary>False when the job runs on some other replica.</summary>
    public bool RunsOnThisReplica { get; set; } = true;

    public bool HasActiveSchedule => Schedules.Any(s => s.Enabled);

    /// <summary>Soonest upcoming start among enabled schedules, or null if none.</summary>
    public DateTime? NextRun =>
        Schedules.Where(s => s.Enabled && s.NextRun > DateTime.MinValue).Select(s => s.NextRun).Min();

    /// <summary>
    /// The soonest start strictly after <paramref name="now"/>. Unlike
    /// <see cref="NextRun"/>, this projects past any stale <c>NextRun</c>.
    /// </summary>
    public DateTime? NextRunAfter(DateTime now)
    {
        // A disabled job has no next run even when its schedules are enabled.
        if (!Enabled)
        {
            return null;
        }

        DateTime? earliest = null;
        foreach (var schedule in Schedules)
        {
            if (!schedule.Enabled)
            {
                continue;
            }

            // A stored NextRun still in the future is used as is, skipping the expansion below
            var candidate = schedule.NextRun is { } stored && stored > now
                ? stored
                : ScheduleExpander.Next(schedule, now, 400);
            // Schedules the expander cannot place are skipped; on equal starts the first schedule
            // wins.
            if (candidate is { } start && (earliest is null || start < earliest))
            {
                earliest = start;
            }
        }

        return earliest;
    }

    /// <summary>
    /// Disabled schedules still appear, marked; only an empty list reads as not scheduled.
    /// </summary>
    public string ScheduleSummary => Schedules.Count == 0
        ? "Not scheduled"
        : string.Join("; ", Schedules.Select(s => s.Enabled ? s.Description : s.Description + " (disabled)"));

    public JobKind Kind
    {
        get
        {
            // The first matching test in this order wins: a job with both a full backup step and
            // an integrity step is BackupFull.
            if (Steps.Any(s => s.IsBackupFull)) return JobKind.BackupFull;
            if (Steps.Any(s => s.IsBackupLog)) return JobKind.BackupLog;
            if (Steps.Any(s => s.IsIntegrity)) return JobKind.Integrity;
            if (Steps.Any(s => s.IsIndex)) return JobKind.Index;
            if (Steps.Any(s => s.IsStatistics)) return JobKind.Statistics;
            return JobKind.Other;
        }
    }

    public bool IsAgAware => Steps.Any(s => s.IsAgAware);

    public bool HasPrimaryGuard => Steps.Any(s => s.IsPrimaryGuard);

    /// <summary>Deep copy - the edit dialog mutates a candidate until Save, and that must
    /// not leak into the list it was opened from. Everything is an owned value (strings,
    /// init-only objects), so member-wise copies in the target's collections are sufficient.</summary>
    public AgentJob Clone()
    {
        // TargetAvailabilityGroups has no setter, so it and the other lists are filled by AddRange
        // below; the copy's lists are new, so adding or removing entries never touches the
        // original's lists.
        var copy = new AgentJob
        {
            Server = Server,
            Source = Source,
            JobId = JobId,
            Name = Name,
            Enabled = Enabled,
            Description = Description,
            Category = Category,
            Owner = Owner,
            DateCreated = DateCreated,
            DateModified = DateModified,
            RunsOnThisReplica = RunsOnThisReplica,
        };
        copy.Steps.AddRange(Steps);
        copy.Schedules.AddRange(Schedules);
        copy.TargetAvailabilityGroups.AddRange(TargetAvailabilityGroups);
        return copy;
    }
}

/// <summary>Identity of a job: server, source database and job id.</summary>
public readonly record struct JobKey(string Server, string SourceDatabase, Guid JobId) : IComparable<JobKey>
{
    public int CompareTo(JobKey other)
    {
        // Server and database compare case-insensitively while the record's generated Equals is
        // ordinal, so two keys differing only in case compare as 0 yet are not equal.
        var order = string.Compare(Server, other.Server, StringComparison.OrdinalIgnoreCase);
        if (order != 0)
        {
            return order;
        }

        order = string.Compare(SourceDatabase, other.SourceDatabase, StringComparison.OrdinalIgnoreCase);
        // The JobId decides only when server and database tie.
        return order != 0 ? order : JobId.CompareTo(other.JobId);
    }
}

public sealed class JobStep
{
    public int StepId { get; init; }
    public string Name { get; init; } = "";
    public string Subsystem { get; init; } = "";
    public string? Database { get; init; }       // target DB when parseable from the command
    public bool IsBackupFull { get; init; }
    public bool IsBackupLog { get; init; }
    public bool IsIndex { get; init; }
    public bool IsIntegrity { get; init; }
    public bool IsStatistics { get; init; }
    public bool IsAgAware { get; init; }
    public bool IsPrimaryGuard { get; init; }
}

public sealed class JobSchedule
{
    public int ScheduleId { get; init; }
    public string Name { get; init; } = "";
    public bool Enabled { get; init; }
    public int FreqType { get; init; }
    public int FreqInterval { get; init; }
    public int FreqSubdayType { get; init; }
    public int FreqSubdayInterval { get; init; }
    public int FreqRelativeInterval { get; init; }
    public int FreqRecurrenceFactor { get; init; }
    public int ActiveStartDate { get; init; }    // yyyymmdd
    public int ActiveEndDate { get; init; }
    public int ActiveStartTime { get; init; }    // HHmmss
    public int ActiveEndTime { get; init; }
    public DateTime? NextRun { get; init; }

    /// <summary>
    /// Any FreqType converts, including values with no named member.
    /// </summary>
    public ScheduleFrequency Frequency => (ScheduleFrequency)FreqType;
    public string Description => ScheduleDescriber.Describe(this);
}

// ---------------------------------------------------------------------------
// run history
// ---------------------------------------------------------------------------

/// <summary>
/// A job's execution history.
///
/// Carries <see cref="Server"/>: a run is identified by (server, job, instance).
/// </summary>
public sealed class JobRun
{
    /// <summary>Dashboard scope - the instance name, or an <c>AG:</c> key for a
    /// group-sourced run.</summary>
    public string Server { get; init; } = "";
    /// <summary>
    /// Defaults to msdb when the reader sets no source database.
    /// </summary>
    public string SourceDatabase { get; init; } = "msdb";
    public Guid JobId { get; init; }

    /// <summary>Resolved from jobs at read time; joined across servers so it must be per-run.</summary>
    public string JobName { get; set; } = "";

    /// <summary>
    /// msdb.dbo.sysjobhistory.instance_id - a per-run sequence, not a key on its own.
    /// </summary>
    public long InstanceId { get; init; }
    public DateTime Start { get; init; }
    public TimeSpan Duration { get; init; }
    public RunOutcome Outcome { get; init; }
    public string Message { get; init; } = "";
    public IReadOnlyList<StepRun> Steps { get; init; } = Array.Empty<StepRun>();

    /// <summary>The server the run executed on; empty when unknown.</summary>
    public string ExecutedOn { get; init; } = "";

    /// <summary>Value key, retained for callers that compare keys rather than rows.</summary>
    public JobKey Key => new JobKey(Server, SourceDatabase, JobId);

    public DateTime End => Start + Duration;
    /// <summary>
    /// Only Failed, Canceled and Retry count; Succeeded and Running do not.
    /// </summary>
    public bool IsProblem => Outcome is RunOutcome.Failed or RunOutcome.Canceled or RunOutcome.Retry;
    /// <summary>
    /// The last step that did not succeed, whatever its outcome; null when every step succeeded or
    /// there are none.
    /// </summary>
    public StepRun? FailingStep => Steps.LastOrDefault(s => s.Outcome != RunOutcome.Succeeded);

    /// <summary>Copy with a corrected name.</summary>
    public JobRun WithName(string name) => new()
    {
        Server = Server,
        SourceDatabase = SourceDatabase,
        JobId = JobId,
        JobName = name,
        InstanceId = InstanceId,
        Start = Start,
        Duration = Duration,
        Outcome = Outcome,
        Message = Message,
        Steps = Steps,
        ExecutedOn = ExecutedOn,
        FromArchive = FromArchive,
    };
    /// <summary>True on group-archive copies, whose <see cref="Server"/> is the
    /// scope rather than a connectable host.</summary>
    public bool FromArchive { get; init; }
}

public sealed class StepRun
{
    public string StepName { get; init; } = "";
    public int StepId { get; init; }
    /// <summary>
    /// msdb run_date/run_time of the step.
    /// </summary>
    public DateTime Start { get; init; }
    public TimeSpan Duration { get; init; }
    public RunOutcome Outcome { get; init; }
    public string Message { get; init; } = "";
    public int RetriesAttempted { get; init; }
    public int SqlSeverity { get; init; }
    public DateTime End => Start + Duration;
}

/// <summary>A group's placement on the instance it was detected on.</summary>
public sealed class AvailabilityGroupInfo
{
    public string Name { get; init; } = "";
    public Guid? GroupId { get; init; }
    public bool IsContained { get; init; }
    public string? LocalRole { get; init; }  // PRIMARY/SECONDARY/RESOLVING - null if unreadable
    public string? PrimaryReplica { get; set; }    // name of the current primary, null if unknown
    public List<string> Databases { get; } = new();
    public List<string> Listeners { get; } = new();
    public List<AvailabilityReplicaInfo> Replicas { get; } = new();

    /// <summary>History scope for this group: <c>AG:</c> plus the group's id when
    /// known, else its name.</summary>
    public string Scope => JobSource.AgScope(Name, GroupId);
    /// <summary>
    /// Case-insensitive; RESOLVING or an unreadable null role is neither primary nor secondary.
    /// </summary>
    public bool IsPrimary => string.Equals(LocalRole, "PRIMARY", StringComparison.OrdinalIgnoreCase);
    public bool IsSecondary => string.Equals(LocalRole, "SECONDARY", StringComparison.OrdinalIgnoreCase);
    public bool IsDistributed { get; set; }
    /// <summary>
    /// Lowercases the role for display; a null role shows as "role unknown".
    /// </summary>
    public string RoleDisplay => LocalRole?.ToLowerInvariant() ?? "role unknown";
}

public sealed class AvailabilityReplicaInfo
{
    public string ServerName { get; init; } = "";
    public ReplicaAvailabilityMode AvailabilityMode { get; init; }
    public ReplicaFailoverMode FailoverMode { get; init; }

    /// <summary>
    /// Trimmed and uppercased before matching; null, empty or unrecognized text gives Unknown.
    /// </summary>
    public static ReplicaAvailabilityMode ParseAvailabilityMode(string? description) =>
        description?.Trim().ToUpperInvariant() switch
        {
            "SYNCHRONOUS_COMMIT" => ReplicaAvailabilityMode.SynchronousCommit,
            "ASYNCHRONOUS_COMMIT" => ReplicaAvailabilityMode.AsynchronousCommit,
            "CONFIGURATION_ONLY" => ReplicaAvailabilityMode.ConfigurationOnly,
            _ => ReplicaAvailabilityMode.Unknown,
        };

    /// <summary>
    /// Same normalisation as the availability mode: anything unmatched is Unknown.
    /// </summary>
    public static ReplicaFailoverMode ParseFailoverMode(string? description) =>
        description?.Trim().ToUpperInvariant() switch
        {
            "AUTOMATIC" => ReplicaFailoverMode.Automatic,
            "MANUAL" => ReplicaFailoverMode.Manual,
            "EXTERNAL" => ReplicaFailoverMode.External,
            _ => ReplicaFailoverMode.Unknown,
        };
}

/// <summary>
/// Archive retention state: a row cap and the instant history is cut at.
/// </summary>
public readonly record struct HistoryCap(int Rows, DateTime CutAt)
{
    /// <summary>True when dropping rows starting at <paramref name="from"/> reaches the
    /// cut-off instant.</summary>
    public bool Affects(DateTime from) => from <= CutAt;
}
