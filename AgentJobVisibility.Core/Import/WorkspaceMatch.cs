/*
 * Three levels of workspace match, with None as the default zero value.
 */
namespace AgentJobVisibility.Core.Import;

public enum WorkspaceMatch
{
    None,
    Listed,
    Probably,
}
