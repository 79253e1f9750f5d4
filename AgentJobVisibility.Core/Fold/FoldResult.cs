using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentJobVisibility.Core;

/// <summary>One visible piece: an instance, where and when it is drawn.</summary>
public sealed class FoldPiece
{
    public required FoldInstance Instance { get; init; }
    /// <summary>
    /// Always the instance's key; a piece carries no identity of its own.
    /// </summary>
    public JobKey Key => Instance.Key;
    /// <summary>Absolute lane; -1 when the lane rule is off and everything is lane 0.</summary>
    public int Lane { get; init; }
    /// <summary>Minutes from the lane's origin (<see cref="FoldResult.OriginMinutes"/>); may run past
    /// 1,440, where the next lane's stub draws the rest.</summary>
    public double StartMinute { get; init; }
    public double EndMinute { get; init; }
    /// <summary>Intervals already claimed for this piece's species: every yield, chosen once.</summary>
    public List<(double Start, double End)>? Overlaps { get; internal set; }
}

/// <summary>One job's fold: the timechart line and the piece set.</summary>
public sealed class FoldJob
{
    public required FoldJobInfo Info { get; init; }
    public JobKey Key => Info.Key;
    public List<FoldInstance> Instances { get; } = new();
    public List<FoldPiece> Pieces { get; } = new();
    /// <summary>Minutes from the lane origin to each instance's first start — the timechart's default
    /// order, and the year's. <see cref="double.MaxValue"/> when the job has no instances.</summary>
    public double FirstStartMinute { get; internal set; } = double.MaxValue;
    /// <summary>Lane offsets the fold stacked this job to — local only: a refold from a later
    /// snapshot recomputes, since no earlier clock's stacking survives its genuine collisions.</summary>
    public int[] LaneOffsets { get; internal set; } = Array.Empty<int>();
    /// <summary>The job's drawn spans on its line, in order — the run slots a reserved selection marks.
    /// Measured like a projection: what the job looks like, not who can change it; a
    /// five-minute bead beside an eight-hour bar is still its own span.</summary>
    public List<FoldSlot> Slots { get; } = new();
    public int DeviationCount { get; internal set; }
    public bool HasRunning { get; internal set; }
}

/// <summary>Per-minute count grid across a whole day — the density view's shape, one lane.</summary>
public sealed class FoldDensity
{
    /// <summary>
    /// Each grid has MinutesPerDay + 1 slots, so indices run from 0 through MinutesPerDay inclusive
    /// and the day's closing minute is addressable.
    /// </summary>
    public FoldDensity(int lanes)
    {
        Max = new int[DayFold.MinutesPerDay + 1];
        PerLane = new int[lanes][];
        for (var lane = 0; lane < lanes; lane++)
            PerLane[lane] = new int[DayFold.MinutesPerDay + 1];
    }

    public int[] Max { get; }
    public int[][] PerLane { get; }
    /// <summary>
    /// -1 means no peak has been recorded; Peak and PeakLane stay at their defaults with it.
    /// </summary>
    public int PeakMinute { get; internal set; } = -1;
    public int Peak { get; internal set; }
    public int PeakLane { get; internal set; } = -1;

    /// <summary>The lane holding a minute's most, -1 when empty — the day view's selected strip.</summary>
    public int LaneOfMax(int minute)
    {
        // Starting at -1 with a floor of zero keeps the result -1 when every lane counts zero at
        // this minute; the strict comparison keeps the lowest lane on ties.
        var lane = -1;
        var most = 0;
        for (var l = 0; l < PerLane.Length; l++)
            if (PerLane[l][minute] > most)
            {
                most = PerLane[l][minute];
                lane = l;
            }
        return lane;
    }
}

/// <summary>
/// One server's molecule: its comb and the jobs whose instances ran there, lanes
/// stacked locally. The molecule view showed the file's servers; the drill when that
/// mode was cut lives on here — the scope, when the cost cap invites it back.
/// </summary>
public sealed class FoldServer
{
    public FoldDensity? Density { get; init; }
    public string Server { get; init; } = "";
    /// <summary>Discontinuities only, in ascending time — the fold's ordering substrate.</summary>
    public List<(int Lane, double Minute)> Comb { get; } = new();
    public List<FoldJob> Jobs { get; } = new();
}

