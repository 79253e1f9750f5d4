// Stand-in for the SQL Server instance behind Job Timeline's scripts: the estate file describes one instance
// (its clock, msdb databases with jobs, schedules, history and running jobs, availability groups, the
// Central Management Server lists, and what the login may not read), and each script is answered from it.
// It runs no T-SQL: a script is recognised by its first-line comment, and the msdb it reads by its
// [name].dbo. qualifier.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>One SQL Server instance, as the estate file describes it.</summary>
public sealed class Estate
{
    public string ServerName { get; set; } = "";
    public string? AgentServerName { get; set; }
    public string ProductVersion { get; set; } = "16.0.4135.4";
    public string Edition { get; set; } = "Developer Edition (64-bit)";
    public bool HadrEnabled { get; set; }
    public int UtcOffsetMinutes { get; set; }
    /// <summary>The instance's UTC clock; null runs on the real one.</summary>
    public DateTime? UtcNow { get; set; }
    public List<TimeZoneEntry> TimeZones { get; set; } = [];
    public List<Login> Logins { get; set; } = [];
    /// <summary>The contained availability group the logins' sessions are inside, if any.</summary>
    public Guid? ContainedSessionGroup { get; set; }
    /// <summary>The agent databases by name: "msdb", and "&lt;group&gt;_msdb" for contained groups.</summary>
    public Dictionary<string, AgentDatabase> AgentDatabases { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<Group> AvailabilityGroups { get; set; } = [];
    public List<Database> Databases { get; set; } = [];
    public CentralManagement CentralManagement { get; set; } = new();

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };

    public static Estate Load(string path) => JsonSerializer.Deserialize<Estate>(File.ReadAllText(path), Json)!;

    /// <summary>
    /// With UtcNow set, the instance's clock stands still at that moment, unlike SQL Server, whose
    /// clock keeps moving. Local time is UTC plus a fixed UtcOffsetMinutes, so it never shifts for
    /// daylight saving as a server's local clock can.
    /// </summary>
    private DateTime Utc => UtcNow ?? DateTime.UtcNow;
    private DateTime Now => Utc.AddMinutes(UtcOffsetMinutes);
    private int Major => int.TryParse(ProductVersion.Split('.')[0], out var major) ? major : 0;

    // ---- Answering -----------------------------------------------------------------------------

