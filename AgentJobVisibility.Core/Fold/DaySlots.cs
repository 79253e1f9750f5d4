namespace AgentJobVisibility.Core;

/// <summary>
/// Builds the <see cref="FoldSlot"/> model out of a job's clear fold: placing runs onto slots, clustering the runs
/// nothing was waiting for, and classifying what went wrong. A <c>using static</c>-friendly helper rather than
/// extension methods.
/// </summary>
internal static class DaySlots
{
    /// <summary>How close to a slot a run has to be to be part of it, and how far apart the runs of a scheduled
    /// job's cluster may be.</summary>
    public const double NearMinutes = 10;

    /// <summary>How far apart the runs of an unscheduled job's cluster may be: the wider allowance.</summary>
    public const double DriftMinutes = 30;

    /// <summary>Places <paramref name="job"/>'s runs on their slots and gathers the detail the plate needs. Each
    /// distinct minute of the schedule's projected runs is a scheduled slot, with its ghosts (and the runs that
    /// matched them) as its days; the runs no projection matched are placed by <see cref="AddLoose"/>.
    /// </summary>
    /// <remarks>A frequent job has no slots: a frequency is not a shape with a day to be in.</remarks>
    public static void Build(FoldJob job, FoldResult fold, FoldRequest r)
    {
        if (job.Info.IsFrequent || job.Instances.Count == 0) return;
        TimeSpan origin = TimeSpan.FromMinutes(fold.OriginMinutes);

        // Each projected run earns the slot at its own minute. The ghosts that are past are passed over unless their
        // run is in the window or still going: they have no spot to fit to.
        var slots = job.Slots;
        Dictionary<long, FoldSlot>? schedules = null;   // a job's deliberate slots, found only where there are any
        List<FoldInstance>? loose = null;               // what no spot in the day was waiting for
        foreach (FoldInstance i in job.Instances)
        {
            if (i.IsProjected)
            {
                FoldInstance? run = i.Match;
                // A past ghost is kept only when its matched run started inside the window or is
                // still running.
                if (i.Start < r.From && !(run is { } kept && (kept.Start >= r.From || kept.Has(FoldFlags.Running))))
                    continue;
                double min = DayFold.MinuteOfDay(i.Start, origin);
                // Minutes are keyed by whole seconds so that projections at the same time share a
                // slot without comparing doubles. Minute 90.5 becomes key 5430.
                long key = (long)Math.Round(min * 60);
                schedules ??= new();
                if (!schedules.TryGetValue(key, out FoldSlot? at))
                {
                    schedules[key] = at = new FoldSlot { Key = job.Key, Minute = min, IsScheduled = true };
                    slots.Add(at);
                }
                // A matched run sits at the slot minute plus its offset from the ghost. A run
                // three minutes late on a 90-minute slot is placed at 93.
                at.Days.Add(new(Lane(i.Start), run is not null ? min + (run.Start - i.Start).TotalMinutes : min, run, i));
                continue;
            }
            // A matched actual run was already placed through its projected ghost.
            if (i.Match is not null) continue;
            // a day the fold had stopped asking about: kept only where a deviation from it is shaped
            if (i.Start < r.From && KindOf(i) is null) continue;
            (loose ??= new()).Add(i);
        }
        slots.Sort((a, b) => a.Minute.CompareTo(b.Minute));

        if (loose is not null) AddLoose(job, slots, loose, origin, Lane);

        // Moments after this cutoff are not yet due, so they cannot count as missed.
        DateTime cutoff = r.Now - r.MissedAfter;
        foreach (FoldSlot slot in slots)
        {
            slot.Days.Sort((a, b) => a.Lane != b.Lane ? a.Lane.CompareTo(b.Lane) : a.Minute.CompareTo(b.Minute));
            Measure(slot, job, fold, cutoff);
            Deviate(slot);
            slot.Overlaps = SharedMinutes(slot, fold.From);
        }
        return;

        // which lane a time of day falls on, from the fold's own lane base, kept inside the fold's lanes
        int Lane(DateTime t) => Math.Clamp(DayFold.LaneOf(t, fold.LaneBase), 0, fold.Lanes - 1);
    }

