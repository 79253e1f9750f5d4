using System;
using System.Collections.Generic;
using System.Linq;
namespace AgentJobVisibility.Core
{
    /// <summary>
    /// Finds the periods – say, three in the morning – when more than one job is running at the
    /// same time, and how many of them.
    ///
    /// Two modes. <see cref="AnalyzeSchedules"/> looks into the future: it lays every job's schedules
    /// out over the calendar, predicts how long each run will take, and works out the days on which
    /// two or more runs will be under way together. <see cref="AnalyzeHistory"/> looks into the past:
    /// it takes the runs in the job history and works out what actually happened, measuring exactly
    /// how long each was under way.
    /// </summary>
    public static class OverlapAnalyzer
    {
        // =====================================================================================
        // Looking into the future: from the schedules to collision pairs
        // =====================================================================================

        /// <summary>
        /// Lays every job out over the calendar and reports where they run into one another.
        /// </summary>
        /// <param name="jobs">The jobs and their schedules.</param>
        /// <param name="baselines">Duration history per job identity, see <see cref="DurationAnalyzer"/>.</param>
        public static OverlapResult AnalyzeSchedules(
            IEnumerable<AgentJob> jobs, IReadOnlyDictionary<JobKey, DurationBaseline> baselines,
            DateTime from, DateTime to,
            OverlapOptions? options = null)
        {
            options ??= new OverlapOptions();
            var (intervals, excluded) = ProjectIntervals(jobs, baselines, from, to, options);
            var result = Analyze(intervals, from, to, options.MinimumOverlap);
            result.ExcludedJobs.AddRange(excluded);
            return result;
        }

        /// <summary>
        /// Lays every job out over <paramref name="from"/> to <paramref name="to"/> as expected
        /// intervals: one for each time one of the job's schedules fires, lasting however long
        /// the run is expected to take.
        ///
        /// Also returns the jobs left out because one of their schedules runs at least as often
        /// as <see cref="OverlapOptions.ExcludeJobsRunningEvery"/>.
        /// </summary>
        public static (List<JobInterval> Intervals, List<string> Excluded) ProjectIntervals(
            IEnumerable<AgentJob> jobs, IReadOnlyDictionary<JobKey, DurationBaseline> baselines,
            DateTime from, DateTime to, OverlapOptions? options = null, Func<AgentJob, string>? label = null)
        {
            options ??= new OverlapOptions();
            var intervals = new List<JobInterval>();
            var excluded = new List<string>();

            foreach (var job in jobs)
            {
                // Disabled schedules are always dropped. A job left with none adds no intervals
                // and is not listed as excluded either.
                if (!job.Enabled && !options.IncludeDisabledJobs) continue;
                var schedules = job.Schedules.Where(s => s.Enabled).ToList();
                if (schedules.Count == 0) continue;

                // One schedule at or below the limit leaves out the whole job, other schedules
                // included. With a limit of five minutes, a job with one schedule every minute and
                // one daily is left out entirely. Schedules without a subday interval never
                // trigger this.
                if (options.ExcludeJobsRunningEvery is { } every
                    && schedules.Any(s => ScheduleExpander.SubdayInterval(s) is { } sub && sub <= every))
                {
                    // The excluded list falls back to the job name, while interval labels below
                    // fall back to an empty string.
                    excluded.Add(label?.Invoke(job) ?? job.Name);
                    continue;
                }

                // One duration per job, shared by all its schedules.
                var (duration, source, estimated) = ExpectedDuration(job, baselines, options);
                // Distinct stops two schedules firing at the same moment from making two
                // intervals.
                var times = schedules.SelectMany(s => ScheduleExpander.Occurrences(s, from, to)).Distinct()
                    .OrderBy(t => t).ToList();

                for (var i = 0; i < times.Count; i++)
                {
                    var end = times[i] + duration;
                    // Each interval is cut at the next start. At 02:00 and 02:30 with a 45-minute
                    // duration, the first interval is 02:00 to 02:30, so a job's own runs never
                    // overlap.
                    if (i + 1 < times.Count && end > times[i + 1]) end = times[i + 1];   // runs do not stack one behind another
                    intervals.Add(new JobInterval
                    {
                        Key = job.Key, JobName = job.Name, DisplayName = label?.Invoke(job) ?? "", Start = times[i], End = end,
                        DurationSource = job.RunsOnThisReplica ? source
                            : "exits at once on this replica: the work is done on another replica",
                        EstimatedWithoutHistory = estimated,
                        SkippedOnSecondary = !job.RunsOnThisReplica,   // kept too, so a replica failure can be explored
                    });
                }
            }

            // Sorted so the list reads the same from run to run.
            excluded.Sort(StringComparer.OrdinalIgnoreCase);
            return (intervals, excluded);
        }

