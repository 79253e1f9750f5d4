using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// The Rhythm page's surface: one line per <see cref="RhythmRow"/> over the minute-of-day axis that
/// <see cref="RhythmAxis"/> and <see cref="RhythmOverlay"/> share. A band or server row draws how many
/// jobs run at once as a ridge; a job row draws each run and predicted run of the fold as a bar, one
/// lane per day when the row is focused. A click selects a run, pins the cursor, or (on the label)
/// expands a server or focuses a job.
/// </summary>
public sealed class RhythmSurface : FrameworkElement
{
    public static readonly DependencyProperty RowsProperty = Register(nameof(Rows), typeof(IReadOnlyList<RhythmRow>), null, measure: true);
    public static readonly DependencyProperty LanesProperty = Register(nameof(Lanes), typeof(int), 1);
    public static readonly DependencyProperty LaneDatesProperty = Register(nameof(LaneDates), typeof(IReadOnlyList<DateTime>), null);
    public static readonly DependencyProperty NowMinuteProperty = Register(nameof(NowMinute), typeof(double?), null);
    public static readonly DependencyProperty NowLaneProperty = Register(nameof(NowLane), typeof(int), -1);
    public static readonly DependencyProperty PeakProperty = Register(nameof(Peak), typeof(int), 0);
    public static readonly DependencyProperty HeatThresholdProperty = Register(nameof(HeatThreshold), typeof(int), 3);
    public static readonly DependencyProperty OriginMinutesProperty = Register(nameof(OriginMinutes), typeof(int), 0);
    public static readonly DependencyProperty LabelWidthProperty = Register(nameof(LabelWidth), typeof(double), 240.0);
    public static readonly DependencyProperty HighlightKeysProperty = Register(nameof(HighlightKeys), typeof(IReadOnlySet<JobKey>), null);
    public static readonly DependencyProperty IsolatedLaneProperty = Register(nameof(IsolatedLane), typeof(int?), null);
    public static readonly DependencyProperty PreviewLaneProperty = Register(nameof(PreviewLane), typeof(int?), null);
    public static readonly DependencyProperty DeviatedLanesProperty = Register(nameof(DeviatedLanes), typeof(IReadOnlySet<int>), null);
    public static readonly DependencyProperty RowClickCommandProperty = Register(nameof(RowClickCommand), typeof(ICommand), null);
    public static readonly DependencyProperty RowDoubleClickCommandProperty = Register(nameof(RowDoubleClickCommand), typeof(ICommand), null);
    public static readonly DependencyProperty ViewStartProperty = TwoWay(nameof(ViewStart), typeof(double), 0.0);
    public static readonly DependencyProperty ViewEndProperty = TwoWay(nameof(ViewEnd), typeof(double), 1440.0);
    public static readonly DependencyProperty PinnedMinuteProperty = TwoWay(nameof(PinnedMinute), typeof(double?), null);
    public static readonly DependencyProperty SelectedInstanceProperty = TwoWay(nameof(SelectedInstance), typeof(FoldInstance), null);

    public static readonly DependencyProperty SnapshotHoverProperty = DependencyProperty.Register(
        nameof(SnapshotHover), typeof(string), typeof(RhythmSurface), new PropertyMetadata(null, (d, _) => ((RhythmSurface)d).HoverForSnapshot()));

    public static readonly DependencyProperty SnapshotKeysProperty = DependencyProperty.Register(
        nameof(SnapshotKeys), typeof(string), typeof(RhythmSurface), new PropertyMetadata(null, (d, _) => ((RhythmSurface)d).PressForSnapshot()));

