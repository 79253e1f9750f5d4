/*
 * Checks the readers that turn a typed server list and an SSMS registered-servers export into
 * import candidates. It also checks the rules that match a candidate against workspace names, and
 * the schedule summary and next-run time shown for a job. Names go through ServerNameKey before
 * matching, and ServerNameIndex decides whether a short name and a domain-qualified one are the
 * same host. The schedules use SQL Server Agent's integer schedule fields, so each expected text
 * and time can be traced from those numbers.
 */
using System.Xml.Linq;
using AgentJobVisibility.Core.Import;

namespace AgentJobVisibility.Core.Tests;

/// <summary>The import readers and the job list's schedule facts, as the import dialog and the Jobs page use them.</summary>
public sealed class ImportAndScheduleTests
{
    [Fact]
    public void A_typed_list_gives_one_server_per_name_with_ports_instances_and_connection_strings()
    {
        // Five lines give four servers. The trailing sql01 repeats SQL01 in another case and is
        // dropped, and the connection string yields only its Server value.
        var result = ServerListParser.Parse("SQL01\nSQL02,1444\nSQL03\\INST1\nServer=SQL04;Database=master;Integrated Security=true\nsql01\n");

        // A port after a comma and an instance after a backslash stay part of the server name.
        Assert.Equal(["SQL01", "SQL02,1444", "SQL03\\INST1", "SQL04"], result.Servers.Select(s => s.Server));
        Assert.All(result.Servers, s => Assert.Equal("List", s.Source));
    }

    [Fact]
    public void An_ssms_export_gives_its_database_engine_servers_with_their_folder()
    {
        const string ns = "http://schemas.microsoft.com/sqlserver/RegisteredServers/2007/08";
        const string root = "/RegisteredServersStore/ServerGroup[@Name='DatabaseEngineServerGroup']";
        // Each document pairs an alias path naming the item with its data element. The entries
        // refer to their parent folder through a Uri path.
        XElement Document(string alias, XElement entry) =>
            new("document", new XElement("docinfo", new XElement("aliases", new XElement("alias", alias))), new XElement("data", entry));
        XElement Parent(string uri) => new(XName.Get("Parent", ns), new XElement(XName.Get("Reference", ns), new XElement(XName.Get("Uri", ns), uri)));
        XElement Server(string name, string server, string type) => new(XName.Get("RegisteredServer", ns), Parent(root + "/ServerGroup[@Name='Prod']"),
            new XElement(XName.Get("Name", ns), name), new XElement(XName.Get("ServerName", ns), server),
            new XElement(XName.Get("Description", ns), "payroll"), new XElement(XName.Get("ServerType", ns), type));

        var file = SsmsRegisteredServers.Parse(new XDocument(new XElement("model", new XElement("definitions",
            Document(root + "/ServerGroup[@Name='Prod']", new XElement(XName.Get("ServerGroup", ns), Parent(root), new XElement(XName.Get("Name", ns), "Prod"))),
            Document(root + "/ServerGroup[@Name='Prod']/RegisteredServer[@Name='Payroll']", Server("Payroll", "PAY01\\SQL", "DatabaseEngine")),
            Document(root + "/ServerGroup[@Name='Prod']/RegisteredServer[@Name='Cube']", Server("Cube", "OLAP01", "AnalysisServices"))))));

        // Only the DatabaseEngine entry is kept. The AnalysisServices entry is left out, and the
        // folder itself is not a server.
        var server = Assert.Single(file.Servers);
        Assert.Equal("PAY01\\SQL", server.Server);
        Assert.Equal("Prod", server.Group);
        // Detail joins the registered name and its description with a middle dot.
        Assert.Equal("Payroll · payroll", server.Detail);
    }

