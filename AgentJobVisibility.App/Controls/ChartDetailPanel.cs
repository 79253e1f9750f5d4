using System.Windows;
using System.Windows.Controls;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// The detail band's three-way priority layout: chart → time axis → details,
/// in that order of importance under a fixed height. The chart (first child)
/// is measured against what remains after the axis, then the detail card
/// against what remains after both — so when the button height shrinks, the
/// card is squeezed first and the chart keeps its minimum longest; when the
/// window is roomy, leftover space flows back to the chart (first child always
/// receives all remaining space). Without this, a proportional Grid lets a tall
/// card take 45% of every size, starving the chart however short it may get.
///
/// Children report what they actually used via <see cref="DesiredSize"/>, so
/// below each child's stated minimum the detail region grows past the window
/// rather than clipping the axis or card — readable beats fixed.
/// </summary>
public sealed class ChartDetailPanel : Panel
{
    /// <summary>The chart's floor; also the priority split's first threshold.</summary>
    public double ChartMinHeight { get; set; } = 150;

    /// <summary>The detail card's settled floor — two tidy lines.</summary>
    public double CardMinHeight { get; set; } = 110;

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = InternalChildren;
        if (children.Count < 3)
        {
            // Not the detail layout (defensive): plain largest-child measure.
            var simple = new Size();
            foreach (UIElement child in children)
            {
                child.Measure(availableSize);
                simple = new Size(Math.Max(simple.Width, child.DesiredSize.Width),
                    Math.Max(simple.Height, child.DesiredSize.Height));
            }
            return simple;
        }

        var chart = children[0];
        var axis = children[1];
        var card = children[2];
        // Under an unconstrained height every child is measured unbounded and the sum of their
        // natural heights is reported.
        var finiteHeight = !double.IsInfinity(availableSize.Height);
        var width = availableSize.Width;

        // The axis asks for its natural height; what it is granted removes the
        // chart's floor first.
        axis.Measure(new Size(width, double.PositiveInfinity));
        var axisNeeds = axis.DesiredSize.Height;

        // The card measures against what remains after the axis and the
        // chart's floor — the chart is priority #1 (see text above).
        card.Measure(new Size(width,
            finiteHeight ? Math.Max(CardMinHeight, availableSize.Height - ChartMinHeight - axisNeeds) : double.PositiveInfinity));
        var cardNeeds = card.DesiredSize.Height;

        // The chart takes the remainder, settling at its floor when the window
        // is too short for both.
        chart.Measure(new Size(width,
            finiteHeight ? Math.Max(ChartMinHeight, availableSize.Height - axisNeeds - cardNeeds) : double.PositiveInfinity));
        // The panel reports at least the chart's floor even when the chart itself asks for less,
        // so arrange never runs short of it.
        var chartNeeds = Math.Max(ChartMinHeight, chart.DesiredSize.Height);

        var desired = chartNeeds + axisNeeds + cardNeeds;
        // With a finite height the panel never reports less than it was offered, and reports more
        // when the floors don't fit. Example: 250 offered, axis 30, card floor 110, chart floor
        // 150 gives 290, so the band grows past the window.
        return new Size(double.IsInfinity(width) ? chart.DesiredSize.Width : width,
            finiteHeight ? Math.Max(availableSize.Height, desired) : desired);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = InternalChildren;
        if (children.Count < 3)
        {
            // Each child gets the whole rect, overlapping the others.
            foreach (UIElement child in children) child.Arrange(new Rect(finalSize));
            return finalSize;
        }

        var chart = children[0];
        var axis = children[1];
        var card = children[2];
        // This relies on DesiredSize from the preceding measure pass.
        var axisHeight = axis.DesiredSize.Height;
        var cardHeight = card.DesiredSize.Height;
        // Axis and card keep the heights they settled on in measure; the chart takes the rest,
        // never below its floor, matching the measure pass.
        var chartHeight = Math.Max(ChartMinHeight, finalSize.Height - axisHeight - cardHeight);

        chart.Arrange(new Rect(0, 0, finalSize.Width, chartHeight));
        axis.Arrange(new Rect(0, chartHeight, finalSize.Width, axisHeight));
        card.Arrange(new Rect(0, chartHeight + axisHeight, finalSize.Width, cardHeight));

        // Anything extra (other children) stays out of the way.
        for (var i = 3; i < children.Count; i++) children[i].Arrange(new Rect());
        return finalSize;
    }
}
