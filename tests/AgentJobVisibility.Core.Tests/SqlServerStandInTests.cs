/*
 * Runs AgentReader, ServerImports and DiagnosticsProbe through Microsoft.Data.SqlClient against a
 * TDS server built from an Estate loaded from example-estate.json. The constructor adds two agent
 * databases (the instance msdb and CAG1_msdb), a contained group CAG1, a second login and fixed
 * job ids, then starts the server. Each test gets a fresh instance, and Dispose stops the server.
 * Tests change the shared Estate between reads because the server answers from it, which lets them
 * show polling, carried history, refused permissions and a contained session.
 */
using AgentJobVisibility.Core.Diagnostics;
using AgentJobVisibility.Core.Import;
using AgentJobVisibility.Core.Msdb;
using Microsoft.Data.SqlClient;
using SqlServerStandIn;

namespace AgentJobVisibility.Core.Tests;

/// <summary>The reading jobs run end to end through Microsoft.Data.SqlClient against the SQL Server stand-in.</summary>
public sealed class SqlServerStandInTests : IDisposable
{
    /// <summary>
    /// Job and group ids the assertions look things up by; they are static, so they are shared by
    /// every test in the class.
    /// </summary>
    private static readonly Guid Backup = Guid.NewGuid(), CheckDb = Guid.NewGuid(), Inside = Guid.NewGuid();
    private static readonly Guid Ag1 = Guid.NewGuid(), Cag1 = Guid.NewGuid();
    /// <summary>
    /// The server clock is today at 09:00 UTC; with the 60-minute offset set below, the
    /// server-local Now is 10:00.
    /// </summary>
    private readonly DateTime _utc = DateTime.UtcNow.Date.AddHours(9);
    private readonly Estate _estate;
    private readonly TdsServer _server;

