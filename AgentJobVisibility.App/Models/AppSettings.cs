using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Models;

/// <summary>
/// Application settings.
/// </summary>
public sealed class AppSettings
{
    // Updates
    public string Theme { get; set; } = "System";
    /// <summary>
    /// Beta and stable updates are picked with this flag and no other channel setting.
    /// </summary>
    public bool UseBetaChannel { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    /// <summary>The feed an update on this machine is taken from.</summary>
    public string? UpdateFeedUrl { get; set; }
    /// <summary>The licence server that answers for this install.</summary>
    public string? LicenseServiceUrl { get; set; }
    public int UpdateIntervalHours { get; set; } = 4;
    /// <summary>
    /// Null until an update check has been recorded.
    /// </summary>
    public DateTime? LastUpdateCheck { get; set; }
    public string? SkippedVersion { get; set; }

    /// <summary>
    /// Null until a window size has been stored, and likewise for the height below.
    /// </summary>
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    // Connections
    public bool RememberConnections { get; set; } = true;
    public SavedConnection? LastConnection { get; set; }
    public List<SavedConnection> SavedConnections { get; set; } = [];
    public List<string> RecentServers { get; set; } = [];
    public bool ReconnectAtStartup { get; set; } = true;
    /// <summary>The servers the previous run was connected to, reopened at startup.</summary>
    public List<WorkspaceServer> Workspace { get; set; } = [];
    /// <summary>The view that was open when the app closed.</summary>
    public string ActiveView { get; set; } = "Jobs";

    // History & refresh
    public int HistoryDays { get; set; } = 90;
    public bool KeepLocalHistory { get; set; } = true;
    public int AutoRefreshSeconds { get; set; } = 30;
    /// <summary>How often, in minutes, a full refresh runs.</summary>
    public int FullRefreshMinutes { get; set; } = 10;
    public bool ShowServerTime { get; set; }
    /// <summary>How many servers are read at once.</summary>
    public int ConcurrentReads { get; set; }

    // Historical overlap
    public double MedianFactor { get; set; } = 1.5;
    public int MinimumExcessMinutes { get; set; } = 1;
    public int MinimumRuns { get; set; } = 5;
    public int ExcludeFrequentMinutes { get; set; } = 15;
    public int DefaultDurationMinutes { get; set; } = 1;
}
