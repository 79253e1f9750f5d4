using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;

namespace AgentJobVisibility.Core.Msdb;

/// <summary>
/// Reads the jobs, schedules, history and running jobs out of msdb - the instance's own
/// and those of the contained availability groups - into a <see cref="ServerSnapshot"/>.
/// </summary>
public sealed class AgentReader
{
    private readonly string _connectionString;
    private readonly ReaderOptions _options;

    /// <summary>
    /// Prefix of the placeholder name given to a contained availability group whose name
    /// this login cannot see.
    /// </summary>
    private const string HiddenGroupPrefix = "group-";

    /// <summary>
    /// Warning prefix for a failed replica listing; a poll does not carry warnings with
    /// this prefix over from the previous round.
    /// </summary>
    private const string ReplicaListWarning = "The replicas of the availability groups could not be listed";

    private int _commandTimeout = 120;

    public AgentReader(string connectionString, ReaderOptions? options = null)
    {
        _connectionString = connectionString;
        _options = options ?? new ReaderOptions();
    }

    public async Task<ServerSnapshot> LoadAsync(ServerSnapshot? previous = null, CancellationToken ct = default)
    {
        // One connection serves every source of the round; a source failure is absorbed only while
        // this connection stays open.
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        // Set per round: a full read uses CommandTimeoutSeconds and a poll uses
        // PollCommandTimeoutSeconds. A poll that falls back to LoadAsync switches to the full-read
        // value. Command reads the field each time it makes a command.
        _commandTimeout = _options.CommandTimeoutSeconds;

        var (snapshot, capabilities) = await ReadServerAsync(conn, ct);
        snapshot.IsFullRead = true;

        await ReadContainedContextAsync(conn, snapshot, capabilities, ct);
        await ReadTimeZonesAsync(conn, snapshot, ct);

        if (snapshot.HadrEnabled)
            await LoadAvailabilityGroupsAsync(conn, snapshot, capabilities, ct);

        // First test hook run: after the groups are read, before the sources are chosen from them.
        _options.DressSnapshotForTests?.Invoke(snapshot);

        // Everything above is instance-wide - only the choice of sources depends on
        // whether this connection runs inside a contained availability group
        if (snapshot.ContainedGroupId is { } groupId)
        {
            // The name comes from the session, else from the listed groups by id, else from the
            // placeholder. For example, id 0f8fad5b-d9cb-469f-a165-70867728950e gives
            // group-0f8fad5b.
            var groupName = ContainedGroupName(snapshot, groupId);
            // A group whose name this login cannot see gets the placeholder name; its jobs
            // are still read, and the user is told why.
            if (snapshot.ContainedGroup == null && groupName.StartsWith(HiddenGroupPrefix, StringComparison.Ordinal))
                snapshot.Warnings.Add("The name and the replica roles of this contained availability group are hidden from this login; its jobs are read. Grant the login VIEW ANY DEFINITION inside the group to show the name.");
            snapshot.ContainedGroup = groupName;
            // Inside the group, msdb is the group's own msdb
            snapshot.Sources.Add(JobSource.Contained(groupName, groupId, _options.InstanceMsdbOverride is { Length: > 0 } groupMsdb ? groupMsdb : "msdb"));
        }
        else
        {
            snapshot.Sources.Add(_options.InstanceMsdbOverride is { Length: > 0 } instanceMsdb
                ? new JobSource(instanceMsdb, null, null)
                : JobSource.Instance);
            foreach (var ag in snapshot.AvailabilityGroups.Where(a => a.IsContained))
            {
                // A contained group's msdb is the database named after the group with _msdb
                // appended, e.g. Sales gives Sales_msdb. AvailabilityGroupsChangedAsync checks the
                // same name on every poll.
                var database = ag.Name + "_msdb";
                if (await IsReadableDatabaseAsync(conn, database, ct))
                    snapshot.Sources.Add(JobSource.Contained(ag.Name, ag.GroupId, database));
                else
                {
                    var warning = $"Contained availability group {ag.Name}: its msdb ({database}) is not readable on this replica ({ag.RoleDisplay}), so its jobs are not shown from this server. Add the replica where it is readable (the primary), or the group's listener.";
                    snapshot.Warnings.Add(warning);
                    // Scope is the key of this contained group's jobs
                    snapshot.UnreadableGroupScopes[ag.Scope] = warning;
                }
            }
        }

        // The previous snapshot's history is only carried over for the same workspace
        ServerSnapshot? carry = previous is not null && string.Equals(previous.WorkspaceIdentity, snapshot.WorkspaceIdentity, StringComparison.OrdinalIgnoreCase) ? previous : null;
        (string Message, SqlException Exception)? firstFailure = null;
        foreach (var source in snapshot.Sources)
        {
            try
            {
                await LoadSourceAsync(conn, snapshot, source, carry, ct);
            }
            catch (SqlException ex) when (ConnectionStillUsable(ex, conn, ct))
            {
                // One source failed while the connection is still usable: its partial data
                // is dropped and the other sources are still read. A connection the driver
                // killed (class 20 and above) or a cancelled read ends the whole read instead
                var message = $"{source.DisplayName} ({source.QueryDatabase}): {Explain(ex)}";
                snapshot.Warnings.Add(message);
                firstFailure ??= (message, ex);
                // Recorded by database; PollAsync skips these sources until the next full read
                // tries them again.
                snapshot.FailedSources.Add(source.Database);
                snapshot.Jobs.RemoveAll(j => j.Source == source);
                // Runs and running jobs match by database name ignoring case, and jobs match by
                // their source.
                snapshot.Runs.RemoveAll(r => r.SourceDatabase.Equals(source.Database, StringComparison.OrdinalIgnoreCase));
                snapshot.Running.RemoveAll(r => r.SourceDatabase.Equals(source.Database, StringComparison.OrdinalIgnoreCase));
                snapshot.OldestMsdbHistory.Remove(source.Database);
                snapshot.PendingSteps.Remove(source.Database);
                snapshot.CappedSources.Remove(source.Database);
            }
        }
        // Thrown only when the previous snapshot had loaded scopes and this one has none. A first
        // read with every source failing, or one with no previous snapshot, returns a snapshot
        // with warnings.
        if (firstFailure is { } failure)
        {
            // The previous snapshot had data but this read lost every source: fail rather
            // than hand over an empty snapshot
            if (carry is not null && carry.LoadedScopes.Any() && !snapshot.LoadedScopes.Any())
                throw new InvalidOperationException(failure.Message, failure.Exception);
        }
        // Second test hook run: after all sources are loaded, before the jobs are tagged.
        _options.DressSnapshotForTests?.Invoke(snapshot);

        // Tagging runs after every source is loaded, so the duration test sees the runs of all
        // sources.
        TagAvailabilityGroupJobs(snapshot);
        return snapshot;
    }

