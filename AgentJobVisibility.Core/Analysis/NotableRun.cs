namespace AgentJobVisibility.Core;

/// <summary>A run kept for the timeline and calendar views: it failed, or ran unusually long.</summary>
public readonly record struct NotableRun(JobRun Run, LongRun? Long);
