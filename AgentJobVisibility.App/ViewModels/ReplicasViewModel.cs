/*
 * Turns the workspace's availability-group comparison into a findings list and a replica table for
 * the selected finding. Recalculate filters and sorts the findings, then restores the earlier
 * selection by its Id. ShowSelection builds the replica rows, the detail title and the clipboard
 * text from that selection. It runs when SelectedRow changes, or directly when a recalculation
 * keeps the same row object. The two filter flags call Invalidate, and the commands read the
 * Detail and Rows left by those two methods.
 */
using System.Text;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;
using AgentJobVisibility.Core.Import;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>
/// Replicas: which availability-group replicas this workspace can see, who holds the primary, and
/// how the jobs of a copy differ across those that can be compared.
/// </summary>
public partial class ReplicasViewModel : WorkspaceViewModel
{
    public ReplicasViewModel(MainViewModel main) : base(main) { }

    // ---- Live state ------------------------------------------------------------------------------

    [ObservableProperty] public partial IReadOnlyList<ReplicaRow> Replicas { get; set; } = Array.Empty<ReplicaRow>();
    [ObservableProperty] public partial IReadOnlyList<ReplicaFindingRow> Rows { get; set; } = Array.Empty<ReplicaFindingRow>();
    /// <summary>
    /// Setting this runs ShowSelection against the current Snapshot, which rebuilds Replicas and
    /// Detail.
    /// </summary>
    [ObservableProperty] public partial ReplicaFindingRow? SelectedRow { get; set; }

    /// <summary>The selected row's subject, full width. Null when nothing is selected.</summary>
    [ObservableProperty] public partial ReplicaDetail? Detail { get; set; }

    [ObservableProperty] public partial string Summary { get; set; } = "";
    /// <summary>
    /// True only when more than one group is read; ShowSelection then appends the group label to
    /// the detail title.
    /// </summary>
    [ObservableProperty] public partial bool ShowGroup { get; set; }
    [ObservableProperty] public partial bool HasGroups { get; set; }
    [ObservableProperty] public partial bool ShowJob { get; set; }
    /// <summary>
    /// True when any replica of any group is outside the workspace, so there is something to add.
    /// </summary>
    [ObservableProperty] public partial bool CanAddReplicas { get; set; }

    [ObservableProperty] public partial string EmptyTitle { get; set; } = "";
    [ObservableProperty] public partial string EmptyText { get; set; } = "";

    // ---- The filters -----------------------------------------------------------------------------

    [ObservableProperty] public partial bool OnlyInGroup { get; set; }
    [ObservableProperty] public partial bool HideNotes { get; set; }

    partial void OnSelectedRowChanged(ReplicaFindingRow? value) => ShowSelection(Snapshot);

    /// <summary>
    /// Both filters only call Invalidate; the filtering itself happens in Recalculate.
    /// </summary>
    partial void OnOnlyInGroupChanged(bool value) => Invalidate();

    partial void OnHideNotesChanged(bool value) => Invalidate();

    // ---- Projections -----------------------------------------------------------------------------