    public Answer Answer(string text, Dictionary<string, object?> parameters, Login login)
    {
        // Text without a leading "-- name.sql:" comment gets error 208 here, where SQL Server
        // would simply run it.
        var first = Regex.Match(text, @"^\s*--\s*([a-z0-9\-]+\.sql):");
        if (!first.Success)
            return new SqlError(208, "Invalid object name: the stand-in answers only Job Timeline's own scripts.");
        var script = first.Groups[1].Value;
        var qualifier = Regex.Match(text, @"\[((?:[^\]]|\]\])+)\]\.dbo\.");
        var database = qualifier.Success ? qualifier.Groups[1].Value.Replace("]]", "]") : "msdb";
        // Inside a contained group, msdb is the group's own.
        if (database.Equals("msdb", StringComparison.OrdinalIgnoreCase) && AvailabilityGroups.FirstOrDefault(g => g.Id == ContainedSessionGroup) is { } inside)
            database = inside.Name + "_msdb";
        // Refusals come from the login's Denied list, trying the script-at-database entry before
        // the bare script, and are raised before anything is read. SQL Server instead decides from
        // the permissions granted on each object the script touches.
        if (login.Denied.TryGetValue($"{script}@{database}", out var number) || login.Denied.TryGetValue(script, out number))
            return Refusal(number, script, database);

        object? Parameter(string name) => parameters.TryGetValue(name, out var value) ? value : null;
        AgentDatabase? Agent() => AgentDatabases.TryGetValue(database, out var agent) ? agent : null;
        // A missing agent database gives error 208 naming sysjobs whichever msdb table the script
        // reads, where SQL Server names the object it could not find.
        Answer Rows(Answer? none = null) => Agent() is null ? new SqlError(208, $"Invalid object name '{database}.dbo.sysjobs'.") : none!;

        return script switch
        {
            "server.sql" => Set([("server_name", ColumnType.NVarChar), ("agent_server_name", ColumnType.NVarChar), ("product_version", ColumnType.NVarChar),
                    ("edition", ColumnType.NVarChar), ("is_hadr_enabled", ColumnType.Int), ("server_now", ColumnType.DateTime2),
                    ("server_utc_now", ColumnType.DateTime2), ("utc_offset_minutes", ColumnType.Int), ("has_contained_groups", ColumnType.Int)],
                [[ServerName, AgentServerName ?? ServerName, ProductVersion, Edition, HadrEnabled ? 1 : 0, Now, Utc, UtcOffsetMinutes, Major >= 16 ? 1 : 0]]),
            "contained-context.sql" => Set([("contained_availability_group_id", ColumnType.Guid), ("ag_name", ColumnType.NVarChar)],
                [[ContainedSessionGroup, AvailabilityGroups.FirstOrDefault(g => g.Id == ContainedSessionGroup)?.Name]]),
            "contained-context-none.sql" => Set([("contained_availability_group_id", ColumnType.Guid), ("ag_name", ColumnType.NVarChar), ("note", ColumnType.NVarChar)],
                [[null, null, "this version has no contained availability groups"]]),
            "time-zones.sql" => Set([("name", ColumnType.NVarChar)],
                TimeZones.Where(z => z.Offset == Parameter("offset") as string).Select(z => new object?[] { z.Name })),
            "availability-groups.sql" or "availability-groups-no-dmv.sql" => Set(
                [("ag_name", ColumnType.NVarChar), ("is_contained", ColumnType.Bit), ("local_role", ColumnType.NVarChar), ("database_name", ColumnType.NVarChar), ("group_id", ColumnType.Guid)],
                AvailabilityGroups.SelectMany(g => (g.Databases.Count == 0 ? [null] : g.Databases.Select(d => (string?)d)).Select(d => new object?[]
                {
                    g.Name, !text.Contains("/*IS_CONTAINED*/") && g.Contained, script == "availability-groups.sql" ? g.LocalRole : null, d, g.Id,
                }))),
            "availability-databases-visible.sql" => Set([("group_databases", ColumnType.Int)], [[Databases.Count(d => d.Group is not null)]]),
            "availability-replicas.sql" or "availability-replicas-no-dmv.sql" => Set(
                [("group_id", ColumnType.Guid), ("replica_server_name", ColumnType.NVarChar), ("availability_mode_desc", ColumnType.NVarChar),
                 ("failover_mode_desc", ColumnType.NVarChar), ("primary_replica", ColumnType.NVarChar), ("is_distributed", ColumnType.Bit)],
                AvailabilityGroups.SelectMany(g => g.Replicas.Select(r => new object?[]
                {
                    g.Id, r.Server, r.AvailabilityMode, r.FailoverMode, script == "availability-replicas.sql" ? g.PrimaryReplica : null,
                    !text.Contains("/*IS_DISTRIBUTED*/") && g.Distributed,
                }))),
            "listeners.sql" => Set([("ag_name", ColumnType.NVarChar), ("listener_name", ColumnType.NVarChar)],
                AvailabilityGroups.SelectMany(g => g.Listeners.Select(l => new object?[] { g.Name, l.Address }))),
            "database-readable.sql" => Set([("is_readable", ColumnType.Int)],
                [[Databases.Any(d => d.Name.Equals(Parameter("name") as string, StringComparison.OrdinalIgnoreCase) && d.Online && d.Readable) ? 1 : 0]]),
            "jobs.sql" => Rows(Set([("job_id", ColumnType.Guid), ("name", ColumnType.NVarChar), ("enabled", ColumnType.TinyInt), ("description", ColumnType.NVarChar),
                    ("category_name", ColumnType.NVarChar), ("owner_login_name", ColumnType.NVarChar), ("date_created", ColumnType.DateTime2), ("date_modified", ColumnType.DateTime2)],
                Agent()?.Jobs.Select(j => new object?[] { j.Id, j.Name, (byte)(j.Enabled ? 1 : 0), j.Description, j.Category, j.Owner, j.Created, j.Modified }) ?? [])),
            "job-steps.sql" => Rows(Set([("job_id", ColumnType.Guid), ("step_id", ColumnType.Int), ("step_name", ColumnType.NVarChar), ("subsystem", ColumnType.NVarChar),
                    ("database_name", ColumnType.NVarChar), ("is_backup_full", ColumnType.Bit), ("is_backup_log", ColumnType.Bit), ("is_index", ColumnType.Bit),
                    ("is_integrity", ColumnType.Bit), ("is_statistics", ColumnType.Bit), ("is_ag_aware", ColumnType.Bit), ("is_primary_guard", ColumnType.Bit)],
                Agent()?.Jobs.SelectMany(j => j.Steps.Select(s => new object?[]
                {
                    j.Id, s.Id, s.Name, s.Subsystem, s.Database, s.Has("backupFull"), s.Has("backupLog"), s.Has("index"), s.Has("integrity"),
                    s.Has("statistics"), s.Has("agAware") || s.Has("primaryGuard"), s.Has("primaryGuard"),
                })) ?? [])),
            "schedules.sql" => Rows(Set(ScheduleColumns.Select(c => (c, c is "name" ? ColumnType.NVarChar : c is "job_id" ? ColumnType.Guid : ColumnType.Int)).ToArray(),
                Agent()?.Jobs.SelectMany(j => j.Schedules.Select(s => new object?[]
                {
                    j.Id, s.Id, s.Name, s.Enabled ? 1 : 0, s.FreqType, s.FreqInterval, s.SubdayType, s.SubdayInterval, s.RelativeInterval,
                    s.RecurrenceFactor, s.StartDate, s.EndDate, s.StartTime, s.EndTime, s.NextRunDate, s.NextRunTime,
                })) ?? [])),
            "history.sql" => Rows(History(Agent(), Convert.ToInt32(Parameter("from_date")), Convert.ToInt64(Parameter("since_instance_id")), Convert.ToInt32(Parameter("max_rows")))),
            "running.sql" => Rows(Set([("job_id", ColumnType.Guid), ("start_execution_date", ColumnType.DateTime2), ("last_executed_step_id", ColumnType.Int)],
                Agent()?.Running.Select(r => new object?[] { r.JobId, r.Start, r.LastStep }) ?? [])),
            "import-cms-groups.sql" => Set([("server_group_id", ColumnType.Int), ("parent_id", ColumnType.Int), ("name", ColumnType.NVarChar)],
                CentralManagement.Groups.Select(g => new object?[] { g.Id, g.ParentId, g.Name })),
            "import-cms-servers.sql" => Set([("server_group_id", ColumnType.Int), ("server_name", ColumnType.NVarChar), ("name", ColumnType.NVarChar), ("description", ColumnType.NVarChar)],
                CentralManagement.Servers.OrderBy(s => s.ServerName, StringComparer.OrdinalIgnoreCase).Select(s => new object?[] { s.GroupId, s.ServerName, s.Name, s.Description })),
            "import-related-servers.sql" => Set([("ag_name", ColumnType.NVarChar), ("server_name", ColumnType.NVarChar), ("kind", ColumnType.NVarChar)],
                AvailabilityGroups.Where(g => text.Contains("/*NOT_DISTRIBUTED*/") || !g.Distributed).SelectMany(g =>
                    g.Replicas.Select(r => new object?[] { g.Name, r.Server, "replica" })
                        .Concat(g.Listeners.Select(l => new object?[] { g.Name, l.Address, "listener" })))),
            "connection-test.sql" => Set([("server_name", ColumnType.NVarChar), ("product_version", ColumnType.NVarChar), ("edition", ColumnType.NVarChar), ("can_read_history", ColumnType.Int)],
                [[ServerName, ProductVersion, Edition, login.Denied.ContainsKey("history.sql") || login.Denied.ContainsKey($"history.sql@{database}") ? 0 : 1]]),
            _ => Diagnostics(script, database, login, Parameter("database") as string),
        };
    }