    [Fact]
    public void Import_tells_a_listed_server_from_a_probable_and_a_new_one()
    {
        string Key(string name) => ServerNameKey.Of(name);

        // Keys that are equal apart from case are Listed. A domain-qualified name whose host
        // equals the workspace's short name is only Probably.
        Assert.Equal(WorkspaceMatch.Listed, ImportRules.Match(Key("sql01"), Key("SQL01"), null));
        Assert.Equal(WorkspaceMatch.Probably, ImportRules.Match(Key("sql01.corp.local"), Key("SQL01"), null));
        // A short candidate that matches the host in the third argument is Probably, even though
        // the second argument differs. The same host under another domain is None.
        Assert.Equal(WorkspaceMatch.Probably, ImportRules.Match(Key("SQLPROD"), Key("ALIAS01"), Key("sqlprod.corp.local")));
        Assert.Equal(WorkspaceMatch.None, ImportRules.Match(Key("sqlprod.other.local"), Key("alias01.corp.local"), Key("sqlprod.corp.local")));
        Assert.Equal(WorkspaceMatch.None, ImportRules.Match(Key("SQL05"), Key("SQL01"), null));

        // A host known under one domain is one server; under two, the short name is not either of them.
        Assert.True(new ServerNameIndex([Key("sql01.corp.local"), Key("SQL01")]).Same(Key("SQL01"), Key("sql01.corp.local")));
        var twoDomains = new ServerNameIndex([Key("sql01.corp.local"), Key("sql01.other.local")]);
        Assert.False(twoDomains.Same(Key("SQL01"), Key("sql01.corp.local")));
    }

    private static AgentJob Job(JobSchedule schedule, bool enabled = true)
    {
        var job = new AgentJob { Server = "SQL01", Name = "Nightly", Enabled = enabled, JobId = Guid.NewGuid() };
        job.Schedules.Add(schedule);
        return job;
    }

    /// <summary>
    /// By default the schedule runs once a day at 02:00. ActiveStartTime is HHMMSS, so 20000 reads
    /// as 02:00:00, and FreqSubdayType 1 means a single run at that time.
    /// </summary>
    private static JobSchedule Schedule(int type, int interval, int subdayType = 1, int subdayInterval = 0, int startTime = 20000, bool enabled = true) => new()
    {
        ScheduleId = 1, Name = "s", Enabled = enabled, FreqType = type, FreqInterval = interval, FreqSubdayType = subdayType,
        FreqSubdayInterval = subdayInterval, FreqRecurrenceFactor = 1, ActiveStartDate = 20200101, ActiveEndDate = 99991231,
        ActiveStartTime = startTime, ActiveEndTime = 235959,
    };

    [Fact]
    public void The_job_list_shows_each_schedule_and_its_next_run()
    {
        var wednesday = new DateTime(2026, 12, 9, 10, 30, 0);

        // FreqType 4 is daily. From Wednesday 10:30 that day's 02:00 has already passed, so the
        // next run is 02:00 the following day.
        var daily = Job(Schedule(4, 1));
        Assert.Equal("Daily at 02:00", daily.ScheduleSummary);
        Assert.Equal(new DateTime(2026, 12, 10, 2, 0, 0), daily.NextRunAfter(wednesday));

        // FreqType 8 is weekly, with the days given as a bit mask. From Wednesday, the next listed
        // day is Friday, two days on.
        var weekly = Job(Schedule(8, 2 | 32));   // Monday and Friday
        Assert.Equal("Weekly on Mon, Fri at 02:00", weekly.ScheduleSummary);
        Assert.Equal(new DateTime(2026, 12, 11, 2, 0, 0), weekly.NextRunAfter(wednesday));

        // Subday type 4 repeats every FreqSubdayInterval minutes from midnight. 10:30 is itself a
        // slot, yet the answer is 10:45, so the next run is strictly after the given time.
        var every15 = Job(Schedule(4, 1, subdayType: 4, subdayInterval: 15, startTime: 0));
        Assert.Equal(new DateTime(2026, 12, 9, 10, 45, 0), every15.NextRunAfter(wednesday));

        var disabledSchedule = Job(Schedule(4, 1, enabled: false));
        // A disabled schedule is still summarised, marked as disabled, but gives no next run. A
        // disabled job gives no next run either.
        Assert.Equal("Daily at 02:00 (disabled)", disabledSchedule.ScheduleSummary);
        Assert.Null(disabledSchedule.NextRunAfter(wednesday));
        Assert.Null(Job(Schedule(4, 1), enabled: false).NextRunAfter(wednesday));
    }
}