    public async Task<ServerSnapshot> PollAsync(ServerSnapshot previous, CancellationToken ct = default)
    {
        await using var conn = new SqlConnection(_connectionString);
        await conn.OpenAsync(ct);
        _commandTimeout = _options.PollCommandTimeoutSeconds;

        var (snapshot, capabilities) = await ReadServerAsync(conn, ct);

        // The containing group is re-checked every round: groups get added and deleted while you watch
        await ReadContainedContextAsync(conn, snapshot, capabilities, ct);
        if (!string.Equals(previous.WorkspaceIdentity, snapshot.WorkspaceIdentity, StringComparison.OrdinalIgnoreCase))
        {
            // A different workspace: nothing of the previous snapshot can be carried over
            return await LoadAsync(null, ct);
        }

        // Time zones are not re-read in a poll; the list of the previous round stands.
        snapshot.TimeZoneCandidates.AddRange(previous.TimeZoneCandidates);

        // Roles and replicas change during a session (a contained group is promoted on
        // failover) - re-read every round.
        if (snapshot.HadrEnabled)
            await LoadAvailabilityGroupsAsync(conn, snapshot, capabilities, ct, previous);

        // Runs before the comparison below, so groups dressed here take part in it.
        _options.DressSnapshotForTests?.Invoke(snapshot);
        // A changed group set or role changes the sources: read everything again
        if (await AvailabilityGroupsChangedAsync(conn, previous, snapshot, ct))
            return await LoadAsync(previous, ct);

        // From here on, the sources, jobs, runs and history cursors are the previous round's. Only
        // the server values, the groups, this round's warnings and the running jobs are new.
        snapshot.ContainedGroup = previous.ContainedGroup;
        snapshot.Sources.AddRange(previous.Sources);

        // Sources that failed last round stay failed until the next full read
        foreach (var failed in previous.FailedSources)
            snapshot.FailedSources.Add(failed);

        // The job definitions are carried over from the previous round
        snapshot.Jobs.AddRange(previous.Jobs.Select(j => j.Clone()));
        // Assigned, not copied: this snapshot and the previous one now share one list. A poll
        // reads no history, so the runs stay as the last full read left them.
        snapshot.Runs = previous.Runs;

        // Warnings of this round stay; the previous round's carry over, except those about
        // running jobs and replica listings, which this round raises again if still true
        var added = snapshot.Warnings.ToHashSet(StringComparer.Ordinal);
        // Both excluded kinds are raised anew: replica warnings by LoadAvailabilityGroupsAsync
        // above, running-job warnings by the loop below. A previous warning equal to one already
        // added this round is not added twice.
        snapshot.Warnings.AddRange(previous.Warnings.Where(w =>
            !added.Contains(w)
            && !w.StartsWith("Running jobs", StringComparison.Ordinal)
            && !w.StartsWith(ReplicaListWarning, StringComparison.Ordinal)));
        // The readability of the contained groups' msdb was just found unchanged, so last round's
        // unreadable scopes still hold.
        foreach (var unreadable in previous.UnreadableGroupScopes)
            snapshot.UnreadableGroupScopes[unreadable.Key] = unreadable.Value;

        foreach (var oldest in previous.OldestMsdbHistory)
            snapshot.OldestMsdbHistory[oldest.Key] = oldest.Value;
        // Carried so that a later LoadAsync given this snapshot as previous can still continue
        // history from these cursors, since CarriesHistory requires LastInstanceId.
        foreach (var cursor in previous.LastInstanceId)
            snapshot.LastInstanceId[cursor.Key] = cursor.Value;
        foreach (var window in previous.HistoryFromDate)
            snapshot.HistoryFromDate[window.Key] = window.Value;
        foreach (var cap in previous.CappedSources)
            snapshot.CappedSources[cap.Key] = cap.Value;
        foreach (var pending in previous.PendingSteps)
            snapshot.PendingSteps[pending.Key] = pending.Value;

        // Running jobs are read anew every round
        var jobsBySource = snapshot.Jobs.GroupBy(j => j.Source.Database, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToDictionary(j => j.JobId), StringComparer.OrdinalIgnoreCase);
        foreach (var source in snapshot.Sources)
        {
            // Failed sources stay skipped until the next full read.
            if (snapshot.FailedSources.Contains(source.Database)) continue;
            // A source without jobs gets an empty map; its running rows are then named by job id.
            jobsBySource.TryGetValue(source.Database, out var sourceJobs);
            await ReadRunningAsync(conn, snapshot, source, sourceJobs ?? new(), ct);
        }
        _options.DressSnapshotForTests?.Invoke(snapshot);

        TagAvailabilityGroupJobs(snapshot);
        return snapshot;
    }

    // ----- server and availability groups

