using System.IO;

namespace RetroFluxer.Services;

/// <summary>
/// Einstellungen für Disketten-Etiketten: Bogenmaße, Ränder, Abstände und was aufgedruckt wird.
/// </summary>
public sealed class LabelSetup
{
    public string Preset   { get; set; } = "";
    public bool   Color    { get; set; } = true;
    public bool   Contents { get; set; } = true;
    public bool   Date     { get; set; } = true;
    public string Design   { get; set; } = "";   // Name des Entwurfs
    public string Template { get; set; } = "";   // Name der Vorlage

    /// <summary>
    /// A new setup starts from this stock entry; if it is not found, the sizes stay 0 and Valid is
    /// false.
    /// </summary>
    public LabelSetup() => Use("z4738");

    public bool   Letter   { get; set; }          // Letter-Satz statt A4
    public double Width    { get; set; }
    public double Height   { get; set; }
    public double Left     { get; set; }
    public double Top      { get; set; }
    public double GapX     { get; set; }
    public double GapY     { get; set; }
    public bool   Frame    { get; set; }           // Schnittmarken setzen
    public bool   DiskNames { get; set; }          // Titel statt Dateiname nehmen
    public bool   DirBack { get; set; }            // Rückseite wird zum Inhaltsverzeichnis
    public bool TwoSides { get; set; }   // beide Seiten in einem Lauf schreiben
    internal bool Sleeve => Preset == "sleeve";   // Hülle statt Etikett

    /// <summary>Alle Werte aus einem anderen Setup übernehmen.</summary>
    public void CopyFrom(LabelSetup o)
    {
        // Copies every public property, Preset included, without calling Use, so the measurements
        // come from o rather than from the stock table.
        foreach (var p in typeof(LabelSetup).GetProperties())
            p.SetValue(this, p.GetValue(o));
    }
    internal double PageWidth  => Letter ? 215.9 : 210;
    internal double PageHeight => Letter ? 279.4 : 297;

#nullable enable
    /// <summary>Falzzugabe des gewählten Satzes.</summary>
    internal double Fold => LabelStock.Find(Preset)?.Fold ?? 0;

    /// <summary>Übernimmt einen Satz. Der Blankobogen wird dabei gleich ausgerichtet.</summary>
    public void Use(string id)
    {
        Preset = id;
        // With an unknown id, Preset still changes but every measurement keeps its previous value.
        if (LabelStock.Find(id) is not { } s) return;
        (Width, Height, Left, Top, GapX, GapY, Frame) =
            (s.Width, s.Height, s.Left, s.Top, s.GapX, s.GapY, s.Plain);
        // Printed stock brings its own page format; plain stock keeps the current Letter setting,
        // so the centring above depends on it.
        if (!s.Plain) { Letter = s.Letter; return; }

        // alles, was mit mindestens 7 mm Rand auf die Seite passt, mittig gesetzt
        var c = (int)((PageWidth  - 14 + GapX) / (Width  + GapX));
        // Rows are counted from Height alone. For example, A4 with Height 37 gives (283/37) → 7
        // rows and Top (297-259)/2 = 19.
        var r = (int)((PageHeight - 14) / Height);
        Left = Math.Round((PageWidth  - (c * Width  + (c - 1) * GapX)) / 2, 1);
        Top  = Math.Round((PageHeight - (r * Height)) / 2, 1);
    }


    #region Firstings

    /// <summary>Ob die Maße stimmig sind und mindestens ein Etikett auf die Seite passt.</summary>
    internal bool Valid => Width >= 20 && Width <= 210 && Height >= 12 && Height <= 290
                        && Left >= 0 && Left < 200 && Top >= 0 && Top < 280
                        && GapX >= 0 && GapX <= 100 && GapY >= 0 && GapY <= 100
                        && Columns > 0 && Rows > 0;

    /// <summary>Wie viele Etiketten nebeneinander passen.</summary>
    internal int Columns => Math.Max(0, (int)Math.Floor((PageWidth  - Left + GapX + 0.01) / (Width  + GapX)));

    /// <summary>Wie viele Etiketten untereinander passen.</summary>
    internal int Rows    => Math.Max(0, (int)Math.Floor((PageHeight - Top  + GapY + 0.01) / (Height + GapY)));

    /// <summary>Wie viele Etiketten auf eine Seite passen.</summary>
    internal int PerPage => Valid ? Columns * Rows : 0;

    #endregion
}

/// <summary>
/// Eine benannte Vorlage mit Etiketten­maßen.
/// </summary>
public sealed class LabelTemplate
{
    public string Name { get; set; } = "";
    public LabelSetup Setup { get; set; } = new();
}

/// <summary>
/// Eine Zeile des Inhaltsverzeichnisses auf der Rückseite des Etiketts.
/// </summary>
public sealed record DirLine(string Name, string Size, string Type = "", int Indent = 0);

/// <summary>
/// Gibt die Angaben zu einen Disketteten-Etikett an.
/// </summary>
public sealed class DiskLabel
{
    public string Title { get; set; } = "";       // Dateiname oder Titel des Inhalts
    public string? System;                        // amiga/c64/atari/...
    public string? Design;                        // abweichendes Aussehen nur für diese Diskette
    public string Note { get; set; } = "";        // der andere Name, falls er abweicht
    public string Date { get; set; } = "";
    public string Kind = "";
    public string FileTitle = "";                 // Dateiname ohne Endung, Zusätze weg
    public string DiskTitle = "";                 // Name aus dem Abbild
    public List<string> Contents = [];
    public List<DirLine> Dir = [];

