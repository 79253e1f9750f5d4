using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Services;

/// <summary>One observed run after mapping the server's clock to the viewer's time zone.</summary>
public readonly record struct LocalRun(JobRun Run, DateTime Start, DateTime End, ServerSession Session)
{
    public JobKey Key => Run.Key;
}

/// <summary>A point-in-time copy of everything every connected server knows.</summary>
/// <remarks>
/// Built once and never mutated afterwards, so the views can bind to it without copying
/// anything and without holding a lock. The session list, the group names and the
/// per-session run views are computed here rather than once per view.
/// </remarks>
public sealed class WorkspaceSnapshot
{
    /// <summary>
    /// The server-side query is widened by this much on each side. A run's own local mapping can
    /// differ from the window's, for instance across a clock change, so the slack catches such runs
    /// and the exact local check below trims them.
    /// </summary>
    private static readonly TimeSpan ClockSlack = TimeSpan.FromHours(3);

    /// <summary>
    /// Case-insensitive, like every scope comparison in this class.
    /// </summary>
    private readonly Dictionary<string, string> _groupNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly IReadOnlyList<ReplicaSource> _replicaSources;
    private IReadOnlyList<GroupComparison>? _replicaComparison;
    private readonly Dictionary<string, RunIndex> _indexes = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(ServerSession Session, ScopeRuns Runs)> _scopeRuns = new();

    internal WorkspaceSnapshot(
        long version,
        IReadOnlyList<ServerSession> sessions,
        IReadOnlyDictionary<string, ServerSession> scopeReader,
        bool multiServer,
        DateTime now)
    {
        Version = version;
        Sessions = sessions;
        ScopeReader = scopeReader;
        IsMultiServer = multiServer;
        Now = now;

        var jobs = new List<AgentJob>();
        var running = new List<JobRun>();
        var baselines = new Dictionary<JobKey, DurationBaseline>();

        // One scope per entry of the scope reader. The runs of each scope are taken from the
        // session's run index once here, so every view reads them without rescanning the history.
        foreach (var (scope, session) in scopeReader)
        {
            var index = session.Data.Index;
            _indexes[scope] = index;
            _scopeRuns.Add((session, index.Scope(scope)));

            // One session can answer for several scopes, so only this scope's jobs are taken.
            // Otherwise a job would appear once for each scope its session reads.
            jobs.AddRange(session.Jobs.Where(j => j.Server.Equals(scope, StringComparison.OrdinalIgnoreCase)));
            running.AddRange(session.Running.Where(r => r.Server.Equals(scope, StringComparison.OrdinalIgnoreCase)));
            foreach (var (key, baseline) in session.Baselines)
            {
                if (key.Server.Equals(scope, StringComparison.OrdinalIgnoreCase))
                    baselines[key] = baseline;
            }
        }

        Jobs = jobs;
        Running = running;
        Baselines = baselines;
        // ToDictionary throws on a duplicate key, so each job key must come from exactly one
        // scope.
        JobsByKey = jobs.ToDictionary(j => j.Key);

        // The group names: the discovered availability groups first, then the contained
        // groups named by the job sources.
        foreach (var session in sessions)
            foreach (var group in session.Snapshot.AvailabilityGroups)
                _groupNames[group.Scope] = group.Name;
        // Contained groups only use TryAdd, so a discovered availability group name always wins
        // over one named by a job source.
        foreach (var session in sessions)
            foreach (var source in session.Snapshot.Sources.Where(static x => x.IsContainedAg))
                _groupNames.TryAdd(source.ScopeFor(session.Snapshot.ServerName), source.AvailabilityGroup!);

        // The sources the replica comparison reads, with each connection's staleness.
        _replicaSources = sessions.Select(s => new ReplicaSource(s.DisplayName, s.Snapshot, s.IsStale)).ToList();

        // The oldest observed run across the connections.
        DateTime earliest = sessions.Where(s => s.Data.OldestRun.HasValue)
                                    .Select(s => s.ToLocal(s.Data.OldestRun!.Value)).DefaultIfEmpty().Min();
        // With no oldest run anywhere, DefaultIfEmpty yields default(DateTime), which is reported
        // as null.
        OldestRun = earliest == default ? null : earliest;
    }

    public long Version { get; }

    /// <summary>The roster this snapshot was built from.</summary>
    public IReadOnlyList<ServerSession> Sessions { get; }

    /// <summary>The session that answers for each scope.</summary>
    public IReadOnlyDictionary<string, ServerSession> ScopeReader { get; }

    public bool IsMultiServer { get; }
    public DateTime Now { get; }