    private static readonly string[] ScheduleColumns =
    [
        "job_id", "schedule_id", "name", "enabled", "freq_type", "freq_interval", "freq_subday_type", "freq_subday_interval",
        "freq_relative_interval", "freq_recurrence_factor", "active_start_date", "active_end_date", "active_start_time",
        "active_end_time", "next_run_date", "next_run_time",
    ];

    /// <summary>The rows above the cursor from the first day on, the newest <paramref name="maxRows"/> of them, oldest first.</summary>
    private static Answer History(AgentDatabase? agent, int fromDate, long sinceInstanceId, int maxRows) => Set(
        [("instance_id", ColumnType.Int), ("job_id", ColumnType.Guid), ("step_id", ColumnType.Int), ("step_name", ColumnType.NVarChar),
         ("run_status", ColumnType.Int), ("run_date", ColumnType.Int), ("run_time", ColumnType.Int), ("run_duration", ColumnType.Int),
         ("retries_attempted", ColumnType.Int), ("sql_severity", ColumnType.Int), ("message", ColumnType.NVarChar), ("server", ColumnType.NVarChar)],
        (agent?.History ?? [])
            .Where(h => h.InstanceId > sinceInstanceId && h.RunDate >= fromDate)
            .OrderByDescending(h => h.InstanceId).Take(maxRows).OrderBy(h => h.InstanceId)
            .Select(h => new object?[]
            {
                (int)h.InstanceId, h.JobId, h.StepId, h.StepName, h.Status, h.RunDate, h.RunTime, h.Duration, h.Retries, h.Severity, h.Message, h.Server,
            }));

