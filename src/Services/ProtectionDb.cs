/*
 * Keeps the local database of copy-protection checks as one JSON list of entries, each with its
 * copy runs. FilePath chooses a file beside the program when that file exists or the folder is
 * writable, and otherwise one in the user's application data folder. Load and Save read and write
 * the whole list. Cached reloads only when the file's write time changes, and Save drops the
 * cache. A failed Load makes the next Save copy the unreadable file aside first. Entries are built
 * from reports or G64 files, merged by Id or title, and matched to images by path and then by
 * normalized title.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace RetroFluxer.Services;

/// <summary>
/// Eintrag der lokalen Datenbank der Kopierschutz-Prüfungen.
/// </summary>
public sealed class ProtectionEntry
{
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens. Merge matches on this Id before it tries
    /// the title.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "";
    /// <summary>gleiche System-Kennung wie überall: c64, amiga, atari</summary>
    public string System { get; set; } = "c64";
    public string Protection { get; set; } = "";
    /// <summary>Verfahrenskennung; leer bei alten Einträgen</summary>
    public string? ProtectionId { get; set; }
    public string Reason { get; set; } = "";
    public string Features { get; set; } = "";
    /// <summary>empfohlene Kopierart</summary>
    public string CopyMode { get; set; } = "";
    /// <summary>ungeprüft · läuft · läuft nicht · gesichert</summary>
    public string Status { get; set; } = "ungeprüft";
    public string Notes { get; set; } = "";
    public string ImagePath { get; set; } = "";
    /// <summary>
    /// Both timestamps are local time. Merge refreshes Changed when it alters an entry.
    /// </summary>
    public DateTime Added { get; set; } = DateTime.Now;
    public DateTime Changed { get; set; } = DateTime.Now;
    public List<CopyRun> Runs { get; set; } = new();

    /// <summary>
    /// Any unlisted system, including "amiga", is shown as Amiga. This property has no setter, so
    /// the serializer writes it but ignores it when reading back.
    /// </summary>
    public string SystemName => System switch
    {
        "c64" => "C64", "atari" => "Atari ST", "atari8" => "Atari XL/XE", "apple2" => "Apple II", _ => "Amiga",
    };
    /// <summary>
    /// Excluded from JSON so that only the Status key itself is stored.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string StatusText => Loc.Tr(Status);
    [System.Text.Json.Serialization.JsonIgnore]
    public string ProtectionText => Loc.Tr(Protection);

    /// <summary>
    /// Merge and Match compare Status against the literals "ungeprüft" and "Kopie läuft".
    /// </summary>
    public static readonly string[] Statuses = { "ungeprüft", "Kopie läuft", "Kopie läuft nicht", "nur gesichert (Abbild)" };
}

public sealed class CopyRun
{
    public DateTime When { get; set; } = DateTime.Now;
    public string Method { get; set; } = "";
    public string Drive { get; set; } = "";
    public bool Raw { get; set; }
    public string Result { get; set; } = "ungetestet";
    public string Version { get; set; } = "";
    public int? TargetTest { get; set; }
    /// <summary>nach der Kopie gegengelesen und verglichen</summary>
    public bool? Verified { get; set; }
}

public static class ProtectionDb
{
    /// <summary>vom Nutzer (schreibbar)</summary>
    public static string FilePath
    {
        get
        {
            string local = System.IO.Path.Combine(AppContext.BaseDirectory, "RetroFluxer.kopierschutz.json");
            // FilePath is evaluated on every Load, Save and Cached call. Until the local file
            // exists, each evaluation writes and deletes a test file in the program folder.
            if (System.IO.File.Exists(local) || Writable(AppContext.BaseDirectory)) return local;
            // In der veröffentlichten App liegt das Programm unter Programme – es darf dort keine Daten ablegen.
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RetroFluxer");
            // CreateDirectory does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "kopierschutz.json");
        }
    }

    /// <summary>
    /// Any exception, not only a permission error, counts as not writable.
    /// </summary>
    static bool Writable(string dir)
    {
        try
        {
            var t = System.IO.Path.Combine(dir, ".rf_write_test");
            System.IO.File.WriteAllText(t, "");
            System.IO.File.Delete(t);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Cached compares the file's last write time with _cacheTime and reloads when they differ.
    /// </summary>
    static List<ProtectionEntry>? _cache;
    static DateTime _cacheTime;
    /// <summary>
    /// Set when the last Load could not read an existing file; Save then keeps a copy of it first.
    /// </summary>
    static bool _loadFailed;

    public static List<ProtectionEntry> Load()
    {
        try
        {
            string path = FilePath;
            // A missing or unreadable file yields an empty list. The next Save then keeps a copy of
            // an unreadable file before writing over it.
            _loadFailed = false;
            // A missing file yields an empty list. The JSON literal null also yields an empty list
            // through the ?? fallback.
            if (!System.IO.File.Exists(path)) return new();
            return JsonSerializer.Deserialize<List<ProtectionEntry>>(System.IO.File.ReadAllText(path)) ?? new();
        }
        catch { _loadFailed = true; return new(); }
    }

    public static void Save(List<ProtectionEntry> list)
    {
        string path = FilePath;
        // Dropping the cache makes the next Cached call reload even if the new write time equals
        // the stored one.
        _cache = null;
        // Entries are written sorted by title, ignoring case under the current culture, and
        // indented.
        var json = JsonSerializer.Serialize(list.OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase).ToList(), Opt);
        if (_loadFailed && System.IO.File.Exists(path))
        {
            // The backup is named path plus ".yyyyMMddHHmmss.bak". Because overwrite is false, an
            // existing file with that name makes the copy throw before anything is written.
            System.IO.File.Copy(path, path + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak", false);
            _loadFailed = false;
        }
        // The data is written to a temp file first and then moved over the target. If that is
        // denied, it is written directly to the target.
        var tmp = path + ".tmp";
        try { System.IO.File.WriteAllText(tmp, json); System.IO.File.Move(tmp, path, true); }
        catch (UnauthorizedAccessException)
        {
            System.IO.File.WriteAllText(path, json);
        }
    }

    /// <summary>gleicher Titel im selben System (für Zusammenführen/Doppel-Schutz)</summary>
    public static ProtectionEntry? FindTitle(List<ProtectionEntry> all, string system, string title)
    {
        string k = Norm(title);
        // Normalized titles shorter than three characters never match, so very short titles are
        // never merged.
        if (k.Length < 3) return null;
        // The entry with the most runs is preferred, and among equal counts a checked status beats
        // "ungeprüft".
        return all.Where(e => e.System == system && Norm(e.Title) == k)
                  // den mit Läufen/geprüftem Status nehmen, nicht einen leeren Doppelgänger
                  .OrderByDescending(e => e.Runs.Count).ThenBy(e => e.Status == "ungeprüft" ? 1 : 0)
                  .FirstOrDefault();
    }

    /// <summary>neue Einträge übernehmen; bei gleicher Id oder gleichem Titel die Versuche sammeln</summary>
    public static (int Added, int Updated) Merge(List<ProtectionEntry> into, IEnumerable<ProtectionEntry> other)
    {
        int added = 0, updated = 0;
        foreach (var o in other)
        {
            // Id match comes first, then title match within the same system.
            var hit = into.FirstOrDefault(x => x.Id == o.Id) ?? FindTitle(into, o.System, o.Title);
            if (hit == null) { into.Add(o); added++; continue; }
            bool ch = false;
            // A run counts as already present when both When and Method are equal.
            foreach (var r in o.Runs.Where(r => !hit.Runs.Any(x => x.When == r.When && x.Method == r.Method)))
            { hit.Runs.Add(r); ch = true; }
            // "Kopie läuft" always replaces any other status, and "ungeprüft" is replaced by
            // anything. Hit "Kopie läuft" with other "Kopie läuft nicht" stays unchanged.
            if ((hit.Status != "Kopie läuft" && o.Status == "Kopie läuft")
                || (hit.Status == "ungeprüft" && o.Status != "ungeprüft")) { hit.Status = o.Status; ch = true; }
            // ProtectionId and Protection are taken together, and only when the hit has no id.
            if (hit.ProtectionId == null && o.ProtectionId != null) { hit.ProtectionId = o.ProtectionId; hit.Protection = o.Protection; ch = true; }
            if (hit.CopyMode.Length == 0 && o.CopyMode.Length > 0) { hit.CopyMode = o.CopyMode; ch = true; }
            // Notes are appended on a new line unless the hit's notes already contain them as a
            // substring.
            if (o.Notes.Length > 0 && !hit.Notes.Contains(o.Notes)) { hit.Notes = hit.Notes + (hit.Notes.Length > 0 ? "\n" : "") + o.Notes; ch = true; }
            // Each changed entry counts once in updated, however many fields changed.
            if (ch) { hit.Runs = hit.Runs.OrderBy(r => r.When).ToList(); hit.Changed = DateTime.Now; updated++; }
        }
        return (added, updated);
    }

    /// <summary>
    /// Level 0 stores a fixed label instead of the headline. Features become one line each,
    /// followed by one "track: detail" line per listed track.
    /// </summary>
    public static ProtectionEntry FromReport(ProtectionReport r, string title, string imagePath = "") => new()
    {
        Title = title, System = r.System,
        Protection = r.Level == 0 ? "kein Kopierschutz" : r.Headline,
        ProtectionId = r.ProtectionId,
        Reason = r.Reason ?? "", Features = string.Join("\n",
            r.Features.Concat(r.Tracks.Select(t => t.Item1 + ": " + t.Item2))),
        CopyMode = r.Recommendation, ImagePath = imagePath,
    };

    /// <summary>Eintrag aus einer G64-Datei; Titel und Zusatz kommen aus dem Dateinamen</summary>
    public static ProtectionEntry? FromG64File(string path)
    {
        try
        {
            // Parse returning null and any exception during reading or checking both give null.
            var g = G64.Parse(System.IO.File.ReadAllBytes(path));
            if (g == null) return null;
            // With no read result, the track list is built from the G64's own tracks.
            var rep = ProtectionCheck.FromC64(g, null);
            var (title, tag) = TitleFromFileName(System.IO.Path.GetFileNameWithoutExtension(path));
            var e = FromReport(rep, title, path);
            // Bracketed parts of the file name become the entry's notes.
            e.Notes = tag;
            return e;
        }
        catch { return null; }
    }

    public static List<ProtectionEntry> Cached()
    {
        string p = FilePath;
        // A missing file gives the default time, so a later created file triggers a reload.
        var t = System.IO.File.Exists(p) ? System.IO.File.GetLastWriteTimeUtc(p) : default;
        if (_cache == null || t != _cacheTime) { _cache = Load(); _cacheTime = t; }
        // The same list instance is returned until the next reload, so changes by a caller also
        // change the cache.
        return _cache;
    }

    /// <summary>Kleinschreibung, nur Buchstaben/Ziffern</summary>
    public static string Norm(string s)
    {
        // "&" becomes "and", and everything except a–z, digits, ä, ö, ü and ß is removed.
        s = s.ToLowerInvariant().Replace("&", "and");
        s = Regex.Replace(s, @"[^a-z0-9äöüß]", "");
        // Datenträger-Zusatz abschneiden: Disk/Disc/Side/Seite mit Ziffer oder a–d, optional of n
        s = Regex.Replace(s, @"(disk|disc|side|seite)([0-9]+|[a-d])(of[0-9]+)?$", "");
        // A leading or trailing "the" is only removed from keys longer than six characters.
        // "thegame" becomes "game".
        if (s.Length > 6 && s.StartsWith("the")) s = s[3..];
        if (s.Length > 6 && s.EndsWith("the")) s = s[..^3];
        return s;
    }

    /// <summary>Kopierschutz-Eintrag zu einem Abbild finden – erst über den Pfad, sonst über den Titel.</summary>
    public static (ProtectionEntry Info, int Other)? Match(string path, string system, string diskName)
    {
        var all = Cached();
        // erst den exakten Pfad: zwei Abbilder mit gleichem Titel gibt es oft (Originale + Neukopien)
        var exact = all.FirstOrDefault(e => e.ImagePath.Length > 0
            && string.Equals(System.IO.Path.GetFullPath(e.ImagePath), System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));
        if (exact != null) return (exact, 0);

        // Unknown systems get no title matching.
        if (system != "c64" && system != "amiga" && system != "atari" && system != "atari8" && system != "apple2") return null;
        string file = System.IO.Path.GetFileNameWithoutExtension(path);
        // Titel-Teil trennen: "RHO__C64_Cracked_Fixed" → "RHO"
        var keys = new List<string> { Norm(TitleFromFileName(file).Item1), Norm(file.Replace('_', ' ')) };
        // The disk name is only used when its normalized form has at least four characters.
        if (!string.IsNullOrWhiteSpace(diskName) && Norm(diskName).Length >= 4) keys.Add(Norm(diskName));
        // Keys are tried in order, and the first one with any same-system match decides the
        // result.
        keys = keys.Where(k => k.Length >= 3).Distinct().ToList();
        foreach (var k in keys)
        {
            var sameTitle = all.Where(e => e.System == system && Norm(e.Title) == k).ToList();
            if (sameTitle.Count == 0) continue;
            // Checked entries come first, then those with an image path. Other is the number of
            // remaining entries with the same title.
            var pick = sameTitle.OrderBy(e => e.Status == "ungeprüft" ? 1 : 0).ThenBy(e => e.ImagePath.Length > 0 ? 0 : 1).First();
            return (pick, sameTitle.Count - 1);
        }
        return null;
    }

    /// <summary>Titel aus Dateiname: ab "__" alles weg, Klammerangaben werden zum Zusatz, Unterstriche zu Leerzeichen</summary>
    public static (string Title, string Tag) TitleFromFileName(string name)
    {
        int cut = name.IndexOf("__", StringComparison.Ordinal);
        // cut > 0 keeps a name that starts with "__" whole instead of emptying it.
        if (cut > 0) name = name[..cut];
        // "Game_(Side_A)[!]" gives the tag "Side A"; a bare "!" and empty brackets are dropped.
        var tag = Regex.Matches(name, @"[\[(]([^\])]*)[\])]")
            .Select(m => m.Groups[1].Value.Replace('_', ' ').Trim()).Where(s => s.Length > 0 && s != "!").ToList();
        string title = Regex.Replace(name, @"[\[(][^\])]*[\])]", " ").Replace('_', ' ');
        title = Regex.Replace(title, @"\s+", " ").Trim();
        // If nothing is left after removing the brackets, the name after the cut is used as the
        // title.
        return (title.Length > 0 ? title : name, string.Join(" · ", tag));
    }

    /// <summary>
    /// Only Save uses these options, and Load reads with the serializer's defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };
}
