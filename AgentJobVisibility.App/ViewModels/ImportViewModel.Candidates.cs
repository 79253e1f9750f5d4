using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentJobVisibility.App.ViewModels;

public partial class ImportViewModel
{
    /// <summary>The outcome of the last adding, per server.</summary>
    public ObservableCollection<ImportResultRow> Results { get; } = [];

    /// <summary>
    /// False while Results is empty, true once any server has a row.
    /// </summary>
    public bool HasResults => Results.Count > 0;

    [ObservableProperty] private string _resultSummary = "";
}