    protected override void Recalculate(WorkspaceSnapshot s)
    {
        // Each group yields one row per finding that passes the filters, then one row per group
        // note unless HideNotes is set.
        var groups = s.ReplicaComparison;
        var rows = new List<ReplicaFindingRow>();
        foreach (var group in groups)
        {
            var label = Label(group);
            foreach (var finding in group.Findings)
            {
                // The job filter from MatchesJob applies only to findings; group notes below are
                // never matched against it.
                if (OnlyInGroup && !finding.Job.TargetsGroup) continue;
                if (HideNotes && finding.Severity == FindingSeverity.Note) continue;
                if (!MatchesJob(finding.Job)) continue;
                // The Id joins group, finding kind and job name, so the selection can be found
                // again among the rebuilt rows.
                rows.Add(new ReplicaFindingRow
                {
                    Id = $"{group.GroupId:N}|{finding.Kind}|{finding.Job.Name}",
                    Group = label,
                    Finding = finding.Title,
                    Brush = SeverityBrush(finding.Severity),
                    SeverityRank = Rank(finding.Severity),
                    Job = finding.Job.Name,
                    Where = string.Join(", ", finding.Replicas.Select(r => r.DisplayName)),
                    InGroup = finding.Job.TargetsGroup ? "yes" : "",
                    Copies = $"{finding.Job.Copies.Count} of {group.Replicas.Count}",
                    Detail = finding.Describe(),
                    Source = finding,
                    Comparison = group,
                });
            }

            // Notes on the group itself: the main filter is about jobs, so it does not hide them.
            if (HideNotes) continue;
            // Note rows set no Source and no Job, so selecting one shows every replica of every
            // group rather than the copies of one job.
            foreach (var note in group.Notes)
                rows.Add(new ReplicaFindingRow
                {
                    Id = $"{group.GroupId:N}|{note.Kind}|{string.Join(",", note.Replicas.Select(r => r.ServerName))}",
                    Group = label,
                    Finding = note.Title,
                    Brush = SeverityBrush(note.Severity),
                    SeverityRank = Rank(note.Severity),
                    Where = string.Join(", ", note.Replicas.Select(r => r.DisplayName)),
                    Detail = NoteText(note),
                    Comparison = group,
                });
        }

        // Lower SeverityRank sorts first, then group plus job name, ignoring case. Rank is 2 minus
        // the enum value, so a severity whose value is 2 gets rank 0 and leads the list.
        rows.Sort((a, b) => a.SeverityRank != b.SeverityRank
            ? a.SeverityRank.CompareTo(b.SeverityRank)
            : string.Compare(a.Group + a.Job, b.Group + b.Job, StringComparison.OrdinalIgnoreCase));

        HasGroups = groups.Count > 0;
        ShowGroup = groups.Count > 1;
        CanAddReplicas = groups.Any(g => g.Replicas.Any(r => !r.InWorkspace));
        // Counts are taken after filtering, so the summary reflects what the list shows.
        var risks = rows.Count(r => r.SeverityRank == Rank(FindingSeverity.Risk));
        var attention = rows.Count(r => r.SeverityRank == Rank(FindingSeverity.Attention));
        Summary = HasGroups
            ? $"{groups.Count} availability group{(groups.Count == 1 ? "" : "s")} · {risks} risk{(risks == 1 ? "" : "s")} · {attention} to look at · {FilterSentence(s)}"
            : "";
        EmptyTitle = HasGroups ? "Nothing to report" : "No availability groups";
        EmptyText = HasGroups
            ? "The jobs of the compared replicas agree, as far as the filters show."
            : "None of the servers read reports an availability group with replicas to compare.";

        // The selected Id is captured before Rows is replaced. Every row is a new object, so a
        // surviving selection is a different reference, and assigning it runs ShowSelection
        // through the change handler. When both old and new selections are null, the references
        // are equal, so ShowSelection is called directly; otherwise the replica table would keep
        // stale rows.
        var selected = SelectedRow?.Id;
        Rows = rows;
        var kept = selected is null ? null : rows.FirstOrDefault(r => r.Id == selected);
        if (!ReferenceEquals(kept, SelectedRow)) SelectedRow = kept;
        else ShowSelection(s);
    }

    private void ShowSelection(WorkspaceSnapshot s)
    {
        // Null when nothing is selected or a note row is selected.
        var finding = SelectedRow?.Source;
        var replicas = new List<ReplicaRow>();
        var keys = new List<JobKey>();

        // What is compared for a job of one group: every replica of that group if a finding is
        // selected (so the detail can hold all the copies, including the missing ones), otherwise
        // every replica of every read group.
        var groups = finding is not null ? new[] { finding.Group } : s.ReplicaComparison;
        foreach (var group in groups)
        {
            var label = Label(group);
            foreach (var replica in group.Replicas)
            {
                var jobCopy = finding?.Job.CopyOn(replica);
                // The keys of every copy found, plus any contained copy, end up in Detail.Keys for
                // OpenHistory.
                if (jobCopy is not null) keys.Add(jobCopy.Job.Key);
                // The server list is searched only for replicas outside the workspace; compared
                // replicas are described from their own data.
                replicas.Add(ReplicaRowOf(label, replica, replica.InWorkspace ? null : Listed(replica), finding, jobCopy, s));
            }

            // A contained AG keeps its jobs inside itself, so they appear once for the group rather
            // than once per replica.
            var inside = finding?.Job.Contained;
            if (inside is not null)
            {
                keys.Add(inside.Key);
                replicas.Add(new ReplicaRow
                {
                    Group = label, Replica = "Inside the group", Role = "Its own msdb",
                    Failover = "–", State = "Replicated",
                    JobState = inside.Enabled ? "Enabled" : "Disabled",
                    JobBrush = inside.Enabled ? Palette.Green : Palette.Gray,
                    Schedule = inside.ScheduleSummary,
                    Steps = StepsText(inside),
                    LastRun = LastRunText(inside, s.LatestRun(inside.Key)?.Run, s),
                });
            }
        }

        Replicas = replicas;
        ShowJob = finding is not null;

        // Replicas and ShowJob are set even with no selection, so the table still lists all
        // replicas.
        if (SelectedRow is not { } row) { Detail = null; return; }

        // A note row has an empty Job, so its title falls back to the finding text and its
        // subtitle is just the detail.
        var title = (row.Job.Length > 0 ? row.Job : row.Finding) + (ShowGroup ? " · " + row.Group : "");
        var subtitle = (row.Job.Length > 0 ? row.Finding + ". " : "") + row.Detail;

        // Clipboard text is the title, then the subtitle, then, for a job finding, a blank line
        // and one line per replica. Empty fields are dropped, e.g. "Node2 (secondary) · Disabled ·
        // 3 steps · No run known".
        var copy = new StringBuilder();
        copy.AppendLine(title).AppendLine(subtitle);
        if (finding is not null)
        {
            copy.AppendLine();
            foreach (var r in replicas)
                copy.AppendLine(string.Join(" · ", new[]
                {
                    $"{r.Replica} ({r.Role.ToLowerInvariant()})", r.JobState, r.Schedule, r.Steps, r.LastRun,
                }.Where(x => x.Length > 0)));
        }

        Detail = new ReplicaDetail { Title = title, Subtitle = subtitle, Keys = keys.ToArray(), CopyText = copy.ToString() };
    }

