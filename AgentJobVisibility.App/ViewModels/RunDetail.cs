using System.Collections.Generic;
using AgentJobVisibility.App.Controls;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>
/// The full text of one run for the detail dialog.
/// </summary>
public sealed class RunDetail
{
    /// <summary>
    /// Every text defaults to empty so that bindings and Headline never see null.
    /// </summary>
    public string Server { get; init; } = "";
    public string Job { get; init; } = "";
    public string Started { get; init; } = "";
    public string Took { get; init; } = "";
    public string Outcome { get; init; } = "";
    /// <summary>How the run came about.</summary>
    public string Origin { get; init; } = "";
    /// <summary>One line with job, start, duration and outcome.</summary>
    public string Headline => $"{Job} · {Started} · {Took} · {Outcome}";
    public string Message { get; init; } = "";
    public IReadOnlyList<StepDetailRow> Steps { get; init; } = [];
    /// <summary>
    /// This selects the legend mark shown for the run.
    /// </summary>
    public BeadLegendKind Mark { get; init; }
    /// <summary>
    /// An empty message counts as no message.
    /// </summary>
    public bool HasMessage => Message.Length > 0;
    /// <summary>The run this belongs to.</summary>
    public JobKey Key { get; init; }
}
