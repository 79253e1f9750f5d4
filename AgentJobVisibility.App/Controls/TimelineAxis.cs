using System.Windows;
using System.Windows.Media;
using AgentJobVisibility.App.Converters;

namespace AgentJobVisibility.App.Controls;

/// <summary>The history timeline's axis: time labels along the bottom, a label at "now", and dragging
/// across it (or Ctrl+scrolling with the wheel) to zoom in and out.</summary>
public sealed class TimelineAxis : FrameworkElement
{
    /// <summary>
    /// Each range property repaints on change. While To is not after From, the axis draws nothing
    /// and the wheel does not zoom.
    /// </summary>
    public static readonly DependencyProperty FromProperty = DependencyProperty.Register(
        nameof(From), typeof(DateTime), typeof(TimelineAxis),
        new FrameworkPropertyMetadata(DateTime.Today, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ToProperty = DependencyProperty.Register(
        nameof(To), typeof(DateTime), typeof(TimelineAxis),
        new FrameworkPropertyMetadata(DateTime.Today.AddDays(1), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>Where the time starts, from the left edge of the timeline. Matches the "column" width of the jobs chart above.</summary>
    public static readonly DependencyProperty LabelWidthProperty = DependencyProperty.Register(
        nameof(LabelWidth), typeof(double), typeof(TimelineAxis),
        new FrameworkPropertyMetadata(280.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The moment marked with a "now" label, or nothing when it isn't in range.</summary>
    public static readonly DependencyProperty NowProperty = DependencyProperty.Register(
        nameof(Now), typeof(DateTime?), typeof(TimelineAxis),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// With no zoom command the axis ignores clicks, drags and the wheel, because each input
    /// handler returns early.
    /// </summary>
    public static readonly DependencyProperty ZoomCommandProperty = DependencyProperty.Register(
        nameof(ZoomCommand), typeof(System.Windows.Input.ICommand), typeof(TimelineAxis),
        new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Only reached by a double-click, and only while ZoomCommand is also set, since the
    /// button-down handler checks that first.
    /// </summary>
    public static readonly DependencyProperty ResetZoomCommandProperty = DependencyProperty.Register(
        nameof(ResetZoomCommand), typeof(System.Windows.Input.ICommand), typeof(TimelineAxis),
        new FrameworkPropertyMetadata(null));

    /// <summary>A drag this short is a click, not a zoom - the pointer wobbles between the two by a pixel or two.</summary>
    private const double MinDrag = 6;

    /// <summary>Where the drag began and where it's got to, in the timeline's own coordinates.</summary>
    private double? _dragFrom, _dragTo;

    public DateTime From { get => (DateTime)GetValue(FromProperty); set => SetValue(FromProperty, value); }
    public DateTime To { get => (DateTime)GetValue(ToProperty); set => SetValue(ToProperty, value); }
    public double LabelWidth { get => (double)GetValue(LabelWidthProperty); set => SetValue(LabelWidthProperty, value); }
    public DateTime? Now { get => (DateTime?)GetValue(NowProperty); set => SetValue(NowProperty, value); }
    public System.Windows.Input.ICommand? ZoomCommand { get => (System.Windows.Input.ICommand?)GetValue(ZoomCommandProperty); set => SetValue(ZoomCommandProperty, value); }
    public System.Windows.Input.ICommand? ResetZoomCommand { get => (System.Windows.Input.ICommand?)GetValue(ResetZoomCommandProperty); set => SetValue(ResetZoomCommandProperty, value); }

    public TimelineAxis()
    {
        // The drawing is laid out upwards from ActualHeight: the baseline sits half a pixel up,
        // ticks are 6 pixels tall, and labels end 8 pixels above the bottom.
        Height = 34;
        // The theme manager's event belongs to the type, so it outlives this control. Subscribing
        // only while loaded lets an unloaded axis be released.
        Loaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed += OnThemeChanged;
        Unloaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed -= OnThemeChanged;
    }

    /// <summary>Recoloured by hand in <see cref="OnRender"/>, so repaint when the theme changes.</summary>
    private void OnThemeChanged(Wpf.Ui.Appearance.ApplicationTheme theme, System.Windows.Media.Color accent) =>
        InvalidateVisual();

    /// <summary>The moment at a given x. The x <i>can</i> be left of the timeline - pull a drag past the left end -
    /// and that's clamped to the start.</summary>
    private DateTime TimeAt(double x)
    {
        // Callers check that this width is over 10 first, except the button-up handler. With
        // LabelWidth 280 and ActualWidth 1280, x = 780 gives 0.5, the midpoint of From..To.
        double width = ActualWidth - LabelWidth;
        double fraction = Math.Clamp((x - LabelWidth) / width, 0, 1);
        return From.AddTicks((long)((To - From).Ticks * fraction));
    }

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth - LabelWidth;
        // If the area is too narrow or the range is empty, not even the baseline is drawn.
        if (width <= 10 || To <= From) return;

        // WPF-UI's theme: the label text on the axis, the tick lines, and the "now" marker.
        Brush labelBrush = TimelineScale.Resource("TextFillColorSecondaryBrush", Brushes.Gray);
        Brush tickTextBrush = TimelineScale.Resource("TextFillColorPrimaryBrush", Brushes.Black);
        Pen tickPen = new(TimelineScale.Resource("ControlStrokeColorDefaultBrush", Brushes.LightGray), 1);
        // FormattedText needs the monitor's pixels-per-dip to measure and draw text at its real
        // size.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Typeface face = new("Segoe UI");
        TimeSpan step = TimelineScale.Step(From, To, width, 90);
        double spanSeconds = (To - From).TotalSeconds;

        // The axis baseline, along the bottom of the time area.
        dc.DrawLine(tickPen, new Point(LabelWidth, ActualHeight - 0.5), new Point(ActualWidth, ActualHeight - 0.5));

        // A drag in flight: the band it would zoom to.
        if (_dragFrom is double from && _dragTo is double to && Math.Abs(to - from) >= MinDrag)
            dc.DrawRectangle(Converters.Palette.BlueTint, new Pen(Converters.Palette.Blue, 1),
                new Rect(Math.Min(from, to) + 0.5, 2.5, Math.Abs(to - from), ActualHeight - 4));

        // Measured before the ticks, so a tick label that would run into the pill can be left out.
        FormattedText? nowText = null;
        double nowX = 0, nowTextWidth = 0;
        if (Now is DateTime now && now >= From && now <= To)
        {
            nowText = new FormattedText("now " + now.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture),
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, 10.5,
                System.Windows.Media.Brushes.White, dpi);
            nowText.SetFontWeight(FontWeights.SemiBold);
            // This adds 7 pixels of padding on each side, and the text is drawn at nowX + 7. For
            // example, with LabelWidth 280, a time width of 1000 and now a quarter of the way
            // through, the centre is 530 and a 60-wide pill starts at 500.
            nowTextWidth = nowText.Width + 14;
            // Centred on "now", but kept inside the time area.
            nowX = Math.Round(Math.Min(Math.Max(LabelWidth + (now - From).TotalSeconds / spanSeconds * width - nowTextWidth / 2,
                LabelWidth), ActualWidth - nowTextWidth));
        }

        foreach (DateTime tick in TimelineScale.Ticks(From, To, step))
        {
            double x = LabelWidth + (tick - From).TotalSeconds / spanSeconds * width;
            bool dayStart = tick.TimeOfDay == TimeSpan.Zero;
            // Dates at day starts or when the steps are whole days, times otherwise; day starts stand out.
            FormattedText label = new(
                step >= TimeSpan.FromDays(1) || dayStart ? tick.ToString("ddd d MMM", System.Globalization.CultureInfo.CurrentCulture)
                    : tick.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture),
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face,
                11, dayStart ? tickTextBrush : labelBrush, dpi);
            if (dayStart) label.SetFontWeight(FontWeights.SemiBold);
            dc.DrawLine(tickPen, new Point(x, ActualHeight - 6), new Point(x, ActualHeight));
            // Centred on its tick, but pushed inwards at either end so it never crosses into the
            // label column or past the right edge.
            double left = Math.Min(Math.Max(x - label.Width / 2, LabelWidth), ActualWidth - label.Width);
            // A label within 4 pixels of the pill is dropped, but its tick mark is still drawn.
            bool overNow = nowText != null && left < nowX + nowTextWidth + 4 && left + label.Width > nowX - 4;
            if (!overNow) dc.DrawText(label, new Point(left, ActualHeight - 8 - label.Height));
        }

        // "now", on a pill of its own, in the colour running beads use.
        if (nowText is not null)
        {
            // Rounded so the pill's edges fall on whole pixels.
            double nowTop = Math.Round(ActualHeight - 9 - nowText.Height);
            dc.DrawRoundedRectangle(BeadMarks.RunningBrush, null, new Rect(nowX, nowTop, nowTextWidth, nowText.Height + 3), 8, 8);
            dc.DrawText(nowText, new Point(nowX + 7, nowTop + 1));
        }
    }

    /// <summary>Click and drag across the labels to pick the moment to zoom in to; double-click to zoom back out to the whole span.</summary>
    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        double x = e.GetPosition(this).X;
        // Presses over the label column stay unhandled and reach whatever lies beneath.
        if (ZoomCommand is null || ActualWidth - LabelWidth <= 10 || x < LabelWidth) return;

        // The first press of a double-click already started a drag, and its release normally ended
        // it as a click shorter than MinDrag.
        if (e.ClickCount == 2)
        {
            if (ResetZoomCommand?.CanExecute(null) == true) ResetZoomCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Captured so that moves and the release still arrive after the pointer leaves the axis.
        _dragFrom = _dragTo = x;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragFrom is null) return;
        // Clamped to the time area, so the band never covers the label column.
        _dragTo = Math.Clamp(e.GetPosition(this).X, LabelWidth, ActualWidth);
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        // A release with no drag started here, such as the second half of a double-click, does
        // nothing.
        if (_dragFrom is not double from) return;
        double to = _dragTo ?? from;
        // The drag ends before the command runs, so the band and the capture are gone whatever the
        // command does. Releasing the capture raises LostMouseCapture, which then finds nothing
        // left to end.
        EndDrag();
        if (Math.Abs(to - from) < MinDrag) return;

        var zoom = new BeadZoom(TimeAt(Math.Min(from, to)), TimeAt(Math.Max(from, to)), BeadZoomKind.Jump);
        if (ZoomCommand?.CanExecute(zoom) == true) ZoomCommand.Execute(zoom);
        e.Handled = true;
    }

    /// <summary>Something else took the mouse (a dialog, an alt-tab) - don't leave a stale band on the timeline.</summary>
    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_dragFrom is not null) EndDrag();
    }

    private void EndDrag()
    {
        _dragFrom = _dragTo = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        InvalidateVisual();
    }

    /// <summary>Scrolling zooms, about the point under the mouse - Ctrl+scroll, so a plain scroll still
    /// pages the window.</summary>
    protected override void OnMouseWheel(System.Windows.Input.MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);
        // Without Ctrl, the wheel event stays unhandled and bubbles on to the window.
        if (ZoomCommand is null || (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0
            || ActualWidth - LabelWidth <= 10 || To <= From) return;

        long anchored = TimeAt(e.GetPosition(this).X).Ticks;
        // 0.8 and 1.25 are reciprocals, so one notch in followed by one notch out restores the
        // span, apart from tick rounding.
        double factor = e.Delta > 0 ? 0.8 : 1.25; // each notch in 20% - in is smaller, out is larger
        // Stretch the span by the factor but keep the point under the mouse where it was.
        long from = anchored - (long)((anchored - From.Ticks) * factor);
        // For example, with From 0:00, To 10:00 and the mouse at 5:00, zooming in gives from =
        // 5:00 − 5h × 0.8 = 1:00 and to = 1:00 + 8h = 9:00, so 5:00 stays in the middle.
        long to = from + (long)((To - From).Ticks * factor);
        // Clamped because constructing a DateTime outside MinValue..MaxValue throws, and zooming
        // out near either end would reach that.
        var zoom = new BeadZoom(new DateTime(Math.Max(DateTime.MinValue.Ticks, from)), new DateTime(Math.Min(DateTime.MaxValue.Ticks, to)),
            BeadZoomKind.Step);
        if (ZoomCommand.CanExecute(zoom)) ZoomCommand.Execute(zoom);
        e.Handled = true;
    }

    /// <summary>
    /// Every tested point counts as a hit, so the gaps between the drawn labels still take clicks
    /// and the wheel.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
        => new PointHitTestResult(this, hitTestParameters.HitPoint);
}
