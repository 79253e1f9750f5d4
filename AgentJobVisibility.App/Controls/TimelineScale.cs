/*
 * Chooses a tick interval for a time axis and lists the tick times, and also looks up theme
 * brushes with a fallback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using WpfApplication = System.Windows.Application;

namespace AgentJobVisibility.App.Controls;

internal static class TimelineScale
{
    private static readonly TimeSpan[] Steps =
    [
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(3),
        TimeSpan.FromHours(6),
        TimeSpan.FromHours(12),
        TimeSpan.FromDays(1),
        TimeSpan.FromDays(2),
        TimeSpan.FromDays(7),
        TimeSpan.FromDays(14),
        TimeSpan.FromDays(30),
    ];

    /// <summary>
    /// Returns the first ladder step whose on-screen width reaches minPixels. For 24 hours over 960
    /// pixels with the default 90, two hours gives 80 and three hours gives 120, so three hours is
    /// chosen. An empty span or zero width yields one hour, and a width too narrow for any step
    /// yields the largest step.
    /// </summary>
    public static TimeSpan Step(DateTime from, DateTime to, double width, double minPixels = 90)
    {
        var span = to - from;
        if (span <= TimeSpan.Zero || width <= 0)
        {
            return TimeSpan.FromHours(1);
        }

        foreach (var step in Steps)
        {
            if (step.TotalSeconds / span.TotalSeconds * width >= minPixels)
            {
                return step;
            }
        }

        return Steps[^1];
    }

    public static IEnumerable<DateTime> Ticks(DateTime from, DateTime to, TimeSpan step)
    {
        // Sub-day steps round down to a multiple of the step counted from midnight. For example,
        // 09:07 with a 15-minute step gives 09:00, which is before from and so moves to 09:15.
        // Steps of a day or more start from midnight.
        var tick = step >= TimeSpan.FromDays(1)
            ? from.Date
            : from.Date.AddTicks((from - from.Date).Ticks / step.Ticks * step.Ticks);
        if (tick < from)
        {
            tick += step;
        }

        for (; tick <= to; tick += step)
        {
            yield return tick;
        }
    }

    public static Brush Resource(string key, Brush fallback) =>
        WpfApplication.Current?.TryFindResource(key) as Brush ?? fallback;
}
