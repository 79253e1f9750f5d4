/*
 * Builds the rhythm panel's text and rows: the tooltip for one run or predicted slot, the summary
 * of what runs at a given minute, the busy-period and overlapping-pair lists, and the
 * pinned-cursor panel. Each method reads `_fold` and `_snapshot`. When either is missing, a method
 * returns null, empty lists or a hint instead of failing, so it can be called before any data is
 * loaded. BuildPanelRows also needs `_overlaps`. It rebuilds its rows from scratch and then
 * restores the selections by key, with `_restoringSelection` true only during that reassignment.
 */
using AgentJobVisibility.App.Controls;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.App.Services;
using System.Windows.Media;
using AgentJobVisibility.Core;
using System.Text;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>Archive for the rhythm: every scoped server, the busiest days.</summary>
public partial class RhythmViewModel : WorkspaceViewModel
{
    /// <summary>Tooltip of a dot: what the job did or was expected to do at that moment,
    /// and what overlaps it.</summary>
    private string Describe(FoldInstance i)
    {
        // Each field is read once into a local, so the whole tooltip comes from one snapshot and
        // one fold.
        var s = _snapshot;
        var f = _fold;
        // The name falls back from the snapshot's job to the job name carried by the source (a
        // LocalRun or a JobInterval), and finally to "?".
        string name = s?.Job(i.Key)?.Name
                      ?? (i.Source is LocalRun l ? l.Run.JobName : (i.Source as JobInterval)?.JobName ?? "?");
        var text = new StringBuilder();
        text.Append(name).Append(" · ").Append(ScopeLabel(i.Key));
        // median is null when there is no snapshot or no baseline for this key, so every line that
        // uses it checks for null first.
        var median = s is not null && s.Baselines.TryGetValue(i.Key, out var bl) ? bl : null;
        if (!i.IsProjected)
        {
            // A running instance shows "now" as its end and "so far" after its duration, because
            // the duration is still growing.
            bool running = i.Has(FoldFlags.Running);
            text.Append('\n').Append(i.Start.ToString("ddd d MMM HH:mm")).Append('–');
            text.Append(running ? "now" : i.End.ToString("HH:mm"))
                .Append(" (").Append(ScheduleDescriber.Duration(i.Duration)).Append(running ? " so far)" : ")");
            // With no Outcome, an empty string follows the separator, so the line ends in " · ".
            text.Append(" · ").Append(i.Outcome is { } outcome ? Palette.OutcomeText(outcome).ToLowerInvariant() : "");
            if (median is not null && median.SampleSize > 0)
                text.Append(" · typical ").Append(ScheduleDescriber.Duration(median.Median));
            // The check for a zero median keeps the division finite. For example, a 30-minute run
            // with a 10-minute median gives "3.0× its norm".
            if (i.Has(FoldFlags.Long) && median is not null && median.Median.TotalSeconds > 0)
                text.Append(" · ").Append((i.Duration.TotalSeconds / median.Median.TotalSeconds).ToString("0.0")).Append("× its norm");
            var matched = i.Match;
            if (matched is not null)
            {
                // Late is signed: positive means late and negative means early, while Duration()
                // gives its size. Anything under one second either way counts as on time.
                var late = i.Late;
                text.Append("\nScheduled ").Append(matched.Start.ToString("HH:mm"));
                text.Append(late.Duration() >= TimeSpan.FromSeconds(1)
                    ? " · started " + ScheduleDescriber.Duration(late.Duration()) + (late > TimeSpan.Zero ? " late" : " early")
                    : " · started on time");
            }
            else if (i.Has(FoldFlags.Unscheduled))
            {
                // The else-if order matters: a matched schedule wins, then the Unscheduled flag,
                // then a run before a schedule change.
                text.Append("\nNot in the schedule: started by hand, sp_start_job or another job");
            }
            else if (i.Has(FoldFlags.BeforeScheduleChange) && s?.Job(i.Key) is { } staled)
            {
                // The modified date is converted with the job's own key before it is shown as a
                // day.
                text.Append("\nSchedule changed ").Append(s.ToLocal(staled.Key, staled.DateModified).ToString("ddd d MMM"));
                text.Append("; earlier runs are not compared with it");
            }
            // Only failed local runs with a non-empty message show it, cut to 240 characters by
            // Shorten.
            if (i.Source is LocalRun fail && fail.Run.Outcome == RunOutcome.Failed && fail.Run.Message.Length > 0)
                text.Append('\n').Append(Shorten(fail.Run.Message, 240));
            if (i.Source is LocalRun archived && archived.Run.FromArchive)
                text.Append("\n(from the local archive; no longer in msdb)");
        }
        else
        {
            // A projected instance shows its scheduled slot and where its expected duration came
            // from.
            text.Append("\nScheduled ").Append(i.Start.ToString("ddd d MMM HH:mm")).Append('–')
                .Append(i.End.ToString("HH:mm")).Append(" (expected ").Append(ScheduleDescriber.Duration(i.Duration))
                .Append("; ").Append(i.DurationSource).Append(')');
            // This is a precedence chain: missed, then matched by a run, then schedule change,
            // then before history, then future start. With no fold, Now falls back to MaxValue, so
            // "Predicted" never appears.
            if (i.Has(FoldFlags.Missed)) text.Append("\nScheduled, no run recorded (Agent stopped? job disabled? history purged?)");
            else if (i.Match is { } matched) text.Append("\nRan at ").Append(matched.Start.ToString("HH:mm"));
            else if (i.Has(FoldFlags.BeforeScheduleChange) && s?.Job(i.Key) is { } staled)
            {
                text.Append("\nSchedule changed ").Append(s.ToLocal(staled.Key, staled.DateModified).ToString("ddd d MMM"));
                text.Append("; not checked before that");
            }
            else if (i.Has(FoldFlags.BeforeHistory)) text.Append("\nBefore the history that is kept of this job: not checked, so not counted as missed");
            else if (i.Start >= (f?.Now ?? DateTime.MaxValue)) text.Append("\nPredicted");
            // This is appended whatever the chain above chose.
            if (i.SkippedOnSecondary) text.Append("\nExits at once on this replica: the work is done on another replica");
        }
        // At most 6 overlapping runs in the list.
        if (f is not null && i.Pieces.Count > 0)
        {
            // Only the first piece of this instance is used to find overlaps. Distinct folds
            // several pieces of one instance into one entry, and Take caps the list at six.
            var overlaps = f.OverlappingPieces(i.Pieces[0]).Select(p => p.Instance).Distinct().Take(6).ToList();
            if (overlaps.Count > 0)
                text.Append("\nOverlaps: ").Append(string.Join(", ",
                    overlaps.Select(p => $"{ScopeLabel(p.Key)} › {s?.Job(p.Key)?.Name ?? "?"} {p.Start:HH:mm}–{p.End:HH:mm}")));
        }
        return text.ToString();
    }