        /// <summary>
        /// How many times the jobs' schedules fire between the two dates, leaving out the jobs
        /// <see cref="ProjectIntervals"/> would leave out. A start that two schedules of one job
        /// share counts once.
        ///
        /// Counting stops as soon as the count passes <paramref name="stopAbove"/>, and that count
        /// is returned.
        /// </summary>
        public static long CountProjectedStarts(
            IEnumerable<AgentJob> jobs, DateTime from, DateTime to,
            OverlapOptions? options = null, long stopAbove = long.MaxValue)
        {
            options ??= new OverlapOptions();
            long expected = 0;
            foreach (var job in jobs)
            {
                if (!job.Enabled && !options.IncludeDisabledJobs) continue;
                var schedules = job.Schedules.Where(s => s.Enabled).ToList();
                if (schedules.Count == 0) continue;
                if (options.ExcludeJobsRunningEvery is { } every
                    && schedules.Any(s => ScheduleExpander.SubdayInterval(s) is { } sub && sub <= every)) continue;

                // The same exclusion rules as ProjectIntervals apply above, so this count matches
                // the number of intervals it would make.
                if (schedules.Count == 1)
                {
                    // One schedule's occurrences do not repeat, so no set is needed.
                    foreach (var _ in ScheduleExpander.Occurrences(schedules[0], from, to))
                    {
                        // The returned count is then one more than stopAbove: with stopAbove 1000
                        // it returns 1001, which tells the caller the limit was passed.
                        if (++expected > stopAbove) return expected;
                    }
                    continue;
                }

                // The set is per job, so two different jobs starting at the same moment still
                // count twice.
                var times = new HashSet<DateTime>();

                // Each occurrence counts as it is found, so the count can stop before the rest is expanded.
                foreach (var t in schedules.SelectMany(s => ScheduleExpander.Occurrences(s, from, to)))
                    if (times.Add(t) && ++expected > stopAbove) return expected;
            }
            return expected;
        }

        /// <summary>
        /// The runs SQL Server recorded as intervals: every run that overlaps the period, from when
        /// it started to when it ended. A run without a recorded duration lasts one second.
        /// </summary>
        public static List<JobInterval> HistoryIntervals(
            IEnumerable<JobRun> runs, DateTime from, DateTime to, Func<JobRun, string>? label = null) =>
            runs.Where(r => r.End > from && r.Start < to)
                .Select(r => new JobInterval
                {
                    Key = r.Key, JobName = r.JobName, DisplayName = label?.Invoke(r) ?? "",
                    Start = r.Start, End = r.Duration > TimeSpan.Zero ? r.End : r.Start.AddSeconds(1),
                    Outcome = r.Outcome,
                })
                .ToList();

        /// <summary>Analyzes what the job history records having actually happened, with the measured durations.</summary>
        public static OverlapResult AnalyzeHistory(
            IEnumerable<JobRun> runs, DateTime from, DateTime to, TimeSpan minimumOverlap) =>
            Analyze(HistoryIntervals(runs, from, to), from, to, minimumOverlap);

