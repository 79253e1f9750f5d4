using AgentJobVisibility.App.Controls;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>One step's record inside an expanded run.</summary>
public sealed class StepDetailRow
{
    /// <summary>
    /// This is the step number within its job.
    /// </summary>
    public int StepId { get; init; }
    public string Name { get; init; } = "";
    public string Outcome { get; init; } = "";
    public string Started { get; init; } = "";
    public string Took { get; init; } = "";
    /// <summary>How often the step retried before its final outcome; zero when it did not.</summary>
    public int Retries { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so bindings always get a string.
    /// </summary>
    public string Message { get; init; } = "";
    public BeadLegendKind Mark { get; init; }
}
