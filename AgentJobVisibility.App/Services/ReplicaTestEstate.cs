/*
 * Builds connections for up to three named servers that all use the same local database instance.
 * Each connection carries a snapshot hook that reshapes its snapshot, so the three look like
 * replicas of one availability group with diverging job sets. Index 0 plays the primary and keeps
 * every job. Index 1 is a secondary that loses some jobs, disables the prefixed jobs, shifts one
 * schedule's start and trims one job to two steps. Index 2 has all prefixed jobs removed. Jobs are
 * changed by replacing them with modified copies built by `With` and `WithStart`.
 */
using AgentJobVisibility.App.Models;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Services;

public static class ReplicaTestEstate
{
    private static readonly Guid Group = Guid.Parse("a6000000-0000-4000-8000-00000000a601");
    private static readonly string[] Names = ["SQLAG01", "SQLAG02", "SQLAG03"];

    /// <summary>
    /// The count is clamped to 1..3, so 0 yields one connection and 5 yields three. The position
    /// `i` is captured and later picks the replica's role and edits.
    /// </summary>
    public static List<ConnectionInfo> Connections(int count) =>
        Names.Take(Math.Clamp(count, 1, Names.Length)).Select((name, i) => new ConnectionInfo
        {
            Server = name,
            DataSourceForTests = @"(localdb)\MSSQLLocalDB",
            SnapshotForTests = snapshot => Dress(snapshot, i)
        }).ToList();

    private static void Dress(ServerSnapshot snapshot, int index)
    {
        // The group is matched by id and created only if absent, so dressing the same snapshot
        // twice adds no second group.
        var group = snapshot.AvailabilityGroups.FirstOrDefault(a => a.GroupId == Group);
        if (group is null)
        {
            group = new AvailabilityGroupInfo
            {
                Name = "DorlenixAG",
                GroupId = Group,
                LocalRole = index == 0 ? "PRIMARY" : "SECONDARY",
                PrimaryReplica = Names[0]
            };
            group.Replicas.Add(new AvailabilityReplicaInfo
            {
                ServerName = Names[0], AvailabilityMode = ReplicaAvailabilityMode.SynchronousCommit, FailoverMode = ReplicaFailoverMode.Automatic
            });
            group.Replicas.Add(new AvailabilityReplicaInfo
            {
                ServerName = Names[1], AvailabilityMode = ReplicaAvailabilityMode.SynchronousCommit, FailoverMode = ReplicaFailoverMode.Automatic
            });
            // The first two replicas are synchronous with automatic failover. The third is
            // asynchronous with manual failover.
            group.Replicas.Add(new AvailabilityReplicaInfo
            {
                ServerName = Names[2], AvailabilityMode = ReplicaAvailabilityMode.AsynchronousCommit, FailoverMode = ReplicaFailoverMode.Manual
            });
            snapshot.AvailabilityGroups.Add(group);
        }

        // With no jobs, the group is kept but gets no databases and no job edits.
        if (snapshot.Jobs.Count == 0)
            return;

        // Gathers step databases carrying the prefix, skipping nulls, and adds each name once,
        // ignoring case.
        foreach (var db in snapshot.Jobs.SelectMany(j => j.Steps).Select(s => s.Database)
                     .Where(d => d?.StartsWith("Dorlenix", StringComparison.OrdinalIgnoreCase) == true))
            if (!group.Databases.Contains(db!, StringComparer.OrdinalIgnoreCase))
                group.Databases.Add(db!);

        // Index 0 matches no case and keeps its jobs unchanged.
        switch (index)
        {
            case 1:
                // Removal runs before the edits, so the removed jobs are never copied.
                snapshot.Jobs.RemoveAll(j => j.Name.Equals("Dorlenix - Sync to DWH", StringComparison.OrdinalIgnoreCase) ||
                                             j.Name.Equals("DBA - Disk space check", StringComparison.OrdinalIgnoreCase) ||
                                             j.Name.Equals("DBA - Cycle errorlog", StringComparison.OrdinalIgnoreCase));
                Replace(snapshot, j => j.Name.StartsWith("Dorlenix - ", StringComparison.OrdinalIgnoreCase),
                    j => With(j, enabled: false));
                // The job was already disabled by the previous step, and `With` copies `Enabled`,
                // so it stays disabled with only its schedule start changed.
                Replace(snapshot, j => j.Name.Equals("Dorlenix - Report snapshot", StringComparison.OrdinalIgnoreCase),
                    j => With(j, schedule: s => WithStart(s, 83000)));
                Replace(snapshot, j => j.Name.Equals("Dorlenix - Nightly ETL", StringComparison.OrdinalIgnoreCase),
                    j => With(j, keepSteps: 2));
                break;
            case 2:
                snapshot.Jobs.RemoveAll(j => j.Name.StartsWith("Dorlenix - ", StringComparison.OrdinalIgnoreCase) ||
                                             j.Name.Equals("Legacy - Old export", StringComparison.OrdinalIgnoreCase));
                break;
        }
    }

    /// <summary>
    /// Swaps matching jobs in place by index; unmatched jobs keep their original instances.
    /// </summary>
    private static void Replace(ServerSnapshot snapshot, Func<AgentJob, bool> which, Func<AgentJob, AgentJob> change)
    {
        for (var i = 0; i < snapshot.Jobs.Count; i++)
            if (which(snapshot.Jobs[i]))
                snapshot.Jobs[i] = change(snapshot.Jobs[i]);
    }

    /// <summary>
    /// A null argument keeps the original value. `keepSteps` keeps the first n steps. Both lists
    /// are new, but unchanged steps and schedules are the same instances.
    /// </summary>
    private static AgentJob With(AgentJob job, bool? enabled = null,
        Func<JobSchedule, JobSchedule>? schedule = null, int? keepSteps = null) =>
        new()
        {
            Server = job.Server, Source = job.Source, JobId = job.JobId, Name = job.Name,
            Enabled = enabled ?? job.Enabled, Description = job.Description, Category = job.Category,
            Owner = job.Owner, DateCreated = job.DateCreated, DateModified = job.DateModified,
            RunsOnThisReplica = job.RunsOnThisReplica, Steps = (keepSteps is { } n ? job.Steps.Take(n) : job.Steps).ToList(),
            Schedules = (schedule is null ? job.Schedules : job.Schedules.Select(schedule)).ToList()
        };

    /// <summary>
    /// Copies every schedule field except `ActiveStartTime`, which takes the given value.
    /// </summary>
    private static JobSchedule WithStart(JobSchedule s, int startTime) => new()
    {
        ScheduleId = s.ScheduleId, Name = s.Name, Enabled = s.Enabled, FreqType = s.FreqType,
        FreqInterval = s.FreqInterval, FreqSubdayType = s.FreqSubdayType,
        FreqSubdayInterval = s.FreqSubdayInterval, FreqRelativeInterval = s.FreqRelativeInterval,
        FreqRecurrenceFactor = s.FreqRecurrenceFactor, ActiveStartDate = s.ActiveStartDate,
        ActiveEndDate = s.ActiveEndDate, ActiveStartTime = startTime, ActiveEndTime = s.ActiveEndTime, NextRun = s.NextRun
    };
}