    // ---- Helpers ---------------------------------------------------------------------------------

    private static string Label(GroupComparison group)
        => group.Name + (group.IsContained ? " (contained)" : "");

    /// <summary>
    /// True if any per-replica copy, or the contained copy, passes the base class's Matches.
    /// </summary>
    private bool MatchesJob(JobComparison job)
        => job.Copies.Any(c => Matches(c.Job)) || job.Contained is { } c && Matches(c);

    /// <summary>
    /// Maps severity to a sort key: enum value 0 becomes 2, and value 2 becomes 0.
    /// </summary>
    private static int Rank(FindingSeverity severity) => 2 - (int)severity;

    private static System.Windows.Media.Brush SeverityBrush(FindingSeverity severity)
        => severity switch
        {
            FindingSeverity.Risk => Palette.Red,
            FindingSeverity.Attention => Palette.Amber,
            _ => Palette.Gray,
        };

    /// <summary>The session in the server list, if any, matching this replica by name.</summary>
    private ServerSession? Listed(GroupReplica replica)
    {
        // Both names are normalised with ServerNameKey. A session matches on its connection server
        // name, or on the name its snapshot reports when the snapshot is not a contained session.
        // The first match in server-list order wins.
        var key = ServerNameKey.Of(replica.ServerName);
        foreach (var p in Main.Workspace.Servers)
            if (ServerNameKey.Same(ServerNameKey.Of(p.Connection.Server), key)
                || p.Snapshot is { IsContainedSession: false } s && ServerNameKey.Same(ServerNameKey.Of(s.ServerName), key))
                return p;
        return null;
    }

