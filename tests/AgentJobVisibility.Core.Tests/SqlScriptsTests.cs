/*
 * Checks the SQL scripts that SqlScripts serves by file name. Every listed name must resolve and
 * open with a header line naming itself. Some scripts must hold exact marker text. The scripts in
 * ForSourceScripts, which ForSource re-points from the instance msdb to another database, must
 * keep no msdb reference after that rewrite.
 */
using System.Text.RegularExpressions;
using AgentJobVisibility.Core.Msdb;

namespace AgentJobVisibility.Core.Tests;

/// <summary>The embedded scripts the readers load by name.</summary>
public sealed class SqlScriptsTests
{
    /// <summary>
    /// Scripts that query msdb and are re-pointed by ForSource; each must contain "msdb." before
    /// the rewrite and none after it.
    /// </summary>
    private static readonly string[] ForSourceScripts =
    [
        "jobs.sql", "job-steps.sql", "schedules.sql", "history.sql", "running.sql",
        "diag-msdb-counts.sql", "diag-msdb-sessions.sql", "diag-msdb-job-servers.sql", "diag-msdb-history-servers.sql",
    ];

    private static readonly string[] OtherScripts =
    [
        "server.sql", "contained-context.sql", "time-zones.sql", "availability-groups.sql",
        "availability-groups-no-dmv.sql", "listeners.sql", "availability-replicas.sql",
        "availability-replicas-no-dmv.sql", "availability-databases-visible.sql", "database-readable.sql",
        "import-cms-groups.sql", "import-cms-servers.sql", "import-related-servers.sql", "connection-test.sql",
        "diag-session.sql", "diag-connection.sql", "contained-context-none.sql", "diag-availability-groups-2022.sql",
        "diag-availability-groups-2017.sql", "diag-availability-groups.sql", "diag-availability-replicas.sql",
        "diag-replica-states.sql", "diag-listeners.sql", "diag-ag-databases.sql", "diag-system-databases.sql",
        "diag-msdb-permissions.sql",
    ];

    [Fact]
    public void Every_script_resolves_and_opens_with_its_own_name()
    {
        foreach (var name in ForSourceScripts.Concat(OtherScripts))
        {
            var first = SqlScripts.Get(name).Split('\n')[0];
            Assert.StartsWith($"-- {name}: ", first);
            // Keeps "msdb." out of the header, so that any qualified msdb reference sits in the
            // body the re-point test checks.
            Assert.DoesNotContain("msdb.", first);
        }
    }

    [Theory]
    [InlineData("availability-groups.sql", "/*IS_CONTAINED*/ CAST(0 AS bit)")]
    [InlineData("availability-groups-no-dmv.sql", "/*IS_CONTAINED*/ CAST(0 AS bit)")]
    [InlineData("availability-replicas.sql", "/*IS_DISTRIBUTED*/ CAST(0 AS bit)")]
    [InlineData("availability-replicas-no-dmv.sql", "/*IS_DISTRIBUTED*/ CAST(0 AS bit)")]
    [InlineData("import-related-servers.sql", "/*NOT_DISTRIBUTED*/")]
    public void Replacement_markers_stand_verbatim(string name, string marker) =>
        Assert.Contains(marker, SqlScripts.Get(name), StringComparison.Ordinal);

    [Fact]
    public void Re_pointed_scripts_keep_no_reference_to_the_instance_msdb()
    {
        // The third argument is the database the scripts are re-pointed to, which shows up below
        // in brackets as "[AG1_msdb].".
        var source = JobSource.Contained("AG1", Guid.NewGuid(), "AG1_msdb");
        foreach (var name in ForSourceScripts)
        {
            Assert.Contains("msdb.", SqlScripts.Get(name), StringComparison.Ordinal);
            // the first line is the script's own name
            var text = SqlScripts.ForSource(name, source).Split('\n', 2)[1];
            Assert.Contains("[AG1_msdb].", text, StringComparison.Ordinal);
            // The first line is dropped because names such as diag-msdb-counts.sql contain msdb.
            // Once the expected prefixes are removed, the case-insensitive match fails on any
            // remaining or differently cased msdb reference.
            Assert.DoesNotMatch(new Regex("msdb", RegexOptions.IgnoreCase), text.Replace("[AG1_msdb].", ""));
        }
    }
}
