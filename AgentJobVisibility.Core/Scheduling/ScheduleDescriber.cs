/*
 * Turns one agent job schedule into a one-line English description, and holds the compact
 * formatters for durations, ratios and counts that the views print. Describe first picks a head
 * phrase from the frequency. Recurring schedules then get one of two tails, chosen by
 * ScheduleExpander.SubdayInterval: a single start time, or a repeat step with its start and end
 * times.
 */
using AgentJobVisibility.Core.Msdb;

namespace AgentJobVisibility.Core;

public static class ScheduleDescriber
{
    /// <summary>
    /// Indexed in DayOfWeek order, Sunday first, matching both the weekly bitmask bits and the
    /// relative day codes 1 to 7.
    /// </summary>
    private static readonly string[] DayNames =
        ["Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday"];

    public static string Describe(JobSchedule s)
    {
        // Weekly reads FreqInterval as a day bitmask, Monthly reads it as a day of the month, and
        // MonthlyRelative reads it as a day kind. FreqRecurrenceFactor is the spacing in weeks or
        // months. An unrecognised frequency shows its raw FreqType.
        var head = s.Frequency switch
        {
            ScheduleFrequency.Once => "Once on " + (AgentTime.ToDateTime(s.ActiveStartDate, s.ActiveStartTime)?.ToString("yyyy-MM-dd HH:mm") ?? "?"),
            ScheduleFrequency.Daily => s.FreqInterval <= 1 ? "Daily" : $"Every {s.FreqInterval} days",
            ScheduleFrequency.Weekly => (s.FreqRecurrenceFactor <= 1 ? "Weekly on " : $"Every {s.FreqRecurrenceFactor} weeks on ") + WeekDays(s.FreqInterval),
            ScheduleFrequency.Monthly => (s.FreqRecurrenceFactor <= 1 ? "Monthly" : $"Every {s.FreqRecurrenceFactor} months") + $" on day {s.FreqInterval}",
            ScheduleFrequency.MonthlyRelative => (s.FreqRecurrenceFactor <= 1 ? "Monthly" : $"Every {s.FreqRecurrenceFactor} months") + " on the " + Relative(s.FreqRelativeInterval) + " " + RelativeDay(s.FreqInterval),
            ScheduleFrequency.AgentStart => "When SQL Server Agent starts",
            ScheduleFrequency.Idle => "When the CPU is idle",
            _ => $"Frequency {s.FreqType}"
        };
        // These kinds have no daily time pattern, so the head phrase is the whole description.
        if (s.Frequency is ScheduleFrequency.Once or ScheduleFrequency.AgentStart or ScheduleFrequency.Idle) return head;

        var start = AgentTime.ToTimeOfDay(s.ActiveStartTime);
        var interval = ScheduleExpander.SubdayInterval(s);
        // With no subday step the schedule fires once per day, for example "Daily at 02:30". The
        // backslash escapes the colon, as TimeSpan custom formats require.
        if (interval is not { } repeat) return $"{head} at {start:hh\\:mm}";
        var end = AgentTime.ToTimeOfDay(s.ActiveEndTime);
        // Example: FreqInterval 2 with a 15-minute step from 08:00 to 18:00 gives "Every 2 days,
        // every 15m between 08:00 and 18:00".
        return $"{head}, every {Duration(repeat)} between {start:hh\\:mm} and {end:hh\\:mm}";
    }

    private static string WeekDays(int mask)
    {
        // Bit i selects DayNames[i], shortened to three letters. Mask 62 (bits 1 to 5) gives "Mon,
        // Tue, Wed, Thu, Fri".
        var days = Enumerable.Range(0, 7).Where(i => (mask & (1 << i)) != 0).Select(i => DayNames[i][..3]).ToList();
        return days.Count == 7 ? "every day" : days.Count == 0 ? "no days" : string.Join(", ", days);
    }

    /// <summary>
    /// The ordinal is coded as powers of two; any other value shows "?".
    /// </summary>
    private static string Relative(int r) => r switch
    {
        1 => "first", 2 => "second", 4 => "third", 8 => "fourth", 16 => "last", _ => "?"
    };

    private static string RelativeDay(int i)
    {
        // Codes 1 to 7 name Sunday to Saturday, and 8 to 10 name broader kinds of day.
        if (i is >= 1 and <= 7) return DayNames[i - 1];
        return i switch { 8 => "day", 9 => "weekday", 10 => "weekend day", _ => "?" };
    }

    /// <summary>Compact duration: 0s, 45s, 3m 05s, 2h 15m, 1d 4h.</summary>
    public static string Duration(TimeSpan t)
    {
        // Negative spans also land here and print "0s".
        if (t.TotalSeconds < 1) return "0s";
        if (t.TotalMinutes < 1) return $"{(int)t.TotalSeconds}s";
        if (t.TotalHours < 1) return t.Seconds == 0 ? $"{t.Minutes}m" : $"{t.Minutes}m {t.Seconds:00}s";
        // Seconds are dropped from an hour up. For example, 3h 05m 40s prints "3h 05m".
        if (t.TotalDays < 1) return t.Minutes == 0 ? $"{t.Hours}h" : $"{t.Hours}h {t.Minutes:00}m";
        // From a day up only days and hours are kept, so 1d 4h 50m prints "1d 4h".
        return $"{(int)t.TotalDays}d {t.Hours}h";
    }

    /// <summary>Short label for a bar: whole minutes from ten minutes up to an hour, otherwise as <see cref="Duration"/>.</summary>
    public static string ShortDuration(TimeSpan t) =>
        t is { TotalMinutes: >= 10, TotalHours: < 1 } ? $"{t.Minutes}m" : Duration(t);

    /// <summary>A ratio as a multiplier with one decimal below ~10 ("1.5×", "19×"); blank when zero, negative or non-finite.</summary>
    public static string Factor(double ratio, IFormatProvider? culture = null) =>
        double.IsNaN(ratio) || double.IsInfinity(ratio) || ratio <= 0 ? ""
            : ratio.ToString(ratio < 9.95 ? "0.0" : "0", culture) + "×";

    /// <summary>An event count for a tight corner: 985 → "985", 3 400 → "3.4k",
    /// 66 500 → "66.5k", 2 100 000 → "2.1M".</summary>
    public static string CompactCount(int count, IFormatProvider? culture = null) => count switch
    {
        < 1_000 => Math.Max(0, count).ToString(culture),
        < 9_950 => (count / 1_000.0).ToString("0.#", culture) + "k",
        < 999_500 => (count / 1_000.0).ToString("0", culture) + "k",
        < 9_950_000 => (count / 1_000_000.0).ToString("0.#", culture) + "M",
        _ => (count / 1_000_000.0).ToString("0", culture) + "M",
    };
}
