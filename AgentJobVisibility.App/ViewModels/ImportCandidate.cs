using System.Collections.Generic;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using AgentJobVisibility.Core.Import;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>
/// One checkbox in the Import SQL Job Servers list.
/// </summary>
public partial class ImportCandidate : ObservableObject
{
    /// <summary>
    /// Set only while FoundAgain ticks the box itself, so OnIsSelectedChanged does not take that
    /// tick as the user's choice.
    /// </summary>
    private bool tickingForSource;

    public ImportCandidate(ImportedServer server, string shownAs, WorkspaceMatch match)
    {
        Server = server.Server;
        Key = server.Key;
        Keys = new List<string> { server.Key };
        group = server.Group;
        Source = server.Source;
        Detail = server.Detail ?? "";
        // A new server never carries a shown name, whatever was passed in.
        ShownAs = match == WorkspaceMatch.None ? null : shownAs;
        Match = match;
        Suggested = server.Suggested;
        // Only a new, suggested server starts ticked. Setting the field skips OnIsSelectedChanged,
        // so TouchedByUser stays false.
        isSelected = match == WorkspaceMatch.None && server.Suggested;
    }

    public string Server { get; }
    public string Key { get; }

    /// <summary>
    /// The keys of every worksheet entry that came back to this server.
    /// </summary>
    public List<string> Keys { get; }

    public string Source { get; private set; }
    public string Detail { get; }

    /// <summary>The name the list already shows this server as; null for a new server.</summary>
    public string? ShownAs { get; }

    public WorkspaceMatch Match { get; }
    public bool IsNew => Match == WorkspaceMatch.None;

    /// <summary>
    /// A server already in the list has no checkbox - there is nothing to tick.
    /// </summary>
    public bool CanSelect => Match != WorkspaceMatch.Listed;

    public string Status => Match switch
    {
        WorkspaceMatch.None => "new",
        WorkspaceMatch.Listed => "already in the list",
        _ => $"probably {ShownAs} (already shown)",
    };

    [ObservableProperty] private string group;

    /// <summary>
    /// True for a server suggested by the import.
    /// </summary>
    public bool Suggested { get; private set; }

    /// <summary>
    /// True once the user ticks or unticks the server by hand - from then on
    /// nothing overrules that choice.
    /// </summary>
    public bool TouchedByUser { get; private set; }

    [ObservableProperty] private bool isSelected;

    /// <summary>
    /// The same server from another worksheet: keys and sources widen.
    /// Where nothing else decides, a newly suggested new server ticks itself.
    /// </summary>
    public bool FoundAgain(ImportedServer server)
    {
        if (!Keys.Contains(server.Key))
        {
            Keys.Add(server.Key);
        }

        AlsoFoundIn(server.Source);
        // The first non-blank group found is kept; later worksheets only fill a blank one.
        if (string.IsNullOrWhiteSpace(Group) && !string.IsNullOrWhiteSpace(server.Group))
        {
            Group = server.Group;
        }

        // Returns true only when this call ticked the box. A server already suggested, or not
        // suggested now, changes nothing more.
        if (!server.Suggested || Suggested)
        {
            return false;
        }

        Suggested = true;
        // Suggested stays true even when the box is left as it is.
        if (!IsNew || TouchedByUser || IsSelected)
        {
            return false;
        }

        tickingForSource = true;
        IsSelected = true;
        tickingForSource = false;
        return true;
    }

    private void AlsoFoundIn(string source)
    {
        // Source is a ", "-joined list compared case-insensitively, so "Sheet" after "sheet" adds
        // nothing.
        if (Source.Split(", ").Contains(source, System.StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        Source = Source + ", " + source;
        // Source has a plain private setter, so the change is raised here.
        OnPropertyChanged(nameof(Source));
    }

    partial void OnIsSelectedChanged(bool value)
    {
        if (!tickingForSource)
        {
            TouchedByUser = true;
        }
    }
}
