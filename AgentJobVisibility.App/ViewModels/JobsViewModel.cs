/*
 * Builds the Jobs table rows from a workspace snapshot. Recalculate turns each job that passes
 * Matches into a JobRow and counts totals over all those rows. It then applies the three toggle
 * filters, sorts by server and job name, writes the summary line and restores the selection by
 * key. Each toggle change calls Invalidate. The OpenHistory command hands a row's key to the main
 * view model.
 */
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>The <see cref="JobRow"/> line of the Jobs table.</summary>
public sealed class JobRow
{
    /// <summary>
    /// Identifies the job across recalculations; used to restore the selection and to open its
    /// history.
    /// </summary>
    public JobKey Key { get; init; }
    public string Server { get; init; } = "";
    public string Job { get; init; } = "";
    public bool Enabled { get; init; }

    /// <summary>"✓" when enabled, "–" otherwise.</summary>
    public string EnabledText => Enabled ? "✓" : "–";

    public string Kind { get; init; } = "";
    public string Category { get; init; } = "";
    public string Schedule { get; init; } = "";

    /// <summary>True when the job has an active schedule.</summary>
    public bool IsScheduled { get; init; }

    /// <summary>
    /// Null when the job's session has no snapshot or NextRunAfter finds no next run; otherwise the
    /// server-time value converted by ToLocal.
    /// </summary>
    public DateTime? NextRun { get; init; }
    public DateTime? LastRunStart { get; init; }

    /// <summary>The last run's start, duration and outcome ("Last run" column).</summary>
    public string LastRun { get; init; } = "";

    /// <summary>The last recorded run failed.</summary>
    public bool LastRunFailed { get; init; }

    /// <summary>Typical run time — null until there is a duration baseline.</summary>
    public TimeSpan? Typical { get; init; }

    /// <summary>The <see cref="Typical"/> column's text — a dash when there is no baseline yet.</summary>
    public string TypicalText => Typical is { } t ? ScheduleDescriber.Duration(t) : "–";

    public int Steps { get; init; }
    /// <summary>
    /// Target availability group names with this server's role, plus a note when the job skips its
    /// work on this replica.
    /// </summary>
    public string Ag { get; init; } = "";
}

/// <summary>
/// The Jobs workspace (ut02): filters and a table.
/// </summary>
public partial class JobsViewModel : WorkspaceViewModel
{
    [ObservableProperty] private IReadOnlyList<JobRow> _rows = [];
    [ObservableProperty] private JobRow? _selectedRow;
    [ObservableProperty] private bool _showServer;
    [ObservableProperty] private string _summary = "";

    // The filters ut02 asks for.
    [ObservableProperty] private bool _onlyEnabled;
    [ObservableProperty] private bool _onlyScheduled;
    [ObservableProperty] private bool _lastRunFailed;

    public JobsViewModel(MainViewModel main) : base(main) { }

    protected override void Recalculate(WorkspaceSnapshot s)
    {
        // The server column is shown only when the snapshot covers more than one server.
        ShowServer = s.IsMultiServer;

        var filtered = s.Jobs.Where(Matches).ToList();
        var rows = new List<JobRow>(filtered.Count);
        foreach (var j in filtered)
        {
            var lastRun = s.LatestRun(j.Key);
            s.Baselines.TryGetValue(j.Key, out var baseline);
            var server = s.SessionFor(j.Key)?.Snapshot;
            // Each target group name is matched case-insensitively against the server's groups.
            // For example, a primary "AG1" becomes "AG1 (primary here)". An unmatched name, or no
            // snapshot, keeps the bare name.
            var ag = string.Join(", ", j.TargetAvailabilityGroups.Select(name =>
                server?.AvailabilityGroups.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) switch
                {
                    { IsPrimary: true } => $"{name} (primary here)",
                    { IsSecondary: true } => $"{name} (secondary here)",
                    _ => name,
                }));
            // The separating space is added only when there is group text, so a job with no
            // targets gets just "(skips its work on this replica)".
            if (!j.RunsOnThisReplica)
                ag += (ag.Length > 0 ? " " : "") + "(skips its work on this replica)";

            rows.Add(new JobRow
            {
                Key = j.Key,
                Server = s.ScopeLabel(j.Server),
                Job = j.Name,
                Enabled = j.Enabled,
                Kind = KindText(j.Kind),
                Category = j.Category ?? "",
                Schedule = j.ScheduleSummary,
                IsScheduled = j.HasActiveSchedule,
                NextRun = server is not null && j.NextRunAfter(server.ServerNow) is { } next
                    ? s.ToLocal(j.Key, next) : null,
                LastRunStart = lastRun is not null ? lastRun.Value.Start : null,
                LastRun = lastRun is not null
                    ? $"{lastRun.Value.Start:d MMM HH:mm} · {ScheduleDescriber.Duration(lastRun.Value.Run.Duration)} · {Converters.Palette.OutcomeText(lastRun.Value.Run.Outcome)}"
                    : "",
                LastRunFailed = lastRun is not null && lastRun.Value.Run.Outcome == RunOutcome.Failed,
                Typical = baseline is not null && baseline.HasBaseline ? baseline.Median : null,
                Steps = j.Steps.Count,
                Ag = ag,
            });
        }

        // Totals are counted before the toggle filters, so they describe every row that passed
        // Matches, not just the rows shown.
        var enabled = rows.Count(r => r.Enabled);
        var scheduled = rows.Count(r => r.IsScheduled);
        var count = $"{rows.Count} jobs · {enabled} enabled · {scheduled} scheduled";
        var shown = rows.Where(r =>
                (!OnlyEnabled || r.Enabled) &&
                (!OnlyScheduled || r.IsScheduled) &&
                (!LastRunFailed || r.LastRunFailed))
            .OrderBy(r => r.Server, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Job, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With 40 rows and 12 shown, this gives "Showing 12 of 40 jobs · …". When nothing is
        // hidden, the "Showing" prefix is left out.
        Summary = (shown.Count != rows.Count ? $"Showing {shown.Count} of " : "") + count + " · " + FilterSentence(s);
        // Selection survives recalculation, but only while the row is still in the result set.
        var keepSelection = SelectedRow?.Key;
        Rows = shown;
        // Rows are rebuilt as new objects on every pass, so the old selection is found again by
        // key. It becomes null if the filters hide it.
        SelectedRow = keepSelection is { } k ? shown.FirstOrDefault(r => r.Key == k) : null;
    }

    /// <summary>
    /// Any kind not listed here, including kinds added later to the enum, shows as "Other".
    /// </summary>
    internal static string KindText(JobKind kind) => kind switch
    {
        JobKind.BackupFull => "Full / diff backup",
        JobKind.BackupLog => "Log backup",
        JobKind.Index => "Index maintenance",
        JobKind.Integrity => "Integrity check",
        JobKind.Statistics => "Statistics",
        _ => "Other",
    };

    /// <summary>
    /// Each toggle change only calls Invalidate and does not rebuild the rows directly.
    /// </summary>
    partial void OnOnlyEnabledChanged(bool value) => Invalidate();
    partial void OnOnlyScheduledChanged(bool value) => Invalidate();
    partial void OnLastRunFailedChanged(bool value) => Invalidate();

    [RelayCommand]
    private void OpenHistory(JobRow? row)
    {
        // A null row, such as no row under the pointer, does nothing.
        if (row is not null) Main.ShowHistoryOf(row.Key);
    }
}
