/*
 * Expands a job schedule into concrete start times. Occurrences and Next both clamp a range of
 * days to the schedule's active dates and test each day with RunsOnDay. Occurrences then takes
 * every point from TimesOfDay, while Next asks FirstTimeOfDayAfter for the first point past its
 * bound. SubdayInterval supplies the repeat step. Only one-time, daily, weekly, monthly and
 * monthly-relative schedules produce times; every other frequency yields nothing. The class holds
 * no state, so results depend only on the schedule and the arguments.
 */
using AgentJobVisibility.Core.Msdb;

namespace AgentJobVisibility.Core;

public static class ScheduleExpander
{
    /// <summary>Occurrence starts in [from, to) for one schedule. Midnight-crossing subday windows
    /// yield their after-midnight part on each day the schedule runs.</summary>
    public static IEnumerable<DateTime> Occurrences(JobSchedule s, DateTime from, DateTime to)
    {
        if (to <= from) yield break;
        // A missing start date leaves the range unbounded below.
        var activeStart = AgentTime.ToDateTime(s.ActiveStartDate, 0) ?? DateTime.MinValue.Date;
        // An end date in year 9999 means open-ended. Otherwise one day is added, so activeEnd is
        // exclusive and the end date itself still runs.
        var activeEnd = AgentTime.ToDateTime(s.ActiveEndDate, 0) is { Year: < 9999 } e ? e.AddDays(1) : DateTime.MaxValue.Date;

        if (s.Frequency == ScheduleFrequency.Once)
        {
            // A one-time schedule has one moment, the start date plus start time, and it is
            // returned only if it falls in [from, to).
            if (AgentTime.ToDateTime(s.ActiveStartDate, s.ActiveStartTime) is { } at && at >= from && at < to) yield return at;
            yield break;
        }
        if (s.Frequency is not (ScheduleFrequency.Daily or ScheduleFrequency.Weekly or ScheduleFrequency.Monthly or ScheduleFrequency.MonthlyRelative))
            yield break;

        var fromDay = Max(from.Date, activeStart.Date);
        // to.Date is included because times before `to` on that day still count.
        var lastDay = Min(to.Date, activeEnd.Date.AddDays(-1));
        for (var day = fromDay; day <= lastDay; day = day.AddDays(1))
        {
            // Day, week and month spacing is counted from the active start date.
            if (!RunsOnDay(s, day, activeStart.Date)) continue;
            foreach (var time in TimesOfDay(s))
            {
                var occurrence = day + time;
                if (occurrence < from) continue;
                // TimesOfDay yields ascending times, including the after-midnight part that comes
                // first, so the first time at or past `to` ends the day.
                if (occurrence >= to) break;
                yield return occurrence;
            }
        }
    }

    /// <summary>Next start strictly after <paramref name="after"/>. One-time schedules have at most one.</summary>
    public static DateTime? Next(JobSchedule s, DateTime after, int horizonDays = 400)
    {
        if (s.Frequency == ScheduleFrequency.Once)
            return AgentTime.ToDateTime(s.ActiveStartDate, s.ActiveStartTime) is { } at && at > after ? at : null;
        if (s.Frequency is not (ScheduleFrequency.Daily or ScheduleFrequency.Weekly or ScheduleFrequency.Monthly or ScheduleFrequency.MonthlyRelative))
            return null;

        var activeStart = AgentTime.ToDateTime(s.ActiveStartDate, 0) ?? DateTime.MinValue.Date;
        var activeEnd = AgentTime.ToDateTime(s.ActiveEndDate, 0) is { Year: < 9999 } e ? e.AddDays(1) : DateTime.MaxValue.Date;
        var fromDay = Max(after.Date, activeStart.Date);
        // The horizon caps the walk, so a schedule with no run within horizonDays days returns
        // null.
        var lastDay = Min(after.Date.AddDays(horizonDays), activeEnd.Date.AddDays(-1));
        for (var day = fromDay; day <= lastDay; day = day.AddDays(1))
        {
            if (!RunsOnDay(s, day, activeStart.Date)) continue;
            // Only the day holding `after` needs a lower bound; each later day takes its first
            // time.
            var firstTime = FirstTimeOfDayAfter(s, day == after.Date ? after.TimeOfDay : null);
            if (firstTime is { } t) return day + t;
        }
        return null;
    }

    private static TimeSpan? FirstTimeOfDayAfter(JobSchedule s, TimeSpan? after)
    {
        var start = AgentTime.ToTimeOfDay(s.ActiveStartTime);
        // An end time of zero or less means the window runs to 23:59:59.
        var end = s.ActiveEndTime <= 0 ? new TimeSpan(23, 59, 59) : AgentTime.ToTimeOfDay(s.ActiveEndTime);

        // A window past midnight without a step falls through and is treated as a single start
        // time.
        if (end < start)
        {
            // the repeating window spans midnight: take the first of the day's times that qualifies
            if (SubdayInterval(s) is not null)
                return TimesOfDay(s).Cast<TimeSpan?>().FirstOrDefault(time => after is null || time > after);
        }

        if (after is null || start > after) return start;
        if (SubdayInterval(s) is not { } step) return null;
        // Rounds up to the next step strictly after `after`. With start 08:00, a 15-minute step
        // and after 08:20, 20/15 = 1, plus 1 gives 2 steps, so the result is 08:30. An `after` of
        // exactly 08:15 also gives 08:30.
        var next = start + TimeSpan.FromTicks(step.Ticks * ((after.Value - start).Ticks / step.Ticks + 1));
        // A point past the end time or past midnight gives null, so Next moves on to the next
        // matching day.
        return next <= end && next < TimeSpan.FromDays(1) ? next : null;
    }

