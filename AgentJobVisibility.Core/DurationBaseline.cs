namespace AgentJobVisibility.Core;

/// <summary>
/// Rules for building a job's normal run-time range and flagging its anomalies.
///
/// The range is deliberately simple and robust:
/// <code>
///   Median, MAD                  computed from recent successful runs
///   UpperNormal = max(Median + 4.4478·MAD, Median·MedianFactor, Median + MinimumExcess)
/// </code>
/// <c>MAD</c> is the median absolute deviation; 4.4478·MAD is about three standard deviations
/// on normally distributed data, and it is robust against a handful of outliers. The two
/// additional floors keep two cases from producing useless thresholds: a very consistent job
/// with near-zero MAD (the median factor floor) and a very fast job where a little extra time
/// is large relatively (the absolute floor).
/// </summary>
public sealed class BaselineOptions
{
    /// <summary>A run must take at least this many times the median to count, together with the excess below.</summary>
    public double MedianFactor { get; init; } = 1.5;

    /// <summary>
    /// A run must also take at least this much longer than the median. This is what suppresses false
    /// alarms on very fast, very consistent jobs, where a row runs 3–8 s on a 2 s median.
    /// </summary>
    public TimeSpan MinimumExcess { get; init; } = TimeSpan.FromMinutes(1);

    /// <summary>Baselines are not trusted below this many successful samples.</summary>
    public int MinimumRuns { get; init; } = 5;

    /// <summary>How many of the most recent successful runs feed a baseline.</summary>
    public int MaximumRuns { get; init; } = 200;
}

/// <summary>Normal-range of a job's run duration, learned from its own history.</summary>
public sealed class DurationBaseline
{
    public required JobKey Key { get; init; }

    /// <summary>The job's name, to show without an agent job-definition lookup.</summary>
    public string JobName { get; init; } = "";

    /// <summary>
    /// This is counted after any active-replica filtering and is capped at MaximumRuns.
    /// </summary>
    public int SampleSize { get; init; }
    public TimeSpan Median { get; init; }

    /// <summary>95th percentile of recent successful runs.</summary>
    public TimeSpan P95 { get; init; }

    /// <summary>The slowest successful run inside the current baseline window.</summary>
    public TimeSpan Max { get; init; }

    /// <summary>The arithmetic mean — large when <see cref="Median"/> is being flattered by outliers.</summary>
    public TimeSpan Mean { get; init; }

    /// <summary>The <i>median</i> of the five most recent successful runs, against <see cref="Median"/>.</summary>
    public TimeSpan? RecentMedian { get; init; }

    /// <summary>Start of the oldest sample in the window.</summary>
    public DateTime? FirstSample { get; init; }

    /// <summary>Start of the newest sample.</summary>
    public DateTime? LastSample { get; init; }

    /// <summary>Median absolute deviation of the sampled durations.</summary>
    public TimeSpan Mad { get; init; }

    /// <summary>Runs longer than this are flagged.</summary>
    public TimeSpan Threshold { get; init; }

    /// <summary>
    /// This is true only when SampleSize reached MinimumRuns; IsLong ignores baselines where it is
    /// false.
    /// </summary>
    public bool HasBaseline { get; init; }

    /// <summary>
    /// The window fell back to the active replica's runs — see
    /// <see cref="DurationBaselines.Build"/>.
    /// </summary>
    public bool ActiveReplicaRunsOnly { get; init; }
}

/// <summary>A run that ran longer than its job usually does.</summary>
public sealed class LongRun
{
    public required JobRun Run { get; init; }
    public required DurationBaseline Baseline { get; init; }

    /// <summary>Duration divided by the baseline median.</summary>
    public double Ratio => Baseline.Median.TotalSeconds > 0
        ? Run.Duration.TotalSeconds / Baseline.Median.TotalSeconds
        : 0;

    /// <summary>
    /// For runs flagged by Evaluate this always exceeds MinimumExcess, since Threshold is at least
    /// Median plus MinimumExcess.
    /// </summary>
    public TimeSpan Excess => Run.Duration - Baseline.Median;

    /// <summary>How far above its usual range it ran.</summary>
    public LongRunSeverity Severity { get; init; }

    /// <summary>Longer than the slowest successful run in the baseline.</summary>
    public bool ExceedsMaxEver => Run.Duration > Baseline.Max;
}

/// <summary>Computes per-job normal duration ranges and detects runs that ran long.</summary>
public static class DurationBaselines
{
    /// <summary>
    /// Critical needs at least twice the median and a run beyond the window's slowest. With the
    /// default 1.5 median factor, this is stricter than the flagging threshold.
    /// </summary>
    private const double ExtremeFactor = 2;

