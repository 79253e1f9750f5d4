using System.Data;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using AgentJobVisibility.Core.Msdb;

namespace AgentJobVisibility.Core.Diagnostics;

/// <summary>
/// One scripted query and what came back. A failed query leaves <see cref="Error"/> set; the rows that
/// were read are still there.
/// </summary>
public sealed class ProbeResult
{
    public string Name { get; init; } = "";
    public string Script { get; set; } = "";
    /// <summary>The msdb the query ran against, when there was one.</summary>
    public string? Database { get; init; }
    public List<string> Columns { get; } = [];
    public List<string[]> Rows { get; } = [];
    /// <summary>How many rows the server returned — <see cref="Rows"/> may hold fewer.</summary>
    public int TotalRows { get; set; }
    public string? Error { get; set; }
    /// <summary>A fallback that was used, or a remark worth printing.</summary>
    public List<string> Notes { get; } = [];
    public TimeSpan Elapsed { get; set; }
}

/// <summary>One server, everything asked of it.</summary>
public sealed class ServerProbe
{
    public List<ProbeResult> Results { get; } = [];
    /// <summary>Set when the connection itself failed — <see cref="Results"/> is then empty.</summary>
    public string? ConnectError { get; set; }
    public TimeSpan ConnectTime { get; set; }
}

/// <summary>
/// What the diagnostics feature runs against a registered server: instance-wide and msdb queries, one
/// connection, bounded in rows and time.
/// </summary>
public static class DiagnosticsProbe
{
    /// <summary>Rows kept per result — a report, not an export: the point is shape and size, not content.</summary>
    public const int MaxRows = 200;

    // Instance-wide first, in the order a report reads: the session and connection, then who else is
    // here and where they answer.
    private static readonly (string Name, string[] Scripts)[] InstanceProbes =
    [
        ("session", ["diag-session.sql"]),
        ("connection", ["diag-connection.sql"]),
        ("contained availability group context", ["contained-context.sql", "contained-context-none.sql"]),
        // Newest script first: where a version lacks its columns, the next older script is tried.
        ("availability groups", ["diag-availability-groups-2022.sql", "diag-availability-groups-2017.sql", "diag-availability-groups.sql"]),
        ("availability replicas", ["diag-availability-replicas.sql"]),
        ("replica states", ["diag-replica-states.sql"]),
        ("listeners", ["diag-listeners.sql"]),
        ("availability group databases", ["diag-ag-databases.sql"]),
        ("system databases", ["diag-system-databases.sql"]),
    ];

    /// <summary>Per msdb: the counts, the agent sessions, the multi-server jobs and the history by executing server.</summary>
    private static readonly (string Name, string Script)[] MsdbProbes =
    [
        ("row counts", "diag-msdb-counts.sql"),
        ("agent sessions", "diag-msdb-sessions.sql"),
        ("multi-server jobs", "diag-msdb-job-servers.sql"),
        ("history by executing server", "diag-msdb-history-servers.sql"),
    ];

