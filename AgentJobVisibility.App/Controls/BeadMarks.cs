using System.Globalization;
using System.Windows;
using System.Windows.Media;
using AgentJobVisibility.App.Converters;
using AgentJobVisibility.App.Services;
using AgentJobVisibility.Core;
using Wpf.Ui.Appearance;

namespace AgentJobVisibility.App.Controls;

/// <summary>
/// The Timeline's shared visual language: every mark on the rhythm's surface is drawn here. Outcome is shape and
/// colour — dot (green), diamond (red), square (amber); a long run gains a purple halo. Every mark draws centred
/// on the point a timestamp resolves to. Palette and text colours follow the application theme.
/// </summary>
internal static class BeadMarks
{
    /// <summary>
    /// Theme changes drop the cached theme so the next read of Current rebuilds brushes and pens.
    /// The handler hangs on a static event and is never removed.
    /// </summary>
    static BeadMarks() => ApplicationThemeManager.Changed += (_, _) => _theme = null;

    // ====================== mark geometry ======================

    /// <summary>Diameter, in device-independent pixels, of the bead each body-length bucket measures.</summary>
    private static readonly double[] BeadDiameters = [8, 11, 14, 17];

    /// <summary>The card-coloured ring under a mark that keeps it apart from threads and neighbours.</summary>
    private const double SurfaceRing = 1.6;

    /// <summary>The purple halo ring stands this far outside the mark's edge.</summary>
    private const double HaloOffset = 2.6;

    /// <summary>Purple stroke width of the halo.</summary>
    private const double HaloStroke = 1.7;

    /// <summary>How far a long mark's footprint reaches past its own edge.</summary>
    private const double HaloReach = 3.45;

    /// <summary>Half the failed run's diamond.</summary>
    private const double FailedHalf = 10;

    /// <summary>Half the canceled run's rounded square.</summary>
    private const double CanceledHalf = 6;

    /// <summary>Outer radius of the running mark's thin track.</summary>
    private const double RunningRadius = 7;

    /// <summary>Stroke width of the running mark's track and its arc.</summary>
    private const double RunningStroke = 2.6;

    /// <summary>Radius of the second ring a run past its predicted length wears.</summary>
    private const double LapRadius = 9.4;

    /// <summary>Stroke width of that second ring.</summary>
    private const double LapStroke = 2;

    /// <summary>A full turn of a lap, in steps.</summary>
    private const int LapSteps = 60;

    // ====================== slot & predicted geometry ======================

    /// <summary>Footprint of the canceled square and the unscheduled diamond.</summary>
    public const double UnscheduledDiameter = 12;

    /// <summary>Diameter of the overlap pearl.</summary>
    public const double PearlDiameter = 4;

    /// <summary>Diameter of an epoch node.</summary>
    public const double NodeDiameter = 5;

    /// <summary>Height of a thread's knot bar.</summary>
    public const double KnotHeight = 7;

    /// <summary>Diameter of a schedule slot's bead per bucket.</summary>
    private static readonly double[] SlotDiameters = [7, FailedHalf, 13, 15];

    /// <summary>The centre marks are drawn around once translated.</summary>
    private static readonly Point Origin = new(0, 0);

    /// <summary>The bucket a run of this length falls in.</summary>
    public static BeadSize SizeOf(TimeSpan duration) => BeadSizes.Of(duration);

    /// <summary>Diameter of a measured run's bead, growing by the halo's reach on each side for a long run.</summary>
    public static double BeadDiameter(BeadSize size, bool isLong = false) =>
        BeadDiameters[(int)size] + (isLong ? 2 * HaloReach : 0);

    /// <summary>Diameter of a failed run's diamond, growing by the long halo's own inner reach.</summary>
    public static double FailedDiameter(bool isLong = false) => 2 * FailedHalf + (isLong ? 2 * HaloReach : 0);

    /// <summary>Diameter of a canceled run's square, growing by the long halo's own inner reach.</summary>
    public static double CanceledDiameter(bool isLong = false) => isLong ? 2 * (CanceledHalf * Math.Sqrt(2) + HaloReach) : UnscheduledDiameter;

    /// <summary>Diameter of a running mark, wider when it wears the second ring.</summary>
    public static double RunningDiameter(double? fraction = null) => fraction is > 1 ? 2 * (LapRadius + LapStroke / 2) : 2 * RunningRadius;

    /// <summary>Diameter of a run's count puck: two glyphs fit every compact label, and three get a wider puck.</summary>
    public static double CountDiameter(int count) => CountDiameter(CountText(count));

    /// <summary>Diameter of this schedule slot's bead.</summary>
    public static double SlotDiameter(BeadSize size) => SlotDiameters[(int)size];

    /// <summary>Diameter of a hollow prediction ring.</summary>
    public static double HollowDiameter(BeadSize size) => HollowDiameters[(int)size];

