/*
 * Holds the chart's commands: it fills the detail panel for a selected instance, handles clicks on
 * server and job rows, switches zoom presets and the fixed panel, copies text to the clipboard,
 * and applies snapshot settings read from environment variables. The row commands share the
 * _expanded and _collapsed server sets and _focusKey, and they end by calling BuildRows so the
 * rows are regenerated from that state. Zoom presets may wait in _presetAfterOriginChange when the
 * clock origin has to move first. ApplySnapshotSwitchesAsync is meant to be called twice, first
 * with afterExpand false and then with true.
 */
using AgentJobVisibility.App.Controls;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;
using CommunityToolkit.Mvvm.Input;

namespace AgentJobVisibility.App.ViewModels;

#region details

public partial class RhythmViewModel
{
    #region details

    /// <summary>
    /// Steps is cleared and HasSelection set before the null checks, so a null instance leaves an
    /// empty panel; with no snapshot it also returns early, and the Detail texts keep their earlier
    /// values.
    /// </summary>
    private void ShowDetails(FoldInstance? i)
    {
        Steps.Clear();
        HasSelection = i is not null;
        if (i is null || _snapshot is null)
        {
            return;
        }

        var job = _snapshot.Job(i.Key);
        _snapshot.Baselines.TryGetValue(i.Key, out var baseline);
        // When the job is gone, the title falls back to the job name kept in a local run, or "?",
        // followed by the scope label.
        DetailTitle = job is not null
            ? _snapshot.Label(job)
            : (i.Source is LocalRun gone ? gone.Run.JobName : "?") + " · " + ScopeLabel(i.Key);
        DetailSchedule = job is null
            ? "The job no longer exists."
            : job.ScheduleSummary + (job.Enabled ? "" : " · job disabled")
                                  + (job.TargetAvailabilityGroups.Count > 0 ? " · runs in availability group " + string.Join(", ", job.TargetAvailabilityGroups) : "");
        // Scheduled (projected) instances get their own texts and return here, so they never show
        // steps or a message.
        if (i.IsProjected)
        {
            DetailTimes = $"Scheduled {i.Start:dddd d MMMM HH:mm} – {i.End:HH:mm}  ·  expected {ScheduleDescriber.Duration(i.Duration)} ({i.DurationSource})";
            // The checks run in order: missed, matched to a run, before a schedule change, before
            // the kept history, and otherwise predicted. A match off by less than one second
            // either way shows no lateness; a negative Late reads as early.
            DetailOutcome = i.Has(FoldFlags.Missed)
                ? "Scheduled, no run recorded (Agent stopped? job disabled?)"
                : i.Match is { } m
                    ? $"Ran at {m.Start:HH:mm}"
                        + (m.Late.Duration() < TimeSpan.FromSeconds(1)
                            ? ""
                            : $" ({ScheduleDescriber.Duration(m.Late.Duration())} {(m.Late > TimeSpan.Zero ? "late" : "early")})")
                    : i.Has(FoldFlags.BeforeScheduleChange) ? "Before the schedule changed; not compared"
                        : i.Has(FoldFlags.BeforeHistory) ? "Before the history that is kept of this job; not checked" : "Predicted";
            DetailOutcomeBrush = i.Has(FoldFlags.Missed) ? Palette.Red : Palette.Gray;
            DetailComparison = baseline is { SampleSize: > 0 }
                ? $"Typical (median) {ScheduleDescriber.Duration(baseline.Median)}, 95th percentile {ScheduleDescriber.Duration(baseline.P95)}, longest {ScheduleDescriber.Duration(baseline.Max)} over {baseline.SampleSize} successful run(s)."
                : "No successful runs yet; the assumed duration from the settings is used.";
            DetailMessage = "";
            return;
        }

        // A running instance shows its start and the time elapsed so far instead of an end time.
        DetailTimes = i.Has(FoldFlags.Running)
            ? $"Started {i.Start:dddd d MMMM HH:mm:ss}, running for {ScheduleDescriber.Duration(i.Duration)}"
            : $"{i.Start:dddd d MMMM HH:mm:ss} – {i.End:HH:mm:ss}  ·  {ScheduleDescriber.Duration(i.Duration)}";
        // A missing outcome is shown as succeeded.
        var outcome = i.Outcome ?? RunOutcome.Succeeded;
        // The notes for Long, Late and Unscheduled are added in that fixed order and joined with "
        // · " after the outcome text.
        var notes = new List<string>();
        if (i.Has(FoldFlags.Long))
        {
            notes.Add("longer than its norm");
        }

        if (i.Has(FoldFlags.Late))
        {
            notes.Add("started " + ScheduleDescriber.Duration(i.Late) + " late");
        }

        if (i.Has(FoldFlags.Unscheduled))
        {
            notes.Add("not in the schedule");
        }

        var outcomeText = Palette.OutcomeText(outcome);
        var suffix = notes.Count > 0 ? " · " + string.Join(" · ", notes) : "";
        DetailOutcome = outcomeText + suffix;
        // Problem red wins over Long purple, which wins over the outcome's own colour.
        DetailOutcomeBrush = i.Has(FoldFlags.Problem) ? Palette.Red
            : i.Has(FoldFlags.Long) ? Palette.Purple
            : Palette.ForOutcome(outcome);
        // The ratio is added only for long runs with a positive median, which also avoids dividing
        // by zero; a 30-minute run against a 10-minute median reads "3.0× its norm".
        DetailComparison = baseline is null || baseline.SampleSize <= 0
            ? "No successful runs yet to compare with."
            : $"Typical (median) {ScheduleDescriber.Duration(baseline.Median)}, 95th percentile {ScheduleDescriber.Duration(baseline.P95)}, longest {ScheduleDescriber.Duration(baseline.Max)} over {baseline.SampleSize} successful run(s)."
              + (baseline.Median.TotalSeconds > 0 && i.Has(FoldFlags.Long)
                  ? $" This run took {i.Duration.TotalSeconds / baseline.Median.TotalSeconds:0.0}× its norm."
                  : "");

        // Only a LocalRun source carries a message and steps; any other source ends with an empty
        // message.
        if (i.Source is not LocalRun local)
        {
            DetailMessage = "";
            return;
        }

        var run = local.Run;
        DetailMessage = run.Message;
        if (run.FromArchive)
        {
            // Appended to the schedule text set above, so archived runs are marked there.
            DetailSchedule += " · from the local archive (step details are not kept)";
        }

        foreach (var step in run.Steps)
        {
            Steps.Add(new RhythmStepRow
            {
                StepId = step.StepId,
                Name = step.StepName,
                Started = local.Session.ToLocal(step.Start).ToString("HH:mm:ss"),
                Duration = ScheduleDescriber.Duration(step.Duration),
                Outcome = Palette.OutcomeText(step.Outcome),
                OutcomeBrush = Palette.ForOutcome(step.Outcome),
                Message = step.Message
            });
        }
    }

