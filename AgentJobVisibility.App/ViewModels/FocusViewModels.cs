/*
 * View models for a problems screen, plus display-only row types for replica groups.
 * ProblemsViewModel takes each WorkspaceSnapshot in Recalculate and turns the period's notable
 * runs into ProblemRow items. It then sets a per-job repeat count on each row, sorts the rows
 * newest first, and builds a one-line summary. It keeps the user's selection across recalculations
 * and builds a ProblemDetail for the selected row, including plain text for the clipboard. The
 * ProblemStepRow, ReplicaRow, ReplicaFindingRow and ReplicaDetail types only carry preformatted
 * values for binding.
 */
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentJobVisibility.App.ViewModels;

/// "What went wrong", over a chosen window.
public sealed class ProblemRow
{
    /// <summary>
    /// The caller must pass a run that is a problem or a non-null longRun; otherwise the long-run
    /// branch below dereferences null.
    /// </summary>
    public ProblemRow(LocalRun run, string server, LongRun? longRun)
    {
        Run = run;
        Server = server;
        Long = longRun;
        var jobRun = run.Run;
        var step = jobRun.FailingStep;
        // Empty when no step failed; step 3 named "Load" gives "3: Load".
        FailingStep = step is null ? "" : $"{step.StepId}: {step.StepName}";
        // A non-empty message on the failing step wins over the job-level message, and only its
        // first line is kept.
        var message = FirstLine(step?.Message is { Length: > 0 } stepMessage ? stepMessage : jobRun.Message);
        // Only positive severities are shown, e.g. 16 appends " (severity 16)".
        if (step is not null && step.SqlSeverity > 0)
            message += $" (severity {step.SqlSeverity})";
        Message = message;
        // A failed, canceled or retried outcome takes precedence, and " · long" marks a run that
        // was also slow.
        if (jobRun.IsProblem)
        {
            OutcomeText = Palette.OutcomeText(jobRun.Outcome) + (longRun is null ? "" : " · long");
            Brush = Palette.ForOutcome(jobRun.Outcome);
            return;
        }
        // Reaching here means the row exists only because the run was long; a ratio of 2.34 shows
        // as "Long · 2.3× median", red when critical and amber otherwise.
        OutcomeText = $"Long · {longRun!.Ratio:0.0}× median";
        Brush = longRun.Severity == LongRunSeverity.Critical ? Palette.Red : Palette.Amber;
    }

    public LocalRun Run { get; }
    public JobKey Key => Run.Key;
    public string Server { get; }
    public string Job => Run.Run.JobName;
    public DateTime Started => Run.Start;
    public string StartedText => Started.ToString("ddd d MMM HH:mm");
    public string Took => ScheduleDescriber.Duration(Run.Run.Duration);
    public RunOutcome Outcome => Run.Run.Outcome;
    public string OutcomeText { get; }
    public System.Windows.Media.Brush Brush { get; }
    public string FailingStep { get; }
    public string Message { get; }
    public LongRun? Long { get; }
    public bool IsLong => Long is not null;
    /// <summary>
    /// Set after construction by Recalculate.
    /// </summary>
    public int TimesInPeriod { get; set; }

    /// <summary>
    /// Trims the text and cuts it at the first CR or LF, so "  Timeout\r\nat step 2" becomes
    /// "Timeout"; whitespace-only text gives "".
    /// </summary>
    internal static string FirstLine(string text)
    {
        var t = text.Trim();
        var line = t.IndexOfAny(['\r', '\n']);
        return line < 0 ? t : t[..line].TrimEnd();
    }
}

/// One step of a failed run, already in display form.
public sealed class ProblemStepRow
{
    public string Step { get; init; } = "";
    public string StartedText { get; init; } = "";
    public string OutcomeText { get; init; } = "";
    public System.Windows.Media.Brush Brush { get; init; } = Palette.Gray;
    public string Took { get; init; } = "";
    public string Message { get; init; } = "";
    public bool HasMessage => Message.Length > 0;
}

/// <summary>
/// Contents of the detail panel for the selected problem; the Has flags let the view hide empty
/// sections.
/// </summary>
public sealed class ProblemDetail
{
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string OutcomeMessage { get; init; } = "";
    public IReadOnlyList<ProblemStepRow> Steps { get; init; } = [];
    public bool HasOutcomeMessage => OutcomeMessage.Length > 0;
    public bool HasSteps => Steps.Count > 0;

    /// Everything in the selected panel, as plain text.
    public string CopyText { get; init; } = "";
}

