namespace AgentJobVisibility.Core.Import;

/// <summary>
/// Everything a server-list scan collected: the servers found and the files that yielded none.
/// </summary>
/// <param name="Servers">Every server found.</param>
/// <param name="Skipped">The files that produced no server list.</param>
public sealed record ServerListResult(
    IReadOnlyList<ImportedServer> Servers,
    IReadOnlyList<string>         Skipped);
