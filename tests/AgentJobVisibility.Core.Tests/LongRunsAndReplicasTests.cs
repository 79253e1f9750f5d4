/*
 * Checks three parts. DurationBaselines learns a typical duration per job from past runs and flags
 * runs beyond it. RunIndex keeps each server's problem and long runs for queries over a window.
 * ReplicaComparer compares the jobs on the replicas of an availability group. Run places each run
 * at 02:00 on its day offset, so every window and overlap below can be traced from those offsets,
 * and Replica builds one replica's snapshot of the group with the given jobs.
 */
namespace AgentJobVisibility.Core.Tests;

/// <summary>The Long-running, Problems and Replicas pages' core: baselines, the run index and the replica comparison.</summary>
public sealed class LongRunsAndReplicasTests
{
    private static readonly DateTime Day = new(2026, 12, 1);
    private static readonly Guid Job = Guid.NewGuid();

    /// <summary>
    /// InstanceId takes the day offset, which lets the assertions name runs by their day.
    /// </summary>
    private static JobRun Run(int day, int minutes, RunOutcome outcome = RunOutcome.Succeeded, Guid? job = null) => new()
    {
        Server = "SQL01", JobId = job ?? Job, JobName = "Backup", InstanceId = day,
        Start = Day.AddDays(day).AddHours(2), Duration = TimeSpan.FromMinutes(minutes), Outcome = outcome,
    };

    [Fact]
    public void A_run_far_beyond_a_steady_baseline_is_long_and_its_severity_follows_the_thresholds()
    {
        // Ten runs alternating between 10 and 11 minutes. Their baseline is kept under the job's
        // key, with all ten counted as samples.
        var steady = Enumerable.Range(0, 10).Select(d => Run(d, 10 + d % 2)).ToList();
        var baselines = DurationBaselines.Build(steady);
        var baseline = baselines[steady[0].Key];
        Assert.True(baseline.HasBaseline);
        Assert.Equal(10, baseline.SampleSize);

        // 11 minutes is within the usual spread and is not flagged. 60 minutes, far past twice the
        // median, is critical.
        Assert.Null(DurationBaselines.Evaluate(Run(11, 11), baselines));
        Assert.Equal(LongRunSeverity.Critical, DurationBaselines.Evaluate(Run(11, 60), baselines)!.Severity);
        // Past the threshold, but under twice the median: a warning.
        Assert.Equal(LongRunSeverity.Warning, DurationBaselines.Evaluate(Run(11, 17), baselines)!.Severity);

        // The 10-minute run is left out, and the long ones come back longest first.
        var found = DurationBaselines.FindLongRuns([Run(11, 17), Run(12, 60), Run(13, 10)], baselines);
        Assert.Equal([60.0, 17.0], found.Select(l => l.Run.Duration.TotalMinutes));
    }

    [Fact]
    public void Too_few_runs_give_no_baseline_and_nothing_is_flagged()
    {
        // The failed 90-minute run is not counted, leaving three samples. That is too few for a
        // baseline, so even a 90-minute run is then not flagged.
        var baselines = DurationBaselines.Build([Run(0, 10), Run(1, 10), Run(2, 10), Run(3, 90, RunOutcome.Failed)]);

        Assert.False(baselines[Run(0, 10).Key].HasBaseline);
        Assert.Equal(3, baselines[Run(0, 10).Key].SampleSize);
        Assert.Null(DurationBaselines.Evaluate(Run(4, 90), baselines));
    }

    [Fact]
    public void The_run_index_keeps_the_problem_and_long_runs_and_answers_a_window()
    {
        var other = Guid.NewGuid();
        // Eight plain runs, then one failed, one canceled, one retried, one of 45 minutes against
        // a 10-minute baseline, and one of another job, all sorted by start.
        var runs = Enumerable.Range(0, 8).Select(d => Run(d, 10))
            .Append(Run(8, 10, RunOutcome.Failed)).Append(Run(9, 10, RunOutcome.Canceled))
            .Append(Run(10, 10, RunOutcome.Retry)).Append(Run(11, 45)).Append(Run(12, 10, job: other))
            .OrderBy(r => r.Start).ToList();
        var index = new RunIndex(runs, DurationBaselines.Build(runs));
        // The server is asked for in lower case, while the runs record SQL01.
        var scope = index.Scope("sql01");

        // Notable runs come in start order and include the long success, which carries its Long
        // result.
        Assert.Equal([RunOutcome.Failed, RunOutcome.Canceled, RunOutcome.Retry, RunOutcome.Succeeded],
            scope.Notable.Select(n => n.Run.Outcome));
        Assert.NotNull(scope.Notable[^1].Long);
        // Runs start at 02:00, so a window from day 9 at midnight to day 10 at 03:00 holds the
        // runs of days 9 and 10.
        Assert.Equal([9, 10], scope.NotableStartedBetween(Day.AddDays(9), Day.AddDays(10).AddHours(3)).Select(n => (int)n.Run.InstanceId));
        // Runs last from 02:00 to 02:10. Day 3's run is still going at 02:05, and day 4's lies
        // inside the window, so both overlap.
        Assert.Equal([3, 4], scope.Overlapping(Day.AddDays(3).AddHours(2).AddMinutes(5), Day.AddDays(4).AddHours(3)).Select(r => (int)r.InstanceId));
        // The last run by start belongs to the other job, so its key maps to the run of day 12.
        Assert.Equal(12, index.Latest[runs[^1].Key].InstanceId);
        // An unknown server gives the shared Empty instance.
        Assert.Same(ScopeRuns.Empty, index.Scope("SQL02"));
    }

