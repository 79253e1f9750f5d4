using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// The bead timeline of the History and Running pages: a row per server or job, a label column, and
/// each run as a bead along the row's time axis. Beads closer than <see cref="BeadClustering.MinDistance"/>
/// merge into one count mark; a run that began before <see cref="From"/> and still goes on is pinned at the
/// left edge. A click or the arrow keys select a mark; the view model is told through
/// <see cref="SelectedMark"/>, and moves the selection itself through <see cref="Anchor"/>. The marks,
/// threads and words are those of <see cref="BeadMarkSheet"/>.
/// </summary>
public sealed class BeadChart : FrameworkElement
{
    /// <summary>
    /// The only property that affects measure: the desired height is the sum of the row heights.
    /// </summary>
    public static readonly DependencyProperty RowsProperty = Register(nameof(Rows), typeof(IReadOnlyList<BeadRow>), null, measure: true);
    /// <summary>
    /// Evaluated once, when the type is first used, not per chart.
    /// </summary>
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

    /// <summary>
    /// Two-way by default so the view model hears about a selection made here. It does not bump
    /// _version, yet a change of selected row still rebuilds that row's words through SpeaksWords.
    /// </summary>
    public static readonly DependencyProperty SelectedMarkProperty = DependencyProperty.Register(
        nameof(SelectedMark), typeof(BeadSelection), typeof(BeadChart),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The callback runs only when the value changes, so setting an equal anchor again does not
    /// reselect.
    /// </summary>
    public static readonly DependencyProperty AnchorProperty = DependencyProperty.Register(
        nameof(Anchor), typeof(BeadAnchor), typeof(BeadChart), new PropertyMetadata(null, (d, _) => ((BeadChart)d).FollowAnchor()));

    private readonly ToolTip _tip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Relative };
    /// <summary>
    /// Bumped on every change of a property registered through Register, and on a theme change;
    /// each row cache is rebuilt when its stored version differs.
    /// </summary>
    private int _version;
    /// <summary>
    /// The row and mark index under the pointer; null when the pointer is over no mark.
    /// </summary>
    private (BeadRow Row, int Mark)? _hover;

    public BeadChart()
    {
        Focusable = true;
        // Keys move the selection, so the chart takes focus, but without the dashed focus
        // rectangle.
        FocusVisualStyle = null;
        ClipToBounds = true;
        ToolTip = _tip;
        ToolTipService.SetInitialShowDelay(this, 200);
        _tip.PlacementTarget = this;
        // The tooltip belongs to the whole element and may open anywhere on it, so it is closed
        // again at once when the pointer is not on a mark.
        _tip.Opened += (_, _) => { if (_hover is null) _tip.IsOpen = false; };
        // The theme event is static; unsubscribing on Unloaded keeps it from holding on to a chart
        // that has left the tree.
        Loaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed += OnThemeChanged;
        Unloaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed -= OnThemeChanged;
    }