    /// <summary>Places the runs that found no projected run: onto the nearest slot already there within
    /// <see cref="NearMinutes"/> (across midnight too), else into clusters that become slots of their own.</summary>
    private static void AddLoose(FoldJob job, List<FoldSlot> slots, List<FoldInstance> loose, TimeSpan origin, Func<DateTime, int> lane)
    {
        // Against the job's own spots first: a run near a spot it could have been is that spot running late.
        int spots = slots.Count;     // the slots there before the clusters join them
        // Ascending minute order means a cluster only has to be tested against its first and last
        // run.
        var byMinute = loose.Select(i => (min: DayFold.MinuteOfDay(i.Start, origin), i)).OrderBy(x => x.min).ThenBy(x => x.i.Start).ToList();
        var runs = new List<double>();      // the minutes of the cluster's runs
        FoldSlot? cluster = null;           // null once its spot is drawn
        double first = 0, last = 0;         // the cluster's two ends
        var lanesOfCluster = new HashSet<int>();
        // An unscheduled job's clusters get the wider allowance, but one of them never holds two runs on one lane.
        bool run_the_lanes = !job.Info.IsScheduled;
        double clock = run_the_lanes ? DriftMinutes : NearMinutes;
        foreach (var (min, i) in byMinute)
        {
            FoldSlot? near = null;
            // Starting best at NearMinutes limits matches to 10 minutes. An equal distance still
            // replaces the current choice, so ties go to the later slot in the list.
            double best = NearMinutes, minute = min;
            int onLane = lane(i.Start);
            // Only the slots that existed before this pass are candidates. Clusters formed below
            // are appended past spots, so they never attract later runs through this loop.
            for (int t = 0; t < spots; t++)
            {
                double move = min - slots[t].Minute;
                // Differences beyond half a day (720 minutes) are measured the other way round
                // midnight. A run at minute 1435 against a slot at minute 5 gives 1430, which
                // wraps to -10, so the run joins that slot at minute -5.
                int wrap = move > 720 ? -DayFold.MinutesPerDay : move < -720 ? DayFold.MinutesPerDay : 0;
                if (Math.Abs(move + wrap) > best) continue;
                best = Math.Abs(move + wrap);
                near = slots[t];
                minute = min + wrap;
                // shifting the minute by a whole day shifts the run the same way: lift it onto the wrapped day
                // before asking its lane
                onLane = lane(i.Start.AddMinutes(-wrap));
            }
            if (near is not null) { near.Days.Add(new(onLane, minute, i, null)); continue; }
            // The lane comes from the unwrapped start, since wrapping applies only to runs joining
            // an existing slot. With a scheduled job's 10-minute allowance, a cluster breaks on a
            // gap over 10 minutes or a span over 20.
            int l = lane(i.Start);
            // A new cluster starts when the run is too far from the cluster's last, or from its first by twice the
            // allowance, or (for an unscheduled job) lands on a lane the cluster already holds.
            if (cluster is null || min - last > clock || min - first > 2 * clock || (run_the_lanes && lanesOfCluster.Contains(l)))
            {
                DrawSpot();
                cluster = new FoldSlot { Key = job.Key, Minute = min, IsScheduled = false };
                slots.Add(cluster);
                first = min;
            }
            cluster.Days.Add(new(l, min, i, null));
            lanesOfCluster.Add(l);
            runs.Add(min);
            last = min;
        }
        // This closes the last cluster, which no later run triggered.
        DrawSpot();
        // The slots are re-sorted because DrawSpot moved cluster minutes after the clusters were
        // added.
        slots.Sort((a, b) => a.Minute.CompareTo(b.Minute));

        void DrawSpot()
        {
            if (cluster is null) return;
            // the middle of the places the runs were at (the median: one early run would pull a mean off)
            runs.Sort();
            // This takes the upper middle for an even count rather than an average. Minutes 10, 12
            // and 40 give 12, and 10 and 12 also give 12.
            cluster.Minute = runs[runs.Count / 2];
            cluster = null;
            runs.Clear();
            lanesOfCluster.Clear();
        }
    }

