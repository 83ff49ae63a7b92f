using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace RetroFluxer.Services;

/// <summary>
/// Placing the labels on the laser sheet. Positions live in millimeters; only the
/// drawing converts them to 1/96 inch. The font is Segoe UI at points, the same
/// face, style and size as on screen, so the print matches the preview.
/// Certain positions stay empty, they already carry a label or there is a hole in the
/// sheet.
/// </summary>
public static class LabelSheet
{
    /// <summary>
    /// Device units per millimeter, about 3.78; a 210 mm page is about 794 units wide.
    /// </summary>
    private const double Mm = 96.0 / 25.4;

    /// <summary>
    /// Sleeve: one A4 cut out and folded in half makes a 168 x 258 mm sleeve. The front
    /// cover is 120 mm high, the flap 15 mm.
    /// </summary>
    private const double Side = 138, Front = 120, Flap = 15;

    internal const double SleeveWidth = 168, SleeveHeight = 258;

    /// <summary>
    /// The system kinds a label can carry; empty is none.
    /// </summary>
    public static readonly string[] Kinds =
        { "amiga", "c64", "atari", "atari8", "apple2", "pc", "" };

    // What the screen uses, so the printed sheet matches the page as you see it.
    private static readonly FontFamily Font = new("Segoe UI");

    /// <summary>
    /// Which positions of the grid get a label, in order.
    /// </summary>
    public static List<int> Slots(int labels, IReadOnlySet<int> blocked)
    {
        // Counting goes on past blocked positions until every label has one, so the result is
        // ascending and holds exactly labels entries. A negative count throws here.
        var slots = new List<int>(labels);
        for (int s = 0; slots.Count < labels; s++)
            if (!blocked.Contains(s))
                slots.Add(s);
        return slots;
    }

    /// <summary>
    /// Number of pages the labels fill.
    /// </summary>
    public static int Pages(int labels, IReadOnlySet<int> blocked, LabelSetup s)
    {
        // Rounded-up division: 3 labels, two to a sleeve, give 2 pages.
        if (s.Sleeve)
            return (labels + PerSleeve(s) - 1) / PerSleeve(s);
        // This guards the division below and slots[^1], which would fail on an empty list.
        if (s.PerPage == 0 || labels == 0)
            return 0;
        var slots = Slots(labels, blocked);
        // The last used position decides the count, and blocked positions before it push labels
        // further on. Example: 10 per page with the last label at 23 gives 3 pages.
        return slots[^1] / s.PerPage + 1;
    }

    /// <summary>
    /// Moves the label at one position to another one. Onto a filled position the two
    /// labels swap; onto an empty one the label moves there, and the positions left
    /// empty before the last label are blocked so that they stay empty. Modifies blocked.
    /// </summary>
    public static void Move(IList<DiskLabel> labels, ISet<int> blocked, int from, int to)
    {
        // The set is read through IReadOnlySet, so it has to implement both interfaces, as HashSet
        // does, or this cast throws.
        var slots = Slots(labels.Count, (IReadOnlySet<int>)blocked);
        int i = slots.IndexOf(from), j = slots.IndexOf(to);
        if (i < 0 || i == j)
            return;
        if (j >= 0)
        {
            (labels[i], labels[j]) = (labels[j], labels[i]);
            return;
        }
        // Free position: the labels are put back in the order of their positions.
        slots[i] = to;
        // Each position is paired with its label and the pairs are sorted by position. Slots hands
        // out positions in ascending order, so label k must go to the k-th of them.
        var order = slots.Select((p, i) => (p, labels[i])).OrderBy(x => x.p).ToList();
        for (int k = 0; k < order.Count; k++)
            labels[k] = order[k].Item2;
        // The target may have been blocked before; it has to leave the set or Slots would skip it.
        blocked.Remove(to);
        // Every free position below the last label is blocked, so Slots recomputes exactly the new
        // positions. Example: labels at 0, 1 and 2, moving 1 to 5, gives positions 0, 2 and 5 and
        // blocks 1, 3 and 4.
        for (int s = 0; s < order[^1].p; s++)
            if (!slots.Contains(s))
                blocked.Add(s);
    }

