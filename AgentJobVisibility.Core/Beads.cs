namespace AgentJobVisibility.Core;

/// <summary>
/// The size a run is drawn at, by how long it took.
/// </summary>
public static class BeadSizes
{
    /// Under a minute, under ten minutes, under an hour, and longer.
    public static BeadSize Of(TimeSpan duration) =>
        duration < TimeSpan.FromMinutes(1) ? BeadSize.Small :
        duration < TimeSpan.FromMinutes(10) ? BeadSize.Medium :
        duration < TimeSpan.FromHours(1) ? BeadSize.Large : BeadSize.Huge;
}

/// The shape a run is drawn in, by its outcome.
public enum BeadShape
{
    Dot,
    /// The run was cancelled or retried.
    Square,
    /// The run failed.
    Diamond,
    /// The run is still in flight.
    Ring
}

/// One run as the views draw it: when it started and how long it took, its shape by outcome and
/// its size by duration.
public readonly struct Bead
{
    private readonly long _startTicks;

    private readonly int _durationSeconds;
    /// 0 where there is no norm.
    private readonly int _medianMs;

    private readonly int _run;
    private readonly BeadShape _shape;
    private readonly BeadSize _size;
    private readonly bool _long;
    private readonly bool _hasNorm;

    public Bead(long startTicks, int durationSeconds, double medianSeconds, BeadShape shape, bool isLong, int run, bool? hasNorm = null)
    {
        _startTicks = startTicks;
        _durationSeconds = Math.Max(0, durationSeconds);
        // The median is kept as whole milliseconds in an int. NaN, zero or negative means no norm,
        // and the value is capped at int.MaxValue ms. For example, 2.5 s is stored as 2500; 0.0004
        // s rounds to 0 and so counts as no norm.
        _medianMs = double.IsNaN(medianSeconds) || medianSeconds <= 0 ? 0 : (int)Math.Min(int.MaxValue, Math.Round(medianSeconds * 1000));
        _run = run;
        _shape = shape;
        // Size is taken from the clamped duration, so a negative duration draws Small.
        _size = BeadSizes.Of(TimeSpan.FromSeconds(DurationSeconds)); // Set once, here.
        _long = isLong;
        // HasNorm defaults to whether a median survived. An explicit value may disagree with the
        // median, for example true with a zero median.
        this._hasNorm = hasNorm ?? _medianMs > 0;
    }

    /// The job's start time, in DateTime.Ticks.
    public long StartTicks => _startTicks;

    /// How long the run took - seconds.
    public int DurationSeconds => _durationSeconds;
    /// The usual time of its key. 0 where there is no norm.
    public double MedianSeconds => _medianMs / 1000.0;

    public int Run => _run;
    public BeadShape Shape => _shape;
    public BeadSize Size => _size;
    /// The run took longer than usual.
    public bool Long => _long;
    /// Whether the key has a usual time.
    public bool HasNorm => _hasNorm;

    /// <summary>
    /// The multiplication is done in long, so a capped int duration does not overflow.
    /// </summary>
    public long EndTicks => StartTicks + DurationSeconds * TimeSpan.TicksPerSecond;
    /// The ring is the run still in flight.
    public bool IsRunning => Shape == BeadShape.Ring;
    /// 1.0 is the usual, whatever the units.
    public double Ratio => _medianMs <= 0 ? 0 : _durationSeconds * 1000.0 / _medianMs;

    /// Where the key's runs usually end.
    public long UsualEndTicks => StartTicks + _medianMs * TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// The flag the run carries - diamond is Failed, square is Canceled, ring is Running.
    /// </summary>
    public BeadNote Note => Shape switch
    {
        BeadShape.Diamond => BeadNote.Failed,
        BeadShape.Square => BeadNote.Canceled,
        BeadShape.Ring => BeadNote.Running,
        _ => Long ? BeadNote.Long : BeadNote.None
    };

    public static BeadShape ShapeOf(RunOutcome outcome) => outcome switch
    {
        RunOutcome.Failed => BeadShape.Diamond,
        RunOutcome.Retry or RunOutcome.Canceled => BeadShape.Square,
        RunOutcome.InProgress or RunOutcome.Running => BeadShape.Ring,
        _ => BeadShape.Dot
    };

    public static Bead Of(DateTime start, TimeSpan duration, RunOutcome outcome, TimeSpan? median, bool isLong, int run) =>
        new(start.Ticks, Seconds(duration), median?.TotalSeconds ?? 0, ShapeOf(outcome), isLong, run, median != null);

    /// A negative duration counts as zero; one too long for an int is capped.
    private static int Seconds(TimeSpan t) => t <= TimeSpan.Zero ? 0 : t.TotalSeconds < int.MaxValue ? (int)t.TotalSeconds : int.MaxValue;
}

