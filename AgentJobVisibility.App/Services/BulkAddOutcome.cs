/*
 * Names the six outcomes a bulk add can report for an entry.
 */
namespace AgentJobVisibility.App.Services;

public enum BulkAddOutcome
{
    Added,
    AddedWithWarnings,
    AlreadyListed,
    SameAsExisting,
    Failed,
    NotStarted,
}
