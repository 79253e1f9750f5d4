/*
 * Builds a plain-text diagnostics report from a DiagnosticsInput in a single StringBuilder. Build
 * creates one NameMap and, when anonymising, runs Render twice on it, so the second pass, which is
 * the one returned, finds its placeholders already decided. Render writes the header and the
 * application, settings and workspace sections itself. It hands the replica comparison to Replicas
 * and each detailed server to Connection, Snapshot and Probe, then writes the brief servers and
 * recent events. Names pass through the NameMap before they are written. Tables go through Table,
 * which flattens line breaks and cuts cells to MaxCell characters unless a column is marked wide.
 */
using System.Globalization;
using System.Text;

namespace AgentJobVisibility.Core.Diagnostics;

/// <summary>
/// Renders the diagnostics report: what the application looks like on the outside and what it
/// reads from the servers, in a form that can be pasted into a ticket.
///
/// The report is built from data the application already holds (the last snapshot of each
/// server, the state of the archive, the recent log lines) plus, for every included server,
/// a small set of read-only probe queries executed for the report. It deliberately never
/// contains passwords or connection strings and never job step commands or job history
/// messages (job names are included; they identify the server and the database anyway).
///
/// When <paramref name="anonymise"/> is set, every name that could identify a person or a
/// system — server names, availability group names, database names, job names, user names,
/// message text — is replaced by a placeholder stable within the report (Host1, Host2, …),
/// while lengths, counts, timings and states are kept. The same name always gets the same
/// placeholder, so the relations in the report stay readable.
/// </summary>
public static class DiagnosticsReport
{
    /// <summary>
    /// How many jobs one server reports in the job list. Beyond that the report gives their
    /// number and lists the first ones by scope and name.
    /// </summary>
    public const int MaxJobsPerServer = 400;

    // How long one cell of a table can be. Error texts and warnings are kept in
    // full below their tables; the tables only summarise them.
    private const int MaxCell = 60;

    /// <summary>How many findings one availability group reports at most.</summary>
    public const int MaxFindingsPerGroup = 300;

    /// <summary>
    /// Returns the whole report as one string. The same NameMap instance is used by both passes, so
    /// whatever the first pass recorded in it is still there when the second pass renders.
    /// </summary>
    public static string Build(DiagnosticsInput input, bool anonymise)
    {
        // With anonymise false the map is created disabled; Render then reads names.Enabled to
        // choose the header text.
        var names = new NameMap(anonymise);

        if (anonymise)
        {
            // First pass over every name in the order the report will mention it, and
            // discard what it produced: the sole purpose is to decide the placeholders in
            // that order, independent of where a name first turns up.
            Render(input, names);
        }

        // Without anonymising this is the only pass. With it, this is the second pass, and its
        // output is the one that is kept.
        return Render(input, names);
    }

