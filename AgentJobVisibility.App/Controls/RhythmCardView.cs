using System.Windows;
using System.Windows.Media;
using AgentJobVisibility.Core;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// One procedural line of a detail card — the shared grammar's mark, time and
/// either the prototype's day/start/min columns or the fold's situation. Lines
/// are laid out in one column when the card carries <see cref="RhythmCard.Lines"/>,
/// so real cards read like the prototype: `Thu  21:00   39 min  ✗`.
/// Carried words always come straight from the model.
/// </summary>
public sealed class RhythmCardLine
{
    public RhythmCardMark Mark { get; init; }
    public string Day { get; init; } = "";
    public string Start { get; init; } = "";

    /// <summary>Lane 0–3 for a lane dot, -1 when the line has no lane dot; colour is the app's lane palette.</summary>
    public int Lane { get; init; } = -1;

    /// <summary>The mark's size — the grammar's two sizes; medians and times are the big ones.</summary>
    public BeadSize Size { get; init; }

    /// <summary>A procedural tell the mark doesn't carry — drawn as a quiet tint behind the line.</summary>
    public bool Deviates { get; init; }
    public string Text { get; init; } = "";
}

public sealed class RhythmCard
{
    /// <summary>The job name, shown up front as the card's heading.</summary>
    public string Title { get; init; } = "";

