using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// The bead timeline of the History and Running pages: a row per server or job, a label column, and
/// each run as a bead along the row's time axis. Beads closer than <see cref="BeadClustering.MinDistance"/>
/// merge into one count mark. A click or the arrow keys select a mark; the view model is told through
/// <see cref="SelectedMark"/>, and moves the selection itself through <see cref="Anchor"/>.
/// </summary>
public sealed class BeadChart : FrameworkElement
{
    public static readonly DependencyProperty RowsProperty = Register(nameof(Rows), typeof(IReadOnlyList<BeadRow>), null, measure: true);
    public static readonly DependencyProperty FromProperty = Register(nameof(From), typeof(DateTime), DateTime.Today);
    public static readonly DependencyProperty ToProperty = Register(nameof(To), typeof(DateTime), DateTime.Today.AddDays(1));
    public static readonly DependencyProperty NowProperty = Register(nameof(Now), typeof(DateTime?), null);
    public static readonly DependencyProperty LabelWidthProperty = Register(nameof(LabelWidth), typeof(double), 260.0);
    public static readonly DependencyProperty ModeProperty = Register(nameof(Mode), typeof(BeadChartMode), BeadChartMode.History);
    public static readonly DependencyProperty HighlightKeyProperty = Register(nameof(HighlightKey), typeof(JobKey?), null);
    public static readonly DependencyProperty DescribeProperty = Register(nameof(Describe), typeof(Func<BeadRow, BeadMark, object?>), null);
    public static readonly DependencyProperty ZoomCommandProperty = Register(nameof(ZoomCommand), typeof(ICommand), null);
    public static readonly DependencyProperty RowClickCommandProperty = Register(nameof(RowClickCommand), typeof(ICommand), null);
    public static readonly DependencyProperty RowDoubleClickCommandProperty = Register(nameof(RowDoubleClickCommand), typeof(ICommand), null);
    public static readonly DependencyProperty OpenCommandProperty = Register(nameof(OpenCommand), typeof(ICommand), null);
    public static readonly DependencyProperty BackCommandProperty = Register(nameof(BackCommand), typeof(ICommand), null);