    /// <summary>
    /// The figures of the slot: how long it takes and how far the longest run reached, how many lanes it ran on,
    /// was scheduled and predicted on, and how many it was due on up to <paramref name="cutoff"/>: a day that has
    /// not come due yet is not missing.
    /// </summary>
    private static void Measure(FoldSlot slot, FoldJob job, FoldResult fold, DateTime cutoff)
    {
        var ran = new HashSet<int>();
        var ghosted = new HashSet<int>();   // lanes a ghost stands on
        var unprojected = new HashSet<int>(); // lanes a predicted ghost stands on
        var duration = new List<double>();  // every counted run's duration
        var successes = new List<double>(); // the succeeded runs that were not long
        var rhythm = new List<double>();    // the ghosts' durations, for a slot with no finished runs
        double longest = double.MinValue;
        bool scheduled = slot.IsScheduled;  // becomes true once a deliberate run lands in it
        foreach (FoldSlotDay d in slot.Days)
        {
            if (d.Ghost is { } g)
            {
                ghosted.Add(d.Lane);
                if (d.IsPredicted) unprojected.Add(d.Lane);
                rhythm.Add(g.Duration.TotalMinutes);
            }
            // Runs before the fold's start stay placed on the slot but add nothing to its figures.
            if (d.Run is not { } run || run.Start < fold.From) continue;
            if (!run.Has(FoldFlags.Unscheduled)) scheduled = true;   // some deliberate run
            if (IsStray(slot, run)) continue;
            ran.Add(d.Lane);
            if (run.Has(FoldFlags.Running)) continue;        // how long it took is not yet a figure for a run going
            double took = run.Duration.TotalMinutes;
            duration.Add(took);
            if (run.Outcome == RunOutcome.Succeeded && !run.Has(FoldFlags.Long)) successes.Add(took);
            longest = Math.Max(longest, d.Minute + took);
        }

        // How long the band is: the median of the good runs where there are any; else the job's own median where it
        // has one, or the median of the runs; else the median of the ghosts; else the job's median.
        double trueMedian = job.Info.Median is { TotalMinutes: > 0 } m ? m.TotalMinutes : 0;
        double typical = successes.Count > 0 ? Median(successes) :   // the good runs
                         duration.Count > 0 ? trueMedian > 0 ? trueMedian : Median(duration) :  // just runs
                         rhythm.Count > 0 ? Median(rhythm) :    // no runs: the ghosts
                         trueMedian;                            // nothing at all
        slot.Typical = TimeSpan.FromMinutes(Math.Max(0, typical));
        // With no finished run, the longest end falls back to the typical end. Otherwise it is
        // never earlier than the slot minute, which a run placed at a wrapped negative minute
        // could otherwise be.
        slot.LongestEndMinute = longest == double.MinValue ? slot.TypicalEndMinute : Math.Max(longest, slot.Minute);
        slot.DaysRan = ran.Count;
        // This counts distinct lanes, so two ghosts on one day count once.
        slot.DaysScheduled = ghosted.Count;
        slot.DaysPredicted = unprojected.Count;

        var notChecked = new HashSet<int>();     // lanes a ghost says nothing should be in, so not ours even if a run lands there
        foreach (FoldSlotDay d in slot.Days)
            if (d.Run is null && d.Ghost is { } g && g.Has(FoldFlags.NotChecked) && g.Start <= cutoff) notChecked.Add(d.Lane);
        notChecked.ExceptWith(ran);             // a day that *ran* is a day whatever a ghost said
        // A moment counts when it is due, or when its lane has already run even though it is not
        // yet due.
        slot.DaysDue = fold.MomentsByLane(slot.Minute)
            .Count(t => !notChecked.Contains(t.Lane) && (t.At <= cutoff || ran.Contains(t.Lane)));  // a day that has not come due yet is not a day it missed
        // This is true for a scheduled slot, or when a run without the Unscheduled flag landed
        // inside the window.
        slot.HasRhythm = scheduled;
    }

    /// <summary>An unscheduled run on a scheduled slot: a second appearance at a spot the schedule never meant.
    /// It does not count as one of the days the slot ran.</summary>
    private static bool IsStray(FoldSlot slot, FoldInstance run) => slot.IsScheduled && run.Has(FoldFlags.Unscheduled);

    /// <summary>
    /// This sorts the caller's list in place, and callers pass only non-empty lists. Even counts
    /// average the two middle values, unlike DrawSpot.
    /// </summary>
    private static double Median(List<double> values)
    {
        values.Sort();
        int m = values.Count;
        return m % 2 == 1 ? values[m / 2] : (values[m / 2 - 1] + values[m / 2]) / 2;
    }

    /// <summary>What went wrong with a run, the first that holds: a problem (failed or canceled), still running,
    /// long, late, unscheduled. Null where nothing did.</summary>
    internal static FoldDeviationKind? KindOf(FoldInstance run)
    {
        // The order is the priority, so a failed run that was also long reports Failed. Any
        // problem whose outcome is not Failed is reported as Canceled.
        if (run.Has(FoldFlags.Problem))
            return run.Outcome == RunOutcome.Failed ? FoldDeviationKind.Failed : FoldDeviationKind.Canceled;
        if (run.Has(FoldFlags.Running)) return FoldDeviationKind.Running;
        if (run.Has(FoldFlags.Long)) return FoldDeviationKind.Long;
        if (run.Has(FoldFlags.Late)) return FoldDeviationKind.Late;
        if (run.Has(FoldFlags.Unscheduled)) return FoldDeviationKind.Unscheduled;
        return null;
    }

