/*
 * Draws one legend glyph: the element is 30 by 20 pixels, and on render it picks the drawing call
 * for its Kind from the shared BeadMarks calls and draws it about its centre. Kind affects render,
 * so setting it redraws the glyph, and while the element is in the visual tree a change of
 * application theme redraws it too.
 */
using System.Windows;
using System.Windows.Media;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// One legend glyph: the mark a <see cref="BeadLegendKind"/> stands for, drawn with
/// <see cref="BeadMarks"/> as the charts draw it.
/// </summary>
internal sealed class BeadLegendMark : FrameworkElement
{
    /// <summary>
    /// Defaults to Succeeded, which has no case of its own in OnRender and so falls to the default
    /// medium bead; AffectsRender means any new Kind triggers OnRender.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(BeadLegendKind), typeof(BeadLegendMark),
        new FrameworkPropertyMetadata(BeadLegendKind.Succeeded, FrameworkPropertyMetadataOptions.AffectsRender));

    public BeadLegendMark()
    {
        Width = 30;
        Height = 20;
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the static theme event from
        // holding this element after it leaves the tree.
        Loaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed += OnThemeChanged;
        Unloaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed -= OnThemeChanged;
    }

    public BeadLegendKind Kind
    {
        get => (BeadLegendKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    private void OnThemeChanged(Wpf.Ui.Appearance.ApplicationTheme theme, Color accent) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        // The centre of the laid-out size; at the default 30 by 20 this is (15, 10), and every
        // centred mark is drawn about it.
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        // The count glyphs draw text, which needs pixels-per-dip to be formatted for the monitor.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        switch (Kind)
        {
            case BeadLegendKind.Failed: BeadMarks.DrawFailed(dc, c); break;
            case BeadLegendKind.Canceled: BeadMarks.DrawCanceled(dc, c); break;
            case BeadLegendKind.Running: BeadMarks.DrawRunning(dc, c); break;
            case BeadLegendKind.RunningLong: BeadMarks.DrawRunning(dc, c, 1.5); break;
            case BeadLegendKind.Long: BeadMarks.DrawBead(dc, c, BeadSize.Medium, isLong: true); break;
            // The count glyph shows the fixed number 12 as its sample.
            case BeadLegendKind.Count: BeadMarks.DrawCount(dc, c, 12, dpi); break;
            case BeadLegendKind.CountFailed: BeadMarks.DrawCount(dc, c, 12, dpi, BeadBadge.Failed); break;
            case BeadLegendKind.SizeSmall: BeadMarks.DrawBead(dc, c, BeadSize.Small); break;
            case BeadLegendKind.SizeMedium: BeadMarks.DrawBead(dc, c, BeadSize.Medium); break;
            case BeadLegendKind.SizeLarge: BeadMarks.DrawBead(dc, c, BeadSize.Large); break;
            case BeadLegendKind.SizeHuge: BeadMarks.DrawBead(dc, c, BeadSize.Huge); break;
            // Thread glyphs run across the element with 2 pixels spare at each end, so at width 30
            // they run from x 2 to x 28 at the centre line.
            case BeadLegendKind.Thread: BeadMarks.DrawThread(dc, 2, ActualWidth - 2, c.Y, BeadThread.Plain); break;
            case BeadLegendKind.RunningThread: BeadMarks.DrawThread(dc, 2, ActualWidth - 2, c.Y, BeadThread.Running); break;
            case BeadLegendKind.TypicalLength: BeadMarks.DrawThread(dc, 2, ActualWidth - 2, c.Y, BeadThread.Dotted); break;
            case BeadLegendKind.Overlap: BeadMarks.DrawThread(dc, 2, ActualWidth - 2, c.Y, BeadThread.Overlap); break;
            case BeadLegendKind.EveryDay: BeadMarks.DrawSlot(dc, c, BeadSize.Medium); break;
            case BeadLegendKind.SomeDays: BeadMarks.DrawSlot(dc, c, BeadSize.Medium, 0.5); break;
            case BeadLegendKind.Predicted: BeadMarks.DrawPredicted(dc, c, BeadSize.Medium); break;
            case BeadLegendKind.Late: BeadMarks.DrawLate(dc, c, BeadSize.Medium); break;
            case BeadLegendKind.Missed: BeadMarks.DrawMissed(dc, c, BeadSize.Medium); break;
            case BeadLegendKind.Unscheduled: BeadMarks.DrawUnscheduled(dc, c); break;
            case BeadLegendKind.Frequent: BeadMarks.DrawPearl(dc, c); break;
            // Succeeded and any kind without a case draw a plain medium bead.
            default: BeadMarks.DrawBead(dc, c, BeadSize.Medium); break;
        }
    }
}
