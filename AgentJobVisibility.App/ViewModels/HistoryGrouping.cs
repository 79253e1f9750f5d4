/*
 * Two ways the history can be grouped: by server or by job.
 */
namespace AgentJobVisibility.App.ViewModels;

public enum HistoryGrouping
{
    Server,
    Job,
}
