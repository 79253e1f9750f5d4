/*
 * Draws up to three full-height vertical markers over a minute-based plot that starts LabelWidth
 * units from the left. These are a dashed blue line for the current minute, a solid line with a
 * time label chip for the pinned minute, and a muted line for the cursor. Each marker is drawn
 * only when its minute is set and lies between ViewStartMinute and ViewEndMinute, and the cursor
 * is drawn last so it sits on top. Every property is registered with AffectsRender, so any change
 * redraws, and a theme change also triggers a redraw so the looked-up brushes follow the theme.
 */
using System;
using System.Windows;
using System.Windows.Media;
using AgentJobVisibility.App.Converters;
using WpfUi = Wpf.Ui.Appearance;

namespace AgentJobVisibility.App.Controls;

public sealed class RhythmOverlay : FrameworkElement
{
    public double ViewStartMinute
    {
        get => (double)GetValue(ViewStartMinuteProperty);
        set => SetValue(ViewStartMinuteProperty, value);
    }

    public double ViewEndMinute
    {
        get => (double)GetValue(ViewEndMinuteProperty);
        set => SetValue(ViewEndMinuteProperty, value);
    }

    public int OriginMinutes
    {
        get => (int)GetValue(OriginMinutesProperty);
        set => SetValue(OriginMinutesProperty, value);
    }

    public double LabelWidth
    {
        get => (double)GetValue(LabelWidthProperty);
        set => SetValue(LabelWidthProperty, value);
    }

    public double? CursorMinute
    {
        get => (double?)GetValue(CursorMinuteProperty);
        set => SetValue(CursorMinuteProperty, value);
    }

    public double? PinnedMinute
    {
        get => (double?)GetValue(PinnedMinuteProperty);
        set => SetValue(PinnedMinuteProperty, value);
    }

    public double? NowMinute
    {
        get => (double?)GetValue(NowMinuteProperty);
        set => SetValue(NowMinuteProperty, value);
    }

    public RhythmOverlay()
    {
        // Excluded from hit testing so mouse input reaches the elements beneath the overlay.
        IsHitTestVisible = false;
        // The theme handler is attached only while loaded; the theme manager's event is static, so
        // detaching on Unloaded keeps it from holding this element alive.
        Loaded += (_, _) => WpfUi.ApplicationThemeManager.Changed += OnThemeChanged;
        Unloaded += (_, _) => WpfUi.ApplicationThemeManager.Changed -= OnThemeChanged;
    }

    private void OnThemeChanged(WpfUi.ApplicationTheme theme, Color accent) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        var plotWidth = ActualWidth - LabelWidth;
        var start = ViewStartMinute;
        var end = ViewEndMinute;
        // Nothing is drawn when the plot area is 10 units wide or less, or when the view range is
        // empty or inverted.
        if (plotWidth <= 10 || end <= start)
        {
            return;
        }

        var muted = TimelineScale.Resource("TextFillColorSecondaryBrush", Brushes.Gray);
        var text = TimelineScale.Resource("TextFillColorPrimaryBrush", Brushes.Black);
        var chip = TimelineScale.Resource("ControlFillColorDefaultBrush", Brushes.White);
        // The DPI scale is passed to FormattedText so the label text renders at the monitor's
        // pixel density.
        var pixels = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (NowMinute is { } now && now >= start && now <= end)
        {
            // Rounding and then adding 0.5 puts the 1-wide line in the middle of a whole unit, so
            // at standard scaling it covers one pixel column instead of blurring across two.
            var x = Math.Round(RhythmScale.X(now, LabelWidth, plotWidth, start, end)) + 0.5;
            dc.DrawLine(RhythmScale.FrozenPen(RhythmScale.Alpha(Palette.Blue, 0.45), 1, DashStyles.Dash), new Point(x, 0), new Point(x, ActualHeight));
        }

        if (PinnedMinute is { } pinned && pinned >= start && pinned <= end)
        {
            var x = Math.Round(RhythmScale.X(pinned, LabelWidth, plotWidth, start, end)) + 0.5;
            dc.DrawLine(RhythmScale.FrozenPen(text, 1), new Point(x, 0), new Point(x, ActualHeight));
            var label = new FormattedText(RhythmScale.Label(pinned, OriginMinutes), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, text, pixels);
            var w = label.Width + 6;
            // The chip sits 3 units right of the line but never left of the plot start and never
            // past the right edge. With ActualWidth 800, a chip width of 40 and x at 790, max(793,
            // 240) gives 793, and min(793, 760) moves the chip to 760, left of the line.
            var left = Math.Min(Math.Max(x + 3, LabelWidth), ActualWidth - w);
            dc.DrawRoundedRectangle(chip, new Pen(text, 1), new Rect(left, 2, w, label.Height + 2), 2, 2);
            dc.DrawText(label, new Point(left + 3, 3));
        }

        if (CursorMinute is { } cursor && cursor >= start && cursor <= end)
        {
            var x = Math.Round(RhythmScale.X(cursor, LabelWidth, plotWidth, start, end)) + 0.5;
            dc.DrawLine(RhythmScale.FrozenPen(RhythmScale.Alpha(muted, 0.6), 1), new Point(x, 0), new Point(x, ActualHeight));
        }
    }

    public static readonly DependencyProperty ViewStartMinuteProperty =
        DependencyProperty.Register(nameof(ViewStartMinute), typeof(double), typeof(RhythmOverlay), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ViewEndMinuteProperty =
        DependencyProperty.Register(nameof(ViewEndMinute), typeof(double), typeof(RhythmOverlay), new FrameworkPropertyMetadata(1440d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OriginMinutesProperty =
        DependencyProperty.Register(nameof(OriginMinutes), typeof(int), typeof(RhythmOverlay), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LabelWidthProperty =
        DependencyProperty.Register(nameof(LabelWidth), typeof(double), typeof(RhythmOverlay), new FrameworkPropertyMetadata(240d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CursorMinuteProperty =
        DependencyProperty.Register(nameof(CursorMinute), typeof(double?), typeof(RhythmOverlay), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PinnedMinuteProperty =
        DependencyProperty.Register(nameof(PinnedMinute), typeof(double?), typeof(RhythmOverlay), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty NowMinuteProperty =
        DependencyProperty.Register(nameof(NowMinute), typeof(double?), typeof(RhythmOverlay), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
}