/// The things a run is flagged for, worst first.
public enum BeadNote : byte { None, Failed, Canceled, Long, Running, }

/// How many beads carry each note.
public readonly record struct BeadCounts(int Failed, int Canceled, int Long, int Running)
{
    public int Total => Failed + Canceled + Long + Running;
    public bool Any => Total > 0;
    /// <summary>
    /// Running beads are not problems.
    /// </summary>
    public int Problems => Failed + Canceled + Long;

    /// The badge a crowd of these wears: failed over cancelled over long.
    public BeadBadge Badge =>
        Failed > 0 ? BeadBadge.Failed : Canceled > 0 ? BeadBadge.Canceled : Long > 0 ? BeadBadge.Long : BeadBadge.None;

    /// The note a crowd of these wears: failed over cancelled over long over running.
    public BeadNote Worst =>
        Failed > 0 ? BeadNote.Failed : Canceled > 0 ? BeadNote.Canceled
        : Long > 0 ? BeadNote.Long : Running > 0 ? BeadNote.Running : BeadNote.None;

    public int CountOf(BeadNote note) => note switch
    {
        BeadNote.Failed => Failed,
        BeadNote.Canceled => Canceled,
        BeadNote.Long => Long,
        BeadNote.Running => Running,
        _ => 0
    };

    public static BeadCounts Of(BeadNote note) => note switch
    {
        BeadNote.Failed => new(1, 0, 0, 0),
        BeadNote.Canceled => new(0, 1, 0, 0),
        BeadNote.Long => new(0, 0, 1, 0),
        BeadNote.Running => new(0, 0, 0, 1),
        _ => default
    };

    public static BeadCounts operator +(BeadCounts a, BeadCounts b) => new(a.Failed + b.Failed, a.Canceled + b.Canceled, a.Long + b.Long, a.Running + b.Running);
}

/// <summary>
/// The notable beads of one list, as places in order, with the counts per note before every place.
/// </summary>
public sealed class BeadNotables
{
    private readonly int[] _beads;   // each place's bead, in order
    /// <summary>
    /// Entry 4*p + slot counts the notes of that slot in places before p. For example, notes Failed
    /// then Long give 0,0,0,0 | 1,0,0,0 | 1,0,1,0.
    /// </summary>
    private readonly int[] _before;  // counts before each place, per note (BeadNote order), n+1

    private BeadNotables(int[] beads, int[] before) { _beads = beads; _before = before; }

    /// <summary>
    /// None falls into the Running slot, but None beads are never placed.
    /// </summary>
    static int Slot(BeadNote note) => note switch
        { BeadNote.Failed => 0, BeadNote.Canceled => 1, BeadNote.Long => 2, _ => 3 };

    /// The number of places.
    public int Count => _beads.Length;

    /// The place's bead, an index into the beads the call took.
    public int BeadAt(int place) => _beads[place];

    /// The first place whose bead is not <c>&lt; beadIndex</c> - lower_bound.
    public int PlaceOf(int beadIndex)
    {
        var lo = 0; var hi = _beads.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (_beads[mid] < beadIndex) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// The counts of the beads in [first, end), the end exclusive.
    public BeadCounts Between(int first, int end)
    {
        // first and end are bead indices, turned into places by lower bound. An empty or reversed
        // range counts nothing.
        if (_beads.Length == 0 || end <= first) return default;
        var a = 4 * PlaceOf(first);
        var b = 4 * PlaceOf(end);
        return new(_before[b] - _before[a], _before[b + 1] - _before[a + 1], _before[b + 2] - _before[a + 2], _before[b + 3] - _before[a + 3]);
    }

    /// The counts of every bead.
    public BeadCounts All => Between(0, int.MaxValue);

    /// The first bead in [first, end) that carries the note, or -1.
    public int FirstOf(BeadNote note, int first, int end)
    {
        if (note == BeadNote.None || _beads.Length == 0) return -1;
        var k = Slot(note);
        var a = PlaceOf(first);
        var b = PlaceOf(end);
        var gate = _before[4 * a + k];
        if (_before[4 * b + k] == gate) return -1;
        // The smallest place whose count is past the gate only grows with the place.
        var lo = a; var hi = b - 1;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            // Entry mid + 1 holds the counts through place mid inclusive. The search finds the
            // first place in [a, b) where the count passes the gate, which is the first bead with
            // the note.
            if (_before[4 * (mid + 1) + k] > gate) hi = mid; else lo = mid + 1;
        }
        return _beads[lo];
    }

