using System.Collections.ObjectModel;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core.Import;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>One row of the import's outcome: a server, what became of it, and whether it is a problem.</summary>
public sealed record ImportResultRow(string Server, string Outcome, string Detail, bool IsProblem)
{
    /// <summary>
    /// Only Failed and NotStarted count as problems; every added or already-present outcome does
    /// not.
    /// </summary>
    public ImportResultRow(BulkAddResult result, string outcomeText)
        : this(result.Server, outcomeText, result.Detail, result.Outcome is BulkAddOutcome.Failed or BulkAddOutcome.NotStarted) { }
}

internal static class CollectionExtensions
{
    /// <summary>Removes every item that matches; returns how many went.</summary>
    public static int RemoveWhere<T>(this ObservableCollection<T> items, Func<T, bool> match)
    {
        // Taken into a list first, because removing from the collection while Where still walks it
        // would throw.
        var gone = items.Where(match).ToList();
        foreach (var item in gone) items.Remove(item);
        return gone.Count;
    }
}
