/*
 * Two enums for findings: eleven replica finding kinds and a severity whose values rise from Note
 * at zero to Risk at two.
 */
using AgentJobVisibility.Core.Msdb;

namespace AgentJobVisibility.Core;

public enum ReplicaFindingKind
{
    MissingOnReplica,
    DisabledOnReplica,
    EnabledOnSecondary,
    DisabledOnPrimary,
    DisabledEverywhere,
    NotOnPrimary,
    NotOnEveryReplica,
    EnabledDiffers,
    SchedulesDiffer,
    StepsDiffer,
    ContainedAndInstance,
}

public enum FindingSeverity
{
    Note,
    Attention,
    Risk,
}
