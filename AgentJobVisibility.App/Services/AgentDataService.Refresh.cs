using System.IO;
using AgentJobVisibility.Core;
using AgentJobVisibility.Core.Diagnostics;
using AgentJobVisibility.Core.Msdb;
using Microsoft.Data.SqlClient;

namespace AgentJobVisibility.App.Services;

public partial class AgentDataService
{
    public bool LastFailureWasLogin { get; private set; }

    public TimeSpan? LastRefreshDuration { get; private set; }

    public bool IsConnected => Connection != null;

    public bool HasData => Snapshot != null;

    public int ArchivedOnlyRuns { get; private set; }

    /// <summary>
    /// One serialised refresh, with later calls joining it rather than queueing a second
    /// one. Every caller reads the same published snapshot, so sharing the result is as
    /// good as running again - except that an earlier full request is not answered by a
    /// poll that started after it.
    /// </summary>
    private Task<bool>? _inFlight;
    /// <summary>
    /// Set by a caller that found a refresh running and asked for a full read. Whichever caller
    /// starts the next refresh consumes it.
    /// </summary>
    private bool _pendingFull;

    /// <summary>
    /// Re-reads the server. With <paramref name="full"/> set to <see langword="false"/>
    /// only a poll is read, and the history on hand is carried over while there is a
    /// snapshot to carry it from.
    /// </summary>
    public async Task<bool> RefreshAsync(bool full = true)
    {
        if (Connection == null) return false;
        var elapsed = _inFlight;
        if (elapsed != null)
        {
            // OR-ed in, so a full request made during a poll is not downgraded by later polls.
            _pendingFull |= full;
            // Only completion matters here; that refresh's own caller receives its outcome.
            try { await elapsed; } catch { }
            // Another waiter woke first and already started the next refresh, taking the pending
            // flag with it. Join that refresh rather than starting a third.
            if (_inFlight != null) return await _inFlight;
            full = _pendingFull;
            _pendingFull = false;
        }
        var task = RunAsync(full);
        // Concurrent callers join this task from here on. It is cleared only while it is still
        // this task, so a newer refresh is never forgotten.
        _inFlight = task;
        try { return await task; }
        finally { if (ReferenceEquals(_inFlight, task)) _inFlight = null; }
    }

