/*
 * Adds the ticked candidates to the workspace in one bulk run and reports the outcome. AddAsync
 * builds one connection per candidate from the shared credential settings. It hands them to the
 * main view model with a progress callback and a cancellation source that CancelRun triggers. It
 * then drops from the candidates every server now in the workspace or already shown there, fills
 * Results in the order Order gives, and writes a summary. IsRunning stays set for the whole run,
 * so reading and adding cannot start meanwhile.
 */
using AgentJobVisibility.App.Models;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core.Import;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentJobVisibility.App.ViewModels;

public partial class ImportViewModel
{
    /// <summary>
    /// Every imported connection gets this connect timeout, whatever the candidate.
    /// </summary>
    private const int ImportConnectTimeout = 5;

    /// <summary>
    /// Exists only while AddAsync runs; CancelRun cancels it and the finally block clears it.
    /// </summary>
    private CancellationTokenSource? _run;

    /// <summary>Closes the window.</summary>
    public Action? Close { get; set; }

    /// <summary>
    /// When not blank after trimming, this group replaces each candidate's own group.
    /// </summary>
    [ObservableProperty] private string _groupForAll = "";
    [ObservableProperty] private bool _keepUnreachable = true;

    /// <summary>Adds the ticked servers to the workspace.</summary>
    [RelayCommand(CanExecute = nameof(CanAdd))]
    private async Task AddAsync()
    {
        // Copied before the run starts, so ticks changed during the run do not change what is
        // added.
        List<ImportCandidate> chosen = [.. Candidates.Where(c => c.IsSelected)];
        string group = GroupForAll.Trim();

        Results.Clear();
        ResultSummary = "";
        IsRunning = true;
        _run = new CancellationTokenSource();

        try
        {
            List<(ConnectionInfo Connection, string? Group)> requests = [.. chosen.Select(c => (new ConnectionInfo
            {
                Server = c.Server,
                Authentication = Authentication.Mode,
                UserName = ShowUserName ? UserName.Trim() : "",
                Password = ShowPassword ? Password : null,
                SavePassword = ShowPassword && SavePassword,
                Encrypt = Encrypt,
                TrustServerCertificate = TrustServerCertificate,
                ConnectTimeout = ImportConnectTimeout
            }, (string?)(group.Length > 0 ? group : c.Group)))];

            BulkAddRun run = await _main.AddConnectionAsync([.. requests], new Progress<BulkAddProgress>(p =>
            {
                // Guards against dividing by zero when nothing was requested; 3 done of 12 gives
                // 25.
                Progress = p.Total == 0 ? 0 : 100.0 * p.Done / p.Total;
                ProgressText = $"{p.Done} of {p.Total} · {p.Added} added"
                               + (p.Duplicates > 0 ? $" · {p.Duplicates} already there" : "")
                               + (p.Failed > 0 ? $" · {p.Failed} failed" : "");
            }), KeepUnreachable, _run.Token);

            // Servers now in the workspace, or already shown there, leave the
            // list of candidates.
            IReadOnlyList<BulkAddResult> results = run.Results;
            // Names are normalized with ServerNameKey.Of and compared ignoring case, so they can
            // be matched against the candidates' keys.
            var gone = new HashSet<string>(results
                .Where(r => r.IsInWorkspace || r.Outcome is BulkAddOutcome.SameAsExisting or BulkAddOutcome.AlreadyListed)
                .Select(r => ServerNameKey.Of(r.Server)), StringComparer.OrdinalIgnoreCase);
            Candidates.RemoveWhere(c => gone.Contains(c.Key));

            Results.Clear();
            foreach (var r in results.OrderBy(r => Order(r.Outcome)).ThenBy(r => r.Server, StringComparer.OrdinalIgnoreCase))
                Results.Add(new ImportResultRow(r, OutcomeText(r)));

            int added = CountOf(BulkAddOutcome.Added, BulkAddOutcome.AddedWithWarnings);
            int already = CountOf(BulkAddOutcome.SameAsExisting, BulkAddOutcome.AlreadyListed);
            int stopped = CountOf(BulkAddOutcome.NotStarted);

            List<string> parts = [];
            if (added > 0) parts.Add($"{added} server(s) added");
            if (already > 0) parts.Add($"{already} already there");
            if (stopped > 0) parts.Add($"{stopped} not added");
            string summary = parts.Count == 0 ? "Nothing was added." : string.Join(", ", parts) + ".";

            // Counts refused logins whether or not they were kept; kept is the subset left in the
            // workspace. With 3 refused and 1 kept the text reads "3 logins were refused, 1 kept
            // in the list: check the user names and passwords."
            int logins = FailedWith(refused: true, kept: false) + FailedWith(refused: true, kept: true);
            int kept = FailedWith(refused: true, kept: true);
            if (logins > 0)
                summary += " " + (logins == 1 ? "One login was refused" : $"{logins} logins were refused")
                           + (kept > 0 ? (kept == logins ? ", kept in the list" : $", {kept} kept in the list") : ", not kept")
                           + (logins == 1 ? ": check the user name and password" : ": check the user names and passwords") + ".";

            // The bar is reset; the summary keeps the counts.
            Progress = 0;
            ResultSummary = summary;
            SelectionChanged();
            OnPropertyChanged(nameof(HasCandidates));
            OnPropertyChanged(nameof(HasResults));

            // With everything added there is nothing left to read: back to the
            // workspace. A single server that was not added stays.
            if (Candidates.Count == 0 && (results.Count > 1 || results.Any(r => r.Outcome is not (BulkAddOutcome.NotStarted or BulkAddOutcome.Failed))))
                Close?.Invoke();

            // Local functions read the final results of the run; an outcome may be listed more
            // than once without being counted twice.
            int CountOf(params BulkAddOutcome[] outcomes) => results.Count(r => outcomes.Contains(r.Outcome));
            int FailedWith(bool refused, bool kept)
                => results.Count(r => r.Outcome == BulkAddOutcome.Failed && r.LoginRefused == refused && r.IsInWorkspace == kept);
        }
        catch (Exception ex)
        {
            // A failure of the run itself is reported in place of the counts.
            ResultSummary = "Adding stopped: " + ex.Message;
        }
        finally
        {
            // Reset in finally, so reading and adding become possible again even after a failure.
            IsRunning = false;
            _run = null;
        }
    }

    /// <summary>
    /// Enabled only while an add runs.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void CancelRun() => _run?.Cancel();

    /// <summary>The order in which results are reported: nothing added first, then warnings.</summary>
    private static int Order(BulkAddOutcome outcome) => outcome switch
    {
        BulkAddOutcome.Failed => 0,
        BulkAddOutcome.AddedWithWarnings => 1,
        BulkAddOutcome.NotStarted => 2,
        BulkAddOutcome.SameAsExisting => 3,
        BulkAddOutcome.AlreadyListed => 4,
        _ => 5
    };

    /// <summary>What a result is reported as.</summary>
    private static string OutcomeText(BulkAddResult r) => r.Outcome switch
    {
        BulkAddOutcome.Added => "Added",
        BulkAddOutcome.AddedWithWarnings => "Added, with a note",
        BulkAddOutcome.AlreadyListed => "Already in the list",
        BulkAddOutcome.SameAsExisting => "Already shown",
        BulkAddOutcome.Failed => r.LoginRefused ? "Login refused" : "Could not be read",
        _ => "Not tried"
    };
}
