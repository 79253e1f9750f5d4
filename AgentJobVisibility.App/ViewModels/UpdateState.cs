/*
 * Seven states the update display can be in, from Hidden to Error.
 */
namespace AgentJobVisibility.App.ViewModels;

public enum UpdateState
{
    Hidden,
    Checking,
    Available,
    Downloading,
    ReadyToRestart,
    UpToDate,
    Error,
}
