/*
 * Keeps the observable list of server sessions, reads them through a shared concurrency gate, and
 * merges the sessions that hold data into one WorkspaceSnapshot that it publishes through
 * DataChanged. Each read request is keyed by session in _waiting, so a second request joins the
 * first one. A read waits for a slot, refreshes the session's data and, after the first successful
 * read, checks whether another listed session already shows the same server. Change notices are
 * grouped by a DispatcherTimer whose delay grows with the server count and the measured view
 * timings, while a poll timer drives periodic reads within budgets for full reads and retries.
 * Bulk adds, bulk removes and inclusion changes use counters to put off reconfiguring until the
 * batch ends, and an optional server limit marks the included servers past the count as over the
 * limit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AgentJobVisibility.App.Models;
using AgentJobVisibility.Core;
using AgentJobVisibility.Core.Import;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentJobVisibility.App.Services;

public partial class WorkspaceService : ObservableObject
{
    /// <summary>
    /// During a bulk add, this many login refusals in a row (in completion order) cancel every read
    /// still waiting for a slot.
    /// </summary>
    public const int LoginRefusalLimit = 5;
    /// <summary>
    /// Size of the probe group read first in a bulk add when enough of the new servers need
    /// credentials.
    /// </summary>
    public const int LoginTrialSize = 3;

    /// <summary>
    /// Above zero while RemoveMany, SetIncluded or Solo changes many sessions; CollectionChanged
    /// and OnInclusionChanged then skip their per-item work, which the caller does once at the end.
    /// </summary>
    private int _bulkDepth;
    /// <summary>
    /// Number of running AddManyAsync calls; while above zero the change pause is 10 seconds and
    /// collection changes do not reconfigure anything.
    /// </summary>
    private int _addRunning;
    private readonly AppSettings _settings;
    /// <summary>
    /// Bounds how many session reads run at once; ConfigureConcurrency keeps its Limit in step with
    /// the server count.
    /// </summary>
    private readonly ReadGate _refreshSlots;
    /// <summary>
    /// Colour index for the next new session; RestoreAsync moves it past every saved index so new
    /// servers do not reuse one.
    /// </summary>
    private int _nextColor;
    private long _version;
    /// <summary>
    /// Set by QueueChange; the change timer rebuilds the snapshot only when this is set, otherwise
    /// it only refreshes the loading and stale notices.
    /// </summary>
    private bool _dataDirty;
    /// <summary>
    /// Environment.TickCount64 value at which the change timer is due, so other methods can tell
    /// how long until it fires.
    /// </summary>
    private long _changeDueAt;
    private DispatcherTimer? _statusTimer;
    /// <summary>
    /// Last ServersOverLimit value announced, so the property notice is raised only when the count
    /// really changes.
    /// </summary>
    private int _reportedOverLimit;

    /// <summary>
    /// Sessions created by AddManyAsync that have not started yet; QueueRead skips them so that
    /// only the bulk add path reads them.
    /// </summary>
    private readonly HashSet<ServerSession> _adding = new();
    private readonly DispatcherTimer _changeTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly DispatcherTimer _pollTimer = new();
    /// <summary>
    /// At most one pending read per session; later requests merge into it instead of queueing
    /// another.
    /// </summary>
    private readonly Dictionary<ServerSession, PendingRead> _waiting = new();
    /// <summary>
    /// Sessions being read for an add or edit the user is waiting on; DecideStay writes no note on
    /// the twin for these, since the user gets a dialog instead.
    /// </summary>
    private readonly HashSet<ServerSession> _readForUser = new();

    public ObservableCollection<ServerSession> Servers { get; } = new();

    public WorkspaceService(AppSettings settings)
    {
        _settings = settings;
        // Servers is still empty here, so with the automatic setting the first limit is 8: (0 + 9)
        // / 10 is 0, clamped up to 8.
        _refreshSlots = new ReadGate(ConcurrentReads);
        _changeTimer.Tick += (_, _) =>
        {
            _changeTimer.Stop();
            // A pending data change gets a full Recombine, which raises the loading and stale
            // notices itself.
            if (_dataDirty)
            {
                _dataDirty = false;
                Recombine();
                return;
            }
            OnPropertyChanged(nameof(AnyLoading));
            OnPropertyChanged(nameof(Stale));
        };
        _pollTimer.Tick += async (_, _) => await AutoRefreshAsync();
        ConfigureAutoRefresh();
        // Every list change reapplies the server limit and reads the sessions it frees, even
        // inside a batch; only reconfiguring waits for the batch to finish.
        Servers.CollectionChanged += (_, _) =>
        {
            foreach (ServerSession session in ApplyServerLimit())
                ReadIfNeverRead(session);
            if (_bulkDepth > 0 || _addRunning > 0)
                return;
            ConfigureConcurrency();
            ConfigureAutoRefresh();
        };
        // Version 0 with no sessions, so Current is never null before the first Recombine.
        Current = new WorkspaceSnapshot(0, Array.Empty<ServerSession>(), new Dictionary<string, ServerSession>(), false, DateTime.Now);
    }

    public event EventHandler<WorkspaceSnapshot>? DataChanged;

    public WorkspaceSnapshot Current { get; private set; }

    public bool IsEmpty => Servers.Count == 0;

    public bool AnyLoading => Servers.Any(s => s.IsLoading);

    public bool HasData => Servers.Any(s => s.IsRead && s.HasData);

    public int IncludedCount => Servers.Count(s => s.Included);

    /// <summary>
    /// Read sessions that are stale, plus those that finished without data and are not loading,
    /// such as after a failed read.
    /// </summary>
    public IReadOnlyList<ServerSession> Stale =>
        Servers.Where(s => s.IsRead && (s.IsStale || !s.HasData && !s.IsLoading)).ToList();

    public Window? Owner { get; set; }

    public Func<ServerSession, Task<ConnectionInfo>>? EditConnection { get; set; }

    /// <summary>
    /// Server time is offered only while at most one server is included.
    /// </summary>
    public bool ShowServerTime => _settings.ShowServerTime && !(IncludedCount > 1);

    /// <summary>
    /// Timings measured outside this class; ChangePauseMs scales the change delay from them.
    /// </summary>
    public static double LastViewRebuildMs { get; set; }

    public static double LastViewBackgroundMs { get; set; }

    /// <summary>
    /// Null means no limit; any value makes included servers past that count over the limit.
    /// </summary>
    public int? ServerLimit { get; private set; }

    public int ServersOverLimit => Servers.Count(s => s.OverLimit);

    public Func<string, Task>? LimitReached { get; set; }

    /// <summary>
    /// Creates a session for every new name first, then reads them all through the gate and records
    /// one result per input row, in input order. When at least LoginTrialSize new servers use
    /// credentials and more servers than that are pending, those few are read first as a probe, and
    /// a full refusal stops the run. Failed, duplicate and cancelled servers are taken out of the
    /// list again, except that unreachable ones stay when keepUnreachable is set. Rows never
    /// recorded are returned as not tried.
    /// </summary>
    public async Task<BulkAddRun> AddManyAsync(IReadOnlyList<(ConnectionInfo, string)> servers, bool keepUnreachable, IProgress<BulkAddProgress>? progress = null, CancellationToken ct = default)
    {
        var results = new BulkAddResult[servers.Count];
        var pending = new List<(int Index, ServerSession Session)>();
        // Seeded with the keys of the listed servers, so Add returning false also catches a name
        // repeated inside this batch.
        var known = new HashSet<string>(Servers.Select(s => ServerNameKey.Of(s.Connection.Server)), StringComparer.Ordinal);
        int done = 0;
        int added = 0;
        int duplicates = 0;
        int failed = 0;
        int refusedInARow = 0;
        var refusedStreak = new List<(int Index, ServerSession Session)>();
        string? stoppedBecause = null;
        // Linked to the caller's token; cancelling it only stops reads still waiting for a slot,
        // because the token is passed only to the gate's wait.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

        void Report() =>
            progress?.Report(new BulkAddProgress(done, servers.Count, added, duplicates, failed));

        void Record(int index, BulkAddResult result)
        {
            results[index] = result;
            done++;
            switch (result.Outcome)
            {
                case BulkAddOutcome.Added:
                case BulkAddOutcome.AddedWithWarnings:
                    added++;
                    break;
                case BulkAddOutcome.AlreadyListed:
                case BulkAddOutcome.SameAsExisting:
                    duplicates++;
                    break;
                case BulkAddOutcome.Failed:
                    failed++;
                    break;
            }
            Report();
        }

        // Runs once the run stops on login refusals: removes the refused servers that
        // keepUnreachable had kept and marks their rows as not in the workspace.
        void DropRefused()
        {
            foreach (var (index, refused) in refusedStreak)
            {
                Servers.Remove(refused);
                results[index] = results[index] with { IsInWorkspace = false };
            }
            refusedStreak.Clear();
        }

        async Task AddOneAsync((int Index, ServerSession Session) p)
        {
            var (index, candidate) = p;
            string name = candidate.DisplayName;
            // Taken out of _adding first, so the normal read paths no longer skip this session;
            // any read they queue merges with the one below through _waiting.
            _adding.Remove(candidate);
            if (candidate.NeedsPassword)
            {
                Servers.Remove(candidate);
                Record(index, new BulkAddResult(name, BulkAddOutcome.Failed, "no password for this login"));
                return;
            }
            if (candidate.OverLimit)
            {
                Record(index, new BulkAddResult(name, BulkAddOutcome.NotStarted, "in the list, not read: this needs a license") { IsInWorkspace = true });
                return;
            }

            _readForUser.Add(candidate);
            bool read;
            try
            {
                read = await QueueReadAsync(candidate, true, stop.Token);
            }
            finally
            {
                _readForUser.Remove(candidate);
            }

            // A false read means it was cancelled while waiting, removed, or not within the limit;
            // a session that stayed in the list over the limit is reported as needing a license.
            if (!read && candidate.OverLimit && Servers.Contains(candidate))
            {
                Record(index, new BulkAddResult(name, BulkAddOutcome.NotStarted, "in the list, not read: this needs a license") { IsInWorkspace = true });
                return;
            }
            if (!read)
            {
                Servers.Remove(candidate);
                // With no login stop, a false read came from the caller's cancellation, hence the
                // different wording.
                Record(index, new BulkAddResult(name, BulkAddOutcome.NotStarted, stoppedBecause == null ? "stopped before it was read" : "not tried"));
                return;
            }
            if (!candidate.HasData)
            {
                bool loginRefused = candidate.Data.LastFailureWasLogin;
                // Example: with keepUnreachable set, a refused server is kept while the run goes
                // on but dropped once it has stopped; a failure that is not a login refusal is
                // always kept.
                bool keep = keepUnreachable && (!loginRefused || stoppedBecause == null);
                if (!keep)
                    Servers.Remove(candidate);
                Record(index, new BulkAddResult(name, BulkAddOutcome.Failed, candidate.Error ?? "could not be read") { IsInWorkspace = keep, LoginRefused = loginRefused });
                // Any result other than a login refusal resets the streak, so the count and the
                // streak list only cover refusals in a row.
                refusedInARow = loginRefused ? refusedInARow + 1 : 0;
                if (!loginRefused)
                    refusedStreak.Clear();
                else if (keep)
                    refusedStreak.Add(p);
                // Example: with a limit of 5, the fifth refusal in a row cancels every waiting
                // read and removes the refused servers kept so far.
                if (refusedInARow >= LoginRefusalLimit && stoppedBecause == null)
                {
                    stoppedBecause = $"{LoginRefusalLimit} servers in a row refused this login, so the rest were not tried. Check the login and the password, then add the remaining servers again.";
                    DebugLog.Write($"bulk add stopped: {LoginRefusalLimit} servers in a row refused the login");
                    stop.Cancel();
                    DropRefused();
                }
                return;
            }

            refusedInARow = 0;
            refusedStreak.Clear();
            // The read worked but DecideStay took the session out because another listed session
            // has the same identity.
            if (!Servers.Contains(candidate) && TwinOf(candidate) is { } twin)
            {
                Record(index, new BulkAddResult(name, BulkAddOutcome.SameAsExisting, "the same as " + twin.DisplayName));
                return;
            }

            // Only the first warning line goes into the result.
            IReadOnlyList<string> warnings = candidate.WarningLines;
            Record(index, warnings.Count != 0
                ? new BulkAddResult(name, BulkAddOutcome.AddedWithWarnings, warnings[0]) { IsInWorkspace = true }
                : new BulkAddResult(name, BulkAddOutcome.Added, $"{candidate.JobCount} jobs") { IsInWorkspace = true });
        }

        // Kept raised for the whole run, so list changes do not reconfigure anything and the
        // change pause stays long until the finally block.
        _addRunning++;
        try
        {
            for (int i = 0; i < servers.Count; i++)
            {
                var (connection, group) = servers[i];
                string server = connection.Server.Trim();
                // A blank name is recorded as already listed with IsInWorkspace false, since
                // nothing was added for it.
                if (server.Length == 0 || !known.Add(ServerNameKey.Of(server)))
                {
                    Record(i, new BulkAddResult(server, BulkAddOutcome.AlreadyListed, "already in the server list") { IsInWorkspace = server.Length > 0 });
                    continue;
                }
                // ArchiveAllowed stays false until DecideStay has checked this session against the
                // other listed sessions.
                var session = new ServerSession(this, connection, true, _nextColor++, null, _settings) { Group = Blank(group) };
                session.Data.ArchiveAllowed = false;
                Servers.Add(session);
                _adding.Add(session);
                pending.Add((i, session));
            }
            ConfigureConcurrency();
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IncludedCount));
            Report();

            // The probe takes only servers that need credentials and have a password available,
            // because the others cannot show a login refusal.
            var first = pending
                .Where(p => p.Session.Connection.RequiresCredentials && !p.Session.NeedsPassword)
                .Take(LoginTrialSize)
                .ToList();
            // Example: 10 pending with 3 probe servers runs those 3 first and the other 7 after;
            // with fewer than 3 probe servers, or only 3 pending, first is cleared and all run
            // together.
            if (first.Count == LoginTrialSize && pending.Count > LoginTrialSize)
            {
                await Task.WhenAll(first.Select(AddOneAsync));
                // Only the three probe reads ran, so a count of three means each one was refused.
                if (refusedInARow >= LoginTrialSize && stoppedBecause == null)
                {
                    stoppedBecause = $"The first {LoginTrialSize} servers refused this login, so nothing else was tried. Check the login and the password, then add the servers again.";
                    DebugLog.Write($"bulk add stopped: the first {LoginTrialSize} servers refused the login");
                    stop.Cancel();
                    DropRefused();
                }
            }
            else
            {
                first.Clear();
            }
            // The servers already handled by the probe are left out; every other pending server
            // waits for a slot, or ends as not tried if the run was cancelled.
            await Task.WhenAll(pending.Except(first).Select(AddOneAsync));
        }
        finally
        {
            // Runs even if a read throws: clears the markers, reconfigures once, saves the final
            // list and asks for an immediate recombine.
            _addRunning--;
            foreach (var (_, session) in pending)
                _adding.Remove(session);
            ConfigureConcurrency();
            ConfigureAutoRefresh();
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(IncludedCount));
            Save();
            QueueChange(true);
        }

        DebugLog.Write($"bulk add of {servers.Count} server(s): {added} added, {duplicates} duplicate(s), {failed} failed, {servers.Count - done} not started");
        return new BulkAddRun(
            results.Select((r, i) => r ?? new BulkAddResult(servers[i].Item1.Server, BulkAddOutcome.NotStarted, "not tried")).ToList(),
            stoppedBecause);
    }

    /// <summary>
    /// Removes the given sessions, then reconfigures, saves and recombines once instead of per
    /// removal.
    /// </summary>
    public void RemoveMany(IEnumerable<ServerSession> sessions)
    {
        _bulkDepth++;
        try
        {
            // Copied first, so the argument may be Servers itself.
            foreach (ServerSession session in sessions.ToList())
                Servers.Remove(session);
        }
        finally
        {
            _bulkDepth--;
        }
        ConfigureConcurrency();
        ConfigureAutoRefresh();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IncludedCount));
        Save();
        QueueChange(true);
    }

    public void SetIncluded(IEnumerable<ServerSession> sessions, bool included)
    {
        // Copied once, because the list is used again after the loop.
        var list = sessions.ToList();
        _bulkDepth++;
        try
        {
            // _bulkDepth keeps OnInclusionChanged from acting on each change; the limit, save and
            // reads follow once after the loop.
            foreach (ServerSession session in list)
                session.Included = included;
        }
        finally
        {
            _bulkDepth--;
        }
        var released = ApplyServerLimit();
        OnPropertyChanged(nameof(IncludedCount));
        Save();
        // Only newly included sessions can need their first read, together with those the limit
        // freed.
        if (included)
        {
            foreach (ServerSession session in list)
                ReadIfNeverRead(session);
        }
        foreach (ServerSession session in released)
            ReadIfNeverRead(session);
        QueueChange(true);
    }

    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Maps each loaded scope to one session. A fresh session scores 2 and being primary for the
    /// scope adds 1, so a fresh non-primary session (2) beats a stale primary one (1), and on a tie
    /// the session earlier in the list keeps the scope.
    /// </summary>
    private void Recombine()
    {
        foreach (ServerSession session in Servers)
            session.RebuildClock();

        var shown = Servers.Where(s => s.IsRead && s.HasData).ToList();
        var byScope = new Dictionary<string, ServerSession>(StringComparer.OrdinalIgnoreCase);
        foreach (ServerSession session in shown)
        {
            foreach (string scope in session.Snapshot.LoadedScopes)
            {
                int Rank(ServerSession s) => (s.IsStale ? 0 : 2) + (s.IsPrimaryFor(scope) ? 1 : 0);

                if (!byScope.TryGetValue(scope, out var holder) || Rank(session) > Rank(holder))
                    byScope[scope] = session;
            }
        }

        // Server time is used only when ShowServerTime holds and exactly one session has data;
        // otherwise the local clock.
        DateTime now = ShowServerTime && shown.Count == 1 ? shown[0].Snapshot.ServerNow : DateTime.Now;
        // Marked as multiple when more than one session or more than one scope is shown.
        Current = new WorkspaceSnapshot(++_version, shown, byScope, shown.Count > 1 || byScope.Count > 1, now);
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasData));
        OnPropertyChanged(nameof(AnyLoading));
        OnPropertyChanged(nameof(IncludedCount));
        OnPropertyChanged(nameof(Stale));
        DataChanged?.Invoke(this, Current);
    }

    /// <summary>
    /// Deferred, so a burst of session changes leads to a single Recombine.
    /// </summary>
    internal void OnSessionChanged(ServerSession session) => QueueChange(false);

    /// <summary>
    /// Refreshes only the loading and stale notices after a short pause. Nothing is scheduled when
    /// a status update is already pending or the change timer fires within that pause, since its
    /// tick raises the same notices.
    /// </summary>
    internal void OnLoadingChanged()
    {
        if (_statusTimer is { IsEnabled: true })
            return;
        double pause = ChangePauseMs(false);
        if (_changeTimer.IsEnabled && _changeDueAt - Environment.TickCount64 <= pause)
            return;
        _statusTimer ??= NewStatusTimer();
        _statusTimer.Interval = TimeSpan.FromMilliseconds(pause);
        _statusTimer.Start();
    }

    /// <summary>
    /// Runs for a single inclusion change; batch callers raise _bulkDepth and do this work
    /// themselves once.
    /// </summary>
    internal void OnInclusionChanged(ServerSession session)
    {
        if (_bulkDepth > 0)
            return;
        foreach (ServerSession released in ApplyServerLimit())
            ReadIfNeverRead(released);
        Save();
        OnPropertyChanged(nameof(IncludedCount));
        ReadIfNeverRead(session);
        QueueChange(true);
    }

    /// <summary>
    /// Reads again only sessions that have no data, are not loading, and can reconnect without a
    /// prompt on their own.
    /// </summary>
    private void ReadIfNeverRead(ServerSession session)
    {
        if (session.IsRead && !session.HasData && !session.IsLoading && CanConnectSilently(session) && session.RetriesByItself)
            QueueRead(session, true);
    }

    /// <summary>
    /// An immediate change restarts the timer at 30 ms; a deferred one starts it only if it is not
    /// running, so steady changes cannot keep pushing the rebuild back.
    /// </summary>
    private void QueueChange(bool now = false)
    {
        _dataDirty = true;
        if (!now)
        {
            StartChangeTimer();
            return;
        }
        RestartChangeTimer(30);
    }

    private void StartChangeTimer()
    {
        if (!_changeTimer.IsEnabled)
            RestartChangeTimer(ChangePauseMs(true));
    }

    private void RestartChangeTimer(double milliseconds)
    {
        _changeTimer.Stop();
        _changeTimer.Interval = TimeSpan.FromMilliseconds(milliseconds);
        _changeDueAt = Environment.TickCount64 + (long)milliseconds;
        _changeTimer.Start();
    }

    /// <summary>
    /// Example: 100 servers give 300 + 500 = 800 ms; with a 50 ms view rebuild the measured value
    /// is 500, and for views a 600 ms background pass raises it to 1200, so 1200 ms. During a bulk
    /// add the base is 10 seconds, and the result always stays between 300 ms and 30 seconds.
    /// </summary>
    private double ChangePauseMs(bool forViews)
    {
        int pause = Math.Clamp(300 + 5 * Servers.Count, 300, 2000);
        if (_addRunning > 0)
            pause = 10_000;
        double measured = 10 * LastViewRebuildMs;
        if (forViews)
            measured = Math.Max(measured, 2 * LastViewBackgroundMs);
        return Math.Clamp(Math.Max(pause, measured), 300d, 30_000d);
    }

    /// <summary>
    /// Only shortens a pending delay, for example when a costlier view is no longer visible; a wait
    /// that is already shorter is left alone.
    /// </summary>
    internal void OnVisibleViewChanged()
    {
        if (!_changeTimer.IsEnabled)
            return;
        double pause = ChangePauseMs(true);
        if (_changeDueAt - Environment.TickCount64 > pause)
            RestartChangeTimer(pause);
    }

    private DispatcherTimer NewStatusTimer()
    {
        var timer = new DispatcherTimer();
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            OnPropertyChanged(nameof(AnyLoading));
            OnPropertyChanged(nameof(Stale));
        };
        return timer;
    }

    public async Task RestoreAsync()
    {
        // A settings file with only a last connection gets it moved into the workspace list as one
        // included server.
        if (_settings.Workspace.Count == 0 && _settings.LastConnection is { } last)
        {
            _settings.Workspace.Add(new WorkspaceServer { Connection = last, Included = true });
            _settings.LastConnection = null;
        }
        foreach (WorkspaceServer saved in _settings.Workspace)
        {
            var session = new ServerSession(this, saved.Connection.ToInfo(), saved.Included, saved.ColorIndex, saved.TimeZoneId, _settings) { Group = saved.Group };
            _nextColor = Math.Max(_nextColor, saved.ColorIndex + 1);
            // Each Add raises CollectionChanged, so the limit and configuration follow the list as
            // it grows.
            Servers.Add(session);
        }
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IncludedCount));
        OnPropertyChanged(nameof(Stale));
        if (!_settings.ReconnectAtStartup)
            return;
        // Applied before reading, so servers past the limit are not read at startup.
        ApplyServerLimit();
        await Task.WhenAll(Servers.Where(s => s.IsRead && CanConnectSilently(s)).Select(s => RefreshAsync(s, true)));
    }

    /// <summary>
    /// Interactive Entra sign-in needs a prompt, so such servers are never read in the background.
    /// </summary>
    private static bool CanConnectSilently(ServerSession s) =>
        !s.NeedsPassword && s.Connection.Authentication != AuthenticationMode.EntraInteractive;

    public async Task<ServerSession?> AddAsync(ConnectionInfo connection)
    {
        // Names are compared trimmed and case-insensitively against the listed servers.
        if (Servers.Any(s => string.Equals(s.Connection.Server.Trim(), connection.Server.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            DebugLog.Write("add " + connection.Server + ": already in the workspace", connection.Server);
            await DialogService.ShowErrorAsync("Already in the workspace", connection.Server + " is already in the server list.");
            return null;
        }

        var session = new ServerSession(this, connection, true, _nextColor++, null, _settings);
        session.Data.ArchiveAllowed = false;
        Servers.Add(session);
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IncludedCount));
        // Saved before reading, so the server stays in the list even when the read fails.
        Save();

        ServerSession? twin = await ReadForUserAsync(session);
        // A twin means DecideStay has already taken the new session out of the list.
        if (twin != null)
        {
            await DialogService.ShowErrorAsync("Already in the workspace", $"{connection.Server} leads to {SameThing(session)}, which {twin.DisplayName} already shows, so it was not added twice.");
            return null;
        }
        if (!session.HasData && session.Error is { } error)
        {
            DebugLog.Write("add " + connection.Server + ": could not read the server: " + error, connection.Server);
            await DialogService.ShowErrorAsync("Could not read the server", connection.Server + "\n\n" + error + "\n\nThe server stays in the list; use Refresh to try again.");
        }
        return session;
    }

    public Task RemoveAsync(ServerSession session)
    {
        Servers.Remove(session);
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(IncludedCount));
        Save();
        QueueChange(true);
        return Task.CompletedTask;
    }

    public async Task EditAsync(ServerSession session)
    {
        if (EditConnection == null)
            return;
        ConnectionInfo edited = await EditConnection(session);
        // A null result means the edit dialog was cancelled.
        if (edited == null)
            return;
        session.UpdateConnection(edited);
        Save();
        ServerSession? twin = await ReadForUserAsync(session);
        if (twin != null)
            await DialogService.ShowErrorAsync("Already in the workspace", $"{session.DisplayName} leads to {SameThing(session)}, which {twin.DisplayName} already shows, so it was taken out of the server list.");
    }

    /// <summary>
    /// Finds another listed session whose snapshot identity matches, ignoring case; a session
    /// without a snapshot identity has no twin.
    /// </summary>
    private ServerSession? TwinOf(ServerSession session)
    {
        string? identity = session.Snapshot?.WorkspaceIdentity;
        if (identity == null)
            return null;
        return Servers.FirstOrDefault(s => !ReferenceEquals(s, session)
            && string.Equals(s.Snapshot?.WorkspaceIdentity, identity, StringComparison.OrdinalIgnoreCase));
    }

    private static string SameThing(ServerSession session)
    {
        ServerSnapshot? snapshot = session.Snapshot;
        if (snapshot == null || !snapshot.IsContainedSession)
            return "the instance " + session.ServerName;
        return "the contained availability group " + snapshot.ContainedGroup;
    }

    /// <summary>
    /// Reads a session for an add or edit and returns the twin if the read caused its removal. If
    /// the session is already being read for the user elsewhere, it only reads again and reports no
    /// twin.
    /// </summary>
    private async Task<ServerSession?> ReadForUserAsync(ServerSession session)
    {
        if (!_readForUser.Add(session))
        {
            await ReadWithinLimitAsync(session);
            return null;
        }
        // Taken before the read, to tell whether this read is the one that allowed archiving.
        bool undecided = !session.Data.ArchiveAllowed;
        try
        {
            await ReadWithinLimitAsync(session);
        }
        finally
        {
            _readForUser.Remove(session);
        }
        if (!Servers.Contains(session))
            return TwinOf(session);
        // Archiving was only just allowed, so another full read is queued to run with it allowed.
        if (undecided && session.Data.ArchiveAllowed && _settings.KeepLocalHistory)
            QueueRead(session, true);
        return null;
    }

    /// <summary>
    /// Called after the first successful read of a session not yet allowed to archive. With no twin
    /// the session stays and may archive; with a twin it is removed and logged, and for background
    /// reads the twin gets a note with the other name.
    /// </summary>
    private void DecideStay(ServerSession session)
    {
        ServerSession? twin = TwinOf(session);
        if (twin == null)
        {
            session.Data.ArchiveAllowed = true;
            return;
        }
        Servers.Remove(session);
        Guid? groupId = session.Snapshot.ContainedGroupId;
        string what = groupId is { } id
            ? $"contained availability group {id:N}"
            : "the instance " + session.ServerName;
        DebugLog.Write($"{session.DisplayName}: same as {twin.DisplayName} ({what}), not kept in the server list", session.DisplayName, twin.DisplayName, session.ServerName);
        if (!_readForUser.Contains(session))
        {
            string target = groupId == null
                ? "the instance " + session.ServerName + ", which this server already shows"
                : "the contained availability group that this server already shows";
            twin.Data.NoteOtherName($"{session.DisplayName} leads to {target}, so it was taken out of the server list when it was first read ({DateTime.Now:yyyy-MM-dd HH:mm}).");
        }
        // A bulk add saves once at the end instead.
        if (_addRunning == 0)
            Save();
        QueueChange(false);
    }

    /// <summary>
    /// Outside the limit the LimitReached callback gets the reason; a session needing a password
    /// opens the edit dialog instead. Otherwise the read is queued and its wait for a slot is moved
    /// to the front, so a read the user asked for goes before background reads.
    /// </summary>
    public Task RefreshAsync(ServerSession session, bool full)
    {
        if (!WithinServerLimit(session))
            return LimitReached?.Invoke(session.OverLimit ? $"Reading more than {ServerLimit} servers" : "Reading a server that is not ticked") ?? Task.CompletedTask;
        if (session.NeedsPassword)
            return EditAsync(session);
        Task read = QueueRead(session, full);
        // No entry means the read has already left the queue, so there is nothing to move.
        if (_waiting.TryGetValue(session, out var pending) && pending.Turn is { } turn)
            _refreshSlots.MoveFirst(turn);
        return read;
    }

    /// <summary>
    /// The automatic setting gives one read per ten servers, between 8 and 32; for example 250
    /// servers give (250 + 9) / 10 = 25. A set value is clamped to 1–32.
    /// </summary>
    private int ConcurrentReads =>
        _settings.ConcurrentReads <= 0
            ? Math.Clamp((Servers.Count + 9) / 10, 8, 32)
            : Math.Clamp(_settings.ConcurrentReads, 1, 32);

    /// <summary>Descreve o agendamento de atualizacao para o dialogo informativo de polling.</summary>
    public string DescribeSchedule()
    {
        int n = Servers.Count;
        if (n == 0)
            return "No servers in the workspace yet.";
        // Example: at 1000 servers PollSeconds is at least 60, since 0.06 × 1000 = 60.
        string polling = _settings.AutoRefreshSeconds <= 0
            ? "the automatic refresh is off"
            : $"running jobs are checked every {PollSeconds:0} seconds";
        string archive = !_settings.KeepLocalHistory ? "the local archive is off"
            : AgentDataService.ArchiveEvery > FullEvery
                ? $"the local archive is written every {AgentDataService.ArchiveEvery.TotalMinutes:0} minutes"
                : "the local archive is written with every full read";
        return $"With {n} server{(n == 1 ? "" : "s")} in the workspace: {polling}; every server is read in full every {FullEvery.TotalMinutes:0} minutes; {ConcurrentReads} servers are read at the same time; {archive}; one read takes at most {AgentDataService.HistoryRowLimit:N0} history rows from a server.";
    }

    /// <summary>Segundos entre leituras de polling dos jobs em um servidor.</summary>
    private double PollSeconds =>
        Math.Max(Math.Max(10, _settings.AutoRefreshSeconds), Math.Min(120, 0.06 * Servers.Count));

    /// <summary>Intervalo entre atualizacoes completas dos servidores.</summary>
    private TimeSpan FullEvery =>
        TimeSpan.FromSeconds(Math.Max(60 * Math.Max(1, _settings.FullRefreshMinutes), 0.6 * Servers.Count));

    /// <summary>Ajusta a capacidade e o intervalo com base na contagem de servidores.</summary>
    public void ConfigureConcurrency()
    {
        int concurrency = ConcurrentReads;
        _refreshSlots.Limit = concurrency;
        // Example: 100 servers give an archive interval of 1200 seconds and 12,000,000 / 100 =
        // 120,000 history rows per read; the interval is capped at one hour and the rows are kept
        // between 25,000 and 1,000,000.
        AgentDataService.ArchiveEvery = TimeSpan.FromSeconds(Math.Min(3600, 12.0 * Servers.Count));
        AgentDataService.HistoryRowLimit = Math.Clamp(12_000_000 / Math.Max(1, Servers.Count), 25_000, 1_000_000);
        ThreadPool.GetMinThreads(out int workerThreads, out int completionThreads);
        // Raises the thread pool minimum to the read slots plus one per processor, so reads
        // starting at once do not wait for the pool to grow.
        int wanted = concurrency + Environment.ProcessorCount;
        if (workerThreads < wanted)
            ThreadPool.SetMinThreads(wanted, completionThreads);
    }

    /// <summary>
    /// Sessions still in _adding are skipped; only AddManyAsync reads them.
    /// </summary>
    private Task QueueRead(ServerSession session, bool full) =>
        _adding.Contains(session) ? Task.CompletedTask : QueueReadAsync(session, full, CancellationToken.None);

    /// <summary>
    /// Returns the pending read for the session if there is one, upgrading it to a full read when
    /// asked. The result is false when the read was cancelled, the session was removed or it is
    /// outside the limit, and true once a refresh ran, even if that refresh failed.
    /// </summary>
    private Task<bool> QueueReadAsync(ServerSession session, bool full, CancellationToken ct)
    {
        if (_waiting.TryGetValue(session, out var pending))
        {
            pending.Full |= full;
            return pending.Task;
        }
        pending = new PendingRead { Full = full };
        _waiting[session] = pending;
        // The local function runs up to its first await before returning, so Turn is already set
        // when the task is stored.
        pending.Task = ReadInTurnAsync();
        return pending.Task;

        async Task<bool> ReadInTurnAsync()
        {
            try
            {
                pending.Turn = _refreshSlots.WaitAsync(ct);
                await pending.Turn;
            }
            catch (OperationCanceledException)
            {
                _waiting.Remove(session);
                return false;
            }
            try
            {
                // Removed once the slot is held, so a request made during the refresh starts a
                // fresh read instead of joining one that has already begun.
                _waiting.Remove(session);
                if (!Servers.Contains(session))
                    return false;
                if (!WithinServerLimit(session))
                    return false;
                bool ok = await session.Data.RefreshAsync(pending.Full);
                session.NoteRefresh(ok);
                // The first successful read of a session not yet allowed to archive decides
                // whether it stays.
                if (ok && !session.Data.ArchiveAllowed && Servers.Contains(session))
                    DecideStay(session);
                return true;
            }
            finally
            {
                // The slot is given back on every path after the wait succeeded, including removal
                // and exceptions.
                _refreshSlots.Release();
            }
        }
    }

    /// <summary>
    /// Full reads for every session that needs no password; sessions still in a bulk add are
    /// skipped by QueueRead.
    /// </summary>
    public Task RefreshAllAsync() =>
        Task.WhenAll(Servers.Where(s => s.IsRead && !s.NeedsPassword).Select(s => QueueRead(s, true)));

    public void SetAllIncluded(bool included) => SetIncluded(Servers, included);

    /// <summary>
    /// Includes only the given session, then applies the limit, saves and reads it once instead of
    /// per change.
    /// </summary>
    public void Solo(ServerSession only)
    {
        _bulkDepth++;
        try
        {
            foreach (ServerSession session in Servers)
                session.Included = ReferenceEquals(session, only);
        }
        finally
        {
            _bulkDepth--;
        }
        ApplyServerLimit();
        OnPropertyChanged(nameof(IncludedCount));
        Save();
        ReadIfNeverRead(only);
        QueueChange(true);
    }

    /// <summary>
    /// Skipped while the owner window is minimized. Sessions are visited oldest full load first,
    /// and those never fully loaded come first through DateTime.MinValue.
    /// </summary>
    private Task AutoRefreshAsync()
    {
        if (Owner?.WindowState == WindowState.Minimized)
            return Task.CompletedTask;

        DateTime now = DateTime.Now;
        int concurrent = ConcurrentReads;
        TimeSpan fullEvery = FullEvery;
        // Example: 600 servers, 36-second polls and a 900-second full interval give ceil(1.5 × 600
        // × 36 / 900) = 36 full reads, which beats the 32 read slots.
        int fullBudget = Math.Max(concurrent, (int)Math.Ceiling(1.5 * Servers.Count * PollSeconds / fullEvery.TotalSeconds));
        // Half the read slots, at least one, minus failing sessions already loading or queued;
        // this caps how many retries start per tick.
        int retryBudget = Math.Max(1, concurrent / 2)
            - Servers.Count(s => s.ConsecutiveFailures > 0 && (s.IsLoading || _waiting.ContainsKey(s)));

        var reads = new List<Task>();
        foreach (ServerSession session in Servers.OrderBy(s => s.Data.LastFullLoad ?? DateTime.MinValue).ToList())
        {
            if (!session.IsRead || session.IsLoading || session.NeedsPassword || _waiting.ContainsKey(session) || now < session.RetryAfter)
                continue;
            // A session without data is retried only after an error, when it can reconnect
            // silently and retries on its own.
            if (!session.HasData && !(session.HasError && CanConnectSilently(session) && session.RetriesByItself))
                continue;
            if (session.ConsecutiveFailures > 0 && retryBudget-- <= 0)
                continue;
            bool due = !session.HasData || session.Data.LastFullLoad is not { } lastFull || now - lastFull >= fullEvery;
            // A session without data always gets a full read without using the budget; others get
            // one only while the budget lasts, else a lighter read.
            bool full = due && (!session.HasData || fullBudget-- > 0);
            reads.Add(QueueRead(session, full));
        }
        return Task.WhenAll(reads);
    }

    public void ConfigureAutoRefresh()
    {
        // Stopped first so a changed interval takes effect; a setting of zero or less leaves
        // polling off.
        _pollTimer.Stop();
        if (_settings.AutoRefreshSeconds <= 0)
            return;
        _pollTimer.Interval = TimeSpan.FromSeconds(PollSeconds);
        _pollTimer.Start();
    }

    public void TimeBaseChanged()
    {
        foreach (ServerSession session in Servers)
            session.Rebuild();
    }

    public void RebuildBaselines()
    {
        foreach (ServerSession session in Servers.Where(s => s.HasData))
            session.Data.RebuildBaselines();
    }

    /// <summary>
    /// Replaces the saved workspace with the current list in list order, then writes the settings.
    /// </summary>
    public void Save()
    {
        _settings.Workspace = Servers.Select(s => new WorkspaceServer
        {
            Connection = SavedConnection.From(s.Connection),
            Included = s.Included,
            ColorIndex = s.ColorIndex,
            TimeZoneId = s.TimeZoneOverride,
            Group = s.Group,
        }).ToList();
        SettingsStore.Save(_settings);
    }

    /// <summary>
    /// Marks the included servers past the limit, in the order they were added, as not read.
    /// Returns the servers that were over the limit and no longer are, so they can be read.
    /// </summary>
    private IReadOnlyList<ServerSession> ApplyServerLimit()
    {
        var released = new List<ServerSession>();
        int included = 0;
        // Copied because SetLimitState may cause list changes during the loop.
        foreach (ServerSession session in Servers.ToList())
        {
            // Example: a limit of 3 with five included sessions puts the 4th and 5th over it;
            // sessions that are not included never count.
            bool over = session.Included && ServerLimit is { } limit && ++included > limit;
            if (session.OverLimit && !over) released.Add(session);
            session.SetLimitState(over, limited: ServerLimit.HasValue);
        }

        if (ServersOverLimit != _reportedOverLimit)
        {
            _reportedOverLimit = ServersOverLimit;
            OnPropertyChanged(nameof(ServersOverLimit));
        }
        return released;
    }

    /// <summary>
    /// With no limit every session passes; with a limit only sessions whose IsRead holds.
    /// </summary>
    private bool WithinServerLimit(ServerSession session) =>
        !ServerLimit.HasValue || session.IsRead;

    public void SetServerLimit(int? limit)
    {
        // An unchanged limit does nothing, so no recombine runs.
        if (ServerLimit == limit)
            return;
        ServerLimit = limit;
        foreach (ServerSession session in ApplyServerLimit())
            ReadIfNeverRead(session);
        QueueChange(true);
    }

    private Task ReadWithinLimitAsync(ServerSession session) =>
        WithinServerLimit(session) ? RefreshAsync(session, true) : Task.CompletedTask;

    /// <summary>
    /// One merged read request: Full is true if any request wanted a full read, and Turn is the
    /// wait for a gate slot. Task starts as a completed false until the real read is stored.
    /// </summary>
    private sealed class PendingRead
    {
        public bool Full;
        public Task? Turn;
        public Task<bool> Task = System.Threading.Tasks.Task.FromResult(false);
    }
}