    private async Task<bool> RunAsync(bool full)
    {
        // Take this connection once, so a disconnect during the reads discards the result.
        var connection = Connection;
        // The connection can be dropped between the call and the start.
        if (connection == null) return false;
        // A poll carries over the history of the snapshot on hand. With no snapshot there is
        // nothing to carry over, so it reads in full instead.
        if (!full && Snapshot == null) full = true;
        // Set before the first await: a caller that requested this refresh must see the
        // busy state when it resumes, whatever the scheduling between the two.
        IsLoading = true;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Kept so that a failure is logged only when its message differs from the error already
        // shown; a server failing every poll is logged once.
        var errorBeforeFailure = LastError;
        try
        {
            var settings = _settings;
            var previous = Snapshot;
            var baselineOptions = BaselineOptions;
            string? identityNote = null;
            var errorBefore = LastError;
            // A failover is reported only when the last snapshot came from this same server name.
            // Switching to a different server is not treated as one.
            var sameTarget = string.Equals(_snapshotTarget, connection.Server.Trim(),
                StringComparison.OrdinalIgnoreCase);
            var inMemory = Runs;
            var archivedOnlyBefore = ArchivedOnlyRuns;
            var archivedBefore = _archived;
            var viewsFromBefore = _viewsFrom;
            var historyDays = settings.HistoryDays;
            var useArchive = settings.KeepLocalHistory && ArchiveAllowed;

            var (snap, runs, jobs, baselines, index, onlyArchived, archivedAfter, viewsFrom)
                = await Task.Run(async () =>
            {
                // Only a local database reads through the msdb override.
                var isLocalDb = (connection.DataSourceForTests ?? connection.Server)
                    .Contains("localdb", StringComparison.OrdinalIgnoreCase);
                var reader = new AgentReader(connection.BuildConnectionString(),
                    new ReaderOptions
                    {
                        HistoryDays = historyDays, MaxHistoryRows = HistoryRowLimit,
                        InstanceMsdbOverride = isLocalDb
                            ? connection.MsdbOverrideForTests ?? MsdbOverride : null,
                        ServerNameForTests = connection.DataSourceForTests == null
                            ? null : connection.Server.Trim(),
                        DressSnapshotForTests = connection.SnapshotForTests,
                    });
                // A ceiling on the whole read; its cancellation is reported as a timeout.
                var deadline = DeadlineFor(previous, historyDays);
                // DeadlineFor gives 5 minutes when history carries over from the previous
                // snapshot, and 10 otherwise.
                using var cancel = new CancellationTokenSource(deadline);
                ServerSnapshot loaded;
                try
                {
                    loaded = full
                        ? await reader.LoadAsync(previous, cancel.Token)
                        : await reader.PollAsync(previous, cancel.Token);
                }
                catch (Exception ex) when (cancel.IsCancellationRequested)
                {
                    // Only this deadline's cancellation becomes a timeout; any other failure
                    // passes through unchanged.
                    throw new TimeoutException($"The server did not finish answering within {deadline.TotalMinutes:0} minutes; the read was stopped.", ex);
                }
                // A poll returns no history, whatever it found.
                full = loaded.IsFullRead;

                // The same name now answered by another server: a failover. A contained
                // session has its own wording.
                if (sameTarget && previous != null && !string.Equals(
                        previous.ServerName, loaded.ServerName, StringComparison.OrdinalIgnoreCase))
                {
                    identityNote = loaded.IsContainedSession
                        ? $"The availability group failed over at about {DateTime.Now:yyyy-MM-dd HH:mm}: " +
                          $"its primary is now {loaded.ServerName} (was {previous.ServerName})."
                        : $"Since {DateTime.Now:yyyy-MM-dd HH:mm} this name connects to {loaded.ServerName} " +
                          $"(was {previous.ServerName}): it points at another replica, probably after a failover. " +
                          $"The jobs shown are those of {loaded.ServerName}.";
                    DebugLog.Write($"identity of {connection.Server} changed: {previous.ServerName} -> {loaded.ServerName}", connection.Server, previous.ServerName, loaded.ServerName);
                }
                // A duplicate job key throws here, and the refresh fails with that message.
                var jobsByKey = loaded.Jobs.ToDictionary(j => j.Key);

                // A poll carries no history: the runs, the archived tail and the views'
                // window of the snapshot already on hand still stand.
                IReadOnlyList<JobRun> combinedRuns;
                var carriedOnly = archivedOnlyBefore;
                var carriedArchive = archivedBefore;
                var from = viewsFromBefore;
                if (!full && previous != null)
                {
                    combinedRuns = inMemory;
                }
                else
                {
                    // A local database read through the msdb override keeps its archive
                    // apart from that of the real msdb.
                    var archiveSuffix = isLocalDb && MsdbOverride != "msdb" ? "." + MsdbOverride : "";

                    (combinedRuns, carriedOnly, carriedArchive) =
                        await CombineHistoryAsync(
                            loaded, jobsByKey, inMemory, archivedBefore,
                            useArchive, historyDays, archiveSuffix, DateTime.UtcNow);
                    // The views' window moves only on a full read; a poll keeps the existing one.
                    from = HistoryWindow(loaded, historyDays);
                }

                // An AG job is matched on the availability group it targets, not on the
                // server that reports it.
                var aware = new HashSet<JobKey>(loaded.Jobs.Where(j => j.IsAgAware && j.TargetAvailabilityGroups.Count > 0)
                    .Select(j => j.Key));
                // Baselines only from a full read.
                var currentBaselines = full
                    ? DurationBaselines.Build(combinedRuns, baselineOptions, aware)
                    : null;
                // A poll builds no index, so the published one stays.
                var computedIndex = currentBaselines == null ? null
                    : new RunIndex(ForViews(combinedRuns, from), currentBaselines);
                return (loaded, combinedRuns, (IReadOnlyDictionary<JobKey, AgentJob>)jobsByKey,
                    currentBaselines, computedIndex,
                    carriedOnly, carriedArchive, from);
            });

            if (!ReferenceEquals(Connection, connection)) return false; // disconnected meanwhile
            Runs = runs;
            Jobs = jobs;
            _archived = archivedAfter;
            _viewsFrom = viewsFrom;
            if (full)
            {
                // The sample thresholds are settings: a value changed during the read
                // must reach the screens with this one.
                var now = BaselineOptions;
                // Compared field by field. On any change, the baselines are rebuilt here from the
                // runs just read rather than from the older ones.
                if (now.MedianFactor != baselineOptions.MedianFactor
                    || now.MinimumExcess != baselineOptions.MinimumExcess
                    || now.MinimumRuns != baselineOptions.MinimumRuns)
                    (baselines, index) = BuildBaselines(runs, jobs, now, viewsFrom);
                Baselines = baselines ?? this.Baselines;
                Index = index ?? this.Index;
            }
            ArchivedOnlyRuns = onlyArchived;
            // The index is in start order, so its first run is the oldest in the views' window.
            OldestRun = Index.All.Count > 0 ? Index.All[0].Start : null;
            Snapshot = snap;
            _snapshotTarget = connection.Server.Trim();
            LastLoaded = DateTime.Now;
            if (full) LastFullLoad = LastLoaded;
            LastError = null;
            LastErrorDetail = null;
            LastFailureWasLogin = false;
            // A note from an earlier refresh stays until the connection changes.
            if (identityNote != null) _failoverNote = identityNote;
            LastRefreshDuration = clock.Elapsed;
            // Routine polls are not logged; a full read, a recovery from an error or a failover
            // is.
            if (full || errorBefore != null || identityNote != null)
                DebugLog.Write($"refresh of {connection.Server} ({(full ? "full" : "poll")}) ok in {clock.ElapsedMilliseconds} ms: {snap.Jobs.Count} jobs, {runs.Count} runs, {snap.Running.Count} running, {snap.Warnings.Count} warning(s)", connection.Server);
            DataChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex)
        {
            // A refresh across a disconnect must not put an error on the next server.
            if (!ReferenceEquals(Connection, connection)) return false;
            LastError = ex is SqlException sql ? AgentReader.Explain(sql) : ex.Message;
            LastErrorDetail = ExceptionDetail.Describe(ex);
            // Whether the server refused the login.
            LastFailureWasLogin = ex is SqlException s && s.Errors.Cast<SqlError>().Any(e => LoginErrors.Contains(e.Number));
            if (!string.Equals(LastError, errorBeforeFailure, StringComparison.Ordinal))
                DebugLog.Write($"refresh of {connection.Server} ({(full ? "full" : "poll")}) failed after {clock.ElapsedMilliseconds} ms: {ExceptionDetail.Short(ex)}", connection.Server);
            return false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>The start of the retained window, the same arithmetic the loads use.</summary>
    private static DateTime? HistoryWindow(ServerSnapshot snap, int historyDays)
        => historyDays <= 0 ? null
            : snap.ServerNow.Date.AddDays(-historyDays);

    /// <summary>
    /// The runs from the start of the views' window on - a suffix of a list ordered by
    /// start, found by search. With no window the whole list stands.
    /// </summary>
    private static IReadOnlyList<JobRun> ForViews(IReadOnlyList<JobRun> runsByStart, DateTime? from)
    {
        // With no window, or when the search finds index 0, the same list instance comes back
        // without a copy. Otherwise the runs from the found index onwards are copied into a new
        // list.
        if (from is not { } day) return runsByStart;
        var first = ScopeRuns.FirstAtOrAfter(runsByStart, day);
        return first == 0 ? runsByStart : [.. runsByStart.Skip(first)];
    }

    /// <summary>When the local archive of a scope was last written, and from which day on.</summary>
    internal readonly record struct ArchiveState(DateTime WrittenAtUtc, DateTime From);

    private static readonly IReadOnlyDictionary<string, ArchiveState>
        NothingArchived = new Dictionary<string, ArchiveState>();

    /// <summary>
    /// Starts empty, so the first full read with the archive loads the archive of every scope.
    /// </summary>
    private IReadOnlyDictionary<string, ArchiveState> _archived = NothingArchived;

    private DateTime? _viewsFrom;

    /// <summary>
    /// How long a scope's archive, written for the same window, is reused without being
    /// read again.
    /// </summary>
    public static TimeSpan ArchiveEvery { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The merge of the live history and the local archive, per scope: one that fails is
    /// reported and falls back to its live runs, the others keep their archives.
    /// </summary>
    internal static async Task<(IReadOnlyList<JobRun> Runs, int OnlyArchived, IReadOnlyDictionary<string, ArchiveState> Archived)>
        CombineHistoryAsync(ServerSnapshot snap, IReadOnlyDictionary<JobKey, AgentJob> jobsByKey,
            IReadOnlyList<JobRun> inMemory, IReadOnlyDictionary<string, ArchiveState> archived,
            bool useArchive, int historyDays, string archiveSuffix, DateTime nowUtc)
    {
        // Without the archive, only the live runs are sorted and the archive state is emptied, so
        // switching the archive back on reads every scope again.
        if (!useArchive)
        {
            var all = new List<JobRun>(snap.Runs);
            all.Sort(ByStart);
            return (all, 0, NothingArchived);
        }
        var combinedRuns = new List<JobRun>(snap.Runs.Count + 64);
        var onlyArchived = 0;
        var archivedAfter = new Dictionary<string, ArchiveState>(StringComparer.OrdinalIgnoreCase);
        // The same bound the live reads apply.
        var window = HistoryWindow(snap, historyDays);
        // With no window every run counts, and only a state also written with no window passes the
        // reuse test below.
        var from = window ?? DateTime.MinValue;
        // A scope with a failed source is not marked as archived, so the next refresh
        // reads its archive again.
        var failedScopes = new HashSet<string>(snap.Sources.Where(s => snap.FailedSources.Contains(s.Database))
            .Select(s => s.ScopeFor(snap.ServerName)), StringComparer.OrdinalIgnoreCase);
        foreach (var scope in snap.Scopes)
        {
            var scopeRuns = snap.Runs.Where(r => r.Server.Equals(scope, StringComparison.OrdinalIgnoreCase)).ToList();
            // A fresh archive already covering this window is not read again: the runs
            // only it held are carried over from those in memory.
            if (archived.TryGetValue(scope, out var state) && nowUtc - state.WrittenAtUtc < ArchiveEvery && from >= state.From)
            {
                combinedRuns.AddRange(scopeRuns);
                onlyArchived += HistoryArchive.CarryArchiveOnly(combinedRuns, scopeRuns, inMemory, scope);
                archivedAfter[scope] = state;
                continue;
            }
            try
            {
                // Load, merge and save under the archive's lock.
                var archive = new HistoryArchive(ArchiveFolder, scope + archiveSuffix);
                var scopeArchived = await archive.WithLockAsync(() =>
                {
                    archive.Load();
                    if (archive.LoadWarning is { } loadWarning) snap.Warnings.Add(loadWarning);
                    archive.Merge(scopeRuns);
                    archive.Save(snap.ServerNow);
                    return Task.FromResult(archive.Combine(scopeRuns, jobsByKey, scope, window));
                });
                combinedRuns.AddRange(scopeArchived);
                onlyArchived += scopeArchived.Count(r => r.FromArchive);
                // The archived runs of a failed scope are still used; only the reuse mark is
                // withheld.
                if (!failedScopes.Contains(scope))
                    archivedAfter[scope] = new ArchiveState(nowUtc, from);
            }
            catch (Exception ex)
            {
                var folder = Path.GetFullPath(ArchiveFolder);
                // The folder is named once rather than repeated in every path of the message.
                var message = ex.Message.Replace(folder + Path.DirectorySeparatorChar, "", StringComparison.OrdinalIgnoreCase)
                    .Replace(folder, "the archive folder", StringComparison.OrdinalIgnoreCase);
                snap.Warnings.Add($"The local history archive of {snap.GroupNameOf(scope) ?? scope} could not be updated: {message}");
                combinedRuns.AddRange(scopeRuns);
                onlyArchived += HistoryArchive.CarryArchiveOnly(combinedRuns, scopeRuns, inMemory, scope);
            }
        }
        // Scopes are appended one after another, so a single sort at the end restores the start
        // order that ForViews' search relies on.
        combinedRuns.Sort(ByStart);
        return (combinedRuns, onlyArchived, archivedAfter);
    }

    private static readonly Comparison<JobRun> ByStart = (x, y) => x.Start.CompareTo(y.Start);

    private static readonly TimeSpan ReadDeadline = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan FirstReadDeadline = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A read that cannot carry history over from the previous snapshot gets the longer
    /// deadline.
    /// </summary>
    internal static TimeSpan DeadlineFor(ServerSnapshot? previous, int historyDays)
        => AgentReader.CarriesHistory(previous, historyDays) ? ReadDeadline : FirstReadDeadline;

    private static (Dictionary<JobKey, DurationBaseline> Baselines, RunIndex Index) BuildBaselines(
            IReadOnlyList<JobRun> runs, IReadOnlyDictionary<JobKey, AgentJob> jobs, BaselineOptions options,
            DateTime? viewsFrom)
    {
        var aware = new HashSet<JobKey>(jobs.Values.Where(j => j.IsAgAware && j.TargetAvailabilityGroups.Count > 0)
            .Select(j => j.Key));
        var baselines = DurationBaselines.Build(runs, options, aware);
        // Each group-aware job is matched on its group, the rest on the server; the
        // index holds the views' window only.
        return (baselines, new RunIndex(ForViews(runs, viewsFrom), baselines));
    }

    private static readonly TimeSpan RebuildDelay = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// Static, so only one baseline build runs at a time across every instance of the service.
    /// </summary>
    private static readonly SemaphoreSlim RebuildGate = new(1, 1);
    private Task? _rebuild;
    private bool _rebuildWanted;

    /// <summary>
    /// Recomputes the baselines from the runs on hand, on its own task. Only one runs at
    /// a time, and a result is discarded when a refresh meanwhile replaced the runs it
    /// was computed from.
    /// </summary>
    public void RebuildBaselines() => _ = RebuildBaselinesAsync();

    internal Task RebuildBaselinesAsync()
    {
        // Set first, so a rebuild that is already waiting or running sees the new request and
        // loops once more.
        _rebuildWanted = true;
        var rebuild = _rebuild;
        if (rebuild != null) return rebuild;
        var task = RunRebuildAsync();
        // A task that has already finished would have run its finally before this line. Storing it
        // would make every later request return it, and no rebuild would ever run again.
        if (!task.IsCompleted) _rebuild = task;
        return task;
    }

    private async Task RunRebuildAsync()
    {
        try
        {
            while (_rebuildWanted)
            {
                _rebuildWanted = false;
                // Settling first, so a burst of requests is calculated once. A request
                // during a calculation is kept and the calculation repeated after it.
                await Task.Delay(RebuildDelay);
                // A newer request restarts the settling wait. With no snapshot yet, there is
                // nothing to build from.
                if (_rebuildWanted || Snapshot == null) continue;
                // Taken together, so the build and the check below refer to the same runs.
                var runs = Runs;
                var jobs = Jobs;
                var options = BaselineOptions;
                var viewsFrom = _viewsFrom;
                var (result, computedIndex) = await Task.Run(async () =>
                {
                    await RebuildGate.WaitAsync();
                    try { return BuildBaselines(runs, jobs, options, viewsFrom); }
                    finally { RebuildGate.Release(); }
                });
                // The runs can have been replaced while the task ran: publish nothing then,
                // a newer refresh schedules its own recalculation.
                if (ReferenceEquals(Runs, runs))
                {
                    Baselines = result;
                    Index = computedIndex;
                    DataChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
        catch (Exception ex)
        {
            // Logged: nothing else would show why the baselines stay as they were.
            DebugLog.Write("rebuild of the baselines failed: " + ExceptionDetail.Short(ex));
        }
        finally
        {
            // Cleared whether the loop ended normally or threw, so the next request starts a new
            // rebuild.
            _rebuild = null;
        }
    }

    public AgentJob? Job(JobKey key) => Jobs.TryGetValue(key, out var j) ? j : null;
}
