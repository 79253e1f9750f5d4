namespace AgentJobVisibility.App.Services;

/// <summary>The result of a whole bulk-add run.</summary>
/// <param name="Results">Per-instance outcomes.</param>
/// <param name="StoppedBecause">A human-readable reason the run aborted before covering every selected instance. Null when every instance was attempted.</param>
public sealed record BulkAddRun(IReadOnlyList<BulkAddResult> Results, string? StoppedBecause);
