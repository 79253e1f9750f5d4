using System;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// One step of the track's navigation history - the visible window and what
/// produced it. <see cref="From"/> and <see cref="To"/> are UTC times.
/// </summary>
public sealed record BeadZoom(DateTime From, DateTime To, BeadZoomKind Kind)
{
    /// <summary>
    /// A jump onto a span, padded on each side by a twenty-fifth of its length
    /// and clamped to the range a <see cref="DateTime"/> can hold.
    /// </summary>
    public static BeadZoom IntoBucket(long spanStartTicks, long spanEndTicks)
    {
        // Integer division: a 1000-tick span pads 40 ticks each side, and spans under 25 ticks get
        // none.
        var pad = (spanEndTicks - spanStartTicks) / 25;
        // The clamps keep new DateTime(ticks) from throwing near either end.
        var from = Math.Max(DateTime.MinValue.Ticks, spanStartTicks - pad);
        var to = Math.Min(DateTime.MaxValue.Ticks, spanEndTicks + pad);
        return new BeadZoom(new(from), new(to), BeadZoomKind.Jump);
    }
}