public partial class ProblemsViewModel : WorkspaceViewModel
{
    [ObservableProperty] public partial ProblemPeriod Period { get; set; } = ProblemPeriod.Last24Hours;
    [ObservableProperty] public partial bool IncludeLongRuns { get; set; } = true;
    [ObservableProperty] public partial bool ShowServer { get; set; }
    [ObservableProperty] public partial string Summary { get; set; } = "";
    [ObservableProperty] public partial string PeriodText { get; set; } = "";
    [ObservableProperty] public partial IReadOnlyList<ProblemRow> Rows { get; set; } = [];
    [ObservableProperty] public partial ProblemRow? SelectedRow { get; set; }
    [ObservableProperty] public partial ProblemDetail? Detail { get; set; }

    /// <summary>
    /// Period and filter changes go through the base class's Invalidate, while a selection change
    /// rebuilds the detail at once from the current Snapshot.
    /// </summary>
    partial void OnPeriodChanged(ProblemPeriod value) => Invalidate();
    partial void OnIncludeLongRunsChanged(bool value) => Invalidate();
    partial void OnSelectedRowChanged(ProblemRow? value) => Detail = value is null ? null : BuildDetail(value, Snapshot);

    public ProblemsViewModel(MainViewModel main) : base(main) { }

    /// <summary>
    /// Builds rows for the window, counts repeats, sorts, summarises, then restores the selection,
    /// in that order.
    /// </summary>
    protected override void Recalculate(WorkspaceSnapshot s)
    {
        var (from, to, live) = Window(s.Now);
        PeriodText = Period == ProblemPeriod.LastNight
            ? $"{from:ddd d MMM HH:mm} – {to:ddd d MMM HH:mm}"
            : $"since {from:ddd d MMM HH:mm}";
        ShowServer = s.IsMultiServer;

        // Closed windows such as a finished night keep their exact end.
        var end = live ? to.AddHours(1) : to;   // pick up a run that is still going
        var rows = new List<ProblemRow>();
        foreach (var (local, long_) in s.NotableBetween(from, end, r => Matches(r, s)))
        {
            // With long runs excluded, the long info is dropped, so a run that was only slow and
            // not a problem is skipped.
            var longRun = IncludeLongRuns ? long_ : null;
            if (local.Run.IsProblem || longRun is not null)
                rows.Add(new ProblemRow(local, s.ScopeLabel(local.Run.Server), longRun));
        }

        // This period only — a job that failed at 08:00 and again at 21:00 is 2.
        var counts = rows.Where(r => r.Run.Run.IsProblem).GroupBy(r => r.Key)
                         .ToDictionary(g => g.Key, g => g.Count());
        // Jobs whose rows are all long-only get 0.
        foreach (var r in rows)
            r.TimesInPeriod = counts.GetValueOrDefault(r.Key);

        // Descending start time, newest first.
        rows.Sort((a, b) => b.Started.CompareTo(a.Started));

        // Each outcome is counted separately, so a retried run does not add to the failed count.
        int failed = rows.Count(r => r.Outcome == RunOutcome.Failed);
        int canceled = rows.Count(r => r.Outcome == RunOutcome.Canceled);
        int retried = rows.Count(r => r.Outcome == RunOutcome.Retry);
        int slow = rows.Count(r => r.IsLong);
        // Server names are compared case-insensitively, so "SQL1" and "sql1" count once.
        int servers = rows.Select(r => r.Key.Server).Distinct(StringComparer.OrdinalIgnoreCase).Count();

        // Failed and canceled always appear even at zero; retried appears only when non-zero and
        // long only when included, e.g. "2 failed · 0 canceled · 1 long · across 1 server".
        var parts = new List<string> { $"{failed} failed", $"{canceled} canceled" };
        if (retried > 0) parts.Add($"{retried} retried");
        if (IncludeLongRuns) parts.Add($"{slow} long");
        parts.Add($"across {servers} server{(servers == 1 ? "" : "s")}");
        parts.Add(FilterSentence(s));

        Summary = string.Join(" · ", parts);
        // The rows are new objects, so the previous selection is found again by job key and start
        // time; if that run left the window the selection clears.
        var selected = SelectedRow;
        Rows = rows;
        SelectedRow = selected is null ? null
            : rows.FirstOrDefault(r => r.Key == selected.Key && r.Started == selected.Started);
        // The detail is rebuilt here from s for the restored row.
        if (SelectedRow is { } kept) Detail = BuildDetail(kept, s);
    }

    /// What each period means — a window that cuts the end off silently is a bug.
    private (DateTime From, DateTime To, bool Live) Window(DateTime now) => Period switch
    {
        ProblemPeriod.LastNight => now.Hour < 8
            ? (now.Date.AddDays(-1).AddHours(18), now, true)             // so far tonight
            : (now.Date.AddDays(-1).AddHours(18), now.Date.AddHours(8), false),
        ProblemPeriod.Last7Days => (now.AddDays(-7), now, true),
        ProblemPeriod.Last30Days => (now.AddDays(-30), now, true),
        _ => (now.AddHours(-24), now, true),
    };

