namespace AgentJobVisibility.Core.Diagnostics;

/// <summary>One <c>msdb</c> server's state inside a support report.</summary>
public sealed class ServerDiagnostics
{
    public string TypedName { get; init; } = "";
    public string Authentication { get; init; } = "";
    public string UserName { get; init; } = "";
    public bool Encrypt { get; init; }
    public bool TrustServerCertificate { get; init; }
    public int ConnectTimeoutSeconds { get; init; }

    /// <summary>Whether the <i>Include in views</i> checkbox is ticked for this server.</summary>
    public bool Included { get; init; }

    public string State { get; init; } = "";
    public string? LastError { get; init; }
    public string? LastErrorDetail { get; init; }
    public string? IdentityNote { get; init; }
    /// <summary>
    /// These nullable values stay null unless set, so readers must handle an absent time or
    /// duration.
    /// </summary>
    public DateTime? LastLoaded { get; init; }

    /// <summary>When an automatic full catalogue reload, rather than a quick refresh, was last applied.</summary>
    public DateTime? LastFullLoad { get; init; }

    public TimeSpan? LastRefreshDuration { get; init; }
    public string? ClockDescription { get; init; }
    public string? TimeZoneOverride { get; init; }

    /// <summary>
    /// Runs and Baselines default to empty collections, so a report that leaves them unset still
    /// iterates without null checks.
    /// </summary>
    public IReadOnlyList<JobRun> Runs { get; init; } = Array.Empty<JobRun>();
    public IReadOnlyDictionary<JobKey, DurationBaseline> Baselines { get; init; } =
        new Dictionary<JobKey, DurationBaseline>();

    /// <summary>
    /// Null unless set; check before reading it.
    /// </summary>
    public ServerSnapshot? Snapshot { get; init; }

    /// <summary>Archived running-marker rows excluded from <see cref="Runs" />.</summary>
    public int ArchivedOnlyRuns { get; init; }

    public ServerProbe? Probe { get; init; }

    public bool Brief { get; init; }
}
