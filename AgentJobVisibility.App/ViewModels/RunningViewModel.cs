/*
 * Builds the running-jobs workspace from each snapshot. Recalculate turns the runs active now into
 * sorted grid rows with a baseline status, a summary line and a grid height, then calls
 * BuildTimeline. BuildTimeline groups the runs from two hours back to ten minutes ahead into one
 * bead row per job. Both panes use one filter and one snapshot. A selected timeline run is
 * remembered as a job key and start time so it can be found again after each rebuild, and two
 * flags stop the change handlers from forgetting it while the view model resets or restores values
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using AgentJobVisibility.App.Controls;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentJobVisibility.App.ViewModels;

public partial class RunningViewModel : WorkspaceViewModel
{
    /// <summary>
    /// Up to this many running rows, the grid gets a fixed pixel height that fits its rows; above
    /// it, it gets a proportional star height.
    /// </summary>
    const int FewRows = 6;
    (JobKey Key, DateTime Start)? _selectedIdentity;
    /// <summary>
    /// _restoring makes OnSelectedMarkChanged ignore changes made here; _puttingBack makes
    /// OnSelectedRowChanged ignore the grid selection being put back after a rebuild. Each is set
    /// only around those assignments.
    /// </summary>
    bool _restoring, _puttingBack;
    const string Hint = "Click a mark or use the arrow keys · double-click a row for its history";

    [ObservableProperty] IReadOnlyList<RunningRow> _rows = Array.Empty<RunningRow>();
    [ObservableProperty] RunningRow? _selectedRow;
    [ObservableProperty] int _rowCount;
    [ObservableProperty] bool _showServer;
    [ObservableProperty] string _summary = "";
    [ObservableProperty] GridLength _gridHeight = new(3, GridUnitType.Star);
    [ObservableProperty] IReadOnlyList<BeadRow> _timelineRows = Array.Empty<BeadRow>();
    [ObservableProperty] int _timelineRowCount;
    [ObservableProperty] DateTime _from = DateTime.Now.AddHours(-2);
    [ObservableProperty] DateTime _to = DateTime.Now.AddMinutes(10);
    [ObservableProperty] DateTime _now = DateTime.Now;
    [ObservableProperty] BeadSelection? _selectedMark;
    [ObservableProperty] BeadAnchor? _anchor;
    [ObservableProperty] JobKey? _highlightKey;
    [ObservableProperty] string _statusText = Hint;

    bool _gridSizedByUser;
    /// <summary>
    /// The height Recalculate would choose; it is applied only while the user has not resized the
    /// grid.
    /// </summary>
    GridLength _wantedGrid = new(3, GridUnitType.Star);

    public RunningViewModel(MainViewModel main) : base(main) =>
        Describe = DescribeMark;

    public Func<BeadRow, BeadMark, object?> Describe { get; }

    public void GridSizedByUser() => _gridSizedByUser = true;

    /// <summary>
    /// Hands the grid height back to automatic sizing and applies the last computed height at once,
    /// rather than waiting for the next refresh.
    /// </summary>
    public void GridSizeAutomatic()
    {
        _gridSizedByUser = false;
        GridHeight = _wantedGrid;
    }

    protected override void Recalculate(WorkspaceSnapshot s)
    {
        ShowServer = s.IsMultiServer;
        var keep = SelectedRow?.Key;
        // filtered once for both panes, and each run is judged against its one baseline
        // snapshot below, so the figures and the colours can never disagree
        Func<JobRun, bool> filter = run => Matches(run, s);

        var longer = 0;
        var rows = new List<RunningRow>();
        foreach (var item in s.RunningNow(filter))
        {
            var run = item.Run;
            // The baseline may be absent; the pattern checks below treat a missing one like one
            // without HasBaseline.
            s.Baselines.TryGetValue(run.Key, out var baseline);
            var @event = DurationBaselines.Evaluate(run, s.Baselines);
            if (@event != null) longer++;

            // Rank drives the sort: Critical 0, longer than normal 1, Normal 2, No baseline 3. A
            // run with an event of any other severity counts as longer; a run with no event shows
            // Normal only when its job has a baseline.
            var (status, brush, rank) = @event is { Severity: LongRunSeverity.Critical }
                ? ("Critical", Palette.Red, 0)
                : @event != null
                    ? ("Longer than normal", Palette.Amber, 1)
                    : baseline is { HasBaseline: true } ? ("Normal", Palette.Green, 2) : ("No baseline", Palette.Gray, 3);
            // The median must be positive to show a typical time or a ratio, because the ratio
            // divides by it: 15 minutes running against a 5 minute median gives 3.0×.
            var baselineKnown = baseline is { HasBaseline: true, Median.TotalSeconds: > 0 };

            rows.Add(new RunningRow
            {
                Key = run.Key,
                Status = status,
                Brush = brush,
                Rank = rank,
                Server = s.ScopeLabel(run.Server),
                Job = run.JobName,
                Started = item.Start,
                StartedText = item.Start.Date == s.Now.Date ? item.Start.ToString("HH:mm:ss") : item.Start.ToString("d MMM HH:mm"),
                RunningFor = ScheduleDescriber.Duration(run.Duration),
                Typical = baselineKnown ? ScheduleDescriber.Duration(baseline!.Median) : "–",
                LongAfter = baseline is { HasBaseline: true } ? ScheduleDescriber.Duration(baseline.Threshold) : "–",
                Ratio = !baselineKnown ? "–" : $"{run.Duration.TotalSeconds / baseline!.Median.TotalSeconds:0.0}×",
                CurrentStep = FirstLine(run.Message)
            });
        }

        // Critical runs lead, and ties fall back to server and then job name, both ignoring case.
        Rows = rows.OrderBy(r => r.Rank).ThenBy(r => r.Server, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Job, StringComparer.OrdinalIgnoreCase).ToList();
        RowCount = Rows.Count;
        // The old selection is found again by job key among the new rows, or cleared if that job
        // is no longer running; the flag keeps this from dropping the selected timeline run.
        _puttingBack = true;
        SelectedRow = keep is { } k ? Rows.FirstOrDefault(r => r.Key == k) : null;
        _puttingBack = false;
        // For six rows or fewer, the height is 62 plus 34 per row, counting at least two rows: 4
        // rows give 198, and 0 rows give 130.
        _wantedGrid = Rows.Count <= FewRows ? new GridLength(62 + Math.Max(2, Rows.Count) * 34) : new GridLength(3, GridUnitType.Star);
        if (!_gridSizedByUser && _wantedGrid != GridHeight) GridHeight = _wantedGrid;

        Summary = $"{Rows.Count} running · {longer} longer than normal · as of {s.Now:HH:mm:ss} · {FilterSentence(s)}";

        BuildTimeline(s, filter);
    }

    // One bead-canvas row per job: its finished runs over the window, plus anything running now.
    void BuildTimeline(WorkspaceSnapshot s, Func<JobRun, bool> filter)
    {
        // The window is taken from the snapshot time on every rebuild, and From and To are then
        // set from it below.
        var from = s.Now.AddHours(-2);
        var to = s.Now.AddMinutes(10);

        // Finished runs in the window and the runs active now are collected per job key.
        var byJob = new Dictionary<JobKey, List<LocalRun>>();
        foreach (var run in s.RunsBetween(from, to, filter).Concat(s.RunningNow(filter)))
        {
            if (!byJob.TryGetValue(run.Key, out var list))
                byJob[run.Key] = list = new List<LocalRun>();
            list.Add(run);
        }

        var built = new List<(bool running, string group, BeadRow row)>(byJob.Count);
        foreach (var (key, runs) in byJob)
        {
            // Beads follow start order, and each bead's Run value is used later as an index into
            // this same list.
            runs.Sort((a, b) => a.Start.CompareTo(b.Start));
            s.Baselines.TryGetValue(key, out var baseline);
            TimeSpan? typical = baseline is { HasBaseline: true } ? baseline.Median : null;

            var beads = new Bead[runs.Count];
            var anyRunning = false;
            var finished = 0;
            for (var i = 0; i < beads.Length; i++)
            {
                var run = runs[i].Run;
                beads[i] = Bead.Of(runs[i].Start, run.Duration, run.Outcome, typical, DurationBaselines.IsLong(run.Duration, baseline), i);
                if (beads[i].IsRunning) anyRunning = true;
                else finished++;
            }

            var scope = s.ScopeLabel(key.Server);
            // The sub-label holds the scope, then " · running", the typical duration while a run
            // is active and its median is positive, and a count such as " · 1 run" or " · 3 runs".
            // Each part appears only when it applies.
            var row = new BeadRow
            {
                Kind = BeadRowKind.Job,
                Height = 28,
                Label = runs[0].Run.JobName,
                SubLabel = scope + (anyRunning ? " · running" : "") + (anyRunning && typical is { TotalSeconds: > 0 } t ? " · typical " + ScheduleDescriber.ShortDuration(t) : "") +
                    (finished > 0 ? $" · {finished} run{(finished == 1 ? "" : "s")}" : ""),
                Group = key.Server,
                Key = key,
                HasRunning = anyRunning,
                Beads = beads,
                Notables = BeadNotables.Of(beads),
                Runs = runs
            };
            built.Add((anyRunning, scope, row));
        }

        // running jobs come first, then by server and job name
        var rows = built
            .OrderByDescending(r => r.running)
            .ThenBy(r => r.group, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.row.Label, StringComparer.OrdinalIgnoreCase)
            .Select(r => r.row).ToList();

        From = from;
        To = to;
        Now = s.Now;
        // SelectedMark changes raised while the rows are swapped are ignored, so _selectedIdentity
        // survives for the search below.
        _restoring = true;
        TimelineRows = rows;
        TimelineRowCount = rows.Count;
        _restoring = false;

        // find the run that was under the glance after a refresh rebuilt the rows
        if (_selectedIdentity is { } id)
        {
            foreach (var row in rows)
            {
                // Within the same job, a run is matched by its start time rather than by bead
                // position, because the window moves between refreshes.
                if (row.Key != id.Key) continue;
                for (var i = 0; i < row.Beads.Length; i++)
                    if (row.Runs[row.Beads[i].Run].Run.Start == id.Start)
                    {
                        Anchor = new BeadAnchor(row, i, false);
                        return;
                    }
            }
        }
        // With no match, setting SelectedMark to null outside _restoring runs
        // OnSelectedMarkChanged when a mark was set, which forgets the identity and restores the
        // hint.
        Anchor = null;
        SelectedMark = null;
    }

    /// <summary>
    /// Builds tooltip text. A mark covering several runs with a negative Lead is described as a
    /// group: its count, its time span (SpanStart and SpanEnd read as ticks) and any exception
    /// notes. Otherwise, the bead at mark.Anchor is described with its outcome or elapsed time, its
    /// norm and, for running or problem runs, the first line of its message.
    /// </summary>
    string? DescribeMark(BeadRow row, BeadMark mark)
    {
        var s = Snapshot;
        if (mark.Count > 1 && mark.Lead < 0)
            return $"{row.Label}\n{mark.Count} runs · {new DateTime(mark.SpanStart):HH:mm} – {new DateTime(mark.SpanEnd):HH:mm}" +
                (mark.Notes.Any ? "\n" + BeadWords.Exceptions(mark.Notes, shortForm: false) : "");

        var bead = row.Beads[mark.Anchor];
        var occurrence = row.Runs[bead.Run];
        var label = s.IsMultiServer ? s.ScopeLabel(occurrence.Run.Server) + " › " + occurrence.Run.JobName : occurrence.Run.JobName;
        var norm = bead.MedianSeconds > 0 ? " · typical " + ScheduleDescriber.ShortDuration(TimeSpan.FromSeconds(bead.MedianSeconds)) : "";
        // A long run names its factor when a ratio is known; otherwise it says "past its norm"
        // while running or "longer than its norm" once finished. Both the typical duration and
        // this text are shown only when the bead has a norm.
        var longer = !bead.Long ? ""
            : bead.Ratio > 0 ? " · " + ScheduleDescriber.Factor(bead.Ratio) + " its norm"
            : bead.IsRunning ? " · past its norm" : " · longer than its norm";
        var normNote = bead.HasNorm ? norm + longer : "";

        // Today's runs show the time only; older ones add the weekday and date.
        var when = occurrence.Start.Date == s.Now.Date ? occurrence.Start.ToString("HH:mm:ss") : occurrence.Start.ToString("ddd d MMM HH:mm:ss");
        var head = bead.IsRunning
            ? $"{label}\nRunning since {when} · {ScheduleDescriber.Duration(occurrence.Run.Duration)} so far (as of {s.Now:HH:mm:ss}){normNote}"
            : $"{label}\n{Palette.OutcomeText(occurrence.Run.Outcome)} · started {occurrence.Start:HH:mm:ss} · took {ScheduleDescriber.Duration(occurrence.Run.Duration)}{normNote}";
        return head + (occurrence.Run.Message.Length > 0 && (bead.IsRunning || occurrence.Run.IsProblem) ? "\n" + FirstLine(occurrence.Run.Message) : "");
    }

    /// <summary>
    /// Empties the timeline while hidden, with the flag suppressing OnSelectedMarkChanged, so
    /// _selectedIdentity is kept and the next BuildTimeline can anchor the same run again.
    /// </summary>
    protected override void OnHidden()
    {
        _restoring = true;
        TimelineRows = Array.Empty<BeadRow>();
        TimelineRowCount = 0;
        Anchor = null;
        SelectedMark = null;
        StatusText = Hint;
        _restoring = false;
    }

    partial void OnSelectedRowChanged(RunningRow? value)
    {
        HighlightKey = value?.Key;
        // Picking a grid row for a different job than the remembered run drops the timeline
        // selection. Picking the same job, or the row being put back after a rebuild, keeps it.
        if (_puttingBack || value == null || _selectedIdentity is not { } id || id.Key == value.Key) return;
        _selectedIdentity = null;
        _restoring = true;
        Anchor = null;
        SelectedMark = null;
        _restoring = false;
    }

    // a selection that disappeared (or was never put there) leaves the strip saying what it always says
    partial void OnSelectedMarkChanged(BeadSelection? value)
    {
        if (_restoring) return;
        // An index outside the row's beads counts as no selection.
        if (value is null || value.Index < 0 || value.Index >= value.Row.Beads.Length)
        {
            _selectedIdentity = null;
            StatusText = Hint;
            return;
        }
        var occurrence = value.Row.Runs[value.Row.Beads[value.Index].Run];
        _selectedIdentity = (occurrence.Key, occurrence.Run.Start);
        StatusText = HistoryViewModel.StatusOf(value, Snapshot, "");
        // Selecting the matching grid row re-enters OnSelectedRowChanged with the same key, which
        // returns early, so the mark stays. If that job has no running row, the current row is
        // kept.
        SelectedRow = Rows.FirstOrDefault(r => r.Key == occurrence.Key) ?? SelectedRow;
    }

    [RelayCommand]
    void RowDoubleClick(BeadRow? row)
    {
        if (row?.Key is { } key) Main.ShowHistoryOf(new[] { key });
    }

    [RelayCommand]
    void OpenHistory()
    {
        if (SelectedRow is { } r) Main.ShowHistoryOf(new[] { r.Key });
    }

    /// <summary>
    /// Returns the text before the first CR or LF, trimmed: "  Step 3\r\nmore" gives "Step 3", and
    /// an empty string stays empty.
    /// </summary>
    static string FirstLine(string text)
    {
        var i = text.IndexOfAny(new[] { '\r', '\n' });
        return (i < 0 ? text : text[..i]).Trim();
    }
}
