/*
 * Renders a vertical stack of rows over a minute-of-day axis, and answers mouse and keyboard input
 * on what it drew. Each row's height adds to the running top, and OnRender walks the rows in
 * order, drawing the label column and then the row's marks clipped to its plot area. CellsOf turns
 * a row into hit-testable cells and caches them on the row, and drawing, hover, clicks and arrow
 * keys all read the same cells. The keyboard's place (_current) holds a row, a cell and that
 * cell's minute, and it is carried over to new row objects when Rows changes. The view range,
 * pinned minute and selected run bind two-way, so zooming, panning, pinning and selecting write
 * back to the binding source, and the two snapshot properties feed a hover time and key presses in
 * from outside.
 */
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
/// jobs run at once as a ridge. A job row draws its slots as the bead-marks sheet does (slots closer
/// than a bead merge into a count), each marked below by its worst deviation; a focused row, or any
/// job row while one day is shown alone, draws one lane per day with its runs. A row of frequent jobs
/// draws their runs as pearls, and their problems. What a row shows is hit-tested as
/// <see cref="RhythmCell"/>s.
/// </summary>
public sealed class RhythmSurface : FrameworkElement
{
    /// <summary>
    /// Rows also affects measure because the surface's height is the sum of the row heights.
    /// </summary>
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
    public static readonly DependencyProperty UnpinCommandProperty = Register(nameof(UnpinCommand), typeof(ICommand), null);
    /// <summary>
    /// Two-way by default, so the zoom and pan done here flow back to whatever the view range is
    /// bound to.
    /// </summary>
    public static readonly DependencyProperty ViewStartProperty = TwoWay(nameof(ViewStart), typeof(double), 0.0);
    /// <summary>
    /// The default view is the whole day, from minute 0 to MinutesPerDay.
    /// </summary>
    public static readonly DependencyProperty ViewEndProperty = TwoWay(nameof(ViewEnd), typeof(double), RhythmScale.MinutesPerDay);
    public static readonly DependencyProperty PinnedMinuteProperty = TwoWay(nameof(PinnedMinute), typeof(double?), null);
    public static readonly DependencyProperty SelectedInstanceProperty = TwoWay(nameof(SelectedInstance), typeof(FoldInstance), null);

    /// <summary>
    /// The callback runs only when the value actually changes, so setting the same time twice does
    /// not redraw the snapshot hover again.
    /// </summary>
    public static readonly DependencyProperty SnapshotHoverProperty = DependencyProperty.Register(
        nameof(SnapshotHover), typeof(string), typeof(RhythmSurface), new PropertyMetadata(null, (d, _) => ((RhythmSurface)d).HoverForSnapshot()));

    /// <summary>
    /// Each change of value presses the listed keys once, in order.
    /// </summary>
    public static readonly DependencyProperty SnapshotKeysProperty = DependencyProperty.Register(
        nameof(SnapshotKeys), typeof(string), typeof(RhythmSurface), new PropertyMetadata(null, (d, _) => ((RhythmSurface)d).PressForSnapshot()));

    /// <summary>How far below the slot's bead its worst deviation hangs, and how far the bead stands above the line.</summary>
    private const double PendantDrop = 8, Belly = 5;

