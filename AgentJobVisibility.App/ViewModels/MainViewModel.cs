using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.App.Models;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.App.Views;
using AgentJobVisibility.App.Windows;
using AgentJobVisibility.Core;
using AgentJobVisibility.Core.Licensing;
using LicenseManager = AgentJobVisibility.Core.Licensing.LicenseManager;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace AgentJobVisibility.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>What the filter boxes can be set to.</summary>
    public static readonly IReadOnlyList<KindOption> Kinds =
    [
        new(null, "All kinds"),
        new(JobKind.BackupFull, "Full / diff backups"),
        new(JobKind.BackupLog, "Log backups"),
        new(JobKind.Index, "Index maintenance"),
        new(JobKind.Integrity, "Integrity checks"),
        new(JobKind.Statistics, "Statistics"),
        new(JobKind.Other, "Other jobs"),
    ];

    public AppSettings Settings { get; }
    public WorkspaceService Workspace { get; }
    public UpdateBannerViewModel Update { get; }
    public LicenseViewModel License { get; }
    public UpdateScheduler Scheduler { get; }

    public MainViewModel(AppSettings settings, IUpdateService updateService,
        LicenseManager licenseManager)
    {
        Settings = settings;
        Update = new UpdateBannerViewModel(updateService, settings);
        License = new LicenseViewModel(licenseManager, () => OpenSettingsCommand.Execute(null));
        Scheduler = new UpdateScheduler(settings, u => Update.CheckAsync(u));

        // The workspace asks the user through these callbacks, without holding a reference to this
        // window.
        Workspace = new WorkspaceService(settings)
        {
            // Editing a session's connection (the banner's "Fix the connection")
            // opens the connection dialog, over this window.
            EditConnection = EditConnectionAsync,
            LimitReached = what => License.RequireAsync(what),
        };
        // The limit is set now and again on every license change. The event may come off the UI
        // thread, so the update goes through the dispatcher, and it is skipped when no application
        // is running.
        Workspace.SetServerLimit(licenseManager.ServerLimit);
        licenseManager.Changed += (_, _) => Application.Current?.Dispatcher.InvokeAsync(
            () => Workspace.SetServerLimit(licenseManager.ServerLimit));

        // Pass the workspace's changes on to what this window shows of them.
        Workspace.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(WorkspaceService.ServersOverLimit))
            {
                // The license banner's text and severity depend on this count.
                License.ServersNotRead = Workspace.ServersOverLimit;
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(HasWarnings));
                OnPropertyChanged(nameof(WarningsText));
            }
            else if (e.PropertyName is nameof(WorkspaceService.IsEmpty) or nameof(WorkspaceService.HasData)
                or nameof(WorkspaceService.AnyLoading) or nameof(WorkspaceService.IncludedCount) or nameof(WorkspaceService.Stale))
            {
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(ShowViews));
                OnPropertyChanged(nameof(ShowEmptyState));
                OnPropertyChanged(nameof(ShowViewHost));
                OnPropertyChanged(nameof(ShowSettingsBack));
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StaleText));
                OnPropertyChanged(nameof(HasStale));
                OnPropertyChanged(nameof(HasWarnings));
                OnPropertyChanged(nameof(WarningsText));
                RefreshAllCommand.NotifyCanExecuteChanged();
            }
            // A change in the stale list can change which servers a state word matches.
            if (e.PropertyName == nameof(WorkspaceService.Stale)) FollowServerState();
        };

        Workspace.DataChanged += (_, _) =>
        {
            // Every data change re-raises the texts computed from the workspace.
            ShowSaveWarningOnce();
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StaleText));
            OnPropertyChanged(nameof(HasStale));
            OnPropertyChanged(nameof(HasWarnings));
            OnPropertyChanged(nameof(WarningsText));
            FollowServerState();
            OnPropertyChanged(nameof(ShowReplicasToggle));
            OnPropertyChanged(nameof(ReplicaBadge));
            OnPropertyChanged(nameof(ReplicaBadgeBrush));
            OnPropertyChanged(nameof(ReplicaBadgeTip));
        };

        // Set on the field, so no change notification fires before the views exist.
        _kind = Kinds[0];
        // WPF hands out one default view per collection, so this filter, grouping and sorting
        // apply to every list bound directly to Workspace.Servers.
        ServersView = CollectionViewSource.GetDefaultView(Workspace.Servers);
        ServersView.Filter = o => o is ServerSession s && MatchesServerFilter(s);
        // Grouping and the size-dependent flags follow every add or remove.
        Workspace.Servers.CollectionChanged += (_, _) => ArrangeServers();
        ArrangeServers();

        ServersOverview = new ServersViewModel(this);
        Jobs = new JobsViewModel(this);
        Replicas = new ReplicasViewModel(this);
        Running = new RunningViewModel(this);
        Rhythm = new RhythmViewModel(this);
        LongRunning = new LongRunningViewModel(this);
        Problems = new ProblemsViewModel(this);
        History = new HistoryViewModel(this);
        SettingsPage = new SettingsViewModel(this);

        // Settings is never restored as the first view; a missing or unknown name falls back to
        // Servers.
        _activeView = Enum.TryParse<WorkspaceView>(settings.ActiveView, out var v) && v != WorkspaceView.Settings
            ? v : WorkspaceView.Servers;
        // The field was set directly, so OnActiveViewChanged does not fire and the views are
        // activated by hand.
        ApplyActive();
    }

    public ServersViewModel ServersOverview { get; }
    public JobsViewModel Jobs { get; }
    public ReplicasViewModel Replicas { get; }
    public RunningViewModel Running { get; }
    public RhythmViewModel Rhythm { get; }
    public LongRunningViewModel LongRunning { get; }
    public ProblemsViewModel Problems { get; }
    public HistoryViewModel History { get; }
    public SettingsViewModel SettingsPage { get; }

    /// Owned by App.OnStartup. Kept here as well, so anything that opens a child
    /// window from this view model has an owner of its own.
    public Window? Owner { get => Workspace.Owner; set => Workspace.Owner = value; }

    public string AppTitle => "RalteVia Job Timeline " + AppVersion.Current;

    /// --------- the workspace, in one breath ---------

    public bool IsEmpty => Workspace.IsEmpty;
    public bool ShowViews => !Workspace.IsEmpty;

    public string StatusText
    {
        get
        {
            if (Workspace.Servers.Count == 0) return "No servers";

            // With all 5 servers included, 1 of them over the limit and 3 loaded: "3 of 4 servers
            // loaded · 1 needs a license". With 5 of 7 included: "3 loaded · 5 of 7 included".
            var unread = Workspace.ServersOverLimit;
            var included = Workspace.IncludedCount;
            var read = included - unread;
            var loaded = Workspace.Current.Sessions.Count;
            var text = included == Workspace.Servers.Count
                ? $"{loaded} of {read} server{(read == 1 ? "" : "s")} loaded"
                : $"{loaded} loaded · {included} of {Workspace.Servers.Count} included";
            if (unread > 0) text += $" · {unread} need{(unread == 1 ? "s" : "")} a license";
            if (Workspace.AnyLoading) text += " · reading…";
            return text;
        }
    }

    public bool HasStale => Workspace.Stale.Count > 0;
    public string StaleText
    {
        get
        {
            // Read the list once.
            var stale = Workspace.Stale;
            if (stale.Count == 1)
            {
                var s = stale[0];
                // The Data! dereference relies on a stale session still holding an earlier load.
                return s.IsStale
                    ? $"{s.DisplayName}: showing data from {s.Data!.LastLoaded:HH:mm}, refresh failed ({s.Error})"
                    : s.NeedsPassword
                        ? $"{s.DisplayName}: not connected (password needed)"
                        : $"{s.DisplayName}: not connected ({s.Error ?? "no data yet"})";
            }
            // At most four names are listed, e.g. six stale servers give "a, b, c, d and 2 more".
            var names = string.Join(", ", stale.Take(4).Select(s => s.DisplayName))
                + (stale.Count is > 4 ? $" and {stale.Count - 4} more" : "");
            return $"{stale.Count} servers are not connected or not current: {names}. "
                 + "The Servers view lists them first, each with its reason.";
        }
    }

    /// <summary>
    /// Up to three lines are shown whole. Five lines give the first three, then "and 2 more with a
    /// note: the Servers view lists them all."
    /// </summary>
    private static string Shorten(List<string> lines, string separator, string what)
        => lines.Count <= 3
            ? string.Join(separator, lines)
            : string.Join(separator, lines.Take(3))
              + separator + $"and {lines.Count - 3} more {what}: the Servers view lists them all.";

    /// <summary>
    /// Only servers that have been read count, and their warnings go through BarWarnings first.
    /// </summary>
    public bool HasWarnings => Workspace.Servers.Any(s => s.IsRead && BarWarnings(s).Count > 0);

    public string WarningsText
        => Shorten([..Workspace.Servers
                .Where(s => s.IsRead)
                .Select(s => (s, lines: BarWarnings(s)))
                .Where(x => x.lines.Count > 0)
                .Select(x => x.s.DisplayName + ": " + string.Join("  ·  ", x.lines))],
            Environment.NewLine, "with a note");

    /// <summary>
    /// The warning lines that belong on the bar under the server list.
    /// A group scope that could not be read, and that the workspace already
    /// reads from another server, is left off: the bar says it once.
    /// </summary>
    private List<string> BarWarnings(ServerSession session)
    {
        var lines = session.WarningLines;
        // With no warnings, or no unreadable group scopes, a copy of the lines is returned as it
        // is.
        if (lines.Count == 0
            || session.Snapshot is not { UnreadableGroupScopes: { Count: > 0 } } snapshot)
            return [.. lines];

        // A scope is covered when the current snapshot has a reader for it. Its warning text is
        // then dropped, matched as the exact same string.
        var covered = snapshot.UnreadableGroupScopes
            .Where(kv => Workspace.Current.ScopeReader.ContainsKey(kv.Key))
            .Select(kv => kv.Value)
            .ToHashSet();
        return [.. lines.Where(l => !covered.Contains(l))];
    }

    /// <summary>Settings replaces the content below the toolbar; the toolbar stays.</summary>
    public bool IsSettings => ActiveView == WorkspaceView.Settings;

    /// When the workspace holds nothing, the content below the toolbar says so,
    /// instead of the sidebar's white pages.
    public bool ShowEmptyState => Workspace.IsEmpty && !IsSettings;

    /// The sidebar and its views when there is a workspace or settings to show.
    public bool ShowViewHost => !Workspace.IsEmpty || IsSettings;

    /// The way back out of settings when nothing is loaded.
    public bool ShowSettingsBack => Workspace.IsEmpty && IsSettings;

    [RelayCommand]
    private void CloseSettings()
    {
        // Only leaves settings, and returns to the view that was open before it.
        if (IsSettings) ActiveView = _viewBeforeSettings;
    }
    private WorkspaceView _viewBeforeSettings = WorkspaceView.Servers;

    public string PageTitle => ActiveView switch
    {
        WorkspaceView.Servers => "Servers",
        WorkspaceView.Jobs => "Jobs",
        WorkspaceView.Replicas => "Replicas",
        WorkspaceView.Running => "Running now",
        WorkspaceView.Rhythm => "Rhythm",
        WorkspaceView.LongRunning => "Long-running",
        WorkspaceView.Problems => "Problems",
        WorkspaceView.History => "History",
        _ => "Settings",
    };

    /// <summary>
    /// Each property listed here reads ActiveView.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PageTitle), nameof(IsSettings), nameof(ShowEmptyState), nameof(ShowViewHost), nameof(ShowSettingsBack), nameof(ShowReplicasToggle))]
    private WorkspaceView _activeView;

    partial void OnActiveViewChanging(WorkspaceView oldValue, WorkspaceView newValue)
    {
        // Recorded only when entering Settings from another view, so setting Settings again keeps
        // the earlier view.
        if (newValue == WorkspaceView.Settings && oldValue != WorkspaceView.Settings)
            _viewBeforeSettings = oldValue;
    }

    partial void OnActiveViewChanged(WorkspaceView value)
    {
        ApplyActive();
        // Settings is never saved as the active view, in line with the constructor, which never
        // starts there.
        if (value != WorkspaceView.Settings)
        {
            Settings.ActiveView = value.ToString();
            SaveSettings();
        }
    }

    private void ApplyActive()
    {
        // Measure a change of view on its own, not a reading that preceded it.
        WorkspaceService.LastViewRebuildMs = 0;
        WorkspaceService.LastViewBackgroundMs = 0;
        // At most one view is active; Settings leaves all eight inactive.
        ServersOverview.IsActive = ActiveView == WorkspaceView.Servers;
        Jobs.IsActive = ActiveView == WorkspaceView.Jobs;
        Replicas.IsActive = ActiveView == WorkspaceView.Replicas;
        Running.IsActive = ActiveView == WorkspaceView.Running;
        Rhythm.IsActive = ActiveView == WorkspaceView.Rhythm;
        LongRunning.IsActive = ActiveView == WorkspaceView.LongRunning;
        Problems.IsActive = ActiveView == WorkspaceView.Problems;
        History.IsActive = ActiveView == WorkspaceView.History;

        /// Bring in any background work the new view was owed, so it shows
        /// whole, and let go of what the one being left behind made.
        Workspace.OnVisibleViewChanged();
    }

    [RelayCommand]
    private void ShowView(WorkspaceView view) => ActiveView = view;

    [RelayCommand]
    private void OpenSettings() => ActiveView = WorkspaceView.Settings;

    /// --------- the filter bar ---------

    [ObservableProperty]
    private KindOption _kind;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFocus), nameof(FocusText))]
    private HashSet<JobKey>? _focusKeys;

    [ObservableProperty]
    private string _search = "";

    /// <summary>
    /// Whether the replicas view is there to switch to in the first place: its
    /// button only exists while there are replicas to compare or while that
    /// view is the one on screen.
    /// </summary>
    public bool ShowReplicasToggle
        => ActiveView == WorkspaceView.Replicas || Workspace.Current.ReplicaComparison.Count > 0;

    /// <summary>
    /// The problem count under the Replicas button: red once something is
    /// actually wrong, amber while only a warning is open, nothing when
    /// there is neither.
    /// </summary>
    public string? ReplicaBadge
    {
        get
        {
            var errors = ReplicaCount(FindingSeverity.Risk);
            if (errors > 0) return errors.ToString();
            var warnings = ReplicaCount(FindingSeverity.Attention);
            return warnings > 0 ? warnings.ToString() : null;
        }
    }
    public Brush ReplicaBadgeBrush
        => ReplicaCount(FindingSeverity.Risk) > 0 ? Palette.Red : Palette.Amber;
    public string ReplicaBadgeTip
        => ReplicaCount(FindingSeverity.Risk) is var errors and > 0
            ? $"{errors} job{(errors == 1 ? "" : "s")} would not run, or run wrongly, after a failover"
            : "Jobs or replicas that need a look before the next failover";

    private int ReplicaCount(FindingSeverity severity)
        => Workspace.Current.ReplicaComparison.Sum(g =>
            g.Findings.Count(f => f.Severity == severity) + g.Notes.Count(n => n.Severity == severity));

    /// <summary>
    /// Opens the History view focused on the given jobs, or unfocused when
    /// none are given.
    /// </summary>
    public void ShowHistoryOf(params JobKey[] keys)
    {
        // No keys clears the focus instead of focusing on nothing.
        FocusKeys = keys.Length == 0 ? null : [.. keys];
        ActiveView = WorkspaceView.History;
    }

    /// <summary>Opens a view with the workspace cut to one server.</summary>
    public void ShowForServer(WorkspaceView view, ServerSession session)
    {
        Workspace.Solo(session);
        ActiveView = view;
    }

    public bool HasFocus => FocusKeys is { Count: > 0 };
    public string FocusText
    {
        get
        {
            // Five keys give "Focused on 5 jobs: A, B, C, …", in set order. A job missing from the
            // workspace shows as "?".
            if (FocusKeys is not { Count: > 0 } f) return "";
            var names = f.Take(3).Select(k => Workspace.Current.Job(k)?.Name ?? "?");
            return $"Focused on {f.Count} job{(f.Count == 1 ? "" : "s")}: {string.Join(", ", names)}{(f.Count > 3 ? ", …" : "")}";
        }
    }

    public bool HasFilter => !string.IsNullOrWhiteSpace(Search) || Kind.Kind is not null || HasFocus;

    [RelayCommand]
    private void ClearFilter()
    {
        Search = "";
        Kind = Kinds[0];
        FocusKeys = null;
    }

    [RelayCommand]
    private void FocusSameName()
    {
        if (FocusKeys is not { Count: > 0 } keys) return;
        // Names are gathered case-insensitively. The search takes the name only when every focused
        // job shares one, and is cleared otherwise; the focus is dropped either way.
        var names = keys.Select(k => Workspace.Current.Job(k)?.Name).Where(n => n is not null).ToHashSet(StringComparer.OrdinalIgnoreCase)!;
        FocusKeys = null;
        Search = names.Count == 1 ? names.First() : "";
    }

    /// <summary>The single predicate every table's filter box is about.</summary>
    public bool Matches(AgentJob job)
    {
        // Focus, kind and search must all pass; the search is trimmed and matched as a
        // case-insensitive part of the name.
        if (FocusKeys is { Count: > 0 } f && !f.Contains(job.Key)) return false;
        if (Kind.Kind is { } kind && job.Kind != kind) return false;
        var text = Search.Trim();
        return text.Length == 0 || job.Name.Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The same predicate for a run: its job's kind and name, else the name the run carries.</summary>
    public bool Matches(JobRun run, WorkspaceSnapshot s)
    {
        if (FocusKeys is { Count: > 0 } f && !f.Contains(run.Key)) return false;
        var job = s.Job(run.Key);
        // A run whose job is missing from the snapshot fails any kind filter, but can still match
        // the search by the name it carries.
        if (Kind.Kind is { } kind && job?.Kind != kind) return false;
        var text = Search.Trim();
        return text.Length == 0 || (job?.Name ?? run.JobName).Contains(text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A table's header line: the filters it is applying, then what is in view.
    /// </summary>
    public string FilterSentence(WorkspaceSnapshot s)
    {
        // E.g. "Log backups · matching 'nightly' · 3 of 5 servers".
        var parts = new List<string> { Kind.Kind is null ? "All jobs" : Kind.Label };
        if (Search.Trim().Length > 0) parts.Add($"matching '{Search.Trim()}'");
        if (HasFocus) parts.Add(FocusText.ToLowerInvariant());
        parts.Add(s.Sessions.Count == Workspace.Servers.Count
            ? $"{s.Sessions.Count} server{(s.Sessions.Count == 1 ? "" : "s")}"
            : $"{s.Sessions.Count} of {Workspace.Servers.Count} servers");
        return string.Join(" · ", parts);
    }

    /// --------- server management ---------

    [RelayCommand]
    private async Task AddServerAsync()
    {
        // The license check comes before the dialog opens.
        if (!await MayAddServersAsync()) return;

        /// The next server starts from the last one connected to at all, not
        /// from the defaults.
        var defaults = Settings.LastConnection?.ToInfo() ?? new ConnectionInfo();
        // Only the login settings carry over; the server box starts empty.
        defaults.Server = "";

        var info = ConnectionDialog.Show(Owner, defaults, this);
        if (info is null) return;
        RememberConnection(info);
        await Workspace.AddAsync(info);
    }

    /// <summary>The licence check before adding servers: at the free limit the user is asked for a key.</summary>
    private async Task<bool> MayAddServersAsync()
    {
        Workspace.SetServerLimit(License.Manager.ServerLimit);
        return Workspace.ServerLimit is not { } limit
            || Workspace.Servers.Count(s => s.Included) < limit
            || await License.RequireAsync($"Adding more than {limit} servers");
    }

    private Task<ConnectionInfo?> EditConnectionAsync(ServerSession session)
    {
        if (App.IsHeadless) return Task.FromResult<ConnectionInfo?>(null);
        var info = ConnectionDialog.Show(Owner, session.Connection.Clone(), this);
        if (info is not null) RememberConnection(info);
        return Task.FromResult(info);
    }

    /// <summary>
    /// Adding several servers at once, one connection block per server, as the
    /// maintenance product's window does it.
    /// </summary>
    [RelayCommand]
    private async Task AddManyServersAsync()
    {
        if (!await MayAddServersAsync()) return;

        var ready = new List<ConnectionInfo>();
        foreach (var info in MultipleServerConnectionsDialog.Show(Owner, Settings, s => ConnectionDialog.Show(Owner, s, this)))
        {
            // Blank rows are skipped without a message.
            if (string.IsNullOrWhiteSpace(info.Server)) continue;
            /// Same checks the connection dialog's single OK carries out,
            /// against each row the multi-server build hands over here.
            if (!ConnectionDialog.CheckReady(Owner, info, "Add servers")) continue;
            /// Names table aliases, Great lake table and such, typed into
            /// the server box anyway.  A server name has no brackets.
            if (info.Server.Contains('[') || info.Server.Contains(' '))
            {
                // Only this row is refused; the rest are still added.
                DialogService.ShowErrorAsync("Server name",
                    $"“{info.Server}” is not a server name.  " +
                    "A server name has no spaces or brackets: those name table aliases and Great lake tables, not servers.");
                continue;
            }
            RememberConnection(info);
            ready.Add(info);
        }
        await Workspace.AddManyAsync(ready.Select(info => (info, "")).ToList(), keepUnreachable: true);
    }

    /// <summary>
    /// Adds the servers an import chose, each into its group, with the same licence check as
    /// adding one server.
    /// </summary>
    public async Task<BulkAddRun> AddConnectionAsync(List<(ConnectionInfo Connection, string? Group)> servers,
        IProgress<BulkAddProgress> progress, bool keepUnreachable = true, CancellationToken ct = default)
    {
        // Nothing is remembered or added; the run comes back empty with a reason.
        if (!await MayAddServersAsync())
            return new BulkAddRun([], $"Only {Workspace.ServerLimit} servers are read without a license key.");

        // Connections are remembered before the add, including those that then fail to connect.
        foreach (var (info, _) in servers) RememberConnection(info);
        return await Workspace.AddManyAsync(servers.Select(s => (s.Connection, s.Group ?? "")).ToList(), keepUnreachable, progress, ct);
    }

    /// <summary>
    /// Importing replicas is a workspace action: the dialog takes the
    /// server the workspace holds, or a pasted list, and folds its results
    /// into this workspace.
    /// </summary>
    [RelayCommand]
    private void AddReplicas()
        => ImportDialog.Show(Owner, this, ImportSource.Workspace);

    /// <summary>
    /// The servers list as shown: the include buttons act on the servers it
    /// shows only.
    /// </summary>
    public ICollectionView ServersView { get; }

    /// <summary>
    /// The filter is applied when it changes; a server whose state changes
    /// under a state word would otherwise stay listed or hidden as it was, so
    /// the list is refreshed once the servers it shows no longer match.
    /// </summary>
    private void FollowServerState()
    {
        // With no filter every server is shown, so nothing can drift.
        if (ServerFilter.Trim().Length == 0) return;
        var shown = ServersView.Cast<ServerSession>().ToHashSet();
        // Counts the matching servers, and stops at -1 on the first one that matches but is
        // hidden. A count that differs from the shown count forces a refresh, e.g. 3 shown but
        // only 2 still matching.
        var stillWanted = 0;
        foreach (var s in Workspace.Servers)
        {
            if (!MatchesServer(s)) continue;
            stillWanted++;
            if (!shown.Contains(s))
            {
                stillWanted = -1;
                break;
            }
        }
        if (stillWanted != shown.Count) ServersView.Refresh();
    }

    /// <summary>The search box is worth its space from nine servers up.</summary>
    public bool ShowServerFilter => Workspace.Servers.Count > 8;

    /// <summary>Twenty or more servers is a map to scan, not cards to read: the names only, with the details in the tooltip.</summary>
    public bool CompactServers => Workspace.Servers.Count > 20;

    /// <summary>Group headers over the list, once there is anything to group into.</summary>
    public bool HasServerGroups => Workspace.Servers.Any(s => !string.IsNullOrWhiteSpace(s.Group));

    [ObservableProperty]
    private string _serverFilter = "";

    partial void OnServerFilterChanged(string value)
    {
        // Re-runs the filter; the two tips and IsServerFilterActive depend on whether any filter
        // text is set.
        ServersView.Refresh();
        OnPropertyChanged(nameof(IsServerFilterActive));
        OnPropertyChanged(nameof(IncludeAllTip));
        OnPropertyChanged(nameof(IncludeNoneTip));
    }

    private bool MatchesServerFilter(ServerSession s) => MatchesServer(s);

    /// <summary>
    /// A state word (failed, notes, running, excluded, a replica role) typed
    /// as a whole word matches the servers in that state; any other text
    /// matches a server's name, group or availability group.
    /// </summary>
    public bool MatchesServer(ServerSession s)
    {
        var text = ServerFilter.Trim();
        if (text.Length == 0) return true;
        // A state word must be the whole filter text, in any case. "fail" is not a state word and
        // falls through to the name search.
        static bool Word(string w, string t) => t.Equals(w, StringComparison.OrdinalIgnoreCase);
        static bool Has(string? value, string t) => value is not null && value.Contains(t, StringComparison.OrdinalIgnoreCase);

        if (Word("failed", text)) return s.HasError;
        if (Word("note", text) || Word("notes", text)) return s.HasWarnings;
        if (Word("running", text)) return s.RunningCount > 0;
        if (Word("excluded", text)) return !s.Included;

        var snap = s.Snapshot;
        // A contained session counts as primary as well as contained.
        if (Word("primary", text)) return snap is not null && (snap.IsContainedSession || snap.AvailabilityGroups.Any(a => a.IsPrimary));
        if (Word("secondary", text)) return snap is not null && snap.AvailabilityGroups.Any(a => a.IsSecondary);
        if (Word("resolving", text)) return snap is not null && snap.AvailabilityGroups.Any(a => string.Equals(a.LocalRole, "RESOLVING", StringComparison.OrdinalIgnoreCase));
        if (Word("contained", text)) return snap is not null && (snap.IsContainedSession || snap.AvailabilityGroups.Any(a => a.IsContained));

        // Otherwise the text is matched as a case-insensitive part of the display name, server
        // name, group, contained group or an availability group name.
        return Has(s.DisplayName, text)
            || Has(s.ServerName, text)
            || Has(s.Group, text)
            || snap is not null && (Has(snap.ContainedGroup, text)
                || snap.AvailabilityGroups.Any(a => Has(a.Name, text)));
    }

    /// <summary>The words the filter box answers to besides a name; typing one of them searches the state.</summary>
    private static readonly string[] StateWords = ["failed", "note", "notes", "running", "excluded",
        "primary", "secondary", "resolving", "contained"];

    private List<ServerSession> ShownServers() => ServersView.Cast<ServerSession>().ToList();

    public bool IsServerFilterActive => !string.IsNullOrWhiteSpace(ServerFilter);
    public string IncludeAllTip => IsServerFilterActive ? "Include the servers the filter shows" : "Include every server";
    public string IncludeNoneTip => IsServerFilterActive ? "Exclude the servers the filter shows" : "Exclude every server";

    /// <summary>
    /// The list: grouped under group headers and sorted by group and name once
    /// any server has a group; flat otherwise.
    /// </summary>
    private void ArrangeServers()
    {
        var hasGroups = HasServerGroups;
        // The view is rebuilt only when groups first appear or the last one goes.
        if (hasGroups != (ServersView.GroupDescriptions.Count > 0))
        {
            using (ServersView.DeferRefresh())   /// one layout of the list, not one per move
            {
                ServersView.GroupDescriptions.Clear();
                ServersView.SortDescriptions.Clear();
                if (hasGroups)
                {
                    // Sorted by group, then by name within each group.
                    ServersView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ServerSession.GroupLabel)));
                    ServersView.SortDescriptions.Add(new SortDescription(nameof(ServerSession.GroupSortKey), ListSortDirection.Ascending));
                    ServersView.SortDescriptions.Add(new SortDescription(nameof(ServerSession.DisplayName), ListSortDirection.Ascending));
                }
            }
        }
        // These depend on the number of servers and their groups, so they are raised on every
        // collection change.
        OnPropertyChanged(nameof(ShowServerFilter));
        OnPropertyChanged(nameof(CompactServers));
        OnPropertyChanged(nameof(HasServerGroups));
    }

    private List<ServerSession> InGroup(string label)
        => Workspace.Servers.Where(s => string.Equals(s.GroupLabel, label, StringComparison.OrdinalIgnoreCase)).ToList();

    [RelayCommand]
    private void IncludeGroup(string label) => Workspace.SetIncluded(InGroup(label), true);

    [RelayCommand]
    private void ExcludeGroup(string label) => Workspace.SetIncluded(InGroup(label), false);

    [RelayCommand]
    private void OnlyGroup(string label)
    {
        var inside = InGroup(label).ToHashSet();
        // Everything outside the group is excluded first, then the group is included.
        Workspace.SetIncluded(Workspace.Servers.Where(s => !inside.Contains(s)).ToList(), false);
        Workspace.SetIncluded(inside, true);
    }

    [RelayCommand]
    private async Task RemoveGroupAsync(string label)
    {
        var servers = InGroup(label);
        if (servers.Count == 0) return;
        if (!await DialogService.ConfirmAsync("Remove servers",
            $"Remove the {servers.Count} server(s) of “{label}” from the workspace? "
            + "Their saved connections go with them; nothing changes on the servers.",
            "Remove", "Cancel"))
            return;
        Workspace.RemoveMany(servers);
    }

    [RelayCommand]
    private void ExportServers()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export the server list",
            FileName = "servers.csv",
            Filter = "Server list (*.csv)|*.csv|Text file (*.txt)|*.txt",
            DefaultExt = ".csv",
        };
        if (dialog.ShowDialog(Owner) != true) return;
        try
        {
            // The file has a header line and uses ";" between fields. The encoding writes a UTF-8
            // byte order mark.
            var lines = new[] { "Server;Group" }
                .Concat(Workspace.Servers.Select(s => $"{CsvQuote(s.DisplayName)};{CsvQuote(s.Group)}"));
            System.IO.File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            DialogService.ShowErrorAsync("Could not export", ex.Message);
        }
    }

    internal static string CsvQuote(string? value)
        => value is null ? ""
            : value.IndexOfAny([';', '"', ',', '\t']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    [RelayCommand(CanExecute = nameof(CanRefreshAll))]
    private Task RefreshAllAsync() => Workspace.RefreshAllAsync();
    /// <summary>
    /// Re-evaluated from the workspace handler when IsEmpty, HasData, AnyLoading, IncludedCount or
    /// Stale changes.
    /// </summary>
    private bool CanRefreshAll() => Workspace.Servers.Count > 0;

    [RelayCommand]
    private void IncludeAll() => Workspace.SetIncluded(ShownServers(), true);

    [RelayCommand]
    private void IncludeNone() => Workspace.SetIncluded(ShownServers(), false);

    /// <summary>
    /// Connect to the workspace the settings hold, or do nothing: a fresh
    /// window stays empty until its user asks for a server.
    /// </summary>
    public Task RestoreWorkspaceAsync() => Workspace.RestoreAsync();

    /// <summary>
    /// The server goes to the front of the recent list and becomes the last
    /// connection; when connections are remembered, its login also goes to
    /// the front of the saved connections.
    /// </summary>
    public void RememberConnection(ConnectionInfo info)
    {
        // An earlier entry for the same server is removed case-insensitively, the name goes first
        // trimmed, and the list keeps at most 20.
        Settings.RecentServers.RemoveAll(s => string.Equals(s, info.Server, StringComparison.OrdinalIgnoreCase));
        Settings.RecentServers.Insert(0, info.Server.Trim());
        if (Settings.RecentServers.Count > 20) Settings.RecentServers.RemoveRange(20, Settings.RecentServers.Count - 20);

        var saved = SavedConnection.From(info);
        /// The last connection made is where a new server starts from,
        /// whether or not anything is kept about it.
        Settings.LastConnection = saved;
        if (Settings.RememberConnections)
        {
            // A matching saved login is replaced and moved to the front; at most 40 are kept.
            Settings.SavedConnections.RemoveAll(c => c.Matches(info));
            Settings.SavedConnections.Insert(0, saved);
            if (Settings.SavedConnections.Count > 40) Settings.SavedConnections.RemoveRange(40, Settings.SavedConnections.Count - 40);
        }
        SaveSettings();
    }

    public void ForgetConnection(SavedConnection saved)
    {
        Settings.SavedConnections.Remove(saved);
        SaveSettings();
    }

    public void ClearSavedConnections()
    {
        Settings.SavedConnections.Clear();
        Settings.RecentServers.Clear();
        Settings.LastConnection = null;
        SaveSettings();
    }

    public void SaveSettings()
    {
        SettingsStore.Save(Settings);
        ShowSaveWarningOnce();
    }

    private bool _saveWarningShown;

    /// <summary>
    /// A settings file the computer would not let go gets said once, not on
    /// every toggle that could not keep its word.
    /// </summary>
    private void ShowSaveWarningOnce()
    {
        // Shown at most once for the life of this view model, whichever save produced the warning.
        if (_saveWarningShown || SettingsStore.SaveWarning is not { } message) return;
        _saveWarningShown = true;
        DialogService.ShowErrorAsync("Settings", message);
    }
}

/// <summary>One entry in a job-kind filter box: the filter's value and its label.</summary>
public sealed record KindOption(JobKind? Kind, string Label)
{
    /// <summary>
    /// Returns the label, so a combo box without a template shows it.
    /// </summary>
    public override string ToString() => Label;
}
