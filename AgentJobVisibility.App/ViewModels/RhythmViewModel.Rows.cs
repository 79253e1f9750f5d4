/*
 * Turns the current fold and snapshot into the flat list of rows the rhythm view draws, and builds
 * the hover card for a job's clock-time slots. BuildRows emits one estate band row, then for each
 * server a reused header row followed, when expanded, by one row per job and one summary row for
 * that server's frequent jobs; it then assigns Rows and calls UpdateDayLegend. Job rows carry a
 * DescribeSlots delegate bound to their job, so cards are built on demand from whatever fold and
 * snapshot are current at that moment. DescribeSlots gives a summary card for several slots or a
 * per-day card for one slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AgentJobVisibility.App.Controls;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.ViewModels;

public partial class RhythmViewModel : WorkspaceViewModel
{
    private void BuildRows()
    {
        // Reading both fields into locals once means every row in this build comes from the same
        // fold and snapshot pair.
        var fold = _fold;
        var snap = _snapshot;
        // With either missing the rows are emptied and UpdateDayLegend is not called.
        if (fold is null || snap is null) { Rows = Array.Empty<RhythmRow>(); return; }

        var rows = new List<RhythmRow>();
        // With Peak 5 over 3 lanes this reads "peak 5 at <label> · max over 3 days, one trace per
        // day"; a Peak of 0 gives "nothing runs in this window".
        var skyline = fold.Estate.Peak > 0
            ? $"peak {fold.Estate.Peak} at {RhythmScale.Label(fold.Estate.PeakMinute, fold.OriginMinutes)}" +
              (fold.Lanes > 1 ? $" · max over {fold.Lanes} days, one trace per day" : "")
            : "nothing runs in this window";
        // The band row always comes first; its minute text comes from DescribeMinute with a null
        // first argument, and a null answer becomes an empty string.
        rows.Add(new RhythmRow
        {
            Kind = RhythmRowKind.Band,
            Height = 56,
            Label = fold.Servers.Count == 1 ? "This server" : "All servers",
            SubLabel = skyline,
            Max = fold.Estate.Max,
            PerLane = fold.Estate.PerLane,
            DescribeMinute = m => DescribeMinute(null, m) ?? ""
        });

        // Servers are ordered by ScopeOrder, then by name ignoring case; a server with no entry in
        // _serverRows is skipped together with all its jobs.
        foreach (var sv in fold.Servers.OrderBy(s => ScopeOrder(s)).ThenBy(s => s.Server, StringComparer.OrdinalIgnoreCase))
        {
            if (!_serverRows.TryGetValue(sv.Server, out var header)) continue;
            // Header row objects are kept across rebuilds, so only their expansion state is
            // recomputed here, from the server name and its job count.
            header.IsExpanded = IsExpanded(sv.Server, sv.Jobs.Count);
            rows.Add(header);
            if (!header.IsExpanded) continue;

            var frequent = new List<FoldJob>();
            foreach (var job in sv.Jobs)
            {
                // Frequent jobs never get their own row and bypass the deviation filter; they are
                // all shown together in the summary row below.
                if (job.Info.IsFrequent) { frequent.Add(job); continue; }
                // Under OnlyDeviations a job is kept only if it deviated, is running, or is in
                // HighlightKeys; a null HighlightKeys counts as not highlighted.
                if (OnlyDeviations && job.DeviationCount == 0 && !job.HasRunning
                    && HighlightKeys?.Contains(job.Key) != true)
                    continue;
                // The agent job is null when the fold still holds a job the snapshot no longer
                // has, which produces the "no longer exists" chip.
                var agent = snap.Job(job.Key);
                var focused = _focusKey is JobKey k && k == job.Key;
                var chips = new List<string>();
                // Chips are ordered as median duration (only with at least one sample), then
                // schedule or state, then kind; a disabled job with no predictable schedule and no
                // baseline shows just "disabled".
                if (snap.Baselines.TryGetValue(job.Key, out var baseline) && baseline.SampleSize > 0)
                    chips.Add("~" + ScheduleDescriber.ShortDuration(baseline.Median));
                if (agent is not null)
                {
                    var predictable = agent.Schedules.FirstOrDefault(IsPredictable);
                    chips.Add(predictable?.Description ?? (agent.Enabled ? "not scheduled" : "disabled"));
                    // Other, and any kind whose text is empty, adds no chip.
                    var kind = agent.Kind == JobKind.Other ? "" : JobsViewModel.KindText(agent.Kind);
                    if (kind is { Length: > 0 }) chips.Add(kind);
                }
                else chips.Add("no longer exists");
                // The DescribeSlots lambda captures this job, so each row's card describes its own
                // job.
                rows.Add(new RhythmRow
                {
                    Kind = RhythmRowKind.Job,
                    Height = JobRowHeight(focused),
                    Label = job.Info.Name,
                    SubLabel = string.Join(" · ", chips),
                    Group = sv.Server,
                    Key = job.Key,
                    IsFocused = focused,
                    HasRunning = job.HasRunning,
                    HasDeviation = job.DeviationCount > 0,
                    Slots = job.Slots,
                    Info = job.Info,
                    Fold = fold,
                    Pieces = job.Pieces,
                    LaneOffsets = job.LaneOffsets,
                    DescribeInstance = Describe,
                    DescribeSlots = d => DescribeSlots(job, d),
                    Tag = job
                });
            }

            if (frequent.Count > 0)
            {
                var pieces = frequent.SelectMany(j => j.Pieces).ToList();
                // Only slots with a rhythm give a cadence; typical gaps of 5 and 15 minutes read
                // "every 5…–15…", and equal gaps give a single duration.
                var cadences = frequent.SelectMany(j => j.Slots).Where(g => g.HasRhythm)
                    .Select(g => g.Typical).ToList();
                var cadence = cadences.Count == 0 ? "" : cadences.Min() == cadences.Max()
                    ? "every " + ScheduleDescriber.Duration(cadences.Min())
                    : "every " + ScheduleDescriber.Duration(cadences.Min()) + "–" + ScheduleDescriber.Duration(cadences.Max());
                var names = string.Join(", ", frequent.Select(j => j.Info.Name));
                // Band spans the earliest piece start to the latest piece end, or is null with no
                // pieces; each problem instance is listed once, from its first piece only.
                rows.Add(new RhythmRow
                {
                    Kind = RhythmRowKind.Frequent,
                    Height = 30,
                    Label = $"{frequent.Count} frequent job" + (frequent.Count == 1 ? "" : "s"),
                    SubLabel = (cadence.Length > 0 ? cadence + " · " : "") + names,
                    Group = sv.Server,
                    Keys = frequent.Select(j => j.Key).ToList(),
                    Fold = fold,
                    Pieces = pieces,
                    Band = pieces.Count == 0 ? null : (pieces.Min(p => p.StartMinute), pieces.Max(p => p.EndMinute)),
                    Problems = frequent.SelectMany(j => j.Pieces
                        .Where(p => p.Instance.Has(FoldFlags.Problem)
                            && ReferenceEquals(p.Instance.Pieces[0], p))
                        .Select(p => new RhythmProblem(p.StartMinute, p.Lane, p.Instance, j.Info.Name))).ToList(),
                    DescribeInstance = Describe,
                    HasRunning = frequent.Any(j => j.HasRunning),
                    Tag = frequent
                });
            }
        }

        // Rows is assigned before UpdateDayLegend runs.
        Rows = rows;
        UpdateDayLegend();
    }

    /// <summary>
    /// Only local runs carry a failing step; any other source gives null.
    /// </summary>
    private static int? StepOf(FoldInstance instance)
        => instance.Source is LocalRun local ? local.Run.FailingStep?.StepId : null;

    /// <summary>
    /// A null or unlisted deviation kind maps to Ran.
    /// </summary>
    private static RhythmCardMark MarkOf(FoldDeviationKind? kind) => kind switch
    {
        FoldDeviationKind.Failed => RhythmCardMark.Failed,
        FoldDeviationKind.Canceled => RhythmCardMark.Canceled,
        FoldDeviationKind.Running => RhythmCardMark.Running,
        FoldDeviationKind.Long => RhythmCardMark.Long,
        FoldDeviationKind.Missed => RhythmCardMark.Missed,
        FoldDeviationKind.Late => RhythmCardMark.Late,
        FoldDeviationKind.Unscheduled => RhythmCardMark.Unscheduled,
        _ => RhythmCardMark.Ran
    };

    /// <summary>
    /// Returns null when there is no fold, no snapshot, or no slot to describe.
    /// </summary>
    private RhythmCard? DescribeSlots(FoldJob job, IReadOnlyList<FoldSlot> slots)
    {
        var fold = _fold;
        var snap = _snapshot;
        if (fold is null || snap is null || slots.Count == 0) return null;
        var info = job.Info;
        var agent = snap.Job(job.Key);
        snap.Baselines.TryGetValue(job.Key, out var baseline);

        var subtitle = new List<string>();
        subtitle.Add(agent is null
            ? "no longer exists"
            : agent.Schedules.FirstOrDefault(IsPredictable)?.Description ?? (agent.Enabled ? "not scheduled" : "disabled"));

        // Several slots produce one bead line per slot instead of one line per day.
        if (slots.Count > 1)
        {
            // The clock-time row holds several runs: a band across the start range, one bead row below.
            if (baseline is not null && baseline.SampleSize > 0)
                subtitle.Add("typical " + ScheduleDescriber.Duration(baseline.Median));
            var beadLines = new List<RhythmCardLine>();
            foreach (var slot in slots)
            {
                // The first group is the one that decides the bead's mark and whether the line
                // counts as a deviation.
                var worst = slot.Groups.Count > 0 ? slot.Groups[0] : null;
                var days = FoldWords.Days(slot, fold);
                beadLines.Add(new RhythmCardLine
                {
                    Mark = worst is not null ? MarkOf(worst.Kind) : slot.DaysRan == 0 ? RhythmCardMark.Predicted : RhythmCardMark.Ran,
                    Size = BeadSizes.Of(slot.Typical),
                    Day = RhythmScale.Label(slot.Minute, fold.OriginMinutes),
                    Start = days.Length > 0 ? days : slot.DaysRan == 0 ? "not yet" : fold.Lanes > 1 ? "every day" : "",
                    Text = worst is null
                        ? "~" + ScheduleDescriber.Duration(slot.Typical)
                        : string.Join(" · ", slot.Groups.Take(2).Select(g => FoldWords.Tag(g, info, fold.Now, withDay: false))) + (slot.Groups.Count > 2 ? " · …" : ""),
                    Deviates = worst is not null && worst.Kind != FoldDeviationKind.Running
                });
            }
            // The start range is taken from the first and last slot in the order given.
            return new RhythmCard
            {
                Title = info.Name,
                TitleRest = $" · {ScopeLabel(job.Key)} · {slots.Count} starts {RhythmScale.Label(slots[0].Minute, fold.OriginMinutes)}–{RhythmScale.Label(slots[^1].Minute, fold.OriginMinutes)}",
                Subtitle = string.Join(" · ", subtitle),
                Lines = beadLines,
                Footer = "Zoom in (Ctrl+wheel, Night, Business) to see every start as a bead."
            };
        }

        var slot0 = slots[0];
        // A slot has a rhythm here only with a positive typical duration and at least one day that
        // ran.
        var hasRhythm = slot0.Typical > TimeSpan.Zero && slot0.DaysRan > 0;
        if (hasRhythm) subtitle.Add("typical " + ScheduleDescriber.Duration(slot0.Typical));
        if (baseline is not null && baseline.HasBaseline)
            subtitle.Add("long after " + ScheduleDescriber.Duration(baseline.Threshold));

        var lines = new List<RhythmCardLine>(slot0.Days.Count);
        foreach (var day in slot0.Days)
        {
            var run = day.Run;
            // Without a run the kind is Missed when the ghost is flagged so, and otherwise null,
            // which gives no mark or a predicted one.
            var kind = run is not null ? FoldWords.KindOf(run)
                : day.Ghost.Has(FoldFlags.Missed) ? FoldDeviationKind.Missed : null;
            // A predicted ghost starting after DueCutoff is shown as an upcoming start rather than
            // as a blank day.
            var futureChip = run is null && day.IsPredicted && day.Ghost.Start > fold.DueCutoff;
            lines.Add(new RhythmCardLine
            {
                Mark = run is null && kind is null ? (futureChip ? RhythmCardMark.Predicted : RhythmCardMark.None) : MarkOf(kind),
                Size = BeadSizes.Of((run ?? day.Ghost).Duration),
                Day = FoldWords.Day(day.Day),
                Start = run is not null ? run.Start.ToString("HH:mm:ss") : futureChip ? day.Ghost.Start.ToString("HH:mm") : "—",
                Text = FoldWords.Verdict(day, info, fold.Now, run is not null ? StepOf(run) : null),
                Deviates = kind is not null && kind != FoldDeviationKind.Running,
                Lane = day.Lane
            });
        }

        var footerLines = new List<string>();
        // Trimming keeps the newest deviating lines first, then fills from the newest end; with
        // MaxCardLines 7, 10 lines and 2 deviations, 3 older ordinary days are hidden.
        if (lines.Count > MaxCardLines)
        {
            var worth = new HashSet<RhythmCardLine>(lines.Where(l => l.Deviates).TakeLast(MaxCardLines));
            for (var i = lines.Count - 1; i >= 0 && worth.Count < MaxCardLines; i--) worth.Add(lines[i]);
            var hidden = lines.Where(l => !worth.Contains(l)).ToList();
            var hiddenDeviations = hidden.Count(l => l.Deviates);
            footerLines.Add($"{hidden.Count} more day{(hidden.Count == 1 ? "" : "s")}" +
                $"{(hiddenDeviations == 0 ? " as usual" : $", {hiddenDeviations} of them deviated")}; the focus row shows them all.");
            // Filtering the original list keeps the kept lines in their day order.
            lines = lines.Where(worth.Contains).ToList();
        }
        if (slot0.Overlaps is { Count: > 0 } overlaps)
        {
            // Only stretches that are real time (a minute or more).
            var real = overlaps.Select(o => (o.From, To: OverlapMinute(o))).Where(o => o.To - o.From >= 1).ToList();
            // The two longest stretches are shown, re-sorted by start time.
            var spots = real
                .OrderByDescending(o => o.To - o.From).Take(2).OrderBy(o => o.From)
                .Select(o => RhythmScale.Label(o.From, fold.OriginMinutes) + "–" + RhythmScale.Label(o.To, fold.OriginMinutes)).ToList();
            if (spots.Count > 0)
            {
                // With 3 real stretches this adds "(and 1 more stretch)", with 4 "(and 2 more
                // stretches)".
                var more = real.Count > 2 ? $" (and {real.Count - 2} more stretch{(real.Count == 3 ? "" : "es")})" : "";
                footerLines.Add($"{(OnlyAcrossServers ? "A job on another server" : "Another job")} runs {string.Join(" and ", spots)}{more} on {(fold.Lanes > 1 ? "at least half of these days" : "this day")}.");
            }
        }

        // The run's time is named in the title only when the job has more than one rhythmic slot.
        var starts = job.Slots.Count(g => g.HasRhythm);
        return new RhythmCard
        {
            Title = info.Name,
            TitleRest = " · " + ScopeLabel(job.Key) + (!slot0.HasRhythm ? " · not in the schedule"
                : starts > 1 ? " · the " + RhythmScale.Label(slot0.Minute, fold.OriginMinutes) + " run" : ""),
            Subtitle = string.Join(" · ", subtitle),
            Lines = lines,
            Footer = string.Join("\n", footerLines)
        };
    }

    /// <summary>
    /// Falls back to the raw server name when there is no snapshot or the snapshot gives no label.
    /// </summary>
    private string ScopeLabel(JobKey key) => _snapshot?.ScopeLabel(key.Server) ?? key.Server;
}
