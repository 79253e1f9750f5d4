using System.Globalization;

namespace AgentJobVisibility.Core;

/// <summary>
/// The wording of the fold dialog: days, lanes, the verdict on a day's slot, the days a slot
/// comes up on, and the lines that describe a deviation.
/// </summary>
public static class FoldWords
{
    /// <summary>
    /// A day a person reads: the weekday and the date, locale-aware — "Fri 7" in an English locale.
    /// </summary>
    public static string Day(DateTime day, IFormatProvider? culture = null)
        => day.ToString("ddd d", culture ?? CultureInfo.CurrentCulture);

    /// <summary>
    /// A lane's name: a day, or the two days it is shared across when the lane starts at its origin.
    /// </summary>
    public static string LaneName(DateTime laneStart, int originMinutes, IFormatProvider? culture = null)
        => originMinutes != 0 && laneStart.TimeOfDay == TimeSpan.FromMinutes(originMinutes)
            ? Day(laneStart, culture) + " › " + Day(laneStart.AddDays(1), culture)
            : Day(laneStart, culture);

    /// <summary>A run's kind — it is the instance's own words.</summary>
    public static FoldDeviationKind? KindOf(FoldInstance run) => DaySlots.KindOf(run);

    /// <summary>
    /// What the dialog says of a day: a run's verdict and its duration, or — for a day without
    /// a run — what became of the slot.
    /// </summary>
    public static string Verdict(FoldSlotDay day, FoldJobInfo info, DateTime now, int? failedStep = null,
                                 IFormatProvider? culture = null)
    {
        if (day.Run is { } run)
        {
            var duration = ScheduleDescriber.Duration(run.Duration);
            if (DaySlots.KindOf(run) is not { } kind) return duration;
            var verdict = Deviation(new FoldDeviation { Kind = kind, Instance = run, Lane = day.Lane, Minute = day.Minute },
                                    info, now, failedStep, culture);
            // Failed and canceled lead with the verdict. Late and unscheduled lead with the
            // duration. Running and long verdicts already carry a duration, so they stand alone.
            return kind switch
                {
                    FoldDeviationKind.Failed or FoldDeviationKind.Canceled => $"{verdict} · {duration}",
                    FoldDeviationKind.Late or FoldDeviationKind.Unscheduled => $"{duration} · {verdict}",
                    _ => verdict,
                } + (kind != FoldDeviationKind.Late && run.Has(FoldFlags.Late)
                    ? $" · started {ScheduleDescriber.ShortDuration(run.Late)} late" : "");
        }

        // The first matching flag wins, so a missed slot is reported as missed even when other
        // flags are set.
        if (day.Ghost is not { } ghost) return "";
        if (ghost.Has(FoldFlags.Missed)) return "scheduled, no run recorded";
        if (ghost.Has(FoldFlags.BeforeScheduleChange)) return "before the schedule changed, not checked";
        if (ghost.Has(FoldFlags.BeforeHistory)) return "before the history that is kept, not checked";
        if (ghost.SkippedOnSecondary) return "exits at once on this replica";
        // An unread slot reads as a prediction only while it is still ahead of now.
        return ghost.Start > now ? "predicted from the schedule" : "scheduled, no run read yet";
    }

    /// <summary>
    /// The line beside a slot's graph: which days the job comes up, how many, how often —
    /// <i>Sat 4 only</i>, <i>Mon–Fri</i>, <i>9 days</i>.
    /// </summary>
    public static string Days(FoldSlot slot, FoldResult fold, IFormatProvider? culture = null)
    {
        if (!slot.HasRhythm) return "";

        List<DateTime> days;
        if (slot.DaysRan == 0)
        {
            // It has run nowhere: the days the job is due, future ones only.
            var predicted = slot.Days.Where(d => d.IsPredicted && d.Ghost!.Start > fold.DueCutoff)
                                     .Select(d => d.Day.Date).Distinct().ToList();
            // Being due on every lane is not worth saying.
            if (predicted.Count == 0 || predicted.Count >= fold.Lanes) return "";
            if (predicted.Count == 1) return $"{Day(predicted[0], culture)} · predicted";
            return Weekdays(predicted, culture) ?? $"{predicted.Count}/{fold.Lanes}";
        }

        if (slot.RanEveryDay) return ""; // a daily job says nothing about what is missing from it
        if (slot.IsScheduled)
        {
            // The lanes it ran on against the lanes it was due on, when it missed any.
            var scheduled = slot.Days.Where(d => d.Ghost is { } ghost
                                                 && (RanSince(d) || ghost.Start <= fold.DueCutoff && !ghost.Has(FoldFlags.NotChecked)))
                                     .Select(d => d.Lane).Distinct().Count();
            var ran = slot.Days.Where(RanSince).Select(d => d.Lane).Distinct().Count();
            // Lanes run against lanes due, e.g. "3/5".
            if (ran < scheduled) return $"{ran}/{scheduled}";
            days = slot.Days.Where(RanSince).Select(d => d.Day.Date).Distinct().ToList();
        }
        else days = slot.Days.Where(d => d.Run is { } run && run.Start >= fold.From).Select(d => d.Day.Date).Distinct().ToList();

        if (days.Count == 0) return "";
        var weekdays = days.Select(d => d.DayOfWeek).ToHashSet();
        // Weekdays are named only when the job came up on every due moment falling on those
        // weekdays. With four due Mondays and three Mondays run, the text falls through to a
        // count.
        if (fold.DueMoments(slot.Minute).Count(t => weekdays.Contains(t.DayOfWeek)) <= days.Count)
            if (Weekdays(days, culture) is { } named) return named;

        if (days.Count == 1) return $"{Day(days[0], culture)} only";
        // The denominator never drops below the days run.
        return slot.IsScheduled ? $"{days.Count} days" : $"{slot.DaysRan}/{Math.Max(slot.DaysDue, slot.DaysRan)}";

        // Only scheduled days (with a ghost) whose run started inside the fold count.
        bool RanSince(FoldSlotDay d) => d.Ghost != null && d.Run is { } run && run.Start >= fold.From;
    }

