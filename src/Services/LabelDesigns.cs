/*
 * Describes disk labels as lists of positioned items in millimetres, adapts them to a chosen
 * label's area and fold strip, builds them from a few templates and keeps them in one JSON file.
 * LabelItem holds one element and pulls loaded values into range. LabelDesign clones, rescales and
 * creates designs, and decodes or imports their pictures, caching decoded bitmaps per byte array.
 * LabelDesigns reads the file lazily into a static list and rewrites the whole file on every Put
 * or Remove. Saving throws until the file has been read without an I/O error.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RetroFluxer.Services;

/// <summary>Ein Element eines Datenträger-Etiketts: Text, Bild oder Fläche, Lage und Größe
/// in Millimetern.</summary>
public sealed class LabelItem
{
    public LabelItemKind Kind { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; } = 30;
    public double H { get; set; } = 10;
    public double Opacity { get; set; } = 1;
    public string Color { get; set; } = "#000000";
    public string Text { get; set; } = "";
    public string Font { get; set; } = "Segoe UI";
    public double Size { get; set; } = 10;
    public bool Shrink { get; set; } = true;
    public int Turn { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public TextAlignment Align { get; set; }
    /// <summary>Bilddaten, nur für eine Abbildung.</summary>
    public byte[]? Image { get; set; }
    public bool Fill { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow, so the clone shares the same Image byte array with the original.
    /// </summary>
    public LabelItem Clone() => (LabelItem)MemberwiseClone();

    /// <summary>Rechteck, X und Y sind Millimeter vom Rand des Etiketts.</summary>
    internal Rect Rect
    {
        get => new(X, Y, W, H);
        set => (X, Y, W, H) = (value.X, value.Y, value.Width, value.Height);
    }

    /// <summary>Bringt Werte aus alten oder von Hand bearbeiteten Dateien in gültige Bereiche.</summary>
    internal void Check()
    {
        // Non-finite values fall to the minimum instead of being clamped, so a NaN width becomes
        // 0.1.
        static double In(double v, double min, double max) => double.IsFinite(v) ? Math.Clamp(v, min, max) : min;
        X = In(X, -300, 300);
        Y = In(Y, -300, 300);
        W = In(W, 0.1, 400);
        H = In(H, 0.1, 400);
        Size = In(Size, 3, 200);
        Opacity = In(Opacity, 0.05, 1);
        // Only the three quarter turns survive; any other value, such as 45, becomes 0.
        Turn = Turn is 90 or 180 or 270 ? Turn : 0;
        // JSON can set null despite the initializers, so these are restored here.
        Text ??= "";
        Color ??= "#000000";
        if (string.IsNullOrWhiteSpace(Font))
            Font = "Segoe UI";
    }
}

/// <summary>Eine Vorlage für ein Datenträger-Etikett in Millimetern, deren Zeilen
/// Platzhalter wie Titel, Zusatz und Datum tragen können.</summary>
public sealed class LabelDesign
{
    /// <summary>
    /// A fresh design gets a new GUID as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public double Width { get; set; }
    public double Height { get; set; }
    public double Fold { get; set; }
    public List<LabelItem> Items { get; set; } = [];

    /// <summary>
    /// German keys used by Field, FieldOf and About; the English UI only changes the placeholder
    /// text.
    /// </summary>
    public static readonly string[] Fields = ["Titel", "Zusatz", "Datum", "System", "Inhalt"];

    /// <summary>
    /// Id is kept, so Put can match a clone with its stored original; items are cloned one by one
    /// so edits to the copy leave the source untouched.
    /// </summary>
    public LabelDesign Clone() => new()
    {
        Id = Id, Name = Name,
        Width = Width, Height = Height, Fold = Fold,
        Items = [.. Items.Select(i => i.Clone())]
    };

    /// <summary>Passt die Vorlage an Fläche und Falzstreifen des gewählten Etiketts an; der
    /// Streifen und die übrige Fläche werden getrennt skaliert.</summary>
    public LabelDesign For(LabelSetup s)
    {
        var b = Clone();
        var area = LabelSheet.Area(s);
        // A fold that is not below the height counts as no fold.
        var from = Fold < Height ? Fold : 0;
        var to = LabelSheet.FoldOf(s);
        // Within 0.01 mm on all three measures, the clone is returned unscaled.
        if (Math.Abs(area.Width - Width) < 0.01 && Math.Abs(area.Height - Height) < 0.01
            && Math.Abs(from - to) < 0.01)
            return b;
        // Ohne Falzstreifen im Ziel fallen die Elemente des Streifens weg.
        if (to == 0 && from > 0)
            b.Items.RemoveAll(i => i.Y + i.H <= from + 0.5);
        // fx scales widths, fy only the part below the fold. Example: design 70×50.8 without fold,
        // target 70×60 with a 10 mm fold gives fx 1, fy 50/50.8 ≈ 0.98, and every item moves down
        // by 10 mm.
        double fx = area.Width / Width, fy = (area.Height - to) / (Height - from);
        // Text outside the strip uses the smaller factor, so it does not outgrow a box that shrank
        // in one direction.
        double f = Math.Min(fx, fy);
        foreach (var i in b.Items)
        {
            double yv = Sy(i.Y), yb = Sy(i.Y + i.H);
            // An item belongs to the strip if it ends within the fold plus 0.5 mm.
            bool strip = i.Y + i.H <= from + 0.5;
            i.X *= fx; i.Y = yv; i.W *= fx; i.H = Math.Max(0.1, yb - yv);
            // Strip text follows the ratio of the strip heights, capped by fx; all sizes are
            // rounded to 0.1 pt with a floor of 3 pt.
            i.Size = Math.Max(3, Math.Round(i.Size * (strip ? Math.Min(fx, to / from) : f), 1));
        }
        b.Width = area.Width; b.Height = area.Height; b.Fold = to;
        return b;

        // Inside the old strip, y is scaled to the new strip or collapsed to 0 when there is none;
        // below it, y is moved to the new fold and scaled by fy. Example: from 8, to 12, y 4 gives
        // 6.
        double Sy(double y) => y < from
            ? (to > 0 ? y * to / from : 0)
            : to + (y - from) * fy;
    }

    /// <summary>Platzhalter für ein Feld in der Sprache der Oberfläche.</summary>
    public static string Field(string de) => $"{{{(!Loc.English ? de : de switch { "Titel" => "Title", "Zusatz" => "Note", "Datum" => "Date", "Inhalt" => "Contents", _ => de })}}}";

    /// <summary>Das Feld zum Platzhalter einer Zeile, sonst <c>null</c>.</summary>
    public static string? FieldOf(string text) => text.Trim().ToLowerInvariant() switch
    {
        "{titel}" or "{title}" => "Titel",
        "{zusatz}" or "{note}" => "Zusatz",
        "{datum}" or "{date}" => "Datum",
        "{system}" => "System",
        "{inhalt}" or "{contents}" => "Inhalt",
        _ => null
    };

    /// <summary>
    /// Any field other than the first four, including Inhalt, gets the contents description.
    /// </summary>
    public static string About(string field) => field switch
    {
        "Titel" => Loc.Tr("Titel aus der Liste. Vorgabe ist der Dateiname des Abbilds oder der Diskettenname."),
        "Zusatz" => Loc.Tr("Zweite Zeile aus der Liste, z. B. der Name der Diskette, wenn er vom Titel abweicht."),
        "Datum" => Loc.Tr("Datum aus der Liste. Vorgabe ist das Datum der Abbild-Datei."),
        "System" => Loc.Tr("System der Diskette, z. B. Amiga. Bezeichnung und Farbe sind unter der Liste einstellbar."),
        _ => Loc.Tr("Dateien und Ordner der Diskette. Die Einträge sind unter der Liste änderbar."),
    };

    public enum Template { Standard, Picture, Background, Empty }

    /// <summary>Neues Design nach Vorlage für das gewählte Etikett. Ein Falzstreifen oben
    /// trägt einen gedrehten Titel, das Design geht erst darunter los.</summary>
    public static LabelDesign New(Template t, LabelSetup s)
    {
        // Schrift und Ränder wachsen mit der Fläche, begrenzt auf das 0,75- bis 2-fache.
        var area = LabelSheet.Area(s);
        // X and Y are the label size, foot the fold height, and Z the usable height below the
        // fold.
        double X = area.Width, Y = area.Height, foot = LabelSheet.FoldOf(s);
        double Z = Y - foot;
        // Relative to a 70 × 50.8 mm label. Example: 105 × 74 mm without fold gives min(1.5,
        // 1.457) = 1.457.
        double k = Math.Clamp(Math.Min(X / 70, Z / 50.8), 0.75, 2);
        // The margin is at most a twentieth of the width, so narrow labels keep text room.
        double m = Math.Min(3 * k, X / 20);
        double tw = X - 2 * m;
        var d = new LabelDesign { Width = X, Height = Y, Fold = foot };
        if (t == Template.Empty) return d;
        if (t == Template.Background)
        {
            // The picture covers the whole area below the fold at 40 % opacity, behind the text.
            var i = Part(LabelItemKind.Image, 0, foot, X, Z);
            i.Fill = true; i.Opacity = 0.4;
            Op(Field("Titel"), m, foot + Z * 0.2, tw, Z * 0.42, 22, "#000000", true, TextAlignment.Center);
            Op(Field("Zusatz"), m, foot + Z * 0.64, tw, 5.5 * k, 10, "#000000", align: TextAlignment.Center);
            Op(Field("Datum"), m, Y - 5.5 * k, tw, 4.5 * k, 8, "#000000", align: TextAlignment.Right);
        }
        else
        {
            // The header bar is 14 % of the usable height, kept between 5 and 9 mm; fs fits the
            // text into it, yz centres it, yp starts the content 1 mm below.
            double bar = Math.Clamp(Z * 0.14, 5, 9);
            double fs = Math.Min(bar, 4.4 * k), yz = foot + (bar - fs) / 2, yp = foot + bar + 1;
            double x = m;
            // On colour labels a full-width box takes the system colour through the value
            // "system"; otherwise a 0.3 mm rule marks the bar.
            if (s.Color) Part(LabelItemKind.Box, 0, foot, X, bar).Color = "system";
            else Part(LabelItemKind.Box, m, foot + bar, tw, 0.3);
            string on = s.Color ? "#FFFFFF" : "#000000";
            Op(Field("System"), m, yz, tw * 0.6, fs, 8, on, true);
            if (s.Date)
                Op(Field("Datum"), m + tw * 0.6, yz, tw * 0.4, fs, 8, on, align: TextAlignment.Right);
            if (t == Template.Picture)
            {
                // The picture is at most 42 % of the text width and no wider than the height left
                // below the bar.
                double fw = Math.Min(tw * 0.42, Y - yp - m);
                Part(LabelItemKind.Image, m, yp + 1, fw, Y - yp - 1 - m);
                x += fw + m;
            }
            // The text column starts right of any picture; the title takes 42 % of the height
            // below the bar.
            double w = X - m - x, de = (Y - yp) * 0.42;
            Op(Field("Titel"), x, yp, w, de, 18, "#000000", true);
            Op(Field("Zusatz"), x, yp + de, w, 4.8 * k, 9, "#444444");
            double lage = yp + de + 5.4 * k;
            // The contents list is only added if more than 3 mm remain, and it does not shrink its
            // text.
            if (s.Contents && Y - lage - 1.5 > 3)
                Op(Field("Inhalt"), x, lage, w, Y - lage - 1.5, 6.5, "#444444").Shrink = false;
        }
        if (foot > 0)
            Op(Field("Titel"), m, 2, tw, foot - 4, 11, "#000000", true).Turn = 180;
        foreach (var i in d.Items)
            (i.X, i.Y, i.W, i.H) = (Math.Round(i.X, 1), Math.Round(i.Y, 1), Math.Round(i.W, 1), Math.Round(i.H, 1));
        return d;

        LabelItem Op(string text, double x, double y, double tw, double th, double pt,
            string color = "#000000", bool bold = false, TextAlignment align = TextAlignment.Left)
        {
            var item = new LabelItem
            {
                Text = text, X = x, Y = y, W = tw, H = th, Size = Math.Round(pt * k, 1),
                Color = color, Bold = bold, Align = align
            };
            d.Items.Add(item);
            return item;
        }

        LabelItem Part(LabelItemKind kind, double x, double y, double iw, double ih)
        {
            var item = new LabelItem { Kind = kind, X = x, Y = y, W = iw, H = ih };
            d.Items.Add(item);
            return item;
        }
    }

    // Vorschaubilder werden oft mehrmals dargestellt, jedesmal von neuem dekodieren wäre
    // bei einer großen Bildauswahl spürbar.
    private static readonly ConditionalWeakTable<byte[], BitmapSource> Decoded = new();

    internal static BitmapSource? Picture(byte[] data)
    {
        // The table compares arrays by reference, not content, and drops an entry once its array
        // is collected.
        if (Decoded.TryGetValue(data, out var b))
            return b;
        try
        {
            b = Decode(new MemoryStream(data));
        }
        catch (Exception ex) when (IsBadImage(ex))
        {
            // Unreadable data is not cached, so every call tries to decode it again.
            return null;
        }
        Decoded.AddOrUpdate(data, b);
        return b;
    }

    /// <summary>Ausnahmen, die ein beschädigtes oder nicht lesbares Bild anzeigen.</summary>
    internal static bool IsBadImage(Exception ex) => ex is IOException or NotSupportedException
        or FormatException or ArgumentException or InvalidOperationException
        or OverflowException or UnauthorizedAccessException
        or System.Runtime.InteropServices.COMException;

    private static BitmapSource Decode(Stream s)
    {
        // Only the first frame is read; OnLoad reads the whole stream at once.
        var f = BitmapDecoder.Create(s, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
        // Orientation 1 means upright; missing or unreadable metadata leaves it so.
        ushort o = 1;
        try
        {
            if (f.Metadata is BitmapMetadata { } m && m.ContainsQuery("System.Photo.Orientation"))
                o = Convert.ToUInt16(m.GetQuery("System.Photo.Orientation"));
        }
        catch (Exception ex) when (IsBadImage(ex)) { }
        // EXIF values 3, 6 and 8 turn by 180, 90 and 270 degrees; mirrored orientations are shown
        // unchanged.
        BitmapSource src = o is not (3 or 6 or 8) ? f : new TransformedBitmap(f, new RotateTransform(o == 6 ? 90 : o == 3 ? 180 : 270));
        // A frozen bitmap cannot change and can be used from other threads.
        src.Freeze();
        return src;
    }

    /// <summary>Liest ein Bild für ein Etikett ein und verkleinert es auf höchstens 1800
    /// Pixel Kantenlänge. Große Bilder ohne Transparenz werden als JPEG gespeichert, wenn
    /// das kleiner ist als PNG.</summary>
    public static byte[] Import(string file)
    {
        using var s = File.OpenRead(file);
        return Import(Decode(s));
    }

    public static byte[] Import(BitmapSource b)
    {
        // Example: 3600 × 2400 pixels gives 0.5 and 1800 × 1200; smaller images keep their size.
        double f = Math.Min(1, 1800.0 / Math.Max(b.PixelWidth, b.PixelHeight));
        if (f < 1) b = new TransformedBitmap(b, new System.Windows.Media.ScaleTransform(f, f));
        static byte[] Encode(BitmapEncoder e, ref BitmapSource b)
        {
            e.Frames.Add(BitmapFrame.Create(b));
            using var ms = new MemoryStream();
            e.Save(ms);
            return ms.ToArray();
        }
        var png = Encode(new PngBitmapEncoder(), ref b);
        // PNG stays if it is under 600,000 bytes or has any pixel that is not fully opaque;
        // otherwise JPEG at quality 92 wins only if it is smaller.
        if (png.Length < 600_000 || HasAlpha(b)) return png;
        var jpg = Encode(new JpegBitmapEncoder { QualityLevel = 92 }, ref b);
        return jpg.Length < png.Length ? jpg : png;
    }

    private static bool HasAlpha(BitmapSource b)
    {
        var c = new FormatConvertedBitmap(b, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        // After conversion to Bgra32 each pixel has four bytes with alpha last, so every fourth
        // byte from index 3 is checked.
        var px = new byte[c.PixelWidth * 4 * c.PixelHeight];
        c.CopyPixels(px, c.PixelWidth * 4, 0);
        for (int i = 3; i < px.Length; i += 4)
            if (px[i] != 255) return true;
        return false;
    }
}

/// <summary>Die gespeicherten Etiketten-Vorlagen, als JSON-Datei neben der Sammlung.</summary>
public static class LabelDesigns
{
    /// <summary>
    /// Stays null until the file has been read without an I/O error.
    /// </summary>
    private static List<LabelDesign>? _all;
    /// <summary>
    /// Set by Load only for I/O or access errors, read by LoadAll.
    /// </summary>
    private static bool _loadFailed;

    /// <summary>Datei neben ImageCollection.DefaultPath.</summary>
    public static string DefaultPath => Path.Combine(
        Path.GetDirectoryName(ImageCollection.DefaultPath)!, "RetroFluxer.etiketten.json");

    /// <summary>
    /// The list is loaded once it could be read; Store replaces it afterwards.
    /// </summary>
    public static IReadOnlyList<LabelDesign> All => _all ?? LoadAll();

    /// <summary>
    /// A missing file or broken JSON yields an empty list that is cached; after an I/O error the
    /// next access reads again.
    /// </summary>
    private static List<LabelDesign> LoadAll()
    {
        _loadFailed = false;
        var l = Load(DefaultPath);
        if (!_loadFailed) _all = l;
        return l;
    }

    /// <summary>
    /// An empty or null id finds nothing; otherwise the first design with that Id.
    /// </summary>
    public static LabelDesign? Find(string? id) =>
        string.IsNullOrEmpty(id) ? null : All.FirstOrDefault(d => d.Id == id);

    /// <summary>Die Vorlage des Etiketts, sonst die Vorgabe.</summary>
    public static LabelDesign? Of(DiskLabel l, LabelSetup s) => Find(l.Design ?? s.Design);

    /// <summary>
    /// Replaces the design with the same Id or appends it, storing a clone so later edits by the
    /// caller do not change the saved list.
    /// </summary>
    public static void Put(LabelDesign d)
    {
        var a = All.ToList();
        int i = a.FindIndex(x => x.Id == d.Id);
        if (i >= 0) a[i] = d.Clone(); else a.Add(d.Clone());
        Store(a);
    }

    /// <summary>
    /// An unknown id rewrites the file unchanged.
    /// </summary>
    public static void Remove(string id) => Store(All.Where(d => d.Id != id).ToList());

    private static void Store(List<LabelDesign> l)
    {
        // Writing before a successful read would overwrite designs that could not be loaded.
        if (_all == null)
            throw new IOException(Loc.Tr("Die Vorlagen-Datei konnte nicht gelesen werden."));
        // Sorted by name in the current culture, ignoring case.
        l = l.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        string file = DefaultPath, tmp = file + ".neu";
        // The new content goes to a side file first and then replaces the old one, so a failed
        // write leaves the old file whole.
        File.WriteAllText(tmp, JsonSerializer.Serialize(l));
        File.Move(tmp, file, true);
        _all = l;
    }

    /// <summary>Lädt die Vorlagen; eine unlesbare Datei wird als Kopie beiseitegelegt.</summary>
    public static List<LabelDesign> Load(string path)
    {
        // A missing file is not an error, just no designs.
        if (!File.Exists(path)) return [];
        try
        {
            // Entries without an Id or items, or no more than 1 mm wide or high, are dropped.
            var l = (JsonSerializer.Deserialize<List<LabelDesign>>(File.ReadAllText(path)) ?? [])
                .Where(d => d != null && d.Width > 1 && d.Height > 1 && d.Items != null && !string.IsNullOrEmpty(d.Id))
                .ToList();
            foreach (var d in l)
            {
                d.Name ??= "";
                // A fold outside 0 up to below the height, or NaN, becomes 0.
                if (!(d.Fold >= 0 && d.Fold < d.Height)) d.Fold = 0;
                d.Items.RemoveAll(i => i == null);
                d.Items.ForEach(i => i.Check());
            }
            return l;
        }
        catch (JsonException)
        {
            // Beschädigte Datei aufheben und ohne Vorlagen weitermachen.
            try { File.Copy(path, path + ".defekt", true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // A JSON error does not set _loadFailed, so the empty list is cached and the next
            // Store overwrites the file; the .defekt copy keeps the old content.
            return [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _loadFailed = true; return []; }
    }
}
