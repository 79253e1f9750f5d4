using System.Collections.ObjectModel;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core.Import;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentJobVisibility.App.ViewModels;

public partial class ImportViewModel
{
    /// <summary>The servers that were read, and whether each shall be added.</summary>
    public ObservableCollection<ImportCandidate> Candidates { get; } = [];

    [NotifyPropertyChangedFor(nameof(AddText)), NotifyCanExecuteChangedFor(
        nameof(ReadListCommand), nameof(ReadCentralManagementServerCommand), nameof(ReadRegisteredServersCommand),
        nameof(FindOnNetworkCommand), nameof(FindRelatedCommand),
        nameof(AddCommand), nameof(CancelRunCommand))]
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private double _progress;

    /// <summary>How far adding has come.</summary>
    [ObservableProperty] private string _progressText = "";

    public bool HasCandidates => Candidates.Count > 0;

    /// <summary>
    /// Adds the servers not yet listed to <see cref="Candidates"/>; returns
    /// how many were new and, in <paramref name="ticked"/>, how many listed
    /// ones were ticked again.
    /// </summary>
    private int Merge(IEnumerable<ImportedServer> found, out int ticked)
    {
        // The servers are walked twice, once for the index and once in the loop, so a lazy
        // sequence is read only once.
        IReadOnlyCollection<ImportedServer> servers = found as IReadOnlyCollection<ImportedServer> ?? found.ToList();
        // The index sees every key already held and every key arriving, so Same can compare names
        // from either side.
        var names = new ServerNameIndex(Candidates.SelectMany(c => c.Keys).Concat(servers.Select(s => s.Key)));
        int added = 0;
        ticked = 0;
        foreach (ImportedServer server in servers)
        {
            string key = server.Key;
            // All of a candidate's keys are checked, so the same server under another worksheet's
            // key joins that candidate. A server repeated within found merges with the one added
            // earlier in this loop.
            ImportCandidate? existing = Candidates.FirstOrDefault(c => c.Keys.Any(k => names.Same(k, key)));
            if (existing != null)
            {
                if (existing.FoundAgain(server)) ticked++;
            }
            else
            {
                (string? shownAs, WorkspaceMatch match) = ShownAs(key);
                var candidate = new ImportCandidate(server, shownAs, match);
                // Each new candidate reports its own tick changes, so the count and the Add button
                // follow.
                candidate.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ImportCandidate.IsSelected)) SelectionChanged();
                };
                Candidates.Add(candidate);
                added++;
            }
        }
        // New candidates set their first tick without notifying, so the totals are refreshed once
        // here.
        SelectionChanged();
        OnPropertyChanged(nameof(HasCandidates));
        return added;
    }

    /// <summary>Under which name the workspace already shows the server, and how sure that is.</summary>
    private (string? Name, WorkspaceMatch Match) ShownAs(string key)
    {
        string? probable = null;
        foreach (ServerSession session in _main.Workspace.Servers)
        {
            // A contained session's own server name is not used; reported stays null then, as it
            // does with no snapshot.
            string? reported = session.Snapshot is { IsContainedSession: false } snapshot
                ? ServerNameKey.Of(snapshot.ServerName) : null;
            WorkspaceMatch match = ImportRules.Match(key, ServerNameKey.Of(session.Connection.Server), reported);
            // A Listed match ends the search at once. Only the first Probably match is kept, so a
            // later Listed still wins.
            if (match == WorkspaceMatch.Listed) return (session.DisplayName, match);
            if (match == WorkspaceMatch.Probably && probable == null) probable = session.DisplayName;
        }
        return probable != null ? (probable, WorkspaceMatch.Probably) : (null, WorkspaceMatch.None);
    }

    /// <summary>Applies the filter to <see cref="CandidatesView"/>.</summary>
    partial void OnFilterChanged(string value) => CandidatesView.Refresh();

    /// <summary>Refreshes what depends on which candidates are ticked.</summary>
    private void SelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionText));
        OnPropertyChanged(nameof(AddText));
        AddCommand.NotifyCanExecuteChanged();
    }
}
