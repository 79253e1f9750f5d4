using AgentJobVisibility.App.Controls;
using AgentJobVisibility.App.Services;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>
/// One row in the timeline's bucket drill-down list — a historical run that
/// happened to start inside the clicked slot. <see cref="Run"/> /
/// <see cref="Index"/> are internal: only "open this run's log" needs them.
/// </summary>
public sealed class BucketRunRow
{
    internal LocalRun Run      { get; init; }
    /// <summary>
    /// The bead's position in its row. The footer compares it with the selected mark's index to
    /// find the mark's own run in the list.
    /// </summary>
    internal int      Index    { get; init; }
    public BeadLegendKind Mark { get; init; }
    public string Job          { get; init; } = "";
    public string Started      { get; init; } = "";
    public string Took         { get; init; } = "";
    public string Outcome      { get; init; } = "";
}
