/*
 * Three enumerations name the kinds of mark, cell and row that the rhythm view tells apart.
 */
namespace AgentJobVisibility.App.Controls;

public enum RhythmCardMark
{
    None,
    Ran,
    Failed,
    Canceled,
    Running,
    Long,
    Missed,
    Late,
    Unscheduled,
    Predicted,
}

internal enum RhythmCellKind
{
    Slot,
    Bucket,
    Run,
    Problem,
    Pearls,
}

public enum RhythmRowKind
{
    Band,
    Server,
    Job,
    Frequent,
}
