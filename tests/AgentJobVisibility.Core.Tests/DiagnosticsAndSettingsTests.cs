/*
 * Builds a diagnostics report over two servers that share one availability group. It checks that
 * anonymising swaps every real name for a placeholder that stays the same wherever the name
 * appears, and that a plain report keeps the names. It also checks how the settings file is copied
 * from an earlier folder into the current one. The two servers share a login, a group, a replica
 * list and a job name, so a report that maps one name two ways, or lets one through, fails the
 * name checks.
 */
using System.Text.RegularExpressions;
using AgentJobVisibility.Core.Diagnostics;

namespace AgentJobVisibility.Core.Tests;

/// <summary>The diagnostics report the settings page saves and copies, and where the settings file is carried from.</summary>
public sealed class DiagnosticsAndSettingsTests
{
    /// <summary>
    /// These are all the identifying values put into the input below. The anonymised report must
    /// contain none of them in any letter case, and the plain report must contain all of them.
    /// </summary>
    private static readonly string[] RealNames = ["PAYSQL01", "PAYSQL02", "PayrollAG", "payroll_reader", "DESK-42", "jdoe", "Payroll nightly load", "corp.example"];

    private static DiagnosticsInput TwoServers()
    {
        // Using one group id on both servers makes both snapshots describe the same group.
        var group = Guid.NewGuid();
        var input = new DiagnosticsInput { AppVersion = "1.2.3", Computer = "DESK-42", WindowsUser = "CORP\\jdoe" };
        foreach (var name in new[] { "PAYSQL01", "PAYSQL02" })
        {
            var snapshot = new ServerSnapshot { ServerName = name, AgentServerName = name, HadrEnabled = true, ProductVersion = "16.0.4135.4" };
            // Only the first server reports itself as primary, and both list the same two
            // replicas. So the group appears once per server with the same replica names.
            var ag = new AvailabilityGroupInfo { Name = "PayrollAG", GroupId = group, LocalRole = name == "PAYSQL01" ? "PRIMARY" : "SECONDARY", PrimaryReplica = "PAYSQL01" };
            ag.Replicas.Add(new AvailabilityReplicaInfo { ServerName = "PAYSQL01" });
            ag.Replicas.Add(new AvailabilityReplicaInfo { ServerName = "PAYSQL02" });
            snapshot.AvailabilityGroups.Add(ag);
            snapshot.Sources.Add(JobSource.Instance);
            snapshot.Jobs.Add(new AgentJob { Server = name, Name = "Payroll nightly load", Enabled = true, JobId = Guid.NewGuid() });
            // The typed name adds a domain suffix to the lower-cased server name, so the report
            // has to map a host and its domain separately.
            input.Servers.Add(new ServerDiagnostics
            {
                TypedName = name.ToLowerInvariant() + ".corp.example", Authentication = "SQL Server authentication",
                UserName = "payroll_reader", Included = true, State = "Read", Snapshot = snapshot,
            });
        }
        return input;
    }

    [Fact]
    public void An_anonymised_report_replaces_every_name_the_same_way_wherever_it_appears()
    {
        var input = TwoServers();
        // A contained session keys its jobs under the group's msdb, not the msdb it queries.
        input.Servers[0].Snapshot!.Sources.Add(JobSource.Contained("PayrollAG", null, "msdb"));
        var report = DiagnosticsReport.Build(input, anonymise: true);

        foreach (var name in RealNames)
            Assert.DoesNotContain(name, report, StringComparison.OrdinalIgnoreCase);
        // The first server is Host2 in its heading, its identity, both replica lists and as the primary.
        Assert.Contains("Server 1 of 2: Host2.<domain>", report);
        Assert.Contains("SERVERPROPERTY('ServerName') = Host2; @@SERVERNAME = Host2", report);
        // There is one match per server: the group placeholder, both replicas in order, then the
        // primary.
        Assert.Equal(2, Regex.Matches(report, @"AG1 .* Host2, Host3 +Host2 ").Count);
        // Both servers use the same login, so it maps to one placeholder, which appears once per
        // server.
        Assert.Equal(2, Regex.Matches(report, "login Login2").Count);
        // The computer's name takes Host1, which is why the servers' placeholders start at Host2.
        Assert.Contains("this computer   : Host1", report);

        // A contained group's two databases, met before the group's name, stay one group.
        var names = new NameMap(enabled: true);
        Assert.Equal(["Db1_msdb", "Db1_master"], new[] { names.Database("SalesAG_msdb"), names.Database("SalesAG_master") });
    }

    [Fact]
    public void A_plain_report_shows_the_names()
    {
        var report = DiagnosticsReport.Build(TwoServers(), anonymise: false);

        foreach (var name in RealNames)
            Assert.Contains(name, report, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void The_settings_file_is_carried_from_the_earlier_folder_once_and_never_over_an_existing_one()
    {
        var root = Directory.CreateTempSubdirectory("ajv-settings-").FullName;
        try
        {
            var earlier = Path.Combine(root, "earlier");
            var folder = Path.Combine(root, "now");
            Directory.CreateDirectory(earlier);
            File.WriteAllText(Path.Combine(earlier, SettingsCarryOver.FileName), "{\"theme\":\"Dark\"}");

            // With no custom folder, the current folder is used and the file is copied into it
            // from the earlier one. The earlier copy stays in place.
            Assert.Equal(folder, SettingsCarryOver.ResolveFolder(null, folder, earlier, out var carried));
            Assert.True(carried);
            Assert.Equal("{\"theme\":\"Dark\"}", File.ReadAllText(Path.Combine(folder, SettingsCarryOver.FileName)));
            Assert.True(File.Exists(Path.Combine(earlier, SettingsCarryOver.FileName)));

            File.WriteAllText(Path.Combine(folder, SettingsCarryOver.FileName), "{\"theme\":\"Light\"}");
            File.WriteAllText(Path.Combine(earlier, SettingsCarryOver.FileName), "{\"theme\":\"System\"}");
            // A file already in the current folder is kept, even when the earlier folder holds a
            // different one, and CopyOnce reports false.
            Assert.False(SettingsCarryOver.CopyOnce(folder, earlier));
            Assert.Equal("{\"theme\":\"Light\"}", File.ReadAllText(Path.Combine(folder, SettingsCarryOver.FileName)));

            // A custom folder is returned as given, and nothing is carried.
            Assert.Equal("custom", SettingsCarryOver.ResolveFolder("custom", folder, earlier, out carried));
            Assert.False(carried);
        }
        finally
        {
            // Deleting the whole temporary root removes both folders, even when an assertion has
            // failed.
            Directory.Delete(root, recursive: true);
        }
    }
}
