/*
 * Draws a reference sheet of the job marks that BeadMarks produces, at their real sizes, so their
 * look can be checked in one place. The outer Border puts a legend of BeadLegendMark cells at the
 * top of a DockPanel and gives the rest of the space to a nested Sheet element. Sheet has no
 * children. Its OnRender works down the canvas in horizontal bands and moves an x cursor across
 * each band: finished, failed and canceled marks, running arcs, counts with badges, rhythm marks,
 * threaded example rows, backdrops, and one comparison line. The text helpers rely on the
 * DrawingContext and DPI that OnRender stores at its start and clears at its end. A theme change
 * heard while the element is loaded causes a redraw.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// The appendix to <see cref="BeadMark"/>: every mark at size, top to
/// bottom in the order the spec describes them, with the threads and the
/// position of the mark that justifies each one. Reached from the menu
/// (Help -> Bead marks), rendered from the tables it checks -- a mark that
/// drifts from its spec drifts here, nowhere else.
/// </summary>
internal sealed class BeadMarkSheet : Border
{
    public const double SheetWidth = 1180;
    public const double SheetHeight = 800;

    public BeadMarkSheet()
    {
        Margin = new Thickness(12);
        Padding = new Thickness(16, 12, 16, 12);
        CornerRadius = new CornerRadius(8);
        BorderThickness = new Thickness(1);
        // Resource references rather than fixed brushes, so the card's fill and stroke follow the
        // theme resources when they change.
        SetResourceReference(BackgroundProperty, "ControlFillColorDefaultBrush");
        SetResourceReference(BorderBrushProperty, "ControlStrokeColorDefaultBrush");

        // One legend cell per BeadLegendKind value: the sample mark, then the enum name as its
        // label. Adding an enum member adds a cell with no other change here.
        var legend = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (BeadLegendKind kind in Enum.GetValues<BeadLegendKind>())
        {
            var label = new TextBlock
            {
                Text = kind.ToString(),
                FontSize = 11,
                Margin = new Thickness(4, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Set as a resource reference, like the card brushes, so the label colour follows the
            // theme.
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            var cell = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
            cell.Children.Add(new BeadLegendMark { Kind = kind });
            cell.Children.Add(label);
            legend.Children.Add(cell);
        }

        // DockPanel fills with its last child by default, so the legend docked at the top takes
        // its own height and Sheet gets all the remaining space. Sheet's ActualWidth later sizes
        // the row backdrops and grid lines.
        var panel = new DockPanel();
        DockPanel.SetDock(legend, Dock.Top);
        panel.Children.Add(legend);
        panel.Children.Add(new Sheet());
        Child = panel;
    }

    /// <summary>
    /// A childless element that paints the whole sheet in OnRender. Every coordinate below is a
    /// fixed device-independent offset from its top-left corner.
    /// </summary>
    private sealed class Sheet : FrameworkElement
    {
        private const double Cell = 56;        // a column per variant
        private const double Gap = 18;         // the label under each mark

        // The sheet's fonts, cached once: FormattedText is measured on
        // every render, and sizes and weights are all this sheet needs.
        private static readonly Typeface Semibold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        private static readonly Typeface Regular = new("Segoe UI");

        /// <summary>
        /// Valid only while OnRender runs. Title, Note and Label draw through it, so they must not
        /// be called from anywhere else.
        /// </summary>
        private DrawingContext _dc = null!;
        /// <summary>
        /// Pixels per DIP of the current monitor. FormattedText needs it so the text is measured
        /// and drawn for that scale.
        /// </summary>
        private double _dpi;

        /// <summary>
        /// Subscribing on Loaded and unsubscribing on Unloaded ties the handler to the element's
        /// time in the visual tree. A reload subscribes again.
        /// </summary>
        public Sheet()
        {
            // A static sheet: redraw it when the app changes theme, and drop
            // the handler with the element instead of keeping a strong
            // reference alive for the whole process.
            Loaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed += OnThemeChanged;
            Unloaded += (_, _) => Wpf.Ui.Appearance.ApplicationThemeManager.Changed -= OnThemeChanged;
        }

        /// <summary>
        /// InvalidateVisual only queues another OnRender, which draws with whatever brushes
        /// BeadMarks hands out at that point.
        /// </summary>
        private void OnThemeChanged(Wpf.Ui.Appearance.ApplicationTheme _, Color _2) => InvalidateVisual();

        /// <summary>
        /// Section heading, drawn with its top-left corner at (x, y). Unlike Note it is not
        /// centred.
        /// </summary>
        private void Title(string text, double x, double y)
        {
            _dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Semibold, 12, BeadMarks.TextBrush, _dpi), new Point(x, y));
        }

        /// <summary>
        /// Small caption centred under a mark at cx. The left edge is rounded to a whole unit; for
        /// example, cx 28 and width 31 give 12.5, which Math.Round's to-even rounding turns into
        /// 12.
        /// </summary>
        private void Note(string text, double cx, double y)
        {
            var note = new FormattedText(text, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, Regular, 9.5, BeadMarks.SecondaryBrush, _dpi);
            _dc.DrawText(note, new Point(Math.Round(cx - note.Width / 2), y));
        }

        /// <summary>
        /// The text is built by BeadMarks.Label and positioned by BeadMarks.DrawLabel, so the
        /// example labels here match the ones those methods produce. strong is passed through
        /// unchanged.
        /// </summary>
        private void Label(string text, double x, double y, bool strong = false)
        {
            BeadMarks.DrawLabel(_dc, BeadMarks.Label(text, _dpi, strong), x, y);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Stored first, because every helper call below reads these two fields.
            _dc = dc;
            _dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var sizes = Enum.GetValues<BeadSize>();
            // Indexed by (int)size at the first band, so this array needs one entry per BeadSize
            // value, in enum order.
            var names = new[] { "<1m", "1-10m", "10-60m", ">1h" };

            // Finished, at every size, plain and long: the eight minimum giving way (14.85).
            const double col0 = 28, row0 = 44;
            // x carries across the groups of a band. After the four size columns it stands at 28 +
            // 4 × 56 = 252, so the next title starts at 232, 20 left of that group's first mark.
            double x = col0;
            Title("Bead: succeeded, by size", 0, 0);
            foreach (BeadSize size in sizes)
            {
                BeadMarks.DrawBead(dc, new Point(x, row0), size, false);
                // The plain diameter is printed with format "0", a whole number.
                Note($"{names[(int)size]} · {BeadMarks.BeadDiameter(size, false):0}", x, row0 + Gap);
                x += Cell;
            }
            Title("Longer than its norm", x - 20, 0);
            foreach (BeadSize size in sizes)
            {
                BeadMarks.DrawBead(dc, new Point(x, row0), size, true);
                // The long variant's diameter is printed with "0.#" so one fractional digit shows
                // when there is one.
                Note($"{BeadMarks.BeadDiameter(size, true):0.#}", x, row0 + Gap);
                x += Cell;
            }

            Title("Selected", x - 20, 0);
            BeadMarks.DrawBead(dc, new Point(x, row0), BeadSize.Medium, false);
            // The ring is sized from the same diameter the mark was drawn with, so it fits around
            // that particular variant.
            BeadMarks.DrawSelection(dc, new Point(x, row0), BeadMarks.BeadDiameter(BeadSize.Medium, false));
            x += Cell;
            BeadMarks.DrawBead(dc, new Point(x, row0), BeadSize.Huge, true);
            BeadMarks.DrawSelection(dc, new Point(x, row0), BeadMarks.BeadDiameter(BeadSize.Huge, true));
            // A wider 80-unit step than Cell leaves room for the next group's title.
            x += 80;

            Title("Failed · canceled or retried", x - 20, 0);
            BeadMarks.DrawFailed(dc, new Point(x, row0), false);
            Note("failed · 20", x, row0 + Gap);
            x += Cell;
            BeadMarks.DrawFailed(dc, new Point(x, row0), true);
            // The long variant of failed is drawn but its caption gives no diameter.
            Note("and long", x, row0 + Gap);   // never carries the factor
            x += Cell;
            BeadMarks.DrawFailed(dc, new Point(x, row0), false);
            BeadMarks.DrawSelection(dc, new Point(x, row0), BeadMarks.FailedDiameter(false));
            Note("selected", x, row0 + Gap);
            x += Cell;
            // Canceled marks follow the same three-column pattern as failed: plain, long,
            // selected.
            BeadMarks.DrawCanceled(dc, new Point(x, row0), false);
            Note("canceled · 12", x, row0 + Gap);
            x += Cell;
            BeadMarks.DrawCanceled(dc, new Point(x, row0), true);
            Note("and long", x, row0 + Gap);   // never carries the factor
            x += Cell;
            BeadMarks.DrawCanceled(dc, new Point(x, row0), false);
            BeadMarks.DrawSelection(dc, new Point(x, row0), BeadMarks.CanceledDiameter(false));
            Note("selected", x, row0 + Gap);

            // Running: elapsed against its own norm; past it, a second, purple lap (1.9).
            const double runRow = 128;
            // Each band resets x to the left column and uses its own fixed row y.
            x = col0;
            Title("Running: the arc is elapsed ÷ typical; past the norm a second, purple lap", 0, 84);
            // Factors below, at and past 1.0, plus null for a job with no norm, so every arc state
            // appears once.
            double?[] marks = { null, 0.02, 0.10, 0.35, 0.7, 1.0, 1.05, 1.3, 1.7, 2.5 };
            foreach (double? factor in marks)
            {
                BeadMarks.DrawRunning(dc, new Point(x, runRow), factor);
                // Invariant culture keeps the dot as decimal separator. For example, 0.02 shows as
                // "0.02×", 1.0 as "1.0×", 2.5 as "2.5×", and null as "no norm".
                Note(factor is double f ? f.ToString("0.0#×", CultureInfo.InvariantCulture) : "no norm", x, runRow + Gap);
                x += Cell;
            }
            BeadMarks.DrawRunning(dc, new Point(x, runRow), 0.7);
            BeadMarks.DrawSelection(dc, new Point(x, runRow), BeadMarks.RunningDiameter(0.7));
            Note("selected", x, runRow + Gap);
            x += Cell;
            BeadMarks.DrawRunning(dc, new Point(x, runRow), 1.7);
            BeadMarks.DrawSelection(dc, new Point(x, runRow), BeadMarks.RunningDiameter(1.7));
            Note("selected", x, runRow + Gap);
            x += 80;

            Title("Scaled to 13 px (pendants)", x - 20, 84);
            // Each last argument is a scale, target size ÷ natural diameter, so the mark comes out
            // at the target size. 13 ÷ 20 = 0.65 if the failed diameter is the 20 its caption
            // above states. The canceled mark and the 0.7 running mark use targets of 10 and 11
            // instead.
            BeadMarks.DrawFailed(dc, new Point(x, runRow), false, 13 / BeadMarks.FailedDiameter(false));
            x += 34;
            BeadMarks.DrawFailed(dc, new Point(x, runRow), true, 13 / BeadMarks.FailedDiameter(true));
            x += 34;
            BeadMarks.DrawCanceled(dc, new Point(x, runRow), false, 10 / BeadMarks.CanceledDiameter(false));
            x += 34;
            BeadMarks.DrawRunning(dc, new Point(x, runRow), 0.7, 11 / BeadMarks.RunningDiameter(0.7));
            x += 34;
            BeadMarks.DrawRunning(dc, new Point(x, runRow), 1.7, 13 / BeadMarks.RunningDiameter(1.7));
            x += 34;
            BeadMarks.DrawBead(dc, new Point(x, runRow), BeadSize.Medium, true, 13 / BeadMarks.BeadDiameter(BeadSize.Medium, true));
            x += 34;
            BeadMarks.DrawBead(dc, new Point(x, runRow), BeadSize.Huge, true, 13 / BeadMarks.BeadDiameter(BeadSize.Huge, true));
            x += 34;
            // The count mark takes the DPI as well, unlike the other marks, and is scaled by the
            // same target-over-diameter rule.
            BeadMarks.DrawCount(dc, new Point(x, runRow), 12, _dpi, BeadBadge.Long, 13 / BeadMarks.CountDiameter(12));

            // Several runs (1.10): the quiet ring, the count beside it, the badges.
            const double countRow = 212;
            x = col0;
            Title("Several runs: quiet, loud only through the badge", 0, 168);
            // Counts from two up to seven digits. N0 prints them with the current culture's group
            // separator, e.g. 12345 as "12,345" in English cultures.
            foreach (int shown in new[] { 2, 12, 60, 288, 1440, 12345, 1200000 })
            {
                BeadMarks.DrawCount(dc, new Point(x, countRow), shown, _dpi, BeadBadge.None);
                Note($"{shown:N0}", x, countRow + Gap);
                x += Cell;
            }
            // Each badge drawn at a small and a larger count, so the badge can be judged against
            // rings of different sizes.
            foreach ((int shown, BeadBadge badge) in new[]
            {
                (12, BeadBadge.Failed), (12, BeadBadge.Canceled), (12, BeadBadge.Long),
                (288, BeadBadge.Failed), (288, BeadBadge.Canceled), (1440, BeadBadge.Long),
            })
            {
                BeadMarks.DrawCount(dc, new Point(x, countRow), shown, _dpi, badge);
                // The caption is the badge's enum name in lower case, for example "failed".
                Note($"{badge.ToString().ToLowerInvariant()}", x, countRow + Gap);
                x += Cell;
            }
            BeadMarks.DrawCount(dc, new Point(x, countRow), 12, _dpi, BeadBadge.None);
            BeadMarks.DrawSelection(dc, new Point(x, countRow), BeadMarks.CountDiameter(12));
            Note("selected", x, countRow + Gap);
            x += Cell;
            BeadMarks.DrawCount(dc, new Point(x, countRow), 288, _dpi, BeadBadge.Long);
            BeadMarks.DrawSelection(dc, new Point(x, countRow), BeadMarks.CountDiameter(288));
            Note("selected", x, countRow + Gap);
            // Rhythm (1.14, 5.13): slot, predicted, missed, late, unscheduled, pearls.
            const double rhythmRow = 296;
            x = col0;
            Title("Rhythm: slot (every day, some days), predicted, missed, late, unscheduled, pearls", 0, 252);
            foreach (BeadSize size in sizes)
            {
                // A fraction of 1 draws the slot for a job that runs every day.
                BeadMarks.DrawSlot(dc, new Point(x, rhythmRow), size, 1);
                Note($"slot · {BeadMarks.SlotDiameter(size):0}", x, rhythmRow + Gap);
                x += Cell;
            }
            foreach ((BeadSize size, int out7d) in new[]
            {
                (BeadSize.Small, 3), (BeadSize.Medium, 1), (BeadSize.Large, 1), (BeadSize.Large, 3), (BeadSize.Large, 6), (BeadSize.Huge, 4)
            })
            {
                // The second argument is the share of the week's days the job runs. For example, 3
                // of 7 gives about 0.43, shown with the caption "3/7".
                BeadMarks.DrawSlot(dc, new Point(x, rhythmRow), size, out7d / 7.0);
                Note($"{out7d}/7", x, rhythmRow + Gap);
                x += 40;
            }
            // Extra gaps between the groups (16, 12, 12, 16) keep neighbouring glyph types apart,
            // because these steps (36–44) are narrower than Cell.
            x += 16;
            foreach (BeadSize size in sizes)
            {
                BeadMarks.DrawPredicted(dc, new Point(x, rhythmRow), size);
                Note("predicted", x, rhythmRow + Gap);
                x += 44;
            }
            x += 12;
            foreach (BeadSize size in sizes)
            {
                BeadMarks.DrawMissed(dc, new Point(x, rhythmRow), size);
                Note("missed", x, rhythmRow + Gap);
                x += 40;
            }
            x += 12;
            foreach (BeadSize size in sizes)
            {
                BeadMarks.DrawLate(dc, new Point(x, rhythmRow), size);
                Note("late", x, rhythmRow + Gap);
                x += 36;
            }
            x += 16;
            BeadMarks.DrawUnscheduled(dc, new Point(x, rhythmRow));
            Note("unscheduled", x, rhythmRow + Gap);
            x += 44;
            // Six pearls 9 units apart span x to x + 45. The caption at x + 22 sits near the
            // middle of that span.
            for (int p = 0; p < 6; p++)
            {
                BeadMarks.DrawPearl(dc, new Point(x + p * 9, rhythmRow));
            }
            Note("pearls", x + 22, rhythmRow + Gap);

            // The threads beneath the marks (2.4, 2.5): beads first, then a
            // plain gap, a long one, the running and the unknown segment.
            Title("Threads: drawn first, the marks on top", 0, 336);
            // The y of the current pair of example rows. The local function Line captures the
            // variable itself, so each "line += 30" below moves both columns' next rows down
            // together.
            double line = 372;
            void Line(string name, double originX, Action<double, double> draw)
            {
                // The row's name is drawn 176 units left of its thread origin and centred
                // vertically on the row. Left-column rows start at 176, so their names start at 0;
                // right-column rows start at 756, so their names start at 580.
                var text = new FormattedText(name, CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, Regular, 10.5, BeadMarks.SecondaryBrush, _dpi);
                dc.DrawText(text, new Point(originX - 176, line - text.Height / 2));
                draw(originX, line);
            }
            // Inside each lambda the threads, knots and nodes are drawn before the mark, so the
            // mark paints over the thread's end.
            Line("finished, of a selected row", 176, (x0, y0) =>
            {
                BeadMarks.DrawThread(dc, x0, x0 + 64, y0, BeadThread.Plain);
                BeadMarks.DrawKnot(dc, x0 + 64, y0, BeadThread.Plain);
                BeadMarks.DrawBead(dc, new Point(x0, y0), BeadSize.Large, false);
                Label(ScheduleDescriber.ShortDuration(TimeSpan.FromMinutes(41)), x0 + 70, y0);
            });
            Line("running, inside its norm", 756, (x0, y0) =>
            {
                BeadMarks.DrawThread(dc, x0, x0 + 110, y0, BeadThread.Running);
                BeadMarks.DrawThread(dc, x0 + 110, x0 + 124, y0, BeadThread.Dotted);
                // The 2-unit bar spans x0 + 109 to x0 + 111, centred on x0 + 110 where the running
                // thread gives way to the dotted one. It is 28 tall, centred on the row.
                dc.DrawRectangle(BeadMarks.RunningBrush, null, new Rect(x0 + 109, y0 - 14, 2, 28));   // where the norm ends
                BeadMarks.DrawNode(dc, x0 + 124, y0);
                // 10 ÷ 11 ≈ 0.91 of the norm, the same elapsed share the "10m of ~11m" label
                // states.
                BeadMarks.DrawRunning(dc, new Point(x0, y0), 10.0 / 11.0);
                Label("10m of ~11m", x0 + 132, y0);
            });
            line += 30;
            Line("finished, longer than its norm", 176, (x0, y0) =>
            {
                BeadMarks.DrawThread(dc, x0, x0 + 50, y0, BeadThread.Plain);
                BeadMarks.DrawThread(dc, x0 + 50, x0 + 150, y0, BeadThread.Long);
                BeadMarks.DrawKnot(dc, x0 + 150, y0, BeadThread.Long);
                BeadMarks.DrawNode(dc, x0 + 50, y0);
                BeadMarks.DrawBead(dc, new Point(x0, y0), BeadSize.Huge, true);
                Label($"{ScheduleDescriber.ShortDuration(new TimeSpan(1, 46, 12))} · {ScheduleDescriber.Factor(3.0)} its norm", x0 + 157, y0, strong: true);
            });
            Line("running, past its norm", 756, (x0, y0) =>
            {
                BeadMarks.DrawThread(dc, x0, x0 + 24, y0, BeadThread.Running);
                // Only the first 24 units are plain running. From x0 + 24 on, the thread is the
                // past-norm kind, and a node marks the switch.
                BeadMarks.DrawThread(dc, x0 + 24, x0 + 110, y0, BeadThread.RunningLong);
                dc.DrawRectangle(BeadMarks.RunningBrush, null, new Rect(x0 + 109, y0 - 14, 2, 28));   // where the norm ends
                BeadMarks.DrawNode(dc, x0 + 24, y0);
                // 5.7 is the same factor passed to ScheduleDescriber.Factor in this row's label.
                BeadMarks.DrawRunning(dc, new Point(x0, y0), 5.7);
                Label($"{ScheduleDescriber.ShortDuration(TimeSpan.FromMinutes(40))} · {ScheduleDescriber.Factor(5.7)}", x0 + 118, y0, strong: true);
            });
            line += 30;
            Line("failed", 176, (x0, y0) =>
            {
                BeadMarks.DrawThread(dc, x0, x0 + 20, y0, BeadThread.Plain);
                BeadMarks.DrawKnot(dc, x0 + 20, y0, BeadThread.Plain);
                BeadMarks.DrawFailed(dc, new Point(x0, y0), false);
                Label("failed at step 1", x0 + 26, y0, strong: true);
            });
            Line("failed and long", 756, (x0, y0) =>
            {
                BeadMarks.DrawThread(dc, x0, x0 + 40, y0, BeadThread.Plain);
                BeadMarks.DrawThread(dc, x0 + 40, x0 + 90, y0, BeadThread.Long);
                BeadMarks.DrawKnot(dc, x0 + 90, y0, BeadThread.Long);
                BeadMarks.DrawNode(dc, x0 + 40, y0);
                BeadMarks.DrawFailed(dc, new Point(x0, y0), true);
                Label("failed at step 3 · 2.1× its norm", x0 + 97, y0, strong: true);   // the 1.7 bar, beside the mark that asks the question
            });
            line += 30;
            // Two slot groups on one row: a Large slot at x0, and a Huge slot at x0 + 130 drawn
            // for one day in seven.
            Line("Rhythm: slot, overlap, longest", 176, (x0, y0) =>
            {
                BeadMarks.DrawThread(dc, x0, x0 + 48, y0, BeadThread.Slot);                                   // the slot itself
                BeadMarks.DrawThread(dc, x0 + 14, x0 + 34, y0, BeadThread.Overlap);                           // a run running into the next slot
                BeadMarks.DrawKnot(dc, x0 + 48, y0, BeadThread.Slot);
                BeadMarks.DrawThread(dc, x0 + 48, x0 + 84, y0, BeadThread.Dotted);                            // the expanded row's other slot
                BeadMarks.DrawSlot(dc, new Point(x0, y0), BeadSize.Large, 1);
                BeadMarks.DrawSlot(dc, new Point(x0 + 130, y0), BeadSize.Huge, 1.0 / 7.0);                     // the thinner pearl of a longer size (6.2)
                BeadMarks.DrawThread(dc, x0 + 130, x0 + 190, y0, BeadThread.Slot);                            // a jobs overview row, further out still
                BeadMarks.DrawKnot(dc, x0 + 190, y0, BeadThread.Slot);
                BeadMarks.DrawSlot(dc, new Point(x0 + 130, y0), BeadSize.Huge, 1.0 / 7.0);
                Label("Sun only", x0 + 197, y0);
            });
            Line("Rhythm: late, unscheduled", 756, (x0, y0) =>
            {
                // The dotted thread runs from the knot at x0 to the late mark at x0 + 26, marking
                // how far the start slipped.
                BeadMarks.DrawThread(dc, x0, x0 + 26, y0, BeadThread.Dotted);                                 // the delay, on a thread of its own
                BeadMarks.DrawKnot(dc, x0, y0, BeadThread.Dotted);
                BeadMarks.DrawLate(dc, new Point(x0 + 26, y0), BeadSize.Medium);
                Label("Wed 30 · started 25m late", x0 + 36, y0);
                BeadMarks.DrawThread(dc, x0 + 200, x0 + 236, y0, BeadThread.Plain);
                BeadMarks.DrawKnot(dc, x0 + 236, y0, BeadThread.Plain);
                BeadMarks.DrawUnscheduled(dc, new Point(x0 + 200, y0));
                Label("Fri 2 · unscheduled", x0 + 242, y0);
            });
            line += 30;
            Line("Rhythm: pendants under a slot", 176, (x0, y0) =>
            {
                // The slot sits 6 above the row line and its run 7 below, so one row holds both
                // the slot and the run it produced.
                double belly = y0 - 6, pendant = y0 + 7;                                                      // one thread from belly to pendant
                BeadMarks.DrawThread(dc, x0, x0 + 40, belly, BeadThread.Slot);
                BeadMarks.DrawKnot(dc, x0 + 40, belly, BeadThread.Slot);
                BeadMarks.DrawSlot(dc, new Point(x0, belly), BeadSize.Large, 1);
                BeadMarks.DrawThread(dc, x0, x0 + 120, pendant, BeadThread.Long);
                BeadMarks.DrawKnot(dc, x0 + 120, pendant, BeadThread.Long);
                BeadMarks.DrawBead(dc, new Point(x0, pendant), BeadSize.Medium, true, 12 / BeadMarks.BeadDiameter(BeadSize.Medium, true));   // one slot inside an hour (6.1)
                Label("Sun 4 · 1h 46m · 3.0×", x0 + 127, pendant);
                BeadMarks.DrawSlot(dc, new Point(x0 + 262, belly), BeadSize.Medium, 1);
                // The failed pendant is scaled to 12 units by the same target-over-diameter rule
                // as the bead above.
                BeadMarks.DrawFailed(dc, new Point(x0 + 262, pendant), false, 12 / BeadMarks.FailedDiameter(false));
                Label("failed at step 1", x0 + 272, pendant);
            });
            Line("Rhythm: missed, predicted, pearls", 756, (x0, y0) =>
            {
                double belly = y0 - 6, pendant = y0 + 7;
                BeadMarks.DrawSlot(dc, new Point(x0, belly), BeadSize.Medium, 1);
                BeadMarks.DrawMissed(dc, new Point(x0, pendant), BeadSize.Medium);
                Label("Thu 1 · no run recorded", x0 + 10, pendant);
                // The predicted mark and the pearls hang on the upper, slot level; the missed and
                // canceled marks sit on the lower, run level.
                BeadMarks.DrawPredicted(dc, new Point(x0 + 160, belly), BeadSize.Medium);
                Label("Sun 4 · predicted", x0 + 170, belly);
                for (int p = 0; p < 10; p++)                                                                   // the ten-per-day cap, to scale
                {
                    BeadMarks.DrawPearl(dc, new Point(x0 + 270 + p * 9, belly));
                }
                // A canceled mark scaled to 9 units stands for a retried run.
                BeadMarks.DrawCanceled(dc, new Point(x0 + 297, pendant), false, 9 / BeadMarks.CanceledDiameter(false));
                Label("Sat 3 · retried", x0 + 306, pendant);
            });

            // Backdrops and checks (1.13, 1.15): on a plain, a striped and a
            // selected row, between grid lines and the now line.
            Title("On a plain, a striped and a selected row of 26 px, over grid lines and the now line", 0, 520);
            // Three 26-unit rows, 78 units in all, starting at y 544. The grid lines and now line
            // below use that same 78-unit height.
            const double stripRow = 544, rowHeight = 26;
            var striping = TimelineScale.Resource("SubtleFillColorSecondaryBrush", Palette.Transparent);
            var gridPen = RhythmScale.FrozenPen(TimelineScale.Resource("ControlStrokeColorDefaultBrush", Brushes.LightGray), 1, DashStyles.Dot);
            // Row 0 gets no backdrop, row 1 the striping brush and row 2 the blue tint. Backdrops
            // are painted before the grid and marks so they stay underneath.
            for (int r = 0; r < 3; r++)
            {
                double top = stripRow + r * rowHeight;
                if (r == 1)
                {
                    dc.DrawRectangle(striping, null, new Rect(0, top, ActualWidth, rowHeight));
                }

                if (r == 2)
                {
                    dc.DrawRectangle(Palette.BlueTint, null, new Rect(0, top, ActualWidth, rowHeight));
                }
            }
            // Grid lines start at 40.5 and step 60, half a unit off whole numbers, so a 1-unit pen
            // at 1× scale covers one pixel column instead of blurring over two.
            for (double gx = col0 + 12.5; gx < ActualWidth; gx += 60)
            {
                dc.DrawLine(gridPen, new Point(gx, stripRow), new Point(gx, stripRow + 78));
            }
            // A 2-unit bar from x 699 to 701 over all three rows.
            dc.DrawRectangle(BeadMarks.RunningBrush, null, new Rect(col0 + 671, stripRow, 2, 78));   // the now line

            const double group = 30; // 18 px of breath between marks
            for (int r = 0; r < 3; r++)
            {
                // The vertical centre of row r: 557, 583 and 609 for r = 0, 1, 2.
                double row = stripRow + r * rowHeight + rowHeight / 2;
                // The marks start on the first grid line and step 30, so every second mark lands
                // on a grid line (40.5, 100.5, …).
                x = col0 + 12.5;
                foreach (BeadSize size in sizes)
                {
                    BeadMarks.DrawBead(dc, new Point(x, row), size, false);
                    x += group;
                }
                // With the four sizes that the names array covers, x is 160.5 here. The thread
                // ends at 260.5, and the jump of 150 puts the failed mark at 310.5, the point the
                // row-2 selection ring targets.
                BeadMarks.DrawThread(dc, x, x + 50, row, BeadThread.Plain);
                BeadMarks.DrawThread(dc, x + 50, x + 100, row, BeadThread.Long);
                BeadMarks.DrawKnot(dc, x + 100, row, BeadThread.Long);
                BeadMarks.DrawNode(dc, x + 50, row);
                BeadMarks.DrawBead(dc, new Point(x, row), BeadSize.Large, true);
                x += 150;
                BeadMarks.DrawFailed(dc, new Point(x, row), false);
                x += group;
                BeadMarks.DrawFailed(dc, new Point(x, row), true);
                x += group;
                BeadMarks.DrawCanceled(dc, new Point(x, row), false);
                x += group;
                BeadMarks.DrawRunning(dc, new Point(x, row), 0.6);
                x += group;
                BeadMarks.DrawRunning(dc, new Point(x, row), 1.4);
                x += group;   // just past the norm: the purple ring is visible right here
                BeadMarks.DrawCount(dc, new Point(x, row), 4, _dpi, BeadBadge.None);
                x += group;
                BeadMarks.DrawCount(dc, new Point(x, row), 12, _dpi, BeadBadge.Canceled);
                x += group;
                BeadMarks.DrawCount(dc, new Point(x, row), 288, _dpi, BeadBadge.Long);
                x += group;
                BeadMarks.DrawCount(dc, new Point(x, row), 1440, _dpi, BeadBadge.Failed);
                x += group;
                BeadMarks.DrawSlot(dc, new Point(x, row), BeadSize.Large, 1);
                x += group;
                BeadMarks.DrawSlot(dc, new Point(x, row), BeadSize.Large, 3.0 / 7.0);
                x += group;
                BeadMarks.DrawPredicted(dc, new Point(x, row), BeadSize.Large);
                x += group;
                BeadMarks.DrawMissed(dc, new Point(x, row), BeadSize.Large);
                x += group;
                BeadMarks.DrawLate(dc, new Point(x, row), BeadSize.Medium);
                x += group;
                BeadMarks.DrawUnscheduled(dc, new Point(x, row));
                // The running thread and arc start at a fixed 640, apart from the x cursor, and
                // the thread ends at 700, by the now line.
                BeadMarks.DrawThread(dc, 640, 700, row, BeadThread.Running);
                BeadMarks.DrawRunning(dc, new Point(640, row), 0.4);
                // A second cluster at a fixed 760. Nine marks 18 apart end at 904, so the "18 px
                // apart" caption at 832 sits at the cluster's middle.
                x = 760;
                BeadMarks.DrawBead(dc, new Point(x, row), BeadSize.Huge, false);
                x += 18;
                BeadMarks.DrawBead(dc, new Point(x, row), BeadSize.Huge, false);
                x += 18;
                BeadMarks.DrawBead(dc, new Point(x, row), BeadSize.Small, false);
                x += 18;
                BeadMarks.DrawFailed(dc, new Point(x, row), false);
                x += 18;
                BeadMarks.DrawBead(dc, new Point(x, row), BeadSize.Large, false);
                x += 18;
                BeadMarks.DrawBead(dc, new Point(x, row), BeadSize.Huge, true);
                x += 18;
                BeadMarks.DrawBead(dc, new Point(x, row), BeadSize.Medium, false);
                x += 18;
                BeadMarks.DrawCanceled(dc, new Point(x, row), false);
                x += 18;
                BeadMarks.DrawRunning(dc, new Point(x, row), 1.5);
                // Six count rings 24 apart follow, at 934 through 1054, with the "rings 24 px
                // apart" caption near their middle.
                x += 30;
                for (int b = 0; b < 6; b++)
                {
                    // Count 12 in every slot except b = 3, which shows 288. Slot b = 2 carries the
                    // Long badge, b = 4 the Failed badge, and the rest none.
                    BeadMarks.DrawCount(dc, new Point(x + b * 24, row), b == 3 ? 288 : 12, _dpi, b == 4 ? BeadBadge.Failed : b == 2 ? BeadBadge.Long : BeadBadge.None);
                }
                // Only on the selected row: the ring goes around the plain failed mark at 28 +
                // 282.5 = 310.5.
                if (r == 2)
                {
                    BeadMarks.DrawSelection(dc, new Point(col0 + 282.5, row), BeadMarks.FailedDiameter(false));
                }
            }

            Note("18 px apart", 832, stripRow + 82);
            Note("rings 24 px apart", 992, stripRow + 82);

            // One line, for the eye: failed dominates, the count's ring barely
            // shows in grey, and every mark ends where the geometry promises.
            Title("In one line: failed must be the loudest, the count ring quiet (look at it in grey as well)", 0, 646);
            // Seventeen marks 44 apart, from x 28 to 28 + 16 × 44 = 732, so each can be compared
            // against its neighbours.
            x = col0;
            const double lineRow = 690;
            BeadMarks.DrawCount(dc, new Point(x, lineRow), 12, _dpi, BeadBadge.None);
            x += 44;
            BeadMarks.DrawCount(dc, new Point(x, lineRow), 288, _dpi, BeadBadge.None);
            x += 44;
            BeadMarks.DrawBead(dc, new Point(x, lineRow), BeadSize.Small, false);
            x += 44;
            BeadMarks.DrawBead(dc, new Point(x, lineRow), BeadSize.Huge, false);
            x += 44;
            BeadMarks.DrawSlot(dc, new Point(x, lineRow), BeadSize.Huge, 1);
            x += 44;
            BeadMarks.DrawRunning(dc, new Point(x, lineRow), 0.7);
            x += 44;
            BeadMarks.DrawRunning(dc, new Point(x, lineRow), 1.7);
            x += 44;
            BeadMarks.DrawCanceled(dc, new Point(x, lineRow), false);
            x += 44;
            BeadMarks.DrawBead(dc, new Point(x, lineRow), BeadSize.Medium, true);
            x += 44;
            BeadMarks.DrawBead(dc, new Point(x, lineRow), BeadSize.Huge, true);
            x += 44;
            BeadMarks.DrawCount(dc, new Point(x, lineRow), 12, _dpi, BeadBadge.Long);
            x += 44;
            BeadMarks.DrawFailed(dc, new Point(x, lineRow), false);
            x += 44;
            BeadMarks.DrawFailed(dc, new Point(x, lineRow), true);
            x += 44;
            BeadMarks.DrawPredicted(dc, new Point(x, lineRow), BeadSize.Large);
            x += 44;
            BeadMarks.DrawMissed(dc, new Point(x, lineRow), BeadSize.Large);
            x += 44;
            BeadMarks.DrawLate(dc, new Point(x, lineRow), BeadSize.Large);
            x += 44;
            BeadMarks.DrawUnscheduled(dc, new Point(x, lineRow));

            // Cleared so the field holds no DrawingContext once the render ends. Any helper called
            // after this point would fail on null.
            _dc = null!;
        }
    }
}
