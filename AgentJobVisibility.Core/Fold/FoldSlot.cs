namespace AgentJobVisibility.Core;

/// <summary>
/// One day of a slot, as the line needs it: the lane it falls on, its minute of day, and the run and/or the ghost
/// (the projected run) behind it.
/// </summary>
/// <remarks>A run on a ghost's day is placed at the ghost's minute shifted by how far the run started from it.</remarks>
public readonly record struct FoldSlotDay(int Lane, double Minute, FoldInstance? Run, FoldInstance? Ghost)
{
    /// <summary>The day it is on: the ghost's, or the run's where there is no ghost.</summary>
    public DateTime Day => (Ghost ?? Run)!.Start;

    /// <summary>Predicted rather than seen: a ghost with no run that is neither missed nor not checked.</summary>
    public bool IsPredicted => Run is null && Ghost is { } g && !g.Has(FoldFlags.Missed) && !g.Has(FoldFlags.NotChecked);
}

/// <summary>
/// One <em>slot</em> of the fold, everything on it measured against every other thing on it, as one plate inside a
/// <see cref="FoldJob"/>.
/// <para>A slot is the spot in the day when a job runs or is expected to run. The <em>days</em> in it are when this
/// job ran at it or was projected to. Everything the plate draws is measured: where it is, how long it took, how far
/// the slowest got, which days deviated, and where its runs overlapped others.</para>
/// </summary>
public sealed class FoldSlot
{
    /// <summary>Which job's slot.</summary>
    public required JobKey Key { get; init; }

    /// <summary>The minute of day it was put at: a scheduled slot's own projected minute, or the median of the
    /// minutes of the runs in a cluster.</summary>
    public double Minute { get; internal set; }

    /// <summary>The spot was given it by the schedule's projected runs, not gathered from runs that matched none.
    /// </summary>
    public required bool IsScheduled { get; init; }

    /// <summary>How long this slot's days took, the middle one: the median of the finished runs that say how long,
    /// never a still running one.</summary>
    public TimeSpan Typical { get; internal set; }

    /// <summary>Where the band ends, the minute of day: the slot plus <see cref="Typical"/>. It can run past midnight.
    /// </summary>
    public double TypicalEndMinute => Minute + Typical.TotalMinutes;

    /// <summary>Where the <em>longest</em> of this slot's runs ended, the minute of day on the day it ran on, and the
    /// same minute as the band when there are none. The band says how a day goes; this says how far a long day got.
    /// </summary>
    public double LongestEndMinute { get; internal set; }

    /// <summary>Every day on it, lane then minute. A day is its run's, its run's and its ghost's together, or the
    /// ghost's alone where there was no run.</summary>
    public List<FoldSlotDay> Days { get; } = new();

    /// <summary>How many lanes it ran on.</summary>
    public int DaysRan { get; internal set; }

    /// <summary>How many lanes a ghost stands on.</summary>
    public int DaysScheduled { get; internal set; }

    /// <summary>How many lanes a predicted ghost, one with no run, stands on.</summary>
    public int DaysPredicted { get; internal set; }

    /// <summary>How many days it <em>ought</em> to have run on: the fold's moments at this minute that are past the
    /// cutoff or ran, less the lanes a not-checked ghost covers where nothing ran.</summary>
    public int DaysDue { get; internal set; }

    /// <summary>Whether something has been deliberately asked of this spot: it is a scheduled slot, or some run on
    /// it was not an unscheduled one.</summary>
    public bool HasRhythm { get; internal set; }

    /// <summary>A scheduled slot nothing ran on.</summary>
    public bool IsPredictedOnly => DaysRan == 0 && IsScheduled;

    /// <summary>Whether it ran on every day it ought to have, so the band is drawn solid. False where
    /// <see cref="DaysRan"/> is zero.</summary>
    public bool RanEveryDay => DaysRan > 0 && DaysRan >= DaysDue;

    /// <summary>How much of what it ought to have done it did, in 0..1. A slot with nothing due counts as all of it
    /// rather than none.</summary>
    public double DaysFraction
    {
        get
        {
            // DaysRan can exceed DaysDue, because the lanes a not-checked ghost covers are taken
            // off what is due but the runs are still counted. The result is capped at 1 so that a
            // surplus never reads as more than complete. For example, 6 ran of 5 due gives 1, and
            // 3 ran of 4 due gives 0.75. The comparison with zero also keeps the division from
            // dividing by zero.
            if (DaysDue > 0) return Math.Min(1, (double)DaysRan / DaysDue);
            // Every DaysDue of zero or below lands here, including when DaysRan is also zero. So a
            // slot that ran on no day and had nothing due still reports 1, while RanEveryDay is
            // false for it. Code that reads both must not expect them to agree on such a slot.
            return 1;
        }
    }

    /// <summary>Everything that went wrong with a day on it; see <see cref="FoldDeviationKind"/>.</summary>
    public List<FoldDeviation> Deviations { get; } = new();

    /// <summary>The deviations grouped by kind, each group in day order with its lead.</summary>
    public IReadOnlyList<FoldDeviationGroup> Groups { get; internal set; } = Array.Empty<FoldDeviationGroup>();

    /// <summary>Where at least half of the counted runs were overlapping something, in minutes of the slot's day.
    /// Null where nothing overlapped.</summary>
    public List<(double From, double To)>? Overlaps { get; internal set; }
}