        /// <summary>
        /// How long a run is expected to take, and where the number came from:
        /// from its own history if there is any, the configured default otherwise.
        /// </summary>
        public static (TimeSpan Duration, string Source, bool Estimated) ExpectedDuration(
            AgentJob job, IReadOnlyDictionary<JobKey, DurationBaseline> baselines, OverlapOptions options)
        {
            // A baseline with no samples counts as no history.
            if (baselines.TryGetValue(job.Key, out var baseline) && baseline.SampleSize > 0)
            {
                var value = options.Estimate == DurationEstimate.P95 ? baseline.P95 : baseline.Median;
                if (value < TimeSpan.FromSeconds(1)) value = TimeSpan.FromSeconds(1);   // a run is never instantaneous and this keeps every run a visible bar
                var which = options.Estimate == DurationEstimate.P95 ? "95th percentile" : "median";
                return (value, $"{which} of {baseline.SampleSize} run{(baseline.SampleSize == 1 ? "" : "s")}", false);
            }
            // Only this path marks the duration as estimated.
            return (options.DefaultDuration, "no history: assumed " + ScheduleDescriber.Duration(options.DefaultDuration), true);
        }

        /// <summary>
        /// Runs the analysis once per server, since only jobs on the same server are compared, and
        /// merges the results: the highest peak is kept, and the pairs and busy periods of all
        /// servers are ranked and cut to <paramref name="keepPairs"/> and
        /// <paramref name="keepBusyPeriods"/>, counting how many were left out.
        /// </summary>
        public static OverlapResult AnalyzePerServer(
            List<JobInterval> intervals, DateTime from, DateTime to, TimeSpan minimumOverlap,
            int keepPairs = 2000, int keepBusyPeriods = 500,
            System.Threading.CancellationToken cancel = default)
        {
            var merged = new OverlapResult { From = from, To = to, PerServer = true };
            var allPairs = new List<CollisionPair>();
            var allBusy = new List<BusyPeriod>();
            // Server names are grouped without regard to case, so "SQL01" and "sql01" are one
            // server.
            foreach (var g in intervals.GroupBy(i => i.Key.Server, StringComparer.OrdinalIgnoreCase))
            {
                var one = Analyze(g.ToList(), from, to, minimumOverlap, cancel);
                allPairs.AddRange(one.Pairs);
                allBusy.AddRange(one.BusyPeriods);
                // The comparison is strict, so on a tie the server met first keeps the peak. A
                // server whose peak is zero never sets PeakAt.
                if (one.PeakConcurrent > merged.PeakConcurrent)
                {
                    merged.PeakConcurrent = one.PeakConcurrent;
                    merged.PeakAt = one.PeakAt;
                    merged.PeakJobs.Clear();
                    merged.PeakJobs.AddRange(one.PeakJobs);
                }
            }
            // The ranking is the same one Analyze uses per server, now applied across all servers
            // before the cut.
            merged.Pairs.AddRange(allPairs.OrderByDescending(p => p.TotalOverlap).ThenByDescending(p => p.Count).Take(keepPairs));
            merged.PairsLeftOut = allPairs.Count - merged.Pairs.Count;
            merged.BusyPeriods.AddRange(allBusy.OrderByDescending(b => b.MaxConcurrent).ThenBy(b => b.Start).Take(keepBusyPeriods));
            merged.BusyPeriodsLeftOut = allBusy.Count - merged.BusyPeriods.Count;
            return merged;
        }

