using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using AgentJobVisibility.App.Controls;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>The picture: one row per job, time left to right, a mark per run, and, plainly, the runs
/// that need attention. A footer under the picture keeps the run you opened, with its steps.</summary>
public partial class HistoryViewModel : WorkspaceViewModel
{
    /// <summary>
    /// Width in device-independent units.
    /// </summary>
    private const double LabelColumnWidth = 260;

    /// <summary>The most runs one picture reads; a range that holds more is refused whole.</summary>
    internal const int MaxRunsInOnePicture = 600_000;

    /// <summary>Up to this many servers the groups start open; beyond it they start closed, unless a
    /// filter has left only a few jobs.</summary>
    internal const int ExpandedServers = 20;

    /// <summary>
    /// At most this many of a bucket's runs are listed. The bucket's title says when the list is
    /// cut short.
    /// </summary>
    private const int BucketListLimit = 400;

    private const string NoRunsTitle = "No runs in this period";

    private const string NoRunsText = "Widen the range, or clear the filter and the toggles above.";

    private const string Hint = "Click a mark or use the arrow keys · N: next problem · Enter: details · Ctrl+wheel or a drag on the axis: zoom · Esc: back";

    public HistoryViewModel(MainViewModel main)
        : base(main)
    {
        // Main outlives nothing here, and this handler keeps the view model reachable from it.
        main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(MainViewModel.FocusKeys))
            {
                OnPropertyChanged(nameof(HasFocus));
            }
            if (e.PropertyName is nameof(MainViewModel.FocusKeys) or nameof(MainViewModel.Search) or nameof(MainViewModel.Kind))
            {
                // Only click-made closes are dropped. Groups opened by a click stay in _expanded.
                _collapsed.Clear();   // shown again, so it is open again
            }
        };
        // Assigned once, so the picture can hold the delegate.
        Describe = DescribeMark;
    }

    /// <summary>One width for every row's label, so the eye finds the next line at the same place.</summary>
    public double LabelWidth { get; } = LabelColumnWidth;

    /// <summary>Whether a set of jobs is focused.</summary>
    public bool HasFocus => Main.HasFocus;

    public IRelayCommand FocusSameNameCommand => Main.FocusSameNameCommand;

    /// <summary>What the hover on a mark says: the one run with its times, or a bucket's count and span.</summary>
    public Func<BeadRow, BeadMark, object?> Describe { get; }

    /// <summary>
    /// The same 30-minute floor that Zoom widens narrower spans to.
    /// </summary>
    private bool CanZoomIn => To - From > MinZoom;

    private static readonly TimeSpan MinZoom = TimeSpan.FromMinutes(30);

    // When the two differ, the range, the filter or the toggles changed, and each group gets its
    // first open state again. When they agree, a refresh came along, and it stays where you put it.
    private string? _shape;

    // The run the footer keeps across a refresh, so the selection finds the same run again.
    private (JobKey Key, DateTime Start, long Bead)? _selectedIdentity;

    // Whether the footer is open. Set only in Open and CloseDetail, never as a consequence of the
    // selection changing.
    private bool _cardOpen;

    // The band above the rows: every run at once.
    private BeadRow? _band;

    // Whether the rows are grouped under server headers.
    private bool _headers;

    /// <summary>One group per server, with its header row and its job rows.</summary>
    private List<ServerGroup> _groups = [];

    private List<BeadRow> _jobRows = [];

    // Every job row by the job it belongs to, so a reselect after a refresh finds the job's row
    // rather than walking them all.
    private Dictionary<JobKey, BeadRow> _rowOfJob = [];

    // Which groups are open or closed by a click.
    private readonly HashSet<string> _expanded = new(StringComparer.OrdinalIgnoreCase);

    private readonly HashSet<string> _collapsed = new(StringComparer.OrdinalIgnoreCase);

    // The open state each group was first given under the current shape; cleared when the shape
    // changes.
    private readonly Dictionary<string, bool> _auto = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The range to look at, ending now.</summary>
    [ObservableProperty]
    public partial HistoryRange Range { get; set; } = HistoryRange.H24;

    /// <summary>How the graph lays itself out. "Per job" draws each job's own row instead of a row per
    /// server with its jobs underneath.</summary>
    [ObservableProperty]
    public partial HistoryGrouping Grouping { get; set; } = HistoryGrouping.Server;

    [ObservableProperty]
    public partial bool OnlyProblems { get; set; }

    /// <summary>Leave out the jobs that already run here every few minutes: the schedule names them,
    /// so this never guesses. Off by default, so nothing disappears without being asked for.</summary>
    [ObservableProperty]
    public partial bool HideFrequent { get; set; }

    /// <summary>The rows in the order they are drawn: the band, then the server headers with their
    /// jobs, or the jobs alone.</summary>
    [ObservableProperty]
    [field: AllowNull, MaybeNull]
    public partial IReadOnlyList<BeadRow> Rows { get; set; } = [];

    /// <summary>How many of the rows are jobs. Zero is the empty state, whatever the headers hold.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextProblemCommand))]
    [NotifyCanExecuteChangedFor(nameof(PreviousProblemCommand))]
    public partial int RowCount { get; set; }

    /// <summary>Where the time axis starts.</summary>
    [ObservableProperty]
    public partial DateTime From { get; set; } = DateTime.Today;

    /// <summary>Where the time axis ends.</summary>
    [ObservableProperty]
    public partial DateTime To { get; set; } = DateTime.Today.AddDays(1);

    /// <summary>"Now", as of the last picture built.</summary>
    [ObservableProperty]
    public partial DateTime? Now { get; set; }

    /// <summary>What the range found, in one line: how many, how many failed or ran long.</summary>
    [ObservableProperty]
    [field: AllowNull, MaybeNull]
    public partial string Summary { get; set; } = "";

    /// <summary>A second group level is needed: more than one server in the list.</summary>
    [ObservableProperty]
    public partial bool ShowServer { get; set; }

    /// <summary>The group levels are on.</summary>
    [ObservableProperty]
    public partial bool ShowHeaders { get; set; }

    [ObservableProperty]
    public partial bool IsZoomed { get; set; }

    [ObservableProperty]
    [field: AllowNull, MaybeNull]
    public partial string ZoomLabel { get; set; } = "";

    [ObservableProperty]
    [field: AllowNull, MaybeNull]
    public partial string EmptyTitle { get; set; } = NoRunsTitle;

    [ObservableProperty]
    [field: AllowNull, MaybeNull]
    public partial string EmptyText { get; set; } = NoRunsText;

    /// <summary>The mark picked on the picture.</summary>
    [ObservableProperty]
    public partial BeadSelection? SelectedMark { get; set; }

    /// <summary>The mark the picture should select, and scroll to when asked.</summary>
    [ObservableProperty]
    public partial BeadAnchor? Anchor { get; set; }

    [ObservableProperty]
    [field: AllowNull, MaybeNull]
    public partial string StatusText { get; set; } = Hint;

    /// <summary>Which run the footer is showing: the one run, or the run picked in a bucket's list.</summary>
    [ObservableProperty]
    public partial RunDetail? SelectedRun { get; set; }

    [ObservableProperty]
    [field: AllowNull, MaybeNull]
    public partial IReadOnlyList<BucketRunRow> BucketRuns { get; set; } = [];

    [ObservableProperty]
    public partial BucketRunRow? SelectedBucketRun { get; set; }

    [ObservableProperty]
    [field: AllowNull, MaybeNull]
    public partial string BucketTitle { get; set; } = "";

    [ObservableProperty]
    public partial bool ShowBucket { get; set; }

    [ObservableProperty]
    public partial bool BucketShowsJob { get; set; }

    // True while the rows are replaced, so the selection changes that come with it are ignored.
    private bool _restoring;

    // True while a bucket's list is built, so its first pick is not taken as the user's; and whether
    // the user did pick a run from the list.
    private bool _buildingCard;
    private bool _identityPicked;
    /// <summary>
    /// One entry per zoom level, with the last entry being the view. Internal marks a Step zoom
    /// that the next Step replaces instead of stacking on.
    /// </summary>
    private readonly List<(DateTime From, DateTime To, bool Internal)> _zoom = [];
    /// <summary>
    /// The full range of the last build. Every zoom is kept inside it.
    /// </summary>
    private DateTime _rangeFrom = DateTime.Today;
    private DateTime _rangeTo = DateTime.Today.AddDays(1);

    /// <summary>No zoom survives the range being switched to something else.</summary>
    partial void OnRangeChanged(HistoryRange value)
    {
        _zoom.Clear();
        Invalidate();
    }

    partial void OnGroupingChanged(HistoryGrouping value) => Invalidate();

    partial void OnOnlyProblemsChanged(bool value) => Invalidate();

    partial void OnHideFrequentChanged(bool value) => Invalidate();

    partial void OnSelectedMarkChanged(BeadSelection? value)
    {
        if (_restoring)
        {
            return;   // the rows are being replaced
        }
        // An index outside the row's beads is treated like no selection.
        if (value is null || value.Index < 0 || value.Index >= value.Row.Beads.Length)
        {
            _selectedIdentity = null;
            StatusText = Hint;
            ClearCard();
            return;
        }

        var run = RunOf(value.Row, value.Index);
        (JobKey Key, DateTime Start, long Bead) ident = (run.Key, run.Run.Start, run.Start.Ticks);
        if (_selectedIdentity is not { } prev || prev != ident)
        {
            // A new run starts without a user pick, so its bucket list may lead with the worst
            // problem.
            _identityPicked = false;   // a different run than the one the footer is named for
        }

        _selectedIdentity = ident;
        StatusText = StatusOf(value, Snapshot, RingHint());

        if (_cardOpen)
        {
            BuildCard(value);
            return;
        }

        ClearCard();   // the footer is closed
    }

    /// <summary>Picking one of a bucket's runs shows that run in the footer, without losing the bucket.</summary>
    partial void OnSelectedBucketRunChanged(BucketRunRow? value)
    {
        // A null comes from the list being emptied. The footer is then left to whoever emptied it.
        if (value is null)
        {
            return;
        }
        SelectedRun = BuildDetail(value.Run, Snapshot);   // the list survives; the footer is filled in place
        if (_buildingCard)
        {
            return;   // the list is being built, so this is not a pick
        }

        // A user pick becomes the identity, so a refresh reselects this run rather than the
        // bucket's head.
        _selectedIdentity = (value.Run.Key, value.Run.Run.Start, value.Run.Start.Ticks);
        _identityPicked = true;
    }

    private void RefreshStatus()
    {
        if (SelectedMark is { } mark && mark.Index >= 0 && mark.Index < mark.Row.Beads.Length)
        {
            StatusText = StatusOf(mark, Snapshot, RingHint());
        }
    }

    // What Enter does next on a bucket, said in the status line.
    private string RingHint()
    {
        if (!_cardOpen)
        {
            // With the footer closed, Enter opens it. Open zooms only once the footer and a bucket
            // list are both showing.
            return CanZoomIn ? " · Enter: show the runs, again: zoom in" : " · Enter: show the runs";
        }
        return CanZoomIn ? " · Enter: zoom in" : "";
    }

    /// <summary>
    /// A bead's Run is an index into row.Runs.
    /// </summary>
    internal static LocalRun RunOf(BeadRow row, int bead) => row.Runs[row.Beads[bead].Run];

    private void ClearCard()
    {
        SelectedRun = null;
        ShowBucket = false;
        BucketRuns = [];
        SelectedBucketRun = null;
    }

    // The footer for a mark: one run's details, or a bucket's list with the picked run under it.
    private void BuildCard(BeadSelection mark)
    {
        var row = mark.Row;
        // A single run shows its details, with no list.
        if (mark.Count <= 1)
        {
            ShowBucket = false;
            BucketRuns = [];
            SelectedBucketRun = null;
            SelectedRun = BuildDetail(RunOf(row, mark.Index), Snapshot);
            return;
        }

        // Clamped, so a bucket that claims more than the row holds stops at the row's end.
        int end = Math.Min(row.Beads.Length, mark.First + mark.Count);
        var list = new List<BucketRunRow>(Math.Min(mark.Count, BucketListLimit));
        var notables = row.Notables;

        // The runs that need attention first, the worst kind first, then the ordinary ones in time order.
        foreach (var note in new[] { BeadNote.Failed, BeadNote.Canceled, BeadNote.Long, BeadNote.Running })
        {
            // One pass over the bucket's notable runs per kind, in the order above. Each pass
            // stops once the list is full.
            for (int k = notables.PlaceOf(mark.First); k < notables.Count && notables.BeadAt(k) < end && list.Count < BucketListLimit; k++)
            {
                if (row.Beads[notables.BeadAt(k)].Note == note)
                {
                    list.Add(BucketRow(row, notables.BeadAt(k)));
                }
            }
        }
        // The ordinary runs follow, in bead order, up to the same limit.
        for (int i = mark.First; i < end && list.Count < BucketListLimit; i++)
        {
            if (row.Beads[i].Note == BeadNote.None)
            {
                list.Add(BucketRow(row, i));
            }
        }

        var counts = notables.Between(mark.First, end);
        BucketTitle = $"{mark.Count:N0} runs · {SpanText(new DateTime(mark.SpanStart), new DateTime(mark.SpanEnd))}"
            + (counts.Any ? " · " + BeadWords.Exceptions(counts) : "")
            + (list.Count < mark.Count ? $" · the first {list.Count:N0} are listed, zoom in for the rest" : "");
        // Only a server row's buckets mix jobs, so only they need the job column.
        BucketShowsJob = row.Kind == BeadRowKind.Server;

        // While this is set, OnSelectedBucketRunChanged fills the footer but does not treat the
        // pick as the user's.
        _buildingCard = true;
        BucketRuns = list;
        ShowBucket = true;
        // The mark's own run is kept when the user picked it before, when the selection is not the
        // bucket's first bead, or when nothing in the bucket needs attention. Otherwise the list's
        // first row, the worst problem, is shown.
        var pick = _identityPicked || mark.Index != mark.First || !counts.Any
            ? list.FirstOrDefault(r => r.Index == mark.Index)
            : null;
        SelectedBucketRun = pick ?? list.FirstOrDefault();
        _buildingCard = false;
    }

    private BucketRunRow BucketRow(BeadRow row, int bead)
    {
        var run = RunOf(row, bead);
        var b = row.Beads[bead];
        return new BucketRunRow
        {
            Run = run,
            Index = bead,
            Job = run.Run.JobName,
            Started = run.Start.ToString("ddd d MMM HH:mm:ss", CultureInfo.CurrentCulture),
            Took = b.IsRunning ? ScheduleDescriber.Duration(run.Run.Duration) + " so far" : ScheduleDescriber.Duration(run.Run.Duration),
            Outcome = OutcomeWords(b, run.Run),
            Mark = MarkOf(run.Run.Outcome, b.Long),
        };
    }

    /// <summary>
    /// A retried run shares the canceled mark. A long run keeps its long mark only when it did not
    /// fail or get canceled.
    /// </summary>
    private static BeadLegendKind MarkOf(RunOutcome outcome, bool isLong) => outcome switch
    {
        RunOutcome.Failed => BeadLegendKind.Failed,
        RunOutcome.Retry or RunOutcome.Canceled => BeadLegendKind.Canceled,
        RunOutcome.Running or RunOutcome.InProgress => isLong ? BeadLegendKind.RunningLong : BeadLegendKind.Running,
        _ => isLong ? BeadLegendKind.Long : BeadLegendKind.Succeeded,
    };

    // The outcome in a few words; a canceled run says whether it was retried.
    internal static string OutcomeWords(Bead b, JobRun run)
    {
        // The comparison with the norm is added only for a long run with a known ratio.
        var norm = b.Long && b.Ratio > 0 ? " · " + ScheduleDescriber.Factor(b.Ratio) + " its norm" : "";
        return b.Shape switch
        {
            BeadShape.Diamond => (run.FailingStep is { } step ? $"failed at step {step.StepId}" : "failed") + norm,
            BeadShape.Square => (run.Outcome == RunOutcome.Retry ? "retried" : "canceled") + norm,
            BeadShape.Ring => "running" + norm,
            _ => Palette.OutcomeText(run.Outcome).ToLowerInvariant() + norm,
        };
    }

    // Opens the footer on the selected mark; Enter again on an open bucket zooms into it.
    [RelayCommand]
    private void Open(object? byKeyboard)
    {
        if (SelectedMark is not { } mark)
        {
            return;
        }
        // Only keyboard Enter on an already open bucket zooms. A click, or a call with no
        // argument, always opens or rebuilds the footer.
        if (byKeyboard is true && mark.Count > 1 && _cardOpen && ShowBucket)
        {
            Zoom(BeadZoom.IntoBucket(Math.Max(mark.SpanStart, From.Ticks), mark.SpanEnd));   // a crowd pinned at the left edge: its part inside the window
            return;
        }

        // Together with CloseDetail, the only place _cardOpen changes.
        _cardOpen = true;
        BuildCard(mark);
        RefreshStatus();
    }

    [RelayCommand]
    private void CloseDetail()
    {
        _cardOpen = false;
        ClearCard();
        RefreshStatus();
    }

    [RelayCommand]
    private void Back()
    {
        // Escape undoes one thing at a time. First the footer closes, then one zoom level goes,
        // then the selection clears.
        if (_cardOpen && SelectedRun is not null)
        {
            CloseDetail();   // the footer closes first, and a second Escape goes back from there
            return;
        }
        if (_zoom.Count > 0)
        {
            _zoom.RemoveAt(_zoom.Count - 1);
            ApplyZoom();
            return;
        }
        if (SelectedMark is not null)
        {
            SelectedMark = null;   // clears the footer and the status line too
        }
    }

    protected override void OnHidden()
    {
        // Built again on the next visit.
        _restoring = true;
        Rows = [];
        RowCount = 0;
        Anchor = null;
        SelectedMark = null;
        _restoring = false;
        ClearCard();
        _groups = [];
        _jobRows = [];
        _rowOfJob = [];
        _band = null;
        _auto.Clear();
        // A null shape makes the next build give every group its first open state again.
        _shape = null;
    }

    [RelayCommand]
    private void CopyDetail()
    {
        if (SelectedRun is not { } d)
        {
            return;
        }

        var text = new System.Text.StringBuilder();
        text.AppendLine($"{d.Server} › {d.Job}");
        text.AppendLine($"Started {d.Started} · took {d.Took} · {d.Outcome}{(d.Origin.Length > 0 ? " · " + d.Origin : "")}");
        if (d.Message.Length > 0)
        {
            text.AppendLine();
            text.AppendLine(d.Message);
        }
        if (d.Steps.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("Steps:");
            foreach (var s in d.Steps)
            {
                text.AppendLine($"  {s.StepId}: {s.Name} · {s.Started} · {s.Took} · {s.Outcome}{(s.Retries > 0 ? $" · {s.Retries} retries" : "")}");
                if (s.Message.Length > 0)
                {
                    // Line breaks are normalised to "\n" first, so every continuation line gets
                    // the same five-space indent.
                    text.AppendLine("     " + s.Message.Replace("\r\n", "\n").Replace("\n", "\n     "));
                }
            }
        }

        // TrimEnd drops the final line break.
        DialogService.CopyToClipboard(text.ToString().TrimEnd());
    }

    [RelayCommand]
    private void Zoom(BeadZoom? zoom)
    {
        if (zoom is null)
        {
            return;
        }

        var range = _rangeTo - _rangeFrom;
        var from = zoom.From;
        var span = zoom.To - zoom.From;
        // A 10-minute span from 12:00 to 12:10 becomes 11:50 to 12:20.
        if (span < MinZoom)
        {
            // Narrower than the least zoom: widen it around its middle.
            from -= TimeSpan.FromTicks((MinZoom - span).Ticks / 2);
            span = MinZoom;
        }

        // At the full range or wider there is nothing to zoom to: a pan leaves the view alone,
        // anything else resets it.
        if (span >= range)
        {
            if (zoom.Kind != BeadZoomKind.Pan)
            {
                ResetZoom();
            }
            return;
        }

        // The span is now shorter than the range, so sliding it inside always fits without
        // shrinking it.
        if (from < _rangeFrom) from = _rangeFrom;
        if (from + span > _rangeTo) from = _rangeTo - span;

        // Only a Jump leaves a bucket this way, and only when the list's pick differs from the
        // mark.
        if (zoom.Kind == BeadZoomKind.Jump && ShowBucket && SelectedMark is { Count: > 1 } mark
            && SelectedBucketRun is { } r && r.Index != mark.Index)
        {
            // Leaving a bucket re-points the selection at the run picked in its list.
            Anchor = new BeadAnchor(mark.Row, r.Index, reveal: false);
        }

        switch (zoom.Kind)
        {
            case BeadZoomKind.Step:
            {
                // Right after an internal step, this one replaces it rather than stacking.
                if (_zoom.Count > 0 && _zoom[^1].Internal)
                {
                    _zoom[^1] = (from, from + span, true);
                    break;
                }
                // Zooming to the range already on top adds no level, so Back does not have to undo
                // a no-op.
                if (_zoom.Count > 0 && _zoom[^1].From == from && _zoom[^1].To == from + span)
                {
                    return;   // the range the page is already showing
                }
                _zoom.Add((from, from + span, zoom.Kind == BeadZoomKind.Step));
                break;
            }
            case BeadZoomKind.Pan:
                // Without a zoom the whole range is in view, so there is nothing to pan.
                if (_zoom.Count == 0)
                {
                    return;
                }
                _zoom[^1] = (from, from + span, _zoom[^1].Internal);
                break;
            default:
                if (_zoom.Count > 0 && _zoom[^1].From == from && _zoom[^1].To == from + span)
                {
                    return;
                }
                // Here the kind is never Step, so the new level is always a user level.
                _zoom.Add((from, from + span, zoom.Kind == BeadZoomKind.Step));
                break;
        }

        ApplyZoom();
    }

    [RelayCommand]
    private void ResetZoom()
    {
        if (_zoom.Count == 0)
        {
            return;
        }
        _zoom.Clear();
        ApplyZoom();
    }

    private void ApplyZoom()
    {
        (DateTime From, DateTime To) view = _zoom.Count > 0
            ? (_zoom[^1].From, _zoom[^1].To)
            : (_rangeFrom, _rangeTo);
        // The order of the two sets keeps From before To after each single assignment. When the
        // view moves right past the current To, To is moved first.
        if (view.From >= To)
        {
            To = view.To;
            From = view.From;
        }
        else
        {
            From = view.From;
            To = view.To;
        }

        IsZoomed = _zoom.Count > 0;
        // The label rounds outward to whole minutes. 10:15:30 to 10:47:10 reads 10:15 to 10:48.
        ZoomLabel = IsZoomed
            ? SpanText(new DateTime(view.From.Ticks / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute),
                new DateTime((view.To.Ticks + TimeSpan.TicksPerMinute - 1) / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute))
            : "";
        RefreshStatus();
    }

    /// <summary>
    /// Run after the range is rebuilt. It walks from the top down so removals do not skip an entry.
    /// </summary>
    private void ClampZoom()
    {
        for (int i = _zoom.Count - 1; i >= 0; i--)
        {
            var (from, to, internalZoom) = _zoom[i];
            var span = to - from;
            // Too narrow, or covering at least the whole of a range that has since been switched to
            // something smaller: the zoom goes.
            if (span < MinZoom || span >= _rangeTo - _rangeFrom)
            {
                _zoom.RemoveAt(i);
                continue;
            }
            if (from < _rangeFrom) from = _rangeFrom;
            if (from + span > _rangeTo) from = _rangeTo - span;
            _zoom[i] = (from, from + span, internalZoom);
        }
    }

    /// <summary>
    /// Seconds show only when either end has them. A span ending at the next midnight reads "…
    /// 23:00 – 24:00" instead of repeating the day.
    /// </summary>
    internal static string SpanText(DateTime from, DateTime to)
    {
        var culture = CultureInfo.CurrentCulture;
        string time = from.Second == 0 && to.Second == 0 ? "HH:mm" : "HH:mm:ss";
        return from.Date == to.Date || (to.TimeOfDay == TimeSpan.Zero && to.Date == from.Date.AddDays(1))
            ? from.ToString("ddd d MMM " + time, culture) + " – " + (to.TimeOfDay == TimeSpan.Zero && to.Date != from.Date ? "24:00" : to.ToString(time, culture))
            : from.ToString("ddd d MMM " + time, culture) + " – " + to.ToString("ddd d MMM " + time, culture);
    }

    protected override void Recalculate(WorkspaceSnapshot s)
    {
        ShowServer = s.IsMultiServer;
        var now = s.Now;

        var period = Range switch
        {
            HistoryRange.H6 => TimeSpan.FromHours(6),
            HistoryRange.H12 => TimeSpan.FromHours(12),
            HistoryRange.H24 => TimeSpan.FromHours(24),
            HistoryRange.D3 => TimeSpan.FromDays(3),
            HistoryRange.D7 => TimeSpan.FromDays(7),
            HistoryRange.D14 => TimeSpan.FromDays(14),
            HistoryRange.D30 => TimeSpan.FromDays(30),
            _ => (TimeSpan?)null,
        };
        // "Since the beginning" stops at what the server still holds, so the axis matches the list.
        var from = period is { } p ? now - p : (s.OldestRun ?? now.AddDays(-30));
        // Only "All" can get here, with an oldest run at or after now. One hour keeps the axis
        // from being empty or reversed.
        if (from >= now)
        {
            from = now.AddHours(-1);
        }
        // The right edge sits a little past now, so a run still going is drawn up to the present
        // with room to spare.
        var to = now + TimeSpan.FromTicks((now - from).Ticks / 40);
        _rangeFrom = from;
        _rangeTo = to;
        // The zoom stack is fitted to the new range before the view is applied.
        ClampZoom();

        // Everything that decides which groups exist and how many jobs they hold. The focus enters
        // only by its count.
        var shape = $"{Range}|{Grouping}|{OnlyProblems}|{HideFrequent}|{Main.Search}|{Main.Kind.Kind}|{Main.FocusKeys?.Count}";
        if (shape != _shape)
        {
            // A new shape: each group gets its first open state again.
            _auto.Clear();
            _shape = shape;
        }

        // Null when the toggle is off, so the run filter skips the lookup.
        HashSet<JobKey>? frequent = HideFrequent ? FrequentKeys(s) : null;
        var label = Range == HistoryRange.All
            ? $"since {from:d MMM yyyy}"
            : "last " + RangeLabel(Range);

        var all = new Dictionary<JobKey, List<LocalRun>>();
        int seen = 0;
        bool over = false;
        foreach (var r in s.RunsBetween(from, to, r => Matches(r, s)
                                                      && (frequent is null || !frequent.Contains(r.Key))
                                                      && (!OnlyProblems || r.IsProblem)))
        {
            // Counting stops at the first run past the limit, which is not stored. Running runs
            // added below are not counted against it.
            if (++seen > MaxRunsInOnePicture)
            {
                over = true;
                break;
            }
            if (!all.TryGetValue(r.Key, out var list))
            {
                all[r.Key] = list = [];
            }
            list.Add(r);
        }

        if (over)
        {
            // The buckets, the scales and the clustering read every row of it, so a range this large is
            // refused whole rather than stopped half way and merged.
            var held = s.CountRunsBetween(from, to);
            Now = now;
            // The cleared mark does not reach the handler here. The identity and the footer are
            // cleared by hand below.
            _restoring = true;
            Rows = [];
            RowCount = 0;
            Anchor = null;
            SelectedMark = null;
            _restoring = false;
            _groups = [];
            _jobRows = [];
            _rowOfJob = [];
            _band = null;
            ShowHeaders = false;
            _zoom.Clear();
            ApplyZoom();

            Summary = $"More than {MaxRunsInOnePicture:N0} runs · {label} · {FilterSentence(s)}";
            EmptyTitle = "Too many runs for one picture";
            EmptyText = $"This period holds more than {MaxRunsInOnePicture:N0} runs that match" + (held > MaxRunsInOnePicture ? $" (the included servers hold {held:N0} in it)" : "") + ", and every run is read for the picture. Choose a shorter range, switch on \"Only problems\" or \"Hide frequent\", filter the jobs (for example on backup), or include fewer servers in the server list.";
            _selectedIdentity = null;
            StatusText = Hint;
            ClearCard();
            return;
        }

        EmptyTitle = NoRunsTitle;
        EmptyText = NoRunsText;

        // Runs still going belong on the graph too, unless only problems are asked for.
        if (!OnlyProblems)
        {
            foreach (var run in s.RunningNow(r => Matches(r, s)))
            {
                // Only a start past the right edge is tested. A run that began before the left
                // edge still joins its row.
                if (run.Start >= to || (frequent is not null && frequent.Contains(run.Key)))
                {
                    continue;   // outside this window, or one the filter leaves out
                }
                if (!all.TryGetValue(run.Key, out var list))
                {
                    all[run.Key] = list = [];
                }
                list.Add(run);
            }
        }

        var sessionOrder = new Dictionary<ServerSession, int>();
        for (int i = 0; i < s.Sessions.Count; i++)
        {
            sessionOrder[s.Sessions[i]] = i;
        }

        var projected = all.Select(kv =>
        {
            // The first run supplies the session, and the name when the job is no longer defined.
            var first = kv.Value[0];
            var name = s.Job(kv.Key)?.Name ?? first.Run.JobName;
            var scope = s.ScopeLabel(kv.Key.Server);
            // A session not in the list sorts after every known one.
            var order = sessionOrder.TryGetValue(first.Session, out var o) ? o : int.MaxValue;
            return (kv.Key, name, scope, order, first.Session, runs: kv.Value);
        });
        // Per server: servers first (session order, so the agent box comes first), then jobs within each.
        // Per job: one group per job, servers side by side within it.
        var jobs = Grouping == HistoryGrouping.Server
            ? projected.OrderBy(g => g.order).ThenBy(g => g.scope, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.name, StringComparer.OrdinalIgnoreCase)
            : projected.OrderBy(g => g.name, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.order)
                .ThenBy(g => g.scope, StringComparer.OrdinalIgnoreCase);

        var step = BeadDensity.StepFor(to - from);
        var stepTicks = step.Ticks;
        // Only the overall band counts the most runs at once. The per-server builders skip it.
        var everything = new BeadDensity.Builder(from.Ticks, to.Ticks, stepTicks, countMostAtOnce: true);
        // Headers need both the per-server grouping and more than one server.
        bool headers = Grouping == HistoryGrouping.Server && s.IsMultiServer;
        var serverBuilds = new Dictionary<string, ServerBuild>(StringComparer.OrdinalIgnoreCase);
        var serverOrder = new List<ServerBuild>();
        var jobRowsNow = new List<BeadRow>(all.Count);
        var rowOfJobNow = new Dictionary<JobKey, BeadRow>(all.Count);
        BeadCounts totals = default(BeadCounts);
        int totalRuns = 0;

        foreach (var g in jobs)
        {
            var runs = g.runs;
            // One linear check, so the common in-order case is never sorted. Bead indexes and Find
            // rely on start order.
            for (int i = 1; i < runs.Count; i++)
            {
                if (runs[i].Start < runs[i - 1].Start)
                {
                    runs.Sort((a, b) => a.Start.CompareTo(b.Start));    // sorted only when out of order
                    break;
                }
            }

            ServerBuild? build = null;
            // The first job of a server creates its build, so headers follow the same session
            // order as the jobs.
            if (headers && !serverBuilds.TryGetValue(g.Key.Server, out build))
            {
                serverBuilds[g.Key.Server] = build = new ServerBuild(g.Key.Server, g.scope, g.Session.Color,
                    new BeadDensity.Builder(from.Ticks, to.Ticks, stepTicks, countMostAtOnce: false));
                serverOrder.Add(build);
            }

            s.Baselines.TryGetValue(g.Key, out var baseline);
            // Without a baseline there is no median, and the row shows no typical duration.
            var idle = baseline is { HasBaseline: true } ? baseline.Median : (TimeSpan?)null;
            var beads = new Bead[runs.Count];
            var tally = default(BeadCounts);
            for (int i = 0; i < beads.Length; i++)
            {
                var run = runs[i];
                var r = run.Run;
                var bead = Bead.Of(run.Start, r.Duration, r.Outcome, idle, DurationBaselines.IsLong(r.Duration, baseline), i);
                beads[i] = bead;
                // A running run fills the density up to now. Max keeps a start later than now from
                // giving a negative span.
                long end = bead.IsRunning ? Math.Max(now.Ticks, bead.StartTicks) : bead.EndTicks;
                everything.Add(bead.StartTicks, end);
                build?.Density.Add(bead.StartTicks, end);
                var note = bead.Note;
                if (note != BeadNote.None)
                {
                    tally += BeadCounts.Of(note);
                    // The header row is built from these once all the server's jobs are done.
                    build?.Exceptions.Add((bead, run));
                }
            }

            totals += tally;
            totalRuns += beads.Length;
            var failed = tally.Failed;
            var warn = tally.Canceled;
            var running = tally.Running;
            var counts = $"{beads.Length:N0} run{(beads.Length == 1 ? "" : "s")}"
                + (failed > 0 ? $" · {failed} failed" : "")
                + (warn > 0 ? $" · {warn} canceled or retried" : "")
                + (running > 0 ? " · running" : "")
                + (idle is { TotalSeconds: > 0 } typical ? $" · typical {ScheduleDescriber.ShortDuration(typical)}" : "");
            var row = new BeadRow
            {
                Kind = BeadRowKind.Job,
                Height = 26,
                Label = g.name,
                SubLabel = !headers && (s.IsMultiServer || Grouping == HistoryGrouping.Job) ? g.scope + " · " + counts : counts,
                LabelBrush = Grouping == HistoryGrouping.Job && s.IsMultiServer ? g.Session.Color : null,
                Group = g.Key.Server,
                Key = g.Key,
                Indent = headers,
                Striped = (build?.Jobs.Count ?? jobRowsNow.Count) % 2 == 1,
                HasRunning = running > 0,
                Beads = beads,
                // Only a row with something to point at needs the index of its notable runs.
                Notables = tally.Any ? BeadNotables.Of(beads) : BeadNotables.Empty,
                Runs = runs,
            };
            jobRowsNow.Add(row);
            rowOfJobNow[g.Key] = row;
            build?.Jobs.Add(row);
        }

        var overall = everything.Build();
        // A 24-hour range spans 24 h 36 min with its margin and stays single-day. Three days is
        // multi-day.
        bool multiDay = to - from > TimeSpan.FromHours(26);
        _band = new BeadRow
        {
            Kind = BeadRowKind.Band,
            Height = 30,
            Label = s.IsMultiServer ? "All servers" : "This server",
            SubLabel = (OnlyProblems ? "problem runs at once · " : "jobs at once · ")
                + BeadWords.Peak(overall.MostAtOnce, overall.MostAtOnceTime, multiDay),
            Density = overall,
            DensityScale = overall.Peak,
        };

        // One density per server, all drawn against the busiest server's peak.
        var buckets = new List<(ServerBuild Build, BeadDensity Density)>(serverBuilds.Count);
        // Starting at 1 keeps the shared scale from being zero when no server ran anything.
        double peak = 1;
        foreach (var build in serverOrder)
        {
            var density = build.Density.Build();
            if (density.Peak > peak)
            {
                peak = density.Peak;
            }
            buckets.Add((build, density));
        }

        var groups = new List<ServerGroup>(buckets.Count);
        foreach (var (build, density) in buckets)
        {
            // Gathered job by job, so they are put in time order before the beads are numbered.
            build.Exceptions.Sort((a, b) => a.Bead.StartTicks.CompareTo(b.Bead.StartTicks));
            var beads = new Bead[build.Exceptions.Count];
            var runs = new LocalRun[beads.Length];
            for (int i = 0; i < beads.Length; i++)
            {
                var (bead, run) = build.Exceptions[i];
                // The same bead, renumbered to point into the header row's own runs array.
                beads[i] = new Bead(bead.StartTicks, bead.DurationSeconds, bead.MedianSeconds, bead.Shape, bead.Long, i, bead.HasNorm);
                runs[i] = run;
            }
            // The server's own row carries only its runs that need attention.
            var marks = BeadNotables.Of(beads);
            var notables = marks.All;
            groups.Add(new ServerGroup(build.Scope, new BeadRow
            {
                Kind = BeadRowKind.Server,
                Height = 26,
                Label = build.Label,
                Note = BeadWords.Exceptions(notables),
                ShortNote = BeadWords.Exceptions(notables, shortForm: true),
                Accent = build.Color,
                Group = build.Scope,
                Beads = beads,
                Notables = marks,
                Runs = runs,
                Density = density,
                DensityScale = peak,
            },
            build.Jobs));
        }

        _groups = groups;
        _jobRows = jobRowsNow;
        _rowOfJob = rowOfJobNow;
        _headers = headers;
        ShowHeaders = headers;
        Now = now;
        ApplyZoom();
        BuildRows(reveal: false);

        var parts = new List<string> { $"{totalRuns:N0} run{(totalRuns == 1 ? "" : "s")} of {jobRowsNow.Count:N0} job{(jobRowsNow.Count == 1 ? "" : "s")}" };
        if (totals.Failed > 0) parts.Add($"{totals.Failed} failed");
        if (totals.Canceled > 0) parts.Add($"{totals.Canceled} canceled or retried");
        if (totals.Long > 0) parts.Add($"{totals.Long} longer than {(totals.Long == 1 ? "its" : "their")} norm");
        if (totals.Running > 0) parts.Add($"{totals.Running} running");
        parts.Add(label);
        if (frequent is { Count: > 0 }) parts.Add($"{frequent.Count} frequent job{(frequent.Count == 1 ? "" : "s")} hidden");
        parts.Add(FilterSentence(s));
        Summary = string.Join(" · ", parts);
    }

    // Whether this scope's job rows are in the picture: closed or opened by a click, or else the
    // state it was first given under this shape: open while there are few servers, or while a
    // filter has left only a few jobs.
    private bool IsExpanded(string scope)
    {
        if (_collapsed.Contains(scope))
        {
            return false;
        }
        if (_expanded.Contains(scope))
        {
            return true;
        }
        // The first state is remembered per shape. With 20 servers all start open. With 21 they
        // start closed, unless a filter has left 40 jobs or fewer.
        return _auto.TryGetValue(scope, out bool open) ? open : _auto[scope] = _groups.Count <= ExpandedServers
            || (Main.HasFilter && _jobRows.Count <= 40);
    }

    // Lays the rows out from the last build, with or without server headers, and puts the
    // selection back on its run.
    private void BuildRows(bool reveal)
    {
        var rows = new List<BeadRow>(_jobRows.Count + _groups.Count + 1);
        // The band goes only above at least one job row.
        if (_band is not null && _jobRows.Count > 0)
        {
            rows.Add(_band);
        }
        if (_headers)
        {
            foreach (var group in _groups)
            {
                group.Header.IsExpanded = IsExpanded(group.Scope);
                rows.Add(group.Header);
                if (group.Header.IsExpanded)
                {
                    rows.AddRange(group.Jobs);
                }
            }
        }
        else
        {
            rows.AddRange(_jobRows);
        }

        // The selection changes that come with new rows are ignored. The selection is put back
        // from the identity below.
        _restoring = true;
        Rows = rows;
        RowCount = _jobRows.Count;
        _restoring = false;

        if (_selectedIdentity is { } id && Find(id) is { } found)
        {
            Anchor = new BeadAnchor(found.Row, found.Index, reveal);   // the clicked run, wherever the rows have moved to around it
        }
        else
        {
            Anchor = null;
            if (SelectedMark is not null)
            {
                // This reaches OnSelectedMarkChanged, which clears the identity, the status line
                // and the footer.
                SelectedMark = null;
            }
            else if (_selectedIdentity is not null)
            {
                _selectedIdentity = null;   // the run is no longer in the picture
                StatusText = Hint;
                ClearCard();
            }
        }
    }

    // Where the run sits now: first among the beads that start at its tick, then anywhere in the row.
    private (BeadRow Row, int Index)? Find((JobKey Key, DateTime Start, long Bead) id)
    {
        if (!_rowOfJob.TryGetValue(id.Key, out var row))
        {
            return null;   // a job the page no longer shows at all
        }

        // A closed group shows its runs on the server's header row.
        if (_headers)
        {
            var group = _groups.FirstOrDefault(g => string.Equals(g.Scope, id.Key.Server, StringComparison.OrdinalIgnoreCase));
            if (group is null)
            {
                return null;
            }
            if (!group.Header.IsExpanded)
            {
                row = group.Header;
            }
        }

        var beads = row.Beads;
        // Fast path over the beads starting at the remembered tick. The full scan below is the
        // fallback.
        for (int i = BeadClustering.FirstAtOrAfter(beads, id.Bead); i < beads.Length && beads[i].StartTicks == id.Bead; i++)
        {
            var r = row.Runs[beads[i].Run].Run;
            if (r.Key == id.Key && r.Start == id.Start)
            {
                return (row, i);
            }
        }

        for (int i = 0; i < beads.Length; i++)
        {
            var r = row.Runs[beads[i].Run].Run;
            if (r.Key == id.Key && r.Start == id.Start)
            {
                return (row, i);
            }
        }
        return null;
    }

    [RelayCommand]
    private void RowClick(BeadRow? row)
    {
        // Only server headers open and close.
        if (row is not { Kind: BeadRowKind.Server })
        {
            return;
        }
        // A server row's Group is its scope, the same string the sets are keyed by.
        var scope = row.Group!;
        if (row.IsExpanded)
        {
            _collapsed.Add(scope);
            _expanded.Remove(scope);
        }
        else
        {
            _expanded.Add(scope);
            _collapsed.Remove(scope);
        }

        BuildRows(reveal: false);
    }

    [RelayCommand]
    private void RowDoubleClick(BeadRow? row)
    {
        if (row?.Key is { } key)
        {
            Main.ShowHistoryOf([key]);
        }
    }

    [RelayCommand]
    private void ExpandAll()
    {
        _collapsed.Clear();
        foreach (var g in _groups)
        {
            // Every current group is marked opened by hand.
            _expanded.Add(g.Scope);
        }

        BuildRows(reveal: false);
    }

    [RelayCommand]
    private void CollapseAll()
    {
        _expanded.Clear();
        foreach (var g in _groups)
        {
            _collapsed.Add(g.Scope);
        }

        BuildRows(reveal: false);
    }

    private bool HasRows() => RowCount > 0;

    [RelayCommand(CanExecute = nameof(HasRows))]
    private void NextProblem() => StepProblem(forward: true);

    [RelayCommand(CanExecute = nameof(HasRows))]
    private void PreviousProblem() => StepProblem(forward: false);

    // Both keys step through the runs that need looking at (failed, canceled, long or running),
    // from the selected mark, and mark the one they land on; past the end they start over.
    private void StepProblem(bool forward)
    {
        var rows = Rows;
        var walkRows = new (Bead[] Beads, BeadNotables Notables)[rows.Count];
        BeadWalk.Place? current = null;
        for (int i = 0; i < rows.Count; i++)
        {
            // Rows that draw no marks take part as empty rows, so row indexes stay aligned with
            // Rows.
            walkRows[i] = rows[i].ShowsMarks ? (rows[i].Beads, rows[i].Notables) : ([], BeadNotables.Empty);
            if (SelectedMark is { } m && ReferenceEquals(m.Row, rows[i]))
            {
                current = new BeadWalk.Place(i, m.Index);   // the bead the footer shows; a merged mark is its first
            }
        }

        // At the end, the walk starts over from the first place in that direction.
        var place = BeadWalk.Step(walkRows, current, forward) ?? BeadWalk.Step(walkRows, null, forward);
        if (place is not { } p)
        {
            StatusText = "No failed, canceled, long or running run in this period.";
            return;
        }

        var row = rows[p.Row];
        var start = new DateTime(row.Beads[p.Bead].StartTicks);
        // Without a zoom the whole range is in view. Zoom then ignores the pan, and the run is
        // already on screen.
        if (start < From || start >= To)
        {
            var span = To - From;   // half before the run, half after it: the step keeps its zoom level
            Zoom(new BeadZoom(start - TimeSpan.FromTicks(span.Ticks / 2), start + TimeSpan.FromTicks(span.Ticks / 2), BeadZoomKind.Pan));
        }

        Anchor = new BeadAnchor(row, p.Bead, reveal: true);   // marked, and scrolled to
    }

    private static string RangeLabel(HistoryRange r) => r switch
    {
        HistoryRange.H6 => "6 hours",
        HistoryRange.H12 => "12 hours",
        HistoryRange.H24 => "24 hours",
        HistoryRange.D3 => "3 days",
        HistoryRange.D7 => "7 days",
        HistoryRange.D14 => "14 days",
        HistoryRange.D30 => "30 days",
        _ => "all",
    };

    private HashSet<JobKey> FrequentKeys(WorkspaceSnapshot s)
    {
        var result = new HashSet<JobKey>();
        // Zero or less hides nothing.
        if (Main.Settings.ExcludeFrequentMinutes <= 0)
        {
            return result;
        }

        var every = TimeSpan.FromMinutes(Main.Settings.ExcludeFrequentMinutes);
        foreach (var job in s.Jobs)
        {
            // A job counts as frequent when any enabled schedule repeats within the day at least
            // this often. With 15 minutes, a 5-minute schedule is hidden and an hourly one is not.
            bool frequent = job.Schedules.Any(sch => sch.Enabled
                && ScheduleExpander.SubdayInterval(sch) is { } iv && iv <= every);
            if (frequent)
            {
                result.Add(job.Key);
            }
        }
        return result;
    }

    // The status line for the selection: a bucket's count, span and problems, or one run with its
    // times, its outcome and how it compares with its norm.
    internal static string StatusOf(BeadSelection mark, WorkspaceSnapshot s, string ringHint = "")
    {
        var row = mark.Row;
        var culture = CultureInfo.CurrentCulture;
        if (mark.Count > 1)
        {
            var counts = row.Notables.Between(mark.First, mark.First + mark.Count);

            var bucket = (row.Kind == BeadRowKind.Server
                ? $"{row.Label} · {mark.Count:N0} runs that need attention"
                : $"{JobAndServer(RunOf(row, mark.First), s)} · {mark.Count:N0} runs")
                + " · " + SpanText(new DateTime(mark.SpanStart), new DateTime(mark.SpanEnd));
            if (counts.Any)
            {
                bucket += " · " + BeadWords.Exceptions(counts);
            }
            var head = row.Beads[mark.Index];
            // Only a job row names the head run's time and outcome.
            if (head.Note != BeadNote.None && row.Kind == BeadRowKind.Job)
            {
                bucket += " · " + new DateTime(head.StartTicks).ToString("HH:mm:ss", culture) + " " + OutcomeWords(head, RunOf(row, mark.Index).Run);
            }
            return bucket + ringHint;
        }

        {
            var run = RunOf(row, mark.Index);
            var bead = row.Beads[mark.Index];
            var r0 = run.Run;
            var sb = new System.Text.StringBuilder(JobAndServer(run, s));
            if (bead.IsRunning)
            {
                sb.Append($" · running since {run.Start.ToString("ddd d MMM HH:mm:ss", culture)} · {ScheduleDescriber.Duration(run.Run.Duration)} so far");
                if (bead.HasNorm)
                {
                    // A long run states its factor, or only "past its norm" without a ratio.
                    // Otherwise the usual duration is stated, when known.
                    sb.Append(bead.Long ? (bead.Ratio > 0 ? " · " + ScheduleDescriber.Factor(bead.Ratio) + " its norm" : " · past its norm") : (bead.MedianSeconds > 0 ? " · usually takes " + ScheduleDescriber.Duration(TimeSpan.FromSeconds(bead.MedianSeconds)) : ""));
                }
            }
            else
            {
                sb.Append($" · {run.Start.ToString("ddd d MMM HH:mm:ss", culture)} – {run.End.ToString(run.End.Date == run.Start.Date ? "HH:mm:ss" : "ddd HH:mm:ss", culture)} · took {ScheduleDescriber.Duration(run.Run.Duration)} · {OutcomeWords(bead, run.Run)}");
                if (bead.Shape == BeadShape.Diamond && r0.FailingStep is { } fs && fs.StepName is { Length: > 0 })
                {
                    sb.Append($" ({fs.StepName})");
                }
            }
            return sb.ToString();
        }
    }

    // The job's name alone on one server; the job and its server when several are shown.
    internal static string JobAndServer(LocalRun r, WorkspaceSnapshot s) => s.IsMultiServer
        ? r.Run.JobName + " on " + s.ScopeLabel(r.Run.Server)
        : r.Run.JobName;

    // The hover for a mark: a bucket's count and span, or one run with its times, its norm, why it
    // failed and what ran beside it.
    private object DescribeMark(BeadRow row, BeadMark mark)
    {
        var panel = new StackPanel { MaxWidth = 520 };
        void Line(string text, bool strong = false, bool quiet = false, double top = 0)
        {
            var cs = panel.Children;
            var tb = new System.Windows.Controls.TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
            tb.FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal;
            tb.Opacity = quiet ? 0.72 : 1;
            tb.Margin = new Thickness(0, top, 0, 0);
            cs.Add(tb);
        }
        void JobLine(LocalRun of)
        {
            var tb = new System.Windows.Controls.TextBlock { TextWrapping = TextWrapping.Wrap };
            tb.Inlines.Add(new System.Windows.Documents.Run(of.Run.JobName)
            {
                FontWeight = System.Windows.FontWeights.SemiBold,
            });
            if (Snapshot.IsMultiServer)
            {
                tb.Inlines.Add(new System.Windows.Documents.Run("  ·  " + Snapshot.ScopeLabel(of.Run.Server)));
            }
            panel.Children.Add(tb);
        }

        if (mark.Count > 1)
        {
            var counts = row.Notables.Between(mark.First, mark.End);
            if (row.Kind == BeadRowKind.Server)
            {
                Line(row.Label, strong: true);
            }
            else
            {
                JobLine(RunOf(row, mark.First));
            }

            Line($"{mark.Count:N0} runs{(row.Kind == BeadRowKind.Server ? " that need attention" : "")} · {SpanText(new DateTime(mark.SpanStart), new DateTime(mark.SpanEnd))}");
            if (counts.Any)
            {
                Line(BeadWords.Exceptions(counts));
            }
            Line(To - From > MinZoom ? "Click for the list, double-click to zoom in." : "Click for the list.", quiet: true, top: 4);
            return panel;
        }

        var run = RunOf(row, mark.First);
        var bead = row.Beads[mark.First];
        var r = run.Run;
        JobLine(run);

        Line(!bead.IsRunning
            ? $"{run.Start.ToString("ddd d MMM HH:mm:ss", CultureInfo.CurrentCulture)} – {run.End.ToString("HH:mm:ss", CultureInfo.CurrentCulture)} · took {ScheduleDescriber.Duration(r.Duration)} · {Palette.OutcomeText(r.Outcome).ToLowerInvariant()}"
                + (r.FromArchive ? " · from the local archive" : "")
            : $"Running since {run.Start.ToString("ddd d MMM HH:mm:ss", CultureInfo.CurrentCulture)} · {ScheduleDescriber.Duration(r.Duration)} so far");

        // A median of zero means under a second, so no factor can be drawn and the text says so.
        if (bead.HasNorm && bead.MedianSeconds <= 0 && bead.Long)
        {
            Line(bead.IsRunning ? "Past its norm: the job usually takes under a second." : "Longer than its norm: the job usually takes under a second.", strong: true, top: 2);
        }

        // The run against its job's norm, drawn.
        if (bead.MedianSeconds > 0 && Snapshot.Baselines.TryGetValue(r.Key, out var bl))
        {
            panel.Children.Add(new BeadNormLines(bead, "typical " + ScheduleDescriber.ShortDuration(bl.Median) + " · long after " + ScheduleDescriber.ShortDuration(bl.Threshold),
                (bead.IsRunning ? "so far" : "this run") + ": " + ScheduleDescriber.Factor(bead.Ratio) + " its norm"));
        }

        if (!bead.IsRunning && r.FailingStep is { } fail)
        {
            Line($"Failed at step {fail.StepId}: {fail.StepName}", quiet: false, top: 2);
        }

        // A running run shows its own message. A finished one shows the failing step's message, or
        // the run's message only when it is a problem.
        var message = bead.IsRunning ? r.Message : (r.FailingStep?.Message ?? (r.IsProblem ? r.Message : ""));
        var first = FirstLine(message);
        if (first.Length > 0)
        {
            Line(first, quiet: true);
        }

        // What else ran while this run did.
        var (line1, line2) = RanTogether(run, bead, Snapshot);
        if (line1.Length > 0)
        {
            panel.Children.Add(new Border
            {
                Height = 1,
                Margin = new Thickness(0, 6, 0, 4),
                Background = TimelineScale.Resource("ControlStrokeColorDefaultBrush", Brushes.LightGray),
            });
            Line(line1, quiet: line2.Length == 0);
            if (line2.Length > 0)
            {
                Line(line2);
            }
        }
        return panel;
    }

    private static (string Line1, string Line2) RanTogether(LocalRun r, Bead b, WorkspaceSnapshot s)
    {
        const int showJobs = 6;   // names listed at most
        string Jobs(int n) => $"{n:N0} job{(n == 1 ? "" : "s")}";

        var from = r.Start;
        // At least one second past the start, so a zero-length run still overlaps what started
        // with it. A running run reaches up to now.
        var to = b.IsRunning ? (s.Now > from ? s.Now : from.AddSeconds(1)) : (r.End > from ? r.End : from.AddSeconds(1));
        // Seeded with the run's own job, so it never counts itself.
        var others = new HashSet<JobKey> { r.Key };
        var names = new List<string>();
        int here = 0, elsewhere = 0;
        // Runs still going are added when they started before the end. A job found in both sources
        // counts once.
        foreach (var o in s.RunsBetween(from, to).Concat(s.RunningNow().Where(x => x.Start < to)))
        {
            if (!others.Add(o.Key))
            {
                continue;   // several runs of one job in that moment count once
            }

            if (string.Equals(o.Key.Server, r.Key.Server, StringComparison.OrdinalIgnoreCase))
            {
                here++;
                if (names.Count < showJobs)
                {
                    names.Add(o.Run.JobName);
                }
            }
            else
            {
                elsewhere++;
            }
        }

        if (here + elsewhere == 0)
        {
            return ("Nothing else ran at that time.", "");
        }

        // Names list only this server's jobs, at most six, with "…" when there are more.
        return (
            !s.IsMultiServer
                ? "Ran together with " + Jobs(here) + ":"
                : here > 0 && elsewhere > 0
                    ? $"Ran together with {Jobs(here)} here and {elsewhere:N0} on other servers:"
                    : here > 0
                        ? "Ran together with " + Jobs(here) + " here:"
                        : "Ran together with " + Jobs(elsewhere) + " on other servers.",
            string.Join(" · ", names) + (here > names.Count ? " · …" : ""));
    }

    private static string FirstLine(string text)
    {
        var t = text.Trim();
        int i = t.IndexOfAny(['\r', '\n']);
        if (i >= 0)
        {
            t = t[..i].TrimEnd();
        }
        // Capped at 220 characters plus an ellipsis.
        return t.Length <= 220 ? t : t[..220] + "…";
    }

    private static RunDetail BuildDetail(LocalRun r, WorkspaceSnapshot s)
    {
        var run = r.Run;
        bool live = run.Outcome is RunOutcome.Running or RunOutcome.InProgress;
        var steps = run.Steps
            .OrderBy(st => st.Start).ThenBy(st => st.StepId)
            .Select(st => new StepDetailRow
            {
                StepId = st.StepId,
                Name = st.StepName,
                Outcome = Palette.OutcomeText(st.Outcome),
                Mark = MarkOf(st.Outcome, isLong: false),
                Started = r.Session.ToLocal(st.Start).ToString("HH:mm:ss", CultureInfo.CurrentCulture),
                Took = ScheduleDescriber.Duration(st.Duration),
                Retries = st.RetriesAttempted,
                Message = st.Message.Trim()
                    + (st.SqlSeverity > 0 ? $" (severity {st.SqlSeverity})" : ""),
            })
            .ToList();

        // An archived run says so. Otherwise the executing server is named only when it differs,
        // case-insensitively, from the agent's own server name.
        var origin = run.FromArchive
            ? "local archive (no longer in msdb)"
            : run.ExecutedOn.Length > 0 && !run.ExecutedOn.Equals(r.Session.Snapshot?.AgentServerName, StringComparison.OrdinalIgnoreCase)
                ? "executed on " + run.ExecutedOn
                : "";

        s.Baselines.TryGetValue(run.Key, out var baseline);
        return new RunDetail
        {
            Key = run.Key,
            Server = s.ScopeLabel(run.Server),
            Job = s.Job(run.Key)?.Name ?? run.JobName,
            Started = r.Start.ToString("ddd d MMM yyyy HH:mm:ss", CultureInfo.CurrentCulture),
            Took = live ? ScheduleDescriber.Duration(s.Now - r.Start) + " so far" : ScheduleDescriber.Duration(run.Duration),
            Outcome = Palette.OutcomeText(run.Outcome),
            Mark = MarkOf(run.Outcome, DurationBaselines.IsLong(run.Duration, baseline)),
            Origin = origin,
            Message = run.Message.Trim(),
            Steps = steps,
        };
    }

    /// <summary>
    /// Each switch is read from the environment. Unset or unknown values leave the current setting
    /// alone.
    /// </summary>
    internal async Task ApplySnapshotSwitchesAsync()
    {
        Range = SwitchValue("AJV_SNAPSHOT_RANGE") switch
        {
            "6h" => HistoryRange.H6,
            "12h" => HistoryRange.H12,
            "24h" => HistoryRange.H24,
            "3d" => HistoryRange.D3,
            "7d" => HistoryRange.D7,
            "14d" => HistoryRange.D14,
            "30d" => HistoryRange.D30,
            "all" => HistoryRange.All,
            _ => Range,
        };
        if (SwitchValue("AJV_SNAPSHOT_GROUP") == "job")
        {
            Grouping = HistoryGrouping.Job;
        }
        if (SwitchValue("AJV_SNAPSHOT_PROBLEMS") == "1")
        {
            OnlyProblems = true;
        }
        if (SwitchValue("AJV_SNAPSHOT_COLLAPSE") == "1")
        {
            CollapseAll();
        }
        if (SwitchValue("AJV_SNAPSHOT_EXPAND") == "1")
        {
            // Runs after collapse, so with both set everything ends up open.
            ExpandAll();
        }
        await Task.Delay(400);

        if (SnapshotTarget(SwitchValue("AJV_SNAPSHOT_SELECT")) is { } target)
        {
            Anchor = new BeadAnchor(target.Row, target.Index, reveal: true);
            await Task.Delay(300);
            // Called with null, so it always opens the footer and never zooms.
            Open(null);                                   // the details panel it identifies
            if (SwitchValue("AJV_SNAPSHOT_ZOOM") == "1" && SelectedMark is { } mark)
            {
                var bead = mark.Row.Beads[mark.Index];
                Zoom(mark.Count > 1 ? BeadZoom.IntoBucket(Math.Max(mark.SpanStart, From.Ticks), mark.SpanEnd)
                    : new BeadZoom(new DateTime(bead.StartTicks).AddHours(-1), new DateTime(bead.EndTicks).AddHours(1), BeadZoomKind.Jump));
            }
            await Task.Delay(300);
        }

        if (SwitchValue("AJV_SNAPSHOT_RECALC") == "1")
        {
            Invalidate();
            await Task.Delay(300);
        }
    }

    // The mark a screenshot run starts on, named by kind: a ring, a plain run, or a kind of problem.
    internal (BeadRow Row, int Index)? SnapshotTarget(string kind)
    {
        if (kind.Length == 0)
        {
            return null;
        }
        var rows = Rows;
        if (kind == "ring")
        {
            // The job row with the most runs, at its middle run.
            var row = rows.Where(r => r.Kind == BeadRowKind.Job).OrderByDescending(r => r.Beads.Length).FirstOrDefault();
            // The middle bead. A row of 9 beads gives index 4.
            return row is not null && row.Beads.Length > 0 ? (row, row.Beads.Length / 2) : null;
        }
        if (kind == "plain")
        {
            // An ordinary run, drawn large enough to see, inside the view.
            foreach (var row in rows)
            {
                if (row.Kind != BeadRowKind.Job)
                {
                    continue;
                }
                for (int i = 0; i < row.Beads.Length; i++)
                {
                    // Only beads that start inside the view qualify.
                    if (row.Beads[i].Note == BeadNote.None && (int)row.Beads[i].Size >= 2 && row.Beads[i].StartTicks >= From.Ticks)
                    {
                        return (row, i);
                    }
                }
            }
            return null;
        }

        var like = kind switch
        {
            "failed" => BeadNote.Failed,
            "long" => BeadNote.Long,
            "canceled" => BeadNote.Canceled,
            "running" => BeadNote.Running,
            _ => (BeadNote?)null,
        };
        // An unknown kind leaves like null, so the first run that needs attention of any kind is
        // taken.
        var walkRows = rows.Select(r => r.ShowsMarks ? (r.Beads, r.Notables) : ([], BeadNotables.Empty)).ToList();
        for (var at = BeadWalk.Step(walkRows, null, forward: true); at is { } p; at = BeadWalk.Step(walkRows, p, forward: true))
        {
            if (like is null || rows[p.Row].Beads[p.Bead].Note == like)
            {
                return (rows[p.Row], p.Bead);
            }
        }
        return null;
    }
}

public partial class HistoryViewModel
{
    private sealed record ServerGroup(string Scope, BeadRow Header, List<BeadRow> Jobs);

    // What one server's header row is built from while its job rows are made.
    private sealed class ServerBuild(string scope, string label, Brush color, BeadDensity.Builder density)
    {
        public string Scope { get; } = scope;
        public string Label { get; } = label;
        public Brush Color { get; } = color;
        public BeadDensity.Builder Density { get; } = density;
        public List<BeadRow> Jobs { get; } = [];
        public List<(Bead Bead, LocalRun Run)> Exceptions { get; } = [];
    }

    /// <summary>
    /// Unset reads as "". Values are trimmed and lowercased, so "ALL " matches "all".
    /// </summary>
    internal static string SwitchValue(string name) => (Environment.GetEnvironmentVariable(name) ?? "").Trim().ToLowerInvariant();
}
