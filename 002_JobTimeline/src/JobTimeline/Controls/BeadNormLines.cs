using System.Windows;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// Baseline vs actual as two end-capped lines and two labels — the
/// <c>normLines</c> motif in the prototype. Only the shared start marks the
/// node; each line ends in its own dot (§5.6).
/// </summary>
internal sealed class BeadNormLines : FrameworkElement
{
    private const double Reach = 150;
    private const double LineHeight = 17;

    /// <summary>
    /// How far the strokes step in from the card's divider, so the first mark
    /// sits in line with the node over it rather than under its edge (§5.6).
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
        var widest = Math.Max(1, Math.Max((double)bead.DurationSeconds, bead.MedianSeconds));
        _normLength = Math.Max(4, bead.MedianSeconds / widest * Reach);
        _runLength = Math.Max(4, bead.DurationSeconds / widest * Reach);
        _nodeAt = Math.Min(_normLength, _runLength);

        // A top margin clears the dividing rule above it.
        Margin = new Thickness(0, 4, 0, 2);

        Loaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed += OnThemeChanged;
        Unloaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed -= OnThemeChanged;
    }

    // Brushes resolve at render time, so redraw when the theme flips.
    private void OnThemeChanged(Wpf.Ui.Appearance.ApplicationTheme theme, System.Windows.Media.Color accent)
        => InvalidateVisual();

    protected override Size MeasureOverride(Size availableSize)
    {
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var width = Origin + _normLength + 8 + BeadMarks.Label(_normText, dpi, false).Width;
        var widest = Origin + _runLength + 8 + BeadMarks.Label(_runText, dpi, true).Width;
        return new Size(Math.Ceiling(Math.Max(width, widest)) + 2, LineHeight * 2);
    }
}
