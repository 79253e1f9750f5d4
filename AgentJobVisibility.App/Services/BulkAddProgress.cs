namespace AgentJobVisibility.App.Services;

/// <summary>One instance's progress through a bulk add — what the UI shows as live increments.</summary>
/// <param name="Done">Finished so far, out of <paramref name="Total"/>.</param>
/// <param name="Total">How many instances the user selected.</param>
/// <param name="Added">How many were newly added in this run.</param>
/// <param name="Duplicates">How many already existed in the tracker.</param>
/// <param name="Failed">How many failed.</param>
public sealed record BulkAddProgress(int Done, int Total, int Added, int Duplicates, int Failed);
