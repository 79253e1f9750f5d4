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
    private const int MaxRunsInOnePicture = 600000;
    private const int PerServerOverlapsAbove = 12;
    private const int MaxCardLines = 14;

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

    private bool _computing;
    private (RhythmViewModel.Question Question, CancellationTokenSource Cts)? _running;
    private double _lastComputeMs;
    protected override double BackgroundCostMs => _lastComputeMs;

    // What the last analysis produced.
    private FoldResult? _fold;
    private OverlapResult? _overlaps;

    /// <summary>The snapshot the view was last built from.</summary>
    private WorkspaceSnapshot? _snapshot;

    private JobKey? _focusKey;
    private bool _restoringSelection;
    private (int, double, double)? _presetAfterOriginChange;

    /// <summary>
    /// Whether the window is the coming week (days ahead of today) rather
    /// than the last days.
    /// </summary>
    public bool IsNextWeek => Window.Value < 0;

    public bool ManyDays => Days.Count > 8 || (Days.Count > 0 && OriginMinutes != 0);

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
    [ObservableProperty] private double _viewEnd = 1440;
    [ObservableProperty] private bool _showPanel;

    [ObservableProperty] private int? _isolatedLane;

    // Server rows the user has expanded or collapsed.
    private readonly HashSet<string> _expanded = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _collapsed = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RhythmRow> _serverRows = new(StringComparer.OrdinalIgnoreCase);

    private List<Scope> _scopes = [];

    [ObservableProperty] private IReadOnlyList<RhythmRow> _rows = [];
    [ObservableProperty] private int _lanes = 1;
    [ObservableProperty] private double? _nowMinute;
    [ObservableProperty] private int _nowLane = -1;
    [ObservableProperty] private int _peak;
    [ObservableProperty] private int _heatThreshold = 3;

    [ObservableProperty] private int? _previewLane;

    [ObservableProperty] private int _originMinutes;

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

    private const string KeysHint =
        "Ctrl+wheel zooms, Shift+wheel pans, a click elsewhere pins the cursor, Esc unpins. Keys: ↑/↓ rows, ←/→ from bead to bead (or nudge the pinned cursor), Space pins the cursor at a bead (on a server: expands), + − zoom, 0 shows the whole day.";

    protected override void OnHidden()
    {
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
        var gen = ++_generation;
        if (snapshot.IsEmpty)
        {
            _snapshot = snapshot;
            IsBusy = false;
            _pending = null;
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
        if (_computing)
        {
            _pending = (gen, input);
            if (_running is { } running && running.Question != input.Question)
                running.Cts.Cancel();
        }
        else
            RunAsync(gen, input);
    }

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
        var originMinutes = NoonOrigin ? 12 * 60 : 0;
        var now = snapshot.Now;
        DateTime baseDay, end, start;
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
        filtered.Options = new OverlapOptions
        {
            Estimate = nextWeek ? Estimate.Value : DurationEstimate.DurationBasedQueueing,
            DefaultDuration = TimeSpan.FromMinutes(System.Math.Max(1, opts.DefaultDurationMinutes)),
            ExcludeJobsRunningEvery = FoldFrequent ? excludeFrequent : null,
        };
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

        filtered.AxisCaption = Main.Workspace.ShowServerTime
            ? "Time of day — server time"
            : "Time of day — this computer's local time";
        filtered.TimeBaseWarning = opts.ShowServerTime && snapshot.IsMultiServer
            ? "Several servers are included, so times are shown in this computer's local time; the \"each server's own time\" setting applies to a single server only."
            : "";
        return filtered;
    }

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
                output = await Task.Run(() => Compute(input, token));
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { error = ex.Message; }
            _running = null;
            _computing = false;

            var cancelled = cts.IsCancellationRequested;
            if (!cancelled)
            {
                _lastComputeMs = clock.Elapsed.TotalMilliseconds;
                if (clock.ElapsedMilliseconds >= 1000)
                    DebugLog.Write($"RhythmViewModel analysed in {clock.ElapsedMilliseconds} ms");
            }

            // The latest question, whatever it was, replaces anything that
            // arrived while this one was working; only the newest one is
            // ever applied.
            var next = _pending;
            _pending = null;
            IsBusy = next is not null;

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
        var where = $"on {servers} server{(servers == 1 ? "" : "s")}";
        var limit = MaxRunsInOnePicture.ToString("N0");
        if (predicted)
        {
            // Only suggestions that would actually change the query.
            var suggestions = new List<string>();
            if (!foldFrequent) suggestions.Add("switch \"Fold frequent jobs\" on");
            if (shorterWindowHelps) suggestions.Add("choose a shorter window");
            suggestions.Add(hasFilter ? "narrow the filter" : "filter the jobs (for example on backup)");
            suggestions.Add("include fewer servers in the server list");
            var advice = string.Join(", ", suggestions.Take(suggestions.Count - 1)) + " or " + suggestions[^1];
            const string predictedSummary =
                "More than {0} predicted runs {1} in this window · {2}";
            const string predictedEmpty =
                "The schedules predict more runs in this window than one picture can show (more than {0} {1}). ";
            return (string.Format(predictedSummary, limit, where, filterText),
                    string.Format(predictedEmpty, limit, where) +
                    advice[0].ToString().ToUpperInvariant() + advice[1..] + ".");
        }

        const string logSummary =
            "More than {0} of the {1:N0} runs {2} in this window match the filter · {3}";
        const string logEmpty =
            "More than {0} of the {1:N0} runs in this window match the filter " +
            "({2}), and one picture can show {0}. ";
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
    /// An enabled schedule whose frequency gives run times that can be
    /// predicted.
    /// </summary>
    private static bool IsPredictable(JobSchedule sc) =>
        sc.Enabled && sc.Frequency is ScheduleFrequency.OneTime or ScheduleFrequency.Daily
            or ScheduleFrequency.Weekly or ScheduleFrequency.Monthly or ScheduleFrequency.MonthlyRelative;
}
