/*
 * Filters the candidate list by typed text: a candidate stays visible when its server, group,
 * source or status contains the trimmed filter, ignoring case.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentJobVisibility.App.ViewModels;

public partial class ImportViewModel
{
    /// <summary><see cref="Candidates"/>, filtered by <see cref="Filter"/>.</summary>
    public ICollectionView CandidatesView { get; }

    private bool Matches(ImportCandidate c)
    {
        // Trimmed, so a filter of only spaces shows every candidate.
        string filter = Filter.Trim();
        // A candidate without a group never matches on the group.
        return filter.Length == 0
               || c.Server.Contains(filter, StringComparison.OrdinalIgnoreCase)
               || (c.Group?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false)
               || c.Source.Contains(filter, StringComparison.OrdinalIgnoreCase)
               || c.Status.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }

    [ObservableProperty] private string _filter = "";
}
