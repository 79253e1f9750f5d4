using AgentJobVisibility.Core.Msdb;

namespace AgentJobVisibility.Core;

/// <summary>
/// A finding about a group's configuration itself, not about one job.
/// </summary>
public enum GroupNoteKind
{
    /// <summary>
    /// No explicit values, so inserting a member renumbers every member after it.
    /// </summary>
    ReplicaNotInWorkspace,
    PrimaryUnknown,
    PrimaryConflict,
    RoleUnknown,
    JobsNotRead,
    StaleData,
    SingleReplica,
    ReplicaListUnknown,
    ContainedJobsNotRead,
    ContainedGroupWithoutJobs,
}
