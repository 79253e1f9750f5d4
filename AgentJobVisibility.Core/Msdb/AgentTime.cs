namespace AgentJobVisibility.Core.Msdb;

/// <summary>
/// SQL Agent stores dates and times as integers: dates as YYYYMMDD, times as HHMMSS.
/// </summary>
public static class AgentTime
{
    public static DateTime? ToDateTime(int date, int time)
    {
        // Zero or a negative value gives no date.
        if (date <= 0) return null;

        var year = date / 10000;
        var month = (date / 100) % 100;
        var day = date % 100;

        // Invalid parts return null instead of letting the DateTime constructor throw. For
        // example, day 30 of February gives null.
        if (year < 1900 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month)) return null;

        return new DateTime(year, month, day).Add(ToTimeOfDay(time));
    }

    public static DateOnly? ToDate(int date) => ToDateTime(date, 0) is { } d ? DateOnly.FromDateTime(d) : null;

    /// <summary>HHMMSS time of day, each part clamped to its valid range.</summary>
    public static TimeSpan ToTimeOfDay(int time)
    {
        if (time <= 0) return TimeSpan.Zero;
        // Each part is clamped rather than rejected, so 256199 becomes 23:59:59.
        var hh = Math.Min(time / 10000, 23);
        var mm = Math.Min((time / 100) % 100, 59);
        var ss = Math.Min(time % 100, 59);
        return new TimeSpan(hh, mm, ss);
    }

    /// <summary>SQL Agent run_duration is HHMMSS packed into an integer, not seconds.</summary>
    public static TimeSpan ToDuration(int duration)
    {
        if (duration <= 0) return TimeSpan.Zero;

        // Hours are not clamped, so long runs keep their length. For example, 1003000 becomes 100
        // hours 30 minutes, which is 361800 seconds.
        var hh = (long)(duration / 10000);
        var mm = (long)((duration / 100) % 100);
        var ss = (long)(duration % 100);
        return TimeSpan.FromSeconds((hh * 3600) + (mm * 60) + ss);
    }

    /// <summary>Encode a local wall-clock instant back into SQL Agent's YYYYMMDD integer.</summary>
    public static int ToAgentDate(DateTime value) => (value.Year * 10000) + (value.Month * 100) + value.Day;
}