    public static readonly DependencyProperty SelectedMarkProperty = DependencyProperty.Register(
        nameof(SelectedMark), typeof(BeadSelection), typeof(BeadChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AnchorProperty = DependencyProperty.Register(
        nameof(Anchor), typeof(BeadAnchor), typeof(BeadChart), new PropertyMetadata(null, (d, _) => ((BeadChart)d).FollowAnchor()));

    private readonly ToolTip _tip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Relative };
    private int _version;
    private (BeadRow Row, int Mark)? _hover;

    public BeadChart()
    {
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        ToolTip = _tip;
        ToolTipService.SetInitialShowDelay(this, 200);
        _tip.PlacementTarget = this;
        _tip.Opened += (_, _) => { if (_hover is null) _tip.IsOpen = false; };
    }

    public IReadOnlyList<BeadRow>? Rows { get => (IReadOnlyList<BeadRow>?)GetValue(RowsProperty); set => SetValue(RowsProperty, value); }
    public DateTime From { get => (DateTime)GetValue(FromProperty); set => SetValue(FromProperty, value); }
    public DateTime To { get => (DateTime)GetValue(ToProperty); set => SetValue(ToProperty, value); }
    public DateTime? Now { get => (DateTime?)GetValue(NowProperty); set => SetValue(NowProperty, value); }
    public double LabelWidth { get => (double)GetValue(LabelWidthProperty); set => SetValue(LabelWidthProperty, value); }
    public BeadChartMode Mode { get => (BeadChartMode)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }
    public JobKey? HighlightKey { get => (JobKey?)GetValue(HighlightKeyProperty); set => SetValue(HighlightKeyProperty, value); }
    public Func<BeadRow, BeadMark, object?>? Describe { get => (Func<BeadRow, BeadMark, object?>?)GetValue(DescribeProperty); set => SetValue(DescribeProperty, value); }
    public ICommand? ZoomCommand { get => (ICommand?)GetValue(ZoomCommandProperty); set => SetValue(ZoomCommandProperty, value); }
    public ICommand? RowClickCommand { get => (ICommand?)GetValue(RowClickCommandProperty); set => SetValue(RowClickCommandProperty, value); }
    public ICommand? RowDoubleClickCommand { get => (ICommand?)GetValue(RowDoubleClickCommandProperty); set => SetValue(RowDoubleClickCommandProperty, value); }
    public ICommand? OpenCommand { get => (ICommand?)GetValue(OpenCommandProperty); set => SetValue(OpenCommandProperty, value); }
    public ICommand? BackCommand { get => (ICommand?)GetValue(BackCommandProperty); set => SetValue(BackCommandProperty, value); }
    public BeadSelection? SelectedMark { get => (BeadSelection?)GetValue(SelectedMarkProperty); set => SetValue(SelectedMarkProperty, value); }
    public BeadAnchor? Anchor { get => (BeadAnchor?)GetValue(AnchorProperty); set => SetValue(AnchorProperty, value); }

    private static DependencyProperty Register(string name, Type type, object? value, bool measure = false) =>
        DependencyProperty.Register(name, type, typeof(BeadChart), new FrameworkPropertyMetadata(value,
            (measure ? FrameworkPropertyMetadataOptions.AffectsMeasure : 0) | FrameworkPropertyMetadataOptions.AffectsRender,
            (d, _) => ((BeadChart)d)._version++));

    private IReadOnlyList<BeadRow> RowList => Rows ?? [];
    private double Plot => Math.Max(1, ActualWidth - LabelWidth - 12);

    private double XOf(long ticks) => LabelWidth + (ticks - From.Ticks) / (double)Math.Max(1, To.Ticks - From.Ticks) * Plot;

    private long TicksAt(double x) => From.Ticks + (long)((x - LabelWidth) / Plot * (To.Ticks - From.Ticks));

    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width, RowList.Sum(r => r.Height));

    // ---- The marks of a row -------------------------------------------------------------------

    /// <summary>The row's marks for the current window and width, built again only when either changed.</summary>
    private BeadRowCache Layout(BeadRow row)
    {
        var cache = row.Cache ??= new BeadRowCache();
        if (cache.Version == _version && cache.Plot == Plot && cache.From == From.Ticks && cache.To == To.Ticks) return cache;

        cache.Version = _version;
        cache.Plot = Plot;
        cache.From = From.Ticks;
        cache.To = To.Ticks;
        cache.Mode = Mode;
        cache.Clip = To.Ticks;

        var marks = new List<BeadMark>();
        var shapes = new List<BeadShapeOnRow>();
        var beads = row.Beads;
        var first = BeadClustering.FirstAtOrAfter(beads, From.Ticks);
        for (var i = first; i < beads.Length && beads[i].StartTicks < To.Ticks; i++)
        {
            var bead = beads[i];
            var x = XOf(bead.StartTicks);
            var note = BeadCounts.Of(bead.Note);
            if (marks.Count > 0 && x - marks[^1].X < BeadClustering.MinDistance)
            {
                var last = marks[^1];
                marks[^1] = last with
                {
                    Count = last.Count + 1, Lead = -1, Notes = last.Notes + note,
                    SpanEnd = Math.Max(last.SpanEnd, bead.EndTicks),
                };
                continue;
            }
            marks.Add(new BeadMark(x, i, 1, i, note, bead.StartTicks, bead.EndTicks, false));
            var endX = Math.Min(XOf(bead.EndTicks), LabelWidth + Plot);
            var usualX = Math.Min(XOf(bead.UsualEndTicks), LabelWidth + Plot);
            shapes.Add(new BeadShapeOnRow
            {
                NodeX = usualX,
                Node = bead.HasNorm && bead.Long && usualX - x > BeadClustering.MinDistance / 2,
                Ghost = bead.IsRunning && bead.HasNorm && usualX > endX,
                X = x,
                Radius = BeadMarks.BeadDiameter(bead.Size, bead.Long) / 2,
                Left = x - BeadMarks.BeadDiameter(bead.Size, bead.Long) / 2,
                Right = x + BeadMarks.BeadDiameter(bead.Size, bead.Long) / 2,
                EndX = endX,
                Thread = endX - x > BeadClustering.MinDistance / 2,
                Running = bead.IsRunning,
                RingRunning = bead.IsRunning,
                Past = Now is { } now && bead.EndTicks < now.Ticks,
                ThreadFrom = x,
                Fraction = bead.IsRunning && bead.HasNorm ? bead.Ratio : null,
            });
        }
        cache.Marks = [.. marks];
        cache.Shapes = [.. shapes];
        return cache;
    }