    /// <summary>What is running at a given minute: the scope's own density when scoped, the
    /// estate's otherwise (the same sentences on the chart's top band and a server's own lane).</summary>
    private string? DescribeMinute(FoldServer? server, int minute)
    {
        var f = _fold;
        var s = _snapshot;
        // No fold or snapshot means no tooltip.
        if (f is null || s is null) return null;
        // A scoped server uses its own density; otherwise the estate-wide density is used.
        var d = server?.Density ?? f.Estate;
        // Clamping to 0–1439 keeps the index inside the per-minute arrays.
        int m = Math.Clamp(minute, 0, 1439);
        // Lane precedence: the previewed lane, then the isolated lane, then the lane with the
        // highest count at this minute.
        int lane = PreviewLane ?? IsolatedLane ?? d.LaneOfMax(m);
        // An out-of-range lane, such as a negative one, falls back to the maximum across all
        // lanes.
        int c = lane >= 0 && lane < d.PerLane.Length ? d.PerLane[lane][m] : d.Max[m];
        string at = RhythmScale.Label(m, f.OriginMinutes);
        // The date is added only for a real lane when the fold has more than one lane.
        if (c == 0)
            return $"{at} — nothing runs at this time" + (lane >= 0 && f.Lanes > 1 ? $" ({f.MomentOf(lane, m):ddd d MMM})" : "");
        // When a server is given, pieces are kept only if their server name matches, ignoring
        // case.
        var pieces = f.PiecesAt(lane, m).Where(p => server is null || p.Key.Server.Equals(server.Server, StringComparison.OrdinalIgnoreCase)).ToList();
        int servers = pieces.Select(p => p.Key.Server).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // With a server named in the head, "on N servers" is noise on every row.
        string head = server is null
            ? $"{at} — {c} job{(c == 1 ? "" : "s")} on {servers} server{(servers == 1 ? "" : "s")} at once"
            : $"{at} — up to {c} job{(c == 1 ? "" : "s")} at once";
        if (f.Lanes > 1 && lane >= 0) head += $" ({f.MomentOf(lane, m):ddd d MMM})";
        // Rows are sorted by start and capped at MaxCardLines; the rest are counted. For example,
        // 12 pieces with a cap of 8 end with "… and 4 more".
        var lines = pieces.OrderBy(p => p.StartMinute).Take(MaxCardLines)
            .Select(p => $"{(server is null ? ScopeLabel(p.Key) + " › " : "")}{s.Job(p.Key)?.Name ?? "?"} {p.Instance.Start:HH:mm}–{(p.Instance.Has(FoldFlags.Running) ? "now" : p.Instance.End.ToString("HH:mm"))}{(p.Instance.IsProjected ? " (predicted)" : "")}");
        return head + "\n" + string.Join("\n", lines) + (pieces.Count > MaxCardLines ? $"\n… and {pieces.Count - MaxCardLines} more" : "");
    }