    /// <summary>The diagnostics probe's scripts: any shape, every value from the estate.</summary>
    private Answer Diagnostics(string script, string database, Login login, string? permissionsOf)
    {
        var agent = AgentDatabases.TryGetValue(database, out var a) ? a : null;
        var history = agent?.History ?? [];
        // Several diagnostics answers are fixed rather than read from the server: the connection
        // is always TCP with SQL authentication and no encryption, session_id is 1, the one job
        // server is (local), and every system database reports has_db_access 1.
        return script switch
        {
            "diag-session.sql" => Set([("server_name", ColumnType.NVarChar), ("agent_server_name", ColumnType.NVarChar), ("product_version", ColumnType.NVarChar),
                    ("edition", ColumnType.NVarChar), ("is_hadr_enabled", ColumnType.Int), ("login_name", ColumnType.NVarChar), ("server_now", ColumnType.DateTime2),
                    ("server_utc_now", ColumnType.DateTime2), ("utc_offset_minutes", ColumnType.Int)],
                [[ServerName, AgentServerName ?? ServerName, ProductVersion, Edition, HadrEnabled ? 1 : 0, login.User, Now, Utc, UtcOffsetMinutes]]),
            "diag-connection.sql" => Set([("net_transport", ColumnType.NVarChar), ("auth_scheme", ColumnType.NVarChar), ("encrypt_option", ColumnType.NVarChar)],
                [["TCP", "SQL", "FALSE"]]),
            "diag-availability-groups-2022.sql" when Major < 16 => new SqlError(207, "Invalid column name 'is_contained'."),
            "diag-availability-groups-2017.sql" when Major < 14 => new SqlError(207, "Invalid column name 'cluster_type_desc'."),
            "diag-availability-groups-2022.sql" or "diag-availability-groups-2017.sql" or "diag-availability-groups.sql" => Set(
                [("ag_name", ColumnType.NVarChar), ("group_id", ColumnType.Guid), ("is_contained", ColumnType.Bit), ("is_distributed", ColumnType.Bit)],
                AvailabilityGroups.Select(g => new object?[] { g.Name, g.Id, g.Contained, g.Distributed })),
            "diag-availability-replicas.sql" => Set([("ag_name", ColumnType.NVarChar), ("replica_server_name", ColumnType.NVarChar),
                    ("availability_mode_desc", ColumnType.NVarChar), ("failover_mode_desc", ColumnType.NVarChar), ("secondary_role_allow_connections_desc", ColumnType.NVarChar)],
                AvailabilityGroups.SelectMany(g => g.Replicas.Select(r => new object?[] { g.Name, r.Server, r.AvailabilityMode, r.FailoverMode, r.SecondaryAllowConnections }))),
            "diag-replica-states.sql" => Set([("ag_name", ColumnType.NVarChar), ("replica_server_name", ColumnType.NVarChar), ("is_local", ColumnType.Bit),
                    ("role_desc", ColumnType.NVarChar), ("primary_replica_server_name", ColumnType.NVarChar)],
                AvailabilityGroups.SelectMany(g => g.Replicas.Select(r => new object?[]
                {
                    g.Name, r.Server, r.Server.Equals(ServerName, StringComparison.OrdinalIgnoreCase),
                    r.Server.Equals(g.PrimaryReplica, StringComparison.OrdinalIgnoreCase) ? "PRIMARY" : "SECONDARY", g.PrimaryReplica,
                }))),
            "diag-listeners.sql" => Set([("ag_name", ColumnType.NVarChar), ("listener_name", ColumnType.NVarChar), ("port", ColumnType.Int), ("ip_address", ColumnType.NVarChar)],
                AvailabilityGroups.SelectMany(g => g.Listeners.Select(l => new object?[] { g.Name, l.Name, l.Port, l.Ip }))),
            "diag-ag-databases.sql" => Set([("ag_name", ColumnType.NVarChar), ("database_name", ColumnType.NVarChar), ("is_joined_here", ColumnType.Bit)],
                AvailabilityGroups.SelectMany(g => g.Databases.Select(d => new object?[] { g.Name, d, Databases.Any(x => x.Name.Equals(d, StringComparison.OrdinalIgnoreCase)) }))),
            "diag-system-databases.sql" => Set([("database_name", ColumnType.NVarChar), ("database_id", ColumnType.Int), ("has_db_access", ColumnType.Int)],
                new[] { "master", "tempdb", "model", "msdb" }.Select((d, i) => new object?[] { d, i + 1, 1 })
                    .Concat(AgentDatabases.Keys.Where(k => k.EndsWith("_msdb", StringComparison.OrdinalIgnoreCase)).Select((d, i) => new object?[] { d, 5 + i, 1 }))),
            "diag-msdb-permissions.sql" => Set([("object_name", ColumnType.NVarChar), ("can_select", ColumnType.Int), ("has_db_access", ColumnType.Int)],
                new[] { ("sysjobs", "jobs.sql"), ("sysjobsteps", "job-steps.sql"), ("sysschedules", "schedules.sql"), ("sysjobhistory", "history.sql"), ("sysjobactivity", "running.sql") }
                    .Select(o => new object?[]
                    {
                        o.Item1, login.Denied.ContainsKey(o.Item2) || login.Denied.ContainsKey($"{o.Item2}@{permissionsOf}") ? 0 : 1,
                        permissionsOf is not null && AgentDatabases.ContainsKey(permissionsOf) ? 1 : 0,
                    })),
            _ when agent is null => new SqlError(208, $"Invalid object name '{database}.dbo.sysjobs'."),
            "diag-msdb-counts.sql" => Set([("jobs", ColumnType.BigInt), ("job_steps", ColumnType.BigInt), ("schedules", ColumnType.BigInt), ("history_rows", ColumnType.BigInt),
                    ("min_instance_id", ColumnType.Int), ("max_instance_id", ColumnType.Int)],
                [[(long)agent.Jobs.Count, (long)agent.Jobs.Sum(j => j.Steps.Count), (long)agent.Jobs.Sum(j => j.Schedules.Count), (long)history.Count,
                  history.Count == 0 ? null : (int)history.Min(h => h.InstanceId), history.Count == 0 ? null : (int)history.Max(h => h.InstanceId)]]),
            "diag-msdb-sessions.sql" => Set([("session_id", ColumnType.Int), ("activity_rows", ColumnType.Int), ("open_rows", ColumnType.Int)],
                [[1, agent.Jobs.Count, agent.Running.Count]]),
            "diag-msdb-job-servers.sql" => Set([("server_id", ColumnType.Int), ("target_server_name", ColumnType.NVarChar), ("jobs", ColumnType.Int)],
                [[0, "(local)", agent.Jobs.Count]]),
            "diag-msdb-history-servers.sql" => Set([("executed_on_server_name", ColumnType.NVarChar), ("history_rows", ColumnType.BigInt), ("job_outcomes", ColumnType.Int),
                    ("first_run_date", ColumnType.Int), ("last_run_date", ColumnType.Int)],
                history.GroupBy(h => h.Server ?? ServerName, StringComparer.OrdinalIgnoreCase).Select(g => new object?[]
                    { g.Key, (long)g.Count(), g.Count(h => h.StepId == 0), g.Min(h => h.RunDate), g.Max(h => h.RunDate) })),
            _ => new SqlError(208, $"Invalid object name: {script} is not one the stand-in knows."),
        };
    }

