namespace AgentJobVisibility.Core;

/// <summary>The mark drawn on a bead.</summary>
public enum BeadBadge : byte
{
    None,
    Long,
    Canceled,
    Failed,
}

/// <summary>How several runs merged into one bead are shown.</summary>
public enum BeadMerge : byte
{
    Ring,
    Worst,
}

/// <summary>
/// Ordered smallest to largest: BeadWords compares sizes with &lt;, so the order matters.
/// </summary>
public enum BeadSize : byte
{
    Small,
    Medium,
    Large,
    Huge,
}