    /// <summary>Time-of-day points on a day the schedule runs: walks the subday window with interval steps.</summary>
    public static IEnumerable<TimeSpan> TimesOfDay(JobSchedule s)
    {
        var start = AgentTime.ToTimeOfDay(s.ActiveStartTime);
        // Subday types 0 and 1, or a non-positive interval, mean one run at the start time.
        if (s.FreqSubdayType is 0 or 1 || s.FreqSubdayInterval <= 0)
        {
            yield return start;
            yield break;
        }
        var end = s.ActiveEndTime <= 0 ? new TimeSpan(23, 59, 59) : AgentTime.ToTimeOfDay(s.ActiveEndTime);
        // An unrecognised subday type steps a whole day, so only the start time is yielded.
        var step = s.FreqSubdayType switch
        {
            2 => TimeSpan.FromSeconds(s.FreqSubdayInterval), // seconds
            4 => TimeSpan.FromMinutes(s.FreqSubdayInterval), // minutes
            8 => TimeSpan.FromHours(s.FreqSubdayInterval), // hours
            _ => TimeSpan.FromDays(1),
        };
        var day = TimeSpan.FromDays(1);
        if (end < start) // window spans midnight: walk the part past midnight, then the part from start to midnight
        {
            // Example: start 22:00, a 90-minute step, end 02:00. 120/90 = 1 step reaches 23:30,
            // which is still before midnight, so one more step gives 25:00. That yields 01:00,
            // then 22:00 and 23:30.
            var steps = (day - start).Ticks / step.Ticks;
            var firstPostMidnight = start + TimeSpan.FromTicks(step.Ticks * steps);
            if (firstPostMidnight < day) firstPostMidnight += step;
            for (var t = firstPostMidnight - day; t <= end; t += step) yield return t;
            for (var t = start; t < day; t += step) yield return t;
        }
        else
        {
            // The t < day check stops the walk at midnight when the end defaults to 23:59:59.
            for (var t = start; t <= end && t < day; t += step) yield return t;
        }
    }

    public static bool RunsOnDay(JobSchedule s, DateTime day, DateTime activeStart)
    {
        // Clamping to 1 keeps the modulo below from dividing by zero.
        int factor = Math.Max(1, s.FreqRecurrenceFactor);
        // Monthly compares the day of the month exactly, so day 31 matches only in months that
        // have one. For MonthlyRelative, a missing nth match gives default(DateTime), which does
        // not equal the day being tested.
        return s.Frequency switch
        {
            ScheduleFrequency.Daily => ((int)(day - activeStart).TotalDays % Math.Max(1, s.FreqInterval)) == 0,
            ScheduleFrequency.Weekly =>
                (s.FreqInterval & (1 << (int)day.DayOfWeek)) != 0
                && (int)((StartOfWeek(day) - StartOfWeek(activeStart)).TotalDays / 7) % factor == 0,
            ScheduleFrequency.Monthly =>
                MonthsBetween(activeStart, day) % factor == 0 && day.Day == s.FreqInterval,
            ScheduleFrequency.MonthlyRelative =>
                MonthsBetween(activeStart, day) % factor == 0 && OrdinalDays(s, day) is { } days &&
                s.FreqRelativeInterval switch { 1 => days.ElementAtOrDefault(0), 2 => days.ElementAtOrDefault(1), 4 => days.ElementAtOrDefault(2), 8 => days.ElementAtOrDefault(3), 16 => days[^1], _ => default } == day,
            _ => false,
        };
    }

    /// <summary>
    /// Codes 1 to 7 are Sunday to Saturday, matching DayNames.
    /// </summary>
    private static bool MatchesRelativeDay(int freqInterval, DateTime d) => freqInterval switch
    {
        >= 1 and <= 7 => (int)d.DayOfWeek == freqInterval - 1,
        8 => true, // day
        9 => d.DayOfWeek is not (DayOfWeek.Sunday or DayOfWeek.Saturday), // weekday
        10 => d.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday, // weekend day
        _ => false,
    };

    /// <summary>
    /// Counts calendar months and ignores the day, so 31 January to 1 February is 1.
    /// </summary>
    private static int MonthsBetween(DateTime from, DateTime to) => (to.Year - from.Year) * 12 + to.Month - from.Month;
    /// <summary>
    /// Weeks start on Sunday, so weekly spacing is counted between Sunday-based weeks.
    /// </summary>
    private static DateTime StartOfWeek(DateTime d) => d.Date.AddDays(-(int)d.DayOfWeek);
    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;
    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

    /// <summary>Repeat interval within a day when the subday unit is seconds, minutes or hours; null for any other unit or a non-positive interval.</summary>
    public static TimeSpan? SubdayInterval(JobSchedule s) => s.FreqSubdayType switch
    {
        2 when s.FreqSubdayInterval > 0 => TimeSpan.FromSeconds(s.FreqSubdayInterval),
        4 when s.FreqSubdayInterval > 0 => TimeSpan.FromMinutes(s.FreqSubdayInterval),
        8 when s.FreqSubdayInterval > 0 => TimeSpan.FromHours(s.FreqSubdayInterval),
        _ => null,
    };

    /// <summary>
    /// Lists the month's matching dates in ascending order. Every month has all seven weekdays, so
    /// the list is empty, and null is returned, only for a FreqInterval outside 1 to 10.
    /// </summary>
    private static List<DateTime>? OrdinalDays(JobSchedule s, DateTime day)
    {
        var days = Enumerable.Range(1, DateTime.DaysInMonth(day.Year, day.Month))
            .Select(d => new DateTime(day.Year, day.Month, d))
            .Where(d => MatchesRelativeDay(s.FreqInterval, d))
            .ToList();
        return days.Count == 0 ? null : days;
    }
}
