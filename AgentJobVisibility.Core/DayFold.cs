using System.Collections;
namespace AgentJobVisibility.Core;
/// <summary>
/// Folds a loaded time range into the Day canvas structure: vertical lanes above an estate
/// density lane, matched plan/history instances split at midnight seams, and tool
/// deviations. Pure algorithm — no I/O — so it is testable in isolation and
/// cancellable end to end (the lane sorts are atomic .NET calls).
///
/// A lane is one aligned non-overlapping window of the display origin, so every canvas second belongs
/// to exactly one lane and vertical space generally equals the job's own runtime. The estate density
/// counts every server together, each server's density counts that server alone. Everything that matters per job is
/// SPLIT at the seams between lanes: its start/end boxes, its execution line, its pattern track, the
/// slot machinery — so the owning lane is a pure question of minute-of-lane, chains read back to
/// back, and jumping up from one lane to another continues the SAME line. The instance drawn in several
/// pieces is one instance: detail, outcome and overlap counting see it once.
/// </summary>
public static class DayFold
{
    public const int MinutesPerDay = 1440;
    /// <summary>
    /// The lane base comes from <paramref name="r"/> itself (its own LaneBase, otherwise the aligned
    /// base at its start), so the lane a span falls in and the estate total drawn from that decision
    /// cannot disagree.
    /// </summary>
    public static FoldResult Fold(FoldRequest r, CancellationToken cancel = default)
    {
        // The origin is normalised into [0, 1440) even when negative; for example, -60 becomes
        // 1380.
        TimeSpan origin       = TimeSpan.FromMinutes(((r.OriginMinutes % MinutesPerDay) + MinutesPerDay) % MinutesPerDay);
        DateTime laneBase     = r.LaneBase ?? AlignedLaneBase(r.From, origin);
        // The 1e-9 keeps an exact whole-day span from rounding up to an extra lane. There is
        // always at least one lane, even for an empty or reversed range. For example, 06:00 Monday
        // to 06:00 Wednesday gives 2 lanes.
        int      lanes        = Math.Max(1, (int)Math.Ceiling((r.To - laneBase).TotalDays - 1e-9));
        var res = new FoldResult
        {
            From = r.From, To = r.To, Now = r.Now,
            OriginMinutes = (int)origin.TotalMinutes,
            LaneBase = laneBase, Lanes = lanes,
            Estate     = new FoldDensity(lanes),
            LanePieces = [.. Enumerable.Range(0, lanes).Select(_ => new List<FoldPiece>())],
            NowMinute = MinuteOfDay(r.Now, origin),
            NowLane   = r.Now >= laneBase && r.Now <= r.To ? Math.Min(lanes - 1, LaneOf(r.Now, laneBase)) : -1,
            DueCutoff = r.Now - r.MissedAfter,
        };

        // ---------------- 1. Build jobs: instance boxes only ----------------
        var jobs = new Dictionary<JobKey, FoldJob>();
        var extensions = new List<(string Server, int Lane, double Start, double End)>();
        // Ids start at 1 and are shared by actual and projected instances, so each is unique.
        int id = 0;

        FoldJob JobOf(JobKey key)
        {
            if (!jobs.TryGetValue(key, out var job))
            {
                var info = r.Jobs.TryGetValue(key, out var known)
                    ? known : new FoldJobInfo { Key = key, Server = key.Server };
                jobs[key] = job = new FoldJob { Info = info };
            }
            return job;
        }

        foreach (var a in r.Actual)
        {
            // An instance ending exactly at From is kept; one starting exactly at To is dropped.
            if (a.End < r.From || a.Start >= r.To) continue;
            // An end before its start collapses to the start.
            var end = a.End < a.Start ? a.Start : a.End;
            var inst = new FoldInstance
            {
                Id = ++id, Key = a.Key, Start = a.Start, End = end, Outcome = a.Outcome, Source = a.Source,
                Flags = (a.IsRunning ? FoldFlags.Running : 0) | (IsProblem(a.Outcome) ? FoldFlags.Problem : 0),
            };
            JobOf(a.Key).Instances.Add(inst);
        }
        foreach (var p in r.Projected)
        {
            if (p.End < r.From || p.Start >= r.To) continue;
            var end = p.End < p.Start ? p.Start : p.End;
            JobOf(p.Key).Instances.Add(new FoldInstance
            {
                Id = ++id, Key = p.Key, IsProjected = true, Start = p.Start, End = end,
                WithoutHistory = p.WithoutHistory, SkippedOnSecondary = p.SkippedOnSecondary,
                DurationSource = p.DurationSource, Source = p.Source,
            });
        }

        // ---------------- 2. Per-job instance geometry → vertical pieces ----------------
        foreach (var job in jobs.Values)
        {
            cancel.ThrowIfCancellationRequested();
            // Match must run before Flag, since Flag reads Match and Late.
            Match(job, r);
            Flag(job, r);
            // Every instance's pieces, pooled then ordered by (lane, canvas start). A chain now reads
            // back to back instead of chaining in instance order, which leapt back to the day's first
            // execution exactly where a chain crossed a midnight seam.
            foreach (var inst in job.Instances)
            {
                // A running instance reaches the later of its own end and its match's end, so the
                // density keeps counting it until the matched occurrence would have finished.
                var liveEnd = inst.End;
                if (inst.Has(FoldFlags.Running)
                    && inst.Match is { } follower && follower.End > liveEnd) liveEnd = follower.End;

                // Two things a run does not have, so the estate total must not wear: a run nothing
                // asked for (Frequent, the one frequency that gets no plan), and a plan with no run
                // behind it (skipped on a secondary, already matched to a run, or already in the past).
                inst.CountsInDensity = !job.Info.IsFrequent && !inst.SkippedOnSecondary
                    && (!inst.IsProjected || (inst.Match is null && inst.Start >= r.Now));

                // Every instance is split, so the job's own rows get pieces even when the instance
                // stays out of the density.
                Split(inst, r.From, r.To, origin, laneBase, lanes);
                if (inst.CountsInDensity)
                {
                foreach (var piece in inst.Pieces) res.LanePieces[piece.Lane].Add(piece);
                if (liveEnd > inst.End) AddExtension(extensions, inst, liveEnd, r.To, origin, laneBase, lanes);
                }
            }
            // Pieces are ordered by lane, then start, as Offsets requires.
            job.Pieces.AddRange(job.Instances.SelectMany(i => i.Pieces).OrderBy(p => p.Lane).ThenBy(p => p.StartMinute));
            job.LaneOffsets    = Offsets(job.Pieces, lanes);
            // An instance's first piece marks where it starts. Later pieces only continue it
            // across a seam.
            var firsts = job.Pieces.Where(p => ReferenceEquals(p.Instance.Pieces[0], p)).ToList();
            // A projected instance matched to a run has no minute of its own — it reports its MATCH's
            // clock, which may be overnight. Taking its fields would sort the job up top as
            // though it always started at 00:00. A match is excluded outright rather than counted
            // as midnight; if that empties the list, fall back to every first piece rather than let
            // the job sort last.
            job.FirstStartMinute = firsts.Count == 0
                ? double.MaxValue
                : firsts.Min(p => p.Instance.IsProjected && p.Instance.Match is not null
                    ? double.MaxValue : p.StartMinute);
            if (job.FirstStartMinute == double.MaxValue && firsts.Count > 0)
                job.FirstStartMinute = firsts.Min(p => p.StartMinute);
            job.DeviationCount = job.Instances.Count(i => i.IsDeviation);
            job.HasRunning     = job.Instances.Any(i => i.Has(FoldFlags.Running));
            res.Jobs[job.Key]  = job;
        }

        // The lanes are sorted by start, then end, which is the order MarkOverlaps sweeps in.
        foreach (var lane in res.LanePieces) lane.Sort((a, b) =>
        {
            var c = a.StartMinute.CompareTo(b.StartMinute); return c != 0 ? c : a.EndMinute.CompareTo(b.EndMinute);
        });

        // Lanes hold only density-counted pieces. Frequent jobs, skipped plans, matched plans and
        // past plans therefore never raise an overlap.
        foreach (var lane in res.LanePieces) MarkOverlaps(lane, r.CrossServerOverlapsOnly, cancel);
        foreach (var job in jobs.Values)
        {
            cancel.ThrowIfCancellationRequested();
            // This runs after MarkOverlaps, so every piece already carries its overlaps.
            DaySlots.Build(job, res, r);
        }

        // ---------------- 3. Per-server and estate density sweeps ----------------
        foreach (var group in jobs.Values.GroupBy(j => j.Info.Server, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            cancel.ThrowIfCancellationRequested();
            var server = new FoldServer { Server = group.Key, Density = new FoldDensity(lanes) };
            // Frequent work is the background of the page, not a visitor in it: it is
            // listed LAST, with the regular jobs first by when their rows start, so the page does not
            // open on a table that begins "every 3 minutes".
            server.Jobs.AddRange(group
                .OrderBy(j => j.Info.IsFrequent)
                .ThenBy(j => j.FirstStartMinute).ThenBy(j => j.Info.Name, StringComparer.OrdinalIgnoreCase));
            // The same CountsInDensity filter as the estate is used, so the server totals add up
            // to the estate.
            foreach (var job in server.Jobs)
                foreach (var inst in job.Instances)
                    if (inst.CountsInDensity)
                        foreach (var piece in inst.Pieces) Count(server.Density, piece.Lane, piece.StartMinute, piece.EndMinute);
            // Extensions pad the SERVER's density too, so a server's own counts do not stop at its
            // planned work while the estate keeps counting the running bars it drew.
            foreach (var e in extensions) if (string.Equals(e.Server, group.Key, StringComparison.OrdinalIgnoreCase))
                Count(server.Density, e.Lane, e.Start, e.End);
            Finish(server.Density);
            BuildComb(server, lanes);
            res.Servers.Add(server);
        }

        foreach (var lane in res.LanePieces)
            foreach (var piece in lane)
                Count(res.Estate, piece.Lane, piece.StartMinute, piece.EndMinute);
        foreach (var e in extensions) Count(res.Estate, e.Lane, e.Start, e.End);
        Finish(res.Estate);
        return res;
    }

    // ------------------------------------------------------------------
    // Lanes & seams
    // ------------------------------------------------------------------

    /// <summary>The lane base (global time) at or before <paramref name="t"/> for display origin <paramref name="origin"/>:
    /// <c>lane = floor((t − laneBase) / 24h)</c> gives 0-based lanes within the canvas.</summary>
    public static DateTime AlignedLaneBase(DateTime t, TimeSpan origin)
    {
        // For example, 03:00 with a 06:00 origin gives 06:00 the previous day.
        var b = t.Date + origin;
        return b > t ? b.AddDays(-1) : b;
    }
    /// <inheritdoc cref="AlignedLaneBase(DateTime, TimeSpan)"/>
    public static DateTime AlignedLaneBase(DateTime t, int originMinutes) => AlignedLaneBase(t, TimeSpan.FromMinutes(originMinutes));

    /// <summary>Canvas minute of day = (time − origin) mod 1440.</summary>
    public static double MinuteOfDay(DateTime t, TimeSpan origin)
    {
        // C# % keeps the sign, so a negative result is moved up a day. For example, 03:00 with a
        // 06:00 origin gives -180, which becomes 1260.
        var m = (t.TimeOfDay - origin).TotalMinutes % MinutesPerDay;
        return m < 0 ? m + MinutesPerDay : m;
    }
    /// <inheritdoc cref="MinuteOfDay(DateTime, TimeSpan)"/>
    public static double MinuteOfDay(DateTime t, int originMinutes) => MinuteOfDay(t, TimeSpan.FromMinutes(originMinutes));

    /// <summary>
    /// The 1e-9 stops a time exactly on a seam from rounding down into the previous lane.
    /// </summary>
    public static int LaneOf(DateTime t, DateTime laneBase) => (int)Math.Floor((t - laneBase).TotalDays + 1e-9);

    private static void Split(FoldInstance instance, DateTime from, DateTime to, TimeSpan origin, DateTime laneBase, int lanes)
    {
        var s = instance.Start < from ? from : instance.Start;
        var e = instance.End > to ? to : instance.End;
        // A zero-length instance is given one second, so it still draws and counts.
        if (e <= s) e = s.AddSeconds(1);
        foreach (var (lane, a, b) in Segments(s, e, origin, laneBase, lanes))
            instance.Pieces.Add(new FoldPiece { Instance = instance, Lane = lane, StartMinute = a, EndMinute = b });
    }

    private static void AddExtension(List<(string, int, double, double)> extensions, FoldInstance instance,
        DateTime end, DateTime to, TimeSpan origin, DateTime laneBase, int lanes)
    {
        var stop = instance.End;
        if (end > to) end = to;
        if (end <= stop) return;
        foreach (var (lane, a, b) in Segments(stop, end, origin, laneBase, lanes))
            extensions.Add((instance.Key.Server, lane, a, b));
    }

    private static IEnumerable<(int Lane, double Start, double End)> Segments(DateTime start, DateTime end, TimeSpan origin, DateTime laneBase, int lanes)
    {
        for (var t = start; t < end;)
        {
            var segLane = AlignedLaneBase(t, origin);                       // the lane owning t (may even precede laneBase defensively)
            var seam = segLane.AddDays(1);                                  // … and that lane's end seam
            var next = end < seam ? end : seam;
            var lane = LaneOf(t, laneBase);
            // A segment outside the canvas lanes is dropped, but t still moves past it.
            if (lane >= 0 && lane < lanes)
            {
                var a = (t - segLane).TotalMinutes;                         // canvas minute WITHIN the owning lane, [a,b) ⊆ [0,1440]
                var b = (next - segLane).TotalMinutes;
                // A piece is never thinner than one second.
                if (b <= a) b = a + (1.0 / 60);
                yield return (lane, a, Math.Min(MinutesPerDay, b));
            }
            t = next;                                                       // the part past the seam belongs to the next lane
        }
    }

    private static int[] Offsets(List<FoldPiece> pieces, int lanes)
    {
        // Lane l owns pieces [offsets[l], offsets[l + 1]). This only holds because the pieces are
        // sorted by lane.
        var offsets = new int[lanes + 1]; int at = 0;
        for (int l = 0; l < lanes; l++)
        {
            offsets[l] = at;
            while (at < pieces.Count && pieces[at].Lane == l) at++;
        }
        offsets[lanes] = pieces.Count;
        return offsets;
    }

    // ------------------------------------------------------------------
    // Matching & flags
    // ------------------------------------------------------------------

    // Pair each planned occurrence with the recorded execution belonging to it. Frequent jobs are
    // not matched: no plan starts them, so every run is an extension, not a projected preview.
    private static void Match(FoldJob job, FoldRequest r)
    {
        var plan    = job.Instances.Where(i =>  i.IsProjected).OrderBy(i => i.Start).ToList();
        var actual  = job.Instances.Where(i => !i.IsProjected).OrderBy(i => i.Start).ToList();
        if (plan.Count == 0 || actual.Count == 0 || job.Info.IsFrequent) return;

        // Similarity window scales with the job's real rhythm — a daily job tolerates an hour-plus of
        // lateness, a frequent plan only minutes — but never nearer than a minimum read leniency.
        // Both adapt: short jobs with short plan intervals and short medians too.
        var minGap = TimeSpan.FromDays(1);
        // This is the smallest positive gap between planned starts, capped at one day. Duplicate
        // starts are ignored.
        for (int i = 1; i < plan.Count; i++) { var gap = plan[i].Start - plan[i - 1].Start; if (gap > TimeSpan.Zero && gap < minGap) minGap = gap; }
        // For example, an hourly plan gives 15 minutes. A plan every 10 minutes with a two-hour
        // median gives max(10, 2.5, 12) = 12. A daily plan gives 360.
        double leniency = Math.Max(10,
            Math.Max(minGap.TotalMinutes * 0.25, (job.Info.Median ?? TimeSpan.Zero).TotalMinutes * 0.1));
        var window = TimeSpan.FromMinutes(leniency);

        var candidates = new List<(TimeSpan Distance, FoldInstance Plan, FoldInstance Act)>();
        // Plan→history candidates by binary search on the sorted execution starts instead of all
        // P×H pairs. Ties at exactly the window keep the j-order they had.
        var actualStarts = actual.Select(a => a.Start).ToArray();
        foreach (var p in plan)
            for (int x = LowerBound(actualStarts, p.Start - window);
                 x < actual.Count && actual[x].Start <= p.Start + window; x++)
                candidates.Add(((actual[x].Start - p.Start).Duration(), p, actual[x]));
        // Matching is greedy, nearest first: each plan and each run is matched at most once. Ties
        // go to the earlier plan, and then to insertion order, since OrderBy is stable.
        foreach (var (_, p, a) in candidates.OrderBy(c => c.Distance).ThenBy(c => c.Plan.Start))
        {
            if (p.Match != null || a.Match != null) continue;
            p.Match = a; a.Match = p;
            // Late is negative when the run started early.
            a.Late = a.Start - p.Start;
        }
    }

    private static void Flag(FoldJob job, FoldRequest r)
    {
        var info = job.Info;
        // A schedule change counts only when it falls strictly inside the range.
        var scheduleChanged = info.DateModified is { } m && m > r.From && m < r.To ? m : (DateTime?)null;
        foreach (var inst in job.Instances)
        {
            // An instance before a schedule change is not also flagged as before history.
            if (scheduleChanged is { } changed && inst.Start < changed) inst.Flags |= FoldFlags.BeforeScheduleChange;
            else if (inst.IsProjected && info.HistoryStart is { } hs && inst.Start < hs)
                inst.Flags |= FoldFlags.BeforeHistory;
            if (inst.IsProjected)
            {
                if (inst.Match is null && inst.Start + r.MissedAfter < r.Now && !inst.SkippedOnSecondary && !info.IsFrequent && !inst.Has(FoldFlags.NotChecked))
                    inst.Flags |= FoldFlags.Missed;
            }
            else
            {
                if (inst.Match != null && inst.Late > r.LateAfter && !inst.Has(FoldFlags.NotChecked)) inst.Flags |= FoldFlags.Late;
                if (inst.Match is null && info.IsScheduled && !info.IsFrequent && !inst.Has(FoldFlags.NotChecked) && inst.Start >= r.From) inst.Flags |= FoldFlags.Unscheduled;
                // Failed runs are never flagged Long.
                if (info.Threshold is { } threshold && inst.Duration > threshold
                    && inst.Outcome != RunOutcome.Failed) inst.Flags |= FoldFlags.Long;
            }
        }
    }

    private static bool IsProblem(RunOutcome o) => o is RunOutcome.Retry or RunOutcome.Failed or RunOutcome.Canceled;

    /// <summary>First index whose value is ≥ <paramref name="value"/> (lower bound of a sorted array).</summary>
    private static int LowerBound(DateTime[] sorted, DateTime value)
    {
        int lo = 0, hi = sorted.Length;
        while (lo < hi) { int mid = (lo + hi) / 2; if (sorted[mid] < value) lo = mid + 1; else hi = mid; }
        return lo;
    }

    // ------------------------------------------------------------------
    // Vertical chain-overlap classification
    // ------------------------------------------------------------------
    // Every job's segments were laid out separately, so wherever two long runners of a serial chain
    // share a lane their boxes just pile on top of each other. A chain is serial — two of its runs
    // should NEVER be in the same lane at the same moment. Sweep each lane by minute with a
    // priority queue of open spans and record every span in which two (distinct) jobs run together
    // on each piece that spans it.
    private static void MarkOverlaps(List<FoldPiece> lane, bool crossServerOnly, CancellationToken cancel)
    {
        if (lane.Count < 2) return;
        var open = new Dictionary<JobKey, int>();             // distinct jobs running right now
        // The plain picture asks "two chain runs in one lane". The all-servers change asks about
        // servers instead — two jobs on DIFFERENT servers running at the same time.
        var servers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var ends = new PriorityQueue<FoldPiece, double>();    // open jobs by end minute
        var spans = new List<(double A, double B)>();
        double spanStart = -1;

        int next = 0;
        while (next < lane.Count || ends.Count > 0)
        {
            cancel.ThrowIfCancellationRequested();
            double t = next < lane.Count ? lane[next].StartMinute : double.MaxValue;
            // t is the earlier of the next start and the next end.
            if (ends.Count > 0 && ends.Peek().EndMinute < t) t = ends.Peek().EndMinute;
            // Ends are taken before starts at the same minute, so back-to-back pieces do not
            // overlap.
            while (ends.Count > 0 && ends.Peek().EndMinute <= t)
            {
                var done = ends.Dequeue();
                if (crossServerOnly) Dec(servers, done.Key.Server);
                else Dec(open, done.Key);
            }
            while (next < lane.Count && lane[next].StartMinute <= t)
            {
                var p = lane[next++];
                if (p.EndMinute <= p.StartMinute) continue;
                if (crossServerOnly) Inc(servers, p.Key.Server);
                else Inc(open, p.Key);
                ends.Enqueue(p, p.EndMinute);
            }
            // Keys are distinct, so one job overlapping itself is no conflict.
            bool conflict = crossServerOnly ? servers.Count >= 2 : open.Count >= 2;
            if (conflict && spanStart < 0) spanStart = t;
            else if (!conflict && spanStart >= 0) { spans.Add((spanStart, t)); spanStart = -1; }
        }
        // The last span always closes, because once every end is drained nothing is open.
        if (spans.Count == 0) return;
        foreach (var p in lane)
        {
            int lo = 0, hi = spans.Count;                     // first span not ending before p.Start
            // Spans are sorted and disjoint, so their ends can be binary searched.
            while (lo < hi) { int mid = (lo + hi) / 2; if (spans[mid].B <= p.StartMinute) lo = mid + 1; else hi = mid; }
            for (int i = lo; i < spans.Count && spans[i].A < p.EndMinute; i++)
            {
                double a = Math.Max(spans[i].A, p.StartMinute), b = Math.Min(spans[i].B, p.EndMinute);
                if (b > a) (p.Overlaps ??= new(1)).Add((a, b));
            }
        }
    }

    // overlap[key] = n reads as "n open spans contain this key" — the clean-up only needs "zero
    // or more", so this one counter serves both the plain picture (per job) and the all-servers
    // change (per server).
    internal static void Inc<T>(Dictionary<T, int> open, T what)
        => open[what] = open.TryGetValue(what, out var n) ? n + 1 : 1;
    /// <summary>
    /// The key must be present; every Dec follows an Inc of the same key.
    /// </summary>
    internal static void Dec<T>(Dictionary<T, int> open, T what)
    { if (open[what] == 1) open.Remove(what); else open[what]--; }

    // ------------------------------------------------------------------
    // Density counting (minute granularity over lanes)
    // ------------------------------------------------------------------

    private static void Count(FoldDensity density, int lane, double start, double end)
    {
        // This marks the minutes from floor(start) to ceil(end) - 1. For example, 10.5 to 12.0
        // marks minutes 10 and 11. A piece within one minute, such as 10.2 to 10.3, still marks
        // minute 10. Each diff array must hold 1441 entries.
        int from = Math.Max(0, (int)Math.Floor(start));
        int to   = Math.Min(MinutesPerDay - 1, Math.Max(from, (int)Math.Ceiling(end) - 1));
        if (from > to) return;
        var diff = density.PerLane[lane];
        diff[from]++; diff[to + 1]--;
    }

    private static void Finish(FoldDensity density)
    {
        for (int lane = 0; lane < density.PerLane.Length; lane++)
        {
            var diff = density.PerLane[lane];
            int running = 0;
            // A prefix sum turns the differences into counts in place. Max keeps each minute's
            // highest count across lanes. Strict > keeps the earliest peak.
            for (int minute = 0; minute <= MinutesPerDay; minute++)
            {
                running += diff[minute]; diff[minute] = running;
                if (running > density.Max[minute]) density.Max[minute] = running;
                if (running > density.Peak)
                {
                    density.Peak = running; density.PeakMinute = minute; density.PeakLane = lane;
                }
            }
        }
    }

    private static void BuildComb(FoldServer server, int lanes)
    {
        // One point per start minute — after the canvas minute is rounded, so two starts
        // 0.25 s apart are one comb point, not two.
        var starts = new Dictionary<int, HashSet<int>>();
        foreach (var job in server.Jobs)
        {
            if (job.Info.IsFrequent) continue;               // frequent jobs start all day — no point in a start comb
            foreach (var p in job.Pieces)
            {
                // Only actual runs count, and each only by its first piece, so a run crossing a
                // seam adds one point.
                if (p.Instance.IsProjected || !ReferenceEquals(p.Instance.Pieces[0], p)) continue;
                // Rounding can give 1440, which wraps to minute 0.
                var m = (int)Math.Round(p.StartMinute) % MinutesPerDay;
                if (!starts.TryGetValue(m, out var startLanes)) starts[m] = startLanes = [];
                startLanes.Add(p.Lane);
            }
        }
        foreach (var (m, startLanes) in starts.OrderBy(kv => kv.Key))
            server.Comb.Add((m, Math.Min(1.0, (double)startLanes.Count / Math.Max(1, lanes))));
    }
}
