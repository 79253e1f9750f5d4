/*
 * Four time windows for problems, from last night to thirty days.
 */
namespace AgentJobVisibility.App.ViewModels;

public enum ProblemPeriod
{
    LastNight,
    Last24Hours,
    Last7Days,
    Last30Days,
}
