/*
 * Checks three parts. DayFold lays a range of days out as lanes and matches each job's actual runs
 * against its projected ones. OverlapAnalyzer finds pairs of jobs running at once and busy
 * periods. FoldWords names lanes and describes a deviation. A fold takes a FoldRequest of jobs,
 * actual runs and projected runs, and its result holds per-job instances, slots and pieces placed
 * on lanes counted from LaneBase and shifted by OriginMinutes.
 */
using System.Globalization;

namespace AgentJobVisibility.Core.Tests;

/// <summary>The Rhythm page's analysis: the day fold, the overlaps and the words for a deviation.</summary>
public sealed class RhythmTests
{
    private static readonly DateTime Monday = new(2026, 11, 30);

    [Fact]
    public void A_week_of_a_daily_job_folds_its_late_missed_failed_and_unscheduled_runs()
    {
        var key = new JobKey("SQL01", "msdb", Guid.NewGuid());
        var info = new FoldJobInfo { Key = key, Name = "Backup", Server = "SQL01", IsScheduled = true,
                                     Median = TimeSpan.FromMinutes(10), Threshold = TimeSpan.FromMinutes(20) };
        // Each run lasts ten minutes, starting at 02:00 plus the given minutes on the given day
        // after Monday.
        FoldActual Run(int day, int minute, RunOutcome outcome = RunOutcome.Succeeded) => new()
        {
            Key = key, Outcome = outcome,
            Start = Monday.AddDays(day).AddHours(2).AddMinutes(minute),
            End = Monday.AddDays(day).AddHours(2).AddMinutes(minute + 10),
        };

        // The range is a week from Monday, with one projected 02:00 run per day. Now is the end of
        // the range, so every due run has had its chance.
        var fold = DayFold.Fold(new FoldRequest
        {
            From = Monday, To = Monday.AddDays(7), Now = Monday.AddDays(7), LaneBase = Monday,
            Jobs = new Dictionary<JobKey, FoldJobInfo> { [key] = info },
            // Tuesday 5 minutes late, nothing on Wednesday, Thursday failed, an extra run on Friday afternoon.
            Actual = [Run(0, 0), Run(1, 5), Run(3, 0, RunOutcome.Failed), Run(4, 0), Run(4, 720), Run(5, 0), Run(6, 0)],
            Projected = [.. Enumerable.Range(0, 7).Select(d => new FoldProjected
                { Key = key, Start = Monday.AddDays(d).AddHours(2), End = Monday.AddDays(d).AddHours(2).AddMinutes(10) })],
        });

        // There is one lane for each of the seven days.
        Assert.Equal(7, fold.Lanes);
        var job = fold.Jobs[key];
        // There are four deviations: Tuesday late, Wednesday missed, Thursday failed, and Friday's
        // extra 14:00 run. Friday's 02:00 run matches its projection.
        Assert.Equal(4, job.DeviationCount);
        FoldInstance At(int day, int hour, bool projected) =>
            job.Instances.Single(i => i.IsProjected == projected && i.Start.Date == Monday.AddDays(day) && i.Start.Hour == hour);
        Assert.True(At(1, 2, false).Has(FoldFlags.Late));
        Assert.Equal(TimeSpan.FromMinutes(5), At(1, 2, false).Late);
        // The missed day is flagged on the projected instance, since there is no actual one.
        Assert.True(At(2, 2, true).Has(FoldFlags.Missed));
        Assert.True(At(3, 2, false).Has(FoldFlags.Problem));
        Assert.True(At(4, 14, false).Has(FoldFlags.Unscheduled));
        Assert.False(At(0, 2, false).IsDeviation);

        // The scheduled slot at 02:00 holds the late, missed and failed days; the extra run has a slot of its own.
        Assert.Equal(2, job.Slots.Count);
        var scheduled = job.Slots.Single(s => s.IsScheduled);
        // 120 is 02:00 counted in minutes from the midnight origin. Six of the seven due days had
        // a run, with Wednesday as the gap.
        Assert.Equal(120, scheduled.Minute);
        Assert.Equal((6, 7), (scheduled.DaysRan, scheduled.DaysDue));
        // Groups come in the order failed, missed, late, so index 2 is the late group used below.
        Assert.Equal([FoldDeviationKind.Failed, FoldDeviationKind.Missed, FoldDeviationKind.Late], scheduled.Groups.Select(g => g.Kind));
        var extra = job.Slots.Single(s => !s.IsScheduled);
        Assert.Equal(FoldDeviationKind.Unscheduled, Assert.Single(extra.Groups).Kind);

        // The tag gives the day name and day of month, then how late the start was. Without the
        // day, only the description remains.
        Assert.Equal("Tue 1 · started 5m late", FoldWords.Tag(scheduled.Groups[2], info, fold.Now));
        Assert.Equal("no run recorded", FoldWords.Tag(scheduled.Groups[1], info, fold.Now, withDay: false));
    }