    /// <summary>
    /// A server row moves between the expanded and collapsed sets, so after a click it sits in
    /// exactly one of them. A job row toggles focus: clicking the focused job again clears it.
    /// Other row kinds do nothing.
    /// </summary>
    [RelayCommand]
    private void RowClick(RhythmRow? row)
    {
        if (row is null)
        {
            return;
        }

        if (row.Kind == RhythmRowKind.Server)
        {
            var server = row.Group;
            if (row.IsExpanded)
            {
                _collapsed.Add(server);
                _expanded.Remove(server);
            }
            else
            {
                _expanded.Add(server);
                _collapsed.Remove(server);
            }

            BuildRows();
            return;
        }

        if (row.Kind == RhythmRowKind.Job && row.Key is { } key)
        {
            _focusKey = _focusKey == key ? null : key;
            BuildRows();
        }
    }

    [RelayCommand]
    private void RowDoubleClick(RhythmRow? row)
    {
        // A row's single key is preferred; otherwise its group keys are copied into a new
        // collection. Rows with neither open nothing.
        if (row?.Key is { } key)
        {
            Main.ShowHistoryOf([key]);
        }
        else if (row?.Keys is { Count: > 0 } keys)
        {
            Main.ShowHistoryOf([.. keys]);
        }
    }

    #endregion

    #region zoom

    [RelayCommand]
    private void ExpandAll()
    {
        // Every known server is marked expanded; the job focus is kept, unlike CollapseAll, which
        // clears it.
        _collapsed.Clear();
        foreach (var server in _serverRows.Keys)
        {
            _expanded.Add(server);
        }

        BuildRows();
    }

    [RelayCommand]
    private void CollapseAll()
    {
        _expanded.Clear();
        foreach (var server in _serverRows.Keys)
        {
            _collapsed.Add(server);
        }

        _focusKey = null;
        BuildRows();
    }

