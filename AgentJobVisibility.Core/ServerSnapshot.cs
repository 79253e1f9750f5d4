namespace AgentJobVisibility.Core;

/// <summary>
///     Everything read from one server: its clock, its job sources, its availability groups, jobs and runs.
/// </summary>
public sealed class ServerSnapshot
{
    public bool HadrEnabled { get; init; }

    public Guid? ContainedGroupId { get; set; }

    public string? ContainedGroup { get; set; }

    /// <summary>
    ///     True when the connection is inside a contained availability group.
    /// </summary>
    public bool IsContainedSession => ContainedGroupId is not null;

    /// <summary>
    ///     The contained availability group when there is one, otherwise the server's own name.
    /// </summary>
    public string WorkspaceIdentity =>
        ContainedGroupId is { } groupId ? "contained:" + groupId.ToString("N") : ServerName;

    public bool IsFullRead { get; set; }

    public string? ReplicaListError { get; set; }

    /// <summary>
    ///     The availability group that owns a scope, falling back to a contained group's source.
    /// </summary>
    public string? GroupNameOf(string scope)
    {
        var name = AvailabilityGroups
            .FirstOrDefault(g => g.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase))?.Name;
        if (name == null)
        {
            var source = Sources.FirstOrDefault(s =>
                s.IsContainedAg && s.ScopeFor(ServerName).Equals(scope, StringComparison.OrdinalIgnoreCase));
            if (source is null) return null;
            name = source.AvailabilityGroup;
        }

        return name;
    }

    public DateTime ServerNow { get; init; }
    public DateTime ServerUtcNow { get; init; }
    public TimeSpan UtcOffset { get; init; }

    /// <summary>
    ///     How far the server's UTC clock is ahead of ours at load time.
    /// </summary>
    public TimeSpan ClockSkew => ServerUtcNow - LoadedAtUtc;

    public AgentJob? FindJob(JobKey key)
    {
        return Jobs.FirstOrDefault(j => j.Key == key);
    }

    public IEnumerable<string> Scopes => Sources.Select(s => s.ScopeFor(ServerName));

    public IEnumerable<string> LoadedScopes => Sources
        .Where(s => !FailedSources.Contains(s.Database))
        .Select(s => s.ScopeFor(ServerName));

    public string ServerName { get; init; } = "";
    public string AgentServerName { get; init; } = "";
    public string ProductVersion { get; init; } = "";
    public string Edition { get; init; } = "";

    public Dictionary<string, string> UnreadableGroupScopes { get; } = new(StringComparer.OrdinalIgnoreCase);

    public DateTime LoadedAtUtc { get; init; } = DateTime.UtcNow;
    public DateTime ClientNowAtLoad { get; init; } = DateTime.Now;

    public List<string> TimeZoneCandidates { get; } = [];
    public List<JobSource> Sources { get; } = [];
    public List<AvailabilityGroupInfo> AvailabilityGroups { get; } = [];
    public List<AgentJob> Jobs { get; } = [];
    public List<JobRun> Runs { get; internal set; } = [];
    public List<JobRun> Running { get; } = [];
    public List<string> Warnings { get; } = [];

    public Dictionary<string, DateTime> OldestMsdbHistory { get; } = new();
    public Dictionary<string, long> LastInstanceId { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, int> HistoryFromDate { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, HistoryCap> CappedSources { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, Dictionary<Guid, List<StepRun>>> PendingSteps { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> FailedSources { get; } = new(StringComparer.OrdinalIgnoreCase);
}
