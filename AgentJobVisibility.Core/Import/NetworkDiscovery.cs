/*
 * Lists the SQL Server instances announced on the local network through SqlDataSourceEnumerator,
 * running on a thread-pool task so the caller is not blocked. Each row becomes an ImportedServer
 * that is not suggested, keyed as host or host\instance. Its note is built from the version and
 * the clustering flag. Keys are compared without regard to case: duplicates collapse to the first
 * row seen, and the list is sorted by key.
 */
using System.Data;
using Microsoft.Data.Sql;

namespace AgentJobVisibility.Core.Import;

/// <summary>
/// What the machine can see of the network. The SQL Browser broadcast behind this is
/// blocked by most firewalls, so an empty result never means there is nothing
/// to connect to.
/// </summary>
public static class NetworkDiscovery
{
    /// <summary>
    /// Source tag set on every server found here.
    /// </summary>
    public const string Source = "Network";

    public static Task<List<ImportedServer>> FindAsync(CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            var found = new List<ImportedServer>();
            using DataTable sources = SqlDataSourceEnumerator.Instance.GetDataSources();
            foreach (DataRow row in sources.Rows)
            {
                // Cancellation is checked per row, after GetDataSources has already returned.
                ct.ThrowIfCancellationRequested();
                // Rows without a server name, or with a blank one, are skipped.
                if (row["ServerName"] is not string name || string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                string? instance = row["InstanceName"] as string;
                string? version = row["Version"] as string;
                string? clustered = row["IsClustered"] as string;
                // A blank instance or the default MSSQLSERVER gives the bare host, so SRV and
                // SRV\MSSQLSERVER both become the key SRV.
                string key = string.IsNullOrWhiteSpace(instance) || instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                    ? name
                    : name + @"\" + instance;
                // Version 15.0 with IsClustered "Yes" gives "version 15.0, clustered"; with
                // neither, the empty string is later stored as a null note.
                string note = string.Join(", ",
                    new[] { string.IsNullOrWhiteSpace(version) ? null : "version " + version,
                            string.Equals(clustered, "Yes", StringComparison.OrdinalIgnoreCase) ? "clustered" : null }
                        .Where(x => x is not null));
                found.Add(new ImportedServer(key, null, Source, note.Length == 0 ? null : note) { Suggested = false });
            }

            // A host seen under differing case keeps only its first row.
            return found
                .GroupBy(s => s.Server, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(s => s.Server, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }, ct);
    }
}
