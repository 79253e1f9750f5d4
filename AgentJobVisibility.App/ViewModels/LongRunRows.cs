/*
 * Holds display rows for two tables: one for each long run of a job, one for each job's run-time
 * baseline. Every property is init-only, so a row is fixed once built, and most values arrive
 * already formatted as strings for the view to show as they are. Brushes fall back to palette
 * defaults when a row is built without them.
 */
using System;
using System.Windows.Media;

using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.ViewModels;

using AgentJobVisibility.App.Converters;

public sealed class LongRunRow
{
    public JobKey Key { get; init; }
    public long InstanceId { get; init; }
    public string Severity { get; init; } = "";
    public Brush SeverityBrush { get; init; } = Palette.Transparent;
    public Brush SeverityBorder { get; init; } = Palette.Gray;
    public string Server { get; init; } = "";
    public string Job { get; init; } = "";
    public string Took { get; init; } = "";
    public string Typical { get; init; } = "";
    public string Ratio { get; init; } = "";
    public string Outcome { get; init; } = "";
    public Brush OutcomeBrush { get; init; } = Palette.Gray;
    public DateTime Start { get; init; }
    /// <summary>
    /// Formatted from Start on each read with the current culture's short day and month names, and
    /// with no year.
    /// </summary>
    public string Started => Start.ToString("ddd d MMM HH:mm");
}

public sealed class BaselineRow
{
    public JobKey Key { get; init; }
    public string Server { get; init; } = "";
    public string Job { get; init; } = "";
    public int Runs { get; init; }
    public string Median { get; init; } = "";
    public string P95 { get; init; } = "";
    public string Longest { get; init; } = "";
    public string LongAfter { get; init; } = "";
    public string Trend { get; init; } = "";
    public string LastRun { get; init; } = "";
    public string Note { get; init; } = "";
    public string VsOthers { get; init; } = "";
    public Brush VsOthersBrush { get; init; } = Palette.Gray;
}
