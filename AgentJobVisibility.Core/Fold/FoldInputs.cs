using System;
using System.Collections.Generic;

namespace AgentJobVisibility.Core;

/// <summary>
/// What the client knows about one job, in UTC — the server's <c>foldscope.json</c> schedule read
/// against the catalog (backlog 120). The external times — <see cref="DateModified"/> and
/// <see cref="HistoryStart"/> — are SQL Server's clock, not ours.
/// </summary>
public sealed class FoldJobInfo
{
    public required JobKey Key { get; init; }
    public string Name { get; init; } = "";
    public string Server { get; init; } = "";
    public bool IsScheduled { get; init; }
    public DateTime? DateModified { get; init; }
    public DateTime? HistoryStart { get; init; }
    /// <summary>The duration an unscheduled run is judged against; <c>null</c> when the job has no
    /// recorded median (a never-run one-off) — then no duration signal, and the malformed tier stands.</summary>
    public TimeSpan? Median { get; init; }
    /// <summary>The duration a scheduled run may take before it is <see cref="FoldFlags.Long"/> —
    /// the histogram's p95.</summary>
    public TimeSpan? Threshold { get; init; }
    /// <summary>Ran often enough across the span for its reciprocity to read as proportion.</summary>
    public bool IsFrequent { get; init; }
}

/// <summary>
/// One run from the step ledger — the server sees every outcome, so the fold decides nothing else.
/// An outcome never spans a cadence, so the day fold is a floor only for
/// <see cref="RunOutcome.Running"/>, which has no close in the ledger at all: it is the one
/// per-day state that extends to <see cref="FoldResult.Now"/>, where every other outcome ended
/// within a day of its start.
/// </summary>
public sealed class FoldActual
{
    public required JobKey Key { get; init; }
    /// <summary>UTC and still the source clock's reading — paired with the job's DateOnly, never arithmetic.</summary>
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public RunOutcome Outcome { get; init; }
    /// <summary>The step is open: <c>[Start, when now()]</c>. Sticky past its cadence until a
    /// next run closes it — the signature of the JobId bug, and the whole warning.</summary>
    public bool IsRunning { get; init; }
    /// <summary>Opaque provenance echoed by the result — the index into the rows the run was folded from.</summary>
    public object? Source { get; init; }
}

/// <summary>
/// One projected instance with a finite duration — a five-minute median, or a supplied finite
/// duration under WatchMax. An interval that folds open <i>is</i> the note, so there is no
/// note flag to pass at this layer.
/// </summary>
public sealed class FoldProjected
{
    public required JobKey Key { get; init; }
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    /// <summary>Named in the key for what it routes: the operator's own reading.</summary>
    public string DurationSource { get; init; } = "";
    public bool WithoutHistory { get; init; }
    public bool SkippedOnSecondary { get; init; }
    public object? Source { get; init; }
}

/// <summary>Everything the server computed: what is about to run, what did run, and the estate.</summary>
public sealed class FoldRequest
{
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    /// <summary>The server's `now()` — a running step's live end, and the top lane's now line.</summary>
    public DateTime Now { get; init; }
    /// <summary>The local minute of day the day is drawn at — attached, deliberately
    /// un-validated (defensive code is the fossil way).</summary>
    public int OriginMinutes { get; init; }
    /// <summary>The actual-day base (<see cref="DayFold.ActualLaneBase"/>) — the client knows this
    /// axis form's clock rule, which the server does not.</summary>
    public DateTime? LaneBase { get; init; }
    /// <summary>The estate form (a JobId filter): a lane means overlap <i>across</i> servers — a
    /// job's own later run at a boundary is no deviation, and the same name on two servers
    /// genuinely is one.</summary>
    public bool CrossServerOverlapsOnly { get; init; }
    /// <summary>
    /// Defaults to an empty map, so a request built without jobs folds as empty rather than failing
    /// on null.
    /// </summary>
    public IReadOnlyDictionary<JobKey, FoldJobInfo> Jobs { get; init; } =
        new Dictionary<JobKey, FoldJobInfo>();
    /// <summary>
    /// Empty by default, like Projected and Jobs, so a caller may supply only the collections it
    /// has.
    /// </summary>
    public IReadOnlyList<FoldActual> Actual { get; init; } = Array.Empty<FoldActual>();
    public IReadOnlyList<FoldProjected> Projected { get; init; } = Array.Empty<FoldProjected>();

    /// <summary>Late is measured against submit time (<c>date_modified</c>) where SQL Server knows
    /// it — a step's true start trails its submit by however long the queue held it — else against
    /// the schedule.</summary>
    public TimeSpan LateAfter { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>Late this long is missed.</summary>
    public TimeSpan MissedAfter { get; init; } = TimeSpan.FromMinutes(10);
}

/// <summary>One real or projected deviation-drawable instance, and where it sits in the fold.</summary>
public sealed class FoldInstance
{
    public int Id { get; init; }
    public required JobKey Key { get; init; }
    public bool IsProjected { get; init; }
    /// <summary>DB clock — paired with the job's DateOnly, ignores every timezone.</summary>
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public RunOutcome? Outcome { get; init; }
    /// <summary>
    /// Set by the fold after construction; callers building instances only read it.
    /// </summary>
    public FoldFlags Flags { get; internal set; }
    public bool WithoutHistory { get; init; }
    public bool SkippedOnSecondary { get; init; }
    /// <summary>Named in the key for what it routes: the operator's own reading.</summary>
    public string DurationSource { get; init; } = "";
    /// <summary>Opaque provenance echoed in the result (the rows this came from), never read by the fold.</summary>
    public object? Source { get; init; }
    /// <summary>Every visible piece of this instance receives the relationship, and is drawn where born.</summary>
    public List<FoldPiece> Pieces { get; } = new();
    /// <summary>The instance this deviation overlapped.</summary>
    public FoldInstance? Match { get; internal set; }
    /// <summary>
    /// Set by the fold alongside Match; zero until the fold assigns it.
    /// </summary>
    public TimeSpan Late { get; internal set; }
    /// <summary>The once-a-day tier: the product's day counts one pulse per instance, and this
    /// flag marks the chosen one among same-key instances co-located in a day column (b114/b117).</summary>
    public bool CountsInDensity { get; internal set; }

    /// <summary>
    /// Negative when End precedes Start; a run from 10:00 to 10:07 gives seven minutes.
    /// </summary>
    public TimeSpan Duration => End - Start;
    /// <summary>
    /// True when any bit of the argument is set, so a combined mask asks "any of these", not "all
    /// of these".
    /// </summary>
    public bool Has(FoldFlags flag) => (Flags & flag) != 0;
    /// <summary>
    /// Only these five flags make an instance a deviation; any other flag it carries never does so
    /// on its own.
    /// </summary>
    public bool IsDeviation => (Flags & (FoldFlags.Late | FoldFlags.Long | FoldFlags.Missed |
                                         FoldFlags.Unscheduled | FoldFlags.Problem)) != 0;
}