    /// <summary>
    /// The class is 14 for 916 and 16 for every other number. Numbers not listed get a made-up
    /// message naming the script and the number, not SQL Server's own text.
    /// </summary>
    private static Answer Refusal(int number, string script, string database) => new SqlError(number, number switch
    {
        207 => "Invalid column name 'contained_availability_group_id'.",
        229 => $"The SELECT permission was denied on the object for {script} in database '{database}', schema 'dbo'.",
        300 => "VIEW SERVER STATE permission was denied on object 'server', database 'master'.",
        916 => $"The server principal is not able to access the database \"{database}\" under the current security context.",
        _ => $"{script} was refused ({number}).",
    }, number == 916 ? (byte)14 : (byte)16);

    private static ResultSet Set((string Name, ColumnType Type)[] columns, IEnumerable<object?[]> rows) =>
        new([.. columns.Select(c => new Column(c.Name, c.Type))], [.. rows]);
}

public sealed class TimeZoneEntry
{
    public string Name { get; set; } = "";
    /// <summary>"+01:00", as sys.time_zone_info writes it.</summary>
    public string Offset { get; set; } = "+00:00";
}

public sealed class Login
{
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>Scripts ("jobs.sql", or "jobs.sql@AG1_msdb" for one database) this login may not run, with the error number it gets.</summary>
    public Dictionary<string, int> Denied { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class AgentDatabase
{
    public List<Job> Jobs { get; set; } = [];
    public List<HistoryRow> History { get; set; } = [];
    public List<RunningJob> Running { get; set; } = [];
}

public sealed class Job
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Owner { get; set; }
    public DateTime Created { get; set; }
    public DateTime Modified { get; set; }
    public List<Step> Steps { get; set; } = [];
    public List<Schedule> Schedules { get; set; } = [];
}

public sealed class Step
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Subsystem { get; set; } = "TSQL";
    public string? Database { get; set; }
    /// <summary>Any of backupFull, backupLog, index, integrity, statistics, agAware, primaryGuard.</summary>
    public List<string> Flags { get; set; } = [];
    public bool Has(string flag) => Flags.Contains(flag, StringComparer.OrdinalIgnoreCase);
}