    private async Task<(ServerSnapshot Snapshot, Capabilities Capabilities)> ReadServerAsync(SqlConnection conn, CancellationToken ct)
    {
        await using var cmd = Command(conn, SqlScripts.Get("server.sql"));
        await using var r = await cmd.ExecuteReaderAsync(ct);
        await r.ReadAsync(ct);
        // A NULL server name falls back to the connection's data source. Columns 5 to 8 are read
        // without a NULL check, so server.sql must always fill them.
        var snapshot = new ServerSnapshot
        {
            ServerName = _options.ServerNameForTests
                ?? (r.IsDBNull(0) ? conn.DataSource : r.GetString(0)),
            AgentServerName = r.IsDBNull(1) ? "" : r.GetString(1),
            ProductVersion = r.IsDBNull(2) ? "" : r.GetString(2),
            Edition = r.IsDBNull(3) ? "" : r.GetString(3),
            HadrEnabled = !r.IsDBNull(4) && r.GetInt32(4) == 1,
            ServerNow = r.GetDateTime(5),
            ServerUtcNow = r.GetDateTime(6),
            UtcOffset = TimeSpan.FromMinutes(r.GetInt32(7)),
            LoadedAtUtc = DateTime.UtcNow,
            ClientNowAtLoad = DateTime.Now,
        };
        // Contained groups count as supported when column 8 is 1 or the major version is 16 or
        // above, e.g. 16.0.x gives 16.
        var capabilities = new Capabilities(r.GetInt32(8) == 1 || MajorVersion(snapshot.ProductVersion) >= 16);
        return (snapshot, capabilities);
    }

    /// <summary>
    /// Major version from a product version string: 15.0.2000.5 gives 15, 16 with no dot gives 16,
    /// and an empty or non-numeric start gives 0.
    /// </summary>
    internal static int MajorVersion(string productVersion)
    {
        var dot = productVersion.IndexOf('.');
        return int.TryParse(dot > 0 ? productVersion[..dot] : productVersion, out var major) ? major : 0;
    }

    /// <summary>Whether the server knows contained availability groups (SQL Server 2022 and later).</summary>
    private readonly record struct Capabilities(bool ContainedGroups);

    private async Task ReadContainedContextAsync(SqlConnection conn, ServerSnapshot snapshot, Capabilities capabilities, CancellationToken ct)
    {
        // A test session replaces the server query entirely.
        if (_options.ContainedSessionForTests is var (id, name))
        {
            snapshot.ContainedGroupId = id;
            snapshot.ContainedGroup = name;
            return;
        }

        if (!capabilities.ContainedGroups) return;             // no contained availability groups on this server

        try
        {
            await using var cmd = Command(conn, SqlScripts.Get("contained-context.sql"));
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // No row or a NULL id means this connection is not inside a contained group. The name
            // may still be NULL while the id is set.
            if (await r.ReadAsync(ct) && !r.IsDBNull(0))
            {
                snapshot.ContainedGroupId = r.GetGuid(0);
                snapshot.ContainedGroup = r.IsDBNull(1) ? null : r.GetString(1);
            }
        }
        catch (SqlException ex) when (ex.Number == 207)
        {
            // Invalid column: this server has no contained availability groups.
        }
        catch (SqlException ex)
        {
            // Any other error leaves the connection treated as outside a contained group, with a
            // warning.
            snapshot.Warnings.Add($"Could not check whether this connection is inside a contained availability group: {Explain(ex)}");
        }
    }

    private static string ContainedGroupName(ServerSnapshot snapshot, Guid id) =>
        snapshot.ContainedGroup
        ?? snapshot.AvailabilityGroups.FirstOrDefault(a => a.GroupId == id)?.Name
        ?? HiddenGroupPrefix + id.ToString("N")[..8];

    /// <summary>
    /// Whether the set or roles of the availability groups changed since the last round, or
    /// a contained group's msdb became readable or unreadable - the sources then follow.
    /// </summary>
    private async Task<bool> AvailabilityGroupsChangedAsync(SqlConnection conn, ServerSnapshot previous, ServerSnapshot current, CancellationToken ct)
    {
        // Compared upper-cased and sorted, so a change in name case or in row order does not force
        // a full read.
        if (!AvailabilityGroupSignature(previous).SequenceEqual(AvailabilityGroupSignature(current), StringComparer.Ordinal)) return true;
        // Inside a contained session the source is the session's own msdb, so there are no group
        // databases to check.
        if (current.IsContainedSession) return false;
        foreach (var ag in current.AvailabilityGroups.Where(a => a.IsContained))
        {
            var database = ag.Name + "_msdb";
            var wasSource = previous.Sources.Any(s => s.IsContainedAg && s.QueryDatabase.Equals(database, StringComparison.OrdinalIgnoreCase));
            // A group msdb that became readable, or stopped being readable, changes the sources.
            // This costs one query per contained group on every poll.
            if (await IsReadableDatabaseAsync(conn, database, ct) != wasSource) return true;
        }
        return false;
    }

