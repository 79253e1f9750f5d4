/*
 * Declares two data holders for the rhythm view. In RhythmCell, required members fix a cell's
 * kind, line, x position, horizontal extent and vertical box at creation, while the fold data and
 * mark placement are optional. RhythmProblem is a record tying a minute and lane to an optional
 * instance and a job string.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.Core;
using WpfUi = Wpf.Ui.Appearance;

namespace AgentJobVisibility.App.Controls;

internal sealed class RhythmCell
{
    public required RhythmCellKind Kind { get; init; }

    public required int Line { get; init; }

    public required double X { get; init; }

    public required double Left { get; init; }

    public required double Right { get; init; }

    public required double Top { get; init; }

    public required double Height { get; init; }

    public FoldSlot? Slot { get; init; }

    public IReadOnlyList<FoldSlot>? Bucket { get; init; }

    public FoldInstance? Run { get; init; }

    public IReadOnlyList<FoldInstance>? Runs { get; init; }

    public double MarkY { get; init; }

    public double MarkDiameter { get; init; }
}

public sealed record RhythmProblem(double Minute, int Lane, FoldInstance? Instance, string Job);
