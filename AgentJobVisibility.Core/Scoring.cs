using AgentJobVisibility.Core.Msdb;

namespace AgentJobVisibility.Core;

public enum JobKind
{
    Other,
    BackupFull,
    BackupLog,
    Index,
    Integrity,
    Statistics,
}

public enum Takeover
{
    Unknown,
    Automatic,
    Planned,
    Forced,
    Never,
}

/// <summary>How far past normal a run is.</summary>
public enum LongRunSeverity
{
    None,
    Warning,
    Critical,
}

/// <summary>Which estimate of a job's usual duration is used.</summary>
public enum DurationEstimate
{
    /// <summary>
    /// Median is 0, so a DurationEstimate that was never set uses the median.
    /// </summary>
    Median,
    P95,
}
