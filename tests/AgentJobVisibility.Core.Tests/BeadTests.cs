/*
 * Checks how single runs become beads, how BeadNotables indexes the beads that carry a note, how
 * BeadWalk steps through noted beads across several rows in time order, how BeadDensity spreads
 * overlapping runs over fixed slices, and how BeadWords phrases the note counts. Every bead or
 * interval is built at a fixed minute offset from T0, so each expected index, count and load below
 * can be traced by hand from those offsets.
 */
namespace AgentJobVisibility.Core.Tests;

/// <summary>Beads of runs, their notables and the walk between them, as the History and Running pages build them.</summary>
public sealed class BeadTests
{
    private static readonly DateTime T0 = new(2026, 12, 9, 1, 0, 0);

    /// <summary>
    /// The bead starts the given number of minutes after T0 and lasts five minutes against a
    /// four-minute norm. The minute is also passed again as the last argument.
    /// </summary>
    private static Bead Run(int minute, RunOutcome outcome, bool isLong = false) =>
        Bead.Of(T0.AddMinutes(minute), TimeSpan.FromMinutes(5), outcome, TimeSpan.FromMinutes(4), isLong, minute);

    [Fact]
    public void A_run_becomes_a_bead_shaped_by_outcome_and_sized_by_duration()
    {
        Assert.Equal(BeadShape.Dot, Run(0, RunOutcome.Succeeded).Shape);
        Assert.Equal(BeadShape.Diamond, Run(0, RunOutcome.Failed).Shape);
        Assert.Equal(BeadShape.Square, Run(0, RunOutcome.Retry).Shape);
        Assert.Equal(BeadShape.Ring, Run(0, RunOutcome.InProgress).Shape);
        Assert.Equal(BeadNote.None, Run(0, RunOutcome.Succeeded).Note);

        // Two hours flagged as long gives the largest size and the Long note. Twenty seconds with
        // no norm gives the smallest size.
        var slow = Bead.Of(T0, TimeSpan.FromHours(2), RunOutcome.Succeeded, TimeSpan.FromMinutes(4), isLong: true, 0);
        Assert.Equal(BeadSize.Huge, slow.Size);
        Assert.Equal(BeadNote.Long, slow.Note);
        Assert.Equal(BeadSize.Small, Bead.Of(T0, TimeSpan.FromSeconds(20), RunOutcome.Succeeded, null, false, 0).Size);
    }

    [Fact]
    public void Notables_count_each_note_between_beads_and_find_the_first_of_a_note()
    {
        // Index 0 has no note, so indices 1 to 5 are the notable ones: two failed, one long, one
        // canceled and one running.
        Bead[] beads = [Run(0, RunOutcome.Succeeded), Run(10, RunOutcome.Failed), Run(20, RunOutcome.Succeeded, isLong: true),
                        Run(30, RunOutcome.Canceled), Run(40, RunOutcome.Failed), Run(50, RunOutcome.Running)];
        var notables = BeadNotables.Of(beads);

        Assert.Equal(5, notables.Count);
        // BeadCounts reads as failed, canceled or retried, long, running. That is the same order
        // the words take in the last test.
        Assert.Equal(new BeadCounts(2, 1, 1, 1), notables.All);
        // Between is half-open. Indices 2, 3 and 4 give one long, one canceled and one failed,
        // while the failed bead at 1 and the running one at 5 fall outside.
        Assert.Equal(new BeadCounts(1, 1, 1, 0), notables.Between(2, 5));
        Assert.Equal(4, notables.FirstOf(BeadNote.Failed, 2, 6));
        // A note with no bead in the range gives -1 rather than an index.
        Assert.Equal(-1, notables.FirstOf(BeadNote.Canceled, 4, 6));
        Assert.Equal(3, notables.NextAfter(2));
        Assert.Equal(1, notables.PreviousBefore(2));
        // A row holding only a plain success has the same totals as Empty.
        Assert.Equal(BeadNotables.Empty.All, BeadNotables.Of([Run(0, RunOutcome.Succeeded)]).All);
    }

    [Fact]
    public void Stepping_walks_the_exceptions_in_time_order_across_rows_and_stops_past_the_last()
    {
        Bead[] first = [Run(0, RunOutcome.Failed), Run(30, RunOutcome.Succeeded), Run(40, RunOutcome.Failed)];
        Bead[] second = [Run(10, RunOutcome.Canceled), Run(50, RunOutcome.Succeeded)];
        var rows = new List<(Bead[], BeadNotables)> { (first, BeadNotables.Of(first)), (second, BeadNotables.Of(second)) };

        // A null place starts the walk at the earliest noted bead, and places are (row, index).
        // The noted beads come at minute 0 (failed, row 0), 10 (canceled, row 1) and 40 (failed,
        // row 0). The success at 30 is skipped.
        var place = BeadWalk.Step(rows, null, forward: true);
        Assert.Equal(new BeadWalk.Place(0, 0), place);
        place = BeadWalk.Step(rows, place, forward: true);
        Assert.Equal(new BeadWalk.Place(1, 0), place);
        place = BeadWalk.Step(rows, place, forward: true);
        Assert.Equal(new BeadWalk.Place(0, 2), place);
        // Stepping forward past the last noted bead gives null rather than wrapping around.
        // Stepping back from the run at 40 returns to the canceled run at 10.
        Assert.Null(BeadWalk.Step(rows, place, forward: true));
        Assert.Equal(new BeadWalk.Place(1, 0), BeadWalk.Step(rows, place, forward: false));

        Assert.Equal(1, BeadClustering.FirstAtOrAfter(first, T0.AddMinutes(1).Ticks));
        // When no bead starts at or after the time, the row's length is returned.
        Assert.Equal(first.Length, BeadClustering.FirstAtOrAfter(first, T0.AddHours(1).Ticks));
    }

    [Fact]
    public void Density_counts_the_runs_at_once_per_slice()
    {
        // Ten-minute slices over two hours, filled by three runs covering minutes 0–30, 10–20 and
        // 15–40.
        var builder = new BeadDensity.Builder(T0.Ticks, T0.AddHours(2).Ticks, TimeSpan.FromMinutes(10).Ticks, countMostAtOnce: true);
        builder.Add(T0.Ticks, T0.AddMinutes(30).Ticks);
        builder.Add(T0.AddMinutes(10).Ticks, T0.AddMinutes(20).Ticks);
        builder.Add(T0.AddMinutes(15).Ticks, T0.AddMinutes(40).Ticks);
        var density = builder.Build();

        // Each slice's load is the run time inside it divided by the slice length. The 10–20 slice
        // holds 10 + 10 + 5 minutes of runs, giving 2.5. The 20–30 slice holds only the first and
        // third runs, giving 2.
        Assert.Equal([1f, 2.5f, 2f, 1f], density.Load.Take(4));
        // All three runs are going at minute 15, when the third starts, so that is both the peak
        // count and its time.
        Assert.Equal(3, density.MostAtOnce);
        Assert.Equal(T0.AddMinutes(15), density.MostAtOnceTime);
        Assert.Equal(2.5, density.MaxBetween(T0.Ticks, T0.AddHours(1).Ticks));
    }

    [Fact]
    public void The_exceptions_read_in_a_long_and_a_short_form()
    {
        Assert.Equal("1 failed · 2 canceled or retried · 1 longer than its norm", BeadWords.Exceptions(new BeadCounts(1, 2, 1, 0)));
        Assert.Equal("3 long · 1 running", BeadWords.Exceptions(new BeadCounts(0, 0, 3, 1), shortForm: true));
        Assert.Equal("no problems", BeadWords.Exceptions(default));
    }
}
