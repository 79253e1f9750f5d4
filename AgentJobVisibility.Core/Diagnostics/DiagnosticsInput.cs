/*
 * Holds, as init-only values and fillable lists, the gathered data a support report is built from:
 * application and settings pairs, per-server and per-scope diagnostics, a replica comparison and
 * event lines.
 */
namespace AgentJobVisibility.Core.Diagnostics;

/// <summary>
///     Everything a support report needs, already gathered.
/// </summary>
public sealed class DiagnosticsInput
{
    public string AppVersion { get; init; } = "";

    /// <summary>
    /// Each timestamp defaults separately at construction, so unless set, local and UTC can differ
    /// slightly.
    /// </summary>
    public DateTime GeneratedLocal { get; init; } = DateTime.Now;
    public DateTime GeneratedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>How the program is running.</summary>
    public List<KeyValuePair<string, string>> Application { get; }
        = new List<KeyValuePair<string, string>>();

    /// <summary>Who produced the report, and from where.</summary>
    public string WindowsUser { get; init; } = "";
    public string Computer { get; init; } = "";

    /// <summary>
    /// Get-only but mutable: callers add entries after construction rather than replacing the list.
    /// </summary>
    public List<KeyValuePair<string, string>> Settings { get; } = new List<KeyValuePair<string, string>>();

    public List<ServerDiagnostics> Servers { get; } = new List<ServerDiagnostics>();

    public List<ScopeDiagnostics> Scopes { get; } = new List<ScopeDiagnostics>();
    /// <summary>
    /// Unlike the lists, this is set whole at initialization and defaults to empty, never null.
    /// </summary>
    public IReadOnlyList<GroupComparison> ReplicaComparison { get; init; } = Array.Empty<GroupComparison>();

    public List<string> Events { get; } = new List<string>();

    public List<string> EventServers { get; } = new List<string>();
}
