using System.Windows.Media;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.App.Models;
using AgentJobVisibility.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentJobVisibility.App.Services;

/// <summary>One server in the view: its connection, its data poller, and how it is painted.</summary>
public partial class ServerSession : ObservableObject
{
    private readonly WorkspaceService _workspace;

    /// <summary>
    /// When a connection has been failing, do not try it again before this moment. The pause grows
    /// with every consecutive failure, so a server that is down is not reconnected every thirty
    /// seconds for the rest of the day.
    /// </summary>
    public DateTime RetryAfter { get; private set; } = DateTime.MinValue;

    /// <summary>How long a refused sign-in is paused for on a server that has been read before.</summary>
    internal static readonly TimeSpan RefusedLoginPause = TimeSpan.FromHours(1);

    /// <summary>The offset the server reports, reconciled to a time zone where that is possible.</summary>
    public ServerClock Clock { get; private set; } = ServerClock.Identity;

    [ObservableProperty] private string _countersText = "";

    public ServerSession(WorkspaceService workspace, ConnectionInfo connection, bool included, int colorIndex, string? timeZoneOverride, AppSettings settings)
    {
        _workspace = workspace;
        Connection = connection;
        Data = new AgentDataService(settings) { Connection = connection };
        _included = included;
        ColorIndex = colorIndex;
        TimeZoneOverride = timeZoneOverride;

        // Any change that alters what the row shows re-raises every derived property, because
        // StateText, StateBrush and the rest each read several of these.
        Data.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(AgentDataService.IsLoading) or nameof(AgentDataService.LastError) or nameof(AgentDataService.LastLoaded)
                or nameof(AgentDataService.Snapshot))
            {
                RaiseStateChanged();
            }
            if (e.PropertyName == nameof(AgentDataService.IsLoading)) _workspace.OnLoadingChanged();
            if (e.PropertyName == nameof(AgentDataService.LastError)) _workspace.OnSessionChanged(this);
        };
        // New data recomputes the clock and the counters.
        Data.DataChanged += (_, _) => Rebuild();
    }

    public ConnectionInfo Connection { get; private set; }
    public AgentDataService Data { get; }
    public int ColorIndex { get; }

    public Brush Color => Palette.Server(ColorIndex);
    public string DisplayName => Connection.Server;
    public string? ServerName => Data.Snapshot?.ServerName;
    public ServerSnapshot? Snapshot => Data.Snapshot;
    public bool IsLoading => Data.IsLoading;
    public bool HasData => Data.HasData;
    public string? Error => Data.LastError;
    public bool HasError => Data.LastError is not null;
    /// <summary>
    /// Stale: data from an earlier read is still shown while the latest refresh failed.
    /// </summary>
    public bool IsStale => HasData && HasError;
    /// <summary>
    /// Asked for only before the first successful read. Once data is held, a missing password does
    /// not change the state.
    /// </summary>
    public bool NeedsPassword => !HasData && Connection.RequiresCredentials && string.IsNullOrEmpty(Connection.Password);

    /// <summary>Switched on, but beyond the number of servers the current edition reads.</summary>
    public bool OverLimit { get; private set; }

    /// <summary>Switched on and within the limit: counted, drawn and asked about.</summary>
    public bool IsRead => Included && !OverLimit;

    /// <summary>
    /// Not read while the edition is limited, so its job numbers are withheld until a license is
    /// added. Everything else is still shown.
    /// </summary>
    public bool NumbersWithheld { get; private set; }

    /// <summary>
    /// OverLimit is set before hidden is worked out, because hidden reads IsRead, which depends on
    /// it.
    /// </summary>
    internal void SetLimitState(bool over, bool limited)
    {
        var changed = OverLimit != over;
        if (changed)
        {
            OverLimit = over;
            OnPropertyChanged(nameof(OverLimit));
            OnPropertyChanged(nameof(IsRead));
        }

        var hidden = limited && !IsRead;
        // Withholding is unchanged, so only a flip of OverLimit needs the row redrawn.
        if (hidden == NumbersWithheld)
        {
            if (changed) RaiseStateChanged();
            return;
        }

        NumbersWithheld = hidden;
        if (hidden)
        {
            ClearNumbers();
        }
        // When the numbers are released they are recomputed from the snapshot. Without a snapshot
        // there is nothing to recompute, only the state to redraw.
        if (!hidden && Snapshot is not null) Rebuild();
        else RaiseStateChanged();
    }

    private void ClearNumbers()
    {
        RunningCount = 0;
        LongRunningCount = 0;
        FailedCount = 0;
        CountersText = "";
    }

    /// <summary>The status line under the timeline.</summary>
    public string StateText
    {
        get
        {
            if (OverLimit) return $"Needs a license: the free edition reads {3} servers";
            if (IsLoading) return "Reading…";
            // The order matters: the limit outranks everything else, and a stale server must be
            // caught before HasError, which is also true for it.
            if (IsStale) return $"Data from {Data.LastLoaded:HH:mm}, refresh failed" + RetryText;
            if (HasError) return "Could not read" + RetryText;
            if (Snapshot is null) return NeedsPassword ? "Password needed" : "Not connected";
            var when = $"Refreshed {Data.LastLoaded:HH:mm:ss}";
            var zone = Clock.IsLocalZone ? "" : " · " + Clock.Description;
            var skew = ClockSkewText;
            return when + zone + (skew is null ? "" : " · " + skew);
        }
    }

    public Brush StateBrush
    {
        get
        {
            if (OverLimit) return Palette.Gray;
            if (IsLoading) return Palette.Blue;
            // Red only when there is nothing to show; a failure with old data still on screen is
            // amber.
            if (HasError && !HasData) return Palette.Red;
            if (IsStale || HasWarnings) return Palette.Amber;
            return HasData ? Palette.Green : Palette.Gray;
        }
    }

    /// <summary>The counts that matter, for a panel too narrow to show the rest.</summary>
    public string CompactText
    {
        get
        {
            if (OverLimit) return "needs a license";
            if (HasData)
            {
                // Withheld numbers leave the line empty, including the job count.
                if (NumbersWithheld) return "";
                return $"{(RunningCount > 0 ? $"{RunningCount} running · " : "")}{(FailedCount > 0 ? $"{FailedCount} failed · " : "")}{JobCount} jobs";
            }
            if (NeedsPassword) return "password";
            return HasError ? "failed" : "";
        }
    }

    /// <summary>A multi-line tip for a row too narrow to show its roles, counts or errors.</summary>
    public string RowTooltip => string.Join(Environment.NewLine, new[]
    {
        ServerName is null || ServerName.Equals(DisplayName, StringComparison.OrdinalIgnoreCase) ? DisplayName : $"{DisplayName} ({ServerName})",
        StateText,
        RolesText,
        HasData ? CountersText : "",
        Error ?? "",
        WarningsText
    }.Where(line => !string.IsNullOrEmpty(line)));

    private string RetryText
    {
        get
        {
            if (!RetriesByItself) return " · login refused: not retried automatically, use Refresh";
            if (!HasData && Connection.Authentication == AuthenticationMode.EntraInteractive)
                return " · not retried automatically, use Refresh";
            // MaxValue means no automatic retry and is not shown as a time, and neither is a
            // moment already past.
            return (Data.LastFailureWasLogin ? " · login refused" : "") + (RetryAfter > DateTime.Now && RetryAfter < DateTime.MaxValue ? $" · next try {RetryAfter:HH:mm}" : "");
        }
    }

    /// <summary>Shown when a server's clock is well off: it explains odd timings on the timeline.</summary>
    public string? ClockSkewText
    {
        get
        {
            var snapshot = Snapshot;
            if (snapshot is null) return null;
            var skew = snapshot.ClockSkew;
            // Skews under two minutes are left out. The sign gives the direction: plus five
            // minutes reads as ahead, minus five as behind.
            if (skew.Duration() < TimeSpan.FromMinutes(2)) return null;
            return "server clock " + ScheduleDescriber.Duration(skew.Duration()) + " " + (skew > TimeSpan.Zero ? "ahead" : "behind");
        }
    }

    public string RolesText
    {
        get
        {
            var s = Snapshot;
            if (s is null) return "";
            if (s.IsContainedSession) return $"Inside contained AG {s.ContainedGroup} (primary now on {s.ServerName}): shows the group's jobs only";
            if (s.AvailabilityGroups is not { Count: > 0 }) return "";
            return string.Join(" · ", s.AvailabilityGroups.Select(a => a.Name + " " + a.RoleDisplay + (a.IsContained ? " (contained)" : "")));
        }
    }

    public string WarningsText => string.Join(Environment.NewLine, WarningLines);

    /// <summary>Each warning separately.</summary>
    public IReadOnlyList<string> WarningLines
    {
        get
        {
            var warnings = new List<string>();
            if (Data.IdentityNote is { } identity) warnings.Add(identity);
            if (Snapshot is { } s) warnings.AddRange(s.Warnings);
            // Distinct, so a note that also comes back among the snapshot's warnings is listed
            // only once.
            return warnings.Distinct().ToList();
        }
    }

    public bool HasWarnings => WarningsText.Length > 0;

    /// <summary>True when the union view may include this server's jobs in <paramref name="scope"/>.</summary>
    public bool IsPrimaryFor(string scope)
    {
        // A stale server's roles come from its last good read, so it is not treated as primary for
        // any scope.
        if (IsStale) return false;
        var s = Snapshot;
        if (s is null) return false;
        // A contained session is primary for every scope the snapshot lists. Otherwise only an
        // availability group on which this server is primary counts.
        if (s.IsContainedSession) return s.Scopes.Contains(scope, StringComparer.OrdinalIgnoreCase);
        return s.AvailabilityGroups.Any(a => a.IsPrimary && a.Scope.Equals(scope, StringComparison.OrdinalIgnoreCase));
    }

    public string GroupLabel => string.IsNullOrWhiteSpace(Group) ? "No group" : Group!;
    public string GroupSortKey => string.IsNullOrWhiteSpace(Group) ? "\uFFFF" : Group!;

    /// <summary>Consecutive failed refreshes. The pause is derived from this.</summary>
    public int ConsecutiveFailures { get; private set; }

    /// <summary>
    /// False after a refused sign-in on a server that has not been read yet: such a failure is not
    /// retried automatically.
    /// </summary>
    public bool RetriesByItself => !Data.LastFailureWasLogin || HasData;

    internal void NoteRefresh(bool ok)
    {
        if (ok)
        {
            // A success clears both, so the next failure starts again at 30 seconds.
            ConsecutiveFailures = 0;
            RetryAfter = DateTime.MinValue;
            return;
        }
        ConsecutiveFailures++;
        // 30 s, doubled with each consecutive failure, with the exponent capped at 5 and the
        // result at 900 s. Failures 1 to 5 wait 30, 60, 120, 240 and 480 s; the sixth and later
        // wait 900 s rather than 960.
        var pause = TimeSpan.FromSeconds(Math.Min(900, 30 * Math.Pow(2, Math.Min(ConsecutiveFailures - 1, 5))));
        // A refused sign-in waits an hour when the server has been read before, otherwise it is not retried.
        RetryAfter = !Data.LastFailureWasLogin ? DateTime.Now + pause : HasData ? DateTime.Now + RefusedLoginPause : DateTime.MaxValue;
        // StateText carries the time of the next try, so it is raised here.
        OnPropertyChanged(nameof(StateText));
    }

    /// <summary>A zone id to use instead of the one worked out from the offset, or null for that.</summary>
    public string? TimeZoneOverride { get; private set; }

    public DateTime ToLocal(DateTime serverTime) => Clock.ToLocal(serverTime);
    public DateTime ToServer(DateTime localTime) => Clock.ToServer(localTime);
    public DateTime NowLocal => Snapshot is { } s ? ToLocal(s.ServerNow) : DateTime.Now;

    public IReadOnlyList<JobRun> Runs => Data.Runs;
    public IReadOnlyList<JobRun> Running => (IReadOnlyList<JobRun>?)Snapshot?.Running ?? Array.Empty<JobRun>();
    public IReadOnlyList<AgentJob> Jobs => (IReadOnlyList<AgentJob>?)Snapshot?.Jobs ?? Array.Empty<AgentJob>();
    public IReadOnlyDictionary<JobKey, DurationBaseline> Baselines => Data.Baselines;

    internal void RebuildClock()
    {
        if (Snapshot is not { } s) return;
        // With server time shown, the identity clock leaves every time as the server reports it.
        Clock = _workspace.ShowServerTime ? ServerClock.Identity : ServerClock.For(s.UtcOffset, s.TimeZoneCandidates, TimeZoneOverride);
        OnPropertyChanged(nameof(StateText));
    }

    internal void Rebuild()
    {
        if (Snapshot is { } s)
        {
            // The clock is worked out again for every snapshot; this is how a new time zone
            // override takes effect.
            RebuildClock();
            JobCount = s.Jobs.Count;
            if (NumbersWithheld)
            {
                ClearNumbers();
            }
            else
            {
                RunningCount = s.Running.Count;
                LongRunningCount = DurationBaselines.FindLongRuns(s.Running, Data.Baselines).Count;
                // The 24-hour window for failures is measured from the server's own now.
                var since = s.ServerNow.AddDays(-1);
                FailedCount = Data.Index.CountSince(since, r => r.Outcome == RunOutcome.Failed);
                CountersText = $"{JobCount} jobs · {RunningCount} running" +
                    (LongRunningCount > 0 ? $" ({LongRunningCount} past its norm)" : "") +
                    (FailedCount > 0 ? $" · {FailedCount} failed 24h" : "");
            }
        }
        // Raised even without a snapshot, so a failed first read still redraws the row.
        RaiseStateChanged();
        _workspace.OnSessionChanged(this);
    }

    private void RaiseStateChanged()
    {
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(Error));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(IsStale));
        OnPropertyChanged(nameof(StateText));
        OnPropertyChanged(nameof(HasData));
        OnPropertyChanged(nameof(NeedsPassword));
        OnPropertyChanged(nameof(ServerName));
        OnPropertyChanged(nameof(RolesText));
        OnPropertyChanged(nameof(WarningsText));
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(StateBrush));
        OnPropertyChanged(nameof(CompactText));
        OnPropertyChanged(nameof(RowTooltip));
        OnPropertyChanged(nameof(ClockSkewText));
    }

    public void UpdateConnection(ConnectionInfo connection)
    {
        // Only a change of server drops the connection. Names are compared trimmed and ignoring
        // case, so "SQL01 " and "sql01" are the same server.
        if (!string.Equals(Connection.Server.Trim(), connection.Server.Trim(), StringComparison.OrdinalIgnoreCase))
            Data.Disconnect();
        Connection = connection;
        Data.Connection = connection;
        OnPropertyChanged(nameof(DisplayName));
        RaiseStateChanged();
    }

    public void SetTimeZoneOverride(string? zoneId)
    {
        TimeZoneOverride = zoneId;
        Rebuild();
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(GroupLabel))] private string? _group;

    [ObservableProperty] private bool _included;
    [ObservableProperty] private int _jobCount;
    [ObservableProperty] private int _runningCount;
    [ObservableProperty] private int _longRunningCount;
    [ObservableProperty] private int _failedCount;

    partial void OnIncludedChanged(bool value)
    {
        _workspace.OnInclusionChanged(this);
    }

    [RelayCommand] private Task Refresh() => _workspace.RefreshAsync(this, full: true);
    [RelayCommand] private Task Remove() => _workspace.RemoveAsync(this);
    [RelayCommand] private Task Edit() => _workspace.EditAsync(this);
    [RelayCommand] private void Solo() => _workspace.Solo(this);
}
