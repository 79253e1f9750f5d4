using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>One choice in a job-type filter.</summary>
public sealed record KindOption(JobKind? Kind, string Label);
