/*
 * Replica commit mode, failover mode and role, each with Unknown as its default zero value.
 */
namespace AgentJobVisibility.Core;

public enum ReplicaAvailabilityMode
{
    Unknown,
    SynchronousCommit,
    AsynchronousCommit,
    ConfigurationOnly,
}

public enum ReplicaFailoverMode
{
    Unknown,
    Automatic,
    Manual,
    External,
}

public enum ReplicaRole
{
    Unknown,
    Primary,
    Secondary,
}
