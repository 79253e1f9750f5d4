using AgentJobVisibility.Core.Msdb;

namespace AgentJobVisibility.Core;

/// <summary>The outcome of a run; 0 to 4 are msdb's run_status values.</summary>
public enum RunOutcome
{
    Failed = 0,
    Succeeded = 1,
    Retry = 2,
    Canceled = 3,
    InProgress = 4,
    /// <summary>
    /// Running is not an msdb run_status value, and 100 keeps it apart from 0 to 4.
    /// </summary>
    Running = 100,
}

/// <summary>Why a session stands out.</summary>
public enum FoldDeviationKind : byte
{
    Failed,
    Canceled,
    Running,
    Long,
    Missed,
    Late,
    Unscheduled,
}

[Flags]
public enum FoldFlags
{
    None = 0,
    Late = 1,
    Long = 2,
    Missed = 4,
    Unscheduled = 8,
    Running = 16,
    Problem = 32,
    BeforeScheduleChange = 64,
    BeforeHistory = 128,
    /// <summary>
    /// NotChecked is 64 | 128 = 192, and HasFlag(NotChecked) is true only when both flags are set.
    /// </summary>
    NotChecked = BeforeScheduleChange | BeforeHistory,
}