    // ---- Drawing -------------------------------------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var selection = SelectedMark;
        double y = 0;
        foreach (var row in RowList)
        {
            var mid = y + row.Height / 2;
            var cache = Layout(row);
            cache.Lit = HighlightKey is { } key && row.Key == key;
            if (row.Striped || cache.Lit)
                dc.DrawRectangle(TimelineScale.Resource("SubtleFillColorSecondaryBrush", Brushes.Transparent), null, new Rect(0, y, ActualWidth, row.Height));
            if (row.Accent is { } accent && row.Kind == BeadRowKind.Server)
                dc.DrawRectangle(accent, null, new Rect(0, y + 3, 3, row.Height - 6));

            if (cache.TextVersion != _version)
            {
                cache.TextVersion = _version;
                cache.Label = BeadMarks.Label(row.Label, dpi, strong: row.Kind != BeadRowKind.Job);
                cache.Label.MaxTextWidth = Math.Max(1, LabelWidth - (row.Indent ? 28 : 12));
                cache.Label.MaxLineCount = 1;
                cache.Label.Trimming = TextTrimming.CharacterEllipsis;
                cache.Note = row.ShortNote is { Length: > 0 } note ? BeadMarks.Label(note, dpi) : null;
                cache.Sub = row.SubLabel is { Length: > 0 } sub && row.Height >= 36 ? BeadMarks.Label(sub, dpi) : null;
                cache.TextWidth = cache.Label.Width;
            }
            BeadMarks.DrawLabel(dc, cache.Label!, row.Indent ? 20 : 8, cache.Sub is null ? mid : mid - 7);
            if (cache.Sub is { } subLabel) BeadMarks.DrawLabel(dc, subLabel, row.Indent ? 20 : 8, mid + 7);
            if (row.Kind == BeadRowKind.Band) DrawRidge(dc, row, cache, y);

            if (row.ShowsMarks)
            {
                for (var m = 0; m < cache.Marks.Length; m++)
                {
                    var mark = cache.Marks[m];
                    var c = new Point(mark.X, mid);
                    if (mark.Count > 1)
                    {
                        BeadMarks.DrawCount(dc, c, mark.Count, dpi, mark.Notes.Badge);
                    }
                    else
                    {
                        var shape = cache.Shapes[Math.Min(m, cache.Shapes.Length - 1)];
                        if (shape.Thread)
                            BeadMarks.DrawThread(dc, shape.X, shape.EndX, mid, shape.Running ? BeadThread.Running : row.Beads[mark.First].Long ? BeadThread.Long : BeadThread.Plain);
                        if (shape.Ghost)
                            BeadMarks.DrawThread(dc, shape.EndX, shape.NodeX, mid, BeadThread.Dotted);
                        if (shape.Node || shape.Ghost)
                            BeadMarks.DrawNode(dc, shape.NodeX, mid);
                        DrawBead(dc, row.Beads[mark.First], c, shape.Fraction);
                    }
                    if (selection is not null && ReferenceEquals(selection.Row, row) && mark.Contains(selection.Index))
                        BeadMarks.DrawSelection(dc, c, mark.Count > 1 ? BeadMarks.CountDiameter(mark.Count) : BeadMarks.BeadDiameter(row.Beads[mark.First].Size, row.Beads[mark.First].Long));
                }
            }
            y += row.Height;
        }

