namespace AgentJobVisibility.Core.Import;

/// <summary>
/// One server collected from an operator-supplied export file.
/// </summary>
/// <param name="Server">The host name exactly as written in the export file.</param>
/// <param name="Group">The server group assigned to the server, or null when there is none.</param>
/// <param name="Source">The source the server was read from.</param>
/// <param name="Detail">Secondary shown text, or null when there is none.</param>
public sealed record ImportedServer(string Server, string? Group = null,
                                    string Source = "",  string? Detail = null)
{
    /// <summary>Whether the server is proposed for import; true unless set otherwise.</summary>
    public bool    Suggested { get; init; } = true;

    /// <summary><see cref="ServerNameKey.Of"/> of <see cref="Server"/>, derived on each read.</summary>
    public string  Key => ServerNameKey.Of(Server);
}
