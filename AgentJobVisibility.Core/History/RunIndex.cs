namespace AgentJobVisibility.Core;

/// <summary>The run history as the views need it: per scope, the full runs by start (for stabbing and overlap),
/// plus the kept-for-display subset. Built once and never changed, so readers share it freely.</summary>
public sealed class RunIndex
{
    /// <summary>
    /// Shared empty instance; a RunIndex is never changed after construction.
    /// </summary>
    public static RunIndex Empty { get; } = new([], new Dictionary<JobKey, DurationBaseline>());

    private readonly Dictionary<string, ScopeRuns> _scopes = new(StringComparer.OrdinalIgnoreCase);

    public RunIndex(IReadOnlyList<JobRun> runsByStart, IReadOnlyDictionary<JobKey, DurationBaseline> baselines)
    {
        All = runsByStart;
        var run = new Dictionary<string, List<JobRun>>(StringComparer.OrdinalIgnoreCase);
        var notable = new Dictionary<string, List<NotableRun>>(StringComparer.OrdinalIgnoreCase);
        var latest = new Dictionary<JobKey, JobRun>();
        var earliest = new Dictionary<JobKey, JobRun>();
        string? scope = null;
        List<JobRun>? runList = null;
        List<NotableRun>? notableList = null;
        foreach (var r in runsByStart)
        {
            // The reference check only skips the lookup while consecutive runs carry the same
            // string instance. Equal names in other instances still reach the case-insensitive
            // lookup below, so one scope never splits into two lists.
            if (!ReferenceEquals(r.Server, scope))
            {
                scope = r.Server;
                if (!run.TryGetValue(scope, out runList))
                {
                    run[scope] = runList = [];
                    notable[scope] = notableList = [];
                }
                else notableList = notable[scope];
            }
            runList!.Add(r);
            // Input is in start order, so the last write leaves each job's latest run and TryAdd
            // keeps its first.
            latest[r.Key] = r;
            earliest.TryAdd(r.Key, r);
            var duration = DurationBaselines.Evaluate(r, baselines);
            // A run is kept for display when it is a problem or the baseline evaluation returns a
            // duration verdict, which travels with it.
            if (r.IsProblem || duration is not null) notableList!.Add(new NotableRun(r, duration));
        }
        // Each scope list keeps the input's start order, which the binary searches in ScopeRuns
        // rely on.
        foreach (var (s, runs) in run) _scopes[s] = new ScopeRuns(runs.ToArray(), notable[s].ToArray());
        Latest = latest;
        Earliest = earliest;
    }

    /// <summary>Every run in the scope window, by start.</summary>
    public IReadOnlyList<JobRun> All { get; }

    /// <summary>Each job's most recent run in the window.</summary>
    public IReadOnlyDictionary<JobKey, JobRun> Latest { get; }

    /// <summary>Each job's first run in the window.</summary>
    public IReadOnlyDictionary<JobKey, JobRun> Earliest { get; }

    /// <summary>
    /// Unknown scopes get the shared empty set; names match ignoring case.
    /// </summary>
    public ScopeRuns Scope(string scope) => _scopes.TryGetValue(scope, out var s) ? s : ScopeRuns.Empty;

    /// <summary>Runs starting at or after <paramref name="from"/> that <paramref name="test"/> accepts.</summary>
    public int CountSince(DateTime from, Func<JobRun, bool> test)
    {
        int n = 0;
        // Relies on All being sorted by start: the search skips earlier runs, then every later run
        // is tested.
        for (int i = ScopeRuns.FirstAtOrAfter(All, from); i < All.Count; i++) if (test(All[i])) n++;
        return n;
    }
}

/// <summary>One scope's runs sorted by start, with the runs longer than <see cref="LongSpan"/> and the notable runs kept apart.</summary>
public sealed class ScopeRuns
{
    public static ScopeRuns Empty { get; } = new([], []);
    public static readonly TimeSpan LongSpan = TimeSpan.FromHours(6);
    private readonly JobRun[] _runs, _long;
    private readonly NotableRun[] _notable;

    internal ScopeRuns(JobRun[] runsByStart, NotableRun[] notableByStart)
    {
        _runs = runsByStart;
        _notable = notableByStart;
        // Same start order as the full list, so Overlapping can stop at the first long run the
        // main scan will also reach.
        _long = [.. runsByStart.Where(r => r.Duration > LongSpan)];
    }

    public IReadOnlyList<JobRun> Runs => _runs;

    public IReadOnlyList<NotableRun> Notable => _notable;

    /// <summary>Runs with any part of their span in the window <paramref name="from"/>-<paramref name="to"/>:
    /// everything that started after <paramref name="from"/> (up to <paramref name="to"/>), plus the runs that
    /// started before but were still going – a job takes hours, so a start-only query would drop the runs that
    /// span the region. Runs longer than <see cref="LongSpan"/> are checked on their own, so the main scan only
    /// has to begin <see cref="LongSpan"/> before <paramref name="from"/> and skips the runs that ended earlier.</summary>
    public IEnumerable<JobRun> Overlapping(DateTime from, DateTime to)
    {
        // A run no longer than LongSpan that started before this bound ended before from. For
        // example, from 12:00 gives 06:00, and a 6-hour run started at 05:59 ended at 11:59.
        var lower = from - LongSpan;
        foreach (var r in _long)
        {
            // Long runs from here on are met by the main scan; stopping avoids yielding them
            // twice.
            if (r.Start >= lower) break;
            if (r.End >= from) yield return r;
        }
        for (int i = FirstAtOrAfter(_runs, lower); i < _runs.Length; i++)
        {
            var r = _runs[i];
            if (r.Start > to) break;
            // An end equal to from still counts as overlapping.
            if (r.End >= from) yield return r;
        }
    }

    /// <summary>Notable runs starting between <paramref name="from"/> and <paramref name="to"/>.</summary>
    public IEnumerable<NotableRun> NotableStartedBetween(DateTime from, DateTime to)
    {
        int lo = 0, hi = _notable.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            // Lower bound: the first notable run starting at or after from. Both ends of the range
            // are inclusive.
            if (_notable[mid].Run.Start < from) lo = mid + 1; else hi = mid;
        }
        for (int i = lo; i < _notable.Length; i++)
        {
            if (_notable[i].Run.Start > to) break;
            yield return _notable[i];
        }
    }

    /// <summary>
    /// Lower bound on start: the index of the first run starting at or after start, or Count when
    /// none does. The list must be sorted by start.
    /// </summary>
    public static int FirstAtOrAfter(IReadOnlyList<JobRun> runsByStart, DateTime start)
    {
        int lo = 0, hi = runsByStart.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (runsByStart[mid].Start < start) lo = mid + 1; else hi = mid;
        }
        return lo;
    }
}
