namespace AgentJobVisibility.App.Models;

/// <summary>One server opened in the workspace.</summary>
public sealed class WorkspaceServer
{
    /// <summary>
    /// A new server starts with an empty connection and Included set to true.
    /// </summary>
    public SavedConnection Connection { get; set; } = new();
    public bool Included { get; set; } = true;
    /// <summary>Index into <c>Palette.Servers</c>.</summary>
    public int ColorIndex { get; set; }
    /// <summary>Time zone id of the server, if known.</summary>
    public string? TimeZoneId { get; set; }
    /// <summary>Optional group label.</summary>
    public string? Group { get; set; }
}
