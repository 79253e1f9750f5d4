using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AgentJobVisibility.App.Converters;
using Wpf.Ui.Appearance;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// The timeline's ruler: a time-of-day axis that <i>is</i> the chart's time coordinate —
/// it shares the chart's canvas, so the x-axis arithmetic (<see cref="RhythmScale.X" />)
/// is measured the way the data's are. One per timeline; it alone draws the axis line
/// and the "now" arrow, and its gutter is the rows' label column.
///
/// The ruler and the chart are one surface: <see cref="ViewEndMinute" /> <i>less</i>
/// <see cref="ViewStartMinute" /> is the span on screen (1440 shows the whole day; less
/// zooms). Double-click restores the day; ctrl+wheel zooms at the cursor; a single
/// left-click <i>pins</i> a minute — the ruler's <see cref="PinnedMinute" /> column, the
/// whole day deep, read by the one chart layer that draws pin lines (see
/// <see cref="PinnedMinuteProperty" />). Hovering reads the time too: <see cref="CursorMinute" />
/// is the pill following the pointer — a cursor, not an annotation, so hovering never
/// moves a pinned minute.
/// </summary>
public sealed class RhythmAxis : FrameworkElement
{
    /// <summary>
    /// The offset, in minutes, that the tick labels are written in.
    /// </summary>
    public static readonly DependencyProperty OriginMinutesProperty =
        DependencyProperty.Register(nameof(OriginMinutes), typeof(int), typeof(RhythmAxis),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The gutter — the rows' label column, wider in the queue tray (4.10).
    /// </summary>
    public static readonly DependencyProperty LabelWidthProperty =
        DependencyProperty.Register(nameof(LabelWidth), typeof(double), typeof(RhythmAxis),
            new FrameworkPropertyMetadata(240.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The day's first minute in view (4.17's viewport) — 0 until something zooms it.
    /// </summary>
    public static readonly DependencyProperty ViewStartMinuteProperty =
        DependencyProperty.Register(nameof(ViewStartMinute), typeof(double), typeof(RhythmAxis),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The day's ending minute (4.17's viewport) — 1440 until something zooms it.
    /// </summary>
    public static readonly DependencyProperty ViewEndMinuteProperty =
        DependencyProperty.Register(nameof(ViewEndMinute), typeof(double), typeof(RhythmAxis),
            new FrameworkPropertyMetadata(RhythmScale.MinutesPerDay, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The arrow's minute — where "now" is <i>within the day</i>; null hides it.
    /// </summary>
    public static readonly DependencyProperty NowMinuteProperty =
        DependencyProperty.Register(nameof(NowMinute), typeof(double?), typeof(RhythmAxis),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The hover's minute — the pill the ruler draws while the pointer is over the
    /// chart (4.16); null off it.
    /// </summary>
    public static readonly DependencyProperty CursorMinuteProperty =
        DependencyProperty.Register(nameof(CursorMinute), typeof(double?), typeof(RhythmAxis),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// What the ruler's margin <i>titles</i> (4.8) — "Time of day" by default, named in
    /// the row's corner.
    /// </summary>
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(RhythmAxis),
            new FrameworkPropertyMetadata("Time of day", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The <i>pinned</i> instant (4.27) — placed by a single left-click, held while the
    /// view zooms, and read by the one chart layer that draws pin lines.
    /// </summary>
    public static readonly DependencyProperty PinnedMinuteProperty =
        DependencyProperty.Register(nameof(PinnedMinute), typeof(double?), typeof(RhythmAxis),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// The pinned instant — placed or moved by a single left-click; a double-click
    /// restores the view instead.
    /// </summary>
    public double? PinnedMinute { get => (double?)GetValue(PinnedMinuteProperty); set => SetValue(PinnedMinuteProperty, value); }

    /// <summary>
    /// Both ends bind two-way by default, so a zoom or a double-click here writes back to the
    /// shared viewport and the chart follows.
    /// </summary>
    public double ViewStartMinute { get => (double)GetValue(ViewStartMinuteProperty); set => SetValue(ViewStartMinuteProperty, value); }
    public double ViewEndMinute { get => (double)GetValue(ViewEndMinuteProperty); set => SetValue(ViewEndMinuteProperty, value); }
    public int OriginMinutes { get => (int)GetValue(OriginMinutesProperty); set => SetValue(OriginMinutesProperty, value); }
    public double LabelWidth { get => (double)GetValue(LabelWidthProperty); set => SetValue(LabelWidthProperty, value); }
    public double? NowMinute { get => (double?)GetValue(NowMinuteProperty); set => SetValue(NowMinuteProperty, value); }
    public double? CursorMinute { get => (double?)GetValue(CursorMinuteProperty); set => SetValue(CursorMinuteProperty, value); }
    public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }

    public RhythmAxis()
    {
        // Fixed height: every tick, label and arrow is placed against ActualHeight, which assumes
        // this 34px strip.
        Height = 34;
        // Subscribed only while in the tree, so the static theme event does not keep an unloaded
        // ruler alive; it resubscribes on every reload.
        Loaded += (_, _) => ApplicationThemeManager.Changed += OnThemeChanged;
        Unloaded += (_, _) => ApplicationThemeManager.Changed -= OnThemeChanged;
    }

    /// <summary>
    /// Brushes are looked up again on each render, so invalidating is enough to repaint in the new
    /// theme.
    /// </summary>
    private void OnThemeChanged(ApplicationTheme theme, Color accent) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        var plotWidth = ActualWidth - LabelWidth;
        var viewStart = ViewStartMinute;
        var viewEnd = ViewEndMinute;
        // A plot 10px wide or less, or an empty or inverted span, has no usable scale, so nothing
        // is drawn, not even the corner caption.
        if (plotWidth <= 10 || viewEnd <= viewStart) return;

        var muted = TimelineScale.Resource("TextFillColorSecondaryBrush", Brushes.Gray);
        var strong = TimelineScale.Resource("TextFillColorPrimaryBrush", Brushes.Black);
        var axisBrush = TimelineScale.Resource("ControlStrokeColorDefaultBrush", Brushes.LightGray);
        var pillFill = TimelineScale.Resource("ControlFillColorDefaultBrush", Brushes.White);
        var axis = new Pen(axisBrush, 1);

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface("Segoe UI");
        var origin = OriginMinutes;

        // The margin's corner (4.8) — "time of day" in the row's label font, above its
        // padding.
        var corner = new FormattedText(Caption, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, 11, muted, dpi)
        {
            MaxTextWidth = Math.Max(10, LabelWidth - 12),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };
        // Bottom-aligned 8px above the ruler's foot, the same baseline as the tick labels, so
        // caption and ticks read as one line.
        dc.DrawText(corner, new Point(4, ActualHeight - 8 - corner.Height));

        // The axis line, from the gutter's edge to the right.
        dc.DrawLine(axis, new Point(LabelWidth, ActualHeight - 0.5), new Point(ActualWidth, ActualHeight - 0.5));

        // The step depends on the plot's width, so a narrower ruler gets sparser ticks rather than
        // overlapping labels.
        var step = RhythmScale.Step(viewStart, viewEnd, plotWidth);
        foreach (var minute in RhythmScale.Ticks(viewStart, viewEnd, step))
        {
            var x = RhythmScale.X(minute, LabelWidth, plotWidth, viewStart, viewEnd);
            var text = RhythmScale.Label(minute, origin);
            // Midnight is judged after applying the origin offset, so the emphasized tick is the
            // labelled midnight, not minute 0 of the span.
            var emphasized = RhythmScale.TimeOfDay(minute, origin) == TimeSpan.Zero; // midnight

            var label = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, 11, emphasized ? strong : muted, dpi);
            if (emphasized) label.SetFontWeight(FontWeights.SemiBold);

            dc.DrawLine(axis, new Point(x, ActualHeight - 6), new Point(x, ActualHeight));

            // Centred on its own tick (4.15) — clamped to the gutter and the viewport,
            // the ruler's edge proviso: the last tick would otherwise run off the edge.
            var labelLeft = Math.Min(Math.Max(x - label.Width / 2, LabelWidth), ActualWidth - label.Width);
            dc.DrawText(label, new Point(labelLeft, ActualHeight - 8 - label.Height));
        }

        // The "now" arrow (4.13). An out-of-span minute just doesn't paint.
        if (NowMinute is { } now && now >= viewStart && now <= viewEnd)
        {
            var x = RhythmScale.X(now, LabelWidth, plotWidth, viewStart, viewEnd);
            var arrow = new StreamGeometry();
            using (var ctx = arrow.Open())
            {
                // A filled, unstroked downward triangle 10px wide whose tip stops 1px above the
                // bottom edge.
                ctx.BeginFigure(new Point(x - 5, ActualHeight - 8), isClosed: true, isFilled: true);
                ctx.LineTo(new Point(x + 5, ActualHeight - 8), isStroked: false, isSmoothJoin: false);
                ctx.LineTo(new Point(x, ActualHeight - 1), isStroked: false, isSmoothJoin: false);
            }
            dc.DrawGeometry(Palette.Blue, null, arrow);
        }

        // The hover's minute (4.16) — a pill in the ruler's own idiom, the arrow's
        // <i>other</i> tense: right now versus right here. Clamped to the plot like the
        // tick labels. The pinned line is the chart's business (4.27).
        if (CursorMinute is { } cursor && cursor >= viewStart && cursor <= viewEnd)
        {
            var x = RhythmScale.X(cursor, LabelWidth, plotWidth, viewStart, viewEnd);
            var text = RhythmScale.Label(cursor, origin);
            var pill = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, typeface, 11, strong, dpi);
            pill.SetFontWeight(FontWeights.SemiBold);
            const double PillPad = 4;
            var width = pill.Width + PillPad * 2;
            // Clamped the same way as the tick labels, so near either edge the pill slides inward
            // instead of leaving the plot.
            var left = Math.Min(Math.Max(x - width / 2, LabelWidth), ActualWidth - width);
            dc.DrawRoundedRectangle(pillFill, new Pen(strong, 1), new Rect(left, 1, width, pill.Height + 2), 3, 3);
            dc.DrawText(pill, new Point(left + PillPad, 2));
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // The first click of a double-click has already arrived with ClickCount 1 and pinned a
        // minute; the second restores the whole day and leaves that pin in place.
        if (e.ClickCount == 2) { ViewStartMinute = 0; ViewEndMinute = RhythmScale.MinutesPerDay; e.Handled = true; return; }
        var plotWidth = ActualWidth - LabelWidth;
        var x = e.GetPosition(this).X;
        // Clicks in the gutter, or on a plot too narrow to scale, pin nothing and stay unhandled.
        if (plotWidth <= 10 || x < LabelWidth || x > ActualWidth) return;

        // A single click pins the minute under the pointer (4.27).
        PinnedMinute = Math.Clamp(RhythmScale.Minute(x, LabelWidth, plotWidth,
            ViewStartMinute, ViewEndMinute), 0, RhythmScale.MinutesPerDay);
        e.Handled = true;
    }

    /// <summary>
    /// Ctrl+wheel zooms <i>at the cursor's minute</i> (4.23): the viewport's pivot is the
    /// minute under the pointer, so the ruler, the rows and the cells pivot together
    /// (each recentres in its own pass). Ctrl because a chart's wheel scrolls its own
    /// windowed list.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // Without Ctrl the wheel stays unhandled, so it bubbles on to the chart's own scrolling.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;

        var plotWidth = ActualWidth - LabelWidth;
        if (plotWidth <= 10) return;
        var pivot = RhythmScale.Minute(e.GetPosition(this).X, LabelWidth, plotWidth,
            ViewStartMinute, ViewEndMinute);
        // The factors are reciprocal (0.8 × 1.25 = 1), so one notch in and one notch out give back
        // the same span, e.g. 1440 → 1152 → 1440.
        var (start, end) = RhythmScale.Zoom(ViewStartMinute, ViewEndMinute, pivot,
            e.Delta > 0 ? 0.8 : 1.25);
        ViewStartMinute = start;
        ViewEndMinute = end;
        e.Handled = true;
    }

    // An unfilled control draws nothing to hit-test, and so hit-tests to nowhere: clicks
    // and wheel turns on its empty parts would fall through to whatever is behind. Hit any
    // point.
    protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters) =>
        new PointHitTestResult(this, hitTestParameters.HitPoint);
}