    /// <summary>
    /// Relative placement lets OnMouseMove place the tip by offsets taken from the pointer's
    /// position on this surface.
    /// </summary>
    private readonly ToolTip _tip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Relative };
    /// <summary>
    /// The last hover content shown; it lets a move over the same thing leave the tip alone, and
    /// tells the Opened handler whether there is anything to show.
    /// </summary>
    private object? _hover;

    /// <summary>The keyboard's place: a row, and the mark it is on there with its minute (null: the row itself).</summary>
    private (RhythmRow Row, RhythmCell? Cell, double? Minute)? _current;

    /// <summary>A snapshot run's hover minute; its text is drawn on the surface itself so the captured picture holds it.</summary>
    private double? _snapshotMinute;

    public RhythmSurface()
    {
        // Focusable so key presses reach OnKeyDown once a click has focused the surface; the
        // dashed focus rectangle is turned off.
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        ToolTip = _tip;
        _tip.PlacementTarget = this;
        // WPF opens an element's ToolTip by itself when the pointer rests on it; this shuts it at
        // once when nothing under the pointer is described.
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
    /// <summary>What Escape runs: unpins the cursor and clears the selected run, busy period, pair and highlights.</summary>
    public ICommand? UnpinCommand { get => (ICommand?)GetValue(UnpinCommandProperty); set => SetValue(UnpinCommandProperty, value); }
    public double ViewStart { get => (double)GetValue(ViewStartProperty); set => SetValue(ViewStartProperty, value); }
    public double ViewEnd { get => (double)GetValue(ViewEndProperty); set => SetValue(ViewEndProperty, value); }
    public double? PinnedMinute { get => (double?)GetValue(PinnedMinuteProperty); set => SetValue(PinnedMinuteProperty, value); }
    public FoldInstance? SelectedInstance { get => (FoldInstance?)GetValue(SelectedInstanceProperty); set => SetValue(SelectedInstanceProperty, value); }
    public string? SnapshotHover { get => (string?)GetValue(SnapshotHoverProperty); set => SetValue(SnapshotHoverProperty, value); }
    public string? SnapshotKeys { get => (string?)GetValue(SnapshotKeysProperty); set => SetValue(SnapshotKeysProperty, value); }

    /// <summary>
    /// Every property made here affects render, and those with measure set also affect measure;
    /// value is the default value.
    /// </summary>
    private static DependencyProperty Register(string name, Type type, object? value, bool measure = false) =>
        DependencyProperty.Register(name, type, typeof(RhythmSurface), new FrameworkPropertyMetadata(value,
            (measure ? FrameworkPropertyMetadataOptions.AffectsMeasure : 0) | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Two-way properties also redraw when they change.
    /// </summary>
    private static DependencyProperty TwoWay(string name, Type type, object? value) =>
        DependencyProperty.Register(name, type, typeof(RhythmSurface), new FrameworkPropertyMetadata(value,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    private void OnThemeChanged(Wpf.Ui.Appearance.ApplicationTheme theme, Color accent) => InvalidateVisual();

    /// <summary>New rows (a focus, an expansion, a refresh): the keyboard stays on the same row where it still stands.</summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only a change of Rows matters here, and only while the keyboard has a place.
        if (e.Property != RowsProperty || _current is not { } at) return;
        // New rows are new objects, so the same row is found by kind, key, group and label; the
        // old cell is kept and CurrentCell later falls back to the nearest cell by minute.
        var row = RowList.FirstOrDefault(r => r.Kind == at.Row.Kind && r.Key == at.Row.Key && r.Group == at.Row.Group && r.Label == at.Row.Label);
        _current = row is null ? null : (row, at.Cell, at.Minute);
    }

    private IReadOnlyList<RhythmRow> RowList => Rows ?? [];
    /// <summary>
    /// The plot width never drops below 1, even when the surface is narrower than the label column:
    /// width 200 with LabelWidth 240 gives 1.
    /// </summary>
    private double Plot => Math.Max(1, ActualWidth - LabelWidth);
    private double XOf(double minute) => RhythmScale.X(minute, LabelWidth, Plot, ViewStart, ViewEnd);
    private double MinuteAt(double x) => RhythmScale.Minute(x, LabelWidth, Plot, ViewStart, ViewEnd);

    /// <summary>The lane drawn alone, when one is isolated or previewed.</summary>
    private int? OnlyLane => PreviewLane ?? IsolatedLane;

    /// <summary>
    /// Under an unbounded width the surface asks for 800 pixels; its height is always the sum of
    /// the row heights.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width, RowList.Sum(r => r.Height));

    // ---- What a row shows ----------------------------------------------------------------------

    /// <summary>The cells of a row and what they were laid out for.</summary>
    private sealed record RowCells(double Plot, double Start, double End, int? Lane, int Lanes, bool Focused, double Top, List<RhythmCell> Cells);

    /// <summary>Whether a job row draws one lane per day: focused, or while one day is shown alone.</summary>
    private bool ByLane(RhythmRow row) => row.Kind == RhythmRowKind.Job && (row.IsFocused || OnlyLane is not null);

    /// <summary>The lanes a job row draws, with each lane's top and height.</summary>
    private IEnumerable<(int Lane, double Top, double Height)> LanesOf(RhythmRow row, double top)
    {
        // A lone lane takes the whole row less 2 pixels at top and bottom.
        if (OnlyLane is { } only)
        {
            yield return (only, top + 2, row.Height - 4);
            yield break;
        }
        var lanes = Math.Max(1, Lanes);
        // The lanes share the row less 4 pixels at each end: a row 100 high with 7 lanes gives
        // lanes about 13.1 high, the first starting at top + 4.
        var height = (row.Height - 8) / lanes;
        for (var lane = 0; lane < lanes; lane++) yield return (lane, top + 4 + lane * height, height);
    }

    /// <summary>The row's cells for the current view, built again only when the view or the row's place changed.</summary>
    private List<RhythmCell> CellsOf(RhythmRow row, double top)
    {
        // The cached cells are reused only while plot width, view range, lone lane, lane count,
        // focus and the row's top all match what they were built for.
        if (row.Layout is RowCells c && c.Plot == Plot && c.Start == ViewStart && c.End == ViewEnd && c.Lane == OnlyLane
            && c.Lanes == Lanes && c.Focused == row.IsFocused && c.Top == top)
            return c.Cells;
        var cells = new List<RhythmCell>();
        var mid = top + row.Height / 2;
        if (ByLane(row))
        {
            foreach (var (lane, laneTop, height) in LanesOf(row, top))
            {
                // A lane's pieces lie in pieces[offsets[lane]] up to but not including
                // pieces[offsets[lane + 1]], so the offsets array needs one more entry than the
                // lane index.
                if (row.Pieces is not { } pieces || row.LaneOffsets is not { } offsets || lane + 1 >= offsets.Length) continue;
                for (var i = offsets[lane]; i < offsets[lane + 1]; i++)
                {
                    var piece = pieces[i];
                    var x = XOf(piece.StartMinute);
                    // Only a run's first piece carries a mark; later pieces get diameter 0 and
                    // show as thread only.
                    var first = ReferenceEquals(piece.Instance.Pieces[0], piece);
                    // The mark is capped at one pixel under the lane height so it fits its lane.
                    var d = first ? Math.Min(RunDiameter(piece.Instance), height - 1) : 0;
                    cells.Add(new RhythmCell
                    {
                        Kind = RhythmCellKind.Run, Line = lane, X = x, Left = x - d / 2, Right = Math.Max(x + d / 2, XOf(piece.EndMinute)),
                        Top = laneTop, Height = height, Run = piece.Instance, MarkY = laneTop + height / 2, MarkDiameter = d,
                    });
                }
            }
        }
        else if (row.Kind == RhythmRowKind.Job && row.Slots is { } slots)
        {
            // Slots are sorted by minute so each one only needs comparing with the cell just
            // before it.
            foreach (var slot in slots.OrderBy(s => s.Minute))
            {
                var x = XOf(slot.Minute);
                var d = BeadMarks.SlotDiameter(BeadSizes.Of(slot.Typical));
                // The distance is measured from the first slot of a cluster (its X stays put), so
                // a chain of slots merges until one lies at least MinDistance pixels from that
                // anchor.
                if (cells.Count > 0 && x - cells[^1].X < BeadClustering.MinDistance)
                {
                    // Closer than a bead: one count for all of them.
                    var last = cells[^1];
                    // A single slot becomes the start of a bucket the first time another slot
                    // joins it.
                    var bucket = (last.Bucket ?? [last.Slot!]).Append(slot).ToList();
                    cells[^1] = new RhythmCell
                    {
                        Kind = RhythmCellKind.Bucket, Line = 0, X = last.X, Left = last.X - BeadMarks.CountDiameter(bucket.Count) / 2,
                        Right = Math.Max(last.Right, x + d / 2), Top = top, Height = row.Height, Bucket = bucket,
                        MarkY = mid, MarkDiameter = BeadMarks.CountDiameter(bucket.Count),
                    };
                    continue;
                }
                // A slot with deviations has its bead raised by Belly so the pendant fits below.
                cells.Add(new RhythmCell
                {
                    Kind = RhythmCellKind.Slot, Line = 0, X = x, Left = x - d / 2, Right = x + d / 2, Top = top, Height = row.Height,
                    Slot = slot, MarkY = slot.Groups.Count > 0 ? mid - Belly : mid, MarkDiameter = d,
                });
            }
        }
        else if (row.Kind == RhythmRowKind.Frequent)
        {
            // Each run a pearl where it started; pearls closer than a bead share one cell.
            foreach (var piece in (row.Pieces ?? []).Where(p => ReferenceEquals(p.Instance.Pieces[0], p)
                         && (OnlyLane is not { } only || p.Lane == only)).OrderBy(p => p.StartMinute))
            {
                // Pearls merge at half the bead distance, sharing the first pearl's cell.
                var x = XOf(piece.StartMinute);
                // The run is added to the earlier cell's list in place, which is why Runs is built
                // as a List.
                if (cells.Count > 0 && x - cells[^1].X < BeadClustering.MinDistance / 2)
                {
                    ((List<FoldInstance>)cells[^1].Runs!).Add(piece.Instance);
                    continue;
                }
                cells.Add(new RhythmCell
                {
                    Kind = RhythmCellKind.Pearls, Line = piece.Lane, X = x, Left = x - 4, Right = x + 4, Top = top, Height = row.Height,
                    Runs = new List<FoldInstance> { piece.Instance }, MarkY = mid, MarkDiameter = BeadMarks.PearlDiameter,
                });
            }
            // Problems are not clustered; under a lone lane only that lane's problems are kept.
            foreach (var problem in row.Problems ?? [])
            {
                if (OnlyLane is { } only && only != problem.Lane) continue;
                var x = XOf(problem.Minute);
                cells.Add(new RhythmCell
                {
                    Kind = RhythmCellKind.Problem, Line = problem.Lane, X = x, Left = x - 6, Right = x + 6, Top = top, Height = row.Height,
                    Run = problem.Instance, MarkY = mid, MarkDiameter = 12,
                });
            }
        }
        // The cache key records exactly the inputs that the check above compares.
        row.Layout = new RowCells(Plot, ViewStart, ViewEnd, OnlyLane, Lanes, row.IsFocused, top, cells);
        return cells;
    }

    /// <summary>The diameter a run's mark is drawn at before it is fitted to its lane.</summary>
    private static double RunDiameter(FoldInstance run) =>
        run.IsProjected ? BeadMarks.HollowDiameter(BeadSizes.Of(run.Duration))
        : run.Has(FoldFlags.Running) ? BeadMarks.RunningDiameter()
        : run.Outcome == RunOutcome.Failed ? BeadMarks.FailedDiameter(run.Has(FoldFlags.Long))
        : run.Outcome is RunOutcome.Canceled or RunOutcome.Retry ? BeadMarks.CanceledDiameter(run.Has(FoldFlags.Long))
        : run.Has(FoldFlags.Unscheduled) ? BeadMarks.UnscheduledDiameter
        : BeadMarks.BeadDiameter(BeadSizes.Of(run.Duration), run.Has(FoldFlags.Long));

    // ---- Drawing -------------------------------------------------------------------------------

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill over the whole surface makes every point of it receive the mouse, not
        // only the drawn marks.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        // Theme brushes are looked up on each render, with fixed fallbacks, so a theme change only
        // needs a redraw.
        var text = TimelineScale.Resource("TextFillColorPrimaryBrush", Brushes.Black);
        var muted = TimelineScale.Resource("TextFillColorSecondaryBrush", Brushes.Gray);
        var subtle = TimelineScale.Resource("SubtleFillColorSecondaryBrush", Brushes.Transparent);
        var line = RhythmScale.FrozenPen(TimelineScale.Resource("ControlStrokeColorDefaultBrush", Brushes.LightGray), 1);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The keyboard's cell is resolved once here and compared by reference below to draw its
        // selection ring.
        var current = CurrentCell();
        double top = 0;
        foreach (var row in RowList)
        {
            var mid = top + row.Height / 2;
            // A row gets a tinted background when focused, when its key or any of its keys is
            // highlighted, or when the keyboard is on it.
            if (row.IsFocused || (row.Key is { } key && HighlightKeys?.Contains(key) == true)
                || (HighlightKeys is { } highlight && row.Keys?.Any(highlight.Contains) == true) || ReferenceEquals(_current?.Row, row))
                dc.DrawRectangle(subtle, null, new Rect(0, top, ActualWidth, row.Height));
            // The accent is a 3-pixel bar at the left edge, inset 3 pixels from top and bottom.
            if (row.Accent is { } accent)
                dc.DrawRectangle(accent, null, new Rect(0, top + 3, 3, row.Height - 6));

            // Lane names are drawn only when every day's lane is shown, not when a single lane is
            // shown alone.
            var byLane = ByLane(row) && OnlyLane is null;
            // Job and frequent rows are indented 18 pixels under their group rows, which sit at 6.
            var indent = row.Kind is RhythmRowKind.Job or RhythmRowKind.Frequent ? 18 : 6;
            // Labels leave 64 pixels for lane names, or 22 for the status marks: LabelWidth 240
            // and a job row with lanes gives 240 - 18 - 64 = 158.
            var room = Math.Max(1, LabelWidth - indent - (byLane ? 64 : 22));
            var label = new FormattedText(row.Label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, text, dpi)
            { MaxTextWidth = room, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            if (row.Kind != RhythmRowKind.Job) label.SetFontWeight(FontWeights.SemiBold);
            var sub = row.SubLabel is { Length: > 0 } s
                ? new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, muted, dpi)
                { MaxTextWidth = room, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis }
                : null;
            // With lanes, the label sits at the row's top above them; otherwise the label and
            // sub-label are centred together on the row's middle.
            var textTop = byLane ? top + 2 : mid - (sub is null ? label.Height : label.Height + sub.Height) / 2;
            dc.DrawText(label, new Point(indent, textTop));
            if (sub is not null) dc.DrawText(sub, new Point(indent, textTop + label.Height));

            // What the row holds that needs a look: a run going on now, a day that went otherwise.
            if (row.HasRunning)
                BeadMarks.DrawRunning(dc, new Point(LabelWidth - 10, mid), null, 9 / BeadMarks.RunningDiameter());
            // The deviation dot moves left to 22 pixels when the running mark already takes the
            // spot at 10.
            if (row.HasDeviation)
                dc.DrawEllipse(BeadMarks.FailedBrush, null, new Point(LabelWidth - (row.HasRunning ? 22 : 10), mid), 3, 3);

            // Cells are built before drawing so the cache is fresh for the selection rings and for
            // later hit tests.
            var cells = CellsOf(row, top);
            if (byLane) DrawLaneNames(dc, row, top, dpi);
            // Everything drawn for the row up to the matching Pop is clipped to its plot area, so
            // marks outside the view stay out of the label column and neighbouring rows.
            dc.PushClip(new RectangleGeometry(new Rect(LabelWidth, top, Plot, row.Height)));
            switch (row.Kind)
            {
                case RhythmRowKind.Band or RhythmRowKind.Server:
                    DrawRidge(dc, row, top);
                    break;
                // This guarded case must come before the plain Job case, or rows drawn by lane
                // would take the slot drawing.
                case RhythmRowKind.Job when ByLane(row):
                    DrawLanes(dc, row, top, cells);
                    break;
                case RhythmRowKind.Job:
                    foreach (var cell in cells) DrawSlotCell(dc, cell, mid, dpi);
                    break;
                case RhythmRowKind.Frequent:
                    // The band is a grey bar 6 pixels high, at least 1 pixel wide.
                    if (row.Band is { } band)
                        dc.DrawRectangle(RhythmScale.Alpha(Palette.Gray, 0.3), null, new Rect(XOf(band.Start), mid - 3, Math.Max(1, XOf(band.End) - XOf(band.Start)), 6));
                    // Pearls are drawn as pearls; of the problems, failed ones draw 12 pixels wide
                    // and all others as a canceled mark 9 pixels wide.
                    foreach (var cell in cells)
                        if (cell.Kind == RhythmCellKind.Pearls) BeadMarks.DrawPearl(dc, new Point(cell.X, mid));
                        else if (cell.Run?.Outcome == RunOutcome.Failed) BeadMarks.DrawFailed(dc, new Point(cell.X, mid), false, 12 / BeadMarks.FailedDiameter());
                        else BeadMarks.DrawCanceled(dc, new Point(cell.X, mid), false, 9 / BeadMarks.CanceledDiameter());
                    break;
            }
            // The selection ring goes on the keyboard's cell and on any cell whose run is the
            // selected instance; continuation pieces have diameter 0 and get none.
            foreach (var cell in cells)
                if (cell.MarkDiameter > 0 && (ReferenceEquals(cell, current) || cell.Run is { } run && ReferenceEquals(run, SelectedInstance)))
                    BeadMarks.DrawSelection(dc, new Point(cell.X, cell.MarkY), cell.MarkDiameter);
            dc.Pop();
            top += row.Height;
            // The separator sits half a pixel inside the row's bottom so its 1-pixel pen lands on
            // one device row.
            dc.DrawLine(line, new Point(0, top - 0.5), new Point(ActualWidth, top - 0.5));
        }

        // A snapshot run's hover: the band's text at its minute, beside that minute under the band.
        if (_snapshotMinute is { } minute && RowList.FirstOrDefault(r => r.Kind == RhythmRowKind.Band) is { } estate
            && estate.DescribeMinute?.Invoke((int)minute) is { Length: > 0 } tip)
        {
            var card = new FormattedText(tip, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, BeadMarks.TextBrush, dpi);
            // The card starts 12 pixels right of the minute but is pulled back to fit the width,
            // never left of the label column, and sits at the band row's height.
            var at = new Point(Math.Min(XOf(minute) + 12, Math.Max(LabelWidth, ActualWidth - card.Width - 16)), estate.Height);
            dc.DrawRectangle(BeadMarks.SurfaceBrush, line, new Rect(at.X, at.Y, card.Width + 16, card.Height + 12));
            dc.DrawText(card, new Point(at.X + 8, at.Y + 6));
        }
    }

    /// <summary>The day of each lane beside it, in the label column; a lane that deviated in the failed colour.</summary>
    private void DrawLaneNames(DrawingContext dc, RhythmRow row, double top, double dpi)
    {
        // Lanes under 9 pixels high or without a date get no name.
        foreach (var (lane, laneTop, height) in LanesOf(row, top))
        {
            if (height < 9 || LaneDates is not { } dates || lane >= dates.Count) continue;
            var deviated = DeviatedLanes?.Contains(lane) == true;
            // The font is 10 or one under the lane height, whichever is smaller, and names are
            // right-aligned 6 pixels inside the label column.
            var name = new FormattedText(FoldWords.Day(dates[lane]), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), Math.Min(10, height - 1), deviated ? BeadMarks.FailedBrush : BeadMarks.SecondaryBrush, dpi);
            dc.DrawText(name, new Point(LabelWidth - 6 - name.Width, laneTop + (height - name.Height) / 2));
        }
    }

    /// <summary>One slot as the sheet draws it: its thread to its typical end with a knot, the overlapping stretches, its
    /// bead (whole or in part by the days it ran, or a predicted ring), and below it the mark of its worst deviation.
    /// A count stands for slots closer than a bead.</summary>
    private void DrawSlotCell(DrawingContext dc, RhythmCell cell, double mid, double dpi)
    {
        // A bucket draws a count and returns; the rest of the method draws a single slot.
        var c = new Point(cell.X, cell.MarkY);
        if (cell.Bucket is { } bucket)
        {
            // A bucket's badge goes by each slot's first deviation, with failed over canceled over
            // long.
            var kinds = bucket.Where(s => s.Groups.Count > 0).Select(s => s.Groups[0].Kind).ToList();
            BeadMarks.DrawCount(dc, c, bucket.Count, dpi,
                kinds.Contains(FoldDeviationKind.Failed) ? BeadBadge.Failed
                : kinds.Contains(FoldDeviationKind.Canceled) ? BeadBadge.Canceled
                : kinds.Contains(FoldDeviationKind.Long) ? BeadBadge.Long : BeadBadge.None);
            return;
        }
        var slot = cell.Slot!;
        var size = BeadSizes.Of(slot.Typical);
        var end = XOf(slot.TypicalEndMinute);
        // The thread and knot are drawn only when the typical end lies more than a pixel beyond
        // the bead's right edge.
        if (end - cell.Right > 1)
        {
            BeadMarks.DrawThread(dc, cell.X, end, c.Y, BeadThread.Slot);
            BeadMarks.DrawKnot(dc, end, c.Y, BeadThread.Slot);
        }
        foreach (var (from, to) in slot.Overlaps ?? [])
            BeadMarks.DrawThread(dc, XOf(from), XOf(to), c.Y, BeadThread.Overlap);
        // A slot seen only as predicted draws a ring; otherwise the bead is filled by the fraction
        // of days it ran.
        if (slot.IsPredictedOnly) BeadMarks.DrawPredicted(dc, c, size);
        else BeadMarks.DrawSlot(dc, c, size, slot.DaysFraction);

        // Groups[0] is taken as the worst deviation; a slot without any draws no pendant.
        if (slot.Groups.Count == 0) return;
        // The pendant hangs at mid + 8 while the bead sits at mid - 5, 13 pixels apart.
        var pendant = new Point(cell.X, mid + PendantDrop);
        switch (slot.Groups[0].Kind)
        {
            case FoldDeviationKind.Failed: BeadMarks.DrawFailed(dc, pendant, false, 12 / BeadMarks.FailedDiameter()); break;
            case FoldDeviationKind.Canceled: BeadMarks.DrawCanceled(dc, pendant, false, 9 / BeadMarks.CanceledDiameter()); break;
            case FoldDeviationKind.Running: BeadMarks.DrawRunning(dc, pendant, null, 11 / BeadMarks.RunningDiameter()); break;
            case FoldDeviationKind.Long: BeadMarks.DrawBead(dc, pendant, BeadSize.Medium, true, 12 / BeadMarks.BeadDiameter(BeadSize.Medium, true)); break;
            case FoldDeviationKind.Missed: BeadMarks.DrawMissed(dc, pendant, BeadSize.Small); break;
            case FoldDeviationKind.Late: BeadMarks.DrawLate(dc, pendant, BeadSize.Small); break;
            default: BeadMarks.DrawUnscheduled(dc, pendant, 9 / BeadMarks.UnscheduledDiameter); break;
        }
    }

    /// <summary>One lane per day: each run's thread and mark, fitted to the lane, and where now is on today's lane.</summary>
    private void DrawLanes(DrawingContext dc, RhythmRow row, double top, List<RhythmCell> cells)
    {
        foreach (var (lane, laneTop, height) in LanesOf(row, top))
        {
            // Deviated lanes get an 8% wash of the failed colour over the whole plot width.
            if (DeviatedLanes?.Contains(lane) == true)
                dc.DrawRectangle(RhythmScale.Alpha(BeadMarks.FailedBrush, 0.08), null, new Rect(LabelWidth, laneTop, Plot, height));
            // The 2-pixel now line is drawn only on NowLane, and only when a now minute is known.
            if (lane == NowLane && NowMinute is { } now)
                dc.DrawRectangle(BeadMarks.RunningBrush, null, new Rect(XOf(now) - 1, laneTop, 2, height));
        }
        foreach (var cell in cells)
        {
            var run = cell.Run!;
            // The thread style follows the run: running before projected before long before plain.
            var kind = run.Has(FoldFlags.Running) ? run.Has(FoldFlags.Long) ? BeadThread.RunningLong : BeadThread.Running
                : run.IsProjected ? BeadThread.Dotted : run.Has(FoldFlags.Long) ? BeadThread.Long : BeadThread.Plain;
            // The thread is drawn only when it reaches more than 2 pixels past the mark's centre.
            if (cell.Right - cell.X > 2) BeadMarks.DrawThread(dc, cell.X, cell.Right, cell.MarkY, kind);
            // Continuation pieces were given diameter 0 in CellsOf and draw thread only.
            if (cell.MarkDiameter <= 0) continue;
            var c = new Point(cell.X, cell.MarkY);
            // The scale fits the mark to its lane: a natural diameter of 16 fitted into 9 pixels
            // gives 9/16.
            var scale = cell.MarkDiameter / RunDiameter(run);
            var size = BeadSizes.Of(run.Duration);
            if (run.IsProjected)
            {
                if (run.Has(FoldFlags.Missed)) BeadMarks.DrawMissed(dc, c, size, scale);
                else BeadMarks.DrawPredicted(dc, c, size, scale);
            }
            else if (run.Has(FoldFlags.Running)) BeadMarks.DrawRunning(dc, c, null, scale);
            else if (run.Outcome == RunOutcome.Failed) BeadMarks.DrawFailed(dc, c, run.Has(FoldFlags.Long), scale);
            else if (run.Outcome is RunOutcome.Canceled or RunOutcome.Retry) BeadMarks.DrawCanceled(dc, c, run.Has(FoldFlags.Long), scale);
            else if (run.Has(FoldFlags.Unscheduled)) BeadMarks.DrawUnscheduled(dc, c, scale);
            else if (run.Has(FoldFlags.Late)) BeadMarks.DrawLate(dc, c, size, scale);
            else BeadMarks.DrawBead(dc, c, size, run.Has(FoldFlags.Long), scale);
        }
    }

    /// <summary>How many jobs run at once, minute by minute, as a filled ridge; rebuilt only when its inputs change.</summary>
    private void DrawRidge(DrawingContext dc, RhythmRow row, double top)
    {
        // -1 stands for all days, which also keys the cache.
        var lane = OnlyLane ?? -1;
        // A lone lane uses that lane's counts when they exist; otherwise the row's Max counts are
        // used.
        var counts = lane >= 0 && row.PerLane is { } perLane && lane < perLane.Length ? perLane[lane] : row.Max;
        if (counts is null) return;
        var height = row.Height - 4;
        // Scaling to the larger of Peak and this row's own maximum, and at least 1, lets rows
        // sharing a Peak compare: Peak 6 with a row maximum of 3 fills half the height.
        var scale = Math.Max(1, Math.Max(Peak, counts.DefaultIfEmpty(0).Max()));
        var cache = row.Cache;
        // The geometry is rebuilt only when plot width, view, height, scale or lane change.
        if (cache is null || cache.Plot != Plot || cache.Start != ViewStart || cache.End != ViewEnd
            || cache.Height != height || cache.Scale != scale || cache.Lane != lane)
        {
            var fill = new StreamGeometry();
            using (var g = fill.Open())
            {
                // The figure starts on the baseline, and each minute adds a flat step from m to m
                // + 1 at that minute's height.
                g.BeginFigure(new Point(XOf(0), height), true, true);
                for (var m = 0; m < counts.Length; m++)
                {
                    // For a count of 3 at scale 6 in height 40, y = 40 - 0.5 × 40 = 20.
                    var y = height - counts[m] / (double)scale * height;
                    g.LineTo(new Point(XOf(m), y), false, false);
                    g.LineTo(new Point(XOf(m + 1), y), false, false);
                }
                g.LineTo(new Point(XOf(counts.Length), height), false, false);
            }
            // Frozen, so the cached geometry can be drawn again on later renders without being
            // copied.
            fill.Freeze();
            cache = row.Cache = new RidgeCache
            {
                Plot = Plot, Start = ViewStart, End = ViewEnd, Height = height, Scale = scale, Lane = lane,
                Peak = counts.DefaultIfEmpty(0).Max(), Fill = fill,
            };
        }
        // The geometry is built with its top at 0 and moved into place here, so the cached shape
        // stays valid when the row's top changes.
        dc.PushTransform(new TranslateTransform(0, top + 2));
        // Amber when the busiest minute reaches HeatThreshold, blue otherwise.
        var busy = cache.Peak >= HeatThreshold;
        dc.DrawGeometry(RhythmScale.Alpha(busy ? Palette.Amber : Palette.Blue, 0.45), null, cache.Fill);
        dc.Pop();
    }

    // ---- Finding what is under the pointer ---------------------------------------------------

    private (RhythmRow Row, double Top)? RowAt(double y)
    {
        // Rows are walked from the top; each covers y from its top up to but not including its top
        // plus its height.
        double top = 0;
        foreach (var row in RowList)
        {
            if (y >= top && y < top + row.Height) return (row, top);
            top += row.Height;
        }
        return null;
    }

    private double TopOf(RhythmRow row)
    {
        double top = 0;
        foreach (var r in RowList)
        {
            if (ReferenceEquals(r, row)) return top;
            top += r.Height;
        }
        // -1 when the row is no longer in the list.
        return -1;
    }

    /// <summary>The cell under the pointer: within reach of its mark or its run's thread, on its own lane.</summary>
    private RhythmCell? CellAt(RhythmRow row, double top, Point p) =>
        CellsOf(row, top).Where(c => p.X >= c.Left - 4 && p.X <= c.Right + 4 && p.Y >= c.Top && p.Y < c.Top + c.Height)
            .OrderBy(c => c.Run?.IsProjected == true).ThenBy(c => Math.Abs(c.X - p.X)).FirstOrDefault();

    /// <summary>What a cell says on hover: the slots under the pointer, or the run.</summary>
    private static object? Describe(RhythmRow row, RhythmCell cell) => cell.Kind switch
    {
        RhythmCellKind.Slot or RhythmCellKind.Bucket => row.DescribeSlots?.Invoke(cell.Bucket ?? [cell.Slot!]) is { } card ? new RhythmCardView(card) : null,
        RhythmCellKind.Pearls => row.DescribeInstance?.Invoke(cell.Runs![0]) + (cell.Runs!.Count > 1 ? $"\n{cell.Runs.Count - 1} more run{(cell.Runs.Count == 2 ? "" : "s")} here; zoom in to tell them apart." : ""),
        _ => cell.Run is { } run ? row.DescribeInstance?.Invoke(run) : null,
    };

    /// <summary>What the pointer is over, as hover content: a slot, a run, or a minute of a band.</summary>
    private object? Describe(Point p)
    {
        // The label column gives no hover, and neither does a point below the last row.
        if (p.X < LabelWidth || RowAt(p.Y) is not { } hit) return null;
        var row = hit.Row;
        if (CellAt(row, hit.Top, p) is { } cell) return Describe(row, cell);
        // With no cell under the pointer, band and server rows describe the minute, clamped to 0
        // through 1439.
        if (row.Kind is RhythmRowKind.Band or RhythmRowKind.Server)
            return row.DescribeMinute?.Invoke((int)Math.Clamp(MinuteAt(p.X), 0, 1439));
        return null;
    }

    /// <summary>The cell the keyboard is on: itself while the row's cells stand, else the nearest on its lane by its minute.</summary>
    private RhythmCell? CurrentCell()
    {
        // Only a place on a cell, with its minute, has a current cell.
        if (_current is not { Cell: { } cell, Minute: { } minute } place) return null;
        var cells = CellsOf(place.Row, TopOf(place.Row));
        // After a rebuild the old cell is gone, so the cell on the same line nearest the stored
        // minute stands in for it.
        return cells.Contains(cell) ? cell
            : cells.OrderBy(c => c.Line != cell.Line).ThenBy(c => Math.Abs(MinuteAt(c.X) - minute)).FirstOrDefault();
    }

    /// <summary>Puts the keyboard on a row's mark (or on the row itself).</summary>
    private void MoveTo(RhythmRow row, RhythmCell? cell) => _current = (row, cell, cell is null ? null : MinuteAt(cell.X));

    // ---- Mouse ---------------------------------------------------------------------------------

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Taking focus lets the arrow keys work after a click.
        Focus();
        var p = e.GetPosition(this);
        if (RowAt(p.Y) is not { } hit) return;
        // In the label column a single click runs the row command and a double click the
        // double-click command.
        if (p.X < LabelWidth)
            Execute(e.ClickCount == 2 ? RowDoubleClickCommand : RowClickCommand, hit.Row);
        else if (e.ClickCount == 2)
            Execute(RowDoubleClickCommand, hit.Row);
        else if (CellAt(hit.Row, hit.Top, p) is { } cell)
            Open(hit.Row, cell);
        else
            PinnedMinute = Math.Clamp(MinuteAt(p.X), 0, RhythmScale.MinutesPerDay);
        e.Handled = true;
    }

    /// <summary>A click or Enter on a mark: a slot focuses its row, one lane per day; a run is selected.</summary>
    private void Open(RhythmRow row, RhythmCell cell)
    {
        // The keyboard follows the mouse to the opened mark.
        MoveTo(row, cell);
        if (cell.Kind is RhythmCellKind.Slot or RhythmCellKind.Bucket)
            Execute(RowClickCommand, row);
        else
            SelectedInstance = cell.Run ?? cell.Runs?[0];
        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var content = Describe(e.GetPosition(this));
        // An unchanged description leaves the tip where it is instead of reopening it.
        if (Equals(content, _hover)) return;
        _hover = content;
        _tip.Content = content;
        // The tip is placed 12 pixels right of and 16 below the pointer.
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
        // Ctrl zooms about the pointer's minute, to 0.8 of the span on wheel up and 1.25 on wheel
        // down; Shift pans by a tenth of the span, later on wheel down.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            (ViewStart, ViewEnd) = RhythmScale.Zoom(ViewStart, ViewEnd, MinuteAt(e.GetPosition(this).X), e.Delta > 0 ? 0.8 : 1.25);
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            (ViewStart, ViewEnd) = RhythmScale.Pan(ViewStart, ViewEnd, (e.Delta > 0 ? -1 : 1) * (ViewEnd - ViewStart) / 10);
        else
            return;
        e.Handled = true;
    }

    /// <summary>
    /// Keys that Press does not know stay unhandled.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) => e.Handled = Press(e.Key);

    /// <summary>
    /// The keys of the page's hint: ↑/↓ rows, ←/→ from mark to mark (or nudge the pinned cursor), Space pins
    /// the cursor at the mark (on a server row: expands it), Enter opens the mark, + − zoom about the middle,
    /// 0 shows the whole day, Escape unpins.
    /// </summary>
    private bool Press(Key key)
    {
        // The middle of the view is the centre for keyboard zoom and the fallback minute for row
        // moves.
        var middle = (ViewStart + ViewEnd) / 2;
        var rows = RowList;
        var current = CurrentCell();
        switch (key)
        {
            // Plus halves the span about the middle, minus doubles it.
            case Key.Add or Key.OemPlus: (ViewStart, ViewEnd) = RhythmScale.Zoom(ViewStart, ViewEnd, middle, 0.5); return true;
            case Key.Subtract or Key.OemMinus: (ViewStart, ViewEnd) = RhythmScale.Zoom(ViewStart, ViewEnd, middle, 2); return true;
            case Key.D0 or Key.NumPad0: (ViewStart, ViewEnd) = (0, RhythmScale.MinutesPerDay); return true;
            case Key.Escape:
                // Escape drops the keyboard's place before running the command that unpins and
                // clears.
                _current = null;
                Execute(UnpinCommand, null);
                InvalidateVisual();
                return true;
            case Key.Up or Key.Down:
            {
                // With no place yet, either arrow lands on the first row.
                var index = _current is { } at ? rows.ToList().FindIndex(r => ReferenceEquals(r, at.Row)) : -1;
                var next = index < 0 ? 0 : index + (key == Key.Down ? 1 : -1);
                // At the first or last row the key is taken but nothing moves.
                if (next < 0 || next >= rows.Count) return true;
                // The new row's mark is chosen nearest the keyboard's minute, else the pinned
                // minute, else the view's middle.
                var minute = _current?.Minute ?? PinnedMinute ?? middle;
                var top = TopOf(rows[next]);
                // A row with no cells puts the keyboard on the row itself.
                MoveTo(rows[next], CellsOf(rows[next], top).MinBy(c => Math.Abs(MinuteAt(c.X) - minute)));
                BringIntoView(new Rect(0, top, LabelWidth, rows[next].Height));
                InvalidateVisual();
                return true;
            }
            case Key.Left or Key.Right:
            {
                var step = key == Key.Left ? -1 : 1;
                // Without a current mark, left and right nudge the pinned cursor by one minute.
                if (current is null || _current is not { } at)
                {
                    if (PinnedMinute is { } pinned)
                        PinnedMinute = Math.Clamp(pinned + step, 0, RhythmScale.MinutesPerDay);
                    return true;
                }
                // Marks are ordered by X, then by lane, so left and right step across lanes at the
                // same X too.
                var cells = CellsOf(at.Row, TopOf(at.Row)).OrderBy(c => c.X).ThenBy(c => c.Line).ToList();
                var next = cells.IndexOf(current) + step;
                // At either end the keyboard stays on its mark.
                if (next >= 0 && next < cells.Count) MoveTo(at.Row, cells[next]);
                InvalidateVisual();
                return true;
            }
            case Key.Space:
                // On a server row Space runs the row command; elsewhere it pins the cursor at the
                // current mark's minute.
                if (_current?.Row is { Kind: RhythmRowKind.Server } server) Execute(RowClickCommand, server);
                else if (current is not null) PinnedMinute = Math.Clamp(MinuteAt(current.X), 0, RhythmScale.MinutesPerDay);
                return true;
            case Key.Enter:
                if (_current is { } place && current is not null) Open(place.Row, current);
                return true;
        }
        return false;
    }

    private static void Execute(ICommand? command, object? parameter)
    {
        // A null command or one that cannot execute does nothing.
        if (command?.CanExecute(parameter) == true) command.Execute(parameter);
    }

    // ---- Snapshot runs -------------------------------------------------------------------------

    /// <summary>A snapshot run's hover: the band's text at a clock time ("HH:mm"), drawn on the surface beside that minute
    /// as it is laid out and whenever its rows change.</summary>
    private void HoverForSnapshot()
    {
        // A missing or unparsable time leaves the previous snapshot minute in place.
        if (SnapshotHover is not { } at || !TimeSpan.TryParse(at, CultureInfo.InvariantCulture, out var time)) return;
        // Today's clock time becomes a minute of the surface's day, which starts at OriginMinutes.
        _snapshotMinute = DayFold.MinuteOfDay(DateTime.Today + time, OriginMinutes);
        InvalidateVisual();
    }

    /// <summary>A snapshot run's key presses: names of <see cref="Key"/>, separated by spaces or commas.</summary>
    private void PressForSnapshot()
    {
        // An empty or missing value presses nothing.
        foreach (var name in (SnapshotKeys ?? "").Split([' ', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            // "+", "-" and "0" map to their keys; other names are read as Key names, ignoring
            // case, and unknown names are skipped.
            var key = name switch { "+" => Key.Add, "-" => Key.Subtract, "0" => Key.D0, _ => Enum.TryParse<Key>(name, true, out var k) ? k : Key.None };
            if (key != Key.None) Press(key);
        }
    }
}
