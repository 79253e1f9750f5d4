/*
 * Lays out its first two children on one line, with the first on the left and the second
 * right-aligned, both centred vertically. It stacks them instead when their natural widths plus
 * Gap do not fit. MeasureOverride makes that choice and stores it in _stacked, which
 * ArrangeOverride then reads, so arrangement relies on a measure pass having run first. Children
 * past the second are measured but arranged into an empty rectangle.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace AgentJobVisibility.App.Controls;

public sealed class SpreadPanel : Panel
{
    private bool _stacked;

    public double Gap { get; set; } = 16;

    public double LineGap { get; set; } = 4;

    protected override Size MeasureOverride(Size availableSize)
    {
        var children = InternalChildren;
        if (children.Count == 0)
        {
            return default;
        }

        // Measuring with unlimited space gives each child's natural single-line size, which the
        // fit test needs.
        var content = new Size(double.PositiveInfinity, double.PositiveInfinity);
        foreach (UIElement child in children)
        {
            child.Measure(content);
        }

        var left = children[0].DesiredSize;
        var right = children.Count > 1 ? children[1].DesiredSize : default;
        var width = double.IsInfinity(availableSize.Width) ? left.Width + Gap + right.Width : availableSize.Width;
        // With 300 available, a 200-wide left child, Gap 16 and a 120-wide right child, the total
        // of 336 exceeds 300, so the children stack. A zero-width right child never forces
        // stacking, and unlimited available width always fits.
        _stacked = children.Count > 1 && right.Width > 0 && left.Width + Gap + right.Width > width;
        if (!_stacked)
        {
            return new Size(width, Math.Max(left.Height, right.Height));
        }

        foreach (UIElement child in children)
        {
            child.Measure(new Size(width, double.PositiveInfinity));
        }

        return new Size(width, children[0].DesiredSize.Height + LineGap + children[1].DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var children = InternalChildren;
        if (children.Count == 0)
        {
            return finalSize;
        }

        var left = children[0].DesiredSize;
        if (children.Count == 1)
        {
            children[0].Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
            return finalSize;
        }

        var right = children[1].DesiredSize;
        if (_stacked)
        {
            children[0].Arrange(new Rect(0, 0, finalSize.Width, left.Height));
            children[1].Arrange(new Rect(0, left.Height + LineGap, Math.Min(finalSize.Width, right.Width), right.Height));
        }
        else
        {
            // The first child gets the width left over after the second child and the gap, never
            // below zero.
            children[0].Arrange(new Rect(0, (finalSize.Height - left.Height) / 2, Math.Max(0, finalSize.Width - right.Width - (right.Width > 0 ? Gap : 0)), left.Height));
            children[1].Arrange(new Rect(finalSize.Width - right.Width, (finalSize.Height - right.Height) / 2, right.Width, right.Height));
        }

        for (var i = 2; i < children.Count; i++)
        {
            children[i].Arrange(default);
        }

        return finalSize;
    }
}