    /// <summary>Texts and marks are coloured by hand, so they are built again and repainted when the theme changes.</summary>
    private void OnThemeChanged(Wpf.Ui.Appearance.ApplicationTheme theme, Color accent)
    {
        _version++;
        InvalidateVisual();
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

    /// <summary>
    /// Every registered property change bumps _version; only those registered with measure set also
    /// ask for a new measure.
    /// </summary>
    private static DependencyProperty Register(string name, Type type, object? value, bool measure = false) =>
        DependencyProperty.Register(name, type, typeof(BeadChart), new FrameworkPropertyMetadata(value,
            (measure ? FrameworkPropertyMetadataOptions.AffectsMeasure : 0) | FrameworkPropertyMetadataOptions.AffectsRender,
            (d, _) => ((BeadChart)d)._version++));

    private IReadOnlyList<BeadRow> RowList => Rows ?? [];
    /// <summary>The time area: the rest of the row past the label column, on the same scale as <see cref="TimelineAxis"/>.</summary>
    private double Plot => Math.Max(1, ActualWidth - LabelWidth);

    /// <summary>
    /// With LabelWidth 260, ActualWidth 1260 (Plot 1000) and a 24-hour window, a time 6 hours after
    /// From lands at 260 + 0.25 × 1000 = 510. The span is kept at one tick or more.
    /// </summary>
    private double XOf(long ticks) => LabelWidth + (ticks - From.Ticks) / (double)Math.Max(1, To.Ticks - From.Ticks) * Plot;

    /// <summary>
    /// The inverse of XOf, used to zoom around the pointer.
    /// </summary>
    private long TicksAt(double x) => From.Ticks + (long)((x - LabelWidth) / Plot * (To.Ticks - From.Ticks));

    /// <summary>
    /// Under an unbounded width the chart asks for 800.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width, RowList.Sum(r => r.Height));

    // ---- The marks of a row -------------------------------------------------------------------

    /// <summary>
    /// The row's marks for the current window and width, built again only when either changed, or
    /// when the row starts or stops speaking its words.
    /// </summary>
    private BeadRowCache Layout(BeadRow row)
    {
        var cache = row.Cache ??= new BeadRowCache();
        var words = SpeaksWords(row);
        // The cache is keyed on version, plot width, window, mode and whether words are spoken;
        // any other change reuses the marks as they are.
        if (cache.Version == _version && cache.Plot == Plot && cache.From == From.Ticks && cache.To == To.Ticks
            && cache.Mode == Mode && cache.Words == words) return cache;

        cache.Version = _version;
        cache.Plot = Plot;
        cache.From = From.Ticks;
        cache.To = To.Ticks;
        cache.Mode = Mode;
        cache.Clip = To.Ticks;
        cache.Words = words;

        var marks = new List<BeadMark>();
        var shapes = new List<BeadShapeOnRow>();
        var beads = row.Beads;
        var first = BeadClustering.FirstAtOrAfter(beads, From.Ticks);
        // Runs that began before the window and still go on inside it, pinned at its left edge.
        for (var i = Math.Max(0, first - BeadClustering.LookBack); i < first; i++)
            if (beads[i].IsRunning || beads[i].EndTicks > From.Ticks) Place(i, before: true);
        for (var i = first; i < beads.Length && beads[i].StartTicks < To.Ticks; i++)
            Place(i, before: false);

        cache.Marks = [.. marks];
        cache.Shapes = [.. shapes];
        cache.Labels = words ? Words(row, cache) : [];
        return cache;

        void Place(int i, bool before)
        {
            var bead = beads[i];
            var shape = ShapeOf(bead, before, XOf(cache.Clip));
            var note = BeadCounts.Of(bead.Note);
            // A bead joins the previous mark when that mark ends at it and the two centres are
            // closer than MinDistance; otherwise it starts a mark of its own.
            if (marks.Count > 0 && marks[^1].End == i && shape.X - marks[^1].X < BeadClustering.MinDistance)
            {
                var last = marks[^1];
                // On the strip a crowd that holds a running run is drawn as that run.
                var lead = Mode == BeadChartMode.Strip
                    ? bead.IsRunning ? i : last.Lead >= 0 && beads[last.Lead].IsRunning ? last.Lead : -1
                    : -1;
                // Without a lead the merged mark keeps the position and shape of its first bead.
                marks[^1] = last with
                {
                    X = lead == i ? shape.X : last.X, Count = last.Count + 1, Lead = lead, Notes = last.Notes + note,
                    SpanEnd = Math.Max(last.SpanEnd, bead.EndTicks), Before = last.Before || before,
                };
                if (lead == i) shapes[^1] = shape;
                return;
            }
            marks.Add(new BeadMark(shape.X, i, 1, i, note, bead.StartTicks, bead.EndTicks, before));
            shapes.Add(shape);
        }
    }

    /// <summary>Where one run's mark, thread, norm and expected end stand on the row; <paramref name="clipX"/> is the right edge.</summary>
    private BeadShapeOnRow ShapeOf(Bead bead, bool before, double clipX)
    {
        // A progress fraction exists only for a running run that has a norm to measure against.
        double? fraction = bead.IsRunning && bead.HasNorm ? bead.Ratio : null;
        var radius = bead.Shape switch
        {
            BeadShape.Diamond => BeadMarks.FailedDiameter(bead.Long),
            BeadShape.Square => BeadMarks.CanceledDiameter(bead.Long),
            BeadShape.Ring => BeadMarks.RunningDiameter(fraction),
            _ => BeadMarks.BeadDiameter(bead.Size, bead.Long),
        } / 2;
        // A pinned run sits one radius inside the label edge, so its whole shape is in the plot.
        var x = before ? LabelWidth + radius : XOf(bead.StartTicks);
        var endX = Math.Min(XOf(bead.EndTicks), clipX);
        var usualX = XOf(bead.UsualEndTicks);
        return new BeadShapeOnRow
        {
            X = x,
            Radius = radius,
            Left = x - radius,
            Right = x + radius,
            EndX = endX,
            NodeX = Math.Min(usualX, clipX),
            // A long run's thread turns long where its norm ends, when that is inside the thread.
            Node = bead.HasNorm && bead.Long && usualX > x + BeadClustering.MinDistance / 2 && usualX < endX,
            // A running run within its norm: where it is expected to end.
            Ghost = bead.IsRunning && bead.HasNorm && !bead.Long && usualX > endX,
            Thread = endX - x > BeadClustering.MinDistance / 2,
            Running = bead.IsRunning,
            ThreadFrom = before ? LabelWidth : x,
            Fraction = fraction,
        };
    }

    /// <summary>Whether a row speaks the words of its runs: every row on the strip, else the selected or highlighted row.</summary>
    private bool SpeaksWords(BeadRow row) =>
        Mode == BeadChartMode.Strip || ReferenceEquals(SelectedMark?.Row, row) || HighlightKey is { } key && row.Key == key;

    /// <summary>
    /// The words beside each mark drawn as one run, after its thread: the most concrete of the
    /// bead's forms that fits before the next mark. A running run speaks its progress on the strip.
    /// </summary>
    private BeadLabel[] Words(BeadRow row, BeadRowCache cache)
    {
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var labels = new List<BeadLabel>();
        for (var m = 0; m < cache.Marks.Length; m++)
        {
            var mark = cache.Marks[m];
            if (mark.IsRing) continue;
            var bead = row.Beads[mark.Anchor];
            var shape = cache.Shapes[m];
            var run = row.Runs[bead.Run].Run;
            var progress = bead.IsRunning && cache.Mode == BeadChartMode.Strip;
            var forms = progress
                ? BeadWords.ProgressForms(bead)
                : BeadWords.FinishedForms(bead, run.FailingStep?.StepId, run.Outcome == RunOutcome.Retry);
            // After the expected end's node when it is in view, else after the thread.
            var x = Math.Max(shape.Right, shape.Ghost && shape.NodeX < XOf(cache.Clip) ? shape.NodeX : shape.EndX) + 6;
            // Words must stop 4 pixels before the next mark's left edge, or before the right edge
            // of the window for the last mark.
            var limit = (m + 1 < cache.Marks.Length ? LeftOf(cache, m + 1) : XOf(cache.Clip)) - 4;
            var strong = BeadWords.IsException(bead);
            var texts = forms.Select(form => BeadMarks.Label(form, dpi, strong)).ToList();
            // The forms run from the most concrete; the first that fits is used. A finished run
            // with none that fits speaks nothing.
            if (texts.FirstOrDefault(text => x + text.Width <= limit) is { } fits)
                labels.Add(new BeadLabel(fits, x));
            else if (progress && texts.MinBy(text => text.Width) is { } shortest)
                // A running run on the strip always speaks: its shortest form, ending at the strip's right edge.
                labels.Add(new BeadLabel(shortest, XOf(cache.Clip) - 4 - shortest.Width));
        }
        return [.. labels];
    }

    /// <summary>The left edge of a mark: its shape's, or its count puck's.</summary>
    private static double LeftOf(BeadRowCache cache, int m) =>
        cache.Marks[m] is { IsRing: true } mark ? mark.X - BeadMarks.CountDiameter(mark.Count) / 2 : cache.Shapes[m].Left;

    // ---- Drawing -------------------------------------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill over the whole area, so clicks and hovers between marks still reach
        // the chart.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var selection = SelectedMark;
        double y = 0;
        foreach (var row in RowList)
        {
            var mid = y + row.Height / 2;
            var cache = Layout(row);
            // Recomputed on every render, as HighlightKey does not touch the cache key.
            cache.Lit = HighlightKey is { } key && row.Key == key;
            if (row.Striped || cache.Lit)
                dc.DrawRectangle(TimelineScale.Resource("SubtleFillColorSecondaryBrush", Brushes.Transparent), null, new Rect(0, y, ActualWidth, row.Height));
            if (row.Accent is { } accent && row.Kind == BeadRowKind.Server)
                dc.DrawRectangle(accent, null, new Rect(0, y + 3, 3, row.Height - 6));
            // The ridge is drawn before the texts and marks, so it lies underneath them.
            DrawRidge(dc, row, cache, y);
            DrawTexts(dc, row, cache, dpi, mid);

            if (row.ShowsMarks)
            {
                // The threads first, the marks on top.
                for (var m = 0; m < cache.Marks.Length; m++)
                    if (!cache.Marks[m].IsRing) DrawThreads(dc, row.Beads[cache.Marks[m].Anchor], cache.Shapes[m], cache.Clip, mid);
                for (var m = 0; m < cache.Marks.Length; m++)
                {
                    var mark = cache.Marks[m];
                    var c = new Point(mark.X, mid);
                    if (mark.IsRing)
                        BeadMarks.DrawCount(dc, c, mark.Count, dpi, mark.Notes.Badge);
                    else
                        DrawBead(dc, row.Beads[mark.Anchor], c, cache.Shapes[m].Fraction);
                    if (selection is not null && ReferenceEquals(selection.Row, row) && mark.Contains(selection.Index))
                        BeadMarks.DrawSelection(dc, c, mark.IsRing ? BeadMarks.CountDiameter(mark.Count) : 2 * cache.Shapes[m].Radius);
                }
                foreach (var label in cache.Labels)
                    BeadMarks.DrawLabel(dc, label.Text, label.X, mid);
            }
            y += row.Height;
        }

        // The now line is drawn only when now falls inside the window, and runs the full height of
        // the rows.
        if (Now is { } at && at >= From && at <= To)
        {
            var x = XOf(at.Ticks);
            dc.DrawLine(new Pen(BeadMarks.RunningBrush, 1), new Point(x, 0), new Point(x, y));
        }
    }

