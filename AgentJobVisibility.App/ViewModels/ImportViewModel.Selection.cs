using AgentJobVisibility.Core.Import;
using CommunityToolkit.Mvvm.Input;

namespace AgentJobVisibility.App.ViewModels;

public partial class ImportViewModel
{
    /// <summary>
    /// Adding needs at least one ticked line and nothing running. A user name is required only
    /// while its box is shown, and a password only while its box is shown. Spaces alone pass as a
    /// password but not as a user name.
    /// </summary>
    private bool CanAdd => NotBusy && SelectedCount > 0
        && (!ShowUserName || !string.IsNullOrWhiteSpace(UserName))
        && (!ShowPassword || !string.IsNullOrEmpty(Password));

    /// <summary>How many of <see cref="Candidates"/> are ticked.</summary>
    public int SelectedCount => Candidates.Count(c => c.IsSelected);

    /// <summary>How many servers the selection is, and out of how many.</summary>
    public string SelectionText => Candidates.Count == 0 ? ""
        : $"{SelectedCount} of {Candidates.Count} ticked"
          + (Candidates.Count(c => c.Match == WorkspaceMatch.Listed) is int known and > 0 ? $" · {known} already in the list" : "")
          + (Candidates.Count(c => c.Match == WorkspaceMatch.Probably) is int probable and > 0 ? $" · {probable} probably shown already" : "");

    /// <summary>The text of the add button.</summary>
    public string AddText => IsRunning ? "Adding…"
        : SelectedCount == 1 ? "Add 1 server" : $"Add {SelectedCount} servers";

    [RelayCommand]
    private void SelectAll() => SetSelected(true);

    [RelayCommand]
    private void SelectNone() => SetSelected(false);

    /// <summary>Ticks or unticks the lines the filter shows.</summary>
    private void SetSelected(bool selected)
    {
        // The filtered view is copied to a list before any line changes. Ticking reaches only new
        // lines, and unticking reaches any line that can be selected.
        foreach (var candidate in CandidatesView.Cast<ImportCandidate>().ToList())
            if (selected ? candidate.IsNew : candidate.CanSelect) candidate.IsSelected = selected;
    }

    /// <summary>Empties <see cref="Candidates"/> and what the box below said.</summary>
    [RelayCommand]
    private void ClearCandidates()
    {
        // With the list empty the count is zero, so the selection text and add button are
        // refreshed, and HasCandidates separately.
        Candidates.Clear();
        SourceMessage = null;
        SelectionChanged();
        OnPropertyChanged(nameof(HasCandidates));
    }
}