        if (Now is { } at && at >= From && at <= To)
        {
            var x = XOf(at.Ticks);
            dc.DrawLine(new Pen(BeadMarks.RunningBrush, 1), new Point(x, 0), new Point(x, y));
        }
    }

    /// <summary>How many runs go on at once over the window, as a filled ridge; rebuilt only when the window or size changed.</summary>
    private void DrawRidge(DrawingContext dc, BeadRow row, BeadRowCache cache, double top)
    {
        if (row.Density is not { } density || density.Load.Length == 0) return;
        var height = row.Height - 4;
        var scale = Math.Max(1, row.DensityScale);
        if (cache.RidgeVersion != _version || cache.RidgePlot != Plot || cache.RidgeHeight != height
            || cache.RidgeScale != scale || cache.RidgeFrom != From.Ticks || cache.RidgeTo != To.Ticks)
        {
            var fill = new StreamGeometry();
            var line = new StreamGeometry();
            using (var f = fill.Open())
            using (var l = line.Open())
            {
                var x0 = XOf(density.FromTicks);
                f.BeginFigure(new Point(x0, height), true, true);
                l.BeginFigure(new Point(x0, height), false, false);
                for (var i = 0; i < density.Load.Length; i++)
                {
                    var yv = height - density.Load[i] / scale * height;
                    var a = new Point(XOf(density.FromTicks + i * density.StepTicks), yv);
                    var b = new Point(XOf(density.FromTicks + (i + 1) * density.StepTicks), yv);
                    f.LineTo(a, false, false); f.LineTo(b, false, false);
                    l.LineTo(a, true, false); l.LineTo(b, true, false);
                }
                f.LineTo(new Point(XOf(density.FromTicks + density.Load.Length * density.StepTicks), height), false, false);
            }
            fill.Freeze();
            line.Freeze();
            (cache.RidgeFill, cache.RidgeLine) = (fill, line);
            (cache.RidgeVersion, cache.RidgePlot, cache.RidgeHeight, cache.RidgeScale, cache.RidgeFrom, cache.RidgeTo) =
                (_version, Plot, height, scale, From.Ticks, To.Ticks);
        }
        dc.PushClip(new RectangleGeometry(new Rect(LabelWidth, top, Plot, row.Height)));
        dc.PushTransform(new TranslateTransform(0, top + 2));
        dc.DrawGeometry(RhythmScale.Alpha(BeadMarks.RunningBrush, 70 / 255.0), null, cache.RidgeFill);
        dc.DrawGeometry(null, new Pen(BeadMarks.RunningBrush, 1), cache.RidgeLine);
        dc.Pop();
        dc.Pop();
    }

    private static void DrawBead(DrawingContext dc, Bead bead, Point c, double? fraction)
    {
        switch (bead.Shape)
        {
            case BeadShape.Diamond: BeadMarks.DrawFailed(dc, c, bead.Long); break;
            case BeadShape.Square: BeadMarks.DrawCanceled(dc, c, bead.Long); break;
            case BeadShape.Ring: BeadMarks.DrawRunning(dc, c, fraction); break;
            default: BeadMarks.DrawBead(dc, c, bead.Size, bead.Long); break;
        }
    }

    // ---- Finding marks -------------------------------------------------------------------------

    private (BeadRow Row, double Top)? RowAt(double y)
    {
        double top = 0;
        foreach (var row in RowList)
        {
            if (y >= top && y < top + row.Height) return (row, top);
            top += row.Height;
        }
        return null;
    }

    private double TopOf(BeadRow row)
    {
        double top = 0;
        foreach (var r in RowList)
        {
            if (ReferenceEquals(r, row)) return top;
            top += r.Height;
        }
        return -1;
    }

    private static int MarkNear(BeadRowCache cache, double x)
    {
        int best = -1;
        var bestDistance = BeadClustering.HitReach;
        for (var m = 0; m < cache.Marks.Length; m++)
        {
            var d = Math.Abs(cache.Marks[m].X - x);
            if (d <= bestDistance) { best = m; bestDistance = d; }
        }
        return best;
    }

    private static int MarkOf(BeadRowCache cache, int bead)
    {
        for (var m = 0; m < cache.Marks.Length; m++)
            if (cache.Marks[m].Contains(bead)) return m;
        return -1;
    }

    private void Select(BeadRow row, int mark, bool reveal)
    {
        var cache = Layout(row);
        if (mark < 0 || mark >= cache.Marks.Length) return;
        var m = cache.Marks[mark];
        var index = SelectedMark is { } s && ReferenceEquals(s.Row, row) && m.Contains(s.Index) ? s.Index : m.Anchor;
        SelectedMark = new BeadSelection(row, index, m.First, m.Count, m.SpanStart, m.SpanEnd);
        if (reveal) BringIntoView(new Rect(Math.Max(0, m.X - 40), TopOf(row), 80, row.Height));
    }

    private void FollowAnchor()
    {
        if (Anchor is not { } anchor) return;
        var row = RowList.FirstOrDefault(r => ReferenceEquals(r, anchor.Row));
        if (row is null || ActualWidth <= 0) return;
        var mark = MarkOf(Layout(row), anchor.Index);
        if (mark < 0) return;
        var m = row.Cache!.Marks[mark];
        SelectedMark = new BeadSelection(row, anchor.Index, m.First, m.Count, m.SpanStart, m.SpanEnd);
        if (anchor.Reveal) BringIntoView(new Rect(Math.Max(0, m.X - 40), TopOf(row), 80, row.Height));
    }

    // ---- Mouse ---------------------------------------------------------------------------------

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(this);
        if (RowAt(p.Y) is not { } hit) return;
        if (p.X < LabelWidth)
        {
            Execute(e.ClickCount == 2 ? RowDoubleClickCommand : RowClickCommand, hit.Row);
        }
        else if (hit.Row.ShowsMarks && MarkNear(Layout(hit.Row), p.X) is var mark and >= 0)
        {
            Select(hit.Row, mark, reveal: false);
            if (e.ClickCount == 2) Execute(OpenCommand, null);
        }
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        (BeadRow, int)? hover = null;
        if (RowAt(p.Y) is { } hit && hit.Row.ShowsMarks && p.X >= LabelWidth && MarkNear(Layout(hit.Row), p.X) is var mark and >= 0)
            hover = (hit.Row, mark);
        if (hover == _hover) return;
        _hover = hover;
        ShowTip(hover);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _hover = null;
        _tip.IsOpen = false;
    }

    private void ShowTip((BeadRow Row, int Mark)? target)
    {
        if (target is not { } t || Describe is not { } describe)
        {
            _tip.IsOpen = false;
            return;
        }
        var mark = t.Row.Cache!.Marks[t.Mark];
        _tip.Content = describe(t.Row, mark);
        _tip.HorizontalOffset = mark.X + 12;
        _tip.VerticalOffset = TopOf(t.Row) + t.Row.Height;
        _tip.IsOpen = _tip.Content is not null;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        var span = To.Ticks - From.Ticks;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            var at = TicksAt(e.GetPosition(this).X);
            var factor = e.Delta > 0 ? 0.8 : 1.25;
            var from = at - (long)((at - From.Ticks) * factor);
            Execute(ZoomCommand, new BeadZoom(new DateTime(from), new DateTime(from + (long)(span * factor)), BeadZoomKind.Step));
            e.Handled = true;
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            var shift = (e.Delta > 0 ? -span : span) / 10;
            Execute(ZoomCommand, new BeadZoom(new DateTime(From.Ticks + shift), new DateTime(To.Ticks + shift), BeadZoomKind.Pan));
            e.Handled = true;
        }
    }

    // ---- Keys ----------------------------------------------------------------------------------

    protected override void OnKeyDown(KeyEventArgs e)
    {
        e.Handled = Press(e.Key);
    }

    /// <summary>One key: arrows move the selection, Enter opens it, Escape goes back, + and − zoom.</summary>
    private bool Press(Key key)
    {
        var rows = RowList;
        var selected = SelectedMark;
        switch (key)
        {
            case Key.Enter:
                Execute(OpenCommand, true);
                return true;
            case Key.Escape:
                Execute(BackCommand, null);
                return true;
            case Key.Add or Key.OemPlus or Key.Subtract or Key.OemMinus:
            {
                var factor = key is Key.Add or Key.OemPlus ? 0.5 : 2.0;
                var middle = selected is not null ? (selected.SpanStart + selected.SpanEnd) / 2 : (From.Ticks + To.Ticks) / 2;
                var half = (long)((To.Ticks - From.Ticks) * factor / 2);
                Execute(ZoomCommand, new BeadZoom(new DateTime(middle - half), new DateTime(middle + half), BeadZoomKind.Step));
                return true;
            }
            case Key.Left or Key.Right:
            {
                var row = selected?.Row ?? rows.FirstOrDefault(r => r.ShowsMarks && Layout(r).Marks.Length > 0);
                if (row is null) return false;
                var cache = Layout(row);
                var at = selected is null ? -1 : MarkOf(cache, selected.Index);
                var next = selected is null ? (key == Key.Right ? 0 : cache.Marks.Length - 1) : at + (key == Key.Right ? 1 : -1);
                if (next >= 0 && next < cache.Marks.Length) Select(row, next, reveal: true);
                return true;
            }
            case Key.Up or Key.Down:
            {
                var index = selected is null ? -1 : rows.ToList().FindIndex(r => ReferenceEquals(r, selected.Row));
                var x = selected is null ? LabelWidth : XOf(selected.SpanStart);
                for (var i = index + (key == Key.Down ? 1 : -1); i >= 0 && i < rows.Count; i += key == Key.Down ? 1 : -1)
                {
                    if (!rows[i].ShowsMarks) continue;
                    var cache = Layout(rows[i]);
                    if (cache.Marks.Length == 0) continue;
                    var nearest = Enumerable.Range(0, cache.Marks.Length).MinBy(m => Math.Abs(cache.Marks[m].X - x));
                    Select(rows[i], nearest, reveal: true);
                    return true;
                }
                return true;
            }
        }
        return false;
    }

    private static void Execute(ICommand? command, object? parameter)
    {
        if (command?.CanExecute(parameter) == true) command.Execute(parameter);
    }

    // ---- Snapshot runs -------------------------------------------------------------------------

    private static BeadChart? Find(DependencyObject? root)
    {
        if (root is null) return null;
        if (root is BeadChart { IsVisible: true } chart) return chart;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (Find(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }

    /// <summary>Presses the keys of a snapshot run (names of <see cref="Key"/>, separated by spaces or commas) on the chart under <paramref name="root"/>.</summary>
    public static void PressForSnapshot(FrameworkElement? root, string keys)
    {
        if (Find(root) is not { } chart) return;
        chart.UpdateLayout();
        foreach (var name in keys.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            var key = name switch { "+" => Key.Add, "-" => Key.Subtract, _ => Enum.TryParse<Key>(name, true, out var k) ? k : Key.None };
            if (key != Key.None) chart.Press(key);
        }
    }

    /// <summary>Opens the hover text of one bead for a snapshot run and returns it, placed where a pointer would open it.</summary>
    public static FrameworkElement? HoverForSnapshot(FrameworkElement root, (BeadRow Row, int Index)? target)
    {
        if (target is not { } t || Find(root) is not { } chart) return null;
        var mark = MarkOf(chart.Layout(t.Row), t.Index);
        if (mark < 0) return null;
        chart._hover = (t.Row, mark);
        chart.ShowTip(chart._hover);
        return chart._tip;
    }
}
