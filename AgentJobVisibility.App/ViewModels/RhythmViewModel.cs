/*
 * Lays agent job runs, past or predicted, over one shared 24-hour axis with one lane per day.
 * Recalculate captures the settings, the filter and the window bounds into an Input on the UI
 * thread. Request then starts RunAsync, or parks that input while another analysis is running.
 * RunAsync runs the static Compute on the thread pool, which counts the window against a run
 * limit, folds actual, running and projected runs through DayFold, and looks for overlaps. The
 * result goes to ShowTooMany or Apply, which fill the bound properties and rebuild the rows,
 * panel, cursor and legend. A generation number checked against _dropBefore decides whether a
 * finished result is still wanted, and only one analysis runs at a time.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AgentJobVisibility.App.Controls;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>
/// The rhythm view: the agent jobs over a shared 24-hour axis, analysed
/// in the background with one request running at a time.
/// </summary>
public partial class RhythmViewModel : WorkspaceViewModel
{
    /// <summary>
    /// The largest number of runs one window may hold. Compute stops before folding above it, and
    /// TooManyTexts quotes it in its messages.
    /// </summary>
    private const int MaxRunsInOnePicture = 600000;
    /// <summary>
    /// When more sessions than this are loaded, Compute analyses overlaps per server instead of
    /// across all intervals at once.
    /// </summary>
    private const int PerServerOverlapsAbove = 12;
    private const int MaxCardLines = 14;

    /// <summary>
    /// Starts on the second window choice and the first estimate. The axis caption is replaced by
    /// the captured one when an analysis is applied.
    /// </summary>
    public RhythmViewModel(MainViewModel main) : base(main)
    {
        _window = Windows[1];
        _estimate = Estimates[0];
        _laneDates = [];
        _days = [];
        _axisCaption = "Time of day";
    }

    /// <summary>Bumped for every request.</summary>
    private int _generation;

    /// <summary>Every result with a number below this one is stale.</summary>
    private int _dropBefore;

    /// <summary>The most recent question, waiting behind the one running.</summary>
    private (int Gen, RhythmViewModel.Input Input)? _pending;

    /// <summary>
    /// Set from the start of RunAsync until its Compute ends. While it is set, Request parks new
    /// input instead of starting a second analysis.
    /// </summary>
    private bool _computing;
    /// <summary>
    /// The question under analysis and its cancellation source, so Request can cancel it when a
    /// different question arrives.
    /// </summary>
    private (RhythmViewModel.Question Question, CancellationTokenSource Cts)? _running;
    /// <summary>
    /// The elapsed time of the last analysis that was not cancelled, reported through
    /// BackgroundCostMs.
    /// </summary>
    private double _lastComputeMs;
    protected override double BackgroundCostMs => _lastComputeMs;

    // What the last analysis produced.
    private FoldResult? _fold;
    private OverlapResult? _overlaps;

    /// <summary>The snapshot the view was last built from.</summary>
    private WorkspaceSnapshot? _snapshot;

    private JobKey? _focusKey;
    private bool _restoringSelection;
    /// <summary>
    /// A view range as (origin, start, end), applied by Apply once a fold arrives with that origin
    /// and then cleared.
    /// </summary>
    private (int, double, double)? _presetAfterOriginChange;

    /// <summary>
    /// Whether the window is the coming week (days ahead of today) rather
    /// than the last days.
    /// </summary>
    public bool IsNextWeek => Window.Value < 0;

    /// <summary>
    /// True for more than eight day lanes, or for any lanes at all when the axis starts at a
    /// non-zero origin such as noon.
    /// </summary>
    public bool ManyDays => Days.Count > 8 || (Days.Count > 0 && OriginMinutes != 0);

    /// <summary>
    /// Quotes the frequent interval from the settings. Recalculate raises a change for it on every
    /// request because the setting may have changed.
    /// </summary>
    public string FoldFrequentLabel =>
        Main.Settings.ExcludeFrequentMinutes <= 0
            ? "Fold frequent jobs"
            : $"Fold frequent jobs (every {Main.Settings.ExcludeFrequentMinutes} min or more often)";

    public bool HasWarning => TimeBaseWarning.Length > 0;

    public bool IsEmptyView => EmptyText.Length > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ManyDays))]
    private IReadOnlyList<RhythmDay> _days;

    [ObservableProperty] private bool _showDays;

    /// <summary>The calendar day behind each lane.</summary>
    [ObservableProperty] private IReadOnlyList<DateTime> _laneDates;

    // The window and its options.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNextWeek))] private RhythmChoice<int> _window;
    [ObservableProperty] private RhythmChoice<DurationEstimate> _estimate;
    [ObservableProperty] private bool _noonOrigin;
    [ObservableProperty] private bool _foldFrequent = true;
    [ObservableProperty] private bool _onlyDeviations;
    [ObservableProperty] private bool _onlyAcrossServers;

    // View state.
    [ObservableProperty] private double _viewStart;
    [ObservableProperty] private double _viewEnd = DayFold.MinutesPerDay;
    [ObservableProperty] private bool _showPanel;

    [ObservableProperty] private int? _isolatedLane;

    // Server rows the user has expanded or collapsed.
    private readonly HashSet<string> _expanded = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _collapsed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Header rows per server name, rebuilt on every Apply and emptied when the view is cleared or
    /// hidden.
    /// </summary>
    private readonly Dictionary<string, RhythmRow> _serverRows = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One entry per server with its label, color and total job count, taken from the last input
    /// that was shown.
    /// </summary>
    private List<Scope> _scopes = [];

    [ObservableProperty] private IReadOnlyList<RhythmRow> _rows = [];
    [ObservableProperty] private int _lanes = 1;
    [ObservableProperty] private double? _nowMinute;
    [ObservableProperty] private int _nowLane = -1;
    [ObservableProperty] private int _peak;
    [ObservableProperty] private int _heatThreshold = 3;

    [ObservableProperty] private int? _previewLane;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ManyDays))] private int _originMinutes;

    [ObservableProperty] private double? _pinnedMinute;

    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _axisCaption;
    [ObservableProperty] private string _timeBaseWarning = "";
    [ObservableProperty] private string _emptyText = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _legendNote = "";

    [ObservableProperty] private IReadOnlySet<int>? _deviatedLanes;

    /// <summary>Whether the day legend is shown.</summary>
    [ObservableProperty] private bool _showDayLegend;

    [ObservableProperty] private string? _snapshotHover;

    [ObservableProperty] private string? _snapshotKeys;

    [ObservableProperty] private FoldInstance? _selectedInstance;

    [ObservableProperty] private IReadOnlySet<JobKey>? _highlightKeys;

    // The side panel.
    [ObservableProperty] private int _panelTab;
    [ObservableProperty] private RhythmBusyRow? _selectedBusy;
    [ObservableProperty] private RhythmPairRow? _selectedPair;
    [ObservableProperty] private bool _busyPerServer;
    [ObservableProperty] private bool _hasSelection;

    [ObservableProperty] private string _keyHint =
        "Point at a bead for its days; click it (or Enter) for one lane per day. Ctrl+wheel zooms, Shift+wheel pans, a click elsewhere pins the cursor, Esc unpins. Keys: ↑/↓ rows, ←/→ from bead to bead (or nudge the pinned cursor), Space pins the cursor at a bead (on a server: expands), + − zoom, 0 shows the whole day.";
    [ObservableProperty] private string _cursorTitle = "Click the axis, the band or an empty spot to pin the cursor.";
    [ObservableProperty] private IReadOnlyList<RhythmSliceGroup> _cursorGroups = [];
    [ObservableProperty] private IReadOnlyList<RhythmBusyRow> _busyRows = [];
    [ObservableProperty] private IReadOnlyList<RhythmPairRow> _pairRows = [];
    [ObservableProperty] private string _busySummary = "";
    [ObservableProperty] private string _pairSummary = "";

    // The details of the selected run.
    [ObservableProperty] private string _detailTitle = "";
    [ObservableProperty] private string _detailTimes = "";
    [ObservableProperty] private string _detailOutcome = "";
    [ObservableProperty] private Brush _detailOutcomeBrush = Palette.Gray;
    [ObservableProperty] private string _detailComparison = "";
    [ObservableProperty] private string _detailSchedule = "";
    [ObservableProperty] private string _detailMessage = "";

    public ObservableCollection<RhythmStepRow> Steps { get; } = new();

    private bool _noteNextWeek;
    private string _noteFolded = "";
    private string _notePrefix = "";

    /// <summary>
    /// The same key help as the initial hint, without its opening sentence about beads.
    /// </summary>
    private const string KeysHint =
        "Ctrl+wheel zooms, Shift+wheel pans, a click elsewhere pins the cursor, Esc unpins. Keys: ↑/↓ rows, ←/→ from bead to bead (or nudge the pinned cursor), Space pins the cursor at a bead (on a server: expands), + − zoom, 0 shows the whole day.";

    protected override void OnHidden()
    {
        // Raising _dropBefore to a fresh generation means an analysis still running is dropped
        // when it ends. Clearing _pending stops a parked one from starting. The fold, overlaps,
        // snapshot and rows are released while the view is hidden.
        _dropBefore = ++_generation;
        _pending = null;
        _running?.Cts.Cancel();
        IsBusy = false;
        _fold = null;
        _overlaps = null;
        _snapshot = null;
        _serverRows.Clear();
        Rows = [];
        BuildPanelRows();
    }

    protected override void Recalculate(WorkspaceSnapshot snapshot)
    {
        OnPropertyChanged(nameof(FoldFrequentLabel));
        // Every call takes a new generation. An empty snapshot is handled here without any
        // background analysis.
        var gen = ++_generation;
        if (snapshot.IsEmpty)
        {
            _snapshot = snapshot;
            IsBusy = false;
            _pending = null;
            // Setting _dropBefore to this generation discards the result of any analysis still
            // running, so it cannot overwrite the empty view.
            _dropBefore = gen;
            _running?.Cts.Cancel();
            ClearView();
            Summary = "No servers";
            EmptyText = "Add a server to see its rhythm.";
            return;
        }
        Request(gen, Capture(snapshot));
    }

    /// <summary>
    /// Starts the analysis, or parks the question behind the one running
    /// and cancels that one when it asks something else.
    /// </summary>
    private void Request(int gen, RhythmViewModel.Input input)
    {
        IsBusy = true;
        // Only the latest parked input is kept, and an earlier parked one is overwritten without
        // running. The running analysis is cancelled only when its question differs. With the same
        // question, its result is still applied and the parked input then runs after it.
        if (_computing)
        {
            _pending = (gen, input);
            if (_running is { } running && running.Question != input.Question)
                running.Cts.Cancel();
        }
        else
            RunAsync(gen, input);
    }

    /// <summary>
    /// Resets every analysed value on screen to its empty state. Summary, EmptyText and the caption
    /// are left for the caller to set.
    /// </summary>
    private void ClearView()
    {
        _fold = null;
        _overlaps = null;
        Rows = [];
        Unpin();
        BuildPanelRows();
        Days = [];
        ShowDays = false;
        LaneDates = [];
        Lanes = 1;
        NowMinute = null;
        NowLane = -1;
        Peak = 0;
        TimeBaseWarning = "";
        LegendNote = "";
        DeviatedLanes = null;
        UpdateDayLegend();
        _serverRows.Clear();
    }

    /// <summary>
    /// Captures the settings, the filter and the window's bounds as the
    /// input for the background analysis.
    /// </summary>
    private RhythmViewModel.Input Capture(WorkspaceSnapshot snapshot)
    {
        var opts = Main.Settings;
        // A noon origin starts each lane at minute 720; otherwise lanes start at midnight.
        var originMinutes = NoonOrigin ? 12 * 60 : 0;
        var now = snapshot.Now;
        DateTime baseDay, end, start;
        // Window.Value holds the day count: 1 means the last 24 hours, a negative value means that
        // many days ahead, and anything else means that many past days. With 7, end is the end of
        // today's lane and start is seven days earlier. With -7, start is the end of today's lane
        // and end is seven days later.
        var nextWeek = Window.Value < 0;
        if (Window.Value == 1)
        {
            // The last 24 hours up to now.
            start = now.AddHours(-24);
            end = now;
            baseDay = start;
        }
        else if (nextWeek)
        {
            // The days ahead, from the end of today's lane.
            start = DayFold.AlignedLaneBase(now, originMinutes).AddDays(1);
            end = start.AddDays(-Window.Value);
            baseDay = start;
        }
        else
        {
            // The last days, up to the end of today's lane.
            end = DayFold.AlignedLaneBase(now, originMinutes).AddDays(1);
            start = end.AddDays(-Window.Value);
            baseDay = start;
        }

        // The interval at or below which a job counts as frequent.
        var excludeFrequent = opts.ExcludeFrequentMinutes <= 0
            ? (TimeSpan?)null
            : TimeSpan.FromMinutes(opts.ExcludeFrequentMinutes);

        var search = Main.Search.Trim();
        var filterKind = Main.Kind.Kind;
        var focus = Main.FocusKeys;
        // Question gathers every value that changes the analysis, and Request compares it with the
        // running one to decide whether to cancel. MissedAfter is the refresh interval plus 2
        // minutes, with the interval counted as at least 1. A 5-minute refresh gives 7, and a
        // setting of 0 gives 3.
        var filtered = new RhythmViewModel.Input
        {
            Snapshot = snapshot,
            From = start,
            To = end,
            Now = now,
            LaneBase = baseDay,
            Origin = originMinutes,
            NextWeek = nextWeek,
            CrossOnly = OnlyAcrossServers,
            FoldFrequent = FoldFrequent,
            Question = new RhythmViewModel.Question(
                Window.Value, originMinutes, Estimate.Value, FoldFrequent,
                OnlyAcrossServers, opts.ExcludeFrequentMinutes, search, filterKind, focus),
            Search = search,
            Kind = filterKind,
            Focus = focus,
            HasFilter = Main.HasFilter,
            FilterText = FilterSentence(snapshot),
            // The refresh interval and a little more.
            MissedAfter = TimeSpan.FromMinutes(System.Math.Max(1, opts.FullRefreshMinutes) + 2),
        };
        // A forecast uses the chosen estimate and a past window always uses the median. Frequent
        // jobs are excluded from overlaps only while folding is on.
        filtered.Options = new OverlapOptions
        {
            Estimate = nextWeek ? Estimate.Value : DurationEstimate.Median,
            DefaultDuration = TimeSpan.FromMinutes(System.Math.Max(1, opts.DefaultDurationMinutes)),
            ExcludeJobsRunningEvery = FoldFrequent ? excludeFrequent : null,
        };
        // The job filter is applied once here, so Compute and the frequent set both work on this
        // list. Frequent therefore holds only listed keys, and it is empty when the interval is
        // off.
        filtered.Jobs = snapshot.Jobs.Where(filtered.Matches).ToList();

        // The jobs with an enabled schedule that repeats at least as often
        // as the frequent interval.
        filtered.Frequent = excludeFrequent.HasValue
            ? filtered.Jobs.Where(j => j.Schedules.Any(sc => sc.Enabled &&
                                        ScheduleExpander.SubdayInterval(sc) is { } interval &&
                                        interval <= excludeFrequent.Value)).Select(j => j.Key).ToHashSet()
            : [];
        // One scope per server, taken from the session it belongs to, with
        // the number of jobs on it.
        filtered.Scopes = snapshot.Sessions
            .SelectMany(session => session.Snapshot.Scopes
                .Where(scope => snapshot.SessionFor(scope) == session)
                .Select(scope => (Scope: scope, Session: session)))
            .Select(x => new Scope(x.Scope, snapshot.ScopeLabel(x.Scope), x.Session.Color,
                snapshot.Jobs.Count(j => j.Server.Equals(x.Scope, StringComparison.OrdinalIgnoreCase))))
            .ToList();

        // Both texts travel in the input, so the caption and the warning shown always belong to
        // the analysis being applied.
        filtered.AxisCaption = Main.Workspace.ShowServerTime
            ? "Time of day — server time"
            : "Time of day — this computer's local time";
        filtered.TimeBaseWarning = opts.ShowServerTime && snapshot.IsMultiServer
            ? "Several servers are included, so times are shown in this computer's local time; the \"each server's own time\" setting applies to a single server only."
            : "";
        return filtered;
    }

    /// <summary>
    /// Runs one analysis and then the newest parked input, if there is one. A result is applied
    /// only when it was not cancelled and its generation is at or above _dropBefore.
    /// </summary>
    private async Task RunAsync(int gen, RhythmViewModel.Input input)
    {
        RhythmViewModel.Output? output = null;
        string? error = null;
        _computing = true;
        var cts = new CancellationTokenSource();
        using (cts)
        {
            var token = cts.Token;
            _running = (input.Question, cts);
            var clock = Stopwatch.StartNew();
            try
            {
                // A cancellation that ends Compute with OperationCanceledException leaves both
                // output and error null.
                output = await Task.Run(() => Compute(input, token));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { error = ex.Message; }
            _running = null;
            _computing = false;

            // Cancellation is read from the source rather than the exception, so a run cancelled
            // after Compute returned is still discarded.
            var cancelled = cts.IsCancellationRequested;
            if (!cancelled)
            {
                _lastComputeMs = clock.Elapsed.TotalMilliseconds;
                // Analyses taking a second or more are logged.
                if (clock.ElapsedMilliseconds >= 1000)
                    DebugLog.Write($"RhythmViewModel analysed in {clock.ElapsedMilliseconds} ms");
            }

            // The latest question, whatever it was, replaces anything that
            // arrived while this one was working; only the newest one is
            // ever applied.
            var next = _pending;
            _pending = null;
            // The view stays busy while another input is waiting to run.
            IsBusy = next is not null;

            // A failure clears the view and shows the error only when nothing is waiting;
            // otherwise the waiting input will replace the view.
            if (gen >= _dropBefore && !cancelled)
            {
                if (output is null)
                {
                    if (next is null)
                    {
                        ClearView();
                        EmptyText = "Could not build the view: " + error;
                    }
                }
                else if (output.TooMany)
                    ShowTooMany(output);
                else
                    Apply(output);
            }

            // Anything that arrived while this one was working goes now;
            // the latest input is the one that shows.
            if (next is { } waiting)
                RunAsync(waiting.Gen, waiting.Input);
        }
    }

    private void ShowTooMany(RhythmViewModel.Output output)
    {
        // Keeps the snapshot, scopes, caption and warning from the input so the view still
        // describes the window, but it shows no rows. A shorter window is suggested only for past
        // windows other than the last 24 hours.
        ClearView();
        var filtered = output.Input;
        _snapshot = filtered.Snapshot;
        _scopes = filtered.Scopes;
        AxisCaption = filtered.AxisCaption;
        TimeBaseWarning = filtered.TimeBaseWarning;
        var (summary, empty) = TooManyTexts(
            output.TooManyPredicted, output.RunsInWindow, filtered.Snapshot.Sessions.Count,
            filtered.HasFilter, filtered.FilterText, filtered.FoldFrequent,
            shorterWindowHelps: !filtered.NextWeek && filtered.Question.Window != 1);
        Summary = summary;
        EmptyText = empty;
    }

    /// <summary>
    /// The two messages that say this window holds more runs than one
    /// picture can show, worded for how the count was got: on a run log
    /// it is runs that happened, on a schedule forecast it is runs the
    /// schedules say will happen.
    /// </summary>
    internal static (string Summary, string EmptyText) TooManyTexts(
        bool predicted, long count, int servers, bool hasFilter, string filterText,
        bool foldFrequent, bool shorterWindowHelps)
    {
        // Gives "on 1 server" for one server and "on 3 servers" for three.
        var where = $"on {servers} server{(servers == 1 ? "" : "s")}";
        // N0 adds group separators, for example 600,000 in an English culture.
        var limit = MaxRunsInOnePicture.ToString("N0");
        if (predicted)
        {
            // Only suggestions that would actually change the query.
            var suggestions = new List<string>();
            // At least two suggestions are always added, so the join below always has a final item
            // after "or".
            if (!foldFrequent) suggestions.Add("switch \"Fold frequent jobs\" on");
            if (shorterWindowHelps) suggestions.Add("choose a shorter window");
            suggestions.Add(hasFilter ? "narrow the filter" : "filter the jobs (for example on backup)");
            suggestions.Add("include fewer servers in the server list");
            // With folding off, no filter and no shorter-window hint, this yields: switch "Fold
            // frequent jobs" on, filter the jobs (for example on backup) or include fewer servers
            // in the server list. Its first letter is then upper-cased and a period is appended.
            var advice = string.Join(", ", suggestions.Take(suggestions.Count - 1)) + " or " + suggestions[^1];
            const string predictedSummary =
                "More than {0} predicted runs {1} in this window · {2}";
            const string predictedEmpty =
                "The schedules predict more runs in this window than one picture can show (more than {0} {1}). ";
            return (string.Format(predictedSummary, limit, where, filterText),
                    string.Format(predictedEmpty, limit, where) +
                    advice[0].ToString().ToUpperInvariant() + advice[1..] + ".");
        }

        // For a run log, count is the total number of runs in the window. With a filter, the
        // wording says that more than the limit of them match, for example "More than 600,000 of
        // the 750,000 runs on 2 servers in this window match the filter".
        const string logSummary =
            "More than {0} of the {1:N0} runs {2} in this window match the filter · {3}";
        const string logEmpty =
            "More than {0} of the {1:N0} runs in this window match the filter " +
            "({2}), and one picture can show {0}. ";
        // The summary template skips argument {0}, and string.Format ignores arguments that are
        // not used.
        const string tooMany =
            "{1:N0} runs {2} in this window · {3}";
        const string tooManyEmpty =
            "This window holds more runs than one picture can show ({1:N0} {2}; the limit is {0}). ";
        return hasFilter
            ? (string.Format(logSummary, limit, count, where, filterText),
               string.Format(logEmpty, limit, count, filterText) +
               "Narrow the filter, choose a shorter window or include fewer servers in the server list.")
            : (string.Format(tooMany, limit, count, where, filterText),
               string.Format(tooManyEmpty, limit, count, where) +
               "Choose \"Last 24 h\", filter the jobs (for example on backup), or include fewer servers in the server list.");
    }

    /// <summary>
    /// The analysis, off the UI thread: counts the window against the picture's limit, folds
    /// the runs and the projected runs onto one day, and looks for overlaps.
    /// </summary>
    private static RhythmViewModel.Output Compute(RhythmViewModel.Input input, CancellationToken token)
    {
        // Compute also stores Runs and Running on the input, and the input travels back in Output,
        // so Apply and ShowTooMany see exactly what was analysed.
        var s = input.Snapshot!;
        var output = new RhythmViewModel.Output { Input = input };
        // A run is accepted when its job is listed. A run whose job is no longer in the snapshot
        // is also accepted when no kind filter is set, the focus is empty or holds its key, and
        // the search is empty or appears in the run's job name, ignoring case.
        var keys = input.Jobs.Select(j => j.Key).ToHashSet();
        // The jobs in the list, and the runs of jobs that are gone (from the local archive), filtered as
        // MainViewModel.Matches(JobRun, …) filters runs.
        bool Wanted(JobRun run) => keys.Contains(run.Key)
            || s.Job(run.Key) is null && input.Kind is null && (input.Focus is not { Count: > 0 } focus || focus.Contains(run.Key))
               && (input.Search.Length == 0 || run.JobName.Contains(input.Search, StringComparison.OrdinalIgnoreCase));

        if (input.NextWeek)
        {
            // The count is given the limit as stopAbove. Any count above the limit marks the
            // output as too many and as predicted.
            output.RunsInWindow = OverlapAnalyzer.CountProjectedStarts(input.Jobs, input.From, input.To, input.Options, stopAbove: MaxRunsInOnePicture);
            output.TooMany = output.TooManyPredicted = output.RunsInWindow > MaxRunsInOnePicture;
        }
        else
        {
            // One pass over the window; past the limit it stops one run beyond it, which is too many.
            output.RunsInWindow = s.CountRunsBetween(input.From, input.To);
            var runs = s.RunsBetween(input.From, input.To, Wanted);
            input.Runs = (output.RunsInWindow > MaxRunsInOnePicture ? runs.Take(MaxRunsInOnePicture + 1) : runs).ToList();
            output.TooMany = output.RunsInWindow > MaxRunsInOnePicture && input.Runs.Count > MaxRunsInOnePicture;
        }
        // From here on the window is within the limit.
        if (output.TooMany) return output;

        // Running runs pass the same filter as the logged runs, and the token is checked before
        // the projection starts.
        input.Running = s.RunningNow(Wanted).ToList();
        token.ThrowIfCancellationRequested();
        // Projections are filtered by the job filter Matches rather than by Wanted.
        var (projected, _) = s.ProjectIntervals(input.From, input.To, input.Options, input.Matches);

        // Jobs has one entry per listed job with its baseline figures: a median only when the
        // sample is not empty, and a threshold only when a baseline exists. It also gets one bare
        // entry per key of a job that is gone but appears in the runs. The key filter and
        // DistinctBy keep keys unique, which ToDictionary needs. A running run is drawn as ending
        // now, or at its start when now is not after it.
        var request = new FoldRequest
        {
            From = input.From,
            To = input.To,
            Now = input.Now,
            OriginMinutes = input.Origin,
            LaneBase = input.LaneBase,
            CrossServerOverlapsOnly = input.CrossOnly,
            Jobs = input.Jobs.ToDictionary(j => j.Key, j =>
            {
                s.Baselines.TryGetValue(j.Key, out var baseline);
                return new FoldJobInfo
                {
                    Key = j.Key,
                    Name = j.Name,
                    Server = j.Server,
                    IsScheduled = j.Enabled && j.Schedules.Any(IsPredictable),
                    DateModified = s.ToLocal(j.Key, j.DateModified),
                    HistoryStart = s.HistoryStart(j.Key),
                    Median = baseline is { SampleSize: > 0 } ? baseline.Median : null,
                    Threshold = baseline is { HasBaseline: true } ? baseline.Threshold : null,
                    IsFrequent = input.FoldFrequent && input.Frequent.Contains(j.Key),
                };
            }).Concat(input.Runs.Where(r => !keys.Contains(r.Key)).DistinctBy(r => r.Key).Select(r => KeyValuePair.Create(r.Key,
                new FoldJobInfo { Key = r.Key, Name = r.Run.JobName, Server = r.Key.Server, HistoryStart = s.HistoryStart(r.Key) })))
                .ToDictionary(),
            Actual = input.Runs
                .Select(r => new FoldActual { Key = r.Key, Start = r.Start, End = r.End, Outcome = r.Run.Outcome, Source = r })
                .Concat(input.Running.Select(r => new FoldActual
                {
                    Key = r.Key, Start = r.Start, End = input.Now > r.Start ? input.Now : r.Start,
                    Outcome = RunOutcome.Running, IsRunning = true, Source = r,
                }))
                .ToList(),
            Projected = projected.Select(i => new FoldProjected
            {
                Key = i.Key, Start = i.Start, End = i.End, DurationSource = i.DurationSource,
                WithoutHistory = i.EstimatedWithoutHistory, SkippedOnSecondary = i.SkippedOnSecondary, Source = i,
            }).ToList(),
            MissedAfter = input.MissedAfter,
        };
        // The fold receives the token, so a cancellation can also reach it.
        output.Fold = DayFold.Fold(request, token);

        // Overlaps use the predicted intervals for a forecast and the Wanted-filtered run history
        // for a past window.
        var intervals = input.NextWeek ? projected : s.HistoryIntervals(input.From, input.To, Wanted);
        output.Overlaps = s.Sessions.Count > PerServerOverlapsAbove
            ? OverlapAnalyzer.AnalyzePerServer(intervals, input.From, input.To, input.Options.MinimumOverlap, cancel: token)
            : OverlapAnalyzer.Analyze(intervals, input.From, input.To, input.Options.MinimumOverlap, token);

        // Each figure is counted over every fold instance. Runs leaves out projected instances,
        // and Canceled includes retries.
        var instances = output.Fold.Jobs.Values.SelectMany(j => j.Instances).ToList();
        output.Instances = instances.Count;
        output.Runs = instances.Count(i => !i.IsProjected);
        output.Late = instances.Count(i => i.Has(FoldFlags.Late));
        output.Missed = instances.Count(i => i.Has(FoldFlags.Missed));
        output.Unscheduled = instances.Count(i => i.Has(FoldFlags.Unscheduled));
        output.Failed = instances.Count(i => i.Outcome == RunOutcome.Failed);
        output.Canceled = instances.Count(i => i.Outcome is RunOutcome.Canceled or RunOutcome.Retry);
        output.Long = instances.Count(i => i.Has(FoldFlags.Long));
        return output;
    }

    /// <summary>Puts a finished analysis on screen.</summary>
    private void Apply(RhythmViewModel.Output output)
    {
        // Keeps the fold, overlaps, snapshot and scopes for the row and panel builders, which run
        // at the end after every property is set.
        var input = output.Input;
        var fold = output.Fold;
        _fold = fold;
        _overlaps = output.Overlaps;
        _snapshot = input.Snapshot;
        _scopes = input.Scopes;

        Lanes = fold.Lanes;
        // One date per lane from the fold's lane starts. A day is marked as today when its date
        // equals the date of the input's now.
        LaneDates = Enumerable.Range(0, fold.Lanes).Select(fold.LaneStart).ToList();
        Days = LaneDates.Select((day, lane) => new RhythmDay(lane, FoldWords.LaneName(day, fold.OriginMinutes), day.Date == input.Now.Date)).ToList();
        ShowDays = fold.Lanes > 1;
        // The now marker is hidden when the fold's now lane lies outside 0 to Lanes - 1.
        NowMinute = fold.NowLane >= 0 && fold.NowLane < fold.Lanes ? fold.NowMinute : null;
        NowLane = fold.NowLane;
        Peak = fold.Estate?.Peak ?? 0;
        OriginMinutes = fold.OriginMinutes;
        // Every lane touched by any piece of a deviating instance.
        DeviatedLanes = fold.Jobs.Values.SelectMany(j => j.Instances).Where(i => i.IsDeviation)
            .SelectMany(i => i.Pieces.Select(p => p.Lane)).ToHashSet();
        AxisCaption = input.AxisCaption;
        TimeBaseWarning = input.TimeBaseWarning;

        // For example, 1,234 runs with 2 failed and 1 late give "1,234 runs · 2 failed · 1 late",
        // followed by the filter text.
        var parts = new List<string> { input.NextWeek ? $"{output.Instances:N0} predicted runs" : $"{output.Runs:N0} runs" };
        if (output.Failed > 0) parts.Add($"{output.Failed} failed");
        if (output.Canceled > 0) parts.Add($"{output.Canceled} canceled or retried");
        if (output.Long > 0) parts.Add($"{output.Long} long");
        if (output.Late > 0) parts.Add($"{output.Late} late");
        if (output.Missed > 0) parts.Add($"{output.Missed} missed");
        if (output.Unscheduled > 0) parts.Add($"{output.Unscheduled} not in the schedule");
        parts.Add(input.FilterText);
        Summary = string.Join(" · ", parts);
        // The empty text is set only when no job is listed and the fold has none, including gone
        // jobs seen in runs. It then tells a filter apart from servers that have no jobs.
        EmptyText = input.Jobs.Count == 0 && fold.Jobs.Count == 0
            ? input.HasFilter ? "No job matches the filter." : "The servers read have no jobs."
            : "";

        // The sub-label counts a server's fold jobs that still exist in the snapshot, against the
        // scope's total. A server without a scope entry falls back to the fold's own job count.
        _serverRows.Clear();
        foreach (var server in fold.Servers)
        {
            var scope = _scopes.FirstOrDefault(sc => sc.Key.Equals(server.Server, StringComparison.OrdinalIgnoreCase));
            _serverRows[server.Server] = new RhythmRow
            {
                Kind = RhythmRowKind.Server,
                Height = 30,
                Label = scope?.Label ?? server.Server,
                SubLabel = $"{server.Jobs.Count(j => input.Snapshot.JobsByKey.ContainsKey(j.Key))} of {scope?.TotalJobs ?? server.Jobs.Count} jobs",
                Group = server.Server,
                Accent = scope?.Color ?? Palette.Gray,
                Max = server.Density?.Max,
                PerLane = server.Density?.PerLane,
                Fold = fold,
                DescribeMinute = m => DescribeMinute(server, m) ?? "",
            };
        }

        // These are kept in fields so UpdateLegendNote can rebuild the note later without the
        // output.
        _noteNextWeek = input.NextWeek;
        _noteFolded = input.FoldFrequent && input.Frequent.Count > 0
            ? $"{input.Frequent.Count} frequent job{(input.Frequent.Count == 1 ? "" : "s")} folded into one row per server"
            : "";
        _notePrefix = fold.Lanes > 1 ? $"{fold.Lanes} days on one axis" : "";

        BuildRows();
        BuildPanelRows();
        UpdateCursorPanel();
        UpdateDayLegend();
        UpdateLegendNote();

        // A preset view waits until a fold with the wanted origin arrives, so it is not applied to
        // the axis of the old origin.
        if (_presetAfterOriginChange is var (wanted, start, end) && OriginMinutes == wanted)
        {
            _presetAfterOriginChange = null;
            SetView(start, end);
        }
    }

    /// <summary>
    /// The day legend shows only when there are several lanes and no single lane is isolated.
    /// </summary>
    private void UpdateDayLegend() => ShowDayLegend = Lanes > 1 && IsolatedLane is null;

    private void UpdateLegendNote()
    {
        var parts = new List<string>();
        if (_notePrefix.Length > 0) parts.Add(_notePrefix);
        // The lane is checked against LaneDates, so an isolated lane beyond the current days adds
        // nothing.
        if (IsolatedLane is { } lane && lane < LaneDates.Count) parts.Add($"showing {FoldWords.Day(LaneDates[lane])} only");
        if (_noteNextWeek) parts.Add("predicted from the schedules");
        if (_noteFolded.Length > 0) parts.Add(_noteFolded);
        // For example "7 days on one axis · predicted from the schedules".
        LegendNote = string.Join(" · ", parts);
    }

    public bool HasPin => PinnedMinute is not null;

    /// <summary>Whether a server's job rows are shown: as the user left it, else open for a few servers or a few jobs.</summary>
    private bool IsExpanded(string server, int jobCount)
    {
        // A user's choice wins. Otherwise every server opens when there are three or fewer, and
        // with five servers a server of 25 jobs starts collapsed while one of 8 starts open.
        if (_collapsed.Contains(server)) return false;
        if (_expanded.Contains(server)) return true;
        return _serverRows.Count <= 3 || jobCount <= 10;
    }

    /// <summary>A job row's height: a focused row has room for a lane per day.</summary>
    private double JobRowHeight(bool focused) => focused ? Math.Max(56, 12 * Lanes + 16) : 34;

    /// <summary>The end of an overlap stretch, in the slot's minutes.</summary>
    private static double OverlapMinute((double From, double To) stretch) => stretch.To;

    private void SetView(double start, double end)
    {
        // Both ends are kept inside the day, and the end never falls before the start:
        // SetView(900, 600) gives 900 to 900.
        ViewStart = Math.Clamp(start, 0, DayFold.MinutesPerDay);
        ViewEnd = Math.Clamp(end, ViewStart, DayFold.MinutesPerDay);
    }

    /// <summary>Asks the analysis again for the current snapshot and waits until it is on screen.</summary>
    private async Task ReloadAndFoldAsync()
    {
        // Polls every 50 ms. IsBusy stays set while parked input is waiting, so this also waits
        // for that input. An empty snapshot clears IsBusy at once.
        Recalculate(Snapshot);
        while (IsBusy) await Task.Delay(50);
    }

    /// <summary>
    /// An enabled schedule whose frequency gives run times that can be
    /// predicted.
    /// </summary>
    private static bool IsPredictable(JobSchedule sc) =>
        sc.Enabled && sc.Frequency is ScheduleFrequency.Once or ScheduleFrequency.Daily
            or ScheduleFrequency.Weekly or ScheduleFrequency.Monthly or ScheduleFrequency.MonthlyRelative;
}
