using Microsoft.Data.SqlClient;

namespace AgentJobVisibility.Core.Msdb;

/// <summary>
/// Options for reading one server's msdb.
/// </summary>
public sealed class ReaderOptions
{
    /// <summary>
    /// Init-only, like every option here, so the values are fixed once the object is built; a
    /// property left out of the initializer keeps the default shown.
    /// </summary>
    public int HistoryDays { get; init; } = 90;
    /// <summary>
    /// The poll path has its own, shorter timeout below, 30 seconds by default.
    /// </summary>
    public int CommandTimeoutSeconds { get; init; } = 120;
    /// <summary>
    /// Command timeout for the poll path.
    /// </summary>
    public int PollCommandTimeoutSeconds { get; init; } = 30;
    /// <summary>Safety cap on returned rows per query.</summary>
    public int MaxHistoryRows { get; init; } = 1_000_000;
    /// <summary>
    /// The database to read in place of the default one; <c>null</c> keeps the default.
    /// </summary>
    public string? InstanceMsdbOverride { get; init; }
    /// <summary>
    /// Test hook: an injected session identity (server uuid and product version).
    /// <c>null</c> (the default): no injection.
    /// </summary>
    public (Guid GroupId, string GroupName)? ContainedSessionForTests { get; init; }

    /// <summary>
    /// Test hook: the server name to record on the snapshot.
    /// </summary>
    public string? ServerNameForTests { get; init; }

    /// <summary>
    /// Test hook: fills snapshot fields a fake reader cannot produce.
    /// </summary>
    public Action<ServerSnapshot>? DressSnapshotForTests { get; init; }
}