    /// <summary>
    /// Left top corner of a position, in mm.
    /// </summary>
    private static Point Origin(int slot, LabelSetup s) =>
        new(s.Left + (slot % s.Columns) * (s.Width + s.GapX),
            s.Top + (slot / s.Columns) * (s.Height + s.GapY));

    /// <summary>
    /// The position a point in the sheet lands on, in mm from the left top. -1 if it
    /// lands on none.
    /// </summary>
    public static int SlotAt(Point mm, LabelSetup s)
    {
        // The first position whose rectangle holds the point wins. Rect.Contains counts the edges,
        // so with no gap a point on a shared edge goes to the lower position. Only positions of
        // one page are tried.
        for (int slot = 0; slot < s.PerPage; slot++)
            if (new Rect(Origin(slot, s), new Size(s.Width, s.Height)).Contains(mm))
                return slot;
        return -1;
    }

    /// <summary>
    /// One page as a drawing, laid out in mm.
    /// </summary>
    public static DrawingVisual Page(IReadOnlyList<DiskLabel> labels, int page, IReadOnlySet<int> blocked, LabelSetup s,
        bool preview = false, int mark = -1)
    {
        var visual = new DrawingVisual();
        using DrawingContext dc = visual.RenderOpen();
        // From here on every length is in mm.
        dc.PushTransform(new ScaleTransform(Mm, Mm));
        var area = new Rect(0, 0, s.PageWidth, s.PageHeight);
        dc.PushClip(new RectangleGeometry(area));
        dc.DrawRectangle(Brushes.White, null, area);

        if (s.Sleeve)
        {
            dc.PushTransform(new TranslateTransform(s.Left, s.Top));
            // One sleeve per page, with as many labels as a sleeve takes.
            Sleeve(dc, labels.Skip(page * PerSleeve(s)).Take(PerSleeve(s)).ToList(), s);
            return visual;
        }

        // Slots comes back ascending, which BinarySearch needs. A found index is the label's
        // index; a negative result means the position stays empty.
        List<int> slots = Slots(labels.Count, blocked);
        for (int i = 0; i < s.PerPage; i++)
        {
            // Positions run row by row: with 3 columns, position 4 is column 1 of row 1.
            Point origin = Origin(i, s);
            // This is the position over the whole run: on a 10-position sheet, position 3 of page
            // 2 is 23.
            int n = slots.BinarySearch(page * s.PerPage + i);
            var rect = new Rect(0, 0, s.Width, s.Height);
            // This is popped at the end of each pass, so every position draws from its own left
            // top corner.
            dc.PushTransform(new TranslateTransform(origin.X, origin.Y));
            if (n >= 0 && LabelDesigns.Of(labels[n], s) is { } own)
                // A chosen design is used as it is
                Own(dc, own, labels[n], s);
            else if (n >= 0)
                Label(dc, labels[n], s);
            if (preview)
            {
                // A blocked position is crossed out
                if (blocked.Contains(page * s.PerPage + i))
                {
                    var edge = new Pen(new SolidColorBrush(Color.FromRgb(196, 200, 208)), 0.5);
                    dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(236, 238, 242)), null, rect);
                    dc.DrawLine(edge, rect.TopLeft, rect.BottomRight);
                    dc.DrawLine(edge, rect.TopRight, rect.BottomLeft);
                }
                // Outline of the position, highlighted when marked
                dc.DrawRoundedRectangle(null,
                    i == mark ? new Pen(new SolidColorBrush(Color.FromRgb(91, 108, 255)), 1.2)
                              : new Pen(Brushes.LightGray, 0.25), rect, 1.5, 1.5);
            }
            dc.Pop();
        }
        return visual;
    }

    // --- Contents of one label -------------------------------------------------

    /// <summary>
    /// The display name and stripe colour of a system kind.
    /// </summary>
    private static (string Name, Color Color) Look(string kind) => kind switch
    {
        "amiga" => ("Amiga", Color.FromRgb(11, 87, 168)),
        "c64" => ("Commodore 64", Color.FromRgb(80, 67, 159)),
        "atari" => ("Atari ST", Color.FromRgb(194, 71, 36)),
        "atari8" => ("Atari XL/XE", Color.FromRgb(194, 71, 36)),
        "apple2" => ("Apple II", Color.FromRgb(46, 125, 55)),
        "pc" => ("PC", Color.FromRgb(71, 85, 105)),
        _ => ("", Color.FromRgb(71, 85, 105)),
    };

    public static string KindName(string kind) => Look(kind).Name;

    /// <summary>
    /// The text for display and for the disk description: the manual one where
    /// there is one, otherwise the kind display name.
    /// </summary>
    public static string SystemName(DiskLabel l) => l.System ?? Look(l.Kind).Name;

    /// <summary>
    /// Points become mm because the drawing is scaled to mm: 8 pt is about 2.82 mm. A width below 1
    /// is raised so a tiny or negative room still yields a valid text.
    /// </summary>
    private static FormattedText Text(string t, double pt, Brush b, double width, int lines, FontWeight? weight = null) =>
        new(t, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(Font, FontStyles.Normal, weight ?? FontWeights.Normal, FontStretches.Normal), pt * 25.4 / 72, b, 1.0)
        {
            MaxTextWidth = Math.Max(1, width),
            // At most the given number of lines, the rest is trimmed.
            MaxLineCount = Math.Max(1, lines),
            Trimming = TextTrimming.CharacterEllipsis
        };

    /// <summary>
    /// The largest size that fits in a box; long entries shrink to a smaller size
    /// instead of stopping at the margin.
    /// </summary>
    private static FormattedText Fit(string t, double max, double min, Brush b, double width, int lines, FontWeight weight)
    {
        // Sizes are tried from max down in half-point steps while above min; for 11 to 6 that is
        // 11, 10.5 … 6.5, then 6 with trimming.
        for (double pt = max; pt > min; pt -= 0.5)
        {
            // The text is formatted with room for 50 lines so the true wrapped height is measured,
            // not a trimmed one.
            FormattedText f = Text(t, pt, b, width, 50, weight);
            // A size is accepted when the height stays within the wanted lines, measured by one
            // "Ag" line with a tenth of a line slack, and no single word is wider than the box.
            if (f.Height <= Text("Ag", pt, b, 1000, 1, weight).Height * (lines + 0.1) && f.MinWidth <= width)
                return f;
        }
        return Text(t, min, b, width, lines, weight);
    }

    /// <summary>
    /// One label: kind stripe with system name and date, title that shrinks to fit, the
    /// note and, where asked, what is on the disk. With a fold the title is also printed
    /// upside down above the fold line.
    /// </summary>
    private static void Label(DrawingContext dc, DiskLabel l, LabelSetup s)
    {
        Color c = Look(l.Kind).Color;
        string system = SystemName(l);
        double W = s.Width, H = s.Height;
        // Padding is 5% of the width, at most 3 mm: a 50 mm label gets 2.5 mm.
        double pad = Math.Min(3, W * 0.05), inner = W - pad * 2;
        // A fold only counts in the upper half of the label; NaN counts as no fold.
        double split = s.Fold < H / 2 ? s.Fold : 0; // no fold, print the layout from the top

        var black = Brushes.Black;
        var ink = new SolidColorBrush(Color.FromRgb(68, 68, 68));
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, W, H)));

        if (split > 0)
        {
            // The region above the fold line carries the title upside down.
            FormattedText head = Fit(l.Title, 11, 6, black, inner, 2, FontWeights.SemiBold);
            // The text turns about the middle of the top region, so it stays between 0 and the
            // fold and reads upright from the other side once folded.
            dc.PushTransform(new RotateTransform(180, W / 2, split / 2));
            dc.DrawText(head, new Point(pad, (split - head.Height) / 2));
            dc.Pop();
            FoldLine(dc, split, W);
        }

        // Below it the kind stripe with system name and date.
        double y = split;
        // The stripe takes 14% of the height below the fold, kept between 5 and 7.5 mm: 40 mm
        // gives 5.6 mm.
        double band = Math.Clamp((H - split) * 0.14, 5, 7.5);
        // The date at the right of the stripe, the system name at the left
        string date = s.Date ? l.Date.Trim() : "";
        Brush io = s.Color ? Brushes.White : black;
        if (s.Color)
            dc.DrawRectangle(new SolidColorBrush(c), null, new Rect(0, y, W, band));
        else
            dc.DrawLine(new Pen(black, 0.3), new Point(pad, y + band), new Point(W - pad, y + band));
        // The date is measured first and gets at most half the width; the system name gets the
        // rest less a 2 mm gap.
        FormattedText dateText = Text(date, 8, io, inner * 0.5, 1);
        dc.DrawText(dateText, new Point(W - pad - dateText.Width, y + (band - dateText.Height) / 2));
        FormattedText kind = Text(system, 8, io, inner - dateText.Width - 2, 1, FontWeights.SemiBold);
        dc.DrawText(kind, new Point(pad, y + (band - kind.Height) / 2));
        y += band + Math.Min(1.5, H * 0.03);

        // Labels with under 40 mm below the fold start the title at 15 pt instead of 18.
        FormattedText ti = Fit(l.Title, (H - split < 40) ? 15 : 18, 8, black, inner, 2, FontWeights.Bold);
        dc.DrawText(ti, new Point(pad, y));
        y += ti.Height + 0.3;

        // The note is set only while at least 4 mm are left.
        if (l.Note.Trim().Length > 0 && y + 4 < H)
        {
            FormattedText no = Text(l.Note.Trim(), 9, ink, inner, 1);
            dc.DrawText(no, new Point(pad, y));
            y += no.Height + 0.5;
        }

        if (s.Contents && l.Contents.Count > 0)
        {
            // What is left over, filled with as many lines as fit
            int lines = (int)Math.Floor((H - y - 1.8) / Text("Ag", 6.5, ink, 50, 1).Height);
            // The line count is the room below y, less 1.8 mm, over one 6.5 pt line; with no whole
            // line left, neither rule nor list is drawn.
            if (lines > 0)
            {
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(187, 187, 187)), 0.15), new Point(pad, y + 0.4), new Point(W - pad, y + 0.4));
                dc.DrawText(Text(string.Join("  ·  ", l.Contents), 6.5, ink, inner, lines), new Point(pad, y + 0.8));
            }
        }

        // The clip is popped before the frame, so the frame's stroke is not cut at the label edge.
        dc.Pop();
        CutFrame(dc, s);
    }

    /// <summary>
    /// A label drawn from a chosen design, with the fold line and the cut frame.
    /// </summary>
    private static void Own(DrawingContext dc, LabelDesign d, DiskLabel l, LabelSetup s)
    {
        Design(dc, d.For(s), l);
        // This uses the same fold rule as the standard layout, so a design gets its fold line in
        // the same place.
        double fold = FoldOf(s);
        if (fold > 0) FoldLine(dc, fold, s.Width);
        CutFrame(dc, s);
    }

    /// <summary>
    /// Dashed gray line across the label at the fold.
    /// </summary>
    private static void FoldLine(DrawingContext dc, double y, double w) =>
        dc.DrawLine(new Pen(Brushes.Gray, 0.12) { DashStyle = new DashStyle(new[] { 8.0, 8 }, 0) }, new Point(0, y), new Point(w, y));

    /// <summary>
    /// Gray hairline outline of the label, when the setup asks for a frame.
    /// </summary>
    private static void CutFrame(DrawingContext dc, LabelSetup s)
    {
        if (s.Frame)
            dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(153, 153, 153)), 0.15), new Rect(0, 0, s.Width, s.Height));
    }

    /// <summary>
    /// One sleeve: the flap on top, below it the front and, folded behind it, the back
    /// panel (drawn upside down, so it reads upright once turned over), with a glue flap
    /// on either side of the back. One label fills both panels, the directory running on
    /// over the back or standing there alone (DirBack); two labels take a panel each.
    /// </summary>
    private static void Sleeve(DrawingContext dc, List<DiskLabel> labels, LabelSetup s)
    {
        if (labels.Count == 0)
            return;
        var cut = new Pen(new SolidColorBrush(Color.FromRgb(153, 153, 153)), 0.15);
        double top = Flap, back = Flap + Front;
        // Outline of the cut-out: flap, front, and the back with its side flaps.
        var outline = new StreamGeometry();
        using (var g = outline.Open())
        {
            g.BeginFigure(new Point(Flap, 0), false, true);
            g.PolyLineTo(new[] { new Point(Flap + Side, 0), new Point(Flap + Side, back), new Point(SleeveWidth, back + 3),
                new Point(SleeveWidth, back + Front - 3), new Point(Flap + Side, back + Front), new Point(Flap, back + Front),
                new Point(0, back + Front - 3), new Point(0, back + 3), new Point(Flap, back) }, true, false);
        }
        dc.DrawGeometry(null, cut, outline);
        FoldLine(dc, top, SleeveWidth);
        FoldLine(dc, back, SleeveWidth);

        int done = 0, rest = 0;
        var first = labels[0];
        bool own = labels.Count == 1;
        dc.PushTransform(new TranslateTransform(Flap, top));
        Panel(dc, first, Front, s, s.Contents && !(own && s.DirBack), ref done, own ? Front : 0);
        dc.Pop();
        dc.PushTransform(new TranslateTransform(Flap, back));
        dc.PushTransform(new RotateTransform(180, Side / 2, Front / 2));
        if (own)
            Panel(dc, first, Front, s, s.Contents, ref done, 0);
        else
            Panel(dc, labels[1], Front, s, s.Contents, ref rest, 0);
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Labels per sleeve page: two when both sides are printed, otherwise one.
    /// </summary>
    public static int PerSleeve(LabelSetup s) => s.TwoSides ? 2 : 1;

    // One panel of a sleeve: kind stripe, title, note and the directory or ruled lines
    // below. done counts the directory entries already set; next is the room on a
    // following panel, 0 if there is none.
    private static void Panel(DrawingContext dc, DiskLabel l, double h, LabelSetup s, bool dir, ref int done, double next)
    {
        Color c = Look(l.Kind).Color;
        string system = SystemName(l);
        var black = Brushes.Black;
        var ink = new SolidColorBrush(Color.FromRgb(68, 68, 68));
        Brush io = s.Color ? Brushes.White : black;
        if (s.Color)
            dc.DrawRectangle(new SolidColorBrush(c), null, new Rect(0, 0, Side, 9));
        else
            dc.DrawLine(new Pen(black, 0.3), new Point(5, 9), new Point(Side - 5, 9));
        FormattedText dateText = Text(s.Date ? l.Date.Trim() : "", 11, io, 64, 1);
        dc.DrawText(dateText, new Point(Side - 5 - dateText.Width, (9 - dateText.Height) / 2));
        FormattedText kind = Text(system, 11, io, Side - 10 - dateText.Width - 2, 1, FontWeights.SemiBold);
        dc.DrawText(kind, new Point(5, (9 - kind.Height) / 2));

        double y = 11;
        // A panel that starts past the first entry continues a list. It gets a one-line title of
        // at most 14 pt and no note.
        bool inlap = done > 0;
        FormattedText ti = Fit(l.Title, inlap ? 14 : 26, 10, black, Side - 10, inlap ? 1 : 2, FontWeights.Bold);
        dc.DrawText(ti, new Point(5, y));
        y += ti.Height + 0.5;
        if (!inlap && l.Note.Trim().Length > 0)
        {
            FormattedText no = Text(l.Note.Trim(), 13, ink, Side - 10, 1);
            dc.DrawText(no, new Point(5, y));
            y += no.Height + 0.5;
        }

        var rule = new Pen(new SolidColorBrush(Color.FromRgb(187, 187, 187)), 0.2);
        y += 1;
        // Without a list to set, ruled lines every 8 mm fill the panel, stopping 6 mm above the
        // bottom. This happens only on the last panel, and only when there is no directory or this
        // panel continues one.
        if (dir && done < l.Dir.Count)
        {
            dc.DrawLine(rule, new Point(5, y), new Point(Side - 5, y));
            // The room on the following panel is reduced by its 9 mm stripe and a further 14 mm;
            // this panel keeps a 4 mm bottom margin.
            done = Directory(dc, l, done, new Rect(5, y + 1.5, Side - 10, h - y - 1.5 - 4), next > 0 ? next - 9 - 14 : 0);
        }
        else if (next == 0 && ((!dir || l.Dir.Count == 0) | inlap))
            for (y += 8; y < h - 6; y += 8)
                dc.DrawLine(rule, new Point(5, y), new Point(Side - 5, y));
    }

    /// <summary>
    /// Sets the disk directory from a given entry into a rectangle, in Consolas columns at
    /// the largest size from 11 pt down that fits; names count at most 34 characters. When
    /// the list continues in a next rectangle of the given height the size is chosen for
    /// both; otherwise the last line says how many entries are left out. Returns the
    /// entry after the last one set.
    /// </summary>
    private static int Directory(DrawingContext dc, DiskLabel l, int from, Rect r, double next)
    {
        bool c64 = l.Kind == "c64";
        int num = c64 ? 4 : 8;
        // Dir must not be empty, since Max throws on an empty list.
        int typeLen = l.Dir.Max(d => d.Type.Length);
        // Indentation counts two characters per level. A C64 entry with 16 name characters and a
        // 3-character type makes chars 4 + 1 + 16 + 4 = 25.
        int nameLen = Math.Clamp(l.Dir.Max(d => d.Indent * 2 + d.Name.Length), 8, 34);
        // Characters of one entry: size, name and, where there is one, type
        int chars = num + 1 + nameLen + (typeLen > 0 ? typeLen + 1 : 0);
        (int, int) Metrics(double pt, double height) =>
            (Math.Max(1, (int)((r.Width + 5) / (chars * 0.55 * pt * 25.4 / 72 + 5))),
             Math.Max(1, (int)(height / (pt * 25.4 / 72 * 1.2))));
        int remaining = l.Dir.Count - from;
        double pt1 = 11;
        // The size shrinks until everything fits or the floor is reached: 7.5 pt when the list may
        // continue elsewhere, 5.5 pt otherwise.
        while (pt1 > (next > 0 ? 7.5 : 5.5))
        {
            (int n, int m) = Metrics(pt1, r.Height);
            if (n * m >= remaining) break;
            pt1 -= .5;
        }
        (int cols, int rows) = Metrics(pt1, r.Height);
        // When the list continues, the size is chosen so that both rectangles together
        // take all remaining entries.
        if (next > 0 && cols * rows < remaining)
        {
            // The search starts again at 9 pt, so the two rectangles share one size.
            pt1 = 9;
            while (pt1 > 5.5)
            {
                (int un, int um) = Metrics(pt1, r.Height);
                (int ln, int lm) = Metrics(pt1, next);
                if (un * um + ln * lm >= remaining) break;
                pt1 -= .5;
            }
            (cols, rows) = Metrics(pt1, r.Height);
        }
        int fits = Math.Min(remaining, cols * rows);
        // Only a final rectangle announces what is left out.
        bool hint = next == 0 && fits < remaining;

        double em = pt1 * 25.4 / 72;
        double w = 0.55 * em;      // width of one character
        double lh = em * 1.2;
        double col = (r.Width - (cols - 1) * 5) / cols;
        var face = new Typeface("Consolas");

        for (int n = 0; n < fits; n++)
        {
            // Entries fill column by column: n / rows picks the column, n % rows the row.
            double x = r.X + (n / rows) * (col + 5);
            double yy = r.Y + (n % rows) * lh;
            // The last slot carries the count instead of an entry, so the number includes it. With
            // 30 left and 25 slots, 24 entries are shown and 6 more are announced.
            if (hint && n == fits - 1)
            {
                dc.DrawText(Cut(Loc.TrF($"… und {remaining - fits + 1} weitere"), col), new Point(x, yy));
                break;
            }
            DirLine d = l.Dir[from + n];
            if (c64)
            {
                // C64 style: size, name and type in columns
                dc.DrawText(Cut(d.Size, num * w), new Point(x, yy));
                dc.DrawText(Cut(d.Name, (nameLen + 0.5) * w), new Point(x + (num + 1) * w, yy));
                if (d.Type.Length > 0)
                    dc.DrawText(Cut(d.Type, (typeLen + 0.5) * w), new Point(x + (num + nameLen + 2) * w, yy));
            }
            else
            {
                // The column is capped at the entry width plus six characters, so the size stays
                // near its name in a wide column.
                double colW = Math.Min(col, (chars + 6) * w);
                double indent = d.Indent * 2 * w;
                // name indented by its level, the size right aligned
                dc.DrawText(Cut(d.Name, colW - num * w - indent - w), new Point(x + indent, yy));
                if (d.Size.Length > 0)
                    dc.DrawText(Cut(d.Size, num * w, TextAlignment.Right), new Point(x + colW - num * w, yy));
            }
        }
        // The caller passes this back as from for the next panel.
        return from + fits;

        FormattedText Cut(string t, double w, TextAlignment a = TextAlignment.Left) => new(t,
            CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, em, Brushes.Black, 1)
        { MaxTextWidth = Math.Max(1, w), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis, TextAlignment = a };
    }

    /// <summary>
    /// Size of a unit on the sheet: a label position, or a sleeve panel.
    /// </summary>
    public static Size Area(LabelSetup s) =>
        s.Sleeve ? new(Side, Front) : new(s.Width, s.Height);

    /// <summary>
    /// Fold position in the printed unit: only on labels, and only in the upper half.
    /// NaN counts as no fold, as in the drawing.
    /// </summary>
    public static double FoldOf(LabelSetup s) =>
        !s.Sleeve && s.Fold < s.Height / 2 ? s.Fold : 0;

    /// <summary>
    /// Fills the placeholders of a design text from a label, German and English names
    /// alike. An unknown placeholder stays in braces instead of dropping away, so a
    /// mistype is seen.
    /// </summary>
    public static string Fill(string text, DiskLabel l) => Regex.Replace(text, @"\{(\w+)\}",
        m => m.Groups[1].Value.ToLowerInvariant() switch
        {
            "titel" or "title" => l.Title.Trim(),
            "zusatz" or "note" => l.Note.Trim(),
            "datum" or "date" => l.Date.Trim(),
            "system" => SystemName(l).Trim(),
            "inhalt" or "contents" => string.Join("  ·  ", l.Contents),
            _ => m.Value
        });

    /// <summary>
    /// Colour of an item: "system" is the kind colour, otherwise a name or a hex value.
    /// An unreadable value stays black, a broken design must not break the print.
    /// </summary>
    internal static Color ColorOf(string c, DiskLabel l)
    {
        // "system" matches only in lower case; any other value goes to the converter.
        if (c == "system")
            return Look(l.Kind).Color;
        try { return (Color)ColorConverter.ConvertFromString(c)!; }
        catch (Exception ex) when (ex is FormatException or NullReferenceException) { return Colors.Black; }
    }

    /// <summary>
    /// Draws a label design item by item. An image that cannot be shown stays silent on
    /// print and shows as an empty frame in the designer.
    /// </summary>
    internal static void Design(DrawingContext dc, LabelDesign d, DiskLabel l, bool edit = false)
    {
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, d.Width, d.Height)));
        foreach (LabelItem i in d.Items)
        {
            bool onSide = i.Turn is 90 or 270;
            // For a quarter turn, width and height are swapped about the same centre, so after
            // rotating the box covers the item's area. Example: X 0, Y 0, 40 by 10 becomes 15,
            // -15, 10 by 40.
            Rect r = onSide ? new Rect(i.X + (i.W - i.H) / 2, i.Y + (i.H - i.W) / 2, i.H, i.W) : i.Rect;
            // The pushes and pops below use the same conditions in reverse order, which keeps the
            // stack paired.
            if (i.Opacity < 1) dc.PushOpacity(i.Opacity);
            if (i.Turn != 0) dc.PushTransform(new RotateTransform(i.Turn, i.X + i.W / 2, i.Y + i.H / 2));
            if (i.Kind == LabelItemKind.Image) Picture(dc, i, r, edit);
            else if (i.Kind == LabelItemKind.Box) dc.DrawRectangle(new SolidColorBrush(ColorOf(i.Color, l)), null, r);
            else Text(dc, i, r, l, edit);
            if (i.Turn != 0) dc.Pop();
            if (i.Opacity < 1) dc.Pop();
        }
        dc.Pop();
    }

    /// <summary>
    /// An empty picture frame shows only in the designer, on print an image that cannot
    /// be read stays silent.
    /// </summary>
    private static void Picture(DrawingContext dc, LabelItem i, Rect r, bool edit)
    {
        if (i.Image is not null && LabelDesign.Picture(i.Image) is { } p)
        {
            // Fill covers the box and lets the clip crop; otherwise the whole picture fits inside.
            // A 200 by 200 pixel image in a 40 by 20 box gets 40 by 40 with Fill and 20 by 20
            // without, centred either way. Pixel sizes are used, so the image's own resolution
            // plays no part.
            double zoom = i.Fill ? Math.Max(r.Width / p.PixelWidth, r.Height / p.PixelHeight)
                                 : Math.Min(r.Width / p.PixelWidth, r.Height / p.PixelHeight);
            double w = p.PixelWidth * zoom, h = p.PixelHeight * zoom;
            dc.PushClip(new RectangleGeometry(r));
            dc.DrawImage(p, new Rect(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h));
            dc.Pop();
        }
        else if (edit)
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(228, 232, 240)), null, r);
            FormattedText t = Text(Loc.Tr("Bild wählen: Doppelklick"), 7, Brushes.DimGray, r.Width, 3);
            t.TextAlignment = TextAlignment.Center;
            dc.DrawText(t, new Point(r.X, r.Y + (r.Height - t.Height) / 2));
        }
    }

    /// <summary>
    /// An empty text box remains visible as a grey placeholder only in the designer, it
    /// must be found again to be corrected; on the print it stays off the media.
    /// </summary>
    private static void Text(DrawingContext dc, LabelItem i, Rect r, DiskLabel l, bool edit)
    {
        string text = Fill(i.Text, l);
        bool blank = text.Trim().Length == 0;
        if (blank && !edit) return; // an unfilled text stays out of the print
        // In the designer the raw text, placeholders included, stands in, drawn in silver.
        if (blank) text = i.Text.Trim();
        var face = new Typeface(new FontFamily(i.Font), i.Italic ? FontStyles.Italic : FontStyles.Normal,
            i.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        var ink = blank ? Brushes.Silver : new SolidColorBrush(ColorOf(i.Color, l));
        FormattedText T(double pt) => new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            face, pt * 25.4 / 72, ink, 1) { MaxTextWidth = Math.Max(0.5, r.Width), TextAlignment = i.Align };
        double pt = i.Size;
        // With Shrink the size drops in half-point steps, to no less than 4 pt, until the height
        // fits with 0.05 mm slack and the longest word fits the width.
        FormattedText f = T(pt);
        // With Shrink, a text too large for its box gets smaller, down to 4 pt
        while (i.Shrink && (pt > 4) && (f.Height > r.Height + .05 || f.MinWidth > r.Width))
            f = T(pt = Math.Max(4, pt - 0.5));
        if (f.Height > r.Height + .05)
        {
            // Line height is estimated as the full height over the line count. A fresh T(pt) is
            // needed because Lines changes the text it gets. Example: 12 mm over 3 lines in a 9 mm
            // box leaves 2 lines.
            f.MaxLineCount = Math.Max(1, (int)((r.Height + .05) / (T(pt).Height / Math.Max(1, Lines(T(pt))))));
            f.Trimming = TextTrimming.CharacterEllipsis;
        }
        dc.DrawText(f, r.TopLeft);
    }

    // Lines a formatted text occupies, for the estimate above
    private static int Lines(FormattedText t)
    {
        // The full height is read first, then the height of one line; their ratio is the line
        // count. This changes the given text's MaxLineCount.
        double h = t.Height; t.MaxLineCount = 1; return (int)Math.Round(h / t.Height);
    }

    /// <summary>
    /// The label pages for a printing device.
    /// </summary>
    public sealed class Paginator(IReadOnlyList<DiskLabel> labels, IReadOnlySet<int> blocked, LabelSetup s) : DocumentPaginator
    {
        /// <summary>
        /// Page numbers are fixed when the paginator is made; later changes to the labels or
        /// blocked positions do not change the count.
        /// </summary>
        private readonly int[] _pages = System.Linq.Enumerable.Range(0, Pages(labels.Count, blocked, s)).ToArray();

        public override DocumentPage GetPage(int n)
        {
            // PageSize is whatever the caller set; the bleed and content boxes are the whole page.
            var r = new Rect(PageSize);
            return new DocumentPage(Page(labels, _pages[n], blocked, s), PageSize, r, r);
        }
        public override bool IsPageCountValid => true;
        public override int PageCount => _pages.Length;
        public override Size PageSize { get; set; }
        public override IDocumentPaginatorSource? Source => null;
        private int PageOf(int p) => p / s.PerPage;
    }
}
