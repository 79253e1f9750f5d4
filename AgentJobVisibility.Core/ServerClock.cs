namespace AgentJobVisibility.Core;

/// <summary>
/// The server's clock. <see cref="For"/> resolves the server's time zone once: an explicitly
/// configured zone first, then the desktop's own zone when its current UTC offset equals the
/// server's, then UTC for a zero offset; otherwise only the fixed offset is known.
/// </summary>
public sealed class ServerClock
{
    private readonly TimeZoneInfo? _zone;
    private readonly TimeSpan _serverOffset;
    private readonly TimeSpan _localOffset;

    private ServerClock(TimeZoneInfo? zone, TimeSpan serverOffset, TimeSpan localOffset)
    {
        _zone = zone;
        _serverOffset = serverOffset;
        _localOffset = localOffset;
    }

    /// <param name="candidates">zone ids reported by the server; empty accepts the desktop's zone</param>
    /// <param name="overrideZoneId"><c>null</c> or empty = not overridden; an unresolvable id falls back as well</param>
    public static ServerClock For(TimeSpan serverUtcOffset, IReadOnlyList<string> candidates, string? overrideZoneId)
    {
        TimeZoneInfo local = TimeZoneInfo.Local;
        // Sampled once here; the fixed-offset conversions keep using it even after the desktop's
        // offset changes.
        TimeSpan localOffset = local.GetUtcOffset(DateTime.Now);
        TimeZoneInfo? zone = null;
        if (overrideZoneId is { Length: > 0 })
        {
            zone = TryFind(overrideZoneId);
        }
        // The desktop zone is adopted only when its current offset equals the server's and the
        // server listed no candidates or listed this id, compared case-insensitively.
        zone ??= localOffset == serverUtcOffset
                 && (candidates.Count == 0 || candidates.Contains(local.Id, StringComparer.OrdinalIgnoreCase))
            ? local : null;
        zone ??= serverUtcOffset == TimeSpan.Zero ? TimeZoneInfo.Utc : null;
        return new ServerClock(zone, serverUtcOffset, localOffset);
    }

    public bool IsZoneKnown => _zone is not null;

    public static TimeZoneInfo? TryFind(string id)
    {
        // Any lookup failure, not only an unknown id, yields null so For can fall back.
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch { return null; }
    }

    /// <summary>The resolved zone's id, or the fixed server offset when none resolved.</summary>
    public string Description => _zone is null
        ? $"UTC{(_serverOffset < TimeSpan.Zero ? "−" : "+")}{_serverOffset.Duration():hh\\:mm}"
        : _zone.Id;

    /// <summary>True when server times need no shift into this desktop's frame — the resolved zone is
    /// the desktop's own, or (no zone) server and desktop offsets agree.</summary>
    public bool IsLocalZone =>
        _zone is null
            ? _serverOffset == _localOffset
            : string.Equals(_zone.Id, TimeZoneInfo.Local.Id, StringComparison.OrdinalIgnoreCase);

    public DateTime ToLocal(DateTime serverTime)
    {
        // Kind and value pass through untouched.
        if (IsLocalZone)
        {
            return serverTime;
        }
        if (_zone is not null)
        {
            // Unspecified kind makes ConvertTime read the value in the source zone; a Local or Utc
            // kind that disagrees with the source zone would throw.
            DateTime spring = DateTime.SpecifyKind(serverTime, DateTimeKind.Unspecified);
            // A wall time skipped by a forward clock change would make ConvertTime throw, so it
            // moves one hour later; 02:30 in a skipped hour becomes 03:30.
            if (_zone.IsInvalidTime(spring))
            {
                spring = spring.AddHours(1);
            }
            return TimeZoneInfo.ConvertTime(spring, _zone, TimeZoneInfo.Local);
        }
        // Server +02:00 and desktop −05:00: 10:00 server becomes 10:00 − 2h − 5h = 03:00 local.
        return serverTime - _serverOffset + _localOffset;
    }

    public DateTime ToServer(DateTime localTime)
    {
        if (IsLocalZone)
        {
            return localTime;
        }
        if (_zone is not null)
        {
            DateTime spring = DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified);
            if (TimeZoneInfo.Local.IsInvalidTime(spring))
            {
                spring = spring.AddHours(1);
            }
            return TimeZoneInfo.ConvertTime(spring, TimeZoneInfo.Local, _zone);
        }
        return localTime + _serverOffset - _localOffset;
    }

    public JobInterval ToLocal(JobInterval interval) =>
        IsLocalZone ? interval : interval.WithTimes(ToLocal(interval.Start), ToLocal(interval.End));

    /// <summary>A clock that shifts nothing: server and desktop share the desktop's current offset.</summary>
    public static readonly ServerClock Identity =
        new(null, TimeZoneInfo.Local.GetUtcOffset(DateTime.Now), TimeZoneInfo.Local.GetUtcOffset(DateTime.Now));
}
