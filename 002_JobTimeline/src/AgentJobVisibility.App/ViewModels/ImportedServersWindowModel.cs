using AgentJobVisibility.Core.Import;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>One row of the import's outcome: a server, what became of it, and whether it is a problem.</summary>
public sealed record ImportResultRow(string Server, string Outcome, string Detail, bool IsProblem);