    /// <summary>
    /// The label column: the row's name (in its own colour where it has one), under it the sub-label,
    /// and a server's exception words beside the name when they fit, else under it.
    /// </summary>
    private void DrawTexts(DrawingContext dc, BeadRow row, BeadRowCache cache, double dpi, double mid)
    {
        var left = row.Indent ? 20.0 : 8.0;
        var room = Math.Max(1, LabelWidth - left - 4);
        // The texts are cached per _version, so a theme change rebuilds them in the new colours.
        if (cache.TextVersion != _version)
        {
            cache.TextVersion = _version;
            cache.Label = ColumnText(row.Label, dpi, row.Kind != BeadRowKind.Job, row.LabelBrush, room);
            cache.TextWidth = cache.Label.Width;
            cache.Note = row.ShortNote is { Length: > 0 } note ? ColumnText(note, dpi, false, null, room) : null;
            cache.Sub = row.SubLabel is { Length: > 0 } sub ? ColumnText(sub, dpi, false, null, room) : null;
        }
        // The note goes beside the name when both fit in the column with an 8-pixel gap.
        var beside = cache.Note is { } n && cache.TextWidth + 8 + n.Width <= room;
        // A sub-label takes the second line; with one present, a note that does not fit beside the
        // name is not drawn.
        var second = cache.Sub ?? (beside ? null : cache.Note);
        BeadMarks.DrawLabel(dc, cache.Label!, left, second is null ? mid : mid - 6);
        if (beside) BeadMarks.DrawLabel(dc, cache.Note!, left + cache.TextWidth + 8, second is null ? mid : mid - 6);
        if (second is not null) BeadMarks.DrawLabel(dc, second, left, mid + 6);
    }