    public IReadOnlyList<AgentJob> Jobs { get; }
    public IReadOnlyList<JobRun> Running { get; }
    public IReadOnlyDictionary<JobKey, DurationBaseline> Baselines { get; }
    public IReadOnlyDictionary<JobKey, AgentJob> JobsByKey { get; }

    /// <summary>The oldest observed run, shown when history has one. null when there is none.</summary>
    public DateTime? OldestRun { get; }

    public bool IsEmpty => Sessions.Count == 0;

    /// <summary>The replica groups compared across the connected servers.</summary>
    public IReadOnlyList<GroupComparison> ReplicaComparison =>
        _replicaComparison ??= ReplicaComparer.Compare(_replicaSources,
            key => _indexes.TryGetValue(key.Server, out var index) && index.Latest.TryGetValue(key, out var run) ? run : null);

    /// <summary>The job, if it is still in this snapshot's roster.</summary>
    public AgentJob? Job(JobKey key) =>
        JobsByKey.TryGetValue(key, out var job) ? job : null;

    public ServerSession? SessionFor(string scope) =>
        ScopeReader.TryGetValue(scope, out var session) ? session : null;

    public ServerSession? SessionFor(JobKey key) => SessionFor(key.Server);

    /// <summary>
    /// The display name for a job's scope: the discovered group name when there is one,
    /// otherwise the name read from the scope itself.
    /// </summary>
    public string GroupName(string scope) =>
        _groupNames.TryGetValue(scope, out var name) ? name
        : JobSource.AgNameOfScope(scope) ?? "(unnamed group)";

    public string ScopeLabel(string scope)
    {
        var session = SessionFor(scope);
        // An AG scope with no answering session is still labelled by its group, without a "via"
        // part.
        return JobSource.IsAgScope(scope)
            ? session is null ? $"AG {GroupName(scope)}" : $"AG {GroupName(scope)} (via {session.DisplayName})"
            : session?.DisplayName ?? scope;
    }

    /// <summary>How a job or run is named in this view: plain on one server, prefixed only when it matters.</summary>
    public string Label(AgentJob job) => IsMultiServer ? $"{ScopeLabel(job.Server)} › {job.Name}" : job.Name;
    public string Label(JobRun run) => IsMultiServer ? $"{ScopeLabel(run.Server)} › {run.JobName}" : run.JobName;

    public DateTime ToLocal(string scope, DateTime serverTime) =>
        SessionFor(scope)?.ToLocal(serverTime) ?? serverTime;
    public DateTime ToLocal(JobKey key, DateTime serverTime) => ToLocal(key.Server, serverTime);

    /// <summary>When history is known to start for a key, or null.</summary>
    /// <remarks>The key's earliest indexed run; the session's oldest observed run otherwise.</remarks>
    public DateTime? HistoryStart(JobKey key)
    {
        var session = SessionFor(key.Server);
        if (session is null) return null;

        // The key's own earliest run is preferred. The session-wide oldest run is only a fallback.
        return session.Data.Index.Earliest.TryGetValue(key, out var run)
            ? session.ToLocal(run.Start)
            : session.Data.OldestRun is { } oldest ? session.ToLocal(oldest) : null;
    }

    /// <summary>The observed runs in a window, across every connection.</summary>
    /// <remarks>
    /// Kept as a stream, so a caller that pulls only the rows it shows never builds the whole set.
    /// </remarks>
    public IEnumerable<LocalRun> RunsBetween(DateTime from, DateTime to, Func<JobRun, bool>? filter = null)
    {
        foreach (var (session, runs) in _scopeRuns)
        {
            // This widened server window is only a prefilter. Filtering happens per run in local
            // time below.
            foreach (var run in runs.Overlapping(session.ToServer(from) - ClockSlack, session.ToServer(to) + ClockSlack))
            {
                if (filter is not null && !filter(run)) continue;

                DateTime start = session.ToLocal(run.Start);
                // The end is the local start plus the duration, so both ends share one conversion.
                DateTime end = start + run.Duration;
                // The test keeps overlaps with a half-open window. For 10:00–11:00, a run from
                // 09:30 to 10:00 is kept and one starting at 11:00 is dropped.
                if (end < from || start >= to) continue;
                yield return new LocalRun(run, start, end, session);
            }
        }
    }

