using System.IO;
using AgentJobVisibility.App.Models;
using AgentJobVisibility.Core;
using AgentJobVisibility.Core.Msdb;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.SqlClient;

namespace AgentJobVisibility.App.Services;

public partial class AgentDataService : ObservableObject
{
    private readonly AppSettings _settings;

    /// <summary>
    /// Raised when the reports, the counts or the freshness have been recomputed.
    /// Windows subscribe and re-render: the service holds no reference to any of them.
    /// </summary>
    public event EventHandler? DataChanged;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected))]
    private ConnectionInfo? _connection;

    /// <summary>A new connection starts without the notes of the previous one.</summary>
    partial void OnConnectionChanged(ConnectionInfo? value) => _failoverNote = _otherNames = null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasData))]
    private ServerSnapshot? _snapshot;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _lastError;
    /// <summary>
    /// What the last failure's HResult and inner messages say beneath the
    /// friendly mapping in LastError.
    /// </summary>
    public string? LastErrorDetail { get; private set; }
    [ObservableProperty] private DateTime? _lastLoaded;
    /// <summary>
    /// The last full read; a poll does not move it.
    /// </summary>
    [ObservableProperty] private DateTime? _lastFullLoad;

    /// <summary>
    /// Whether the local history file may be written for the connected server.
    /// </summary>
    public bool ArchiveAllowed { get; set; } = true;

    /// <summary>
    /// Joins both notes with one space; null only when neither is set. With only a failover note,
    /// that note stands alone.
    /// </summary>
    public string? IdentityNote => _failoverNote == null ? _otherNames
        : _otherNames == null ? _failoverNote
        : _failoverNote + " " + _otherNames;

    private string? _failoverNote;
    private string? _otherNames;
    private string? _snapshotTarget;

    public void NoteOtherName(string note)
    {
        // Every call appends, so the same note given twice appears twice until the connection
        // changes.
        _otherNames = _otherNames == null ? note : _otherNames + " " + note;
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<JobRun> Runs { get; private set; } = Array.Empty<JobRun>();
    public IReadOnlyDictionary<JobKey, AgentJob> Jobs { get; private set; } = new Dictionary<JobKey, AgentJob>();
    public IReadOnlyDictionary<JobKey, DurationBaseline> Baselines { get; private set; } = new Dictionary<JobKey, DurationBaseline>();

    /// <summary>
    /// The runs of the views' window with their baselines, put in place by a full
    /// refresh or by a rebuild of the baselines.
    /// </summary>
    public RunIndex Index { get; private set; } = RunIndex.Empty;

    /// <summary>
    /// The start of the oldest run in the index. Null without runs.
    /// </summary>
    public DateTime? OldestRun { get; private set; }

    /// <summary>
    /// Built fresh on each read from the current settings. Floors: a factor of 1.0 becomes 1.05, -5
    /// minutes becomes zero and 0 runs becomes one.
    /// </summary>
    public BaselineOptions BaselineOptions => new()
    {
        MedianFactor = Math.Max(1.05, _settings.MedianFactor),
        MinimumExcess = TimeSpan.FromMinutes(Math.Max(0, _settings.MinimumExcessMinutes)),
        MinimumRuns = Math.Max(1, _settings.MinimumRuns),
    };

    /// <summary>Drops the data: called when the server is disconnected.</summary>
    public void Disconnect()
    {
        // This raises OnConnectionChanged, which clears both identity notes, and notifies
        // IsConnected.
        Connection = null;
        // A setting must not carry from one server into the next one.
        ArchiveAllowed = false;
        // Also notifies HasData.
        Snapshot = null;
        _snapshotTarget = null;
        _archived = NothingArchived;
        _viewsFrom = null;
        OldestRun = null;
        ArchivedOnlyRuns = 0;
        Runs = Array.Empty<JobRun>();
        Index = RunIndex.Empty;
        Jobs = new Dictionary<JobKey, AgentJob>();
        Baselines = new Dictionary<JobKey, DurationBaseline>();
        LastError = null;
        LastErrorDetail = null;
        DataChanged?.Invoke(this, EventArgs.Empty);
    }

    public AgentDataService(AppSettings settings) => _settings = settings;

    /// <summary>The local history: one local file per scope.</summary>
    public static string ArchiveFolder { get; } = ResolveArchiveFolder();

    private static string ResolveArchiveFolder()
    {
        // With the settings folder overridden, the history lives beside the settings.
        if (SettingsStore.IsOverridden)
            return Path.Combine(SettingsStore.Folder, "history");
        // The fixed folder; the folders of earlier versions are moved into it once.
        var data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // The earlier folders are tried in this order, and the first one that exists is the one
        // moved.
        return ResolveArchiveFolder(Path.Combine(data, "RalteVia", "JobTimeline", "history"),
            Path.Combine(data, "RalteVia", "AgentJobVisibility", "history"),
            Path.Combine(data, "AgentJobVisibility", "history"),
            Path.Combine(SettingsStore.PreReleaseFolder, "history"));
    }

    /// <summary>
    /// The archive folder; when it does not exist yet, the first earlier folder that does
    /// is moved into its place.
    /// </summary>
    internal static string ResolveArchiveFolder(string folder, params string[] earlier)
    {
        // Once the folder exists, earlier folders are ignored and left where they are.
        if (Directory.Exists(folder)) return folder;
        foreach (var preferred in earlier)
        {
            if (!Directory.Exists(preferred)) continue;
            try
            {
                // Directory.Move needs the destination's parent to exist.
                Directory.CreateDirectory(Path.GetDirectoryName(folder)!);
                // A directory rename, not a copy of the files.
                Directory.Move(preferred, folder);
                DebugLog.Write("history archives moved to their own folder in the local application data");
                return folder;
            }
            // When the move fails, the earlier folder stays in use.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Later candidates are not tried after a failed move.
                return preferred;
            }
        }
        // When nothing exists, the path is returned without being created.
        return folder;
    }

    /// <summary>
    /// The most history rows one read asks for.
    /// </summary>
    public static int HistoryRowLimit { get; set; } = 1_000_000;

    /// <summary>
    /// Only the first entry is used, after splitting on ';', trimming and dropping empty entries: "
    /// a ; b" gives "a". Unset or empty gives "msdb".
    /// </summary>
    public static string MsdbOverride { get; } = Environment.GetEnvironmentVariable("RalteVia_TIMELINE_MSDB") is { Length: > 0 } v
        ? v.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)[0] : "msdb";

    private static readonly HashSet<int> LoginErrors = [18456, 916];
}