    /// <summary>
    /// Produces the full text for one pass, in section order. Any change to the order of sections
    /// or of name lookups here also changes the order in which placeholders are handed out.
    /// </summary>
    private static string Render(DiagnosticsInput input, NameMap names)
    {
        var sb = new StringBuilder();
        // Each event server is passed to the map before any section mentions a name.
        foreach (var n in input.EventServers) names.Know(n);
        // The offset is taken for the generation moment itself, so a local daylight-saving shift
        // at that time is reflected. Offset renders it, for example as "+01:00".
        var utcOffset = TimeZoneInfo.Local.GetUtcOffset(input.GeneratedLocal);

        sb.AppendLine("RalteVia Job Timeline diagnostics");
        sb.AppendLine($"Version {input.AppVersion} · generated {Stamp(input.GeneratedLocal)} local (UTC{Offset(utcOffset)}) = {Stamp(input.GeneratedUtc)} UTC");
        sb.AppendLine(names.Enabled
            ? "Names are replaced by placeholders (Host1, AG1, Db1, Job1, Login1, …); the same placeholder is the same name everywhere."
            : "Names are shown as they are on the servers. Use the anonymise option to replace them by placeholders.");
        sb.AppendLine("Never in this report: passwords, connection strings, job step commands, job history messages.");

        Section(sb, "Application");
        var host = new List<KeyValuePair<string, string>>();
        // Empty computer or account names are left out of the list entirely rather than shown as
        // empty values.
        if (input.Computer.Length > 0) host.Add(Pair("this computer", names.Host(input.Computer)));
        if (input.WindowsUser.Length > 0) host.Add(Pair("Windows account", names.Login(input.WindowsUser)));
        // The host pairs come first, followed by the application's own key/value pairs. All of
        // them are aligned on the longest key among them.
        KeyValues(sb, host.Concat(input.Application));

        Section(sb, "Settings");
        KeyValues(sb, input.Settings);

        Section(sb, "Workspace");
        // "With data" counts servers that have a snapshot, whether or not they are included.
        var withData = input.Servers.Count(s => s.Snapshot is not null);
        sb.AppendLine($"  {input.Servers.Count} server(s), {input.Servers.Count(s => s.Included)} included, {withData} with data.");
        // Servers are split on their Brief flag and keep the order they have in input.Servers.
        // That order becomes the order of the detailed sections and of the brief table.
        var detailed = input.Servers.Where(s => !s.Brief).ToList();
        var brief = input.Servers.Where(s => s.Brief).ToList();
        // The explanation of the detail/brief split is printed only when at least one server is
        // brief.
        if (brief.Count > 0)
        {
            sb.AppendLine($"  {detailed.Count} of them are reported in detail and probed: included servers that could not be read or have a note first,");
            sb.AppendLine( "  then servers with availability groups, then the others in the order of the server list. The other");
            sb.AppendLine($"  {brief.Count} follow in one line each under \"Servers in brief\". For the detail of a particular server, include only");
            sb.AppendLine( "  that server (or its group) in the server list and make the report again.");
        }

        // The scope table is skipped when there are no scopes. "-" marks a scope with no
        // availability group and a scope that no other server sees.
        if (input.Scopes.Count > 0)
        {
            sb.AppendLine("  Job scopes and the server each one is read from:");
            Table(sb, new[] { "scope", "availability group", "read by", "also seen by", "jobs", "running" },
                input.Scopes.Select(s => new[]
                {
                    names.Scope(s.Scope), s.GroupName is null ? "-" : names.Ag(s.GroupName), names.Host(s.ReadBy),
                    s.AlsoSeenBy.Count == 0 ? "-" : string.Join(", ", s.AlsoSeenBy.Select(names.Host)),
                    s.Jobs.ToString(CultureInfo.InvariantCulture), s.Running.ToString(CultureInfo.InvariantCulture),
                }));
        }

        // The replica comparison is written before the per-server sections, so group and host
        // placeholders used there are assigned before those sections run.
        Replicas(sb, input.ReplicaComparison, names);

        for (var i = 0; i < detailed.Count; i++)
        {
            var s = detailed[i];
            // Numbering is 1-based over the detailed servers only. For example, the second of five
            // gives "Server 2 of 5 in detail: …", and " in detail" is added only when brief
            // servers exist.
            Section(sb, $"Server {i + 1} of {detailed.Count}{(brief.Count > 0 ? " in detail" : "")}: {names.Host(s.TypedName)}");
            Connection(sb, s, names);
            // A server without a snapshot still gets its connection block and probe; only the
            // snapshot part is replaced by a one-line note.
            if (s.Snapshot is { } snap) Snapshot(sb, s, snap, names);
            else sb.AppendLine().AppendLine("  Nothing was read from this server yet.");
            Probe(sb, s.Probe, names);
        }

        if (brief.Count > 0)
        {
            // The brief table condenses each server into one row. State and last error are cut to
            // their first line here, and the table also shortens long cells.
            Section(sb, $"Servers in brief ({brief.Count})");

            // The logins of these servers get their placeholders in the order the table lists them.
            foreach (var s in brief)
                if (s.UserName.Length > 0) names.Login(s.UserName);

            Table(sb, new[] { "typed name", "included", "state", "instance", "version", "HADR", "scopes", "jobs", "runs", "last full read", "warnings", "last error" },
                brief.Select(s =>
                {
                    // Every column that depends on the snapshot falls back to "-" when nothing was
                    // read. The runs count and last full read come from the server entry itself,
                    // so they still have values.
                    var snap = s.Snapshot;
                    return new[]
                    {
                        names.Host(s.TypedName), YesNo(s.Included), names.Text(FirstLine(s.State)),
                        snap is null ? "-" : names.Host(snap.ServerName),
                        snap?.ProductVersion ?? "-", snap is null ? "-" : YesNo(snap.HadrEnabled),
                        snap is null ? "-" : snap.Scopes.Count().ToString(CultureInfo.InvariantCulture),
                        snap is null ? "-" : snap.Jobs.Count.ToString(CultureInfo.InvariantCulture),
                        s.Runs.Count.ToString(CultureInfo.InvariantCulture),
                        s.LastFullLoad is { } full ? Stamp(full) : "never",
                        (snap?.Warnings.Count ?? 0).ToString(CultureInfo.InvariantCulture),
                        string.IsNullOrEmpty(s.LastError) ? "-" : names.Text(FirstLine(s.LastError!)),
                    };
                }), indent: "  ");
        }

        // The event lines are written as given, each passed through the name map. "(none)" appears
        // only when the list is empty.
        Section(sb, "Recent events");
        if (input.Events.Count == 0) sb.AppendLine("  (none)");
        else sb.AppendLine("  (of routine lines, the same line again about a server or about one server after another, only the latest are shown)");
        foreach (var line in input.Events) sb.Append("  ").AppendLine(names.Text(line));

        return sb.ToString();
    }

