/*
 * The eight range choices for history, shortest first and ending with All.
 */
namespace AgentJobVisibility.App.ViewModels;

public enum HistoryRange
{
    H6,
    H12,
    H24,
    D3,
    D7,
    D14,
    D30,
    All,
}
