namespace AgentJobVisibility.App.Services;

/// <summary>The outcome of adding one server in a bulk add.</summary>
public sealed record BulkAddResult(
    string Server,
    BulkAddOutcome Outcome,
    string Detail)
{
    /// <summary>
    /// Both flags are init-only and stay false unless set when the record is created.
    /// </summary>
    public bool IsInWorkspace { get; init; }

    public bool LoginRefused { get; init; }
}