    /// <summary>Builds one baseline per job from the supplied runs.</summary>
    /// <param name="runs">Any collection of runs; only <see cref="RunOutcome.Succeeded"/> are used.</param>
    /// <param name="options">Tuning knobs; defaults are applied when omitted.</param>
    /// <param name="agAwareKeys">
    /// Jobs that exit at once on a secondary replica; their near-instant runs are left out when they
    /// stand clearly apart from the active replica's runs.
    /// </param>
    public static Dictionary<JobKey, DurationBaseline> Build(IEnumerable<JobRun> runs, BaselineOptions? options = null,
                                                             ISet<JobKey>? agAwareKeys = null)
    {
        options ??= new();
        var map = new Dictionary<JobKey, DurationBaseline>();

        foreach (var group in runs.Where(r => r.Outcome == RunOutcome.Succeeded).GroupBy(r => r.Key))
        {
            // Runs are ordered newest first. recent[0] supplies JobName and LastSample, recent[^1]
            // supplies FirstSample, and Take(5) below picks the five newest runs for RecentMedian.
            var recent = group.OrderByDescending(r => r.Start).Take(options.MaximumRuns).ToList();
            var activeReplicaRunsOnly = false;
            if (agAwareKeys != null && agAwareKeys.Contains(group.Key) && recent.Count > 0)
            {
                var longest = recent.Max(r => r.Duration.TotalSeconds);
                // Runs shorter than 5 s, or shorter than 5% of the longest run, count as
                // secondary-replica exits. A 600 s longest run puts the floor at 30 s.
                var floor = Math.Max(5, longest * 0.05);
                var active = recent.Where(r => r.Duration.TotalSeconds >= floor).ToList();
                // Filtering happens only when enough runs remain for a trusted baseline and at
                // least one run would actually be removed.
                if (active.Count >= options.MinimumRuns && active.Count < recent.Count)
                {
                    var lowerQuartile = Percentile(active.Select(r => r.Duration.TotalSeconds).OrderBy(d => d).ToArray(), 0.25);
                    // Because active.Count < recent.Count, at least one run is under the floor, so
                    // this Max never sees an empty sequence. The short runs are dropped only when
                    // even the longest of them is under 5% of the active runs' lower quartile:
                    // with a quartile of 400 s, all of them must be under 20 s.
                    if (recent.Where(r => r.Duration.TotalSeconds < floor).Max(r => r.Duration.TotalSeconds) < lowerQuartile * 0.05)
                    {
                        recent = active;
                        activeReplicaRunsOnly = true;
                    }
                }
            }

            // The durations are sorted ascending because Percentile requires it, which also makes
            // durations[^1] the slowest run.
            var durations = recent.Select(r => r.Duration.TotalSeconds).OrderBy(d => d).ToArray();

            var median = Percentile(durations, 0.5);
            // Below MinimumRuns the baseline is still built and stored, but IsLong ignores it. The
            // threshold with the defaults: median 120 s and MAD 10 s give max(164.5, 180, 180) =
            // 180 s. A 2 s median with 0.5 s MAD gives max(4.2, 3, 62) = 62 s, so 3–8 s runs stay
            // unflagged.
            var hasBaseline = durations.Length >= options.MinimumRuns;
            // The threshold is a ceiling: the highest of the MAD band and the two floors.
            var upper = Math.Max(median + 4.4478 * Percentile(durations.Select(d => Math.Abs(d - median)).OrderBy(d => d).ToArray(), 0.5),
                                 Math.Max(median * options.MedianFactor, median + options.MinimumExcess.TotalSeconds));

            map[group.Key] = new DurationBaseline
            {
                Key = group.Key,
                JobName = recent[0].JobName,
                SampleSize = durations.Length,
                Median = TimeSpan.FromSeconds(median),
                P95 = TimeSpan.FromSeconds(Percentile(durations, 0.95)),
                Max = TimeSpan.FromSeconds(durations[^1]),
                Mean = TimeSpan.FromSeconds(durations.Average()),
                Mad = TimeSpan.FromSeconds(Percentile(durations.Select(d => Math.Abs(d - median)).OrderBy(d => d).ToArray(), 0.5)),
                FirstSample = recent[^1].Start,
                LastSample = recent[0].Start,
                Threshold = TimeSpan.FromSeconds(upper),
                HasBaseline = hasBaseline,
                ActiveReplicaRunsOnly = activeReplicaRunsOnly,
                RecentMedian = recent.Count >= 5
                    ? TimeSpan.FromSeconds(Percentile(recent.Take(5).Select(r => r.Duration.TotalSeconds).OrderBy(d => d).ToArray(), 0.5))
                    : null,
            };
        }

        return map;
    }

    /// <summary>Runs that exceed their job's baseline, worst ratio first.</summary>
    public static List<LongRun> FindLongRuns(IEnumerable<JobRun> runs, IReadOnlyDictionary<JobKey, DurationBaseline> baselines)
    {
        var results = new List<LongRun>();
        foreach (var run in runs)
            if (Evaluate(run, baselines) is { } f) results.Add(f);
        return results.OrderByDescending(l => l.Ratio).ToList();
    }

    /// <summary>Whether a single duration exceeds a baseline's normal range.</summary>
    public static bool IsLong(TimeSpan duration, DurationBaseline? baseline)
        => baseline is { HasBaseline: true } && duration > baseline.Threshold;

    /// <summary>Evaluates a single run against the supplied baselines.</summary>
    public static LongRun? Evaluate(JobRun run, IReadOnlyDictionary<JobKey, DurationBaseline> baselines)
    {
        // A job with no baseline, or with fewer than MinimumRuns samples, never produces a
        // LongRun.
        if (!baselines.TryGetValue(run.Key, out var baseline) || !IsLong(run.Duration, baseline)) return null;
        var extreme = run.Duration.TotalSeconds >= baseline.Median.TotalSeconds * ExtremeFactor
                      && run.Duration > baseline.Max;
        return new()
        {
            Run = run,
            Baseline = baseline,
            Severity = extreme ? LongRunSeverity.Critical : LongRunSeverity.Warning,
        };
    }

    /// <summary>Linear-interpolated percentile of a pre-sorted array.</summary>
    public static double Percentile(double[] sorted, double p)
    {
        // An empty array yields 0 rather than throwing.
        if (sorted.Length == 0) return 0;
        if (sorted.Length == 1) return sorted[0];
        // This interpolates linearly between neighbours. Five values at p = 0.95 give index 3.8,
        // so the result is sorted[3] plus 0.8 of the gap to sorted[4].
        var index = (sorted.Length - 1) * p;
        var lo = (int)Math.Floor(index);
        var hi = (int)Math.Ceiling(index);
        return sorted[lo] + (sorted[hi] - sorted[lo]) * (index - lo);
    }
}
