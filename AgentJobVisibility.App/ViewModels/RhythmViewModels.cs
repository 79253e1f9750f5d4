using System.Windows;
using System.Windows.Media;
using AgentJobVisibility.App.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;
using Wpf.Ui.Controls;

namespace AgentJobVisibility.App.ViewModels;

/// <summary>One entry in a rhythm filter: what to show, and what to call it.</summary>
public sealed record RhythmChoice<T>(T Value, string Label);

public sealed record RhythmDay(int Lane, string Label, bool IsToday);

/// <summary>One busy period, flattened for the grid.</summary>
public sealed class RhythmBusyRow
{
    /// <summary>
    /// Must be set when the row is built: the computed columns below read through it, so a row left
    /// at the default throws on first read.
    /// </summary>
    public BusyPeriod Period { get; init; } = null!;

    public string When { get; init; } = "";
    public string Server { get; init; } = "";
    /// <summary>
    /// These columns read Period on every access rather than copying values when the row is built.
    /// </summary>
    public int AtOnce => Period.MaxConcurrent;
    public int Servers => Period.ServerCount;
    public string Summary => Period.Summary;
    public TimeSpan Duration => Period.Duration;
}

/// <summary>One collision pair, flattened for the grid.</summary>
public sealed class RhythmPairRow
{
    /// <summary>
    /// Must be set when the row is built; every computed column dereferences it.
    /// </summary>
    public CollisionPair Pair { get; init; } = null!;

    public string JobA { get; init; } = "";
    public string JobB { get; init; } = "";
    public int Count => Pair.Count;
    /// <summary>
    /// Text for display only. It does not sort by length, so the grid sorts on LongestValue and
    /// TotalValue instead.
    /// </summary>
    public string Longest => ScheduleDescriber.Duration(Pair.LongestOverlap);
    public string Total => ScheduleDescriber.Duration(Pair.TotalOverlap);
    /// <summary>
    /// Formatted with the current culture and without a year, so this text cannot be used for
    /// ordering.
    /// </summary>
    public string First => Pair.FirstAt.ToString("ddd d MMM HH:mm");
    public string Scope => Pair.CrossServer ? "across servers" : "same server";

    /// <summary>The longest overlap as a timespan — what the grid actually sorts by.</summary>
    public TimeSpan LongestValue => Pair.LongestOverlap;

    /// <summary>The total overlap as a timespan — what the grid actually sorts by.</summary>
    public TimeSpan TotalValue => Pair.TotalOverlap;
}

/// <summary>One run's outcome as a dot on the slices axis — a colour and a word.</summary>
public sealed class RhythmSliceDot
{
    public Brush Fill { get; init; } = Palette.Transparent;
    public Brush Stroke { get; init; } = Palette.Gray;
    public string ToolTip { get; init; } = "";
}

/// <summary>
/// One job's line in the slice view — its recent runs as coloured dots. <see cref="Key"/>
/// is what the view's context menu acts on.
/// </summary>
public sealed class RhythmSliceLine
{
    public JobKey Key { get; init; }
    public string Job { get; init; } = "";
    public string Times { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so a line with no runs binds to an empty list rather than null.
    /// </summary>
    public IReadOnlyList<RhythmSliceDot> Dots { get; init; } = Array.Empty<RhythmSliceDot>();
}

/// <summary>
/// One server's band in the slice view: a banner in its own colour, then its jobs.
/// </summary>
public sealed class RhythmSliceGroup
{
    public string Server { get; init; } = "";
    public Brush Color { get; init; } = Palette.Gray;
    public IReadOnlyList<RhythmSliceLine> Jobs { get; init; } = Array.Empty<RhythmSliceLine>();
}

/// <summary>
/// One recorded step of the rhythm page's selected run — its outcome as a word and a colour,
/// so the list reads at a glance. <see cref="StepId"/> is what its context menu acts on.
/// </summary>
public sealed class RhythmStepRow
{
    public int StepId { get; init; }
    public string Name { get; init; } = "";
    public string Started { get; init; } = "";
    public string Duration { get; init; } = "";
    public string Outcome { get; init; } = "";
    public Brush OutcomeBrush { get; init; } = Palette.Gray;
    public string Message { get; init; } = "";
}
