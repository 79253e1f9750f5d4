/*
 * Names the five sources an import can draw its entries from.
 */
namespace AgentJobVisibility.App.ViewModels;

public enum ImportSource
{
    List,
    CentralManagementServer,
    RegisteredServers,
    Network,
    Workspace,
}
