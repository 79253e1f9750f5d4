using System.Runtime.CompilerServices;
namespace AgentJobVisibility.Core;

/// <summary>
/// Tool deviations: the planned slots a job jumped over and the ad-hoc work the planned slots did
/// not absorb.
/// </summary>
public sealed class FoldDeviation
{
    /// <summary>The day a deviation is listed on: its plan's start where it has one, otherwise its own start.</summary>
    public DateTime Day => Instance.IsProjected ? Instance.Start : (Instance.Match?.Start ?? Instance.Start);
    public FoldDeviationKind Kind { get; init; }
    /// <summary>
    /// Must be set at creation, since Day reads it and would throw on null.
    /// </summary>
    public FoldInstance Instance { get; init; } = null!;
    public int Lane { get; init; }
    public double Minute { get; init; }
}

/// <summary>
/// One repeat of the day's plan-versus-actual gap: the deviations grouped together, Lead the one
/// named first.
/// </summary>
public sealed class FoldDeviationGroup
{
    /// <summary>
    /// Empty unless set, so Count is zero by default.
    /// </summary>
    public IReadOnlyList<FoldDeviation> Days { get; init; } = [];
    public FoldDeviationKind Kind { get; init; }
    /// <summary>
    /// Must be set at creation; the default is null.
    /// </summary>
    public FoldDeviation Lead { get; init; } = null!;
    public int Count => Days.Count;
}
