using System.Windows.Media;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Controls;

/// <summary>One row of the bead chart: a server or a job, with its beads and runs.</summary>
public sealed class BeadRow
{
    public BeadRowKind Kind { get; init; } = BeadRowKind.Job;
    public double Height { get; init; } = 26;
    public string Label { get; init; } = "";
    public string? SubLabel { get; init; }
    public string? Note { get; init; }
    public string? ShortNote { get; init; }
    public string Group { get; init; } = "";
    public Brush? Accent { get; init; }
    public Brush? LabelBrush { get; init; }
    public JobKey? Key { get; init; }
    /// <summary>
    /// Settable, unlike its neighbours: toggling it flips ShowsMarks for a server row without
    /// rebuilding the row.
    /// </summary>
    public bool IsExpanded { get; set; }
    public bool Indent { get; init; }
    public bool Striped { get; init; }
    public bool HasRunning { get; init; }
    public Bead[] Beads { get; init; } = [];
    public BeadNotables Notables { get; init; } = BeadNotables.Empty;
    public BeadDensity Density { get; init; }
    public double DensityScale { get; init; }
    public IReadOnlyList<LocalRun> Runs { get; init; } = [];

    /// <summary>Job rows always show marks; a server row only while collapsed.</summary>
    public bool ShowsMarks => Kind == BeadRowKind.Job || (Kind == BeadRowKind.Server && !IsExpanded);

    /// <summary>
    /// Starts null and belongs to the chart's renderer; it keeps what was last drawn for this row
    /// so the drawing can be reused while its inputs still match.
    /// </summary>
    internal BeadRowCache? Cache;
}

/// <summary>Per-row render cache of the bead chart.</summary>
internal sealed class BeadRowCache
{
    /// <summary>
    /// Starts at -1, so a fresh cache is stale against any non-negative version and is always built
    /// on first use.
    /// </summary>
    public int Version = -1;
    public long From;
    public long To;
    public long Clip;
    public double Plot;
    public bool Lit;
    public BeadChartMode Mode;
    public BeadMark[] Marks = [];
    public BeadShapeOnRow[] Shapes = [];
    public BeadLabel[] Labels = [];
    /// <summary>Whether <see cref="Labels"/> were built: the row speaks the words of its runs.</summary>
    public bool Words;

    /// <summary>
    /// Text, marks and ridge each have their own version, so each rebuilds on its own without
    /// forcing the others.
    /// </summary>
    public int TextVersion = -1;
    public double TextWidth;
    public FormattedText? Label;
    public FormattedText? Sub;
    public FormattedText? Note;

    /// <summary>
    /// The ridge is also keyed on plot size, height, scale and span, so a resize or a zoom rebuilds
    /// the geometry even when the version is unchanged.
    /// </summary>
    public int RidgeVersion = -1;
    public double RidgePlot;
    public double RidgeHeight;
    public double RidgeScale;
    public long RidgeFrom;
    public long RidgeTo;
    public StreamGeometry? RidgeFill;
    public StreamGeometry? RidgeLine;
}

internal readonly record struct BeadLabel(FormattedText Text, double X);