    [Fact]
    public void With_a_noon_origin_each_lane_is_named_by_the_two_days_it_spans()
    {
        var key = new JobKey("SQL01", "msdb", Guid.NewGuid());
        // OriginMinutes 720 starts each lane at noon, so each lane spans two calendar days.
        var noon = Monday.AddHours(12);
        var fold = DayFold.Fold(new FoldRequest
        {
            From = noon, To = noon.AddDays(3), Now = noon.AddDays(3), LaneBase = noon, OriginMinutes = 720,
            Jobs = new Dictionary<JobKey, FoldJobInfo> { [key] = new() { Key = key, Name = "Night load", Server = "SQL01" } },
            Actual = [new FoldActual { Key = key, Outcome = RunOutcome.Succeeded, Start = Monday.AddHours(25), End = Monday.AddHours(26) }],
        });

        // Three lanes from Monday noon, each named by the day it starts and the day it ends.
        Assert.Equal(["Mon 30 › Tue 1", "Tue 1 › Wed 2", "Wed 2 › Thu 3"],
            Enumerable.Range(0, fold.Lanes).Select(l => FoldWords.LaneName(fold.LaneStart(l), fold.OriginMinutes, CultureInfo.InvariantCulture)));
        // The run in the small hours of Tuesday is on the lane of Monday's night.
        Assert.Equal(0, Assert.Single(fold.Jobs[key].Pieces).Lane);
    }

    [Fact]
    public void Overlaps_find_a_busy_period_and_a_pair_of_jobs_on_two_servers()
    {
        // Each interval gets its own job key, and its offsets are minutes after Monday midnight.
        JobInterval Interval(string server, string name, int fromMinute, int toMinute) => new()
        {
            Key = new JobKey(server, "msdb", Guid.NewGuid()), JobName = name,
            Start = Monday.AddMinutes(fromMinute), End = Monday.AddMinutes(toMinute),
        };
        var backup = Interval("SQL01", "Backup", 60, 120);
        var checkDb = Interval("SQL02", "CheckDB", 90, 150);
        var alone = Interval("SQL01", "Stats", 200, 210);

        // Backup runs 01:00–02:00 on SQL01 and CheckDB runs 01:30–02:30 on SQL02, overlapping for
        // 30 minutes. Stats at 03:20 touches neither.
        var result = OverlapAnalyzer.Analyze([backup, checkDb, alone], Monday, Monday.AddDays(1), TimeSpan.Zero);

        var pair = Assert.Single(result.Pairs);
        Assert.True(pair.CrossServer);
        Assert.Equal(TimeSpan.FromMinutes(30), pair.TotalOverlap);
        Assert.Equal(1, pair.Count);
        var busy = Assert.Single(result.BusyPeriods);
        // The busy period peaks at the two overlapping jobs, which are on two servers.
        Assert.Equal(2, busy.MaxConcurrent);
        Assert.Equal(2, busy.ServerCount);
        Assert.Equal(2, result.PeakConcurrent);

        // Per server, jobs on different servers are not compared.
        Assert.Empty(OverlapAnalyzer.AnalyzePerServer([backup, checkDb, alone], Monday, Monday.AddDays(1), TimeSpan.Zero).Pairs);

        // On the day fold a run that overruns into the same job's next run overlaps it; only the piece itself is left out.
        var fold = DayFold.Fold(new FoldRequest
        {
            From = Monday, To = Monday.AddDays(1), Now = Monday.AddDays(1), LaneBase = Monday,
            Jobs = new Dictionary<JobKey, FoldJobInfo> { [backup.Key] = new() { Key = backup.Key, Name = "Backup", Server = "SQL01" } },
            Actual = [new FoldActual { Key = backup.Key, Outcome = RunOutcome.Succeeded, Start = Monday.AddHours(1), End = Monday.AddHours(3) },
                      new FoldActual { Key = backup.Key, Outcome = RunOutcome.Succeeded, Start = Monday.AddHours(2), End = Monday.AddHours(4) }],
        });
        // Two runs of the same job, 01:00–03:00 and 02:00–04:00, give two pieces. Ordered by
        // start, the first overlaps only the second.
        var pieces = fold.Jobs[backup.Key].Pieces.OrderBy(p => p.StartMinute).ToList();
        Assert.Same(pieces[1], Assert.Single(fold.OverlappingPieces(pieces[0])));
    }
}
