/*
 * One immutable row describing a job that is currently running, with values set once through init
 * properties and mostly preformatted as text for display.
 */
using System.Windows.Media;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.ViewModels;

public sealed class RunningRow
{
    public JobKey Key { get; init; }
    public DateTime Started { get; init; }
    public string Status { get; init; } = "";
    public int Rank { get; init; }
    /// <summary>
    /// Falls back to the gray palette brush when no brush is given.
    /// </summary>
    public Brush Brush { get; init; } = Converters.Palette.Gray;
    public string Server { get; init; } = "";
    public string Job { get; init; } = "";
    public string StartedText { get; init; } = "";
    public string RunningFor { get; init; } = "";
    public string Typical { get; init; } = "";
    public string LongAfter { get; init; } = "";
    public string Ratio { get; init; } = "";
    public string CurrentStep { get; init; } = "";
}