    [RelayCommand]
    private void PresetAllDay()
    {
        // Cancels any pending preset and shows the whole day without touching the origin.
        _presetAfterOriginChange = null;
        ViewStart = 0;
        ViewEnd = DayFold.MinutesPerDay;
    }

    /// <summary>
    /// With the noon origin, minutes 600 to 1080 after noon are 22:00 to 06:00 on the clock.
    /// </summary>
    [RelayCommand]
    private void PresetNight() => Preset(noon: true, start: 10 * 60, end: 18 * 60);

    /// <summary>
    /// With the midnight origin this window is 08:00 to 18:00.
    /// </summary>
    [RelayCommand]
    private void PresetBusiness() => Preset(noon: false, start: 8 * 60, end: 18 * 60);

    private void Preset(bool noon, double start, double end)
    {
        // 720 minutes from midnight is noon.
        var wanted = noon ? 720 : 0;
        if (NoonOrigin != noon)
        {
            NoonOrigin = noon;
        }

        // When the origin already matches, the window applies at once; otherwise it is kept in
        // _presetAfterOriginChange instead of being set now.
        if (OriginMinutes == wanted)
        {
            _presetAfterOriginChange = null;
            SetView(start, end);
            return;
        }

        // the rows rebuild in place: clicking Business now and Night later reaches the Night
        // window instead of the same rows read against a clock that meanwhile changed
        _presetAfterOriginChange = (wanted, start, end);
    }

    [RelayCommand]
    private void IsolateDay(int lane)
    {
        // clicking the lane that is already isolated restores all the lanes
        IsolatedLane = IsolatedLane == lane ? null : lane;
    }

    /// <summary>
    /// A null lane clears the preview.
    /// </summary>
    [RelayCommand]
    private void PreviewDay(int? lane) => PreviewLane = lane;

    #endregion

    #region fixed panel

    [RelayCommand]
    private void Unpin()
    {
        // Clears the pinned minute along with every panel selection and highlight.
        PinnedMinute = null;
        SelectedBusy = null;
        SelectedPair = null;
        HighlightKeys = null;
        SelectedInstance = null;
    }

    [RelayCommand]
    private void TogglePanel() => ShowPanel = !ShowPanel;

    /// the schedule window from its settings value: "2", "30", "next", "24h", or null for the default
    internal static int? RhythmWindowOf(string value)
    {
        // The text is trimmed and lowercased: "24h" maps to 1 and "next" to -7, and a number is
        // accepted only if a Windows entry has that Value, so "30" gives 30 only when a 30-day
        // window exists; anything else gives null.
        var lower = value.Trim().ToLowerInvariant();
        return lower switch
        {
            "24h" => 1,
            "next" => -7,
            _ when int.TryParse(lower, out var days) && Windows.Any(w => w.Value == days) => days,
            _ => null
        };
    }