    /// <summary>
    /// What the replicas of every availability group amount to: which role each replica
    /// actually has, which replicas were not compared and why, and the finding per job.
    /// Groups are matched by their id, because the id is what ties the replicas of one
    /// group together.
    /// </summary>
    private static void Replicas(StringBuilder sb, IReadOnlyList<GroupComparison> groups, NameMap names)
    {
        // Writes one block per availability group: summary pairs, a replica table, notes, and a
        // findings summary plus table. It returns early, after one line, when there are no groups.
        Section(sb, "Replica comparison");
        if (groups.Count == 0)
        {
            sb.AppendLine("  No included server with data reports an availability group: nothing to compare.");
            return;
        }
        sb.AppendLine("  Per availability group (matched by group id): the instance jobs of its replicas among the included servers,");
        sb.AppendLine("  compared by name. A replica is compared when it is included and its instance jobs were read. In \"copies\": on = the");
        sb.AppendLine("  job is enabled there, off = disabled, - = no job of that name.");

        // All replica names in this section go through this local function, so a replica is always
        // shown by its display name's placeholder.
        string placeOf(GroupReplica r) => names.Host(r.DisplayName);
        foreach (var group in groups)
        {
            // The primary may have its role inferred from the other replicas or may lie outside
            // the workspace, and each case adds its own remark. A missing primary prints
            // "unknown".
            string primary = group.Primary is { } p
                ? placeOf(p) + (p.RoleFromOthers ? " (as the other replicas report)" : "") + (p.InWorkspace ? "" : " (not in the workspace)")
                : "unknown";
            sb.AppendLine();
            // The "N" format prints the group id as 32 hex digits without hyphens, matching the
            // format used in the snapshot section.
            sb.AppendLine($"  {names.Ag(group.Name)}  (group id {group.GroupId:N}{(group.IsContained ? ", contained" : "")})");
            // The contained-jobs entry has three outcomes: a count, "not read" for a contained
            // group whose jobs were not read, or "not a contained group".
            KeyValues(sb, new[]
            {
                Pair("primary", primary),
                Pair("replicas", $"{group.Replicas.Count} listed, {group.Compared.Count()} compared; replica list {(group.ReplicaListKnown ? "read" : "NOT read")}"),
                Pair("jobs inside the group", group.IsContained
                    ? group.ContainedJobsRead ? group.ContainedJobCount.ToString(CultureInfo.InvariantCulture) : "not read"
                    : "not a contained group"),
                Pair("job names compared", $"{group.Jobs.Count} ({group.Jobs.Count(j => j.TargetsGroup)} with a step in a database of the group, {group.Jobs.Count(j => j.Findings.Count == 0)} without a finding)"),
            }, "    ");

            // In the "compared" column the checks run in order: compared (with "(old data)" when
            // its source is stale), then not included, then jobs not read, then a plain "no". The
            // missing and to-enable counts are shown only for compared secondaries.
            Table(sb, new[] { "replica", "listed as", "role", "reported", "availability mode", "failover mode", "takes over", "compared", "jobs", "enabled", "missing", "to enable" },
                group.Replicas.Select(r => new[]
                {
                    placeOf(r), names.Host(r.ServerName),
                    r.Role + (r.RoleFromOthers ? " *" : ""),
                    r.ReportedRole ?? "-",
                    r.AvailabilityMode.ToString(), r.FailoverMode.ToString(),
                    r.IsPrimary ? "-" : r.Takeover.ToString(),
                    r.IsCompared ? "yes" + (r.Source.IsStale ? " (old data)" : "") : !r.InWorkspace ? "no: not included" : !r.JobsRead ? "no: jobs not read" : "no",
                    r.IsCompared ? r.JobCount.ToString(CultureInfo.InvariantCulture) : "-",
                    r.IsCompared ? r.EnabledJobCount.ToString(CultureInfo.InvariantCulture) : "-",
                    r.IsCompared && !r.IsPrimary ? r.MissingJobs.ToString(CultureInfo.InvariantCulture) : "-",
                    r.IsCompared && !r.IsPrimary ? r.JobsToEnable.ToString(CultureInfo.InvariantCulture) : "-",
                }));
            // The footnote for "*" is printed only when some replica's role was inferred.
            if (group.Replicas.Any(r => r.RoleFromOthers)) sb.AppendLine("    * the role follows from what the other replicas report, not from the replica itself");

            // Notes are rendered through Describe with the replica-name function and names.Text,
            // so replica references and free text inside a note are mapped as well.
            sb.AppendLine($"    Notes: {(group.Notes.Count == 0 ? "none" : group.Notes.Count.ToString(CultureInfo.InvariantCulture))}");
            foreach (var note in group.Notes)
                sb.AppendLine($"      - [{note.Severity.ToString().ToLowerInvariant()}] {note.Title}: {note.Describe(placeOf, names.Text)}");

            // The summary groups findings by severity and title, ordering by severity descending
            // and then by count. For example, three findings of one title and two of another, at
            // equal severity, give "5 (3 x … , 2 x …)".
            sb.AppendLine($"    Findings: {(group.Findings.Count == 0 ? "none" : group.Findings.Count.ToString(CultureInfo.InvariantCulture) +
                " (" + string.Join(", ", group.Findings
                    .GroupBy(f => (f.Severity, f.Title))
                    .OrderByDescending(x => x.Key.Severity).ThenByDescending(x => x.Count())
                    .Select(x => $"{x.Count()} x {x.Key.Title} [{x.Key.Severity.ToString().ToLowerInvariant()}]")) + ")")}");
            if (group.Findings.Count > 0)
            {
                // The compared replicas are listed once here because the "copies" cell of every
                // finding row walks the same list.
                var compared = group.Compared.ToList();
                // Only the first MaxFindingsPerGroup findings become rows. wideFrom 4 keeps the
                // replicas, copies and explanation columns unshortened, so each of them stays on
                // one line however long it is.
                Table(sb, new[] { "severity", "finding", "job", "group db", "replicas", "copies", "what it means" },
                    group.Findings.Take(MaxFindingsPerGroup).Select(f => new[]
                    {
                        f.Severity.ToString().ToLowerInvariant(), f.Title, names.Job(f.Job.Name),
                        YesNo(f.Job.TargetsGroup),
                        string.Join(", ", f.Replicas.Select(placeOf)),
                        string.Join(", ", compared.Select(r => placeOf(r) + " " + (f.Job.CopyOn(r) is { } copy ? copy.Job.Enabled ? "on" : "off" : "-"))),
                        f.Describe(placeOf),
                    }), indent: "      ", wideFrom: 4);
                // Findings beyond the cap are reported by count only; for example, 320 findings
                // show 300 rows and "… 20 more finding(s) not shown".
                if (group.Findings.Count > MaxFindingsPerGroup)
                    sb.AppendLine($"      … {group.Findings.Count - MaxFindingsPerGroup} more finding(s) not shown");
            }
        }
    }

    /// <summary>
    /// Writes the connection settings of one server as aligned pairs, followed by any note, last
    /// error and multi-line error detail. The error texts here are complete; the brief table shows
    /// only their first line.
    /// </summary>
    private static void Connection(StringBuilder sb, ServerDiagnostics s, NameMap names)
    {
        sb.AppendLine("  Connection");
        // The user name is a login, not a person, but it is still a name from the
        // customer's environment.
        var login = s.UserName.Length > 0 ? ", login " + names.Login(s.UserName) : "";
        // The timeout is printed in whole seconds as stored. The last refresh adds the last full
        // read and the duration only when each of them is known.
        KeyValues(sb, new[]
        {
            Pair("typed name", names.Host(s.TypedName)),
            Pair("authentication", s.Authentication + login),
            Pair("encrypt / trust certificate", YesNo(s.Encrypt) + " / " + YesNo(s.TrustServerCertificate)),
            Pair("connect timeout", $"{s.ConnectTimeoutSeconds} s"),
            // Fixed by the application rather than typed by anyone, but part of what talks
            // to the server, so part of the record of it.
            Pair("fixed options", "database=master, MultiSubnetFailover=true, ApplicationIntent not set"),
            Pair("included in the views", YesNo(s.Included)),
            Pair("state", names.Text(s.State)),
            Pair("last refresh", s.LastLoaded is { } at
                ? Stamp(at) +
                  (s.LastFullLoad is { } full ? " (last full read " + Stamp(full) + ")" : "") +
                  (s.LastRefreshDuration is { } took ? $", took {took.TotalMilliseconds:0} ms" : "")
                : "never"),
            Pair("time zone override", s.TimeZoneOverride ?? "none"),
        }, "    ");
        // The note and last error lines are written only when they are non-empty, and each is
        // passed through the name map.
        if (!string.IsNullOrEmpty(s.IdentityNote)) sb.AppendLine("    note: " + names.Text(s.IdentityNote!));
        if (!string.IsNullOrEmpty(s.LastError)) sb.AppendLine("    last error: " + names.Text(s.LastError!));
        if (!string.IsNullOrEmpty(s.LastErrorDetail))
        {
            sb.AppendLine("    error detail:");
            // Splitting on '\n' and trimming '\r' handles both LF and CRLF text. Each line is
            // indented and mapped separately.
            foreach (var line in s.LastErrorDetail!.Split('\n')) sb.Append("      ").AppendLine(names.Text(line.TrimEnd('\r')));
        }
    }

    /// <summary>
    /// Writes what the last refresh read for one server: identity, clock, availability groups, job
    /// sources, warnings, job and run counts, runs per executing server, and the capped job list.
    /// The job list is skipped when the snapshot has no jobs.
    /// </summary>
    private static void Snapshot(StringBuilder sb, ServerDiagnostics s, ServerSnapshot snap, NameMap names)
    {
        sb.AppendLine().AppendLine("  What the app read at its last refresh");
        // Both identity names go through names.Host, so a difference between them stays visible as
        // two different placeholders.
        KeyValues(sb, new[]
        {
            Pair("instance identity",
                $"SERVERPROPERTY('ServerName') = {names.Host(snap.ServerName)}; " +
                $"@@SERVERNAME = {names.Host(snap.AgentServerName)}"),
            Pair("session context", snap.ContainedGroupId is { } containedId
                ? $"inside the contained availability group {names.Ag(snap.ContainedGroup)} (group id {containedId:N}): msdb is the group's msdb here"
                : "instance (not inside a contained availability group)"),
            Pair("version", snap.ProductVersion + ", " + snap.Edition),
            Pair("HADR enabled", YesNo(snap.HadrEnabled)),
            Pair("server clock", $"{Stamp(snap.ServerNow)} (UTC{Offset(snap.UtcOffset)}), skew against this computer {snap.ClockSkew.TotalSeconds.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture)} s"),
            Pair("time zone used", $"{s.ClockDescription ?? "-"}; {snap.TimeZoneCandidates.Count} candidate zone(s) for this offset"),
        }, "    ");

        // The group table appears only when at least one group was read; otherwise the count line
        // says "none read".
        sb.AppendLine($"    Availability groups: {(snap.AvailabilityGroups.Count == 0 ? "none read" : snap.AvailabilityGroups.Count.ToString(CultureInfo.InvariantCulture))}");
        if (snap.AvailabilityGroups.Count > 0)
        {
            // wideFrom 6 leaves the replicas, primary and distributed columns unshortened, so a
            // long replica list is not cut.
            Table(sb, new[] { "availability group", "group id", "contained", "local role", "databases", "listeners", "replicas listed", "primary as seen here", "distributed" },
                snap.AvailabilityGroups.Select(a => new[]
                {
                    names.Ag(a.Name), a.GroupId?.ToString("N") ?? "-", YesNo(a.IsContained), a.LocalRole ?? "unknown",
                    a.Databases.Count.ToString(CultureInfo.InvariantCulture),
                    a.Listeners.Count == 0 ? "-" : string.Join(", ", a.Listeners.Select(names.Host)),
                    a.Replicas.Count == 0 ? "-" : string.Join(", ", a.Replicas.Select(r => names.Host(r.ServerName))),
                    a.PrimaryReplica is { Length: > 0 } p ? names.Host(p) : "-", YesNo(a.IsDistributed),
                }), indent: "      ", wideFrom: 6);
            // A replica listing error is printed in full under the table.
            if (!string.IsNullOrEmpty(snap.ReplicaListError))
                sb.AppendLine("      the replicas could not be listed: " + names.Text(snap.ReplicaListError!));
        }

        sb.AppendLine("    Job sources:");
        // There is one row per job source. Run counts match the source database without regard to
        // case, and the history, instance id and pending-step cells show "-" when the dictionaries
        // have no entry for that database.
        Table(sb, new[] { "database", "key in job keys", "availability group", "scope", "status", "jobs", "msdb runs", "running", "oldest msdb history", "last instance_id", "pending step rows" },
            snap.Sources.Select(src =>
            {
                // The scope shown depends on the server name the snapshot read, which is passed to
                // ScopeFor.
                var scope = src.ScopeFor(snap.ServerName);
                return new[]
                {
                    names.Database(src.QueryDatabase), src.QueryDatabase.Equals(src.Database, StringComparison.OrdinalIgnoreCase) ? "-" : names.Database(src.Database),
                    src.AvailabilityGroup is null ? "-" : names.Ag(src.AvailabilityGroup), names.Scope(scope),
                    snap.FailedSources.Contains(src.Database) ? "FAILED" : "loaded",
                    snap.Jobs.Count(j => j.Source == src).ToString(CultureInfo.InvariantCulture),
                    snap.Runs.Count(r => r.SourceDatabase.Equals(src.Database, StringComparison.OrdinalIgnoreCase)).ToString(CultureInfo.InvariantCulture),
                    snap.Running.Count(r => r.SourceDatabase.Equals(src.Database, StringComparison.OrdinalIgnoreCase)).ToString(CultureInfo.InvariantCulture),
                    snap.OldestMsdbHistory.TryGetValue(src.Database, out var oldest) ? Stamp(oldest) : "-",
                    snap.LastInstanceId.TryGetValue(src.Database, out var id) ? id.ToString(CultureInfo.InvariantCulture) : "-",
                    snap.PendingSteps.TryGetValue(src.Database, out var p) ? p.Sum(x => x.Value.Count).ToString(CultureInfo.InvariantCulture) : "-",
                };
            }), indent: "      ");

        // Warnings are listed in full, one per line, after their count.
        sb.AppendLine($"    Warnings: {(snap.Warnings.Count == 0 ? "none" : snap.Warnings.Count.ToString(CultureInfo.InvariantCulture))}");
        foreach (var w in snap.Warnings) sb.Append("      - ").AppendLine(names.Text(w));

        var jobs = snap.Jobs;
        // The counts are computed over all jobs in the snapshot, not only the ones shown in the
        // capped list below.
        sb.AppendLine($"    Jobs: {jobs.Count} ({jobs.Count(j => j.Enabled)} enabled, {jobs.Count(j => j.HasActiveSchedule)} with an active schedule)");
        // Job kinds are listed in ascending key order with their counts.
        sb.AppendLine("      by kind: " + string.Join(", ", jobs.GroupBy(j => j.Kind).OrderBy(g => g.Key).Select(g => $"{g.Key} {g.Count()}")));
        sb.AppendLine($"      availability groups: {jobs.Count(j => j.IsAgAware)} AG-aware, {jobs.Count(j => j.TargetAvailabilityGroups.Count > 0)} targeting an AG, {jobs.Count(j => j.Source.IsContainedAg)} in a contained AG, {jobs.Count(j => !j.RunsOnThisReplica)} not doing their work on this replica");

        // The first count is msdb history from the snapshot, while the archive figures and
        // baselines come from the server entry. Because of that, the two run counts can differ.
        sb.AppendLine($"    Runs: {snap.Runs.Count} in msdb history; {s.Runs.Count} with the local archive ({s.ArchivedOnlyRuns} only in the archive); {s.Baselines.Count(b => b.Value.HasBaseline)} job(s) with a duration baseline");

        // The server that actually executed each run, as the instance that ran the job
        // recorded it (sysjobhistory.server).
        var queried = snap.Sources.GroupBy(x => x.Database, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().QueryDatabase, StringComparer.OrdinalIgnoreCase);
        // Each run's source database is mapped to the database it was queried through, falling
        // back to the source database when there is no mapping. Runs are then grouped by that
        // database and the executing server, ordered by database and then by run count, largest
        // first.
        var executed = snap.Runs
            .GroupBy(r => (Queried: queried.GetValueOrDefault(r.SourceDatabase, r.SourceDatabase), r.ExecutedOn))
            .OrderBy(g => g.Key.Queried).ThenByDescending(g => g.Count())
            .ToList();
        // The executed-on table is skipped when the snapshot holds no runs.
        if (executed.Count > 0)
        {
            sb.AppendLine("    msdb runs by the server that executed them (sysjobhistory.server):");
            Table(sb, new[] { "source database", "executed on", "runs", "first", "last" },
                executed.Select(g => new[]
                {
                    names.Database(g.Key.Queried), g.Key.ExecutedOn.Length == 0 ? "(empty)" : names.Host(g.Key.ExecutedOn),
                    g.Count().ToString(CultureInfo.InvariantCulture),
                    Stamp(g.Min(r => r.Start)), Stamp(g.Max(r => r.Start)),
                }), indent: "      ");
        }

        if (jobs.Count == 0) return;

        // Runs are taken from the server entry, which also includes archived runs, and grouped by
        // job key so each row can find its own runs.
        var runsByJob = s.Runs.GroupBy(r => r.Key).ToDictionary(g => g.Key, g => g.ToList());
        // Ordered by scope, then by job name.
        var shown = jobs.OrderBy(j => j.Server, StringComparer.OrdinalIgnoreCase).ThenBy(j => j.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxJobsPerServer).ToList();
        // The header tells how many jobs were shown when the cap applies; for example, 523 jobs
        // give "(first 400 of 523)".
        sb.AppendLine($"    Job list{(jobs.Count > shown.Count ? $" (first {shown.Count} of {jobs.Count})" : "")}; a * after the median means it ignores the seconds-long runs on a secondary:");
        Table(sb, new[] { "scope", "job", "on", "kind", "AG-aware", "primary guard", "target AGs", "works here", "schedules", "next run", "runs", "last run", "outcome", "median", "executed on" },
            shown.Select(j =>
            {
                // A job with no runs leaves runs null, which is why the cells below fall back to
                // 0, "-" or no executed-on value.
                runsByJob.TryGetValue(j.Key, out var runs);
                var last = runs?.MaxBy(r => r.Start);
                s.Baselines.TryGetValue(j.Key, out var baseline);
                // Up to three servers that executed the job's runs.
                var executed = runs?.Select(r => r.ExecutedOn).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(3)
                    .Select(names.Host).ToList();
                return new[]
                {
                    names.Scope(j.Server), names.Job(j.Name), YesNo(j.Enabled), j.Kind.ToString(), YesNo(j.IsAgAware), YesNo(j.HasPrimaryGuard),
                    j.TargetAvailabilityGroups.Count == 0 ? "-" : string.Join(", ", j.TargetAvailabilityGroups.Select(names.Ag)),
                    YesNo(j.RunsOnThisReplica),
                    $"{j.Schedules.Count(x => x.Enabled)}/{j.Schedules.Count}",
                    j.NextRunAfter(snap.ServerNow) is { } next ? Stamp(next) : "-",
                    (runs?.Count ?? 0).ToString(CultureInfo.InvariantCulture),
                    last is null ? "-" : Stamp(last.Start),
                    last is null ? "-" : last.Outcome.ToString(),
                    baseline is { HasBaseline: true } b ? ScheduleDescriber.Duration(b.Median) + (b.ActiveReplicaRunsOnly ? " *" : "") : "-",
                    executed is null || executed.Count == 0 ? "-" : string.Join(", ", executed),
                };
            }), indent: "      ");
    }

    /// <summary>
    /// The live probe queries this report ran on the server for itself, independent of what
    /// the app had cached. A failing query is a finding in itself (it usually means a
    /// permission is missing or an object is absent in that database).
    /// </summary>
    private static void Probe(StringBuilder sb, ServerProbe? probe, NameMap names)
    {
        // Writes the live probe results for one server. It returns early when the probe was not
        // run or the connection failed, and in that case prints the connect time and the full
        // error.
        sb.AppendLine().AppendLine("  Live probe (read-only queries run for this report)");
        if (probe is null)
        {
            sb.AppendLine("    not run");
            return;
        }
        if (probe.ConnectError is { } err)
        {
            sb.AppendLine($"    could not connect ({probe.ConnectTime.TotalMilliseconds:0} ms):");
            foreach (var line in err.Split('\n')) sb.Append("      ").AppendLine(names.Text(line.TrimEnd('\r')));
            return;
        }
        sb.AppendLine($"    connected in {probe.ConnectTime.TotalMilliseconds:0} ms");
        foreach (var r in probe.Results)
        {
            // Probe queries tied to a database show which one in their heading.
            var db = r.Database is null ? "" : " of " + names.Database(r.Database);
            sb.AppendLine().AppendLine($"    [{r.Name}{db}]  {r.Script}, {r.Elapsed.TotalMilliseconds:0} ms");
            foreach (var n in r.Notes) sb.Append("      note: ").AppendLine(names.Text(n));
            // Each result shows exactly one outcome: the error, "(no rows)", or the rows
            // themselves.
            if (r.Error is not null) sb.Append("      FAILED: ").AppendLine(names.Text(r.Error));
            else if (r.Rows.Count == 0) sb.AppendLine("      (no rows)");
            else
            {
                // A single row of many named columns (the availability group search) is
                // easier to read one per line than as a one-line table.
                if (r.Rows.Count == 1 && r.Columns.Count > 5)
                    KeyValues(sb, r.Columns.Select((c, i) => Pair(c, names.Column(c, r.Rows[0][i]))), "      ");
                else
                    Table(sb, r.Columns, r.Rows.Select(row => row.Select((v, i) => names.Column(r.Columns[i], v)).ToArray()), indent: "      ", wideFrom: int.MaxValue);
                // Only the rows that were kept are printed; the rest are counted. For example,
                // TotalRows 250 with 50 kept prints "… 200 more row(s) not shown".
                if (r.TotalRows > r.Rows.Count) sb.AppendLine($"      … {r.TotalRows - r.Rows.Count} more row(s) not shown");
            }
        }
    }

    /// <summary>
    /// A blank line always precedes a section heading, which separates it from the text before it.
    /// </summary>
    private static void Section(StringBuilder sb, string title) => sb.AppendLine().AppendLine($"== {title} ==");

    /// <summary>
    /// Returns the text up to the first CR or LF; for example, "a\r\nb" gives "a". Text without a
    /// line break is returned unchanged.
    /// </summary>
    private static string FirstLine(string text)
    {
        var end = text.IndexOfAny(new[] { '\r', '\n' });
        return end >= 0 ? text.Substring(0, end) : text;
    }

    private static KeyValuePair<string, string> Pair(string key, string value) => new(key, value);

    /// <summary>
    /// Aligns the values by padding every key to the longest key in the list; for example,
    /// "primary" and "replicas" give "primary  : …" and "replicas : …". An empty list writes
    /// nothing.
    /// </summary>
    private static void KeyValues(StringBuilder sb, IEnumerable<KeyValuePair<string, string>> pairs, string indent = "  ")
    {
        var list = pairs.ToList();
        if (list.Count == 0) return;
        var width = list.Max(p => p.Key.Length);
        foreach (var (key, value) in list) sb.Append(indent).Append(key.PadRight(width)).Append(" : ").AppendLine(value);
    }

    /// <summary>
    /// A plain text table: columns padded to the widest entry, long cells cut off so the
    /// report stays readable (the full value is always printed where it matters, e.g. errors).
    /// </summary>
    private static void Table(StringBuilder sb, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows, string indent = "    ", int wideFrom = int.MaxValue)
    {
        // Rows are materialised once because the width pass and the writing pass both walk them.
        // Columns at or after wideFrom are only flattened, while earlier ones are also cut to
        // MaxCell.
        var cells = rows.Select(r => r.Select((v, i) => i >= wideFrom ? Flat(v) : Cell(v)).ToArray()).ToList();
        // A column's width is its longest cell or its header, whichever is greater. Columns are
        // counted from the headers, so cells beyond the last header are never written.
        var widths = headers.Select((h, i) => Math.Max(h.Length, cells.Count == 0 ? 0 : cells.Max(r => i < r.Length ? r[i].Length : 0))).ToArray();

        void Line(IReadOnlyList<string> values)
        {
            sb.Append(indent);
            for (var i = 0; i < widths.Length; i++)
            {
                // A row shorter than the headers is padded with empty cells.
                var v = i < values.Count ? values[i] : "";
                // Every column except the last is padded to its width plus two spaces, so lines
                // carry no trailing padding.
                sb.Append(i == widths.Length - 1 ? v : v.PadRight(widths[i] + 2));
            }
            sb.AppendLine();
        }

        Line(headers);
        // The dashed rule under the headers is exactly as wide as each column.
        Line(widths.Select(w => new string('-', w)).ToArray());
        foreach (var r in cells) Line(r);
    }

    /// <summary>
    /// Flattens the value, then cuts it when it is longer than MaxCell. For example, a 75-character
    /// value becomes its first 59 characters plus "…", 60 in all.
    /// </summary>
    private static string Cell(string value)
    {
        var v = Flat(value);
        return v.Length > MaxCell ? v[..(MaxCell - 1)] + "…" : v;
    }

    /// <summary>
    /// Replaces CR and LF with spaces one for one, so the length is unchanged and a cell stays on
    /// one line.
    /// </summary>
    private static string Flat(string value) => value.Replace('\r', ' ').Replace('\n', ' ');

    /// <summary>
    /// Uses the invariant culture with a 24-hour clock and no zone marker. Callers state local or
    /// UTC in the text around it.
    /// </summary>
    private static string Stamp(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// The sign is chosen separately and the magnitude is formatted as hours and minutes; for
    /// example, minus three and a half hours gives "-03:30", and zero gives "+00:00".
    /// </summary>
    private static string Offset(TimeSpan o) => (o < TimeSpan.Zero ? "-" : "+") + o.Duration().ToString(@"hh\:mm", CultureInfo.InvariantCulture);

    private static string YesNo(bool value) => value ? "yes" : "no";
}
