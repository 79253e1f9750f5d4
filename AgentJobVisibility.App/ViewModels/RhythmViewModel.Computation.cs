/*
 * Nested types for one Rhythm computation: Question captures the user's choices, and Input gathers
 * those together with the snapshot, time range, runs and filter state that the computation reads.
 * Output carries the fold and overlap results with the tallies taken from them, and keeps a
 * reference to the Input it was built from.
 */
using AgentJobVisibility.App.Controls;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>The Rhythm picture. Everything it shows comes from the same place: every instance, where it ran, where it did not, and where it would have.</summary>
public partial class RhythmViewModel : WorkspaceViewModel
{
    /// <summary>
    /// Record equality compares fields by value, except Focus, a HashSet, which is compared by
    /// reference.
    /// </summary>
    private sealed record Question(
        int Window,
        int Origin,
        DurationEstimate Estimate,
        bool FoldFrequent,
        bool CrossOnly,
        int FrequentMinutes,
        string Search,
        JobKind? Kind,
        HashSet<JobKey> Focus);

    private sealed class Input
    {
        public WorkspaceSnapshot? Snapshot;
        public List<AgentJob> Jobs = [];
        /// <summary>
        /// null! leaves Question unset at construction, so it must be assigned before any use.
        /// </summary>
        public Question Question = null!;
        public DateTime From;
        public DateTime To;
        public DateTime Now;
        public DateTime LaneBase;
        public int Origin;
        public bool NextWeek;
        public bool CrossOnly;
        public bool FoldFrequent;
        public TimeSpan MissedAfter;
        public JobKind? Kind;
        public HashSet<JobKey>? Focus;
        public string Search = "";
        public List<LocalRun> Runs = [];
        public List<LocalRun> Running = [];
        public OverlapOptions Options = new();
        public bool HasFilter;
        public string FilterText = "";
        public List<Scope> Scopes = [];
        public HashSet<JobKey> Frequent = [];
        public string AxisCaption = "";
        public string TimeBaseWarning = "";

        public bool Matches(AgentJob job)
        {
            // A null or empty Focus set applies no focus filter; otherwise only jobs whose keys
            // are listed pass.
            if (Focus is { Count: > 0 } focus && !focus.Contains(job.Key)) return false;
            if (Kind is { } k && job.Kind != k) return false;
            // An empty Search matches every job; otherwise the name must contain it, ignoring
            // case, so "back" matches "Nightly Backup".
            return Search.Length == 0 || job.Name.Contains(Search, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class Output
    {
        public Input Input = null!;
        public FoldResult Fold = null!;
        public OverlapResult Overlaps = null!;
        public int Runs;
        public int Instances;
        public int Late;
        public int Missed;
        public int Unscheduled;
        public int Failed;
        public int Canceled;
        public int Long;
        public bool TooMany;
        public bool TooManyPredicted;
        public long RunsInWindow;
    }
}