    /// snapshot switches that need a loaded, folded chart to reach their state: the window,
    /// the folding, the zoom, the isolated day, the focus and the panel. The first call runs
    /// before the rows are expanded, the second after.
    internal async Task ApplySnapshotSwitchesAsync(bool afterExpand)
    {
        // The window, deviation, fold and zoom switches are applied here. The rhythm-specific
        // window variable wins over the general one, and the window reloads only when it names an
        // existing entry.
        if (!afterExpand)
        {
            if ((EnvironmentValue("AJV_SNAPSHOT_RHYTHM_WINDOW") ?? EnvironmentValue("AJV_SNAPSHOT_WINDOW")) is { } windowSetting
                && RhythmWindowOf(windowSetting) is { } days
                && Windows.FirstOrDefault(w => w.Value == days) is { } choice)
            {
                Window = choice;
                await ReloadAndFoldAsync();
            }

            if (EnvironmentValue("AJV_SNAPSHOT_DEVIATIONS") == "1")
            {
                OnlyDeviations = true;
            }

            if (EnvironmentValue("AJV_SNAPSHOT_FOLD") == "0")
            {
                FoldFrequent = false;
                await ReloadAndFoldAsync();
            }

            if (EnvironmentValue("AJV_SNAPSHOT_ZOOM") is { } zoom)
            {
                if (zoom.Equals("night", StringComparison.OrdinalIgnoreCase))
                {
                    PresetNight();
                }
                else if (zoom.Equals("business", StringComparison.OrdinalIgnoreCase))
                {
                    PresetBusiness();
                }
                else
                {
                    // A custom zoom is two times split on '-', such as "06:00-09:30", which gives
                    // SetView(360, 570); the end must come after the start, yet the reload below
                    // runs even when the text is rejected.
                    var bounds = zoom.Split('-');
                    if (bounds.Length == 2 && TimeSpan.TryParse(bounds[0], out var start) && TimeSpan.TryParse(bounds[1], out var end) && end > start)
                    {
                        SetView(start.TotalMinutes, end.TotalMinutes);
                    }
                }

                await ReloadAndFoldAsync();
            }

            return;
        }

        // A negative day counts back from the last lane: -1 with 7 lanes isolates lane 6.
        if (EnvironmentValue("AJV_SNAPSHOT_DAY") is { } day && int.TryParse(day, out var lane))
        {
            IsolatedLane = lane < 0 ? Lanes + lane : lane;
        }

        // The focus value is compared with the string form of each job row's key, and the match
        // goes through RowClick.
        if (EnvironmentValue("AJV_SNAPSHOT_FOCUS") is { } focus && Rows.FirstOrDefault(r => r.Kind == RhythmRowKind.Job && r.Key?.ToString() == focus) is { } row)
        {
            RowClick(row);
        }

        if (EnvironmentValue("AJV_SNAPSHOT_PANEL") is { } pinnedTab && int.TryParse(pinnedTab, out var tab))
        {
            ShowPanel = true;
            // The tab is clamped to 0–2, and the pinned time is placed on today's date and
            // measured against the current origin.
            PanelTab = Math.Clamp(tab, 0, 2);
            if (EnvironmentValue("AJV_SNAPSHOT_PIN") is { } pin && TimeSpan.TryParse(pin, out var at))
            {
                PinnedMinute = DayFold.MinuteOfDay(DateTime.Today + at, OriginMinutes);
            }

            if (EnvironmentValue("AJV_SNAPSHOT_SELECT") is { } index && int.TryParse(index, out var line) && line >= 0)
            {
                // The selection index only applies to busy rows on tab 1 or pair rows on tab 2,
                // and only when it is in range.
                if (PanelTab == 1 && line < BusyRows.Count)
                {
                    SelectedBusy = BusyRows[line];
                }
                else if (PanelTab == 2 && line < PairRows.Count)
                {
                    SelectedPair = PairRows[line];
                }
            }
        }

        if (EnvironmentValue("AJV_SNAPSHOT_HOVER") is { } hover)
        {
            SnapshotHover = hover;
        }

        // a tooltip opens after the cursor rests on the flag; the detail panel then says which run it was
        await Task.Delay(400);
        if (EnvironmentValue("AJV_SNAPSHOT_KEYS") is { } keys)
        {
            SnapshotKeys = keys;
            // The extra wait follows setting the keys.
            await Task.Delay(600);
        }
    }

    #endregion

    #region copy

    [RelayCommand]
    private void CopyCursorList()
    {
        // Nothing is copied when there are no cursor groups.
        if (CursorGroups.Count == 0)
        {
            return;
        }

        var builder = new System.Text.StringBuilder();
        builder.AppendLine(CursorTitle);
        foreach (var group in CursorGroups)
        {
            builder.AppendLine(group.Server);
            foreach (var line in group.Jobs)
            {
                // Gray, red and blue dots count as ran and transparent dots as predicted; a dot of
                // any other fill counts only toward the total days.
                var ran = line.Dots.Count(d => d.Fill == Palette.Gray || d.Fill == Palette.Red || d.Fill == Palette.Blue);
                var predicted = line.Dots.Count(d => d.Fill == Palette.Transparent);
                builder.AppendLine($"  {line.Job}  {line.Times}  (ran {ran}, predicted {predicted} of {line.Dots.Count} days)");
            }
        }

        DialogService.CopyToClipboard(builder.ToString());
    }

    [RelayCommand]
    private void CopyDetails()
    {
        if (!HasSelection)
        {
            return;
        }

        // The fields are copied in a fixed order, one per line, followed by the steps; an empty
        // message still leaves its own blank line.
        var text = DetailTitle + "\n" + DetailTimes + "\n" + DetailOutcome + "\n" + DetailComparison + "\n" + DetailSchedule + "\n" + DetailMessage + "\n"
                   + string.Join("\n", Steps.Select(s => $"Step {s.StepId} {s.Name}: {s.Outcome} ({s.Duration}) {s.Message}"));
        DialogService.CopyToClipboard(text);
    }

    #endregion
}
#endregion
