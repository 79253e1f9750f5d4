using System.Collections.Generic;
using System.Linq;
using AgentJobVisibility.Core.Msdb;
using Microsoft.Data.SqlClient;

namespace AgentJobVisibility.Core.Import;

/// <summary>
/// Reads monitored-server lists from SQL Server sources: Central Management Server groups
/// and availability group peers. Each returns a list for the import dialog to preview.
/// </summary>
public static class ServerImports
{
    // ---- SQL Server Central Management Server ----

    /// <summary>
    /// Enumerates registered servers from a CMS. The CMS itself is a SQL Server; reads its
    /// server groups and registrations and walks the group tree up to build each full path,
    /// so nested groups are supported.
    /// </summary>
    public static async Task<List<ImportedServer>> ReadCentralManagementServerAsync(
        string connectionString, string serverName, string sourceLabel, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);

        var groups = new Dictionary<int, (int? ParentId, string Name)>();
        {
            await using var cmd = new SqlCommand(SqlScripts.Get("import-cms-groups.sql"), conn) { CommandTimeout = 60 };
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                groups[r.GetInt32(0)] = (r.IsDBNull(1) ? null : r.GetInt32(1), r.IsDBNull(2) ? "" : r.GetString(2).Trim());
        }

        // A server can sit in several groups; collect all full paths and merge by name.
        var merged = new Dictionary<string, (string Name, List<string> Paths, string Desc, string Source)>(StringComparer.Ordinal);
        var order = new List<string>();
        {
            await using var cmd = new SqlCommand(SqlScripts.Get("import-cms-servers.sql"), conn) { CommandTimeout = 60 };
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Rows without a server name cannot be imported and are skipped.
                if (r.IsDBNull(1)) continue;
                var name = r.GetString(1).Trim();
                if (name.Length == 0) continue;
                var path = r.IsDBNull(0) ? "" : GroupPath(r.GetInt32(0), groups);
                var key = ServerNameKey.Of(name);
                // The first row for a name fixes its display name and descriptions; later rows
                // only add paths.
                if (!merged.TryGetValue(key, out var entry))
                {
                    entry = (name, [], r.IsDBNull(2) ? "" : r.GetString(2).Trim(), r.IsDBNull(3) ? "" : r.GetString(3).Trim());
                    merged[key] = entry;
                    // Keeps first-seen order, since the dictionary gives none.
                    order.Add(key);
                }
                if (path.Length > 0 && !entry.Paths.Contains(path, StringComparer.OrdinalIgnoreCase))
                    entry.Paths.Add(path);
            }
        }

        var servers = new List<ImportedServer>();
        foreach (var key in order)
        {
            var (name, paths, regDesc, desc) = merged[key];
            // Sorting makes the alphabetically first path the group, e.g. paths "Prod / EU" and
            // "Dev" give group "Dev" and "also in: Prod / EU".
            paths.Sort(StringComparer.OrdinalIgnoreCase);
            var info = string.Join(" · ", new[]
            {
                string.Equals(regDesc, name, StringComparison.OrdinalIgnoreCase) ? "" : regDesc,
                desc,
                paths.Count > 1 ? "also in: " + string.Join(", ", paths.Skip(1)) : ""
            }.Where(x => x.Length > 0));
            // Empty group and info become null rather than "".
            servers.Add(new ImportedServer(name, paths.Count == 0 ? null : paths[0], sourceLabel, info.Length == 0 ? null : info));
        }

        // The CMS runs jobs of its own too, so it belongs in the monitored set even if
        // it was never registered in itself.
        if (serverName.Trim().Length > 0 && !merged.ContainsKey(ServerNameKey.Of(serverName)))
            servers.Insert(0, new ImportedServer(serverName.Trim(), null, sourceLabel, "the Central Management Server itself"));
        return servers;
    }

    private static string GroupPath(int id, Dictionary<int, (int? ParentId, string Name)> groups)
    {
        var parts = new List<string>();
        // The 64-step guard ends the walk even if parent ids form a cycle; an id missing from the
        // map also ends it, leaving the path built so far.
        for (var guard = 0; guard < 64 && groups.TryGetValue(id, out var g); guard++)
        {
            // The root has no parent and is never added, so top-level groups start the path; blank
            // names are dropped when joining.
            if (g.ParentId is null) break; // root group is the unnamed server registration root
            parts.Insert(0, g.Name);
            id = g.ParentId.Value;
        }
        return string.Join(" / ", parts.Where(n => n.Length > 0));
    }

    // ---- msdb — availability group walk-up ----

    /// <summary>
    /// Servers the monitored instance works with — the availability group replicas and
    /// listeners it knows of. Tries first with distributed availability groups left out;
    /// where that column does not exist on older versions, runs the query without the filter.
    /// </summary>
    public static async Task<List<ImportedServer>> ReadRelatedServersAsync(
        string connectionString, string sourceLabel, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);
        var sql = SqlScripts.Get("import-related-servers.sql");
        try
        {
            return await ReadRelatedAsync(conn,
                sql.Replace("/*NOT_DISTRIBUTED*/", "AND ag.is_distributed = 0", StringComparison.Ordinal),
                sourceLabel, ct);
        }
        catch (SqlException e) when (e.Number == 207) // is_distributed column missing
        {
            // The retry runs on the same open connection, now with the placeholder left in as a
            // plain comment.
            return await ReadRelatedAsync(conn, sql, sourceLabel, ct);
        }
    }

    private static async Task<List<ImportedServer>> ReadRelatedAsync(
        SqlConnection conn, string sql, string sourceLabel, CancellationToken ct)
    {
        var servers = new List<ImportedServer>();
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 30 };
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            if (r.IsDBNull(1)) continue;
            var replica = r.IsDBNull(0) ? null : r.GetString(0);
            // Listeners are listed but not suggested, since they show the jobs of whichever
            // replica is primary.
            var listener = (r.IsDBNull(2) ? "" : r.GetString(2)).Equals("listener", StringComparison.OrdinalIgnoreCase);
            servers.Add(new ImportedServer(r.GetString(1).Trim(), replica, sourceLabel,
                listener
                    ? $"listener of availability group {replica}: shows the jobs of its primary replica"
                    : $"replica of availability group {replica}"){ Suggested = !listener });
        }
        return servers;
    }
}