public sealed class Schedule
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int FreqType { get; set; } = 4;
    public int FreqInterval { get; set; } = 1;
    public int SubdayType { get; set; } = 1;
    public int SubdayInterval { get; set; }
    public int RelativeInterval { get; set; }
    public int RecurrenceFactor { get; set; } = 1;
    public int StartDate { get; set; } = 20200101;
    public int EndDate { get; set; } = 99991231;
    public int StartTime { get; set; }
    public int EndTime { get; set; } = 235959;
    public int NextRunDate { get; set; }
    public int NextRunTime { get; set; }
}

public sealed class HistoryRow
{
    public long InstanceId { get; set; }
    public Guid JobId { get; set; }
    public int StepId { get; set; }
    public string? StepName { get; set; }
    /// <summary>msdb run_status: 0 failed, 1 succeeded, 2 retry, 3 canceled, 4 in progress.</summary>
    public int Status { get; set; } = 1;
    public int RunDate { get; set; }
    public int RunTime { get; set; }
    public int Duration { get; set; }
    public int Retries { get; set; }
    public int Severity { get; set; }
    public string? Message { get; set; }
    public string? Server { get; set; }
}

public sealed class RunningJob
{
    public Guid JobId { get; set; }
    public DateTime Start { get; set; }
    public int? LastStep { get; set; }
}

public sealed class Group
{
    public string Name { get; set; } = "";
    public Guid Id { get; set; }
    public bool Contained { get; set; }
    public bool Distributed { get; set; }
    public string? LocalRole { get; set; }
    public string? PrimaryReplica { get; set; }
    public List<string> Databases { get; set; } = [];
    public List<Replica> Replicas { get; set; } = [];
    public List<Listener> Listeners { get; set; } = [];
}

public sealed class Replica
{
    public string Server { get; set; } = "";
    public string AvailabilityMode { get; set; } = "SYNCHRONOUS_COMMIT";
    public string FailoverMode { get; set; } = "AUTOMATIC";
    public string SecondaryAllowConnections { get; set; } = "NO";
}

public sealed class Listener
{
    public string Name { get; set; } = "";
    public int Port { get; set; } = 1433;
    public string? Ip { get; set; }
    public string Address => Port == 1433 ? Name : $"{Name},{Port}";
}

public sealed class Database
{
    public string Name { get; set; } = "";
    public bool Online { get; set; } = true;
    public bool Readable { get; set; } = true;
    /// <summary>The availability group the database is in, if any.</summary>
    public string? Group { get; set; }
}

public sealed class CentralManagement
{
    public List<CmsGroup> Groups { get; set; } = [];
    public List<CmsServer> Servers { get; set; } = [];
}

public sealed class CmsGroup
{
    public int Id { get; set; }
    public int? ParentId { get; set; }
    public string Name { get; set; } = "";
}

public sealed class CmsServer
{
    public int GroupId { get; set; }
    public string ServerName { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
}