        /// <summary>
        /// The shared core: finds every pair of intervals that overlap, and builds the one-minute
        /// concurrency strip that drives the heatmap and the summary.
        ///
        /// Each interval is checked only against the ones still running when it starts, which is what
        /// makes this fast enough to run over a year of history: with daily jobs it is effectively
        /// linear.
        ///
        /// <paramref name="cancel"/> is checked once per interval and once per busy period.
        /// </summary>
        public static OverlapResult Analyze(List<JobInterval> intervals,
            DateTime from, DateTime to, TimeSpan minimumOverlap, System.Threading.CancellationToken cancel = default)
        {
            var result = new OverlapResult { From = from, To = to };

            // Sorted by start, then by job, so the output order is fixed.
            var sorted = intervals.OrderBy(i => i.Start).ThenBy(i => i.Key).ToList();
            // Intervals keeps every input interval unclipped, including those skipped on a
            // secondary or outside the period; only the measured list below feeds the pairs and
            // the strip.
            result.Intervals.AddRange(sorted);

            // Runs that do the work elsewhere are left out, and the rest are clipped to the period.
            var measured = sorted
                .Where(i => !i.SkippedOnSecondary && i.End > from && i.Start < to)
                .Select(i => i.Start >= from && i.End <= to ? i : i.WithTimes(i.Start < from ? from : i.Start, i.End > to ? to : i.End))
                .ToList();

            var pairs = new Dictionary<(JobKey, JobKey), CollisionPair>();
            var active = new List<JobInterval>();
            foreach (var cur in measured)
            {
                cancel.ThrowIfCancellationRequested();
                // Sorted by start, every active interval began at or before cur. One that ends
                // exactly when cur starts does not count as overlapping.
                active.RemoveAll(a => a.End <= cur.Start);
                foreach (var other in active)
                {
                    if (other.Key == cur.Key) continue;   // a job does not collide with itself

                    // How long the two were under way at once:
                    // zero or negative when they only meet at their end times or not at all.
                    var overlap = (other.End < cur.End ? other.End : cur.End) - cur.Start;
                    if (overlap <= TimeSpan.Zero) continue;
                    // An overlap shorter than the minimum is ignored completely; it does not add
                    // to Count or TotalOverlap.
                    if (overlap < minimumOverlap) continue;

                    // Keyed on the two jobs in key order, so a pair is the same whichever starts first;
                    // A and B are then put in name order.
                    var lowIsOther = other.Key.CompareTo(cur.Key) > 0;
                    var lo = lowIsOther ? cur : other;
                    var hi = lowIsOther ? other : cur;
                    var pairKey = (lo.Key, hi.Key);
                    if (!pairs.TryGetValue(pairKey, out var pair))
                    {
                        // Names are compared without regard to case; when they are equal, the job
                        // lower in key order becomes A.
                        var lowIsHi = string.Compare(lo.JobName, hi.JobName, StringComparison.OrdinalIgnoreCase) > 0;
                        var la = lowIsHi ? hi : lo;
                        var lb = lowIsHi ? lo : hi;
                        pair = new CollisionPair
                        {
                            KeyA = la.Key, KeyB = lb.Key, JobA = la.JobName, JobB = lb.JobName,
                            LabelA = la.Label, LabelB = lb.Label, FirstAt = cur.Start,
                        };
                        pairs[pairKey] = pair;
                    }
                    // Count is one per pair of overlapping intervals, not per day.
                    pair.Count++;
                    pair.TotalOverlap += overlap;
                    if (overlap > pair.LongestOverlap) pair.LongestOverlap = overlap;
                    // Intervals arrive in start order, so the last assignment is the latest start.
                    pair.LastAt = cur.Start;
                    // Only the first 500 occurrences are kept, while Count and TotalOverlap keep
                    // counting past that.
                    if (pair.Occurrences.Count < 500) pair.Occurrences.Add((cur.Start, overlap));
                }
                // cur is added only after the comparisons, so it is never compared with itself.
                active.Add(cur);
            }

            result.Pairs.AddRange(pairs.Values.OrderByDescending(p => p.TotalOverlap).ThenByDescending(p => p.Count));

            // The concurrency strip and everything derived from it, over the same clipped intervals.
            BuildHeatmap(result, measured, from, to, cancel);
            return result;
        }