    /// <summary>The title's continuation at regular weight — an @server suffix, drawn after the bold name.</summary>
    public string TitleRest { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public IReadOnlyList<RhythmCardLine> Lines { get; init; } = Array.Empty<RhythmCardLine>();
    public string Footer { get; init; } = "";
}

/// <summary>
/// The detail card drawn into detail canvases: material card, hairline
/// shadow, small-caps title, indented mark rows with lane dots, hairline, footer.
/// One routine across all four surfaces — cards, nodes, hovers and day pulls.
/// </summary>
public sealed class RhythmCardView : FrameworkElement
{
    private static readonly Typeface Regular = new("Segoe UI");
    private static readonly Typeface Semibold = new(
        new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    // The shared procedural grammar: every line sits on one 18px row,
    // its mark rendered at the app's restrained colour roles.
    private const double LineHeight = 18;
    private const double MarkColumn = 18;
    private const double ColumnGap = 12;

    /// <summary>
    /// Everything Measure and Draw both rely on: texts, column widths and the total size.
    /// </summary>
    private sealed class Layout
    {
        public FormattedText? Title, Rest, Subtitle, Footer;
        public double DayWidth, StartWidth, Width, Height, SubtitleHeight;
        public List<(FormattedText Day, FormattedText Start, FormattedText Text)> Lines = new();
    }

    private readonly RhythmCard _card;

    public RhythmCardView(RhythmCard card) => _card = card;

    /// <summary>
    /// The available size is ignored; the card always asks for its natural size, which Draw then
    /// fills exactly.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => Measure(_card, VisualTreeHelper.GetDpi(this).PixelsPerDip);
    protected override void OnRender(DrawingContext dc)
        => Draw(dc, _card, new Point(0, 0), VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>
    /// A sentence measures to the pixel like a structured line, so a long prose
    /// sentence can't stretch its column and widen every stroke behind it.
    /// </summary>
    private const double WrapWidth = 520;

    private static FormattedText Text(string text, double size, Brush brush, double dpi, bool strong = false)
        => new(text, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, strong ? Semibold : Regular, size, brush, dpi);

    /// <summary>Fixes every layout decision once, so Measure and Draw cannot disagree.</summary>
    private static Layout Arrange(RhythmCard card, double dpi)
    {
        var layout = new Layout();

        // The chart's own type voice, through the app's semantic roles.
        var primary = BeadMarks.TextBrush;
        var secondary = BeadMarks.SecondaryBrush;

        // An empty string yields no text at all, so the card reserves no row for it.
        if (card.Title.Length > 0) layout.Title = Text(card.Title, 12, primary, dpi, strong: true);
        if (card.TitleRest.Length > 0) layout.Rest = Text(card.TitleRest, 12, secondary, dpi);
        if (card.Subtitle.Length > 0) layout.Subtitle = Text(card.Subtitle, 11, secondary, dpi);
        if (card.Footer.Length > 0) layout.Footer = Text(card.Footer, 10.5, secondary, dpi);
        // Only the subtitle and footer wrap at WrapWidth; the aligned lines never wrap and set
        // their own width.
        if (layout.Subtitle is not null) layout.Subtitle.MaxTextWidth = WrapWidth;
        if (layout.Footer is not null) layout.Footer.MaxTextWidth = WrapWidth;

        // Line columns: marks get a fixed lane (18px); day, time and text align
        // down one column so the numbers line up.
        double line = 0.0;
        foreach (var l in card.Lines)
        {
            var day = Text(l.Day, 11.5, primary, dpi);
            var start = Text(l.Start, 11.5, secondary, dpi);
            var text = Text(l.Text, 11.5, primary, dpi);
            layout.Lines.Add((day, start, text));
            // Trailing whitespace is counted, so padded day or start strings keep their gap in the
            // aligned columns.
            layout.DayWidth = Math.Max(layout.DayWidth, day.WidthIncludingTrailingWhitespace);
            layout.StartWidth = Math.Max(layout.StartWidth, start.WidthIncludingTrailingWhitespace);
            line = Math.Max(line, text.WidthIncludingTrailingWhitespace);
        }
        // For example, with day 30, start 35 and text 60: 18 + 30 + 12 + 35 + 12 + 60 + 6 = 173px.
        var columnsWidth = MarkColumn + layout.DayWidth + ColumnGap + layout.StartWidth + ColumnGap + line + 6;
        var titleWidth = (layout.Title?.WidthIncludingTrailingWhitespace ?? 0)
            + (layout.Rest?.WidthIncludingTrailingWhitespace ?? 0);
        // Wrapped subtitle and footer use Width, which is already capped by WrapWidth, so prose
        // cannot widen the card past 520px.
        layout.Width = Math.Ceiling(Math.Max(Math.Max(columnsWidth, titleWidth),
            Math.Max(layout.Subtitle?.Width ?? 0, layout.Footer?.Width ?? 0)));
        // Measured heights, not font metrics: a wrapped subtitle is as tall as
        // it draws, so the card never reports less and never spills.
        layout.SubtitleHeight = layout.Subtitle is null ? 0 : Math.Ceiling(layout.Subtitle.Height) + 1;
        // For example, a title and three lines with no subtitle or footer: 18 + (7 + 3 × 18) =
        // 79px. The 7 must match the rule's advance in Draw.
        layout.Height = (layout.Title is null && layout.Rest is null ? 0 : LineHeight)
            + layout.SubtitleHeight
            + (layout.Lines.Count > 0 ? 7 + layout.Lines.Count * LineHeight : 0)
            + (layout.Footer is null ? 0 : Math.Ceiling(layout.Footer.Height) + 4);
        return layout;
    }

    public static Size Measure(RhythmCard card, double dpi)
    {
        var layout = Arrange(card, dpi);
        return new Size(layout.Width, layout.Height);
    }

    /// <summary>
    /// A card with the prototype's presentation: a soft material surface, a
    /// hairline border, and a two-layer shadow. This is the form the
    /// detail surfaces show — content alone is the building block.
    /// </summary>
    public const double FramePadding = 10;

    public static void DrawFramed(DrawingContext dc, RhythmCard card, Point origin, double dpi)
    {
        var content = Measure(card, dpi);
        // Padding goes on both sides: a 173 × 79 content becomes a 193 × 99 box.
        var box = new Rect(origin.X, origin.Y, content.Width + 2 * FramePadding, content.Height + 2 * FramePadding);
        // A two-layer shadow under the card, drawn at low alpha as in the prototype.
        var shadow = RhythmScale.Alpha(Brushes.Black, 0.07);
        // The shadows spill past the box, 1px at each side and up to 4px below, and that overhang
        // is not part of the measured size.
        dc.DrawRoundedRectangle(shadow, null, new Rect(box.X - 1, box.Y + 1, box.Width + 2, box.Height + 3), 8, 8);
        dc.DrawRoundedRectangle(shadow, null, new Rect(box.X, box.Y + 2, box.Width, box.Height + 1), 7, 7);
        var surface = RhythmScale.FrozenPen(TimelineScale.Resource("ControlStrokeColorDefaultBrush", Brushes.LightGray), 1);
        // Half-pixel inset keeps the hairline crisp on every card.
        dc.DrawRoundedRectangle(BeadMarks.SurfaceBrush, surface,
            new Rect(box.X + 0.5, box.Y + 0.5, box.Width - 1, box.Height - 1), 6, 6);
        Draw(dc, card, new Point(origin.X + FramePadding, origin.Y + FramePadding), dpi);
    }

    public static void Draw(DrawingContext dc, RhythmCard card, Point origin, double dpi)
    {
        // Arrange runs again rather than being cached. It is deterministic for the same card and
        // DPI, so Draw lays out exactly what Measure reported.
        var layout = Arrange(card, dpi);

        var x = origin.X;
        var y = origin.Y;

        if (layout.Title is not null || layout.Rest is not null)
        {
            if (layout.Title is not null) dc.DrawText(layout.Title, new Point(x, y));
            // Placed after the title's trailing-whitespace width, the same width Arrange added
            // into titleWidth.
            if (layout.Rest is not null) dc.DrawText(layout.Rest,
                new Point(x + (layout.Title?.WidthIncludingTrailingWhitespace ?? 0), y));
            y += LineHeight;
        }

        if (layout.Subtitle is not null)
        {
            dc.DrawText(layout.Subtitle, new Point(x, y));
            y += layout.SubtitleHeight;
        }

        if (layout.Lines.Count > 0)
        {
            var rule = RhythmScale.FrozenPen(TimelineScale.Resource("ControlStrokeColorDefaultBrush", Brushes.LightGray), 1);
            // The rule sits 3px down, rounded to a pixel plus 0.5 so it stays crisp; the 7px
            // advance below is the 7 Arrange reserved.
            dc.DrawLine(rule, new Point(x, Math.Round(y + 3) + 0.5), new Point(x + layout.Width, Math.Round(y + 3) + 0.5));
            y += 7;

            var wash = RhythmScale.Alpha(BeadMarks.FailedBrush, 0.11);
            for (var i = 0; i < layout.Lines.Count; i++)
            {
                // Card lines and layout lines share one order and index, because Arrange built
                // them in a single pass over card.Lines.
                var row = card.Lines[i];
                var (day, start, text) = layout.Lines[i];
                // The tint reaches 4px past the content on each side, into the frame's padding.
                if (row.Deviates)
                    dc.DrawRoundedRectangle(wash, null,
                        new Rect(x - 4, y, layout.Width + 8, LineHeight), 3, 3);
                // The mark centres on the row; the text centres its own box in it.
                var anchorY = y + LineHeight / 2;
                // x + 7 centres the mark inside the 18px mark column.
                DrawMark(dc, row, new Point(x + 7, anchorY));
                // All three texts share one size, so the day's height centres the whole line.
                var inkTop = y + (LineHeight - day.Height) / 2;
                dc.DrawText(day, new Point(x + MarkColumn, inkTop));
                dc.DrawText(start, new Point(x + MarkColumn + layout.DayWidth + ColumnGap, inkTop));
                dc.DrawText(text, new Point(x + MarkColumn + layout.DayWidth + ColumnGap + layout.StartWidth + ColumnGap, inkTop));
                y += LineHeight;
            }
        }

        if (layout.Footer is not null)
            dc.DrawText(layout.Footer, new Point(x, y + 3));
    }

    private static void DrawMark(DrawingContext dc, RhythmCardLine line, Point c)
    {
        // Sizes above Medium are drawn at Medium, so a big mark cannot outgrow the 18px row.
        var size = line.Size > BeadSize.Medium ? BeadSize.Medium : line.Size;
        switch (line.Mark)
        {
            case RhythmCardMark.Ran:
                BeadMarks.DrawSlot(dc, c, size);
                break;
            case RhythmCardMark.Failed:
                // Scaled so the failed mark spans ColumnGap, 12px, whatever its native diameter.
                BeadMarks.DrawFailed(dc, c, false, scale: ColumnGap / BeadMarks.FailedDiameter(false));
                break;
            case RhythmCardMark.Canceled:
                // Scaled to a 10px canceled mark; the running mark below is scaled to 11px and the
                // long bead to 12px.
                BeadMarks.DrawCanceled(dc, c, false, scale: 10d / BeadMarks.CanceledDiameter(false));
                break;
            case RhythmCardMark.Running:
                BeadMarks.DrawRunning(dc, c, 0.7, scale: 11d / BeadMarks.RunningDiameter());
                break;
            case RhythmCardMark.Long:
                BeadMarks.DrawBead(dc, c, BeadSize.Large, true, scale: ColumnGap / BeadMarks.BeadDiameter(BeadSize.Large, true));
                break;
            // History card's two loudest states — medium size, using the same
            // marks the grid paints their days with.
            case RhythmCardMark.Missed:
                BeadMarks.DrawMissed(dc, c, BeadSize.Medium);
                break;
            case RhythmCardMark.Late:
                BeadMarks.DrawLate(dc, c, BeadSize.Medium);
                break;
            case RhythmCardMark.Unscheduled:
                BeadMarks.DrawUnscheduled(dc, c, scale: 10d / 12d);
                break;
            case RhythmCardMark.Predicted:
                BeadMarks.DrawPredicted(dc, c, BeadSize.Medium);
                break;
        }
    }
}