    private static ReplicaRow ReplicaRowOf(string groupLabel, GroupReplica? replica, ServerSession? listed, ReplicaFinding? finding, JobCopy? copy, WorkspaceSnapshot s)
    {
        // Order matters: compared replicas are described first, then replicas in the workspace,
        // then replicas found in the server list. The configuration-only case is reached here only
        // for replicas that are not listed; a listed one reports its listing state instead.
        var (state, stateBrush, note) = replica switch
        {
            { IsCompared: true, Source.IsStale: true } => ("Compared, old data", Palette.Amber,
                "Its last refresh failed: role and jobs are those of the last good read"),
            { IsCompared: true } => ("Compared", Palette.Green,
                replica.RoleFromOthers ? "Its role follows from what the other replicas report" : ""),
            { InWorkspace: true, Takeover: Takeover.Never } => ("Not compared", Palette.Gray, "A configuration-only replica holds no databases"),
            { InWorkspace: true } => ("Jobs not read", Palette.Amber, "Its instance jobs could not be read: see the server's row"),
            _ when listed is { Included: false } => ("Not included", Palette.Gray, $"In the server list as {listed.DisplayName}: tick it to compare its jobs"),
            _ when listed is { HasData: true } => ("Group not seen", Palette.Amber, $"{listed.DisplayName} is read but does not report this group: its login may not see availability groups (VIEW ANY DEFINITION)"),
            _ when listed is not null => ("Not read", Palette.Amber, $"In the server list as {listed.DisplayName}, but without data: {listed.Error ?? listed.StateText}"),
            { Takeover: Takeover.Never } => ("Not compared", Palette.Gray, "A configuration-only replica holds no databases"),
            _ => ("Not in the workspace", Palette.Gray, "Add it to compare its jobs: Add replicas…"),
        };

        // A missing copy is flagged red only on a compared replica. Elsewhere its absence is
        // unknown, so it reads "Not compared".
        var (jobState, jobBrush) = finding is null
            ? ("", Palette.Transparent)
            : copy is null
                ? replica?.IsCompared == true ? ("No job of this name", Palette.Red) : ("Not compared", Palette.Gray)
                : copy.Job.Enabled ? ("Enabled", Palette.Green) : ("Disabled", Palette.Gray);

        return new ReplicaRow
        {
            Group = groupLabel,
            Replica = replica.DisplayName,
            Role = replica.Role switch
            {
                ReplicaRole.Primary => "Primary",
                ReplicaRole.Secondary => "Secondary",
                _ => replica.ReportedRole is { } other && !other.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase)
                    ? "Unknown (" + other.ToLowerInvariant() + ")" : "Unknown",
            },
            Failover = replica.IsPrimary ? "–" : replica.Takeover switch
            {
                Takeover.Automatic => "Automatic",
                Takeover.Planned => "Manual, synchronous",
                Takeover.Forced => "Forced, asynchronous",
                Takeover.Never => "Never",
                _ => replica.ModeText is { Length: > 0 } m ? char.ToUpperInvariant(m[0]) + m[1..] : "Unknown",
            },
            State = state,
            StateBrush = stateBrush,
            Jobs = replica.IsCompared ? replica.JobCount : null,
            Enabled = replica.IsCompared ? replica.EnabledJobCount : null,
            Missing = replica is { IsCompared: true, IsPrimary: false } ? replica.MissingJobs : null,
            ToEnable = replica is { IsCompared: true, IsPrimary: false } ? replica.JobsToEnable : null,
            Note = note,
            JobState = jobState,
            JobBrush = jobBrush,
            Schedule = copy?.Job.ScheduleSummary ?? "",
            Steps = copy is null ? "" : StepsText(copy.Job),
            LastRun = copy is null ? "" : LastRunText(copy.Job, copy.LastRun, s),
        };
    }

    /// <summary>
    /// The primary-guard wording takes precedence over AG-aware, e.g. "1 step, checks for the
    /// primary".
    /// </summary>
    private static string StepsText(AgentJob job)
        => $"{job.Steps.Count} step{(job.Steps.Count == 1 ? "" : "s")}"
           + (job.HasPrimaryGuard ? ", checks for the primary" : job.IsAgAware ? ", AG-aware" : "");

    /// <summary>
    /// The start is converted with the snapshot's ToLocal for that job key and formatted like "5
    /// Mar 14:30", followed by duration and outcome.
    /// </summary>
    private static string LastRunText(AgentJob job, JobRun? lastRun, WorkspaceSnapshot s)
        => lastRun is null
            ? "No run known"
            : $"{s.ToLocal(job.Key, lastRun.Start):d MMM HH:mm} · {ScheduleDescriber.Duration(lastRun.Duration)} · {Palette.OutcomeText(lastRun.Outcome)}";

    private string NoteText(GroupNote note)
    {
        // One replica the comparison could not relate, and the server list has its name: say what
        // its row there shows.
        if (note.Kind == GroupNoteKind.ReplicaNotInWorkspace && note.Replicas.Count == 1
            && Listed(note.Replicas[0]) is { } listed)
        {
            // Text used only for a single unrelated replica that the server list knows; every
            // other note keeps its own Describe text.
            var head = note.Replicas[0].DisplayName + (note.Replicas[0].IsPrimary ? ", the primary of this group," : "");
            if (!listed.Included)
                return $"{head} is in the server list as {listed.DisplayName} but not included, so its jobs are not compared. Tick it in the server list.";
            return listed.HasData
                ? head + $" is in the server list as {listed.DisplayName} and is read, but it does not report this group, so its jobs are not compared. Its login may not see availability groups (VIEW ANY DEFINITION)."
                : $"{head} is in the server list as {listed.DisplayName} but has no data ({listed.Error ?? listed.StateText}), so its jobs are not compared.";
        }
        return note.Describe();
    }

    // ---- Commands --------------------------------------------------------------------------------

    [RelayCommand]
    private void OpenHistory()
    {
        // Does nothing when there is no detail or it collected no job keys.
        if (Detail is { HasKeys: true } d) Main.ShowHistoryOf(d.Keys);
    }

    [RelayCommand]
    private void Copy()
    {
        // Copies the text built by ShowSelection for the current selection.
        if (Detail is { } d) DialogService.CopyToClipboard(d.CopyText);
    }

    [RelayCommand]
    private void ClearSelection() => SelectedRow = null;

    [RelayCommand]
    private void CopyList()
    {
        // Tab-separated, one header line plus one line per row currently in Rows, so the active
        // filters apply.
        var sb = new StringBuilder();
        sb.AppendLine(string.Join('\t', "Availability group", "Finding", "Job", "Where", "In group databases",
            "Copies", "What it means"));
        foreach (var r in Rows)
            sb.AppendLine(string.Join('\t', r.Group, r.Finding, r.Job, r.Where,
                r.InGroup.Length > 0 ? "yes" : "", r.Copies, r.Detail));
        DialogService.CopyToClipboard(sb.ToString());
    }
}
