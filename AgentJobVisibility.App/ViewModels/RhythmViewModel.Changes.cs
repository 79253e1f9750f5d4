using System.Windows.Media;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.ViewModels;

/// Rhythm: the window repeated over days, overlay-folded.
public partial class RhythmViewModel : WorkspaceViewModel
{
    /// <summary>
    /// Positive values are days back and -7 is the week ahead. RhythmWindowOf maps "24h" to 1 and
    /// "next" to -7, and it rejects any number not listed here.
    /// </summary>
    public static readonly IReadOnlyList<RhythmChoice<int>> Windows =
    [
        new(1,  "Last 24 h"),
        new(7,  "Last 7 days"),
        new(14, "Last 14 days"),
        new(30, "Last 30 days"),
        new(-7, "Next 7 days"),
    ];

    public static readonly IReadOnlyList<RhythmChoice<DurationEstimate>> Estimates =
    [
        new(DurationEstimate.Median, "Durations: typical (median)"),
        new(DurationEstimate.P95,    "Durations: slow day (p95)"),
    ];

    static readonly SolidColorBrush NotThatDay = Palette.Freeze(48, 128, 128, 128);

    // --- reducer inputs -------------------------------------------------

    partial void OnWindowChanged(RhythmChoice<int> value)
    {
        IsolatedLane = null; // isolating a lane that no longer exists
        Invalidate();
    }

    partial void OnEstimateChanged(RhythmChoice<DurationEstimate> value) => Invalidate();

    partial void OnNoonOriginChanged(bool value)
    {
        // If a parked preset is still armed, the origin changed for a
        // reason the preset did not cause: the parked interval is meaningless.
        _presetAfterOriginChange = null;
        IsolatedLane = null; // isolating a lane that no longer exists
        Invalidate();
    }

    partial void OnFoldFrequentChanged(bool value) => Invalidate();

    /// <summary>
    /// The only-deviations switch filters rows that already exist, so it rebuilds the rows without
    /// the reload and fold that Invalidate causes.
    /// </summary>
    partial void OnOnlyDeviationsChanged(bool value) => BuildRows();

    partial void OnOnlyAcrossServersChanged(bool value) => Invalidate();

    /// <summary>
    /// A manual change to the zoom disarms a parked preset, so a later origin change cannot
    /// overwrite the user's own window.
    /// </summary>
    partial void OnViewStartChanged(double value)
    {
        _presetAfterOriginChange = null;
    }

    partial void OnViewEndChanged(double value)
    {
        _presetAfterOriginChange = null;
    }

    partial void OnIsolatedLaneChanged(int? value)
    {
        UpdateDayLegend();
        UpdateLegendNote();
        UpdateCursorPanel();
    }

    partial void OnPinnedMinuteChanged(double? value)
    {
        OnPropertyChanged(nameof(HasPin));
        // Pinning opens the panel, but unpinning leaves it as it is.
        if (value is not null) ShowPanel = true;
        UpdateCursorPanel();
    }

    partial void OnSelectedInstanceChanged(FoldInstance? value) => ShowDetails(value);

    partial void OnHighlightKeysChanged(IReadOnlySet<JobKey>? value)
    {
        // In "only deviations" mode the selection IS the filter:
        // rebuild immediately.
        if (OnlyDeviations) BuildRows();
    }

    partial void OnTimeBaseWarningChanged(string value) => OnPropertyChanged(nameof(HasWarning));

    partial void OnEmptyTextChanged(string value) => OnPropertyChanged(nameof(IsEmptyView));

    // --- clicking a row selects the overlap across servers --------------

    partial void OnSelectedBusyChanged(RhythmBusyRow? value)
    {
        // A rebuild clears and restores the selection through the same
        // setter. That is the user's row being handed back, not a click.
        if (_restoringSelection || value is null || _fold is null) return;

        // Put the cursor on the instance.
        PinnedMinute = DayFold.MinuteOfDay(value.Period.Start, _fold.OriginMinutes);

        // A server holding the other must be open, or the marks under the
        // cursor are not where the user's eye lands.
        if (_overlaps is { PerServer: true }
            && _serverRows.TryGetValue(value.Period.Server, out var sr)
            && !sr.IsExpanded)
        {
            // With only-deviations on, the rebuild is left to the HighlightKeys assignment below,
            // which rebuilds through OnHighlightKeysChanged. Rebuilding here as well would do the
            // work twice.
            _expanded.Add(sr.Group);
            _collapsed.Remove(sr.Group);
            if (!OnlyDeviations) BuildRows();
        }

        // A new set is a new reference, so the change handler always runs, even when the keys are
        // the same as before.
        HighlightKeys = value.Period.Intervals.Select(i => i.Key).ToHashSet();
    }

    partial void OnSelectedPairChanged(RhythmPairRow? value)
    {
        if (_restoringSelection || value is null || _fold is null) return;
        PinnedMinute = DayFold.MinuteOfDay(value.Pair.FirstAt, _fold.OriginMinutes);
        HighlightKeys = new HashSet<JobKey> { value.Pair.KeyA, value.Pair.KeyB };
    }

    /// <summary>
    /// Servers that are not in the scope list sort after every listed one. Names are compared
    /// case-insensitively.
    /// </summary>
    private int ScopeOrder(FoldServer sv)
    {
        var i = _scopes.FindIndex(sc => sc.Key.Equals(sv.Server, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? int.MaxValue : i;
    }

    /// <summary>
    /// An empty variable counts as unset, so callers can fall back with ??.
    /// </summary>
    internal static string? EnvironmentValue(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private sealed record Scope(string Key, string Label, Brush Color, int TotalJobs);
}