    /// <summary>
    /// Everything the server allows about itself and its msdb. Overall time- and row-bounded so a busy
    /// server cannot be swamped.
    /// </summary>
    public static async Task<ServerProbe> RunAsync(
        string connectionString,
        string instanceMsdb = "msdb",
        int commandTimeoutSeconds = 30,
        int overallTimeoutSeconds = 120,
        CancellationToken ct = default)
    {
        // The result object is created out here so that the queries finished before the time limit
        // are still returned when the limit stops the rest.
        var probe = new ServerProbe();
        // Linked to the caller's token, so the caller can still cancel; CancelAfter adds the
        // overall limit on top of it.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(TimeSpan.FromSeconds(overallTimeoutSeconds));
        try
        {
            // Every query runs under limit.Token, so the per-command timeout and the overall limit
            // both apply; whichever comes first ends the query.
            await RunAsync(probe, connectionString, instanceMsdb, commandTimeoutSeconds, limit.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when our own limit fired: a cancellation by the caller fails the filter
            // and propagates unchanged.
            var reason = $"stopped after {overallTimeoutSeconds} s: the server answered too slowly, the remaining queries were skipped";
            // No results and no connect error means time ran out while opening, so it counts as a
            // connect failure. Otherwise it is appended, and the results already gathered stay.
            if (probe.Results.Count == 0 && probe.ConnectError is null)
                probe.ConnectError = reason;
            else
                probe.Results.Add(new ProbeResult { Name = "time limit", Error = reason });
        }
        return probe;
    }

    private static async Task RunAsync(ServerProbe probe, string connectionString, string instanceMsdb, int commandTimeoutSeconds, CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        await using var conn = new SqlConnection(connectionString);
        try
        {
            // Cancellation is excluded from the catch below so it reaches the overall time limit
            // handler instead of being reported as a connect error.
            await conn.OpenAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            probe.ConnectError = ExceptionDetail.Describe(ex);
            probe.ConnectTime = clock.Elapsed;
            return;
        }
        // ConnectTime covers only opening; the queries time themselves in ProbeResult.Elapsed.
        probe.ConnectTime = clock.Elapsed;

        // Each probe is added even when it failed, so the report shows every query that was
        // attempted.
        foreach (var (name, scripts) in InstanceProbes)
            probe.Results.Add(await RunWithFallbackAsync(conn, name, scripts, commandTimeoutSeconds, ct));

        // The instance msdb first, then every other *_msdb the instance has.
        var databases = new List<string> { instanceMsdb };
        // This depends on the probe named "system databases" and its "database_name" column. If
        // that probe failed or lacks the column, only instanceMsdb is probed. Only the first
        // MaxRows rows are kept, so later databases are not seen.
        var found = probe.Results.FirstOrDefault(r => r.Name == "system databases");
        var column = found?.Columns.IndexOf("database_name") ?? -1;
        if (found is not null && column >= 0)
            foreach (var row in found.Rows)
            {
                var db = row[column];
                // Null cells come from DBNull. The comparison ignores case, so "AG1_msdb" listed
                // twice, or in two spellings, is probed once.
                if (db is not null && db.EndsWith("_msdb", StringComparison.OrdinalIgnoreCase) &&
                    !databases.Contains(db, StringComparer.OrdinalIgnoreCase))
                    databases.Add(db);
            }

        foreach (var database in databases)
        {
            var permissions = new ProbeResult { Name = "permissions", Database = database, Script = "diag-msdb-permissions.sql" };
            // The permissions script takes the database as @database.
            await ExecuteAsync(conn, permissions, SqlScripts.Get(permissions.Script), database: database, commandTimeoutSeconds, ct);
            probe.Results.Add(permissions);

            var source = new JobSource(database, AvailabilityGroup: null);
            foreach (var (name, script) in MsdbProbes)
            {
                var result = new ProbeResult { Name = name, Database = database, Script = script };
                // Here the database reaches the script through ForSource, so no @database
                // parameter is added.
                await ExecuteAsync(conn, result, SqlScripts.ForSource(script, source), database: null, commandTimeoutSeconds, ct);
                probe.Results.Add(result);
            }
        }
    }

    /// <summary>
    /// Tries the script of each version in turn, newest first. A wrong guess costs little: the parser
    /// fails at compile time (msg 207) before any work is done, and the next script replaces what the
    /// previous one left in the result.
    /// </summary>
    private static async Task<ProbeResult> RunWithFallbackAsync(SqlConnection conn, string name, string[] scripts, int timeout, CancellationToken ct)
    {
        // One result serves every attempt. ExecuteAsync clears its columns and rows; Notes keep
        // one line per rejected script.
        var result = new ProbeResult { Name = name };
        for (var i = 0; i < scripts.Length; i++)
        {
            result.Script = scripts[i];
            // Reset because ExecuteAsync sets Error only on failure, and the check below reads it.
            result.Error = null;
            await ExecuteAsync(conn, result, SqlScripts.Get(scripts[i]), database: null, timeout, ct);
            // Stop on success, after the last script, or on any error other than msg 207. Example:
            // the 2022 script fails with Msg 207 and the 2017 script succeeds, so Script names
            // 2017 and one note is left.
            if (result.Error is null || i + 1 >= scripts.Length || !result.Error.StartsWith("Msg 207,", StringComparison.Ordinal))
                break;
            result.Notes.Add($"{scripts[i]} not usable on this version ({result.Error})");
        }
        return result;
    }

    private static async Task ExecuteAsync(SqlConnection conn, ProbeResult result, string sql, string? database, int timeout, CancellationToken ct)
    {
        // Checked before each query so a cancelled run starts no further command. It throws
        // OperationCanceledException, which the catch below lets through.
        ct.ThrowIfCancellationRequested();
        var clock = Stopwatch.StartNew();
        // Cleared first so a fallback attempt never mixes its rows with those of the script before
        // it.
        result.Columns.Clear();
        result.Rows.Clear();
        result.TotalRows = 0;
        try
        {
            // A broken scripted batch must not strand the next query on a dead connection.
            if (conn.State != ConnectionState.Open)
            {
                await conn.CloseAsync();
                await conn.OpenAsync(ct);
            }
            await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = timeout };
            if (database is not null)
                cmd.Parameters.Add(new SqlParameter("@database", SqlDbType.NVarChar, 128) { Value = database });
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            for (var i = 0; i < reader.FieldCount; i++)
                result.Columns.Add(reader.GetName(i));
            while (await reader.ReadAsync(ct))
            {
                result.TotalRows++;
                // Reading goes on past MaxRows only to count TotalRows; those rows are read but
                // not kept.
                if (result.Rows.Count >= MaxRows)
                    continue;
                var row = new string[reader.FieldCount];
                for (var i = 0; i < row.Length; i++)
                    row[i] = reader.IsDBNull(i) ? null! : Format(reader.GetValue(i));
                result.Rows.Add(row);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the error is recorded; the columns and rows read before it stay in the result.
            result.Error = ExceptionDetail.Short(ex);
        }
        // Set on failure too, but not on cancellation, which leaves the method before this line.
        result.Elapsed = clock.Elapsed;
    }

    /// <summary>
    /// A cell as invariant text: times to the second, flags as 1 or 0, binary as hex of its first 16 bytes.
    /// </summary>
    internal static string Format(object value) => value switch
    {
        DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset t => t.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0",
        byte[] b => "0x" + Convert.ToHexString(b, 0, Math.Min(b.Length, 16)),
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