    private static AgentJob AgJob(string server, string name, int startTime)
    {
        var job = new AgentJob { Server = server, Name = name, Enabled = true, JobId = Guid.NewGuid() };
        job.Steps.Add(new JobStep { StepId = 1, Name = "step", Subsystem = "TSQL", Database = "Sales" });
        job.Schedules.Add(new JobSchedule
        {
            ScheduleId = 1, Name = "daily", Enabled = true, FreqType = 4, FreqInterval = 1, FreqSubdayType = 1, FreqRecurrenceFactor = 1,
            ActiveStartDate = 20200101, ActiveEndDate = 99991231, ActiveStartTime = startTime, ActiveEndTime = 235959,
        });
        // Every job targets group AG1, whose Sales database the step uses. This is what ties a
        // job's copies on the two replicas together.
        job.TargetAvailabilityGroups.Add("AG1");
        return job;
    }

    private static ReplicaSource Replica(string name, string role, Guid group, params AgentJob[] jobs)
    {
        var snapshot = new ServerSnapshot { ServerName = name, AgentServerName = name, HadrEnabled = true };
        var ag = new AvailabilityGroupInfo { Name = "AG1", GroupId = group, LocalRole = role, PrimaryReplica = "SQL01" };
        ag.Databases.Add("Sales");
        foreach (var server in new[] { "SQL01", "SQL02" })
            ag.Replicas.Add(new AvailabilityReplicaInfo { ServerName = server, AvailabilityMode = ReplicaAvailabilityMode.SynchronousCommit, FailoverMode = ReplicaFailoverMode.Automatic });
        snapshot.AvailabilityGroups.Add(ag);
        snapshot.Sources.Add(JobSource.Instance);
        snapshot.Jobs.AddRange(jobs);
        return new ReplicaSource(name, snapshot);
    }

    [Fact]
    public void Two_replicas_of_a_group_are_compared_job_by_job()
    {
        var group = Guid.NewGuid();
        // The primary has Backup at 02:00, Index at 03:00 and Stats at 04:00. The secondary has
        // Backup at 02:00 and Stats at 05:00.
        var primary = Replica("SQL01", "PRIMARY", group, AgJob("SQL01", "Backup", 20000), AgJob("SQL01", "Index", 30000), AgJob("SQL01", "Stats", 40000));
        var secondary = Replica("SQL02", "SECONDARY", group, AgJob("SQL02", "Backup", 20000), AgJob("SQL02", "Stats", 50000));

        var comparison = Assert.Single(ReplicaComparer.Compare([primary, secondary]));
        Assert.Equal("SQL01", comparison.Primary?.ServerName);
        var findings = comparison.Findings.Select(f => (f.Kind, f.Job.Name, f.Severity)).ToList();
        Assert.Contains((ReplicaFindingKind.MissingOnReplica, "Index", FindingSeverity.Risk), findings);
        // Backup is enabled on both sides, which counts as a risk on the secondary. Stats runs at
        // different hours, which only needs attention.
        Assert.Contains((ReplicaFindingKind.EnabledOnSecondary, "Backup", FindingSeverity.Risk), findings);
        Assert.Contains((ReplicaFindingKind.SchedulesDiffer, "Stats", FindingSeverity.Attention), findings);
        Assert.Equal("SQL01: Daily at 04:00 · SQL02: Daily at 05:00",
            comparison.Findings.Single(f => f.Kind == ReplicaFindingKind.SchedulesDiffer).Describe());
        Assert.Empty(comparison.Notes);

        // With one replica read, the group says which is missing rather than comparing.
        var alone = Assert.Single(ReplicaComparer.Compare([primary]));
        Assert.Equal([GroupNoteKind.ReplicaNotInWorkspace, GroupNoteKind.SingleReplica], alone.Notes.Select(n => n.Kind));
        Assert.Equal("SQL02", alone.Notes[0].Replicas.Single().ServerName);
    }

    [Fact]
    public void Without_a_known_primary_the_copies_are_still_compared()
    {
        var group = Guid.NewGuid();
        // Both replicas report RESOLVING, so neither is primary. Index on only one of them gives
        // NotOnEveryReplica, and Backup enabled on both gives no finding.
        var first = Replica("SQL01", "RESOLVING", group, AgJob("SQL01", "Backup", 20000), AgJob("SQL01", "Index", 30000));
        var second = Replica("SQL02", "RESOLVING", group, AgJob("SQL02", "Backup", 20000));

        var comparison = Assert.Single(ReplicaComparer.Compare([first, second]));
        Assert.Null(comparison.Primary);
        var finding = Assert.Single(comparison.Findings);
        Assert.Equal((ReplicaFindingKind.NotOnEveryReplica, "Index"), (finding.Kind, finding.Job.Name));
    }
}
