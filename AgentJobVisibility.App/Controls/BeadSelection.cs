namespace AgentJobVisibility.App.Controls;

/// <summary>
/// The run under a bead - <see cref="Row"/> it sits on, <see cref="Index"/>
/// its position along that row, and whether it should be revealed.
/// </summary>
public sealed class BeadAnchor
{
    /// <summary>
    /// Nothing is checked here; a null row or an out-of-range index is stored exactly as passed.
    /// </summary>
    public BeadAnchor(BeadRow row, int index, bool reveal)
    {
        Row = row;
        Index = index;
        Reveal = reveal;
    }

    public BeadRow Row { get; }

    public int Index { get; }

    public bool Reveal { get; }
}

/// <summary>
/// A settled selection: the row and index of the selected run, the range of
/// beads it covers and the time span (in ticks) it stands over.
/// </summary>
public sealed record BeadSelection(BeadRow Row, int Index, int First, int Count, long SpanStart, long SpanEnd);