/// <summary>
/// The timechart's whole input. Per job per lane, never per day — the lane argument considered
/// and refused — and the field is what the cap sees: a year of one server's
/// history at most, never the estate.
/// </summary>
public sealed class FoldResult
{
    public required DateTime From { get; init; }
    public required DateTime To { get; init; }
    /// <summary>The snapshot's clock at capture: a starting instance's resolved end shows how late
    /// it is past this, with consistent units — never DateTime.UtcNow.</summary>
    public DateTime Now { get; init; }
    /// <summary>The local minute of day the day is drawn at — attached, deliberately unvalidated;
    /// the production path is zero on both (defensive code is the fossil way).</summary>
    public int OriginMinutes { get; init; }
    /// <summary>The actual-day base (<see cref="DayFold.ActualLaneBase"/>): an estate lane is a day
    /// and not <c>From.AddDays(lane)</c> — the clock rule's floor day drops out of <c>From</c> but
    /// stays in the last day's minutes. The selection's nearby matching compares across refolds,
    /// so the base must be this instant's base, never the edited one's.</summary>
    public required DateTime LaneBase { get; init; }
    public int Lanes { get; init; }
    /// <summary>The estate density grid — every yield, the scope's own truth every level reaches for the
    /// count from; per-server grids are gone, the drill when that mode was cut lives on
    /// per server.</summary>
    public FoldDensity? Estate { get; init; }
    /// <summary>Molecules in file order.</summary>
    public List<FoldServer> Servers { get; } = new();
    public Dictionary<JobKey, FoldJob> Jobs { get; } = new();
    /// <summary>Pieces per absolute lane, start-sorted — the nearby cone's day. Empty when the lane
    /// rule is off; no lane beyond <see cref="Lanes"/>.</summary>
    public List<FoldPiece>[] LanePieces { get; init; } = Array.Empty<List<FoldPiece>>();
    public double NowMinute { get; init; }
    public int NowLane { get; init; }
    public DateTime DueCutoff { get; init; }

    /// <summary>
    /// Lane n is LaneBase plus n whole days, not From plus n days.
    /// </summary>
    public DateTime LaneStart(int lane) => LaneBase.AddDays(lane);

    public IEnumerable<DateTime> Moments(double minute) =>
        MomentsByLane(minute).Select(m => m.At);

    public IEnumerable<(int Lane, DateTime At)> MomentsByLane(double minute)
    {
        for (var lane = 0; lane < Lanes; lane++)
        {
            // MomentOf can land outside [From, To), so each lane is filtered below rather than
            // trusted.
            var at = MomentOf(lane, minute);
            // A lane exists up to the last instant of its day: the floor starts after its own
            // boundary's run, and that run stands on the chart (backlog 133). The single-day fold
            // has no day under From, and starting there changes nothing.
            if (at >= From && at < To)
                yield return (lane, at);
        }
    }

    /// <summary>The wall time a lane's minute lands on — a minute below the SQL floor is on the
    /// lane's own clock, and lowered with it; no lane yields an instant below From.</summary>
    public DateTime MomentOf(int lane, double minute)
    {
        var begin = LaneStart(lane);
        // Aligned to begin's own day's clock rule, not From's — an estate r5 day's floor start
        // (11:15, the origin itself) lowers a minute to the sub-floor 11:14 of its own day, never
        // onto From's earlier one, which would forge moments the floor mask erased on both sides
        // (backlog 140).
        var at = DayFold.AlignedLaneBase(begin, OriginMinutes).AddMinutes(minute);
        // A minute that aligns before the lane's own start moves forward a day, so no lane returns
        // an instant earlier than its LaneStart.
        return at < begin ? at.AddDays(1) : at;
    }

    /// <summary>
    /// The cutoff is inclusive: a moment exactly at DueCutoff is due.
    /// </summary>
    public IEnumerable<DateTime> DueMoments(double minute) =>
        Moments(minute).Where(t => t <= DueCutoff);

    /// <summary>
    /// Uses the supplied cutoff, not DueCutoff, and counts a moment equal to it.
    /// </summary>
    public int DaysDue(double minute, DateTime cutoff) => Moments(minute).Count(t => t <= cutoff);

    /// <summary>The pieces whose deviation box crosses this piece's — nothing to do with sharing a
    /// job, and never with the piece itself: a heartbeat crosses its own
    /// five-minute line past six minutes while it draws no box. Consecutive overruns qualify too — a
    /// daily job's day boxes glue end to end on its row.</summary>
    public IEnumerable<FoldPiece> OverlappingPieces(FoldPiece piece)
    {
        // A lane of -1 (lane rule off) or one past LanePieces yields nothing.
        if (piece.Lane < 0 || piece.Lane >= LanePieces.Length)
            yield break;
        foreach (var other in LanePieces[piece.Lane])
        {
            // Half-open spans: a piece starting exactly at this one's end is not an overlap.
            if (other.StartMinute >= piece.EndMinute)
                break; // Start-sorted: nothing later starts inside it.
            // Likewise a piece ending exactly at this one's start is skipped, so spans that only
            // touch at an endpoint are never yielded; the piece itself is excluded by reference.
            if (other.EndMinute > piece.StartMinute && other != piece)
                yield return other;
        }
    }

    /// <summary>Every piece whose span covers a minute on its lane — the reserve drag's grab
    /// test (backlog 118): the count the drag renders and the pieces DayFold moves are one
    /// search. Instances partition a job's row, so this yields at most one per job the pointer
    /// is on.</summary>
    public IEnumerable<FoldPiece> PiecesAt(int lane, double minute)
    {
        // Same bounds rule as OverlappingPieces: lane -1 or a lane with no piece list yields
        // nothing.
        if (lane < 0 || lane >= LanePieces.Length)
            yield break;
        foreach (var piece in LanePieces[lane])
        {
            // Relies on start order; a piece starting exactly at the minute still counts.
            if (piece.StartMinute > minute)
                break;
            // Strict comparison makes the span [Start, End): a piece ending exactly at the minute
            // is not under it.
            if (piece.EndMinute > minute)
                yield return piece;
        }
    }
}