    /// <summary>The number of runs that start in a window, across every connection.</summary>
    public long CountRunsBetween(DateTime from, DateTime to)
    {
        long count = 0;
        foreach (var (session, scope) in _scopeRuns)
        {
            // Counts starts in [from, to) by position in the sorted runs, with no slack or local
            // recheck. An inverted window gives a negative difference, which is clamped to zero.
            count += Math.Max(0, ScopeRuns.FirstAtOrAfter(scope.Runs, session.ToServer(to)) - ScopeRuns.FirstAtOrAfter(scope.Runs, session.ToServer(from)));
        }
        return count;
    }

    /// <summary>The notable runs in a window, across every connection, with the reason each was kept.</summary>
    public IEnumerable<(LocalRun Run, LongRun Long)> NotableBetween(
        DateTime from, DateTime to, Func<JobRun, bool>? filter = null)
    {
        foreach (var (session, runs) in _scopeRuns)
        {
            foreach (var note in runs.NotableStartedBetween(session.ToServer(from) - ClockSlack, session.ToServer(to) + ClockSlack))
            {
                if (filter is not null && !filter(note.Run)) continue;

                DateTime start = session.ToLocal(note.Run.Start);
                // Unlike RunsBetween, a notable run must start inside the window. Overlapping it
                // is not enough.
                if (start < from || start >= to) continue;
                yield return (new LocalRun(note.Run, start, start + note.Run.Duration, session), note.Long);
            }
        }
    }

    /// <summary>A key's most recent run, or null.</summary>
    public LocalRun? LatestRun(JobKey key)
    {
        // The run comes from the scope's index, and its clock comes from the answering session.
        // Both must be present.
        if (!_indexes.TryGetValue(key.Server, out var index) || !index.Latest.TryGetValue(key, out var run))
            return null;
        if (SessionFor(key.Server) is not { } session) return null;

        DateTime start = session.ToLocal(run.Start);
        return new LocalRun(run, start, start + run.Duration, session);
    }

    /// <summary>Executions in flight right now.</summary>
    public IEnumerable<LocalRun> RunningNow(Func<JobRun, bool>? filter = null)
    {
        foreach (var run in Running)
        {
            if (filter is not null && !filter(run)) continue;
            // A running execution whose server has no answering session cannot be mapped to local
            // time, so it is skipped.
            if (SessionFor(run.Server) is not { } session) continue;

            DateTime start = session.ToLocal(run.Start);
            yield return new LocalRun(run, start, start + run.Duration, session);
        }
    }

    /// <summary>
    /// Every scope's jobs, projected onto the timeline and placed in one viewer-local set.
    /// A server's timeline is projected on its own clock, then moved to the viewer's zone.
    /// </summary>
    public (List<JobInterval> Intervals, List<string> NotHistorical) ProjectIntervals(
        DateTime from, DateTime to, OverlapOptions options, Func<AgentJob, bool>? filter = null)
    {
        var intervals = new List<JobInterval>();
        var notHistorical = new List<string>();

        foreach (var (scope, session) in ScopeReader)
        {
            IEnumerable<AgentJob> jobs = session.Jobs.Where(j => j.Server.Equals(scope, StringComparison.OrdinalIgnoreCase));
            if (filter is not null) jobs = jobs.Where(filter);

            (List<JobInterval> scopeIntervals, List<string> scopeNotHistorical) =
                OverlapAnalyzer.ProjectIntervals(jobs, session.Baselines,
                    session.ToServer(from), session.ToServer(to), options, Label);

            // Each scope is projected on its server's own clock so schedules fall on that clock's
            // times. Only then are the intervals moved to the viewer's zone, and the move is
            // skipped when both zones are the same.
            intervals.AddRange(session.Clock.IsLocalZone ? scopeIntervals : scopeIntervals.Select(session.Clock.ToLocal));
            notHistorical.AddRange(scopeNotHistorical);
        }

        return (intervals, notHistorical);
    }

    /// <summary>
    /// History as intervals: recorded executions, plus the executions still running.
    /// </summary>
    public List<JobInterval> HistoryIntervals(DateTime from, DateTime to, Func<JobRun, bool>? filter = null)
    {
        var result = new List<JobInterval>();

        IEnumerable<LocalRun> runs = RunsBetween(from, to, filter)
            .Concat(RunningNow(filter).Where(r => r.End > from && r.Start < to));

        foreach (var (run, start, end, _) in runs)
        {
            result.Add(new JobInterval
            {
                Key = run.Key,
                JobName = run.JobName,
                DisplayName = Label(run),
                Start = start,
                // A zero-duration execution would draw as nothing.
                End = run.Duration > TimeSpan.Zero ? end : start.AddSeconds(1),
                Outcome = run.Outcome
            });
        }
        return result;
    }
}
