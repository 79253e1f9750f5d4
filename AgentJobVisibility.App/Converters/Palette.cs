using System.Windows.Media;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Converters;

/// <summary>
/// Interface colours: outcome and status colours, their low-alpha tints, one fill per server,
/// and the concurrency heat ramp built from the same green/amber/red.
/// </summary>
public static class Palette
{
    // Outcome and status colours.
    public static readonly SolidColorBrush Blue = Freeze(255, 0, 120, 212);
    public static readonly SolidColorBrush Purple = Freeze(255, 122, 75, 214);
    public static readonly SolidColorBrush Green = Freeze(255, 46, 139, 87);
    public static readonly SolidColorBrush Amber = Freeze(255, 210, 154, 0);
    public static readonly SolidColorBrush Red = Freeze(255, 192, 57, 43);
    public static readonly SolidColorBrush Gray = Freeze(255, 128, 128, 128);

    // Low-alpha washes of the status colours (alpha 0.20, amber 0.25).
    public static readonly SolidColorBrush BlueTint = Freeze(0x33, 0x00, 0x78, 0xD4);
    public static readonly SolidColorBrush GreenTint = Freeze(0x33, 0x2E, 0x8B, 0x57);
    public static readonly SolidColorBrush AmberTint = Freeze(0x40, 0xD2, 0x9A, 0x00);
    public static readonly SolidColorBrush RedTint = Freeze(0x33, 0xC0, 0x39, 0x2B);

    /// <summary>
    /// Per-server colours, used in order and reused from the start when there are more
    /// servers than colours.
    /// </summary>
    public static readonly SolidColorBrush[] Servers =
    [
        Freeze(255, 0, 120, 212), Freeze(255, 122, 75, 214), Freeze(255, 0, 140, 140),
        Freeze(255, 194, 85, 0), Freeze(255, 142, 86, 46), Freeze(255, 177, 70, 140),
        Freeze(255, 79, 107, 237), Freeze(255, 92, 126, 16), Freeze(255, 0, 90, 158),
        Freeze(255, 155, 46, 166), Freeze(255, 58, 138, 122), Freeze(255, 160, 97, 0),
    ];

    /// <summary>
    /// The double modulo keeps negative indices in range: with 12 colours, -1 gives ((-1 % 12) +
    /// 12) % 12 = 11.
    /// </summary>
    public static SolidColorBrush Server(int index) => Servers[(index % Servers.Length + Servers.Length) % Servers.Length];

    /// <summary>
    /// Retry and Canceled share amber; any unlisted outcome is gray.
    /// </summary>
    public static SolidColorBrush ForOutcome(RunOutcome outcome) => outcome switch
    {
        RunOutcome.Succeeded => Green,
        RunOutcome.Failed => Red,
        RunOutcome.Retry => Amber,
        RunOutcome.Canceled => Amber,
        RunOutcome.InProgress or RunOutcome.Running => Blue,
        _ => Gray,
    };

    /// <summary>
    /// Unlisted outcomes fall back to the enum member name.
    /// </summary>
    public static string OutcomeText(RunOutcome outcome) => outcome switch
    {
        RunOutcome.Succeeded => "Succeeded",
        RunOutcome.Failed => "Failed",
        RunOutcome.Retry => "Retry",
        RunOutcome.Canceled => "Canceled",
        RunOutcome.InProgress => "In progress",
        RunOutcome.Running => "Running",
        _ => outcome.ToString(),
    };

    /// <summary>
    /// Heat ramp: green through amber to red as concurrency approaches the peak, with the alpha
    /// climbing along. Normalised to the peak; a single run stays transparent.
    /// </summary>
    public static SolidColorBrush Heat(int concurrent, int peak)
    {
        if (concurrent <= 1) return Transparent;
        // t runs from 0 at one run to 1 at the peak; a peak of 2 or less forces t = 1, avoiding a
        // zero divisor. Example: 3 concurrent, peak 5 gives t = 0.5, pure amber.
        var t = peak <= 2 ? 1.0 : (concurrent - 1.0) / (peak - 1.0);
        var (r, gc, b) = t < 0.5
            ? Lerp((46, 139, 87), (210, 154, 0), t * 2)
            : Lerp((210, 154, 0), (192, 57, 43), (t - 0.5) * 2);
        // Alpha climbs from 80 at t = 0 to 224 at t = 1; t = 0.5 gives 152.
        return Freeze((byte)(80 + t * 144), r, gc, b);
    }

    /// <summary>
    /// Byte casts truncate rather than round.
    /// </summary>
    private static (byte R, byte G, byte B) Lerp((int R, int G, int B) a, (int R, int G, int B) b, double t)
        => ((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    public static readonly SolidColorBrush Transparent = Freeze(0, 0, 0, 0);

    /// <summary>
    /// Frozen brushes are read-only, so the static instances can be shared across the interface and
    /// threads.
    /// </summary>
    public static SolidColorBrush Freeze(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}
