/*
 * Builds the rows and the one-line summary of the Servers list from the workspace's server
 * sessions. The constructor hooks changes to the server collection, to the workspace's "Stale" and
 * IncludedCount properties and to the main view model's server filter, and each of these calls
 * Invalidate. Recalculate then counts every server for the summary, but adds rows only for servers
 * that pass the server filter and the attention toggle. It sorts the rows worst state first,
 * replaces the list as a whole, and then restores the selection and picked zone for the same
 * session.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.Core;
using AgentJobVisibility.App.Services;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>
/// One line of the Servers list.
/// </summary>
public sealed class ServerRow
{
    /// <summary>
    /// The session this row was built from: the row commands act on it, and the selection is
    /// restored after a rebuild by comparing sessions.
    /// </summary>
    public ServerSession Session { get; init; } = null!;

    public string Group { get; init; } = "";
    public string Server { get; init; } = "";
    /// <summary>
    /// Empty when the instance name equals the display name ignoring case, so the same name is not
    /// shown twice.
    /// </summary>
    public string Instance { get; init; } = "";

    public string State { get; init; } = "";

    /// <summary>For sorting: the ones that could not be read first, the ones left out last.</summary>
    public int StateRank { get; init; }
    public Brush StateBrush { get; init; } = Palette.Gray;

    public bool Included { get; init; }
    public string IncludedText => Included ? "✓" : "–";

    public string Version { get; init; } = "";
    /// <summary>For sorting: versions compared as numbers, not as text.</summary>
    public Version? VersionSort { get; init; }

    /// <summary>
    /// These four counts are null, not zero, when the session has no data or withholds its numbers;
    /// the sort treats a null Failed as 0.
    /// </summary>
    public int? Jobs { get; init; }
    public int? Running { get; init; }
    public int? TooLong { get; init; }
    public int? Failed { get; init; }

    public DateTime? LastRead { get; init; }
    public string Roles { get; init; } = "";
    public string Notes { get; init; } = "";
    public bool NeedsAttention { get; init; }
}

/// <summary>
/// <see cref="WorkspaceView.Servers"/> — every server in the workspace.
///
/// The question is: did it read, is it current, is it safe to believe what it says, and when it
/// could not, why not.
/// </summary>
public partial class ServersViewModel : WorkspaceViewModel
{
    [ObservableProperty]
    private IReadOnlyList<ServerRow> _rows = Array.Empty<ServerRow>();

    [ObservableProperty]
    private ServerRow? _selectedRow;

    /// <summary>The zone picked for the selected server, kept across polls until it is used.</summary>
    [ObservableProperty]
    private string? _pickedZone;
    /// <summary>
    /// The zone is reset only when the selected session changes, so selecting a new row for the
    /// same session keeps the pick.
    /// </summary>
    partial void OnSelectedRowChanged(ServerRow? oldValue, ServerRow? newValue)
    {
        if (oldValue?.Session != newValue?.Session) PickedZone = newValue?.Session.TimeZoneOverride;
    }

    [ObservableProperty]
    private string _summary = "";

    /// <summary>The Group column is only worth space when any server has a group.</summary>
    [ObservableProperty]
    private bool _showGroup;

    /// <summary>Shows only the servers that need attention.</summary>
    [ObservableProperty]
    private bool _onlyAttention;
    partial void OnOnlyAttentionChanged(bool value) => Invalidate();

    public ServersViewModel(MainViewModel main) : base(main)
    {
        main.Workspace.Servers.CollectionChanged += (_, _) => Invalidate();
        main.Workspace.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "Stale" or nameof(WorkspaceService.IncludedCount)) Invalidate();
        };
        main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ServerFilter)) Invalidate();
        };
    }

    protected override void Recalculate(WorkspaceSnapshot s)
    {
        var all = Main.Workspace.Servers;
        var rows = new List<ServerRow>(all.Count);

        // One pass over the servers for both the counts and the rows.
        int reading = 0, problems = 0, notice = 0, excluded = 0, overLimit = 0;
        // These totals come from the snapshot, not from the shown rows, so the filter does not
        // change them.
        int jobsRunning = s.Running.Count;
        int longInSnapshot = DurationBaselines.FindLongRuns(s.Running, s.Baselines).Count;
        int failed = s.NotableBetween(s.Now.AddDays(-1), s.Now.AddDays(1), null)
                      .Count(n => n.Item1.Run.Outcome == RunOutcome.Failed);

        foreach (var sv in all)
        {
            bool hasData = sv.HasData;

            // Each server falls into exactly one of these four counts, taken in this order: an
            // excluded server that is also over its limit counts only as excluded.
            if (!sv.Included) excluded++;
            else if (sv.OverLimit) overLimit++;
            else if (hasData && !sv.HasError) reading++;
            else problems++;

            // Counted apart from the buckets above, so a read server with warnings is both read
            // and noted.
            if (sv.IsRead && sv.HasWarnings) notice++;

            // Filtered only after counting, so the summary still covers servers that are not
            // shown.
            if (!Main.MatchesServer(sv)) continue;

            string stateLabel;
            int rank;
            Brush brush;
            // The first matching case wins: rank 0 is the most urgent, and rank 5 (not included or
            // unlicensed) sorts last. A server that has data but whose refresh failed reaches
            // IsStale and gets rank 2.
            if (!sv.Included)
            {
                stateLabel = "Not included";
                rank = 5;
                brush = Palette.Gray;
            }
            else if (sv.OverLimit)
            {
                stateLabel = "Needs a license";
                rank = 5;
                brush = Palette.Gray;
            }
            else if (sv.NeedsPassword)
            {
                stateLabel = "Password needed";
                rank = 0;
                brush = Palette.Gray;
            }
            else if (!hasData && sv.HasError)
            {
                stateLabel = "Could not be read";
                rank = 0;
                brush = Palette.Red;
            }
            else if (!hasData)
            {
                stateLabel = sv.IsLoading ? "Reading…" : "Not read yet";
                rank = 1;
                brush = Palette.Gray;
            }
            else if (sv.IsStale)
            {
                stateLabel = $"Data from {sv.Data.LastLoaded:HH:mm}, refresh failed";
                rank = 2;
                brush = Palette.Amber;
            }
            else if (sv.HasWarnings)
            {
                stateLabel = "Read, with a note";
                rank = 3;
                brush = Palette.Amber;
            }
            else
            {
                stateLabel = "Read";
                rank = 4;
                brush = Palette.Green;
            }

            var warnings = sv.WarningLines;
            // The error wins over warnings; with three warnings and no error this gives "first
            // warning (and 2 more)".
            string detail = sv.Error
                ?? (warnings.Count == 0
                    ? ""
                    : warnings[0] + (warnings.Count > 1 ? $" (and {warnings.Count - 1} more)" : ""));

            // Only read servers can need attention: any state ranked 0 to 3, or any failed or
            // long-running job.
            bool attention = sv.IsRead && (rank <= 3 || sv.FailedCount > 0 || sv.LongRunningCount > 0);

            if (OnlyAttention && !attention) continue;

            ServerSnapshot? snap = sv.Snapshot;

            // The version text is "product version · short edition", and VersionSort is null when
            // the version does not parse.
            rows.Add(new ServerRow
            {
                Session = sv,
                Group = sv.Group ?? "",
                Server = sv.DisplayName,
                Instance = sv.ServerName is { } i && !i.Equals(sv.DisplayName, StringComparison.OrdinalIgnoreCase)
                    ? i : "",

                State = stateLabel,
                StateRank = rank,
                StateBrush = brush,

                Included = sv.Included,

                Version = snap == null ? "" : $"{snap.ProductVersion} · {ShortEdition(snap.Edition)}",
                VersionSort = snap != null && Version.TryParse(snap.ProductVersion, out var v) ? v : null,

                Jobs = !hasData || sv.NumbersWithheld ? null : sv.JobCount,
                Running = !hasData || sv.NumbersWithheld ? null : sv.RunningCount,
                TooLong = !hasData || sv.NumbersWithheld ? null : sv.LongRunningCount,
                Failed = !hasData || sv.NumbersWithheld ? null : sv.FailedCount,

                LastRead = sv.Data.LastLoaded,
                Roles = sv.RolesText,
                Notes = FirstLine(detail),
                NeedsAttention = attention,
            });
        }

        // Worst state first, then most failures, then by group and name.
        rows.Sort((a, b) =>
        {
            // Example: rank 0 sorts before rank 2; among equal ranks, 5 failures sort before 1,
            // then group and name decide, ignoring case.
            int c = a.StateRank.CompareTo(b.StateRank);
            if (c != 0) return c;
            c = (b.Failed ?? 0).CompareTo(a.Failed ?? 0);
            if (c != 0) return c;
            c = string.Compare(a.Group, b.Group, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.Compare(a.Server, b.Server, StringComparison.OrdinalIgnoreCase);
        });

        // Decided over all servers, not just the shown rows, so the column does not appear and
        // vanish with the filter.
        ShowGroup = all.Any(x => !string.IsNullOrWhiteSpace(x.Group));

        var parts = new List<string>
        {
            $"{all.Count} server{(all.Count == 1 ? "" : "s")}",
            $"{reading} read",
        };
        if (problems > 0) parts.Add($"{problems} not read or not current");
        if (excluded > 0) parts.Add($"{excluded} not included");
        if (overLimit > 0) parts.Add($"{overLimit} need{(overLimit == 1 ? "s" : "")} a license");
        if (notice > 0) parts.Add($"{notice} with a note");
        // Example: 3 running with 1 over its baseline gives "3 jobs running (1 past its norm)".
        parts.Add($"{jobsRunning} job{(jobsRunning == 1 ? "" : "s")} running"
                  + (longInSnapshot > 0 ? $" ({longInSnapshot} past its norm)" : ""));
        parts.Add($"{failed} failed run{(failed == 1 ? "" : "s")} in 24 hours");
        // Added only when the filter hides some servers.
        if (rows.Count != all.Count) parts.Add($"showing {rows.Count}");

        Summary = string.Join(" · ", parts);

        // The grid clears the selection (and with it the pick) when it gets new rows: the same server keeps its pick.
        var (selected, picked) = (SelectedRow?.Session, PickedZone);
        Rows = rows;
        // Null when the previous server is now filtered out.
        SelectedRow = selected == null ? null : rows.FirstOrDefault(r => r.Session == selected);
        // The pick is put back only when the same session was found again.
        if (selected != null && SelectedRow?.Session == selected) PickedZone = picked;
    }

    /// <summary>"Developer Edition (64-bit)" becomes "Developer".</summary>
    private static string ShortEdition(string edition)
    {
        // Needs cut > 0, so text that starts with " Edition" or lacks it comes back unchanged,
        // e.g. "Enterprise Evaluation Edition" gives "Enterprise Evaluation".
        int cut = edition.IndexOf(" Edition", StringComparison.OrdinalIgnoreCase);
        return cut > 0 ? edition[..cut] : edition;
    }

    /// <summary>The first line of the text, trimmed. Empty if none.</summary>
    private static string FirstLine(string text)
    {
        var t = text.Trim();
        // Example: "  Timed out\r\nretrying" gives "Timed out".
        int cut = t.IndexOfAny(['\r', '\n']);
        return cut >= 0 ? t[..cut].TrimEnd() : t;
    }

    [RelayCommand]
    private void Open(ServerRow? row)
    {
        // Opens the Jobs view limited to this server; a null row does nothing, as in the other row
        // commands.
        if (row != null) Main.ShowForServer(WorkspaceView.Jobs, row.Session);
    }

    [RelayCommand]
    private void ShowProblems(ServerRow? row)
    {
        // Same as Open but goes to the Problems view.
        if (row != null) Main.ShowForServer(WorkspaceView.Problems, row.Session);
    }

    [RelayCommand]
    private void Refresh(ServerRow? row)
    {
        if (row != null) row.Session.RefreshCommand.Execute(null);
    }

    [RelayCommand]
    private void Edit(ServerRow? row)
    {
        if (row != null) row.Session.EditCommand.Execute(null);
    }

    [RelayCommand]
    private void ToggleIncluded(ServerRow? row)
    {
        // Flips inclusion on the session itself.
        if (row != null) row.Session.Included = !row.Session.Included;
    }

    /// <summary>
    /// Reads the selected server's times in one of its time-zone candidates; null goes back to
    /// the zone worked out from its offset.
    /// </summary>
    [RelayCommand]
    private void SetTimeZone(string? zone)
    {
        // Does nothing without a selected row.
        if (SelectedRow is not { } row) return;
        row.Session.SetTimeZoneOverride(zone);
        // The session's override is set first, then the pick is recorded, and then the workspace
        // is saved with the new zone.
        PickedZone = zone;
        Main.Workspace.Save();
    }
}