    /// <summary>
    /// For example, a 300-character message with max 240 keeps the first 240 characters and adds
    /// "…".
    /// </summary>
    private static string Shorten(string text, int max) => text.Length > max ? text[..max] + "…" : text;

    /// <summary>One row per busy moment and per collision, with the summaries above the lists.</summary>
    private void BuildPanelRows()
    {
        var busiest = _overlaps;
        var f = _fold;
        // Without overlap data or a fold, every list, summary and selection is cleared so nothing
        // from earlier stays on screen.
        if (busiest is null || f is null)
        {
            BusyRows = Array.Empty<RhythmBusyRow>();
            PairRows = Array.Empty<RhythmPairRow>();
            BusySummary = "";
            PairSummary = "";
            SelectedBusy = null;
            SelectedPair = null;
            BusyPerServer = false;
            return;
        }
        // Keep the selected rows across the rebuild.
        var selectedBusyPeriod = SelectedBusy is { } sb ? ((DateTime day, string server)?)(sb.Period.Start, sb.Period.Server) : null;
        // A default tuple of keys means no pair was selected.
        var selectedPair = SelectedPair is { } sp ? (sp.Pair.KeyA, sp.Pair.KeyB) : default((JobKey, JobKey));
        BusyPerServer = busiest.PerServer;
        var names = _snapshot;
        // The labels use origin 0, so they show the clock time rather than a time shifted by the
        // fold's origin.
        BusyRows = busiest.BusyPeriods.Select(busy => new RhythmBusyRow
        {
            Period = busy,
            When = $"{FoldWords.Day(busy.Start)}, {RhythmScale.Label(busy.Start.TimeOfDay.TotalMinutes, 0)}–{RhythmScale.Label(busy.End.TimeOfDay.TotalMinutes, 0)}",
            Server = names?.ScopeLabel(busy.Server) ?? busy.Server
        }).ToList();
        // OnlyAcrossServers keeps only the cross-server pairs, in the given order. Otherwise
        // cross-server pairs come first, then pairs by total overlap, longest first.
        var shown = OnlyAcrossServers
            ? busiest.Pairs.Where(p => p.CrossServer)
            : busiest.Pairs.OrderByDescending(p => p.CrossServer).ThenByDescending(p => p.TotalOverlap);
        PairRows = shown.Select(p => new RhythmPairRow
        {
            Pair = p,
            JobA = ScopeLabel(p.KeyA) + " · " + (names?.Job(p.KeyA)?.Name ?? p.JobA),
            JobB = ScopeLabel(p.KeyB) + " · " + (names?.Job(p.KeyB)?.Name ?? p.JobB)
        }).ToList();
        string scope = busiest.PerServer ? " · within each server" : "";
        // For example, 20 rows with 35 left out read "the 20 busiest of 55".
        BusySummary = BusyRows.Count > 0
            ? $"{BusyRows.Count} busy period{(BusyRows.Count == 1 ? "" : "s")} · peak {busiest.PeakConcurrent}{scope}" +
              (busiest.BusyPeriodsLeftOut > 0 ? $" · the {BusyRows.Count} busiest of {(BusyRows.Count + busiest.BusyPeriodsLeftOut):N0}" : "")
            : "No moment with two jobs at once" + (busiest.PerServer ? " on one server." : ".");
        // With OnlyAcrossServers in per-server mode, no cross-server pairs can exist, so the
        // summary explains why instead of reporting none.
        PairSummary = PairRows.Count > 0
            ? $"{PairRows.Count} pair{(PairRows.Count == 1 ? "" : "s")} · {PairRows.Sum(p => p.Pair.Count):N0} overlaps{scope}" +
              (busiest.PairsLeftOut > 0 ? $" · the {PairRows.Count} longest of {(PairRows.Count + busiest.PairsLeftOut):N0}" : "")
            : OnlyAcrossServers ? (busiest.PerServer ? $"With more than {PerServerOverlapsAbove} servers, overlapping pairs are looked for within each server only." : "No pairs across servers.") : "No overlapping pairs.";
        // The flag is reset in finally, so it cannot stay true if a setter throws.
        _restoringSelection = true;
        try
        {
            // A busy row matches on start and server, using ordinal string equality.
            SelectedBusy = selectedBusyPeriod is { } busy
                ? BusyRows.FirstOrDefault(r => r.Period.Start == busy.day && r.Period.Server == busy.server) : null;
            // Restore by key, not by row: the rows are rebuilt above.
            var (charting, notTo) = selectedPair;
            // Both keys at their default means nothing was selected, so the lookup is skipped.
            SelectedPair = charting != default || notTo != default
                ? PairRows.FirstOrDefault(r => r.Pair.KeyA == charting && r.Pair.KeyB == notTo) : null;
        }
        finally { _restoringSelection = false; }
    }

