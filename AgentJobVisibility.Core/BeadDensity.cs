namespace AgentJobVisibility.Core;

/// What ran together, in time slices. Each job counts for the part of a slice it overlaps: a job
/// that covers half a slice adds 0.5 to it.
public sealed class BeadDensity
{
    /// No window gets more slices than this.
    public const int MaxBins = 2880;

    private BeadDensity(long fromTicks, long stepTicks, float[] load, int mostAtOnce, long mostAtOnceTicks)
    {
        FromTicks = fromTicks;
        StepTicks = stepTicks;
        Load = load;
        MostAtOnce = mostAtOnce;
        MostAtOnceTicks = mostAtOnceTicks;
        // Strict comparison keeps the earliest slice on ties. PeakBin stays 0 when every slice is
        // zero.
        for (var i = 0; i < load.Length; i++) if (load[i] > Peak) { Peak = load[i]; PeakBin = i; }
    }

    public long FromTicks { get; }
    public long StepTicks { get; }
    public float[] Load { get; }
    public double Peak { get; }
    public int PeakBin { get; }
    public DateTime PeakTime => new(FromTicks + PeakBin * StepTicks);

    public int MostAtOnce { get; }
    public DateTime MostAtOnceTime => new(MostAtOnceTicks);
    private long MostAtOnceTicks { get; }

    public static TimeSpan StepFor(TimeSpan window)
    {
        // Minute slices up to a day, five minutes up to a week, half an hour beyond.
        var step = window <= TimeSpan.FromHours(26) ? TimeSpan.FromMinutes(1)
            : window <= TimeSpan.FromDays(8) ? TimeSpan.FromMinutes(5) : TimeSpan.FromMinutes(30);
        while (window.Ticks / step.Ticks > MaxBins) step += step;   // coarsen until the window fits in MaxBins
        return step;
    }

    /// The highest load of any slice that touches the span of time.
    public double MaxBetween(long fromTicks, long toTicks)
    {
        if (Load.Length == 0 || toTicks < FromTicks) return 0;
        var a = Math.Max(0L, (fromTicks - FromTicks) / StepTicks);
        // The end is exclusive here too. The Max keeps at least the start slice when the span is
        // empty.
        var b = Math.Min(Load.Length - 1, Math.Max(a, (toTicks - FromTicks - 1) / StepTicks));
        float m = 0;
        for (var i = (int)a; i <= b; i++) if (Load[i] > m) m = Load[i];
        return m;
    }

    public sealed class Builder
    {
        private readonly long _from, _to, _step;
        private readonly int[] _diff;
        private readonly double[] _part;
        // Kept only when the caller asks for the most-at-once count.
        private readonly List<long>? _starts, _ends;

        public Builder(long fromTicks, long toTicks, long stepTicks, bool countMostAtOnce = false)
        {
            if (countMostAtOnce)
            {
                _starts = [];
                _ends = [];
            }
            _from = fromTicks;
            _step = Math.Max(1, stepTicks);
            // Ceiling division, so a partial last slice still counts: from 0 to 150 with step 60
            // gives 3 slices. The cap keeps n + 1 within an int array.
            var n = toTicks > fromTicks ? (int)Math.Min(int.MaxValue - 2L, (toTicks - fromTicks + _step - 1) / _step) : 0;
            // The end is rounded up to whole slices, so a job may count up to one slice past
            // toTicks.
            _to = _from + n * _step;
            _diff = new int[n + 1];
            _part = new double[n];
        }

        public void Add(long startTicks, long endTicks)
        {
            var a = Math.Max(startTicks, _from);
            var b = Math.Min(endTicks, _to);
            if (b <= a) return;
            _starts?.Add(a);
            _ends?.Add(b);
            var i = (a - _from) / _step;                     // the slice this job starts in
            // Ends are exclusive. A job ending exactly on a slice edge stays out of the next
            // slice, and one ending at _to stays in range.
            var j = (b - 1 - _from) / _step;                 // ...and the one its last tick is in
            if (i == j) { _part[i] += (double)(b - a) / _step; return; }
            _part[i] += (double)(_from + (i + 1) * _step - a) / _step;
            _part[j] += (double)(b - (_from + j * _step)) / _step;
            _diff[i + 1]++;                                  // a job over the middle adds one
            _diff[j]--;                                      // ...whole to every slice between
        }

        public BeadDensity Build()
        {
            var load = new float[_part.Length];
            var run = 0;
            for (var i = 0; i < load.Length; i++) { run += _diff[i]; load[i] = (float)(run + _part[i]); }
            var (max, at) = _starts is { } s && _ends is { } e ? Sweep(s, e) : (0, 0L);
            return new BeadDensity(_from, _step, load, max, at);
        }

        /// The most intervals open together, and the first tick of that stretch. An interval that
        /// ends where another starts does not overlap it.
        private static (int, long) Sweep(List<long> starts, List<long> ends)
        {
            // Sorts the builder's own lists in place.
            starts.Sort();
            ends.Sort();
            int open = 0, max = 0, j = 0;
            long at = 0;
            foreach (var s in starts)
            {
                // Ends at or before this start close first, so touching intervals are not counted
                // together.
                while (j < ends.Count && ends[j] <= s) { open--; j++; }
                open++;
                if (open > max) { max = open; at = s; }
            }
            return (max, at);
        }
    }
}