    /// <summary>One line of the label column, cut with an ellipsis at <paramref name="width"/>.</summary>
    private static FormattedText ColumnText(string text, double dpi, bool strong, Brush? brush, double width) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, strong ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            BeadMarks.LabelFontSize, brush ?? (strong ? BeadMarks.TextBrush : BeadMarks.SecondaryBrush), dpi)
        {
            MaxTextWidth = width,
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// A run's thread as the bead-marks sheet draws it: plain, or running, up to its norm, then long
    /// (or running long) past a node, with a knot where a finished run ended inside the window; a
    /// running run within its norm goes on dotted to a node where it is expected to end.
    /// </summary>
    private static void DrawThreads(DrawingContext dc, Bead bead, BeadShapeOnRow shape, long clip, double mid)
    {
        if (shape.Thread)
        {
            // Not long, or a norm that ends past the thread: plain all the way. A node: plain up
            // to it, long after it. Long with no node in view: long from the thread's start.
            var longFrom = !bead.Long || shape.NodeX >= shape.EndX ? shape.EndX : shape.Node ? shape.NodeX : shape.ThreadFrom;
            var (plain, past) = shape.Running ? (BeadThread.Running, BeadThread.RunningLong) : (BeadThread.Plain, BeadThread.Long);
            if (longFrom > shape.ThreadFrom) BeadMarks.DrawThread(dc, shape.ThreadFrom, longFrom, mid, plain);
            if (longFrom < shape.EndX) BeadMarks.DrawThread(dc, longFrom, shape.EndX, mid, past);
            // A knot only for a finished run whose end lies inside the window.
            if (!shape.Running && bead.EndTicks <= clip) BeadMarks.DrawKnot(dc, shape.EndX, mid, bead.Long ? past : plain);
        }
        if (shape.Ghost)
            BeadMarks.DrawThread(dc, shape.EndX, shape.NodeX, mid, BeadThread.Dotted);
        if (shape.Node || shape.Ghost)
            BeadMarks.DrawNode(dc, shape.NodeX, mid);
    }

    /// <summary>How many runs go on at once over the window, as a filled ridge against the row's scale; rebuilt only when the window or size changed.</summary>
    private void DrawRidge(DrawingContext dc, BeadRow row, BeadRowCache cache, double top)
    {
        // No density, or an empty one, draws no ridge.
        if (row.Density is not { } density || density.Load.Length == 0) return;
        var height = row.Height - 4;
        // At least 1, so an empty scale does not divide by zero.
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
                    // A load equal to the scale reaches the top: height 20, scale 4 and load 2
                    // give y = 20 − 2 / 4 × 20 = 10.
                    var yv = height - density.Load[i] / scale * height;
                    var a = new Point(XOf(density.FromTicks + i * density.StepTicks), yv);
                    var b = new Point(XOf(density.FromTicks + (i + 1) * density.StepTicks), yv);
                    // Two points per step give each bucket a flat top.
                    f.LineTo(a, false, false); f.LineTo(b, false, false);
                    l.LineTo(a, true, false); l.LineTo(b, true, false);
                }
                f.LineTo(new Point(XOf(density.FromTicks + density.Load.Length * density.StepTicks), height), false, false);
            }
            // Frozen because the geometry is kept in the row cache and drawn again on later
            // renders.
            fill.Freeze();
            line.Freeze();
            (cache.RidgeFill, cache.RidgeLine) = (fill, line);
            (cache.RidgeVersion, cache.RidgePlot, cache.RidgeHeight, cache.RidgeScale, cache.RidgeFrom, cache.RidgeTo) =
                (_version, Plot, height, scale, From.Ticks, To.Ticks);
        }
        // Clipped to the plot area of this row; the geometry is built at the row's own origin and
        // moved down by the transform, and both pushes are popped below.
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
            // Half-open, so a point on the border between two rows belongs to the lower one.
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
        // -1 when the row is not shown.
        return -1;
    }

    /// <summary>The mark under <paramref name="x"/>: within reach of the edges of its count puck or of its run's own shape.</summary>
    private static int MarkNear(BeadRowCache cache, double x)
    {
        int best = -1;
        var bestDistance = double.MaxValue;
        for (var m = 0; m < cache.Marks.Length; m++)
        {
            var mark = cache.Marks[m];
            var shape = cache.Shapes[m];
            var (left, right) = mark.IsRing
                ? (mark.X - BeadMarks.CountDiameter(mark.Count) / 2, mark.X + BeadMarks.CountDiameter(mark.Count) / 2)
                : (shape.Left, shape.Right);
            // Zero anywhere inside the mark's edges.
            var d = x < left ? left - x : x > right ? x - right : 0;
            // Nearest edge first, then nearest centre where marks overlap.
            var score = d + Math.Abs(mark.X - x) / 1000;
            if (d <= BeadClustering.HitReach / 2 && score < bestDistance) { best = m; bestDistance = score; }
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
        // A run already selected inside this mark stays selected; otherwise the mark's anchor run
        // is taken.
        var index = SelectedMark is { } s && ReferenceEquals(s.Row, row) && m.Contains(s.Index) ? s.Index : m.Anchor;
        SelectedMark = new BeadSelection(row, index, m.First, m.Count, m.SpanStart, m.SpanEnd);
        if (reveal) BringIntoView(new Rect(Math.Max(0, m.X - 40), TopOf(row), 80, row.Height));
    }

    private void FollowAnchor()
    {
        if (Anchor is { } anchor) Reselect(anchor.Row, anchor.Index, anchor.Reveal);
    }

    /// <summary>Selects the mark that holds a run of a row, where the row is shown and the run stands in the window.</summary>
    private void Reselect(BeadRow row, int index, bool reveal)
    {
        // Nothing is done before the chart has a width or when the row is no longer among the
        // shown rows.
        if (ActualWidth <= 0 || !RowList.Any(r => ReferenceEquals(r, row))) return;
        var mark = MarkOf(Layout(row), index);
        // A run outside the window leaves the current selection as it is.
        if (mark < 0) return;
        var m = row.Cache!.Marks[mark];
        SelectedMark = new BeadSelection(row, index, m.First, m.Count, m.SpanStart, m.SpanEnd);
        if (reveal) BringIntoView(new Rect(Math.Max(0, m.X - 40), TopOf(row), 80, row.Height));
    }

    /// <summary>A new window or new rows: the selected run, or else the anchor, is found again in the new layout.</summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only a new window or new rows can move marks under the selection.
        if (e.Property != FromProperty && e.Property != ToProperty && e.Property != RowsProperty) return;
        if (SelectedMark is { } selected && RowList.Any(r => ReferenceEquals(r, selected.Row)))
            Reselect(selected.Row, selected.Index, reveal: false);
        else
            FollowAnchor();
    }

    // ---- Mouse ---------------------------------------------------------------------------------

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(this);
        if (RowAt(p.Y) is not { } hit) return;
        if (p.X < LabelWidth)
        {
            // WPF raises the first click of a double-click with ClickCount 1, so the row click
            // command runs before the double-click command.
            Execute(e.ClickCount == 2 ? RowDoubleClickCommand : RowClickCommand, hit.Row);
        }
        else if (hit.Row.ShowsMarks && MarkNear(Layout(hit.Row), p.X) is var mark and >= 0)
        {
            // A crowd of runs: a click lists them, a double-click zooms into them. One run: a double-click opens it.
            var m = hit.Row.Cache!.Marks[mark];
            if (e.ClickCount == 2)
            {
                // A crowd pinned at the left edge: the part of it inside the window.
                if (m.IsRing) Execute(ZoomCommand, BeadZoom.IntoBucket(Math.Max(m.SpanStart, From.Ticks), m.SpanEnd));
                else Execute(OpenCommand, null);
            }
            else
            {
                Select(hit.Row, mark, reveal: false);
                if (m.IsRing) Execute(OpenCommand, null);
            }
        }
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        (BeadRow, int)? hover = null;
        if (RowAt(p.Y) is { } hit && hit.Row.ShowsMarks && p.X >= LabelWidth && MarkNear(Layout(hit.Row), p.X) is var mark and >= 0)
            hover = (hit.Row, mark);
        // The tooltip is rebuilt only when the pointer moves to a different mark.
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
        // Offsets are relative to the chart: 12 pixels right of the mark's centre, at the bottom
        // of its row.
        _tip.HorizontalOffset = mark.X + 12;
        _tip.VerticalOffset = TopOf(t.Row) + t.Row.Height;
        // Stays closed when Describe returns null for this mark.
        _tip.IsOpen = _tip.Content is not null;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        var span = To.Ticks - From.Ticks;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            var at = TicksAt(e.GetPosition(this).X);
            // Zooms about the time under the pointer, which stays where it is: a 10-hour window
            // with the pointer 4 hours in, zoomed in, starts 3.2 hours before that point and spans
            // 8 hours.
            var factor = e.Delta > 0 ? 0.8 : 1.25;
            var from = at - (long)((at - From.Ticks) * factor);
            Execute(ZoomCommand, new BeadZoom(new DateTime(from), new DateTime(from + (long)(span * factor)), BeadZoomKind.Step));
            e.Handled = true;
        }
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            // A tenth of the window per notch; wheel up moves earlier. A wheel without Ctrl or
            // Shift is left unhandled, so a parent can scroll.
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
                // Passes true, where a mouse double-click opens with null.
                Execute(OpenCommand, true);
                return true;
            case Key.Escape:
                Execute(BackCommand, null);
                return true;
            case Key.Add or Key.OemPlus or Key.Subtract or Key.OemMinus:
            {
                var factor = key is Key.Add or Key.OemPlus ? 0.5 : 2.0;
                // Halves or doubles the window around the middle of the selected mark's span, or
                // around the window's middle when nothing is selected.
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
                // With nothing selected, Right takes the first mark and Left the last; past either
                // end nothing changes, but the key still counts as handled.
                var next = selected is null ? (key == Key.Right ? 0 : cache.Marks.Length - 1) : at + (key == Key.Right ? 1 : -1);
                if (next >= 0 && next < cache.Marks.Length) Select(row, next, reveal: true);
                return true;
            }
            case Key.Up or Key.Down:
            {
                var index = selected is null ? -1 : rows.ToList().FindIndex(r => ReferenceEquals(r, selected.Row));
                // The new row's mark is the one nearest in x to the start of the selected span.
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
                // Handled even when no further row has marks, so the key does not move focus
                // elsewhere.
                return true;
            }
        }
        return false;
    }

    private static void Execute(ICommand? command, object? parameter)
    {
        // Runs only when the command exists and allows the parameter.
        if (command?.CanExecute(parameter) == true) command.Execute(parameter);
    }

    // ---- Snapshot runs -------------------------------------------------------------------------

    private static BeadChart? Find(DependencyObject? root)
    {
        if (root is null) return null;
        // The first visible chart found depth first; hidden ones, such as those of other pages,
        // are skipped.
        if (root is BeadChart { IsVisible: true } chart) return chart;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (Find(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }

    /// <summary>Presses the keys of a snapshot run (names of <see cref="Key"/>, separated by spaces or commas) on the chart under <paramref name="root"/>.</summary>
    public static void PressForSnapshot(FrameworkElement? root, string keys)
    {
        if (Find(root) is not { } chart) return;
        // Updates layout first so the chart has a width and the row caches can be built before
        // keys move the selection.
        chart.UpdateLayout();
        foreach (var name in keys.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            // "+" and "-" are accepted as they are; any other name that is not a Key member is
            // skipped.
            var key = name switch { "+" => Key.Add, "-" => Key.Subtract, _ => Enum.TryParse<Key>(name, true, out var k) ? k : Key.None };
            if (key != Key.None) chart.Press(key);
        }
    }

    /// <summary>
    /// The hover text of one bead for a snapshot run, as an element laid out beside the bead in
    /// <paramref name="root"/>'s coordinates, where a pointer would open it: rendered after the
    /// root, it lands on the picture there.
    /// </summary>
    public static FrameworkElement? HoverForSnapshot(FrameworkElement root, (BeadRow Row, int Index)? target)
    {
        if (target is not { } t || Find(root) is not { } chart || chart.Describe is not { } describe) return null;
        var mark = MarkOf(chart.Layout(t.Row), t.Index);
        if (mark < 0 || describe(t.Row, t.Row.Cache!.Marks[mark]) is not { } content) return null;
        // The same spot ShowTip uses, translated into the root's coordinates.
        return Placed(content, chart.TranslatePoint(new Point(t.Row.Cache.Marks[mark].X + 12, chart.TopOf(t.Row) + t.Row.Height), root));
    }

    /// <summary>Hover text on a card of its own, arranged at <paramref name="at"/>, for a snapshot picture.</summary>
    private static FrameworkElement Placed(object content, Point at)
    {
        var card = new Border
        {
            Background = BeadMarks.SurfaceBrush,
            BorderBrush = TimelineScale.Resource("ControlStrokeColorDefaultBrush", Brushes.LightGray),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6, 8, 6),
            Child = content as UIElement ?? new TextBlock { Text = content.ToString(), MaxWidth = 520, TextWrapping = TextWrapping.Wrap },
        };
        // The card has no parent to inherit a theme foreground from, so it is set here.
        TextElement.SetForeground(card, BeadMarks.TextBrush);
        // Measured without limits, so the card takes the size of its content before it is arranged
        // at the given point.
        card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        card.Arrange(new Rect(at, card.DesiredSize));
        return card;
    }
}