    /// <summary>The weekdays a job comes up on, as ranges; null when they are not a week's pattern.</summary>
    private static string? Weekdays(IReadOnlyList<DateTime> days, IFormatProvider? culture)
    {
        var format = culture ?? CultureInfo.CurrentCulture;
        // Monday becomes 0 and Sunday 6, so ranges run Monday-first. Each key keeps one of its
        // dates only to format the weekday name.
        var byDay = days.GroupBy(d => ((int)d.DayOfWeek + 6) % 7).OrderBy(g => g.Key)
                        .ToDictionary(g => g.Key, g => g.First());
        if (byDay.Count == 1) return $"{ToDay(byDay.Keys.First())} only";
        // All seven weekdays say nothing a count wouldn't.
        if (byDay.Count >= 7) return null;
        // A start is a weekday whose previous weekday is absent. The check wraps, so Sunday (6) is
        // the day before Monday (0).
        var starts = byDay.Keys.Where(d => !byDay.ContainsKey((d + 6) % 7)).ToList();
        // A single start with three or more days is one unbroken run, and it may wrap the week.
        // For example, Sat, Sun and Mon give keys 5, 6 and 0, start 5, and end (5 + 3 - 1) % 7 =
        // 0, so the text is "Sat–Mon".
        if (byDay.Count >= 3 && starts.Count == 1)
            return $"{ToDay(starts[0])}–{ToDay((starts[0] + byDay.Count - 1) % 7)}";
        // Two days, even adjacent ones, are listed rather than ranged. Four or more scattered days
        // are no pattern.
        return byDay.Count > 3 ? null : string.Join(", ", byDay.Keys.Select(ToDay));
        string ToDay(int d) => byDay[d].ToString("ddd", format);
    }

    /// <summary>
    /// A run's kind, said as a run: the failing step, the cancel, a running run with how far
    /// over its usual, a long or late one.
    /// </summary>
    public static string Deviation(FoldDeviation d, FoldJobInfo? info, DateTime now,
                                   int? failedStep = null, IFormatProvider? culture = null)
    {
        var run = d.Instance;
        // A missing or zero median means no norm, which keeps the factor below from dividing by
        // zero.
        var usual = info?.Median is { TotalSeconds: > 0 } m ? m : (TimeSpan?)null;
        var text = d.Kind switch
        {
            FoldDeviationKind.Failed => failedStep is { } step ? $"failed at step {step}" : "failed",
            FoldDeviationKind.Canceled => run.Outcome == RunOutcome.Retry ? "retried" : "canceled",
            // What the run has run so far, against what the job usually takes.
            FoldDeviationKind.Running => $"running {ScheduleDescriber.ShortDuration(now > run.Start ? now - run.Start : run.Duration)}"
                + (usual is { } u
                    ? run.Has(FoldFlags.Long)
                        ? $" · {ScheduleDescriber.Factor((now > run.Start ? now - run.Start : run.Duration).TotalSeconds / u.TotalSeconds, culture)} its norm"
                        : $", usually {ScheduleDescriber.ShortDuration(u)}"
                    : ""),
            FoldDeviationKind.Long => $"{ScheduleDescriber.ShortDuration(run.Duration)}"
                + (usual is { } u2 ? $" · {ScheduleDescriber.Factor(run.Duration.TotalSeconds / u2.TotalSeconds, culture)} its norm"
                                   : " · longer than its norm"),
            FoldDeviationKind.Missed => "no run recorded",
            FoldDeviationKind.Late => $"started {ScheduleDescriber.ShortDuration(run.Late)} late",
            _ => "unscheduled",
        };
        // Late, missed and unscheduled kinds never get the unscheduled suffix.
        return d.Kind is FoldDeviationKind.Failed or FoldDeviationKind.Canceled or FoldDeviationKind.Running or FoldDeviationKind.Long
               && run.Has(FoldFlags.Unscheduled)
            ? $"{text} · unscheduled"
            : text;
    }

    /// <summary>A deviation line as the dialog reads it: the day it fell on, and the count when a job strayed on more than one day.</summary>
    public static string Tag(FoldDeviationGroup group, FoldJobInfo? info, DateTime now,
                             int? failedStep = null, bool withDay = true, IFormatProvider? culture = null)
    {
        var lead = group.Lead;
        // A lone deviation is worded in full. Only groups get the count prefix.
        if (group.Count <= 1) return (withDay ? Day(lead.Day, culture) + " · " : "")
            + Deviation(lead, info, now, failedStep, culture);
        var days = group.Days;
        // This is the last entry in the group's days.
        var last = Day(days[^1].Day, culture);
        var body = group.Kind switch
        {
            FoldDeviationKind.Failed => $"failed, last {last}",
            FoldDeviationKind.Canceled => (days.All(d => d.Instance.Outcome == RunOutcome.Retry) ? "retried"
                    : days.All(d => d.Instance.Outcome == RunOutcome.Canceled) ? "canceled"
                    : "canceled or retried")
                + $", last {last}",
            FoldDeviationKind.Long => $"up to {Deviation(lead, info, now, culture: culture)}",
            FoldDeviationKind.Late => $"started up to {ScheduleDescriber.ShortDuration(lead.Instance.Late)} late",
            FoldDeviationKind.Missed => "no run recorded",
            FoldDeviationKind.Unscheduled => "unscheduled",
            _ => Deviation(lead, info, now, failedStep, culture),
        };
        return $"×{group.Count} · {body}";
    }
}