    /// <summary>
    /// Compact labels of three or more characters get a 23 dip puck and shorter ones 19, so the
    /// radius is 11.5 or 9.5.
    /// </summary>
    private static double CountDiameter(string text) => text.Length >= 3 ? 23 : 19;

    // ====================== brushes ======================

    /// <summary>Green — a cleanly finished run.</summary>
    public static SolidColorBrush SucceededBrush => Current.Green;

    /// <summary>Red — a failed run.</summary>
    public static SolidColorBrush FailedBrush => Current.Red;

    /// <summary>Amber — a canceled run.</summary>
    public static SolidColorBrush CanceledBrush => Current.Amber;

    /// <summary>Blue — a running run.</summary>
    public static SolidColorBrush RunningBrush => Current.Blue;

    /// <summary>Purple — a long run's halo.</summary>
    public static SolidColorBrush LongBrush => Current.Purple;

    /// <summary>The resting ink of schedule slots and hollow rings.</summary>
    public static SolidColorBrush InkBrush => Current.Calm;

    /// <summary>The thread's stroke colour.</summary>
    public static SolidColorBrush ThreadBrush => Current.Thread;

    /// <summary>Halos and badges' own card-surface ring: what stops any two marks merging into one blob.</summary>
    public static SolidColorBrush SurfaceBrush => Current.Surface;

    /// <summary>Primary text colour.</summary>
    public static SolidColorBrush TextBrush => Current.Text;

    /// <summary>Secondary text colour.</summary>
    public static SolidColorBrush SecondaryBrush => Current.Secondary;

    // ====================== drawing ======================

    /// <summary>A finished run's bead: green, or purple inside its halo when long.</summary>
    public static void DrawBead(DrawingContext dc, Point c, BeadSize size, bool isLong = false, double scale = 1)
    {
        var t = Current;
        // Only a scale other than 1 pushes a transform, so the Pop below must stay tied to pushed.
        var o = Enter(dc, c, scale, out var pushed);
        var d = BeadDiameters[(int)size];
        var r = d / 2;

        // A long bead takes no separate surface ring because the halo's surface disc already
        // covers that area.
        if (isLong)
        {
            Halo(dc, t, o, r);
            dc.DrawEllipse(t.Purple, null, o, r, r);
        }
        else
        {
            dc.DrawEllipse(t.Surface, null, o, r + SurfaceRing, r + SurfaceRing);
            dc.DrawEllipse(t.Green, null, o, r, r);
        }

        if (pushed) dc.Pop();
    }