    /// <summary>
    /// Candidate time zones for the server's current UTC offset, as a hint. A failure only
    /// leaves the list empty.
    /// </summary>
    private async Task ReadTimeZonesAsync(SqlConnection conn, ServerSnapshot snapshot, CancellationToken ct)
    {
        try
        {
            var offset = snapshot.UtcOffset;
            // For example, -330 minutes gives -05:30 and +60 gives +01:00. The sign is written
            // once, and hours and minutes are taken as absolute values.
            var text = $"{(offset < TimeSpan.Zero ? "-" : "+")}{(int)Math.Abs(offset.TotalHours):00}:{Math.Abs(offset.Minutes):00}";
            await using var cmd = Command(conn, SqlScripts.Get("time-zones.sql"));
            cmd.Parameters.Add(new SqlParameter("@offset", SqlDbType.VarChar, 12) { Value = text });
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) snapshot.TimeZoneCandidates.Add(r.GetString(0));
        }
        catch (SqlException) { /* the listing is a hint; without it the list stays empty */ }
    }

    /// <summary>
    /// Reads the availability groups with their local role and databases, then their
    /// replicas and listeners. A poll carries the listeners over from the previous round,
    /// and the replicas too where this round listed none.
    /// </summary>
    private async Task LoadAvailabilityGroupsAsync(SqlConnection conn, ServerSnapshot snapshot, Capabilities capabilities, CancellationToken ct, ServerSnapshot? listenersFrom = null)
    {
        // The placeholder must match the script text exactly (ordinal). On servers without
        // contained groups, the script's constant 0 stays.
        string IsContainedProjection(string file) => capabilities.ContainedGroups
            ? SqlScripts.Get(file).Replace("/*IS_CONTAINED*/ CAST(0 AS bit)", "ag.is_contained", StringComparison.Ordinal)
            : SqlScripts.Get(file);

        List<(string GroupName, bool IsContained, string? LocalRole, string? Database, Guid? GroupId)> rows;
        var roleUnknown = false;
        try
        {
            rows = await ReadAgRowsAsync(conn, IsContainedProjection("availability-groups.sql"), ct);
        }
        catch (SqlException)
        {
            // Without permission on the status views the roles stay unknown
            try
            {
                rows = await ReadAgRowsAsync(conn, IsContainedProjection("availability-groups-no-dmv.sql"), ct);
                // Set only after the fallback script succeeded.
                roleUnknown = true;
            }
            catch (SqlException e)
            {
                snapshot.Warnings.Add($"Availability groups could not be read: {Explain(e)}");
                return;
            }
        }
        if (rows.Count == 0)
        {
            // No group visible: tell the user when the instance does have availability
            // databases that this login cannot see the groups of
            if (!snapshot.IsContainedSession && await HasAvailabilityDatabasesAsync(conn, ct))
                snapshot.Warnings.Add("This instance has databases in an availability group, but the groups are hidden from this login, so the jobs of contained availability groups are not read and replica roles are unknown. Grant the login VIEW ANY DEFINITION (on SQL Server 2022 and later also VIEW SERVER PERFORMANCE STATE or VIEW SERVER STATE).");
            return;
        }
        if (roleUnknown)
            snapshot.Warnings.Add("The replica role of availability groups is unknown: VIEW SERVER STATE is needed to read it.");
        // Rows come one per group and database. They are grouped by name ignoring case, and the
        // first row gives the id, the containment and the role.
        foreach (var group in rows.GroupBy(r => r.GroupName, StringComparer.OrdinalIgnoreCase))
        {
            var first = group.First();
            var ag = new AvailabilityGroupInfo
            {
                Name = first.GroupName,
                GroupId = first.GroupId,
                IsContained = first.IsContained,
                LocalRole = first.LocalRole,
            };
            // A row with no database still creates the group, with an empty database list.
            ag.Databases.AddRange(group.Where(r => r.Database is not null).Select(r => r.Database!).Distinct(StringComparer.OrdinalIgnoreCase));
            snapshot.AvailabilityGroups.Add(ag);
        }

        // Poll path: listeners are not re-read but matched from the previous round by both id and
        // name.
        if (listenersFrom is not null)
        {
            foreach (var ag in snapshot.AvailabilityGroups)
            {
                var previous = listenersFrom.AvailabilityGroups.FirstOrDefault(a => a.GroupId == ag.GroupId && a.Name.Equals(ag.Name, StringComparison.OrdinalIgnoreCase));
                if (previous is not null) ag.Listeners.AddRange(previous.Listeners);
            }
            await ReadReplicasAsync(conn, snapshot, ct);
            // Where this round listed no replicas, the previous reading stands
            foreach (var ag in snapshot.AvailabilityGroups.Where(a => a.Replicas.Count == 0))
            {
                var previous = listenersFrom.AvailabilityGroups.FirstOrDefault(a => a.GroupId == ag.GroupId && a.Name.Equals(ag.Name, StringComparison.OrdinalIgnoreCase));
                if (previous is not null)
                {
                    ag.Replicas.AddRange(previous.Replicas);
                    ag.IsDistributed = previous.IsDistributed;
                }
            }
            // The poll returns here, before the listener query.
            return;
        }

        await ReadReplicasAsync(conn, snapshot, ct);

        try
        {
            await using var cmd = Command(conn, SqlScripts.Get("listeners.sql"));
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Listener rows for a group not listed above are ignored.
                var ag = snapshot.AvailabilityGroups.FirstOrDefault(a => string.Equals(a.Name, r.GetString(0), StringComparison.OrdinalIgnoreCase));
                if (ag is not null && !r.IsDBNull(1)) ag.Listeners.Add(r.GetString(1));
            }
        }
        catch (SqlException) { /* the listeners are optional */ }
    }

    /// <summary>
    /// Reads the replicas per group, with the status views and, failing that, without them.
    /// is_distributed is read where the server has it (SQL Server 2016 and later); a server
    /// without that column is read again without it.
    /// </summary>
    private async Task ReadReplicasAsync(SqlConnection conn, ServerSnapshot snapshot, CancellationToken ct)
    {
        // is_distributed is requested from major version 13 on; older servers keep the script's
        // constant 0.
        var distributed = MajorVersion(snapshot.ProductVersion) >= 13;
        string IsDistributedProjection(string file) => distributed
            ? SqlScripts.Get(file).Replace("/*IS_DISTRIBUTED*/ CAST(0 AS bit)", "ag.is_distributed", StringComparison.Ordinal)
            : SqlScripts.Get(file);

        List<(Guid GroupId, string Server, string? Mode, string? Failover, string? Role, bool IsDistributed)>? rows = null;
        SqlException? failure = null;
        // The first script that returns without error wins, even with no rows. Only an exception
        // moves on to the script without the status views.
        foreach (var script in new[] { "availability-replicas.sql", "availability-replicas-no-dmv.sql" })
        {
            var sql = IsDistributedProjection(script);
            try
            {
                rows = await ReadReplicaRowsAsync(conn, sql, ct);
            }
            catch (SqlException e) when (e.Number == 207 && distributed)
            {
                // is_distributed is missing: read without it
                try
                {
                    // The retry uses the script without the replacement, so IsDistributed reads
                    // false for every replica.
                    rows = await ReadReplicaRowsAsync(conn, SqlScripts.Get(script), ct);
                }
                catch (SqlException e2)
                {
                    failure = e2;
                }
            }
            catch (SqlException e)
            {
                // The connection login may not see the replica objects: blank, not wrong
                failure = e;
            }
            if (rows is not null) break;
        }
        if (rows is null)
        {
            // Never silently empty: the replica comparison runs off these rows, so "no
            // data" must say so when this read failed, not pretend every group lacks
            // replicas.
            snapshot.ReplicaListError = failure is null ? null : Explain(failure);
            if (snapshot.ReplicaListError is { } why)
                snapshot.Warnings.Add($"{ReplicaListWarning}, so the replica comparison cannot say how a replica takes over: {why}");
            return;
        }
        foreach (var group in rows.GroupBy(r => r.GroupId))
        {
            var ag = snapshot.AvailabilityGroups.FirstOrDefault(a => a.GroupId == group.Key);
            if (ag is null) continue;   // group not visible to this login
            // Distributed when any row of the group says so.
            ag.IsDistributed = group.Any(r => r.IsDistributed);
            // The first non-blank value of the fifth column, trimmed.
            ag.PrimaryReplica = group.Select(r => r.Role).FirstOrDefault(p => !string.IsNullOrWhiteSpace(p))?.Trim();
            foreach (var replica in group)
                if (!ag.Replicas.Any(x => x.ServerName.Equals(replica.Server, StringComparison.OrdinalIgnoreCase)))
                    ag.Replicas.Add(new AvailabilityReplicaInfo
                    {
                        ServerName = replica.Server,
                        AvailabilityMode = AvailabilityReplicaInfo.ParseAvailabilityMode(replica.Mode),
                        FailoverMode = AvailabilityReplicaInfo.ParseFailoverMode(replica.Failover),
                    });
        }
    }

    private async Task<List<(Guid GroupId, string Server, string? Mode, string? Failover, string? Role, bool IsDistributed)>> ReadReplicaRowsAsync(SqlConnection conn, string sql, CancellationToken ct)
    {
        var rows = new List<(Guid GroupId, string Server, string? Mode, string? Failover, string? Role, bool IsDistributed)>();
        await using var cmd = Command(conn, sql);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Rows without a group id or server name are dropped; a NULL distributed flag reads
            // false.
            if (r.IsDBNull(0) || r.IsDBNull(1)) continue;
            rows.Add((r.GetGuid(0), r.GetString(1).Trim(), r.IsDBNull(2) ? null : r.GetString(2), r.IsDBNull(3) ? null : r.GetString(3), r.IsDBNull(4) ? null : r.GetString(4), !r.IsDBNull(5) && r.GetBoolean(5)));
        }
        return rows;
    }

    /// <summary>Whether this instance has databases in availability groups. Any failure answers false.</summary>
    private async Task<bool> HasAvailabilityDatabasesAsync(SqlConnection conn, CancellationToken ct)
    {
        try
        {
            await using var cmd = Command(conn, SqlScripts.Get("availability-databases-visible.sql"));
            var value = await cmd.ExecuteScalarAsync(ct);
            // No row counts as zero.
            return Convert.ToInt32(value ?? 0) > 0;
        }
        catch (SqlException) { return false; }
    }

    private async Task<List<(string GroupName, bool IsContained, string? LocalRole, string? Database, Guid? GroupId)>> ReadAgRowsAsync(SqlConnection conn, string sql, CancellationToken ct)
    {
        var rows = new List<(string GroupName, bool IsContained, string? LocalRole, string? Database, Guid? GroupId)>();
        await using var cmd = Command(conn, sql);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
            rows.Add((r.GetString(0),
                      !r.IsDBNull(1) && r.GetBoolean(1),
                      r.IsDBNull(2) ? null : r.GetString(2),
                      r.IsDBNull(3) ? null : r.GetString(3),
                      r.IsDBNull(4) ? null : r.GetGuid(4)));
        return rows;
    }

    private async Task<bool> IsReadableDatabaseAsync(SqlConnection conn, string database, CancellationToken ct)
    {
        await using var cmd = Command(conn, SqlScripts.Get("database-readable.sql"));
        cmd.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar, 128) { Value = database });
        var v = await cmd.ExecuteScalarAsync(ct);
        // Only an integer 1 counts as readable; no row gives false.
        return (int?)v == 1;
    }

    // ----- per-source loads

    /// <summary>First history day of a load - the same window for walk and poll, so carried history and fresh rows meet at one cutoff.</summary>
    public static int HistoryFromDate(DateTime serverNow, int historyDays) =>
        historyDays > 0 ? AgentTime.ToAgentDate(serverNow.Date.AddDays(-historyDays)) : 0;

    /// <summary>
    /// Whether the previous round's history of the source carries over: the round did read
    /// it, and its window still contains this round's first day (widening the window
    /// re-reads - the added days are not in the carried set).
    /// </summary>
    public static bool CarriesHistory(ServerSnapshot? previous, string sourceDatabase, int fromDate)
        => previous is not null
           && previous.LastInstanceId.ContainsKey(sourceDatabase)
           && (!previous.HistoryFromDate.TryGetValue(sourceDatabase, out var carried) || fromDate >= carried);

    /// <summary>Carry rule over every source of the snapshot.</summary>
    public static bool CarriesHistory(ServerSnapshot? previous, int historyDays)
    {
        // No previous snapshot or no sources: nothing to carry.
        if (previous is null || previous.Sources.Count == 0) return false;
        // The window is computed from the previous snapshot's server time, and every source must
        // carry for the result to be true.
        var fromDate = HistoryFromDate(previous.ServerNow, historyDays);
        return previous.Sources.All(s => CarriesHistory(previous, s.Database, fromDate));
    }

    private async Task LoadSourceAsync(SqlConnection conn, ServerSnapshot snapshot, JobSource source, ServerSnapshot? previous, CancellationToken ct)
    {
        var scope = source.ScopeFor(snapshot.ServerName);

        // Job definitions (visibility-filtered by msdb itself)
        var jobs = new Dictionary<Guid, AgentJob>();
        await using (var cmd = Command(conn, SqlScripts.ForSource("jobs.sql", source)))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                var job = new AgentJob
                {
                    Server = scope,
                    Source = source,
                    JobId = r.GetGuid(0),
                    Name = r.GetString(1),
                    Enabled = r.GetByte(2) == 1,
                    Description = r.IsDBNull(3) ? null : r.GetString(3),
                    Category = r.IsDBNull(4) ? null : r.GetString(4),
                    Owner = r.IsDBNull(5) ? null : r.GetString(5),
                    DateCreated = r.GetDateTime(6),
                    DateModified = r.GetDateTime(7),
                };
                jobs[job.JobId] = job;
            }
        }

        await using (var cmd = Command(conn, SqlScripts.ForSource("job-steps.sql", source)))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
                if (jobs.TryGetValue(r.GetGuid(0), out var job))
                    job.Steps.Add(new JobStep
                    {
                        StepId = r.GetInt32(1),
                        Name = r.GetString(2),
                        Subsystem = r.GetString(3),
                        Database = r.IsDBNull(4) ? null : r.GetString(4),
                        IsBackupFull = r.GetBoolean(5),
                        IsBackupLog = r.GetBoolean(6),
                        IsIndex = r.GetBoolean(7),
                        IsIntegrity = r.GetBoolean(8),
                        IsStatistics = r.GetBoolean(9),
                        IsAgAware = r.GetBoolean(10),
                        IsPrimaryGuard = r.GetBoolean(11),
                    });
        }

        await using (var cmd = Command(conn, SqlScripts.ForSource("schedules.sql", source)))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
                if (jobs.TryGetValue(r.GetGuid(0), out var job))
                    job.Schedules.Add(new JobSchedule
                    {
                        ScheduleId = r.GetInt32(1),
                        Name = r.GetString(2),
                        Enabled = r.GetInt32(3) == 1,
                        FreqType = r.GetInt32(4),
                        FreqInterval = r.GetInt32(5),
                        FreqSubdayType = r.GetInt32(6),
                        FreqSubdayInterval = r.GetInt32(7),
                        FreqRelativeInterval = r.GetInt32(8),
                        FreqRecurrenceFactor = r.GetInt32(9),
                        ActiveStartDate = r.GetInt32(10),
                        ActiveEndDate = r.GetInt32(11),
                        ActiveStartTime = r.GetInt32(12),
                        ActiveEndTime = r.GetInt32(13),
                        NextRun = AgentTime.ToDateTime(r.GetInt32(14), r.GetInt32(15)),
                    });
        }

        foreach (var job in jobs.Values)
        {
            // Sorted by step id because ReadRunningAsync takes the first step with a higher id
            // than the reported one as the running step.
            job.Steps.Sort((a, b) => a.StepId.CompareTo(b.StepId));
            snapshot.Jobs.Add(job);
        }

        // History: carried over from the previous snapshot when it still covers this
        // round's window; then only rows after the last instance id read are fetched.
        var fromDate = HistoryFromDate(snapshot.ServerNow, _options.HistoryDays);
        var fromInstance = 0L;
        var pendingSteps = new Dictionary<Guid, List<StepRun>>();
        var runs = new List<JobRun>();
        // Carries when the previous round read this source and its window started on or before
        // fromDate. Reading 7 days, then 7 days again a day later, carries. Raising HistoryDays to
        // 30 moves fromDate earlier, so the source is read anew from instance 0.
        var carries = CarriesHistory(previous, source.Database, fromDate);
        if (carries)
        {
            fromInstance = previous!.LastInstanceId[source.Database];
            // The same day as fromDate, as a DateTime. With HistoryDays 7 it is midnight seven
            // days before the server's date, and carried runs older than that drop out.
            // HistoryDays of 0 or less keeps every carried run.
            var cutoff = _options.HistoryDays > 0 ? snapshot.ServerNow.Date.AddDays(-_options.HistoryDays) : DateTime.MinValue;
            runs.AddRange(previous.Runs.Where(r => r.SourceDatabase.Equals(source.Database, StringComparison.OrdinalIgnoreCase) && r.Start >= cutoff));
            // Names follow the definitions above: a rename since the last round reaches
            // carried history too, not only rows read by this round's walk
            for (var i = 0; i < runs.Count; i++)
                if (jobs.TryGetValue(runs[i].JobId, out var owner) && !string.Equals(runs[i].JobName, owner.Name, StringComparison.Ordinal))
                    runs[i] = runs[i].WithName(owner.Name);
            if (previous.PendingSteps.TryGetValue(source.Database, out var carriedPending))
                foreach (var pending in carriedPending)
                    pendingSteps[pending.Key] = new(pending.Value);
            if (previous.OldestMsdbHistory.TryGetValue(source.Database, out var oldest))
                snapshot.OldestMsdbHistory[source.Database] = oldest;
            // A carried cap still counts: the carried run list is still incomplete
            if (previous.CappedSources.TryGetValue(source.Database, out var cap) && cap.Affects(cutoff))
                snapshot.CappedSources[source.Database] = cap;
        }
        // Carried runs go in first; the rows read below are appended after them.
        snapshot.Runs.AddRange(runs);

        // One string instance per distinct text
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        DateTime? oldest_ = null;
        DateTime? firstWritten = null;
        // Starts at the carried cursor, so a round that reads no rows keeps its position instead
        // of falling back to 0.
        long maxInstance = fromInstance;
        var rowsRead = 0;
        await using (var cmd = Command(conn, SqlScripts.ForSource("history.sql", source)))
        {
            // fromDate bounds the read by day, and since_instance_id skips the rows the carried
            // history already holds.
            cmd.Parameters.Add(new SqlParameter("@from_date", SqlDbType.Int) { Value = fromDate });
            cmd.Parameters.Add(new SqlParameter("@since_instance_id", SqlDbType.BigInt) { Value = fromInstance });
            // A safety valve rather than a product limit: no realistic window comes near it,
            // but a server that keeps far more history than the Agent limit (which can be
            // switched off) would otherwise make one source's walk arbitrarily long.
            cmd.Parameters.Add(new SqlParameter("@max_rows", SqlDbType.Int) { Value = Math.Max(1000, _options.MaxHistoryRows) });
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Read as int and widened into the long cursor.
                var instanceId = r.GetInt32(0);
                rowsRead++;
                // Advanced before any skip below, so a skipped row is not read again next round
                if (instanceId > maxInstance) maxInstance = instanceId;
                var jobId = r.GetGuid(1);
                var stepId = r.GetInt32(2);
                var start = AgentTime.ToDateTime(r.GetInt32(5), r.GetInt32(6));
                // A row whose date and time do not convert is skipped; the cursor above has
                // already passed it.
                if (start is null) continue;
                var outcome = (RunOutcome)r.GetInt32(4);
                var duration = AgentTime.ToDuration(r.GetInt32(7));
                // The end of the first row returned; a cap records it as the point where the read
                // was cut.
                firstWritten ??= start.Value + duration;
                var message = r.IsDBNull(10) ? "" : Intern(r.GetString(10), texts);

                // A step id above 0 marks a step row, and 0 marks the run's own outcome line. Step
                // rows without a run line yet stay pending, for a job still running or a run that
                // finishes in a later round.
                if (stepId > 0)
                {
                    if (!pendingSteps.TryGetValue(jobId, out var list)) pendingSteps[jobId] = list = [];
                    list.Add(new StepRun
                    {
                        StepId = stepId,
                        StepName = Intern(r.IsDBNull(3) ? $"Step {stepId}" : r.GetString(3), texts),
                        Start = start.Value,
                        Duration = duration,
                        Outcome = outcome,
                        RetriesAttempted = r.GetInt32(8),
                        SqlSeverity = r.GetInt32(9),
                        Message = message,
                    });
                }
                else
                {
                    // The step rows arrive before their run line: attach what was collected for
                    // this run, leaving out steps that started more than a second before it
                    var steps = pendingSteps.Remove(jobId, out var collected)
                        ? collected.Where(s => s.Start >= start.Value.AddSeconds(-1)).ToArray()
                        : [];
                    snapshot.Runs.Add(new JobRun
                    {
                        Server = scope,
                        SourceDatabase = source.Database,
                        JobId = jobId,
                        JobName = jobs.TryGetValue(jobId, out var owner) ? owner.Name : $"(deleted job {jobId})",
                        InstanceId = instanceId,
                        Start = start.Value,
                        Duration = duration,
                        Outcome = outcome,
                        Message = message,
                        Steps = steps,
                        ExecutedOn = r.IsDBNull(11) ? "" : Intern(r.GetString(11), texts),
                    });
                    // Only run lines count towards the oldest history date; step rows do not.
                    if (oldest_ is null || start < oldest_) oldest_ = start;
                }
            }
        }

        // A read that filled the page (Rows = max(1000, MaxHistoryRows)) did not run out
        // of history - it was cut short, and the user has to be able to tell.
        if (rowsRead >= Math.Max(1000, _options.MaxHistoryRows))
            snapshot.CappedSources[source.Database] = new HistoryCap(rowsRead, firstWritten ?? snapshot.ServerNow);
        // Also warns for a cap carried over above, not only for one found by this read.
        if (snapshot.CappedSources.TryGetValue(source.Database, out var capped))
            snapshot.Warnings.Add($"{source.DisplayName}: the job history holds more than the {capped.Rows:N0} rows one read takes, so the oldest runs of the period are missing. This server keeps far more history than usual (the Agent history limit is probably switched off); reading fewer days of history (Settings) avoids this.");

        snapshot.HistoryFromDate[source.Database] = fromDate;
        // Keeps the earliest date seen across rounds, so a carried value can only be lowered.
        if (oldest_ is not null)
            if (!snapshot.OldestMsdbHistory.TryGetValue(source.Database, out var known) || oldest_ < known)
                snapshot.OldestMsdbHistory[source.Database] = oldest_.Value;

        // The next poll continues after the highest instance id read
        snapshot.LastInstanceId[source.Database] = maxInstance;
        // Stored before the running jobs are read, because ReadRunningAsync looks up these
        // unfinished step rows to attach the steps of a job still running. The next carried round
        // also starts from them.
        snapshot.PendingSteps[source.Database] = pendingSteps;

        await ReadRunningAsync(conn, snapshot, source, jobs, ct);
    }

    private static string Intern(string text, Dictionary<string, string> texts)
    {
        if (texts.TryGetValue(text, out var known)) return known;
        return texts[text] = text;
    }

    private async Task ReadRunningAsync(SqlConnection conn, ServerSnapshot snapshot, JobSource source, Dictionary<Guid, AgentJob> jobs, CancellationToken ct)
    {
        var scope = source.ScopeFor(snapshot.ServerName);
        // Absent when nothing was stored for this source; no steps are attached then.
        snapshot.PendingSteps.TryGetValue(source.Database, out var pendingSteps);
        try
        {
            await using var cmd = Command(conn, SqlScripts.ForSource("running.sql", source));
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var jobId = r.GetGuid(0);
                var start = r.GetDateTime(1);
                jobs.TryGetValue(jobId, out var job);
                var stepId = r.IsDBNull(2) ? 0 : r.GetInt32(2);
                // The first step above the reported step id, in StepId order. It is null when no
                // step follows or the job is unknown.
                var running = job?.Steps.FirstOrDefault(s => s.StepId > stepId);
                var steps = pendingSteps?.TryGetValue(jobId, out var collected) == true
                    ? collected.Where(s => s.Start >= start.AddSeconds(-1)).ToArray()
                    : [];
                // Duration never goes below zero when a start lies after this round's server time.
                snapshot.Running.Add(new JobRun
                {
                    Server = scope,
                    SourceDatabase = source.Database,
                    JobId = jobId,
                    JobName = job?.Name ?? jobId.ToString(),
                    Start = start,
                    Duration = snapshot.ServerNow > start ? snapshot.ServerNow - start : TimeSpan.Zero,
                    Outcome = RunOutcome.Running,
                    Message = running is null ? "Running" : $"Running step {running.StepId}: {running.Name}",
                    Steps = steps,
                });
            }
        }
        catch (SqlException ex) when (ConnectionStillUsable(ex, conn, ct))
        {
            // The running jobs could not be read: the jobs and the history above stay usable
            snapshot.Warnings.Add($"Running jobs of {source.DisplayName} could not be read: {Explain(ex)}");
        }
    }

    /// <summary>
    /// Whether a failure concerns this read alone and the connection can go on: not when the
    /// read was cancelled, the connection is no longer open, or the error is of class 20 or
    /// above (the driver closed the connection).
    /// </summary>
    private static bool ConnectionStillUsable(SqlException ex, SqlConnection conn, CancellationToken ct) =>
        !ct.IsCancellationRequested && conn.State == System.Data.ConnectionState.Open && ex.Class < 20;

    /// <summary>
    /// Sets the availability groups each job works on and whether it does its work on this
    /// replica: from the groups' roles when the job guards on the primary role, otherwise
    /// from the durations of its successful runs.
    /// </summary>
    private static void TagAvailabilityGroupJobs(ServerSnapshot snapshot)
    {
        // A database in several groups maps to the first group listed.
        var groupByDatabase = snapshot.AvailabilityGroups
            .SelectMany(ag => ag.Databases.Select(d => (Database: d, Group: ag.Name)))
            .GroupBy(x => x.Database, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Group, StringComparer.OrdinalIgnoreCase);
        // Duplicate names, ignoring case, keep the first group.
        var agByName = snapshot.AvailabilityGroups
            .GroupBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Built lazily and only once, and only if some job needs the duration test.
        ILookup<JobKey, JobRun>? succeeded = null;
        foreach (var job in snapshot.Jobs)
        {
            // Jobs from a contained group's msdb always count as running here.
            if (job.Source.IsContainedAg)
            {
                job.RunsOnThisReplica = true;
                continue;
            }
            // Cleared first, since carried jobs are tagged again every round.
            job.TargetAvailabilityGroups.Clear();
            foreach (var step in job.Steps)
                if (step.Database is { } database && groupByDatabase.TryGetValue(database, out var group) && !job.TargetAvailabilityGroups.Contains(group))
                    job.TargetAvailabilityGroups.Add(group);
            // An AG-aware job whose steps name no group database targets every visible group.
            if (job.IsAgAware && job.TargetAvailabilityGroups.Count == 0)
                job.TargetAvailabilityGroups.AddRange(agByName.Keys);
            // A job that is not AG-aware, or has no visible group, runs here.
            if (!job.IsAgAware || job.TargetAvailabilityGroups.Count == 0)
            {
                job.RunsOnThisReplica = true;
                continue;
            }
            var targets = job.TargetAvailabilityGroups.Select(name => agByName.GetValueOrDefault(name)).ToList();
            bool? byRole = null;
            // Decided by role only when all targets agree; a mixed or unknown target leaves it to
            // the durations.
            if (job.HasPrimaryGuard)
            {
                if (targets.All(a => a is not null && a.IsSecondary)) byRole = false;
                else if (targets.All(a => a is not null && a.IsPrimary)) byRole = true;
            }
            if (byRole is null && succeeded is null)
                succeeded = snapshot.Runs.Where(r => r.Outcome == RunOutcome.Succeeded).ToLookup(r => r.Key);
            // Uses the 200 newest successful runs. When the durations do not tell, the job counts
            // as running here.
            job.RunsOnThisReplica = byRole
                ?? WorksHere(succeeded![job.Key].OrderByDescending(r => r.Start).Take(200).Select(r => r.Duration).ToList())
                ?? true;
        }
    }

    /// <summary>
    /// Whether the durations of a job's runs, newest first, show it doing its work here:
    /// true when the newest run is a working one, false when it has turned into short runs
    /// after at least three working ones, null when the durations do not tell.
    /// </summary>
    internal static bool? WorksHere(IReadOnlyList<TimeSpan> durationsNewestFirst)
    {
        // Fewer than three runs cannot show a change.
        if (durationsNewestFirst.Count < 3) return null;
        var seconds = durationsNewestFirst.Select(d => d.TotalSeconds).ToList();
        // The floor splits working runs from idle ones: 5 seconds, or 5% of the longest run if
        // larger. For example, a longest run of 1000 s gives 50 s.
        var floor = Math.Max(5d, seconds.Max() * 0.05);
        var working = seconds.Where(s => s >= floor).OrderBy(s => s).ToArray();
        if (working.Length == 0) return null;
        var idle = seconds.Where(s => s < floor).ToList();
        if (idle.Count == 0) return true;
        // Idle runs must stay under 5% of the working runs' 25th percentile, or the split is not
        // clear enough.
        if (idle.Max() >= DurationBaselines.Percentile(working, 0.25) * 0.05) return null;
        if (seconds[0] >= floor) return true;
        // For example, with durations newest first of 2, 3, 600, 620, 580 s, the floor is 31 s.
        // The newest run is idle and three working runs follow, so the result is false once 3 s
        // passes the test above.
        var firstWorking = seconds.FindIndex(s => s >= floor);
        if (seconds.Skip(firstWorking).TakeWhile(s => s >= floor).Count() < 3) return null;
        return false;
    }

    private SqlCommand Command(SqlConnection conn, string sql) =>
        new(sql, conn) { CommandTimeout = _commandTimeout };

    public static string Explain(SqlException ex) => ex.Number switch
    {
        229 or 230 => "permission denied. The login needs SELECT on the msdb job tables (db_datareader in msdb). " + ex.Message,
        208 => "object not found. " + ex.Message,
        916 or 4060 => "the database is not accessible for this login. " + ex.Message,
        _ => ex.Message,
    };

    /// <summary>Name, id, containment and local role of every availability group, sorted, for comparing two rounds.</summary>
    internal static IEnumerable<string> AvailabilityGroupSignature(ServerSnapshot s) =>
        s.AvailabilityGroups
            .Select(a => $"{a.Name}|{a.GroupId}|{a.IsContained}|{a.LocalRole}".ToUpperInvariant())
            .OrderBy(x => x, StringComparer.Ordinal);
}
