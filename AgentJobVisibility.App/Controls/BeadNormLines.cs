using System.Windows;
using System.Windows.Media;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// Baseline vs actual as two end-capped lines and two labels — the
/// <c>normLines</c> motif in the prototype. Only the shared start marks the
/// node; each line ends in its own dot.
/// </summary>
internal sealed class BeadNormLines : FrameworkElement
{
    /// <summary>
    /// The longer of the two lines spans Reach dip, and each line is LineHeight tall.
    /// </summary>
    private const double Reach = 150;
    private const double LineHeight = 17;

    /// <summary>
    /// How far the strokes step in from the card's divider, so the first mark
    /// sits in line with the node over it rather than under its edge.
    /// </summary>
    private const double Origin = 9;

    private readonly Bead _bead;
    private readonly string _normText, _runText;
    private readonly double _normLength, _runLength, _nodeAt;

    public BeadNormLines(Bead bead, string normText, string runText)
    {
        _bead = bead;
        _normText = normText;
        _runText = runText;

        // Lines scale by duration, so a chip's bar, line and ridge read true to
        // one scale.
        var widest = Math.Max(1, Math.Max(bead.DurationSeconds, bead.MedianSeconds));
        // The divisor is at least one second, so zero durations cannot divide by zero, and each
        // line is at least 4 dip. For example, a median of 60 and a duration of 90 give 100 and
        // 150.
        _normLength = Math.Max(4, bead.MedianSeconds / widest * Reach);
        _runLength = Math.Max(4, bead.DurationSeconds / widest * Reach);
        // The node marks where the two lines part, at the end of the shorter one.
        _nodeAt = Math.Min(_normLength, _runLength);

        // A top margin clears the dividing rule above it.
        Margin = new Thickness(0, 4, 0, 2);

        // The handler is removed on Unloaded so the static theme event does not keep a removed
        // element alive.
        Loaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed += OnThemeChanged;
        Unloaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed -= OnThemeChanged;
    }

    // Brushes resolve at render time, so redraw when the theme flips.
    private void OnThemeChanged(Wpf.Ui.Appearance.ApplicationTheme theme, System.Windows.Media.Color accent)
        => InvalidateVisual();

    protected override Size MeasureOverride(Size availableSize)
    {
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The 8 dip gap matches the one DrawLabel is given in Line. The run label is measured in
        // the strong style it is drawn in.
        var width = Origin + _normLength + 8 + BeadMarks.Label(_normText, dpi, false).Width;
        var widest = Origin + _runLength + 8 + BeadMarks.Label(_runText, dpi, true).Width;
        return new Size(Math.Ceiling(Math.Max(width, widest)) + 2, LineHeight * 2);
    }

    /// <summary>
    /// The norm on the first line, plain; the run on the second, as its thread is drawn on the
    /// row: plain (or running) as far as the norm, then long past it. The node stands where the
    /// shorter line ends, on the longer one.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Running beads draw in the running kinds both before and past the node.
        var (plain, past) = _bead.IsRunning ? (BeadThread.Running, BeadThread.RunningLong) : (BeadThread.Plain, BeadThread.Long);
        // The run's end dot follows its thread: purple when long, blue when running, thread ink
        // otherwise.
        var runEnd = _bead.Long ? BeadMarks.LongBrush : _bead.IsRunning ? BeadMarks.RunningBrush : BeadMarks.ThreadBrush;
        Line(dc, LineHeight / 2, _normLength, BeadThread.Plain, BeadThread.Plain, BeadMarks.ThreadBrush, BeadMarks.Label(_normText, dpi, false));
        Line(dc, LineHeight * 1.5, _runLength, plain, _bead.Long ? past : plain, runEnd, BeadMarks.Label(_runText, dpi, true));
        // Lines of equal length never part, so no node is drawn. Otherwise the node sits on the
        // longer line.
        if (_normLength != _runLength)
            BeadMarks.DrawNode(dc, Origin + _nodeAt, _runLength > _normLength ? LineHeight * 1.5 : LineHeight / 2);
    }

    /// <summary>One line from the origin: its own kind up to the node, the other past it, its dot, and its text.</summary>
    private void Line(DrawingContext dc, double y, double length, BeadThread upToNode, BeadThread pastNode,
        Brush dot, FormattedText text)
    {
        // The segment up to the node never passes the line's own end.
        BeadMarks.DrawThread(dc, Origin, Origin + Math.Min(length, _nodeAt), y, upToNode);
        // Only a line longer than the shorter one continues past the node in its second kind.
        if (length > _nodeAt) BeadMarks.DrawThread(dc, Origin + _nodeAt, Origin + length, y, pastNode);
        dc.DrawEllipse(dot, null, new Point(Origin + length, y), BeadMarks.PearlDiameter / 2, BeadMarks.PearlDiameter / 2);
        BeadMarks.DrawLabel(dc, text, Origin + length + 8, y);
    }
}
