/*
 * Turns a workspace snapshot into two tables: runs flagged as long within a chosen period, and one
 * duration-baseline row per job that passes the page's filters. Recalculate rebuilds every
 * displayed property in one pass. It sets the rule text and time window, then collects and sorts
 * the long runs. It restores any previous selections, builds the baseline rows and ends with a
 * summary line that counts both. Changing Period or GroupSameNamed calls Invalidate, and the two
 * commands hand the selected row's Key to Main.ShowHistoryOf.
 */
using System.Windows;
using System.Windows.Media;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.App.Models;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>Runs much longer than normal — the median + MAD rule — and the job baselines behind it.</summary>
public partial class LongRunningViewModel : WorkspaceViewModel
{
    /// <summary>The time shown for the runs listed above.</summary>
    [ObservableProperty] private LongRunPeriod _period = LongRunPeriod.Week;

    /// <summary>Brings jobs with the same name on different servers together and compares their medians.</summary>
    [ObservableProperty] private bool _groupSameNamed;
    /// <summary>
    /// Set on every recalculation from the snapshot's IsMultiServer flag.
    /// </summary>
    [ObservableProperty] private bool _showServer;

    /// <summary>A one-line count of the results.</summary>
    [ObservableProperty] private string _summary = "";
    /// <summary>
    /// Rebuilt on every recalculation from the current settings, so changed factors show without
    /// reopening the page.
    /// </summary>
    [ObservableProperty] private string _ruleText = "";
    [ObservableProperty] private string _longRunsTitle = "Long runs";
    [ObservableProperty] private IReadOnlyList<LongRunRow> _longRuns = [];
    [ObservableProperty] private IReadOnlyList<BaselineRow> _baselines = [];

    [ObservableProperty] private LongRunRow? _selectedLongRun;
    [ObservableProperty] private BaselineRow? _selectedBaseline;

    /// <summary>
    /// Main is later used for settings, filters and opening a job's history.
    /// </summary>
    public LongRunningViewModel(MainViewModel main) : base(main) { }

    protected override void Recalculate(WorkspaceSnapshot s)
    {
        var settings = Main.Settings;
        RuleText =
            $"A run is long when it exceeds all three: the job's median × {settings.MedianFactor:0.##}, the median + {settings.MinimumExcessMinutes} min, " +
            $"and the median + 3 × its normal spread (MAD). Critical: twice the median and longer than ever seen. A baseline needs {settings.MinimumRuns} successful runs.";
        ShowServer = s.IsMultiServer;

        // The default arm covers Week and any other value, giving a 7-day window.
        var (from, word) = Period switch
        {
            LongRunPeriod.Day => (s.Now.AddDays(-1), "last 24 hours"),
            LongRunPeriod.Month => (s.Now.AddDays(-30), "last 30 days"),
            LongRunPeriod.Quarter => (s.Now.AddDays(-90), "last 90 days"),
            _ => (s.Now.AddDays(-7), "last 7 days")
        };
        LongRunsTitle = "Runs longer than normal · " + word;

        // Every notable run that started in the period, matches the page's filters and is long.
        var longRunsInPeriod = new List<(LongRun Long, LocalRun Run)>();
        // The upper bound is two days past Now. Each notable run comes paired with a possibly null
        // LongRun, and only runs whose LongRun is set are kept.
        foreach (var (run, lr) in s.NotableBetween(from, s.Now.AddDays(2), r => Matches(r, s)))
            if (lr is not null) longRunsInPeriod.Add((lr, run));

        // Re-selecting the row that was selected keeps the selection across recalcs.
        var prevRun = SelectedLongRun;
        // Sorted by ratio, highest first. Any severity other than Critical is shown as "Long", and
        // a ratio of 2.34 displays as "2.3×".
        LongRuns = [.. longRunsInPeriod
            .OrderByDescending(x => x.Long.Ratio)
            .Select(x => new LongRunRow
            {
                Key = x.Run.Key,
                InstanceId = x.Run.Run.InstanceId,
                Severity = x.Long.Severity == LongRunSeverity.Critical ? "Critical" : "Long",
                SeverityBrush = x.Long.Severity == LongRunSeverity.Critical ? Palette.RedTint : Palette.AmberTint,
                SeverityBorder = x.Long.Severity == LongRunSeverity.Critical ? Palette.Red : Palette.Amber,
                Server = s.ScopeLabel(x.Run.Run.Server),
                Job = x.Run.Run.JobName,
                Start = x.Run.Start,
                Took = ScheduleDescriber.Duration(x.Run.Run.Duration),
                Typical = ScheduleDescriber.Duration(x.Long.Baseline.Median),
                Ratio = $"{x.Long.Ratio:0.0}×",
                Outcome = Palette.OutcomeText(x.Run.Run.Outcome),
                OutcomeBrush = Palette.ForOutcome(x.Run.Run.Outcome)
            })];
        // A run is matched on both Key and InstanceId, and if it is no longer listed the selection
        // clears to null.
        SelectedLongRun = prevRun is null ? null
            : LongRuns.FirstOrDefault(r => r.Key == prevRun.Key && r.InstanceId == prevRun.InstanceId);

        // Re-selecting the row that was selected keeps the selection across recalcs.
        var prevBaseline = SelectedBaseline;
        Baselines = BuildBaselines(s);
        // Baselines hold one row per job, so Key alone is enough to find the row again.
        SelectedBaseline = prevBaseline is null ? null : Baselines.FirstOrDefault(r => r.Key == prevBaseline.Key);

        // Counts the kept long runs, which is the same set LongRuns shows.
        var long_ = longRunsInPeriod.Count;
        var critical = longRunsInPeriod.Count(x => x.Long.Severity == LongRunSeverity.Critical);
        // Counts rows whose sample size reaches MinimumRuns, read from Runs rather than from
        // HasBaseline.
        var baselineJobs = Baselines.Count(b => b.Runs >= settings.MinimumRuns);

        Summary = $"{long_} long run{(long_ == 1 ? "" : "s")} in the {word}" +
                  (critical > 0 ? $" · {critical} critical" : "") +
                  $" · {baselineJobs} of {Baselines.Count} jobs with a baseline · {FilterSentence(s)}";
    }

