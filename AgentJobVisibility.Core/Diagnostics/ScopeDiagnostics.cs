namespace AgentJobVisibility.Core.Diagnostics;

/// <summary>
///     One scope in a support report, plus the views that also read it.
/// </summary>
public sealed class ScopeDiagnostics
{
    public string Scope { get; init; } = "";
    public string ReadBy { get; init; } = "";
    public string? GroupName { get; init; }

    /// <summary>Other views reading underlying servers of this group.</summary>
    public List<string> AlsoSeenBy { get; init; } = new();

    public int Jobs { get; init; }
    public int Running { get; init; }
}