    /// <summary>A failed run's red diamond with a cross, haloed when long.</summary>
    public static void DrawFailed(DrawingContext dc, Point c, bool isLong = false, double scale = 1)
    {
        var t = Current;

        // This one transform both scales and moves the origin to c, so everything below draws
        // around Origin. The matching Pop is the last call.
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, c.X, c.Y));

        // Diamond size is measured centre to vertex, so an edge gap of SurfaceRing needs
        // SurfaceRing·√2 on the half. For example, 10 + 1.6·1.414 ≈ 12.26 leaves a 1.6 dip border.
        if (isLong) Halo(dc, t, Origin, FailedHalf);
        else dc.DrawGeometry(t.Surface, null, Diamond(FailedHalf + SurfaceRing * Math.Sqrt(2)));
        dc.DrawGeometry(t.Red, null, Diamond(FailedHalf));

        dc.DrawLine(t.CrossPen, new Point(-3.1, -3.1), new Point(3.1, 3.1));
        dc.DrawLine(t.CrossPen, new Point(-3.1, 3.1), new Point(3.1, -3.1));

        dc.Pop();
    }

    /// <summary>A canceled run's amber rounded square with a bar, haloed when long.</summary>
    public static void DrawCanceled(DrawingContext dc, Point c, bool isLong = false, double scale = 1)
    {
        var t = Current;

        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, c.X, c.Y));

        // The square's half-diagonal, 6·√2 ≈ 8.49, is what the halo must clear, not its half-side.
        if (isLong) Halo(dc, t, Origin, CanceledHalf * Math.Sqrt(2));

        // The guidelines snap the square's edges at ±CanceledHalf in the transformed space. The
        // first Pop below removes them and the second removes the transform.
        dc.PushGuidelineSet(SquareGuides);
        // 7.6 is CanceledHalf + SurfaceRing, giving a 1.6 dip surface border around the 12 dip
        // square.
        if (!isLong) dc.DrawRoundedRectangle(t.Surface, null, new Rect(-7.6, -7.6, 15.2, 15.2), 2.5, 2.5);
        // The width UnscheduledDiameter must equal 2·CanceledHalf, or the square would no longer
        // be centred.
        dc.DrawRoundedRectangle(t.Amber, null, new Rect(-CanceledHalf, -CanceledHalf, UnscheduledDiameter, UnscheduledDiameter), 1.5, 1.5);
        dc.DrawRectangle(t.Glyph, null, new Rect(-3.5, -1, 7, 2));
        dc.Pop();

        dc.Pop();
    }

    /// <summary>
    /// A running run's mark: a thin track while its share is unknown, otherwise a track filled clockwise by the share,
    /// with a second, purple ring for the part past one whole turn.
    /// </summary>
    public static void DrawRunning(DrawingContext dc, Point c, double? fraction = null, double scale = 1)
    {
        var t = Current;

        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, c.X, c.Y));

        // a surface backing under the track, wide enough for the second ring when there is one
        var marathon = fraction is > 1;
        // The backing must reach past the outer stroke edge of whichever ring is drawn. For the
        // second ring that edge is 9.4 + 1 = 10.4, so the backing radius is 12.
        var backing = (marathon ? LapRadius + LapStroke / 2 : RunningRadius) + SurfaceRing;
        dc.DrawEllipse(t.Surface, null, Origin, backing, backing);

        // A null or NaN share both fall here. NaN must be excluded because it would reach Lap's
        // arithmetic otherwise.
        if (fraction is not { } f || double.IsNaN(f))
        {
            // The radius is inset by half the stroke so the thin track's outer edge lands on
            // RunningRadius. With a 1.5 pen that gives 6.25.
            var radius = RunningRadius - t.RunningThinPen.Thickness / 2;
            dc.DrawEllipse(null, t.RunningThinPen, Origin, radius, radius);
        }
        else
        {
            // 5.7 plus half of the 2.6 stroke puts the track's outer edge at 7, the same footprint
            // as RunningRadius.
            var r = 5.7;
            dc.DrawEllipse(null, t.RunningTrackPen, Origin, r, r);
            // A negative share is clamped to zero, which draws only the track. Any positive share
            // shows at least 3 of 60 steps, that is 18°, so it never vanishes.
            Lap(dc, t.RunningArcPen, r, Math.Max(f, 0), minimumStep: 3);
            if (marathon)
            {
                dc.DrawEllipse(null, t.LapTrackPen, Origin, LapRadius, LapRadius);
                // Only the part past one turn goes on the outer ring. For example, 1.25 fills the
                // inner ring and a quarter of the outer one, and 2 or more fills both.
                Lap(dc, t.LapArcPen, LapRadius, f - 1, minimumStep: 6);
            }
        }

        dc.Pop();
    }

    /// <summary>A count puck, with an optional badge at its top-right.</summary>
    public static void DrawCount(DrawingContext dc, Point c, int count, double pixelsPerDip,
        BeadBadge badge = BeadBadge.None, double scale = 1)
    {
        var t = Current;
        var label = CountText(count);
        var r = CountDiameter(label) / 2;

        // The centre is rounded to whole pixels so the puck's text and one-dip ring render
        // crisply.
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, Math.Round(c.X), Math.Round(c.Y)));

        // an overdue run's count is ringed in red
        var countPen = badge == BeadBadge.Failed ? t.CountFailedPen : t.CountPen;
        dc.DrawEllipse(t.Surface, null, Origin, r + 1, r + 1);
        // The pen is inset by half its thickness so the stroke's outer edge sits on r, one dip
        // inside the surface disc.
        dc.DrawEllipse(t.Pale, countPen, Origin, r - countPen.Thickness / 2, r - countPen.Thickness / 2);
        // Labels of four or more characters switch to the 8.5 size so they fit the 23 dip puck.
        var style = label.Length >= 4 ? TextStyle.CountSmall : TextStyle.Count;
        var text = t.TextOf(label, style, pixelsPerDip);
        // CapsCentre is a share of the em, so it is scaled by this style's font size. That puts
        // the middle of the capitals on the puck's centre.
        dc.DrawText(text, new Point(-text.Width / 2, -(text.Baseline - CapsCentre * FontSizeOf(style))));

        if (badge != BeadBadge.None)
        {
            // The offset tracks the puck radius, 11.5 or 9.5, so the badge sits on the rim at
            // top-right either way.
            var d = label.Length switch { >= 3 => 9.5, _ => 8.5 };
            dc.PushTransform(new TranslateTransform(d, -d));
            if (badge == BeadBadge.Failed)
            {
                // a red diamond on a surface diamond
                dc.DrawGeometry(t.Surface, null, Diamond(6.6));
                dc.DrawGeometry(t.Red, null, Diamond(5));
            }
            else if (badge == BeadBadge.Canceled)
            {
                // an amber square on a surface square
                dc.DrawRectangle(t.Surface, null, new Rect(-5, -5, FailedHalf, FailedHalf));
                // The amber square at ±3.5 leaves a 1.5 dip surface border inside the ±5 surface
                // square.
                dc.DrawRectangle(t.Amber, null, new Rect(-3.5, -3.5, 7, 7));
            }
            else
            {
                // a purple dot inside a purple ring, on a surface disc
                dc.DrawEllipse(t.Surface, null, Origin, 5.6, 5.6);
                dc.DrawEllipse(null, t.BadgeHaloPen, Origin, 3.8, 3.8);
                dc.DrawEllipse(t.Purple, null, Origin, 1.9, 1.9);
            }
            dc.Pop();
        }

        dc.Pop();
    }

    /// <summary>A schedule slot's bead, or while the day's fraction is under one, its lower segment inside a ring.</summary>
    public static void DrawSlot(DrawingContext dc, Point c, BeadSize size, double daysFraction = 1, double scale = 1)
    {
        var t = Current;
        var d = SlotDiameters[(int)size];
        var r = d / 2;

        // a whole or unknown fraction draws the bead whole
        if (daysFraction is >= 1 or double.NaN)
        {
            // A whole slot uses Enter and pushes nothing at scale 1. The partial path below always
            // pushes.
            var o = Enter(dc, c, scale, out var pushed);
            dc.DrawEllipse(t.Surface, null, o, r + SurfaceRing, r + SurfaceRing);
            dc.DrawEllipse(t.Calm, null, o, r, r);
            if (pushed) dc.Pop();
            return;
        }

        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, c.X, c.Y));

        dc.DrawEllipse(t.Surface, null, Origin, r + SurfaceRing, r + SurfaceRing);
        // The segment is drawn at the origin, so it needs the transform pushed above.
        dc.DrawGeometry(t.Calm, null, Segment(size, daysFraction));

        // The ring is inset by half its pen so its outer edge coincides with the bead's edge r.
        var ringRadius = r - t.SlotRingPen.Thickness / 2;
        dc.DrawEllipse(null, t.SlotRingPen, Origin, ringRadius, ringRadius);
        dc.Pop();
    }

    /// <summary>A predicted run's dashed ring.</summary>
    public static void DrawPredicted(DrawingContext dc, Point c, BeadSize size, double scale = 1) =>
        Hollow(dc, c, size, Current.PredictedPens, scale);

    /// <summary>A missed prediction's red dashed ring.</summary>
    public static void DrawMissed(DrawingContext dc, Point c, BeadSize size, double scale = 1) =>
        Hollow(dc, c, size, Current.MissedPens, scale);

    /// <summary>The ring for this late prediction's own bead: Calm, solid.</summary>
    public static void DrawLate(DrawingContext dc, Point c, BeadSize size, double scale = 1) =>
        Hollow(dc, c, size, Current.LatePens, scale);

    /// <summary>An unscheduled run's hollow diamond.</summary>
    public static void DrawUnscheduled(DrawingContext dc, Point c, double scale = 1)
    {
        var t = Current;
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, c.X, c.Y));
        // The diamond half is enlarged by SurfaceRing·√2 so the backing stands a perpendicular 1.6
        // dip outside the outline.
        dc.DrawGeometry(t.Surface, null, Diamond(CanceledHalf + SurfaceRing * Math.Sqrt(2)));
        // A centred stroke reaches thickness/2 out perpendicularly, which is thickness·0.7071
        // along the half. For example, 6 − 1.5·0.7071 ≈ 4.94 keeps the stroke's outer edge on 6.
        // The fill keeps threads from showing through.
        dc.DrawGeometry(t.Surface, t.HollowPen, Diamond(CanceledHalf - t.HollowPen.Thickness * 0.7071));
        dc.Pop();
    }

    /// <summary>A 4 dip Calm dot where beads overlap.</summary>
    public static void DrawPearl(DrawingContext dc, Point c) => dc.DrawEllipse(Current.Calm, null, c, 2, 2);

    /// <summary>A horizontal thread in its kind's pen.</summary>
    public static void DrawThread(DrawingContext dc, double x1, double x2, double y, BeadThread kind)
    {
        // Ends are swapped so x1 ≤ x2 whichever order callers pass them in.
        if (x2 < x1) (x1, x2) = (x2, x1);

        // ThreadPens is indexed by the enum's numeric value, so its order must match BeadThread's.
        var pen = Current.ThreadPens[(int)kind];
        // The guidelines snap only the line's top and bottom edges. The Pop removes them.
        dc.PushGuidelineSet(RowGuides(y, pen.Thickness));
        dc.DrawLine(pen, new Point(x1, y), new Point(x2, y));
        dc.Pop();
    }

    /// <summary>A 7 dip upright bar in the thread's colour.</summary>
    public static void DrawKnot(DrawingContext dc, double x, double y, BeadThread kind)
    {
        var t = Current;
        // Plain and Dotted knots are one dip wide and every other kind is two. The height of 7
        // matches KnotHeight.
        var width = kind is BeadThread.Plain or BeadThread.Dotted ? 1d : 2d;
        dc.PushGuidelineSet(new GuidelineSet([x - width / 2, x + width / 2], [y - 3.5, y + 3.5]));
        dc.DrawRectangle(t.ThreadPens[(int)kind].Brush, null, new Rect(x - width / 2, y - 3.5, width, 7));
        dc.Pop();
    }

    /// <summary>An epoch node: a 5 dip surface disc with a thin ring.</summary>
    public static void DrawNode(DrawingContext dc, double x, double y)
    {
        var t = Current;
        var center = new Point(x, y);
        // The 3.5 radius backing leaves one dip of surface outside the 5 dip node.
        dc.DrawEllipse(t.Surface, null, center, 3.5, 3.5);
        var r = 2.5 - t.NodePen.Thickness / 2;
        dc.DrawEllipse(t.Surface, t.NodePen, center, r, r);
    }

    /// <summary>An outer Text ring around whatever bead a range selected, so overlapping marks keep their own selection read.</summary>
    public static void DrawSelection(DrawingContext dc, Point c, double diameter)
    {
        // The selection pen is centred on this radius, so the ring sits SelectionOffset outside
        // the mark's edge.
        var outer = diameter / 2 + SelectionOffset;
        dc.DrawEllipse(null, Current.SelectionPen, c, outer, outer);
    }

    // ====================== text ======================

    /// <summary>The compact text of a count.</summary>
    public static string CountText(int count) => ScheduleDescriber.CompactCount(count);

    /// <summary>A label in the theme's secondary ink, or semibold primary ink when strong.</summary>
    public static FormattedText Label(string text, double pixelsPerDip, bool strong = false) =>
        Current.TextOf(text, strong ? TextStyle.Strong : TextStyle.Normal, pixelsPerDip);

    /// <summary>Draws a label with its cap height centred on y.</summary>
    public static void DrawLabel(DrawingContext dc, FormattedText label, double x, double y)
    {
        // its cap height centred on y: the row's own badge centres there
        dc.DrawText(label, new Point(x, Math.Round(y - (label.Baseline - CapsCentre * LabelFontSize))));
    }

    // ====================== internals ======================

    /// <summary>Segoe UI faces for labels and counts.</summary>
    private static readonly Typeface Regular = new("Segoe UI");
    private static readonly Typeface Semibold =
        new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>Font size of labels.</summary>
    public const double LabelFontSize = 10.5;

    /// <summary>How far the selection ring stands outside a mark's edge.</summary>
    public const double SelectionOffset = 3;

    /// <summary>
    /// Static initialisers run in textual order, so Regular must stay declared above this line.
    /// Counts in Semibold use the same caps share.
    /// </summary>
    private static readonly double CapsCentre = Regular.CapsHeight / 2;

    private static readonly GuidelineSet SquareGuides =
        Frozen(new GuidelineSet([-CanceledHalf, CanceledHalf], [-CanceledHalf, CanceledHalf]));

    /// <summary>Font size per text style.</summary>
    private static double FontSizeOf(TextStyle style) => style switch
    {
        TextStyle.Count => FailedHalf,
        TextStyle.CountSmall => 8.5,
        _ => LabelFontSize,
    };

    /// <summary>
    /// Per-theme palette brushes and pens. Text colours are composited over the card surface into opaque colours
    /// so marks stay crisp over the track; light palette colours come from <see cref="Palette"/>, dark ones are
    /// brighter mid-tones tuned against the dark surface.
    /// </summary>
    private sealed class Theme
    {
        public readonly bool Dark;

        // surface layer
        public readonly SolidColorBrush Surface, Text, Secondary, Calm, Quiet, Thread, Pale, Glyph;

        // palette (dark variants are brighter mid-tones, tuned against the dark surface)
        public readonly SolidColorBrush Green, Red, Amber, Blue, Purple;

        // strokes
        public readonly Pen HaloPen, BadgeHaloPen, CrossPen;
        public readonly Pen RunningTrackPen, RunningArcPen, RunningThinPen, LapTrackPen, LapArcPen;
        public readonly Pen CountPen, CountFailedPen, SlotRingPen;
        public readonly Pen HollowPen, NodePen, SelectionPen;
        public readonly Pen[] ThreadPens;

        // hollow outline array per size (late rings are solid Calm)
        public readonly Pen[] PredictedPens, MissedPens, LatePens;

        /// <summary>
        /// The cache lives on the theme because each FormattedText holds this theme's brush, so a
        /// theme rebuild starts it empty.
        /// </summary>
        private readonly Dictionary<(string Text, TextStyle Style, double Ppd), FormattedText> _texts = [];

        public Theme(bool dark)
        {
            Dark = dark;

            // The card colour is the theme's fill composited over the window tone. With the dark
            // fallback, 0x0F alpha over 0x20 gives 32 + 223·15/255 ≈ 45.
            var card = Over(ColorOf("ControlFillColorDefaultBrush", dark
                ? Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF)),
                dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF3, 0xF3, 0xF3));
            // Compositing over the card turns the translucent text colours into opaque ones.
            var text = Over(ColorOf("TextFillColorPrimaryBrush", dark ? Colors.White : Color.FromArgb(0xE4, 0, 0, 0)), card);
            var secondary = Over(ColorOf("TextFillColorSecondaryBrush", dark
                ? Color.FromArgb(0xC5, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x9E, 0, 0, 0)), card);

            var green = dark ? Color.FromRgb(0x48, 0xB5, 0x7C) : Palette.Green.Color;
            var red = dark ? Color.FromRgb(0xFF, 0x77, 0x6A) : Palette.Red.Color;
            var amber = dark ? Color.FromRgb(0xE6, 0xB5, 0x3C) : Palette.Amber.Color;
            var blue = dark ? Color.FromRgb(0x55, 0xAB, 0xEE) : Palette.Blue.Color;
            var purple = dark ? Color.FromRgb(0xAD, 0x90, 0xEE) : Palette.Purple.Color;

            Surface = Solid(card);
            Text = Solid(text);
            Secondary = Solid(secondary);
            // Calm is the same brush instance as Secondary.
            Calm = Secondary; // the rank's resting ink
            Quiet = Solid(Mix(text, card, 0.40));
            Thread = Solid(Mix(text, card, 0.45));
            Pale = Solid(Mix(text, card, dark ? 0.07 : 0.045));
            // The bar on the amber square is the surface colour in dark themes and the text colour
            // in light ones.
            Glyph = dark ? Surface : Text;

            Green = Solid(green);
            Red = Solid(red);
            Amber = Solid(amber);
            Blue = Solid(blue);
            Purple = Solid(purple);

            HaloPen = RhythmScale.FrozenPen(Purple, HaloStroke);
            BadgeHaloPen = RhythmScale.FrozenPen(Purple, 1.3);
            // The cross uses the inverse ink of the bead: text colour on dark themes and surface
            // colour on light ones.
            CrossPen = Frozen(new Pen(dark ? Text : Surface, 2.2)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            });

            // The faint tracks sit 36% (dark) or 30% (light) of the way from the card colour to
            // the arc colour.
            RunningTrackPen = RhythmScale.FrozenPen(Solid(Mix(blue, card, dark ? 0.36 : 0.30)), RunningStroke);
            RunningArcPen = RhythmScale.FrozenPen(Blue, RunningStroke);
            RunningThinPen = RhythmScale.FrozenPen(Blue, 1.5);
            LapTrackPen = RhythmScale.FrozenPen(Solid(Mix(purple, card, dark ? 0.36 : 0.30)), LapStroke);
            LapArcPen = RhythmScale.FrozenPen(Purple, LapStroke);
            CountPen = RhythmScale.FrozenPen(Quiet, 1);
            CountFailedPen = RhythmScale.FrozenPen(Red, 1.5);
            SlotRingPen = RhythmScale.FrozenPen(Calm, 1.4);
            HollowPen = RhythmScale.FrozenPen(Calm, 1.5);
            NodePen = RhythmScale.FrozenPen(Solid(Mix(text, card, 0.75)), 1);
            SelectionPen = RhythmScale.FrozenPen(Text, 2);

            // dotted thread pens share one dash style
            var dots = Frozen(new DashStyle([0, 2.5], 0));
            // These entries are read by (int)kind, so their order is the BeadThread order.
            ThreadPens = [
                RhythmScale.FrozenPen(Thread, 1),
                RhythmScale.FrozenPen(Purple, 3),
                Dotted(Blue),
                Dotted(Purple),
                RhythmScale.FrozenPen(Thread, 1, Frozen(new DashStyle([2, 2], 0))),
                RhythmScale.FrozenPen(Calm, 2),
                RhythmScale.FrozenPen(Amber, 3),
            ];

            // the dash count follows each ring's diameter, so every ring closes on whole dashes
            PredictedPens = [.. HollowDiameters.Select(d => Dashed(Quiet, 1.2, d, 5.0, 0.50))];
            // Every ring size gets its own pen because the dash length depends on the
            // circumference.
            MissedPens = [.. HollowDiameters.Select(d => Dashed(Red, 1.8, d, 6.5, 0.50))];
            // late rings share the solid hollow pen
            LatePens = [.. HollowDiameters.Select(_ => HollowPen)];

            // a 2 dip round-capped pen in the shared dotted style
            Pen Dotted(Brush brush) => Frozen(new Pen(brush, 2)
            {
                DashStyle = dots,
                DashCap = PenLineCap.Round,
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            });
        }

        /// <summary>The Tick Ring way: dashes of <paramref name="pitch"/>-ish length round the circumference, closed from a whole count so it never ends mid-dash.</summary>
        private static Pen Dashed(Brush brush, double thickness, double diameter, double pitch, double share)
        {
            // This is the circumference at the stroke's centre, matching the radius r −
            // thickness/2 that Hollow draws.
            var turn = Math.PI * (diameter - thickness);
            // Dash lengths are in multiples of pen thickness, hence the division, and at least
            // four dashes are kept. For example, with d 9 and thickness 1.2, the turn is 24.50,
            // giving 5 dashes and a period of 4.90 dip, or 4.08 units.
            var total = turn / Math.Max(4, (int)Math.Round(turn / pitch)) / thickness;
            return RhythmScale.FrozenPen(brush, thickness, Frozen(new DashStyle([total * share, total * (1 - share)], 0)));
        }

        public FormattedText TextOf(string text, TextStyle style, double pixelsPerDip)
        {
            // Entries are keyed by exact text, style and pixels-per-dip, so a DPI change creates
            // new entries.
            if (_texts.TryGetValue((text, style, pixelsPerDip), out var cached)) return cached;
            // Past 4096 entries the whole cache is dropped rather than evicted one by one.
            if (_texts.Count > 4096) _texts.Clear();

            var t = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                style != TextStyle.Normal ? Semibold : Regular, FontSizeOf(style),
                style == TextStyle.Strong ? Text : Secondary, pixelsPerDip);
            return _texts[(text, style, pixelsPerDip)] = t;
        }

        /// <summary>A theme resource's colour, or the fallback when it is missing or not a solid brush.</summary>
        private static Color ColorOf(string key, Color fallback)
        {
            try
            {
                // Transparent serves as the not-found value, so a resource that is itself
                // Brushes.Transparent also falls back.
                return TimelineScale.Resource(key, Brushes.Transparent) is SolidColorBrush b && b != Brushes.Transparent
                    ? b.Color : fallback;
            }
            catch (InvalidOperationException)
            {
                return fallback;
            }
        }

        /// <summary>A translucent colour composited over an opaque one.</summary>
        private static Color Over(Color top, Color bottom) =>
            Mix(Color.FromRgb(top.R, top.G, top.B), bottom, top.A / 255.0);

        /// <summary>The colour <paramref name="share"/> of the way from <paramref name="b"/> to <paramref name="a"/>.</summary>
        private static Color Mix(Color a, Color b, double share) => Color.FromRgb(
            (byte)Math.Round(b.R + (a.R - b.R) * share),
            (byte)Math.Round(b.G + (a.G - b.G) * share),
            (byte)Math.Round(b.B + (a.B - b.B) * share));

        private static SolidColorBrush Solid(Color color) => Palette.Freeze(color.A, color.R, color.G, color.B);
    }

    private enum TextStyle
    {
        Normal,
        Strong,
        Count,
        CountSmall,
    }

    /// <summary>
    /// These caches are never cleared. Their keys come from the small fixed set of sizes and steps
    /// used in this file.
    /// </summary>
    private static readonly Dictionary<int, Geometry> Diamonds = [];
    private static readonly Dictionary<(int Radius, int Step), Geometry> Arcs = [];
    private static readonly Dictionary<(BeadSize Size, int Eighths), Geometry> Segments = [];
    private static readonly Dictionary<(double Y, double Thickness), GuidelineSet> Rows = [];

    private static Theme? _theme;

    private static Theme Current
    {
        get
        {
            // The theme is rebuilt when the dark flag differs from the cached one, even if the
            // Changed event has not fired.
            var dark = ThemeService.IsDark;
            // The field is read once into a local, so a reset by the Changed handler during this
            // getter cannot yield null.
            var theme = _theme;
            if (theme is null || theme.Dark != dark)
                _theme = theme = new Theme(dark);
            return theme;
        }
    }

    /// <summary>Diameter of a hollow prediction ring per bucket.</summary>
    private static readonly double[] HollowDiameters = [9, FailedHalf, 13, 15];

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }

    /// <summary>Pushes a scale about the centre when needed and returns the point to draw around.</summary>
    private static Point Enter(DrawingContext dc, Point center, double scale, out bool pushed)
    {
        // Only an exact scale of 1 skips the push, and callers must Pop only when pushed is true.
        pushed = scale != 1;
        if (!pushed) return center;

        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, center.X, center.Y));
        return Origin;
    }

    /// <summary>The purple halo: a surface disc reaching past the mark, then the purple ring 2.6 out.</summary>
    private static void Halo(DrawingContext dc, Theme t, Point o, double r)
    {
        // The surface disc reaches one dip past the halo's outer edge, so neighbouring marks stay
        // apart.
        dc.DrawEllipse(t.Surface, null, o, r + HaloReach + 1, r + HaloReach + 1);
        // HaloReach, 3.45, equals HaloOffset plus half of HaloStroke (2.6 + 0.85), so the ring's
        // outer edge is exactly r + HaloReach.
        dc.DrawEllipse(null, t.HaloPen, o, r + HaloOffset, r + HaloOffset);
    }

    /// <summary>A hollow ring over a surface backing.</summary>
    private static void Hollow(DrawingContext dc, Point c, BeadSize size, Pen[] pens, double scale)
    {
        var t = Current;
        var o = Enter(dc, c, scale, out var pushed);
        var pen = pens[(int)size];
        var r = HollowDiameters[(int)size] / 2;
        dc.DrawEllipse(t.Surface, null, o, r + 1, r + 1);
        dc.DrawEllipse(t.Surface, pen, o, r - pen.Thickness / 2, r - pen.Thickness / 2);
        if (pushed) dc.Pop();
    }

    /// <summary>An arc clockwise from twelve o'clock for a share of a turn, in whole steps of at least <paramref name="minimumStep"/>.</summary>
    private static void Lap(DrawingContext dc, Pen pen, double radius, double share, int minimumStep)
    {
        // A zero or negative share draws nothing.
        if (share <= 0) return;
        // The share is capped at one turn and rounded to 60ths, then raised to minimumStep. For
        // example, 0.02 gives 1 step, which becomes 3.
        var steps = Math.Max(minimumStep, (int)Math.Round(Math.Min(share, 1) * LapSteps));
        // A whole turn is drawn as an ellipse because an arc whose end meets its start would not
        // draw a full circle.
        if (steps >= LapSteps)
        {
            dc.DrawEllipse(null, pen, Origin, radius, radius);
            return;
        }

        // arcs are cached per radius and step
        if (!Arcs.TryGetValue(((int)Math.Round(radius * 10), steps), out var arc))
        {
            // For example, 15 steps give π/2, and the arc ends at (radius, 0), three o'clock.
            var angle = steps * 2 * Math.PI / LapSteps;
            var streams = new StreamGeometry();
            using (var context = streams.Open())
            {
                context.BeginFigure(new Point(0, -radius), isFilled: false, isClosed: false);
                // The large-arc flag is needed past half a turn, or the shorter arc would be drawn
                // instead.
                context.ArcTo(new Point(radius * Math.Sin(angle), -radius * Math.Cos(angle)),
                    new Size(radius, radius), 0, angle > Math.PI, SweepDirection.Clockwise,
                    isStroked: true, isSmoothJoin: false);
            }
            // Radii are keyed to a tenth of a dip, so 5.7 and 9.4 keep separate arcs.
            Arcs[((int)Math.Round(radius * 10), steps)] = arc = Frozen(streams);
        }
        dc.DrawGeometry(null, pen, arc);
    }

    private static Geometry Diamond(double half)
    {
        // Halves are keyed to a hundredth of a dip, so values closer than that share one geometry.
        var key = (int)Math.Round(half * 100);
        if (!Diamonds.TryGetValue(key, out var g))
        {
            var streams = new StreamGeometry();
            using (var context = streams.Open())
            {
                // The vertices run top, right, bottom, left, each half from the centre.
                context.BeginFigure(new Point(0, -half), isFilled: true, isClosed: true);
                context.LineTo(new Point(half, 0), isStroked: true, isSmoothJoin: false);
                context.LineTo(new Point(0, half), isStroked: true, isSmoothJoin: false);
                context.LineTo(new Point(-half, 0), isStroked: true, isSmoothJoin: false);
            }
            Diamonds[key] = g = Frozen(streams);
        }
        return g;
    }

    /// <summary>The lower part of a circle, its height a share of the diameter clamped to 0.35–0.70 in twentieths.</summary>
    private static Geometry Segment(BeadSize size, double fraction)
    {
        // The fraction is clamped to 0.35–0.70, then counted in twentieths, 7 to 14. Smaller
        // fractions show 35% and anything under 1 shows at most 70%.
        var eighths = (int)Math.Round(Math.Clamp(fraction, 0.35, 0.70) * 20);
        if (!Segments.TryGetValue((size, eighths), out var segment))
        {
            var r = SlotDiameters[(int)size] / 2;
            // For example, size bucket 2 (d 13) at 0.5 exposes 6.5 dip, the lower half.
            var exposed = 2 * r * eighths / 20.0;
            var disc = new EllipseGeometry(new Point(0, 0), r, r);
            // The rectangle runs from r − exposed down to the circle's bottom, so the intersection
            // keeps the lower part.
            var cut = new RectangleGeometry(new Rect(-r, r - exposed, 2 * r, exposed));
            segment = Frozen(new CombinedGeometry(GeometryCombineMode.Intersect, disc, cut));
            Segments[(size, eighths)] = segment;
        }
        return segment;
    }

    /// <summary>The whole-pixel guide set a thread line lands on, cached per row and thickness and cleared past 2048 entries.</summary>
    private static GuidelineSet RowGuides(double y, double thickness)
    {
        if (!Rows.TryGetValue((y, thickness), out var set))
        {
            // Past 2048 rows the cache is emptied wholesale. Keys are exact doubles, so fractional
            // y values each add an entry.
            if (Rows.Count > 2048) Rows.Clear();
            // No vertical guidelines are set, only the line's top and bottom edges.
            Rows[(y, thickness)] = set = Frozen(new GuidelineSet(default, [y - thickness / 2, y + thickness / 2]));
        }
        return set;
    }
}
