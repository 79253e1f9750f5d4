/*
 * Shows one lane as a toggle chip whose checked state comes only from its properties: it is
 * checked when IsolatedLane equals Lane, and clicks leave that state alone. Hovering runs
 * PreviewCommand with the lane number, and leaving runs it with null, so a listener can preview a
 * lane and then clear the preview. A lane found in MarkedLanes gets a thicker failure-coloured
 * border and semi-bold text. That styling is recomputed whenever Lane, IsolatedLane or MarkedLanes
 * changes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace AgentJobVisibility.App.Controls;

public sealed class RhythmDayChip : ToggleButton
{
    public int Lane
    {
        get => (int)GetValue(LaneProperty);
        set => SetValue(LaneProperty, value);
    }

    public int? IsolatedLane
    {
        get => (int?)GetValue(IsolatedLaneProperty);
        set => SetValue(IsolatedLaneProperty, value);
    }

    public ICommand? PreviewCommand
    {
        get => (ICommand?)GetValue(PreviewCommandProperty);
        set => SetValue(PreviewCommandProperty, value);
    }

    public IReadOnlySet<int>? MarkedLanes
    {
        get => (IReadOnlySet<int>?)GetValue(MarkedLanesProperty);
        set => SetValue(MarkedLanesProperty, value);
    }

    public static readonly DependencyProperty LaneProperty =
        DependencyProperty.Register(nameof(Lane), typeof(int), typeof(RhythmDayChip), new PropertyMetadata(0, OnLaneChanged));

    public static readonly DependencyProperty IsolatedLaneProperty =
        DependencyProperty.Register(nameof(IsolatedLane), typeof(int?), typeof(RhythmDayChip), new PropertyMetadata(null, OnLaneChanged));

    public static readonly DependencyProperty PreviewCommandProperty =
        DependencyProperty.Register(nameof(PreviewCommand), typeof(ICommand), typeof(RhythmDayChip));

    public static readonly DependencyProperty MarkedLanesProperty =
        DependencyProperty.Register(nameof(MarkedLanes), typeof(IReadOnlySet<int>), typeof(RhythmDayChip), new PropertyMetadata(null, OnMarkedChanged));

    private static void OnLaneChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var chip = (RhythmDayChip)d;
        // A null IsolatedLane never equals an int, so then no chip is checked; with IsolatedLane
        // 3, only the chip whose Lane is 3 is checked.
        chip.IsChecked = chip.IsolatedLane == chip.Lane;
        chip.ShowMarked();
    }

    private static void OnMarkedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((RhythmDayChip)d).ShowMarked();

    private void ShowMarked()
    {
        // Comparing with true treats a null MarkedLanes as no marks.
        if (MarkedLanes?.Contains(Lane) == true)
        {
            BorderBrush = BeadMarks.FailedBrush;
            BorderThickness = new Thickness(1.5);
            FontWeight = FontWeights.SemiBold;
        }
        else
        {
            // Clearing the local values, rather than setting fixed ones, lets the style or default
            // values apply again.
            ClearValue(Control.BorderBrushProperty);
            ClearValue(Control.BorderThicknessProperty);
            ClearValue(FontWeightProperty);
        }
    }

    /// <summary>
    /// Left empty so a click never flips IsChecked; the check state only follows Lane and
    /// IsolatedLane.
    /// </summary>
    protected override void OnToggle()
    {
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        if (PreviewCommand?.CanExecute(Lane) == true)
        {
            PreviewCommand.Execute(Lane);
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (PreviewCommand?.CanExecute(null) == true)
        {
            PreviewCommand.Execute(null);
        }
    }
}
