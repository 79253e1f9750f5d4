namespace AgentJobVisibility.Core;

/// <summary>
///     How an overlap analysis estimates runs and which jobs it takes into account.
/// </summary>
public sealed class OverlapOptions
{
    public DurationEstimate Estimate { get; init; }

    public TimeSpan? ExcludeJobsRunningEvery { get; init; }

    public bool IncludeDisabledJobs { get; init; }

    public TimeSpan DefaultDuration { get; init; } = TimeSpan.FromMinutes(1);

    public TimeSpan MinimumOverlap { get; init; } = TimeSpan.Zero;
}

/// <summary>
///     One simulated run: a job, the stretch of wall clock it would spend running, and where that estimate came from.
/// </summary>
public sealed class JobInterval
{
    /// <summary>
    ///     Where the estimate came from.
    /// </summary>
    public string DurationSource { get; init; } = "";

    /// <summary>
    ///     True if the job has never  ran, or there was no usable estimate.
    /// </summary>
    public bool EstimatedWithoutHistory { get; init; }

    /// <summary>
    ///     True if the job's availability group routes it to a secondary replica.
    /// </summary>
    public bool SkippedOnSecondary { get; init; }

    public DateTime Start { get; init; }
    public DateTime End { get; init; }

    /// <summary>
    /// Derived from Start and End, so a shifted or retimed copy keeps or changes its length exactly
    /// as the new times dictate.
    /// </summary>
    public TimeSpan Duration => End - Start;
    public string Server => Key.Server;

    /// <summary>
    ///     DisplayName with JobName as fallback.
    /// </summary>
    public string Label => DisplayName.Length > 0 ? DisplayName : JobName;

    /// <summary>
    /// A copy of this interval with new start and end times.
    /// </summary>
    public JobInterval WithTimes(DateTime start, DateTime end)
    {
        // Copies every init property except Start and End. A property added to JobInterval must be
        // added here too, or it falls back to its default whenever an interval is shifted or
        // retimed.
        return new JobInterval
        {
            Key = Key, JobName = JobName, DisplayName = DisplayName, Start = start, End = end,
            DurationSource = DurationSource, EstimatedWithoutHistory = EstimatedWithoutHistory,
            SkippedOnSecondary = SkippedOnSecondary, Outcome = Outcome
        };
    }

    /// <summary>
    /// Shifts this interval forward (or backward) in time
    /// </summary>
    public JobInterval Shift(TimeSpan offset)
    {
        // A zero offset returns this same instance rather than a copy, so callers can't rely on
        // getting a distinct object.
        return offset == TimeSpan.Zero ? this : WithTimes(Start + offset, End + offset);
    }

    public JobKey Key { get; init; }

    public string JobName { get; init; } = "";
    public string DisplayName { get; init; } = "";

    /// <summary>
    /// How the run ended, when known.
    /// </summary>
    public RunOutcome? Outcome { get; init; }
}

/// <summary>
///     Two jobs whose runs overlap, seen across the window: how often, and for how long.
/// </summary>
public sealed class CollisionPair
{
    public string JobA { get; init; } = "";
    public string JobB { get; init; } = "";

    public string LabelA { get; init; } = "";
    public string LabelB { get; init; } = "";
    public JobKey KeyA { get; init; }
    public JobKey KeyB { get; init; }
    public string ServerA => KeyA.Server;
    public string ServerB => KeyB.Server;
    /// <summary>
    /// Server names are compared ignoring case, so "SQL1" and "sql1" count as the same server.
    /// </summary>
    public bool CrossServer => !string.Equals(KeyA.Server, KeyB.Server, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Count, TotalOverlap, LongestOverlap, FirstAt and LastAt are settable so they can be
    /// accumulated as occurrences are found.
    /// </summary>
    public int Count { get; set; }

    public TimeSpan TotalOverlap { get; set; }

    public TimeSpan LongestOverlap { get; set; }
    public DateTime FirstAt { get; set; }
    public DateTime LastAt { get; set; }

    /// <summary>
    ///     Each collision: when it happened, and how long the overlap was.
    /// </summary>
    public List<(DateTime At, TimeSpan Overlap)> Occurrences { get; } = [];
}

/// <summary>
///     How many jobs are executing in one hour of one day.
/// </summary>
public sealed class HeatCell
{
    /// <summary>
    ///     The day, and the hour within it.
    /// </summary>
    public DateTime Day { get; init; }

    public int Hour { get; init; }
    /// <summary>
    /// Adds Hour to Day as hours. For example, Hour 14 on a Day at midnight gives 14:00 that day.
    /// </summary>
    public DateTime Start => Day.AddHours(Hour);

    public int MaxConcurrent { get; set; }

    /// <summary>
    ///     Distinct jobs that ran in this hour.
    /// </summary>
    public HashSet<string> Jobs { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
///     A stretch where several jobs are running at once: where the pile-up actually is.
/// </summary>
public sealed class BusyPeriod
{
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public TimeSpan Duration => End - Start;
    public int MaxConcurrent { get; init; }

    /// <summary>
    /// Counts servers ignoring case, consistent with CrossServer.
    /// </summary>
    public int ServerCount =>
        Intervals.Select(i => i.Server).Distinct(StringComparer.OrdinalIgnoreCase).Count();

    public string Server => Intervals.Count > 0 ? Intervals[0].Server : "";

    /// <summary>
    ///     Which jobs were running in it, grouped by name, with the number of servers for those that appear more than once.
    /// </summary>
    public string Summary => string.Join(", ", Intervals
        .GroupBy(i => i.JobName, StringComparer.OrdinalIgnoreCase)
        .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
        .Select(g => g.Count() == 1
            ? g.Key
            : $"{g.Key} × {g.Select(i => i.Server).Distinct(StringComparer.OrdinalIgnoreCase).Count()} server" +
              $"{(g.Select(i => i.Server).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1 ? "" : "s")}"));

    /// <summary>
    /// Server, ServerCount and the summary all read this list. Server takes only the first
    /// interval's server and is empty when there are none. The summary groups by job name ignoring
    /// case, so same-named jobs on different servers merge. For example, three Backup intervals on
    /// two servers show as "Backup × 2 servers", and two on one server as "Backup × 1 server".
    /// </summary>
    public List<JobInterval> Intervals { get; } = [];
}

/// <summary>
///     What an overlap analysis found, over the window.
/// </summary>
public sealed class OverlapResult
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }

    public List<JobInterval> Intervals { get; } = [];

    /// <summary>
    ///     The largest number of estimated runs going on at once.
    /// </summary>
    public int PeakConcurrent { get; set; }

    /// <summary>
    ///     Jobs contributing to the peak.
    /// </summary>
    public List<string> PeakJobs { get; } = [];

    public DateTime? PeakAt { get; set; }

    public List<CollisionPair> Pairs { get; } = [];
    public List<HeatCell> Heatmap { get; } = [];
    public List<BusyPeriod> BusyPeriods { get; } = [];

    /// <summary>
    ///     Jobs left out of the analysis because they run too often.
    /// </summary>
    public List<string> ExcludedJobs { get; } = [];

    public int PairsLeftOut { get; set; }

    public int BusyPeriodsLeftOut { get; set; }

    /// <summary>
    ///     Distinct jobs whose runs were estimated without history.
    /// </summary>
    public int JobsWithoutHistory => Intervals.Where(i => i.EstimatedWithoutHistory)
        .Select(i => i.Key).Distinct().Count();

    /// <summary>
    /// True when the pass simulated each instance separately.
    /// </summary>
    public bool PerServer { get; init; }
}