    /// <summary>Wählt den Titel je nach Einstellung; der andere Name wird zur Notiz.</summary>
    public void UseTitle(bool diskNames)
    {
        // Without a disk title the file title is used even when disk names are wanted.
        Title = diskNames && DiskTitle.Length > 0 ? DiskTitle : FileTitle;
        var note = diskNames ? FileTitle : DiskTitle;
        // A note that matches the title, ignoring case, is dropped.
        Note = note.Equals(Title, StringComparison.OrdinalIgnoreCase) ? "" : note;
    }

    /// <summary>Dateiname ohne Endung und Zusätze in Klammern; ein Disk-/Seitenzusatz bleibt.</summary>
    internal static string Clean(string file)
    {
        var name = Path.GetExtension(file).Equals(".raw", StringComparison.OrdinalIgnoreCase)
               ? ImageConverter.NameOf(file) : Path.GetFileNameWithoutExtension(file);
        // der Seitenzusatz bleibt ans Ende des Titels gehängt - so auf dem Etikett
        var page = global::System.Text.RegularExpressions.Regex
            .Match(name, @"\((?:Disk|Diskette|Side|Seite)\s[^)]*\)", global::System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value;
        // The page tag is taken before all bracketed groups are stripped, and only its first
        // occurrence is kept. For example, "Game_X (1989)(Disk 2)[a]" becomes "Game X (Disk 2)".
        var title = global::System.Text.RegularExpressions.Regex.Replace(name, @"\s*(\([^)]*\)|\[[^\]]*\])", "")
                                                        .Replace('_', ' ').Trim();
        // If stripping leaves nothing, the unmodified name is used.
        return title.Length == 0 ? name : $"{title} {page}".Trim();
    }

    private static DiskLabel New(string file, string kind, string? disk,
                              IEnumerable<string> contents, IEnumerable<DirLine> dir,
                              DateTime date, bool diskNames)
    {
        var label = new DiskLabel
        {
            Kind = kind, FileTitle = Clean(file),
            DiskTitle = (disk ?? "").Trim(),
            Contents = contents.Take(150).ToList(),
            Dir = dir.Take(1000).ToList(),
            Date = date.ToString("d", Loc.Culture)
        };
        label.UseTitle(diskNames);
        return label;
    }

    public static DiskLabel From(string path, bool diskNames)
    {
        DiskContent? content = null;
        try
        {
            // Flux-Abbilder werden nicht untersucht.
            if (!FluxImages.IsFluxFile(path)) content = ImageInspector.Inspect(path);
        }
        catch (Exception)
        {
        }

        // Only top-level entries are listed; folders get a trailing "/".
        var contents = (content?.Entries.Where(e => e.Indent == 0 && e.Name.Trim().Length > 0)
                             .Select(e => e.Name.Trim() + ($"{e.Type}" is "Schublade" or "Ordner" ? "/" : "")))
                       ?? Enumerable.Empty<string>();
        return New(
            path,
            content?.Kind is { Length: > 0 } k and not "none" ? k : KindOf(path),
            content?.DiskName,
            contents,
            content?.Entries.Select(e => Line(content.Kind, e.Name, e.Type, e.Size, e.Indent)) ?? Enumerable.Empty<DirLine>(),
            File.GetLastWriteTime(path),
            diskNames);
    }

    /// <summary>Dieselben Angaben für einen Bogen, der aus einer Zusammenstellung kommt.</summary>
    public static DiskLabel From(CollectedImage i, bool diskNames) => New(
        i.ImageName, i.System, i.DiskName,
        i.Files.Where(f => f.Folder == "").Select(f => f.Name.Trim())
         .Concat(i.Files.Where(f => f.Folder != "")
                        .Select(f => f.Folder.Split('/')[0] + "/").Distinct()),
        Lines(i),
        new DateTime(i.FileTime, DateTimeKind.Utc).ToLocalTime(),
        diskNames);

    /// <summary>Eine Verzeichniszeile; C64-Namen in Anführungszeichen mit roher Größe.</summary>
    private static DirLine Line(string kind, string name, string type, long size, int indent)
        => kind == "c64" ? new($"\"{name.TrimEnd()}\"", $"{size}", type)
         : new(name.Trim() + (type is "Schublade" or "Ordner" ? "/" : ""),
               size < 0 ? "" : Loc.FormatSize(size), Indent: indent);

    /// <summary>Ordner gesondert, Dateien darunter eingerückt.</summary>
    private static IEnumerable<DirLine> Lines(CollectedImage i)
    {
        var folder = "";
        foreach (var f in i.Files.OrderBy(f => f.Folder != ""))
        {
            // A folder header is written whenever the folder differs from the previous file's.
            // Root files come first because OrderBy is stable.
            if (f.Folder != folder) yield return new DirLine((folder = f.Folder) + "/", "");
            yield return Line(i.System, f.Name, "", f.Size, folder == "" ? 0 : 1);
        }
    }

    /// <summary>Datenträgertyp anhand der Erweiterung – falls der Lesedienst nichts nennt.</summary>
    private static string KindOf(string path)
        => Path.GetExtension(path).ToLowerInvariant() switch
           {
               ".ipf" or ".adf" => "amiga",
               ".g64" or ".d64" or ".nib" or ".nbz" or ".d71" or ".d81" => "c64",
               ".stx" or ".msa" or ".st" => "atari",
               ".woz" or ".do" or ".po" => "apple2",
               ".atr" or ".atx" => "atari8",
               ".img" or ".ima" => "pc",
               _ => ""
           };
#nullable enable
}
