/*
 * Names the nine views a workspace can switch between, Jobs first.
 */
namespace AgentJobVisibility.App.ViewModels;

public enum WorkspaceView
{
    Jobs,
    Running,
    Rhythm,
    LongRunning,
    Problems,
    History,
    Settings,
    Servers,
    Replicas,
}