    /// The bead of the first place after the bead, or -1.
    public int NextAfter(int beadIndex)
    {
        // Searching from beadIndex + 1 excludes the bead itself.
        var p = PlaceOf(beadIndex + 1);
        return p < _beads.Length ? _beads[p] : -1;
    }

    /// The bead of the last place before the bead, or -1.
    public int PreviousBefore(int beadIndex)
    {
        var p = PlaceOf(beadIndex) - 1;
        return p >= 0 ? _beads[p] : -1;
    }

    /// <summary>
    /// One row of zeros keeps the n+1 layout valid for an empty list.
    /// </summary>
    public static BeadNotables Empty { get; } = new([], new int[4]);

    /// The beads that carry a note, in order, with the running counts per note before each.
    public static BeadNotables Of(Bead[] beads)
    {
        var places = new List<int>();
        for (var i = 0; i < beads.Length; i++)
            if (beads[i].Note != BeadNote.None) places.Add(i);

        var before = new int[4 * (places.Count + 1)];
        for (var p = 0; p < places.Count; p++)
        {
            // Each row starts as a copy of the previous one and bumps one slot, giving running
            // prefix counts.
            Array.Copy(before, 4 * p, before, 4 * (p + 1), 4);
            before[4 * (p + 1) + Slot(beads[places[p]].Note)]++;
        }
        return new(places.ToArray(), before);
    }
}

/// <summary>
/// One mark along the scrubber: where it stands (pixels), which beads it speaks for
/// (`First`, `Count`), the one it is drawn over (`Lead`), their notes, and the times behind it.
/// </summary>
public readonly record struct BeadMark(double X, int First, int Count, int Lead, BeadCounts Notes, long SpanStart, long SpanEnd, bool Before)
{
    public bool IsRing => Lead < 0;
    public int End => First + Count;
    /// First where there is no lead, else the lead.
    public int Anchor => Lead < 0 ? First : Lead;
    public bool Contains(int bead) => bead >= First && bead < First + Count;
}

/// <summary>
/// The distances beads are grouped by, and the time buckets of a scrubber.
/// </summary>
public static class BeadClustering
{
    public const double MinDistance = 18.0;
    /// The narrowest a bucket may be drawn, in pixels.
    public const double MinBucket = 24.0;
    public const double HitReach = 14.0;
    /// How many beads before the window's first are looked at for runs still going on inside it.
    public const int LookBack = 16;

    /// The buckets a scale picks from.
    public static readonly IReadOnlyList<TimeSpan> Steps =
    [
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10),
        TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1), TimeSpan.FromHours(2),
        TimeSpan.FromHours(3), TimeSpan.FromHours(6), TimeSpan.FromHours(12), TimeSpan.FromDays(1),
        TimeSpan.FromDays(2), TimeSpan.FromDays(7),
    ];

    /// The smallest bucket that is at least <paramref name="minBucket"/> px wide over the window.
    /// Past the largest of <see cref="Steps"/>, the largest is doubled until it is wide enough.
    public static TimeSpan StepFor(long fromTicks, long toTicks, double width, double minBucket = MinBucket)
    {
        // An empty or reversed window, or no width, gets the largest step.
        if (toTicks <= fromTicks || width <= 0) return Steps[^1];
        var perTick = width / (toTicks - fromTicks);
        // For example, 24 hours over 1440 px is one pixel per minute, so 30 minutes is the first
        // step at least 24 px wide.
        foreach (var s in Steps) if (s.Ticks * perTick >= minBucket) return s;
        var step = Steps[^1].Ticks;
        while (step * perTick < minBucket && step < long.MaxValue / 4) step *= 2;
        return TimeSpan.FromTicks(step);
    }

    /// The first bead in [<paramref name="lo"/>, <paramref name="hi"/>) that starts at or after
    /// <paramref name="startTicks"/>, else <paramref name="hi"/>; -1 for hi means the end.
    public static int FirstAtOrAfter(Bead[] beads, long startTicks, int lo = 0, int hi = -1)
    {
        if (hi < 0) hi = beads.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            // An equal start goes left, so the first of several beads with the same start is
            // returned. The beads must be sorted by StartTicks.
            if (beads[mid].StartTicks < startTicks) lo = mid + 1; else hi = mid;
        }
        return lo;
    }
}