    /// <summary>Collects the slot's deviations, a run's from <see cref="KindOf"/> and a missed ghost's, and groups
    /// them by kind, each group in day order with its lead: the longest of the long ones, the latest of the late
    /// ones, else the last by day.</summary>
    private static void Deviate(FoldSlot slot)
    {
        // A day with a run never reports Missed, even if its ghost carries the flag.
        foreach (FoldSlotDay d in slot.Days)
        {
            if (d.Run is { } r)   // a run's deviation (`KindOf` is the rule's one home)
            {
                if (KindOf(r) is { } paired)
                    slot.Deviations.Add(new FoldDeviation { Kind = paired, Instance = r, Lane = d.Lane, Minute = d.Minute });
            }
            else if (d.Ghost is { } g && g.Has(FoldFlags.Missed))   // a miss has no run of its own
                slot.Deviations.Add(new FoldDeviation { Kind = FoldDeviationKind.Missed, Instance = g, Lane = d.Lane, Minute = slot.Minute });
        }
        // Groups is not assigned when there is nothing to group.
        if (slot.Deviations.Count == 0) return;

        // Groups come out in the declaration order of FoldDeviationKind's values.
        slot.Groups = slot.Deviations
            .GroupBy(d => d.Kind)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var days = g.OrderBy(d => d.Instance.Start).ToList();
                FoldDeviation lead = g.Key switch
                {
                    // the worst one is the one the colour means
                    FoldDeviationKind.Long => days.MaxBy(d => d.Instance.Duration)!,
                    FoldDeviationKind.Late => days.MaxBy(d => d.Instance.Late)!,
                    _ => days[^1],    // the last by day
                };
                return new FoldDeviationGroup { Kind = g.Key, Days = days, Lead = lead };
            })
            .ToList();
    }

    /// <summary>
    /// Where at least half of the counted runs were overlapping something, in minutes of the slot's day: each run's
    /// pieces' overlaps are laid at the run's own minute (a piece a day further on per piece), and the spans where
    /// the count reaches the middle are kept, touching ones joined. The runs counted are the slot's runs in the
    /// window (less the unscheduled ones on a slot with a rhythm), or its predicted ghosts where nothing ran.
    /// Null where nothing crossed.
    /// </summary>
    private static List<(double From, double To)>? SharedMinutes(FoldSlot slot, DateTime from)
    {
        bool counting = slot.DaysRan > 0;       // where nothing ran, the predicted ghosts are counted instead
        int n = 0;
        List<(double At, int Step)>? steps = null;
        foreach (FoldSlotDay d in slot.Days)
        {
            FoldInstance? i = counting ? d.Run :
                d is { IsPredicted: true, Ghost: { } g } ? g : null;
            if (i is null || i.Pieces.Count == 0 || i.Start < from) continue;
            // Unscheduled runs are left out only where the slot has a rhythm.
            if (counting && (i.Has(FoldFlags.Unscheduled) && slot.HasRhythm)) continue;
            n++;
            // Shifting by piece 0's start lines its overlap minutes up with the day's minute.
            // Ghosts use the slot's minute instead.
            double anchor = (counting ? d.Minute : slot.Minute) - i.Pieces[0].StartMinute;  // piece 0's own start
            for (int p = 0; p < i.Pieces.Count; p++)
            {
                List<(double, double)>? cut = i.Pieces[p].Overlaps;
                if (cut is null) continue;
                double offset = anchor + p * DayFold.MinutesPerDay;   // each piece is a day further on
                foreach (var (f, u) in cut)
                {
                    (steps ??= new()).Add((offset + f, 1));
                    steps.Add((offset + u, -1));
                }
            }
        }
        if (steps is null || n == 0) return null;
        // Half rounded up: three runs need two overlapping, and four runs also need two.
        int middle = (n + 1) / 2;
        // ends before starts at the same minute, so touching spans do not count as overlapping
        steps.Sort((a, b) => a.At != b.At ? a.At.CompareTo(b.At) : a.Step.CompareTo(b.Step));
        int low = 0;
        double first = double.NaN;
        var cuts = new List<(double From, double To)>();
        foreach (var (x, change) in steps)
        {
            int below = low;
            low += change;
            if (below < middle && low >= middle) first = x;                    // just now inside the middle
            else if (below >= middle && low < middle)                          // just now out of it
            {
                // A span that starts where the previous one ended, within 1e-9, extends that span.
                // Zero-length spans are dropped.
                if (cuts.Count > 0 && first - cuts[^1].To < 1e-9) cuts[^1] = (cuts[^1].From, x);   // joins the last one
                else if (x > first) cuts.Add((first, x));
            }
        }
        return cuts.Count == 0 ? null : cuts;
    }
}