    private readonly ToolTip _tip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Relative };
    private object? _hover;

    public RhythmSurface()
    {
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        ToolTip = _tip;
        _tip.PlacementTarget = this;
        _tip.Opened += (_, _) => { if (_hover is null) _tip.IsOpen = false; };
        Loaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed += OnThemeChanged;
        Unloaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed -= OnThemeChanged;
    }

    public IReadOnlyList<RhythmRow>? Rows { get => (IReadOnlyList<RhythmRow>?)GetValue(RowsProperty); set => SetValue(RowsProperty, value); }
    public int Lanes { get => (int)GetValue(LanesProperty); set => SetValue(LanesProperty, value); }
    public IReadOnlyList<DateTime>? LaneDates { get => (IReadOnlyList<DateTime>?)GetValue(LaneDatesProperty); set => SetValue(LaneDatesProperty, value); }
    public double? NowMinute { get => (double?)GetValue(NowMinuteProperty); set => SetValue(NowMinuteProperty, value); }
    public int NowLane { get => (int)GetValue(NowLaneProperty); set => SetValue(NowLaneProperty, value); }
    public int Peak { get => (int)GetValue(PeakProperty); set => SetValue(PeakProperty, value); }
    public int HeatThreshold { get => (int)GetValue(HeatThresholdProperty); set => SetValue(HeatThresholdProperty, value); }
    public int OriginMinutes { get => (int)GetValue(OriginMinutesProperty); set => SetValue(OriginMinutesProperty, value); }
    public double LabelWidth { get => (double)GetValue(LabelWidthProperty); set => SetValue(LabelWidthProperty, value); }
    public IReadOnlySet<JobKey>? HighlightKeys { get => (IReadOnlySet<JobKey>?)GetValue(HighlightKeysProperty); set => SetValue(HighlightKeysProperty, value); }
    public int? IsolatedLane { get => (int?)GetValue(IsolatedLaneProperty); set => SetValue(IsolatedLaneProperty, value); }
    public int? PreviewLane { get => (int?)GetValue(PreviewLaneProperty); set => SetValue(PreviewLaneProperty, value); }
    public IReadOnlySet<int>? DeviatedLanes { get => (IReadOnlySet<int>?)GetValue(DeviatedLanesProperty); set => SetValue(DeviatedLanesProperty, value); }
    public ICommand? RowClickCommand { get => (ICommand?)GetValue(RowClickCommandProperty); set => SetValue(RowClickCommandProperty, value); }
    public ICommand? RowDoubleClickCommand { get => (ICommand?)GetValue(RowDoubleClickCommandProperty); set => SetValue(RowDoubleClickCommandProperty, value); }
    public double ViewStart { get => (double)GetValue(ViewStartProperty); set => SetValue(ViewStartProperty, value); }
    public double ViewEnd { get => (double)GetValue(ViewEndProperty); set => SetValue(ViewEndProperty, value); }
    public double? PinnedMinute { get => (double?)GetValue(PinnedMinuteProperty); set => SetValue(PinnedMinuteProperty, value); }
    public FoldInstance? SelectedInstance { get => (FoldInstance?)GetValue(SelectedInstanceProperty); set => SetValue(SelectedInstanceProperty, value); }
    public string? SnapshotHover { get => (string?)GetValue(SnapshotHoverProperty); set => SetValue(SnapshotHoverProperty, value); }
    public string? SnapshotKeys { get => (string?)GetValue(SnapshotKeysProperty); set => SetValue(SnapshotKeysProperty, value); }

    private static DependencyProperty Register(string name, Type type, object? value, bool measure = false) =>
        DependencyProperty.Register(name, type, typeof(RhythmSurface), new FrameworkPropertyMetadata(value,
            (measure ? FrameworkPropertyMetadataOptions.AffectsMeasure : 0) | FrameworkPropertyMetadataOptions.AffectsRender));

    private static DependencyProperty TwoWay(string name, Type type, object? value) =>
        DependencyProperty.Register(name, type, typeof(RhythmSurface), new FrameworkPropertyMetadata(value,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    private void OnThemeChanged(Wpf.Ui.Appearance.ApplicationTheme theme, Color accent) => InvalidateVisual();

    private IReadOnlyList<RhythmRow> RowList => Rows ?? [];
    private double Plot => Math.Max(1, ActualWidth - LabelWidth);
    private double XOf(double minute) => RhythmScale.X(minute, LabelWidth, Plot, ViewStart, ViewEnd);
    private double MinuteAt(double x) => RhythmScale.Minute(x, LabelWidth, Plot, ViewStart, ViewEnd);

    /// <summary>The lane drawn alone, when one is isolated or previewed.</summary>
    private int? OnlyLane => PreviewLane ?? IsolatedLane;

    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width, RowList.Sum(r => r.Height));

    // ---- Drawing -------------------------------------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var text = TimelineScale.Resource("TextFillColorPrimaryBrush", Brushes.Black);
        var muted = TimelineScale.Resource("TextFillColorSecondaryBrush", Brushes.Gray);
        var subtle = TimelineScale.Resource("SubtleFillColorSecondaryBrush", Brushes.Transparent);
        var line = RhythmScale.FrozenPen(TimelineScale.Resource("ControlStrokeColorDefaultBrush", Brushes.LightGray), 1);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double top = 0;
        foreach (var row in RowList)
        {
            if (row.IsFocused || (row.Key is { } key && HighlightKeys?.Contains(key) == true))
                dc.DrawRectangle(subtle, null, new Rect(0, top, ActualWidth, row.Height));
            if (row.Accent is { } accent)
                dc.DrawRectangle(accent, null, new Rect(0, top + 3, 3, row.Height - 6));

            var indent = row.Kind is RhythmRowKind.Job or RhythmRowKind.Frequent ? 18 : 6;
            var label = new FormattedText(row.Label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, text, dpi)
            { MaxTextWidth = Math.Max(1, LabelWidth - indent - 4), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            if (row.Kind != RhythmRowKind.Job) label.SetFontWeight(FontWeights.SemiBold);
            dc.DrawText(label, new Point(indent, top + 2));
            if (row.SubLabel is { Length: > 0 } sub && row.Height >= 30)
                dc.DrawText(new FormattedText(sub, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, muted, dpi)
                { MaxTextWidth = Math.Max(1, LabelWidth - indent - 4), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis },
                new Point(indent, top + 17));

            dc.PushClip(new RectangleGeometry(new Rect(LabelWidth, top, Plot, row.Height)));
            switch (row.Kind)
            {
                case RhythmRowKind.Band or RhythmRowKind.Server:
                    DrawRidge(dc, row, top);
                    break;
                case RhythmRowKind.Job:
                    DrawPieces(dc, row, top);
                    break;
                case RhythmRowKind.Frequent:
                    if (row.Band is { } band)
                        dc.DrawRectangle(RhythmScale.Alpha(Palette.Gray, 0.3), null, new Rect(XOf(band.Start), top + row.Height / 2 - 3, Math.Max(1, XOf(band.End) - XOf(band.Start)), 6));
                    foreach (var problem in row.Problems ?? [])
                        if (OnlyLane is not { } only || only == problem.Lane)
                            dc.DrawEllipse(Palette.Red, null, new Point(XOf(problem.Minute), top + row.Height / 2), 3, 3);
                    break;
            }
            dc.Pop();
            top += row.Height;
            dc.DrawLine(line, new Point(0, top - 0.5), new Point(ActualWidth, top - 0.5));
        }
    }

    /// <summary>How many jobs run at once, minute by minute, as a filled ridge; rebuilt only when its inputs change.</summary>
    private void DrawRidge(DrawingContext dc, RhythmRow row, double top)
    {
        var lane = OnlyLane ?? -1;
        var counts = lane >= 0 && row.PerLane is { } perLane && lane < perLane.Length ? perLane[lane] : row.Max;
        if (counts is null) return;
        var height = row.Height - 4;
        var scale = Math.Max(1, Math.Max(Peak, counts.DefaultIfEmpty(0).Max()));
        var cache = row.Cache;
        if (cache is null || cache.Plot != Plot || cache.Start != ViewStart || cache.End != ViewEnd
            || cache.Height != height || cache.Scale != scale || cache.Lane != lane)
        {
            var fill = new StreamGeometry();
            using (var g = fill.Open())
            {
                g.BeginFigure(new Point(XOf(0), height), true, true);
                for (var m = 0; m < counts.Length; m++)
                {
                    var y = height - counts[m] / (double)scale * height;
                    g.LineTo(new Point(XOf(m), y), false, false);
                    g.LineTo(new Point(XOf(m + 1), y), false, false);
                }
                g.LineTo(new Point(XOf(counts.Length), height), false, false);
            }
            fill.Freeze();
            cache = row.Cache = new RidgeCache
            {
                Plot = Plot, Start = ViewStart, End = ViewEnd, Height = height, Scale = scale, Lane = lane,
                Peak = counts.DefaultIfEmpty(0).Max(), Fill = fill,
            };
        }
        dc.PushTransform(new TranslateTransform(0, top + 2));
        var busy = cache.Peak >= HeatThreshold;
        dc.DrawGeometry(RhythmScale.Alpha(busy ? Palette.Amber : Palette.Blue, 0.45), null, cache.Fill);
        dc.Pop();
    }

    /// <summary>Each piece of the row's runs and predicted runs as a bar, on its lane when the row is focused.</summary>
    private void DrawPieces(DrawingContext dc, RhythmRow row, double top)
    {
        if (row.Pieces is not { } pieces) return;
        var lanes = Math.Max(1, Lanes);
        var laneHeight = row.IsFocused ? (row.Height - 8) / lanes : 0;
        foreach (var piece in pieces)
        {
            if (OnlyLane is { } only && piece.Lane != only) continue;
            var y = row.IsFocused ? top + 4 + piece.Lane * laneHeight + laneHeight / 2 : top + row.Height / 2;
            var x1 = XOf(piece.StartMinute);
            var x2 = Math.Max(x1 + 2, XOf(piece.EndMinute));
            var instance = piece.Instance;
            var rect = new Rect(x1, y - 3, x2 - x1, 6);
            if (instance.IsProjected)
                dc.DrawRectangle(null, RhythmScale.FrozenPen(instance.Has(FoldFlags.Missed) ? Palette.Red : Palette.Gray, 1), rect);
            else
                dc.DrawRectangle(BrushOf(instance), null, rect);
            if (ReferenceEquals(instance, SelectedInstance))
                dc.DrawRectangle(null, RhythmScale.FrozenPen(TimelineScale.Resource("TextFillColorPrimaryBrush", Brushes.Black), 1.5), new Rect(x1 - 2, y - 5, x2 - x1 + 4, 10));
        }
    }

    private static Brush BrushOf(FoldInstance i) =>
        i.Has(FoldFlags.Problem) ? Palette.Red
        : i.Has(FoldFlags.Running) ? Palette.Blue
        : i.Has(FoldFlags.Long) ? Palette.Purple
        : i.Has(FoldFlags.Late) || i.Has(FoldFlags.Unscheduled) ? Palette.Amber
        : Palette.Green;

    // ---- Finding what is under the pointer ---------------------------------------------------

    private (RhythmRow Row, double Top)? RowAt(double y)
    {
        double top = 0;
        foreach (var row in RowList)
        {
            if (y >= top && y < top + row.Height) return (row, top);
            top += row.Height;
        }
        return null;
    }

    private FoldPiece? PieceAt(RhythmRow row, double top, Point p)
    {
        if (row.Kind != RhythmRowKind.Job || row.Pieces is not { } pieces) return null;
        var minute = MinuteAt(p.X);
        var reach = 4 * (ViewEnd - ViewStart) / Plot;
        var lanes = Math.Max(1, Lanes);
        var laneHeight = row.IsFocused ? (row.Height - 8) / lanes : 0;
        return pieces.Where(piece => (OnlyLane is not { } only || piece.Lane == only)
                                     && minute >= piece.StartMinute - reach && minute <= piece.EndMinute + reach
                                     && (!row.IsFocused || (int)((p.Y - top - 4) / laneHeight) == piece.Lane))
            .OrderBy(piece => piece.Instance.IsProjected).FirstOrDefault();
    }

    /// <summary>What the pointer is over, as hover content: a run, a minute of a band, or the job's slots.</summary>
    private object? Describe(Point p)
    {
        if (p.X < LabelWidth || RowAt(p.Y) is not { } hit) return null;
        var row = hit.Row;
        if (PieceAt(row, hit.Top, p) is { } piece) return row.DescribeInstance?.Invoke(piece.Instance);
        if (row.Kind is RhythmRowKind.Band or RhythmRowKind.Server)
            return row.DescribeMinute?.Invoke((int)Math.Clamp(MinuteAt(p.X), 0, 1439));
        if (row.Slots is { Count: > 0 } slots && row.DescribeSlots?.Invoke(slots) is { } card)
            return new RhythmCardView(card);
        return null;
    }

    // ---- Mouse ---------------------------------------------------------------------------------

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(this);
        if (RowAt(p.Y) is not { } hit) return;
        if (p.X < LabelWidth)
            Execute(e.ClickCount == 2 ? RowDoubleClickCommand : RowClickCommand, hit.Row);
        else if (e.ClickCount == 2)
            Execute(RowDoubleClickCommand, hit.Row);
        else if (PieceAt(hit.Row, hit.Top, p) is { } piece)
            SelectedInstance = piece.Instance;
        else
            PinnedMinute = Math.Clamp(MinuteAt(p.X), 0, RhythmScale.MinutesPerDay);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var content = Describe(e.GetPosition(this));
        if (Equals(content, _hover)) return;
        _hover = content;
        _tip.Content = content;
        _tip.HorizontalOffset = e.GetPosition(this).X + 12;
        _tip.VerticalOffset = e.GetPosition(this).Y + 16;
        _tip.IsOpen = content is not null;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _hover = null;
        _tip.IsOpen = false;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            (ViewStart, ViewEnd) = RhythmScale.Zoom(ViewStart, ViewEnd, MinuteAt(e.GetPosition(this).X), e.Delta > 0 ? 0.8 : 1.25);
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            (ViewStart, ViewEnd) = RhythmScale.Pan(ViewStart, ViewEnd, (e.Delta > 0 ? -1 : 1) * (ViewEnd - ViewStart) / 10);
        else
            return;
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e) => e.Handled = Press(e.Key);

    /// <summary>+ and − zoom about the middle, ← and → pan, 0 shows the whole day, Escape unpins.</summary>
    private bool Press(Key key)
    {
        var middle = (ViewStart + ViewEnd) / 2;
        switch (key)
        {
            case Key.Add or Key.OemPlus: (ViewStart, ViewEnd) = RhythmScale.Zoom(ViewStart, ViewEnd, middle, 0.5); return true;
            case Key.Subtract or Key.OemMinus: (ViewStart, ViewEnd) = RhythmScale.Zoom(ViewStart, ViewEnd, middle, 2); return true;
            case Key.Left or Key.Right: (ViewStart, ViewEnd) = RhythmScale.Pan(ViewStart, ViewEnd, (key == Key.Left ? -1 : 1) * (ViewEnd - ViewStart) / 4); return true;
            case Key.D0 or Key.NumPad0: (ViewStart, ViewEnd) = (0, RhythmScale.MinutesPerDay); return true;
            case Key.Escape: PinnedMinute = null; SelectedInstance = null; return true;
        }
        return false;
    }

    private static void Execute(ICommand? command, object? parameter)
    {
        if (command?.CanExecute(parameter) == true) command.Execute(parameter);
    }

    // ---- Snapshot runs -------------------------------------------------------------------------

    /// <summary>A snapshot run's hover: the band's text at a clock time ("HH:mm").</summary>
    private void HoverForSnapshot()
    {
        if (SnapshotHover is not { } at || !TimeSpan.TryParse(at, CultureInfo.InvariantCulture, out var time)) return;
        var minute = DayFold.MinuteOfDay(DateTime.Today + time, OriginMinutes);
        var band = RowList.FirstOrDefault(r => r.Kind == RhythmRowKind.Band);
        if (band?.DescribeMinute?.Invoke((int)minute) is not { } text) return;
        _hover = text;
        _tip.Content = text;
        _tip.HorizontalOffset = XOf(minute) + 12;
        _tip.VerticalOffset = band.Height;
        _tip.IsOpen = true;
    }

    /// <summary>A snapshot run's key presses: names of <see cref="Key"/>, separated by spaces or commas.</summary>
    private void PressForSnapshot()
    {
        foreach (var name in (SnapshotKeys ?? "").Split([' ', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            var key = name switch { "+" => Key.Add, "-" => Key.Subtract, "0" => Key.D0, _ => Enum.TryParse<Key>(name, true, out var k) ? k : Key.None };
            if (key != Key.None) Press(key);
        }
    }
}