    /// <summary>Every job that matches the filters, whether or not its runs ever turn long.</summary>
    private List<BaselineRow> BuildBaselines(WorkspaceSnapshot s)
    {
        var minRuns = Main.Settings.MinimumRuns;
        // Uses the same Matches filter as the long runs.
        var jobs = s.Jobs.Where(Matches).ToList();

        // With job names grouped, score each job against the shortest median among jobs of its name.
        var nameMedian = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // The dictionary is keyed case-insensitively and keeps the smallest median in seconds per
        // name. For example, "Backup" jobs with medians of 600 s and 900 s store 600.
        if (GroupSameNamed)
            foreach (var j in jobs)
            {
                // Jobs without a usable baseline or with a non-positive median are skipped, so a
                // stored value is never zero.
                if (!s.Baselines.TryGetValue(j.Key, out var b) || !b.HasBaseline || b.Median <= TimeSpan.Zero) continue;
                if (nameMedian.TryGetValue(j.Name, out var seen) && b.Median.TotalSeconds >= seen) continue;
                nameMedian[j.Name] = b.Median.TotalSeconds;
            }

        var rows = new List<BaselineRow>(jobs.Count);
        foreach (var j in jobs)
        {
            // b stays null when the job has no entry, and has guards every later b! dereference.
            s.Baselines.TryGetValue(j.Key, out var b);
            var has = b is not null && b.HasBaseline;
            // Disabled takes precedence over everything else. An enabled job without a baseline
            // shows its sample count, or 0 when it has no entry.
            var note = j.Enabled
                ? (has ? (b!.ActiveReplicaRunsOnly ? "baseline from active-replica runs" : "") : $"Needs {minRuns} successful runs ({b?.SampleSize ?? 0} so far)")
                : "Disabled";

            var otherDuration = "";
            SolidColorBrush otherBrush = Palette.Gray;
            // The comparison appears only in group view and only for a job that has its own
            // baseline.
            if (GroupSameNamed && has && nameMedian.TryGetValue(j.Name, out var nm) && nm > 0)
            {
                // For example, 900 s against a shortest of 600 s gives 1.5, shown as "1.5×" in red
                // because it is at least 1.4. The job holding the shortest median shows 1.0× in
                // gray.
                var r = b!.Median.TotalSeconds / nm;
                otherDuration = $"{r:0.0}×";
                otherBrush = r >= 1.4 ? Palette.Red : Palette.Gray;
            }

            // Rows without a baseline show "–" in the duration columns.
            rows.Add(new BaselineRow
            {
                Key = j.Key,
                Server = s.ScopeLabel(j.Server),
                Job = j.Name,
                Runs = b?.SampleSize ?? 0,
                Median = has ? ScheduleDescriber.Duration(b!.Median) : "–",
                P95 = has ? ScheduleDescriber.Duration(b!.P95) : "–",
                Longest = has ? ScheduleDescriber.Duration(b!.Max) : "–",
                LongAfter = has ? ScheduleDescriber.Duration(b!.Threshold) : "–",
                // What the recent runs did against the baseline, so a creeping job shows without
                // opening its history.
                Trend = has ? TrendText(b!) : "",
                LastRun = s.LatestRun(j.Key) is { } lastStart ? $"{lastStart.Start:d MMM HH:mm} · {Palette.OutcomeText(lastStart.Run.Outcome)}" : "–",
                Note = note,
                VsOthers = otherDuration,
                VsOthersBrush = otherBrush
            });
        }

        // Group view brings same-named jobs from different servers together; otherwise read by server.
        return GroupSameNamed ? rows.OrderBy(r => r.Job, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Server, StringComparer.OrdinalIgnoreCase).ToList()
            : rows.OrderBy(r => r.Server, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Job, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string TrendText(DurationBaseline b)
    {
        // Returns empty when the median is not positive, which avoids dividing by zero, or when no
        // recent median exists.
        if (b.Median <= TimeSpan.Zero || b.RecentMedian is not { } recent) return "";
        // For example, a recent median of 11 min against 10 min gives +10.
        var pct = ((recent.TotalSeconds / b.Median.TotalSeconds) - 1) * 100;
        // Changes under half a percent read "±0%". Negative values carry their own minus sign and
        // round, so -3.6 shows "-4%".
        return Math.Abs(pct) < 0.5 ? "±0%" : $"{(pct > 0 ? "+" : "")}{pct:0}%";
    }

    // ---- Commands --------------------------------------------------------

    [RelayCommand]
    private void ShowLongRunHistory()
    {
        // Does nothing when no row is selected.
        if (SelectedLongRun is not null) Main.ShowHistoryOf(SelectedLongRun.Key);
    }

    [RelayCommand]
    private void ShowBaselineHistory()
    {
        if (SelectedBaseline is not null) Main.ShowHistoryOf(SelectedBaseline.Key);
    }

    /// <summary>
    /// Only these two settings trigger Invalidate here.
    /// </summary>
    partial void OnPeriodChanged(LongRunPeriod value) => Invalidate();
    partial void OnGroupSameNamedChanged(bool value) => Invalidate();
}
