using System.Windows;
using System.Windows.Media;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// The procedural family's time scale and pigments.
///
/// The family lays instances out on one linear minute axis of a single day,
/// with helpers for zooming, panning, gridline steps and shared frozen brushes
/// and pens.
/// </summary>
internal static class RhythmScale
{
    public const double MinutesPerDay = 1440;

    /// <summary>The shortest window zooming will produce.</summary>
    public const double MinSpan = 60;

    /// <summary>
    /// Linear map between minutes and pixels, the inverse of Minute. Example: label 240, plot 600,
    /// window 0–1440, minute 720 gives x 540.
    /// </summary>
    public static double X(double minute, double labelWidth, double plot, double start, double end)
        => labelWidth + (minute - start) / (end - start) * plot;

    public static double Minute(double x, double labelWidth, double plot, double start, double end)
        => start + (x - labelWidth) / plot * (end - start);

    /// <summary>Axis timestamps always wear the five-character 24-hour form.</summary>
    public static string Label(double minute, int origin)
    {
        // The C# remainder keeps the sign, so a negative sum is wrapped back into the day: minute
        // 30 with origin −60 gives −30, then 1410, "23:30".
        var m = ((int)Math.Round(minute) + origin) % 1440;
        if (m < 0) m += 1440;
        return $"{m / 60:00}:{m % 60:00}";
    }

    /// <summary>The clock time an axis minute stands for.</summary>
    public static TimeSpan TimeOfDay(double minute, int origin)
    {
        var m = (minute + origin) % MinutesPerDay;
        if (m < 0) m += MinutesPerDay;
        return TimeSpan.FromMinutes(m);
    }

    /// <summary>Scales the window about an anchor minute, kept within one day.</summary>
    public static (double Start, double End) Zoom(double start, double end, double anchor, double factor)
    {
        // The span stays between one hour and one day, and the anchor keeps its fraction of the
        // window: 0–1440 zoomed by 0.5 about 720 gives 360–1080. The 1e-9 guards an empty window.
        var span = Math.Clamp((end - start) * factor, MinSpan, MinutesPerDay);
        var at = (anchor - start) / Math.Max(1e-9, end - start);
        var from = Math.Clamp(anchor - at * span, 0, MinutesPerDay - span);
        return (from, from + span);
    }

    /// <summary>Shifts the window by some minutes, kept within one day.</summary>
    public static (double Start, double End) Pan(double start, double end, double minutes)
    {
        var span = end - start;
        // Assumes a window no wider than a day, since Math.Clamp throws when its lower bound
        // exceeds the upper.
        var from = Math.Clamp(start + minutes, 0, MinutesPerDay - span);
        return (from, from + span);
    }

    private static readonly Dictionary<(Color, int), SolidColorBrush> AlphaCache = new();

    /// <summary>
    /// A foreground brush at reduced alpha, cached per colour/alpha pair so
    /// hover and tooltip repaints reuse one frozen instance instead of
    /// allocating.
    /// </summary>
    public static Brush Alpha(Brush brush, double alpha)
    {
        // A brush that is not solid comes back as it is, with the alpha ignored.
        if (brush is not SolidColorBrush s) return brush;
        var key = (s.Color, (int)Math.Round(alpha * 255));
        // The cache is static and shared by every surface, so it is locked. Entries are never
        // removed.
        lock (AlphaCache)
        {
            if (!AlphaCache.TryGetValue(key, out var b))
            {
                var c = s.Color;
                b = new SolidColorBrush(Color.FromArgb((byte)key.Item2, c.R, c.G, c.B));
                b.Freeze();
                AlphaCache[key] = b;
            }
            return b;
        }
    }

    /// <summary>A frozen pen, safe to share across renders.</summary>
    public static Pen FrozenPen(Brush brush, double thickness, DashStyle? dash = null)
    {
        var pen = new Pen(brush, thickness);
        if (dash is not null) pen.DashStyle = dash;
        pen.Freeze();
        return pen;
    }

    /// <summary>Rounds a coordinate to a device pixel so 1px rules draw crisply.</summary>
    public static double Snap(double v, double scale) => Math.Round(v * scale) / scale;

    /// <summary>The smallest human-sensible gridline step that keeps ticks readable at this zoom.</summary>
    public static double Step(double start, double end, double plot)
    {
        // TimelineScale works in real dates; one calendar day stands in for the
        // axis's minute offset, so the same step ladder serves both.
        var day = DateTime.Today;
        return TimelineScale.Step(day.AddMinutes(start), day.AddMinutes(end), plot, 70).TotalMinutes;
    }

    /// <summary>Gridline ticks in the window, at every multiple of the step.</summary>
    public static IEnumerable<double> Ticks(double start, double end, double step)
    {
        // Starts at the first multiple at or after start: start 95 with step 30 gives 120, 150,
        // and so on. Step must be positive.
        for (var m = Math.Ceiling(start / step) * step; m <= end; m += step)
            yield return m;
    }
}
