using System.Windows.Media;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// Cached per-row ridge geometry, recomputed only when its inputs change (data,
/// width or count scale) — never per pan or hover frame.
/// </summary>
internal sealed class RidgeCache
{
    /// <summary>
    /// These fields are compared one by one with the current view to decide a rebuild. Peak is the
    /// highest count of the cached curve, and it alone decides the busy colour.
    /// </summary>
    public double Plot, Start, End, Height, Scale;
    public int Peak;

    /// <summary>Which lane <see cref="Fill"/> was built for (independent lanes).</summary>
    public int Lane;
    public StreamGeometry? Fill, Line;
}

/// <summary>
/// One row of a ridge chart — what both the Rhythm sheet and Insights draw.
///
/// A row is a curve, not Next/Last text: it knows how many instances fall in
/// each minute, so a five-minute window read as "five" applies at noon and
/// nowhere else, while the curve keeps the minutes the job never fires.
/// </summary>
public sealed class RhythmRow
{
    public double Height { get; init; } = 22;
    public RhythmRowKind Kind { get; init; }
    public string Label { get; init; } = "";

    /// <summary>Second line of the label: host, instance count, "5 min window".</summary>
    public string Group { get; init; } = "";

    /// <summary>Secondary label line past the name; same-colour dates group under it.</summary>
    public string SubLabel { get; init; }
    public Brush Accent { get; init; }
    /// <summary>
    /// Settable, unlike the data. IsFocused switches a job row to one lane per day and is part of
    /// the cached layout's key, so flipping it rebuilds the cells.
    /// </summary>
    public bool IsExpanded { get; set; }
    public bool IsFocused { get; set; }

    public bool HasRunning { get; init; }

    /// <summary>A cadence break shown next to a single lane or node.</summary>
    public bool HasDeviation { get; init; }
    /// <summary>
    /// Kind, Key, Group and Label together find the keyboard's row again when Rows is replaced.
    /// </summary>
    public JobKey? Key { get; init; }

    // Shared over several jobs; the curve and info are their union, and the
    // marks are placed on a lane per minute, not suspended vertically.
    public IReadOnlyList<JobKey>? Keys { get; init; }

    /// <summary>Parallel instances per minute per lane ("height means how many ran").</summary>
    public int[]? Max { get; init; }
    /// <summary>
    /// Indexed as PerLane[lane][minute]. It is used for an isolated or previewed lane that is in
    /// range, otherwise Max.
    /// </summary>
    public int[][]? PerLane { get; init; }
    public IReadOnlyList<(int Minute, double Weight)>? Comb { get; init; }

    /// <summary>Sample slots — the instances the fold collapsed into this curve.</summary>
    public IReadOnlyList<FoldSlot>? Slots { get; init; }
    public FoldJobInfo? Info { get; init; }
    public FoldResult? Fold { get; init; }

    /// <summary>
    /// Pieces this lane drew, when one job owns several lanes (the pattern
    /// bucket) — so its tooltip hit-tests the right runs.
    /// </summary>
    public IReadOnlyList<FoldPiece>? Pieces { get; init; }

    /// <summary>Measured tails this shared lane needs per minute, minutes from its start.</summary>
    public int[]? LaneOffsets { get; init; }

    /// <summary>Gap rows mark the shared midnight span instead of a label.</summary>
    public (double Start, double End)? Band { get; init; }

    /// <summary>Why a row is red, for its tooltip: which run, which cause.</summary>
    public IReadOnlyList<RhythmProblem>? Problems { get; init; }

    /// <summary>Renders one instance — the same canonical tooltip Day uses.</summary>
    public Func<FoldInstance, string>? DescribeInstance { get; init; }
    /// <summary>
    /// Receives either a bucket's slots or a one-item list holding the single slot.
    /// </summary>
    public Func<IReadOnlyList<FoldSlot>, RhythmCard>? DescribeSlots { get; init; }

    /// <summary>Describes a minute of the row for its tooltip.</summary>
    public Func<int, string>? DescribeMinute { get; init; }

    /// <summary>Any caller object.</summary>
    public object? Tag { get; init; }

    /// <summary>Curve geometry, shared across lanes on pan/hover and rebuilt by the surface.</summary>
    internal RidgeCache? Cache { get; set; }

    // The row's measured view, reused by draw, hit-test and tooltip no matter
    // how many of them ask per frame.
    internal object? Layout { get; set; }
}