    public SqlServerStandInTests()
    {
        _estate = Estate.Load(Path.Combine(AppContext.BaseDirectory, "example-estate.json"));
        _estate.UtcNow = _utc;
        // This offset is what the first test expects back as a one-hour UtcOffset.
        _estate.UtcOffsetMinutes = 60;
        var msdb = new AgentDatabase
        {
            Jobs = [Job(Backup, "Backup Sales", ["backupFull"]), Job(CheckDb, "CheckDB", ["integrity", "agAware", "primaryGuard"])],
            History = [Row(1, Backup, 1, 1, 2), Row(2, Backup, 0, 1, 2), Row(3, CheckDb, 1, 0, 1), Row(4, CheckDb, 0, 0, 1)],
            Running = [new RunningJob { JobId = Backup, Start = Now.AddMinutes(-10), LastStep = 0 }],
        };
        // Keys match case-insensitively; CAG1_msdb holds the one job visible through the contained
        // group.
        _estate.AgentDatabases = new(StringComparer.OrdinalIgnoreCase)
        {
            ["msdb"] = msdb,
            ["CAG1_msdb"] = new AgentDatabase { Jobs = [Job(Inside, "Inside job", [])], History = [Row(7, Inside, 0, 1, 1)] },
        };
        _estate.AvailabilityGroups.Add(new Group
        {
            Name = "CAG1", Id = Cag1, Contained = true, LocalRole = "PRIMARY", PrimaryReplica = "SQL01", Databases = ["Orders"],
            Replicas = [new Replica { Server = "SQL01" }, new Replica { Server = "SQL03" }],
        });
        _estate.AvailabilityGroups[0].Id = Ag1;
        // Ties CAG1_msdb to CAG1, giving the contained group its own agent database to read.
        _estate.Databases.Add(new Database { Name = "CAG1_msdb", Group = "CAG1" });
        _estate.Logins.Add(new Login { User = "limited", Password = "Stand-in-only-2" });
        _server = new TdsServer(_estate).Start();
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Server-local time: _utc plus the one-hour offset, used for history dates and running starts.
    /// </summary>
    private DateTime Now => _utc.AddHours(1);

    /// <summary>
    /// Each job gets one step in Sales carrying the given flags and one schedule starting at 20000,
    /// which the reader summarises as "Daily at 02:00". The flags come back as BackupFull and
    /// HasPrimaryGuard in the first test.
    /// </summary>
    private static SqlServerStandIn.Job Job(Guid id, string name, List<string> flags) => new()
    {
        Id = id, Name = name, Created = new DateTime(2026, 1, 1), Modified = new DateTime(2026, 1, 1),
        Steps = [new Step { Id = 1, Name = "step", Database = "Sales", Flags = flags }],
        Schedules = [new Schedule { Id = 1, Name = "Nightly", StartTime = 20000 }],
    };

    /// <summary>A history row <paramref name="daysAgo"/> days before the server's today, at 02:00.</summary>
    private HistoryRow Row(long instance, Guid job, int step, int status, int daysAgo) => new()
    {
        InstanceId = instance, JobId = job, StepId = step, StepName = step == 0 ? "(Job outcome)" : "step", Status = status,
        RunDate = int.Parse(Now.Date.AddDays(-daysAgo).ToString("yyyyMMdd")), RunTime = 20000, Duration = 130, Server = "SQL01",
    };

    /// <summary>
    /// Pooling is off so each read opens its own session.
    /// </summary>
    private string Connection(string user = "monitor", string password = "Stand-in-only-1") =>
        $"Data Source={_server.DataSource};User ID={user};Password={password};Encrypt=Optional;Initial Catalog=master;MultiSubnetFailover=true;Pooling=false;Connect Timeout=10";

    [Fact]
    public async Task Reading_a_server_gives_its_jobs_runs_running_jobs_groups_and_a_contained_groups_jobs()
    {
        var snapshot = await new AgentReader(Connection()).LoadAsync();

        Assert.Equal("SQL01", snapshot.ServerName);
        Assert.Equal(TimeSpan.FromHours(1), snapshot.UtcOffset);
        Assert.Contains("W. Europe Standard Time", snapshot.TimeZoneCandidates);
        var backup = snapshot.Jobs.Single(j => j.JobId == Backup);
        Assert.Equal(JobKind.BackupFull, backup.Kind);
        Assert.Equal("Daily at 02:00", backup.ScheduleSummary);
        Assert.True(snapshot.Jobs.Single(j => j.JobId == CheckDb).HasPrimaryGuard);

        var failed = snapshot.Runs.Single(r => r.JobId == CheckDb);
        Assert.Equal(RunOutcome.Failed, failed.Outcome);
        // Row 4 is one day back with run time 20000, so the failed run starts yesterday at 02:00
        // server time.
        Assert.Equal(Now.Date.AddDays(-1).AddHours(2), failed.Start);
        // A duration of 130 read as hhmmss is 1 minute 30 seconds, which is 90 seconds.
        Assert.Equal(TimeSpan.FromSeconds(90), failed.Duration);
        // Row 3 is CheckDb's only step row; the outcome row is not counted as a step.
        Assert.Single(failed.Steps);
        var running = Assert.Single(snapshot.Running, r => r.JobId == Backup);
        Assert.Equal(TimeSpan.FromMinutes(10), running.Duration);

        Assert.Equal("PRIMARY", snapshot.AvailabilityGroups.Single(g => g.Name == "AG1").LocalRole);
        Assert.Equal(["SQL01", "SQL02"], snapshot.AvailabilityGroups.Single(g => g.Name == "AG1").Replicas.Select(r => r.ServerName));
        Assert.True(snapshot.AvailabilityGroups.Single(g => g.Name == "CAG1").IsContained);
        var inside = snapshot.Jobs.Single(j => j.JobId == Inside);
        // The contained group's job is read from CAG1_msdb, not from the instance msdb.
        Assert.Equal("CAG1_msdb", inside.Source.QueryDatabase);
        Assert.Contains(snapshot.Runs, r => r.JobId == Inside);
        Assert.Empty(snapshot.Warnings);
    }

    [Fact]
    public async Task A_later_read_carries_the_history_over_and_adds_only_the_new_rows()
    {
        var reader = new AgentReader(Connection());
        var first = await reader.LoadAsync();

        var msdb = _estate.AgentDatabases["msdb"];
        msdb.Running.Clear();
        // Polling refreshes running jobs but returns the very same Runs list, so history is not
        // reread.
        var polled = await reader.PollAsync(first);
        Assert.Same(first.Runs, polled.Runs);
        Assert.DoesNotContain(polled.Running, r => r.JobId == Backup);

        // msdb purges the old rows and records a new run: a carried read keeps the old and adds the new.
        msdb.History.RemoveAll(h => h.InstanceId <= 2);
        msdb.History.AddRange([Row(5, Backup, 1, 1, 0), Row(6, Backup, 0, 1, 0)]);
        // Passing the earlier snapshot carries its runs over: the two-day-old run survives the
        // purge of rows 1 and 2, and rows 5 and 6 add today's run.
        var next = await reader.LoadAsync(polled);

        // The expected starts are two days back at 02:00 (carried) and today at 02:00 (new), in
        // order.
        Assert.Equal([Now.Date.AddDays(-2).AddHours(2), Now.Date.AddHours(2)],
            next.Runs.Where(r => r.JobId == Backup).Select(r => r.Start).Order());
    }

    [Fact]
    public async Task A_refused_source_keeps_the_others_and_a_refused_status_view_falls_back()
    {
        var limited = _estate.Logins.Single(l => l.User == "limited");
        // Denial keys name a script, optionally with @ and a database; only the jobs read against
        // CAG1_msdb is refused here, so instance jobs still load.
        limited.Denied["jobs.sql@CAG1_msdb"] = 229;
        limited.Denied["availability-groups.sql"] = 300;

        var snapshot = await new AgentReader(Connection("limited", "Stand-in-only-2")).LoadAsync();

        Assert.Contains(snapshot.Jobs, j => j.JobId == Backup);
        Assert.DoesNotContain(snapshot.Jobs, j => j.JobId == Inside);
        Assert.Contains(snapshot.Warnings, w => w.Contains("CAG1_msdb") && w.Contains("permission denied"));
        Assert.Contains(snapshot.Warnings, w => w.StartsWith("The replica role of availability groups is unknown"));
        // The refused status script leaves the group listed but with no local role.
        Assert.Null(snapshot.AvailabilityGroups.Single(g => g.Name == "AG1").LocalRole);
    }

    [Fact]
    public async Task A_session_inside_a_contained_group_reads_the_groups_own_jobs_and_history()
    {
        // The server now treats the session as inside CAG1.
        _estate.ContainedSessionGroup = Cag1;

        var snapshot = await new AgentReader(Connection()).LoadAsync();

        Assert.Equal(Cag1, snapshot.ContainedGroupId);
        // Only the group's own job shows, so the instance msdb is not read in this session.
        Assert.Equal([Inside], snapshot.Jobs.Select(j => j.JobId));
        Assert.Equal([Inside], snapshot.Runs.Select(r => r.JobId));
    }

    [Fact]
    public async Task A_wrong_password_fails_the_read()
    {
        // A failed login surfaces from LoadAsync as a SqlException, not as a snapshot warning.
        var error = await Assert.ThrowsAsync<SqlException>(() => new AgentReader(Connection(password: "wrong")).LoadAsync());
        Assert.Equal(18456, error.Number);
    }

    [Fact]
    public async Task Import_reads_the_central_management_server_and_the_related_servers()
    {
        var cms = await ServerImports.ReadCentralManagementServerAsync(Connection(), "SQL01", "CMS");
        var registered = Assert.Single(cms, s => s.Server == "SQL02");
        Assert.Equal("Production", registered.Group);

        var related = await ServerImports.ReadRelatedServersAsync(Connection(), "Related");
        // Duplicates are kept: SQL01 appears twice in the related list.
        Assert.Equal(["SQL01", "SQL02", "ag1-listener", "SQL01", "SQL03"], related.Select(s => s.Server));
        Assert.False(related.Single(s => s.Server == "ag1-listener").Suggested);
    }

    [Fact]
    public async Task The_diagnostics_probe_reports_the_estates_facts()
    {
        var probe = await DiagnosticsProbe.RunAsync(Connection());
        var input = new DiagnosticsInput { AppVersion = "test" };
        input.Servers.Add(new ServerDiagnostics { TypedName = _server.DataSource, Included = true, State = "Read", Probe = probe });

        // Passing false keeps server, database and listener names in the report so the checks
        // below can find them.
        var report = DiagnosticsReport.Build(input, anonymise: false);

        Assert.Null(probe.ConnectError);
        Assert.Contains("16.0.4135.4", report);
        Assert.Contains("CAG1_msdb", report);
        Assert.Contains("ag1-listener", report);
        Assert.Contains(probe.Results, r => r.Error is null && r.Name == "row counts");
    }
}
