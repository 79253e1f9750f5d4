using System.Collections.Generic;

namespace AgentJobVisibility.Core;

/// <summary>
/// How one keypress moves through the beads — the exceptions in time order, across every
/// row, with the rows between covered by a jump to their first or last exception. Pure: read
/// data passed in, for the testable part the screen lacks — a few needless allocations behind a
/// bound call cost nothing here — and identical across the app's frame backends.
/// </summary>
public static class BeadWalk
{
    public readonly record struct Place(int Row, int Bead);

    /// <summary>The next place from <paramref name="from"/> (none) in <paramref name="forward"/>
    /// (or the previous) order — the earliest exception on any row that differs from <paramref name="from"/>'s
    /// and starts after (before) it: the same start steps to the other row's, and a row with nothing
    /// else in the direction is covered without being visited. Absent at the end of the line, and when
    /// nothing has time — every start is unknown, every lane is zero-width at the one origin, and
    /// there is no order to walk.</summary>
    public static Place? Step(IReadOnlyList<(Bead[] Beads, BeadNotables Notables)> rows,
        Place? from, bool forward)
    {
        var fromStart = 0L;
        if (from is { } place)
        {
            // A place whose row or bead no longer exists is dropped, and the walk restarts as if
            // from nowhere.
            if (place.Row < 0 || place.Row >= rows.Count || place.Bead < 0
                || place.Bead >= rows[place.Row].Beads.Length)
                from = null; // The place is gone; walk from both ends.
            else
                fromStart = rows[place.Row].Beads[place.Bead].StartTicks;
        }

        Place? chosen = null;
        var chosenStart = 0L;
        for (var row = 0; row < rows.Count; row++)
        {
            var (beads, notables) = rows[row];
            // A row with no exceptions can never be chosen.
            if (notables.Count == 0)
                continue;

            int bead;
            if (from is not { } at)
                // Nowhere yet: the first (last) exception on the first row that has one.
                bead = forward ? notables.BeadAt(0) : notables.BeadAt(notables.Count - 1);
            else if (row == at.Row)
                bead = forward ? notables.NextAfter(at.Bead) : notables.PreviousBefore(at.Bead);
            else
            {
                int k;
                if (forward)
                {
                    // The first lane starting *on* the current start is behind it — its exception
                    // was already visited.
                    k = BeadClustering.FirstAtOrAfter(beads,
                        row > at.Row ? fromStart : fromStart + 1, 0, -1);
                    // Rows below the current one count a start equal to the current start as
                    // ahead. Rows above only count strictly later starts. Equal starts are so
                    // ordered by row. NextAfter(k - 1) is the first exception at bead k or later;
                    // it is none when k is past the end. Each row's beads must be sorted by start
                    // for the binary search.
                    bead = k < beads.Length ? notables.NextAfter(k - 1) : -1;
                }
                else
                {
                    // This mirrors the forward case: k - 1 is the last bead starting before the
                    // bound. Rows above count an equal start as behind; rows below do not.
                    k = BeadClustering.FirstAtOrAfter(beads, row < at.Row ? fromStart + 1 : fromStart, 0, -1);
                    bead = notables.PreviousBefore(k);
                }
            }

            if (bead < 0)
                continue;
            var start = beads[bead].StartTicks;
            // Forward keeps the earliest start, and an equal start keeps the earlier row. Backward
            // keeps the latest, and an equal start moves to the later row. This matches the row
            // order used for ties above.
            if (chosen is not null && (forward ? start >= chosenStart : start < chosenStart))
                continue;
            chosen = new Place(row, bead);
            chosenStart = start;
        }

        return chosen;
    }
}
