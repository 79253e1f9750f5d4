/*
 * Gathers server names from several sources into one candidate list, and adds the ticked ones to
 * the workspace. The sources are the text box or a file, a Central Management Server, the
 * registered servers file of SSMS, a network broadcast, and the availability groups of servers
 * already shown. Each reading command hands its names to Merge, which adds only names not yet
 * listed. The asynchronous sources go through SearchAsync, which sets IsSearching, owns the
 * cancellation source that CancelSearch uses, and reports counts or errors through Say. NotBusy
 * keeps reading and adding from overlapping.
 */
using System.IO;
using System.Windows.Data;
using System.Xml;
using AgentJobVisibility.App.Models;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.App.Views;
using AgentJobVisibility.Core.Import;
using AgentJobVisibility.Core.Msdb;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>
/// Adding servers from a list, from the registered servers of SQL Server
/// Management Studio, from a management server, from the network, or from
/// the servers already shown.
/// </summary>
public partial class ImportViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    /// <summary>
    /// The cancellation source of the search in progress; a finishing search clears it only while
    /// it is still its own.
    /// </summary>
    private CancellationTokenSource? _search;

    /// <summary>Which source of server names is shown.</summary>
    [ObservableProperty] private ImportSource _source;

    /// <summary>What the last read reported.</summary>
    [ObservableProperty] private string? _sourceMessage;

    /// <summary>Whether <see cref="SourceMessage"/> reports a failure.</summary>
    [ObservableProperty] private bool _sourceFailed;

    /// <summary>Busy reading a source.</summary>
    [NotifyCanExecuteChangedFor(
        nameof(ReadListCommand), nameof(ReadCentralManagementServerCommand), nameof(ReadRegisteredServersCommand),
        nameof(FindOnNetworkCommand), nameof(FindRelatedCommand),
        nameof(AddCommand), nameof(CancelSearchCommand))]
    [ObservableProperty] private bool _isSearching;

    /// <summary>
    /// CandidatesView is the default view of Candidates, filtered by Matches; OnFilterChanged
    /// refreshes it. The registered servers file is looked up once here, so RegisteredServersFile
    /// does not change while this view model lives.
    /// </summary>
    public ImportViewModel(MainViewModel main)
    {
        _main = main;
        // The authentication starts at the first mode offered.
        _authentication = AuthenticationModes[0];
        CandidatesView = CollectionViewSource.GetDefaultView(Candidates);
        CandidatesView.Filter = o => o is ImportCandidate c && Matches(c);
        RegisteredServersFile = SsmsRegisteredServers.FindFile();
    }

    /// <summary>No reading or adding at the same time.</summary>
    private bool NotBusy => !IsSearching && !IsRunning;

    // ---------------------------------------------------------------- A list

    /// <summary>The text box of server names.</summary>
    [ObservableProperty] private string _listText = "";

    /// <summary>Opens a file of server names.</summary>
    [RelayCommand]
    private void OpenListFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open a list of servers",
            Filter = "Server lists (*.txt;*.csv;*.tsv;*.regsrvr;*.xml)|*.txt;*.csv;*.tsv;*.regsrvr;*.xml|All files (*.*)|*.*"
        };
        // A cancelled dialog leaves the list and the message untouched.
        if (dialog.ShowDialog() != true) return;

        try
        {
            string text = ServerListParser.Decode(File.ReadAllBytes(dialog.FileName));
            // An export of registered servers is read as such.
            if (SsmsRegisteredServers.LooksLikeRegisteredServers(text))
            {
                // Every server from the export gets the same source label.
                List<ImportedServer> found = [.. SsmsRegisteredServers.Parse(System.Xml.Linq.XDocument.Parse(text))
                    .Servers.Select(s => s with { Source = "Exported registered servers" })];
                int added = Merge(found, out int ticked);
                // Reported as a failure when the export holds no server.
                Say(Found(found.Count, added, ticked), found.Count == 0);
                return;
            }
            // Anything else is shown without its secrets and read as a list.
            ListText = ServerListParser.WithoutSecrets(text);
            // Called directly rather than through ReadListCommand, so its NotBusy check is not
            // applied here.
            ReadList();
        }
        catch (XmlException ex)
        {
            // Parsing the export is where invalid XML surfaces; the line and position point into
            // the file.
            Say($"Could not read {Path.GetFileName(dialog.FileName)}: it looks like an export of registered servers, but it is not valid XML (line {ex.LineNumber}, position {ex.LinePosition}).", true);
        }
        catch (Exception ex)
        {
            Say("Could not read " + Path.GetFileName(dialog.FileName) + ": " + ex.Message, true);
        }
    }

    /// <summary>Reads the text box as a list of server names.</summary>
    [RelayCommand(CanExecute = nameof(NotBusy))]
    private void ReadList()
    {
        ServerListResult result = ServerListParser.Parse(ListText, "List");
        int added = Merge(result.Servers, out int ticked);

        // Distinct messages are ordered so that those saying a server may be missing come first
        // (false sorts before true), and at most three are shown. The count, however, is of all
        // skipped lines: 5 skipped lines with 4 distinct messages reads "5 line(s) to look at:"
        // with three messages and "; …".
        var skipped = result.Skipped.Distinct().OrderBy(message => !ServerListParser.SaysAServerMayBeMissing(message))
            .ToList();
        string note = result.Skipped.Count == 0 ? ""
            : $" {result.Skipped.Count} line(s) to look at: {string.Join("; ", skipped.Take(3))}{(skipped.Count > 3 ? "; …" : "")}";
        Say(Found(result.Servers.Count, added, ticked) + note, result.Servers.Count == 0);
    }

    // -------------------------------------------------- A management server

    /// <summary>The management server to read.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CentralManagementServerText)),
     NotifyCanExecuteChangedFor(nameof(ReadCentralManagementServerCommand))]
    private ConnectionInfo? _centralManagementServer;

    /// <summary>
    /// Shows the server and how it authenticates, or a prompt while none is chosen.
    /// </summary>
    public string CentralManagementServerText => CentralManagementServer is { } c
        ? c.Server + " (" + c.AuthenticationDisplay + ")" : "No server chosen yet";

    /// <summary>Chooses a management server.</summary>
    [RelayCommand]
    private void ChooseCentralManagementServer()
    {
        // The dialog starts from a copy of the current server, or from an empty connection; a
        // cancelled dialog changes nothing.
        var start = CentralManagementServer?.Clone() ?? new ConnectionInfo();
        if (ConnectionDialog.Show(_main.Owner, start, _main) is { } chosen)
        {
            CentralManagementServer = chosen;
        }
    }

    private bool CanReadCentralManagementServer => NotBusy && CentralManagementServer != null;

    /// <summary>Reads the registered servers the server knows about.</summary>
    [RelayCommand(CanExecute = nameof(CanReadCentralManagementServer))]
    private Task ReadCentralManagementServerAsync()
    {
        // CanExecute requires a chosen server, so the null-forgiving operator holds here.
        var connection = CentralManagementServer!;
        return SearchAsync("Reading the registered servers of " + connection.Server + "…",
            ct => ServerImports.ReadCentralManagementServerAsync(
                connection.BuildConnectionString(), connection.Server, "CMS " + connection.Server, ct),
            "This server has no registered Database Engine servers.",
            ex => ex is Microsoft.Data.SqlClient.SqlException { Number: 229 or 230 }
                ? "This login may not read the registered servers of " + connection.Server + ": it needs the msdb role ServerGroupReaderRole there."
                : null);
    }

    // ---------------------------------------------- The file of SSMS itself

    /// <summary>
    /// The file the version of SQL Server Management Studio for this Windows
    /// user saved the registered servers to, if any.
    /// </summary>
    public string? RegisteredServersFile { get; }

    public bool HasRegisteredServersFile => RegisteredServersFile != null;

    /// <summary>
    /// The date of the last write is shown as day, short month and year.
    /// </summary>
    public string RegisteredServersFileText => RegisteredServersFile is { } path
        ? $"Found: {Path.GetFileName(path)} (last changed {File.GetLastWriteTime(path):d MMM yyyy})"
        : "No registered servers file of SQL Server Management Studio was found for this Windows user.";

    private bool CanReadRegisteredServers => NotBusy && HasRegisteredServersFile;

    /// <summary>Reads the file of SQL Server Management Studio.</summary>
    [RelayCommand(CanExecute = nameof(CanReadRegisteredServers))]
    private async Task ReadRegisteredServersAsync()
    {
        // Filled inside the search delegate and read once SearchAsync returns; it stays empty
        // unless the file was read.
        IReadOnlyList<string> central = [];
        await SearchAsync("Reading the registered servers of SQL Server Management Studio…",
            async _ =>
            {
                // The file is read on a thread pool thread. The token is discarded, so cancelling
                // only ends the wait in SearchAsync.
                var file = await Task.Run(() => SsmsRegisteredServers.Read(RegisteredServersFile!));
                central = file.CentralManagementServers;
                return file.Servers.ToList();
            },
            "The registered servers file contains no Database Engine servers.");

        // SSMS also lists the management servers it knows; the first is
        // offered under “Management server”.
        if (central.Count > 0)
        {
            // Appended to the message SearchAsync has already set.
            SourceMessage += $" SSMS also knows {(central.Count == 1 ? "a Central Management Server" : $"{central.Count} Central Management Servers")}: {string.Join(", ", central)}. Read {(central.Count == 1 ? "it" : "them")} under “Management server”.";
            // A management server that is already chosen is kept.
            if (CentralManagementServer == null)
                CentralManagementServer = new ConnectionInfo { Server = central[0] };
        }
    }

    // ------------------------------------------------------------- A network

    /// <summary>Asks which SQL Servers announce themselves here.</summary>
    [RelayCommand(CanExecute = nameof(NotBusy))]
    private Task FindOnNetworkAsync() => SearchAsync(
        "Asking which SQL Servers announce themselves on this network segment (this can take up to half a minute)…",
        NetworkDiscovery.FindAsync,
        "No SQL Server answered. Only instances on this network segment with the SQL Server Browser service running answer; servers behind a router or firewall, and most default instances, do not.");

    // ----------------------------------------------------- Related servers

    private bool CanFindRelated => NotBusy && _main.Workspace.Servers.Any(s => s.Snapshot is { HadrEnabled: true });

    /// <summary>
    /// Asks the servers in the workspace for the replicas and listeners of
    /// their availability groups.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanFindRelated))]
    private Task FindRelatedAsync()
    {
        // Only servers whose last snapshot reports HADR enabled are candidates for asking.
        IReadOnlyList<ServerSession> sessions = [.. _main.Workspace.Servers.Where(s => s.Snapshot is { HadrEnabled: true })];
        // Servers that need a password, show an error, or last failed at the
        // login are not asked.
        List<ServerSession> asked = [.. sessions.Where(s => !s.NeedsPassword && !s.HasError && !s.Data.LastFailureWasLogin)];
        // Counted so that the message can tell skipped servers apart from those that failed.
        int notAsked = sessions.Count - asked.Count;
        int failed = 0;
        string? firstFailure = null;

        // The text for nothing found and the note are lambdas evaluated after the search, so they
        // see the final failed and firstFailure. With 5 such servers, 1 needing a password and 2
        // of the 4 asked failing, nothing found reads "The servers that answered report no
        // availability group replicas or listeners. 2 of 4 server(s) could not be asked (the
        // first: …); 1 server(s) were not asked because their last read failed."
        return SearchAsync("Asking the servers in the workspace for the replicas and listeners of their availability groups…",
            async ct =>
            {
                var found = new List<ImportedServer>();
                // Servers are asked eight at a time. Each batch is awaited before the next starts,
                // and cancellation is checked between batches.
                foreach (ServerSession[] batch in asked.Chunk(8))
                {
                    ct.ThrowIfCancellationRequested();
                    List<ImportedServer>[] each = await Task.WhenAll(batch.Select(async s =>
                    {
                        // A failing server adds no names; it is counted, and the text of the first
                        // failure is kept.
                        try { return await ServerImports.ReadRelatedServersAsync(s.Connection.BuildConnectionString(), "via " + s.DisplayName, ct); }
                        catch (Exception ex) when (ex is not OperationCanceledException && !ct.IsCancellationRequested)
                        {
                            // Interlocked, because the servers of a batch run concurrently;
                            // CompareExchange sets firstFailure only while it is still null.
                            Interlocked.Increment(ref failed);
                            Interlocked.CompareExchange(ref firstFailure, s.DisplayName + ": " + Core.Diagnostics.ExceptionDetail.Short(ex), null);
                            return new List<ImportedServer>();
                        }
                    }));
                    found.AddRange(each.SelectMany(l => l));
                }
                return found;
            },
            () => (asked.Count == 0 ? "No server with availability groups could be asked."
                : failed == asked.Count ? "None of the servers could be asked."
                : failed + notAsked > 0 ? "The servers that answered report no availability group replicas or listeners."
                : "The servers in the workspace report no availability group replicas or listeners.") + Note(),
            note: Note);

        // Empty when every asked server answered and none was skipped; otherwise a sentence with a
        // leading space.
        string Note()
        {
            List<string> notes = [];
            if (failed > 0) notes.Add($"{failed} of {asked.Count} server(s) could not be asked (the first: {firstFailure})");
            if (notAsked > 0) notes.Add($"{notAsked} server(s) were not asked because their last read failed");
            return notes.Count == 0 ? "" : " " + string.Join("; ", notes) + ".";
        }
    }

    /// <summary>What finding related servers does, or why it cannot.</summary>
    public string RelatedText => CanFindRelated
        ? "Asks every server in the workspace that has Always On enabled for the replicas and listeners of its availability groups. Listeners are listed but not ticked: a listener shows the jobs of the replica it leads to."
        : "No server in the workspace has Always On availability groups enabled.";

    // ------------------------------------------------------------- Shared

    /// <summary>Busy reading, with cancel.</summary>
    private Task SearchAsync(string busyText, Func<CancellationToken, Task<List<ImportedServer>>> search,
        string empty, Func<Exception, string?>? explain = null) =>
        SearchAsync(busyText, search, () => empty, explain);

    /// <summary>As above, with the text for nothing found and a note worked out afterwards.</summary>
    private async Task SearchAsync(string busyText, Func<CancellationToken, Task<List<ImportedServer>>> search,
        Func<string> empty, Func<Exception, string?>? explain = null, Func<string>? note = null)
    {
        // Setting IsSearching disables every reading command and Add, and enables CancelSearch.
        IsSearching = true;
        Say(busyText, false);
        // Kept both in the field and in a local: CancelSearch reaches it through the field, and
        // the catch and finally blocks use the local.
        CancellationTokenSource stop = _search = new CancellationTokenSource();

        try
        {
            // WaitAsync ends the wait on cancellation even when the search itself ignores the
            // token.
            List<ImportedServer> found = await search(stop.Token).WaitAsync(stop.Token);
            int added = Merge(found, out int ticked);
            // empty is called only when nothing was found, and note only when something was.
            Say(found.Count == 0 ? empty() : Found(found.Count, added, ticked) + note?.Invoke(), found.Count == 0);
        }
        catch (Exception) when (stop.IsCancellationRequested)
        {
            // Any exception thrown once a cancel was requested counts as stopped; no names are
            // merged.
            Say("Stopped. Nothing was added to the list.", false);
        }
        catch (Exception ex)
        {
            // The caller's explanation wins. Otherwise a SqlException is worded by
            // AgentReader.Explain, and anything else shows its own message.
            string? message = explain?.Invoke(ex);
            if (message == null)
                message = ex is Microsoft.Data.SqlClient.SqlException sql ? AgentReader.Explain(sql) : ex.Message;
            Say(message, true);
        }
        finally
        {
            // Clears the field only if no later search has replaced it.
            if (ReferenceEquals(_search, stop)) _search = null;
            IsSearching = false;
        }
    }

    /// <summary>
    /// Enabled only while a search runs.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsSearching))]
    private void CancelSearch() => _search?.Cancel();

    /// <summary>
    /// With 10 found, 7 new and 2 ticked again, this reads "10 server(s) found, 7 new in the list.
    /// 2 that were listed but not ticked are ticked now."
    /// </summary>
    private static string Found(int found, int added, int ticked) =>
        (found == 0 ? "No server names found." : added == found ? $"{found} server(s) found."
            : $"{found} server(s) found, {added} new in the list.")
        + (ticked > 0 ? $" {ticked} that were listed but not ticked are ticked now." : "");

    /// <summary>What <paramref name="message"/> says, and whether it is a problem.</summary>
    private void Say(string? message, bool failed)
    {
        // The message and its failure flag are always set together, so the shown text and its
        // style agree.
        SourceMessage = message;
        SourceFailed = failed;
    }
}
