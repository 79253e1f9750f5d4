namespace AgentJobVisibility.Core;

/// <summary>How often a schedule fires, with msdb's freq_type values.</summary>
public enum ScheduleFrequency
{
    /// <summary>
    /// These numbers are msdb's freq_type codes and must keep these values.
    /// </summary>
    Once = 1,
    Daily = 4,
    Weekly = 8,
    Monthly = 16,
    MonthlyRelative = 32,
    AgentStart = 64,
    Idle = 128,
}
