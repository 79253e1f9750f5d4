namespace AgentJobVisibility.Core;

/// <summary>Where a job lives: an instance database's msdb, or the AG-contained msdb of a database that is currently in one of our availability groups.</summary>
/// <remarks>
/// Keying sources by the GROUP rather than its current database set means a job follows
/// its database across failover: it lives on <c>&lt;guid&gt;_msdb</c>.
/// </remarks>
public sealed record JobSource(string Database, string? AvailabilityGroup,
    Guid? AvailabilityGroupId = null)
{
    /// <summary>
    /// No group, so ScopeFor returns the instance name and QueryDatabase is "msdb".
    /// </summary>
    public static readonly JobSource Instance = new("msdb", null);

    /// <summary>Prefix for the scope of an AG-keyed history source. Dashboard scopes are
    /// plain strings: the instance name, or this prefix plus the GROUP's id-or-name.</summary>
    public const string ScopePrefix = "AG:";

    /// <summary>Key an availability-group source: <c>&lt;guid&gt;_msdb</c> when the id is
    /// known, else the name with the same suffix.</summary>
    public static JobSource Contained(string groupName, Guid? groupId, string queryDatabase) =>
        new($"{(groupId is { } id ? id.ToString("N") : groupName)}_msdb", groupName, groupId)
        {
            QueryDatabaseOverride = queryDatabase,
        };

    /// <summary>The connection database when it differs from the one the SQL names.
    /// Null means <see cref="QueryDatabase"/> is <see cref="Database"/>.</summary>
    public string? QueryDatabaseOverride { get; init; }

    /// <summary>The database to connect to for this source's <c>msdb</c>.</summary>
    public string QueryDatabase => QueryDatabaseOverride ?? Database;

    /// <summary>True when this source exists because its database is in an availability
    /// group.</summary>
    public bool IsContainedAg => AvailabilityGroup is not null;

    /// <summary>Header-safe label: "Instance" or "AG &lt;name&gt;".</summary>
    public string DisplayName => AvailabilityGroup is null ? "Instance" : $"AG {AvailabilityGroup}";

    /// <summary>Dashboard scope this source's history lives under: the instance name for a
    /// plain source, <see cref="AgScope"/> for an availability-group one.</summary>
    public string ScopeFor(string instanceName) =>
        AvailabilityGroup is null ? instanceName : AgScope(AvailabilityGroup, AvailabilityGroupId);

    /// <summary>A group's history scope, keyed by its id when known, else by its name.</summary>
    public static string AgScope(string name, Guid? groupId) =>
        ScopePrefix + (groupId is { } id ? id.ToString("N") : name);

    /// <summary>
    /// Ordinal and case-sensitive, so "ag:Sales" is not an availability-group scope, while any
    /// instance name starting with "AG:" is.
    /// </summary>
    public static bool IsAgScope(string scope) => scope.StartsWith(ScopePrefix, StringComparison.Ordinal);

    /// <summary>The scope's availability-group name: the scope's remainder for a name-keyed
    /// scope; null for an id-keyed scope or a scope that is not an availability-group one.</summary>
    public static string? AgNameOfScope(string scope)
    {
        if (!IsAgScope(scope))
        {
            return null;
        }

        // The remainder after the prefix, so "AG:Sales" gives "Sales". A bare "AG:" gives an empty
        // string, not null.
        var key = scope[ScopePrefix.Length..];
        // Only the exact 32-digit hyphen-free form that AgScope writes for an id counts as
        // id-keyed and yields null. A group name that is itself 32 hex digits reads the same way
        // and also yields null.
        return key.Length == 32 && Guid.TryParseExact(key, "N", out _) ? null : key;
    }
}
