/*
 * Four period lengths for long runs, from a day up to a quarter.
 */
namespace AgentJobVisibility.App.ViewModels;

public enum LongRunPeriod
{
    Day,
    Week,
    Month,
    Quarter,
}