    /// <summary>
    /// Steps are ordered by start time, with step id breaking ties.
    /// </summary>
    private static ProblemDetail BuildDetail(ProblemRow row, WorkspaceSnapshot s)
    {
        var run = row.Run.Run;
        // Each step time is converted with the run's key before formatting as HH:mm:ss.
        var steps = run.Steps.OrderBy(st => st.Start).ThenBy(st => st.StepId).Select(st => new ProblemStepRow
        {
            Step = $"{st.StepId}: {st.StepName}",
            StartedText = s.ToLocal(run.Key, st.Start).ToString("HH:mm:ss"),
            OutcomeText = Palette.OutcomeText(st.Outcome)
                        + (st.RetriesAttempted > 0 ? $" ({st.RetriesAttempted} retries)" : "")
                        + (st.SqlSeverity > 0 ? $" · severity {st.SqlSeverity}" : ""),
            Brush = Palette.ForOutcome(st.Outcome),
            Took = ScheduleDescriber.Duration(st.Duration),
            Message = st.Message.Trim(),
        }).ToList();

        // The subtitle gains the typical median only for long rows, the host only when ExecutedOn
        // is non-empty, and an archive note for archived runs.
        var title = s.Label(run);
        var subtitle = $"Started {row.StartedText} · took {row.Took} · {row.OutcomeText}"
                     + (row.Long is { } l ? $" · typical {ScheduleDescriber.Duration(l.Baseline.Median)}" : "")
                     + (run.ExecutedOn.Length > 0 ? $" · executed on {run.ExecutedOn}" : "")
                     + (run.FromArchive ? " · from the local archive" : "");

        // The copy text follows the panel: title, subtitle, the job message after a blank line
        // when present, then a Steps section.
        var copy = new System.Text.StringBuilder();
        copy.AppendLine(title);
        copy.AppendLine(subtitle);
        if (run.Message.Trim().Length > 0) copy.AppendLine().AppendLine(run.Message.Trim());
        if (steps.Count > 0)
        {
            copy.AppendLine().AppendLine("Steps:");
            foreach (var st in steps)
            {
                copy.AppendLine($"  {st.Step} — {st.OutcomeText} · {st.StartedText} · {st.Took}");
                // Every line of a multi-line step message is indented four spaces; with CRLF text
                // the CR stays before each LF, so this still works.
                if (st.HasMessage) copy.AppendLine("    " + st.Message.Replace("\n", "\n    "));
            }
        }

        return new ProblemDetail
        {
            Title = title,
            Subtitle = subtitle,
            OutcomeMessage = run.Message.Trim(),
            Steps = steps,
            CopyText = copy.ToString(),
        };
    }

    [RelayCommand]
    private void Copy()
    {
        // Does nothing when no row is selected.
        if (Detail is { } d) DialogService.CopyToClipboard(d.CopyText);
    }

    [RelayCommand]
    private void OpenHistory()
    {
        // Opens history for just the selected row's job.
        if (SelectedRow is { } row) Main.ShowHistoryOf([row.Key]);
    }
}

/// One group × replica × job, already in display form.
public sealed class ReplicaRow
{
    public string Group { get; init; } = "";
    public string Replica { get; init; } = "";
    public string Role { get; init; } = "";
    public string Failover { get; init; } = "";
    public string State { get; init; } = "";
    public System.Windows.Media.Brush StateBrush { get; init; } = Palette.Gray;
    public string Note { get; init; } = "";
    public string JobState { get; init; } = "";
    public System.Windows.Media.Brush JobBrush { get; init; } = Palette.Transparent;
    public string Schedule { get; init; } = "";
    public string Steps { get; init; } = "";
    public string LastRun { get; init; } = "";
    public int? Jobs { get; init; }
    public int? Enabled { get; init; }
    public int? Missing { get; init; }
    public int? ToEnable { get; init; }
}

public sealed class ReplicaFindingRow
{
    public string Id { get; init; } = "";
    public string Group { get; init; } = "";
    public string Finding { get; init; } = "";
    public System.Windows.Media.Brush Brush { get; init; } = Palette.Gray;
    public int SeverityRank { get; init; }
    public string Job { get; init; } = "";
    public string Where { get; init; } = "";
    public string InGroup { get; init; } = "";
    public string Copies { get; init; } = "";
    public string Detail { get; init; } = "";
    /// <summary>
    /// The underlying finding and comparison travel with the display strings for later use.
    /// </summary>
    public ReplicaFinding? Source { get; init; }
    public GroupComparison? Comparison { get; init; }
}

public sealed class ReplicaDetail
{
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public JobKey[] Keys { get; init; } = [];
    /// <summary>
    /// True when at least one job key is attached.
    /// </summary>
    public bool HasKeys => Keys.Length != 0;
    public string CopyText { get; init; } = "";
}