    /// <summary>"At 09:15 — nothing runs" / the running jobs at a pinned minute, grouped per
    /// server in the order of the scopes, with the server's own colour and label.</summary>
    private void UpdateCursorPanel()
    {
        var f = _fold;
        var o = _snapshot;
        // Without data or a pinned minute, the title becomes the usage hint.
        if (f is null || o is null || PinnedMinute is not { } pin)
        {
            CursorTitle = "Click the axis, the band or an empty spot of the plot to pin the cursor; Esc unpins.";
            CursorGroups = Array.Empty<RhythmSliceGroup>();
            return;
        }
        double min = Math.Clamp(pin, 0, DayFold.MinutesPerDay);
        string at = RhythmScale.Label(min, f.OriginMinutes);
        // A valid isolated lane names its day; otherwise the minute stands for any day in the
        // window.
        CursorTitle = IsolatedLane is { } b && b < f.Lanes
            ? $"At {at} on {f.MomentOf(b, min):ddd d MMM}"
            : $"At {at}" + (f.Lanes > 1 ? " — any day in the window" : "");
        var groups = new List<RhythmSliceGroup>();
        // Servers follow their position in `_scopes`; servers not found there sort last.
        foreach (var server in f.Servers.OrderBy(sv => { int i = _scopes.FindIndex(sc => sc.Key.Equals(sv.Server, StringComparison.OrdinalIgnoreCase)); return i < 0 ? int.MaxValue : i; }))
        {
            var lines = new List<RhythmSliceLine>();
            foreach (var job in server.Jobs)
            {
                // Frequent jobs get no line in the cursor panel.
                if (!job.Info.IsFrequent)
                {
                    // The list has room for one dot per lane; with an isolated lane it holds only
                    // that lane's dot.
                    var dots = new List<RhythmSliceDot>(f.Lanes);
                    FoldInstance? anchor = null;
                    bool ran = false;
                    for (int lane = 0; lane < f.Lanes; lane++)
                    {
                        if (IsolatedLane is { } only && only != lane) continue;
                        FoldPiece? piece = null;
                        // A lane's pieces lie between LaneOffsets[lane] and LaneOffsets[lane + 1].
                        // The break assumes they are ordered by start minute.
                        for (int i = job.LaneOffsets[lane]; i < job.LaneOffsets[lane + 1]; i++)
                        {
                            var cand = job.Pieces[i];
                            if (cand.StartMinute > min) break;
                            // Both ends are inclusive, so a piece ending exactly at min still
                            // counts.
                            if (cand.EndMinute < min) continue;
                            // A real run beats a predicted stretch over the same minute.
                            if (piece is null || (piece.Instance.IsProjected && !cand.Instance.IsProjected)) piece = cand;
                        }
                        string day = f.MomentOf(lane, min).ToString("ddd d MMM");
                        if (piece is null) { dots.Add(new RhythmSliceDot { Fill = NotThatDay, Stroke = Palette.Transparent, ToolTip = day + ": not running at " + at }); continue; }
                        ran = true;
                        // The first lane with a piece supplies the times shown for the job's line.
                        anchor ??= piece.Instance;
                        var run = piece.Instance;
                        // Dot style precedence: predicted, then problem, then running, then an
                        // ordinary run.
                        if (run.IsProjected) dots.Add(new RhythmSliceDot { Fill = Palette.Transparent, Stroke = Palette.Gray,
                            ToolTip = $"{day}: predicted {run.Start:HH:mm}–{run.End:HH:mm}" + (run.Has(FoldFlags.Missed) ? " (no run recorded)" : "") });
                        else if (run.Has(FoldFlags.Problem)) dots.Add(new RhythmSliceDot { Fill = Palette.Red, Stroke = Palette.Red, ToolTip = $"{day}: {Palette.OutcomeText(run.Outcome.GetValueOrDefault()).ToLowerInvariant()} {run.Start:HH:mm}–{run.End:HH:mm}" });
                        else if (run.Has(FoldFlags.Running)) dots.Add(new RhythmSliceDot { Fill = Palette.Blue, Stroke = Palette.Blue, ToolTip = $"{day}: running since {run.Start:HH:mm}" });
                        else dots.Add(new RhythmSliceDot { Fill = Palette.Gray, Stroke = Palette.Gray, ToolTip = $"{day}: ran {run.Start:HH:mm}–{run.End:HH:mm}" + (run.Has(FoldFlags.Long) ? " (longer than its norm)" : "") });
                    }
                    // A job is listed only if at least one shown lane had a piece at the minute.
                    if (ran && anchor is not null)
                        lines.Add(new RhythmSliceLine { Key = job.Key, Job = job.Info.Name,
                            Times = $"{anchor.Start:HH:mm}–{(anchor.Has(FoldFlags.Running) ? "now" : anchor.End.ToString("HH:mm"))}", Dots = dots });
                }
            }
            // A server with no running jobs gets no group.
            if (lines.Count == 0) continue;
            var srv = _scopes.FirstOrDefault(sc => sc.Key.Equals(server.Server, StringComparison.OrdinalIgnoreCase));
            // A server missing from `_scopes` keeps its raw name and is drawn in gray.
            groups.Add(new RhythmSliceGroup { Server = srv?.Label ?? server.Server, Color = srv?.Color ?? Palette.Gray, Jobs = lines });
        }
        CursorGroups = groups;
        // The title is only extended, so it keeps the pinned minute and day.
        if (groups.Count == 0) CursorTitle += " — nothing runs";
    }
}