        private static void BuildHeatmap(OverlapResult result, List<JobInterval> intervals, DateTime from, DateTime to, System.Threading.CancellationToken cancel)
        {
            // The strip runs from midnight on the first day to the midnight at or after to. From
            // 10:00 on one day to 15:00 the next, it covers two whole days, 2880 one-minute bins.
            var startDay = from.Date;
            var bins = (int)((to.Date == to ? to : to.Date.AddDays(1)) - startDay).TotalMinutes;
            // When to comes before the first midnight, the heatmap, peak and busy periods stay
            // empty.
            if (bins <= 0) return;

            var grid = new int[bins];   // one counter per minute
            var cells = new Dictionary<int, HeatCell>();
            // The bin count is a whole number of days, so it divides into whole hours, and each
            // minute m belongs to cell m / 60.
            for (var h = 0; h < bins / 60; h++)
            {
                var cell = new HeatCell { Day = startDay.AddHours(h).Date, Hour = startDay.AddHours(h).Hour };
                cells[h] = cell;
                result.Heatmap.Add(cell);
            }

            // StartIdx ascending is how the busy-period loop below visits them, and it is what lets the
            // pointer move forward only.
            var spans = new List<(int StartIdx, int EndIdx, JobInterval Job)>(intervals.Count);
            foreach (var job in intervals)
            {
                var startIdx = Math.Max(0, (int)Math.Floor((job.Start - startDay).TotalMinutes));
                // A minute counts when any part of it is covered. 02:00:00 to 02:01:00 fills one
                // bin, while 02:00:30 to 02:01:10 fills two. Math.Max makes a very short interval
                // fill at least its start minute.
                var endIdx = Math.Min(bins - 1, Math.Max(startIdx, (int)Math.Ceiling((job.End - startDay).TotalMinutes) - 1));
                // A span that lies wholly outside the strip is left out.
                if (startIdx >= bins || endIdx < 0) continue;
                spans.Add((startIdx, endIdx, job));
                for (var m = startIdx; m <= endIdx; m++)
                {
                    grid[m]++;
                    cells[m / 60].Jobs.Add(job.Label);
                }
            }

            var hadPeak = 0;
            var hadPeakAt = -1;
            for (var m = 0; m < bins; m++)
            {
                var cell = cells[m / 60];
                if (grid[m] > cell.MaxConcurrent) cell.MaxConcurrent = grid[m];
                // The comparison is strict, so PeakAt is the earliest minute that reaches the
                // peak.
                if (grid[m] > hadPeak) { hadPeak = grid[m]; hadPeakAt = m; }
            }
            result.PeakConcurrent = hadPeak;
            // With no interval in the strip, the peak is zero and PeakAt and PeakJobs are left
            // unset.
            if (hadPeakAt >= 0)
            {
                var hadPeakDTime = startDay.AddMinutes(hadPeakAt);
                result.PeakAt = hadPeakDTime;
                // The peak jobs are those covering any part of the peak minute, each label once.
                result.PeakJobs.AddRange(intervals
                    .Where(i => i.Start < hadPeakDTime.AddMinutes(1) && i.End > hadPeakDTime)
                    .Select(i => i.Label).Distinct().OrderBy(n => n));
            }

            // A busy period is a run of minutes with two or more jobs under way; it holds every
            // interval that overlaps it.
            var nextSpan = 0;
            // Spans are opened in start order and kept while they may still reach a later period,
            // so one long span can appear in several busy periods.
            var open = new List<(int StartIdx, int EndIdx, JobInterval Job)>();
            var minute = 0;
            while (minute < bins)
            {
                // Minutes with fewer than two jobs running start no period.
                if (grid[minute] < 2)
                {
                    minute++;
                    continue;
                }

                cancel.ThrowIfCancellationRequested();
                var end = minute;
                var max = 0;
                // end stops on the first minute with fewer than two jobs, which makes it the
                // period's exclusive end.
                for (; end < bins && grid[end] >= 2; end++)
                {
                    if (grid[end] > max) max = grid[end];
                }
                var period = new BusyPeriod { Start = startDay.AddMinutes(minute), End = startDay.AddMinutes(end), MaxConcurrent = max };
                while (nextSpan < spans.Count && spans[nextSpan].StartIdx < end) open.Add(spans[nextSpan++]);
                var periodStart = minute;
                // A span that ended before this period began cannot overlap it or any later one,
                // so it is dropped for good.
                open.RemoveAll(s => s.EndIdx < periodStart);
                foreach (var s in open) period.Intervals.Add(s.Job);
                result.BusyPeriods.Add(period);
                // Resuming at end is safe: that minute has fewer than two jobs, so the next pass
                // only steps over it.
                minute = end;
            }

            // Ordered like AnalyzePerServer's cut: the highest concurrency first, and the earlier
            // start first on a tie.
            result.BusyPeriods.Sort((a, b) => b.MaxConcurrent == a.MaxConcurrent
                ? a.Start.CompareTo(b.Start)
                : b.MaxConcurrent.CompareTo(a.MaxConcurrent));
        }

    }
}
