namespace AgentJobVisibility.App.Controls;

/// <summary>What a zoom gesture on the timeline asks for.</summary>
public enum BeadZoomKind
{
    /// <summary>A little step about a gesture's focus - ctrl+wheel, up or down.</summary>
    Step,
    /// <summary>Straight to a band - a drag's.</summary>
    Jump,
    Pan,
}

/// <summary>How the history timeline's lanes read.</summary>
public enum BeadChartMode
{
    /// <summary>The History page: a crowd of runs is one count; the selected row speaks its runs' words.</summary>
    History,
    /// <summary>The Running page: a crowd that holds a running run is drawn as that run, and every row speaks
    /// its runs' words, a running run its progress against its norm.</summary>
    Strip,
}

public enum BeadLegendKind
{
    Succeeded,
    Failed,
    Canceled,
    Running,
    RunningLong,
    Long,
    Count,
    CountFailed,
    SizeSmall,
    SizeMedium,
    SizeLarge,
    SizeHuge,
    Thread,
    RunningThread,
    EveryDay,
    SomeDays,
    Predicted,
    TypicalLength,
    Late,
    Missed,
    Unscheduled,
    Overlap,
    Frequent,
}

public enum BeadRowKind
{
    Band,
    Server,
    Job,
}

/// <summary>
/// A struct, so a copy taken out of a list or array has to be stored back for a change to its
/// fields to stick.
/// </summary>
internal struct BeadShapeOnRow
{
    public double X;
    public double Radius;
    public double Left;
    public double Right;
    public double EndX;
    public double NodeX;
    public bool Thread;
    public bool Node;
    public bool Running;
    public bool Past;
    public bool Ghost;
    public bool RingRunning;
    public double ThreadFrom;
    /// <summary>
    /// Null stands apart from zero: a missing fraction is not the same as a fraction of none.
    /// </summary>
    public double? Fraction;
}

internal enum BeadThread
{
    Plain,
    Long,
    Running,
    RunningLong,
    Dotted,
    Slot,
    Overlap,
}
