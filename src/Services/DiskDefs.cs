using System.IO;
using System.Text.RegularExpressions;

namespace RetroFluxer.Services;

/// <summary>Eine Spur-Anweisung eines Disketten-Formats: welche Spuren, welches Format, welche Parameter.</summary>
public sealed class TrackDef
{
    /// <summary>Physische Spuren: "*" = alle, "79", "5-8", "0,40" oder "5-8.1" (nur Seite 1 der Doppelseite).</summary>
    public string Spec = "*";
    /// <summary>Format dieser Spur.</summary>
    public string Format = "";
    public Dictionary<string, string> Params = new(StringComparer.OrdinalIgnoreCase);

    public bool Matches(int c, int h)
    {
        if (Spec == "*") return true;
        foreach (var p in Spec.Split(','))
        {
            // Matches "5", "5-8" or "5-8.1"; parts that do not fit are ignored rather than
            // rejected.
            var m = Regex.Match(p.Trim(), @"^(\d+)(?:-(\d+))?(?:\.(\d))?$");
            if (!m.Success) continue;
            int a = int.Parse(m.Groups[1].Value), b = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : a;
            if (c < a || c > b) continue;
            // Without a side suffix every head matches.
            if (!m.Groups[3].Success || int.Parse(m.Groups[3].Value) == h) return true;
        }
        return false;
    }
    /// <summary>
    /// Only the part before the first comma is parsed as a number; a missing or non-numeric value
    /// returns dflt.
    /// </summary>
    public int Int(string key, int dflt) => Params.TryGetValue(key, out var s) && int.TryParse(s.Split(',')[0], out var n) ? n : dflt;
    public string Str(string key, string dflt = "") => Params.TryGetValue(key, out var s) ? s : dflt;
}

/// <summary>Ein Disketten-Format: die Form plus die Spuren mit ihrem Format.</summary>
public sealed record DiskDef(string Name, int Cyls, int Heads)
{
    public List<TrackDef> Tracks { get; init; } = new();
    public Dictionary<string, string> Params { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Die letzte passende Spur-Anweisung gewinnt, sonst die letzte allgemeine ("*").</summary>
    public TrackDef TrackFor(int c, int h)
        => Tracks.LastOrDefault(t => t.Spec != "*" && t.Matches(c, h))
        ?? Tracks.LastOrDefault(t => t.Spec == "*")!;
}

/// <summary>
/// Formatdefinitionen im Stil von diskdefs.cfg (<see cref="Parse"/>): die mitgelieferte Datei plus optional eine eigene.
/// </summary>
public static class DiskDefs
{
    static readonly Dictionary<string, DiskDef> Defs = new(StringComparer.OrdinalIgnoreCase);
    static bool _loaded;

    public static IReadOnlyDictionary<string, DiskDef> All
    {
        get { EnsureLoaded(); return Defs; }
    }
    public static DiskDef? Get(string format)
    {
        EnsureLoaded();
        // A name ending in "_525" falls back to the same format without that suffix.
        return Defs.TryGetValue(format, out var d) ? d
            : format.EndsWith("_525") && Defs.TryGetValue(format[..^4], out d) ? d : null;
    }

    /// <summary>Formate, die in der eigenen Datei (<see cref="SetUserFile"/>) definiert sind.</summary>
    public static IReadOnlyCollection<string> UserFormats
    {
        get { EnsureLoaded(); return User; }
    }
    static readonly HashSet<string> User = new(StringComparer.OrdinalIgnoreCase);
    static HashSet<string>? _collect;

    /// <summary>Lädt die mitgelieferten Formate neu und ergänzt sie um eine eigene diskdefs.cfg.
    /// Gibt eine Fehlermeldung zurück, sonst null.</summary>
    public static string? SetUserFile(string? path)
    {
        path = string.IsNullOrWhiteSpace(path) ? null : path.Trim();
        // Reloading is skipped only when the same file is already active; otherwise the built-in
        // formats are parsed again first, so user formats can override them.
        if (_loaded && string.Equals(path, _userFile, StringComparison.OrdinalIgnoreCase)) return null;
        Defs.Clear(); User.Clear(); _loaded = false;
        EnsureLoaded();
        // The path is stored even if reading it fails, so the same path is not retried.
        _userFile = path;
        if (path is null) return null;
        try
        {
            // Die Namen der hier definierten Formate werden in User gesammelt
            _collect = User;
            Parse(File.ReadAllText(path), "", Path.GetDirectoryName(path));
            return User.Count == 0 ? "keine Formatdefinition („disk … end“) gefunden" : null;
        }
        catch (Exception e) { return e.Message; }
        finally { _collect = null; }
    }
    static string? _userFile;
    static void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before parsing so that a parser failure does not cause a retry on every access.
        _loaded = true;
        try { Parse(ReadResource("diskdefs.cfg"), ""); }
        catch { }   // eine fehlerhafte mitgelieferte Datei lässt die Liste unvollständig
    }
    static string? ReadResource(string file)
    {
        using var s = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("RetroFluxer.Data.diskdefs." + file);
        if (s is null) return null;
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    /// <summary>Parser für diskdefs.cfg: "import" lädt eine Datei relativ zu <paramref name="dir"/> oder aus den mitgelieferten Ressourcen,
    /// wahlweise mit Namenspräfix; "disk … end" definiert ein Format, "tracks … end" darin eine Spur-Anweisung.</summary>
    public static void Parse(string? text, string prefix, string? dir = null)
    {
        if (text is null) return;
        string? disk = null; (int cyls, int heads) = (80, 2);
        List<TrackDef> tracks = new(); Dictionary<string, string> p = new(StringComparer.OrdinalIgnoreCase);
        TrackDef? cur = null;
        foreach (var raw in text.Split('\n'))
        {
            // Everything after "#" is a comment.
            var l = raw.Split('#')[0].Trim();
            if (l.Length == 0) continue;
            var m = Regex.Match(l, "^import\\s+(?:(\\S+)\\s+)?\"([^\"]+)\"");
            // Imports are only taken outside a disk block; inside one, the line falls through and
            // is ignored.
            if (m.Success && disk is null)
            {
                string file = m.Groups[2].Value;
                string? local = dir is null ? null : Path.Combine(dir, file);
                // A local file next to the parsed file takes precedence over the built-in resource
                // of the same name.
                Parse(local is not null && File.Exists(local) ? File.ReadAllText(local) : ReadResource(file), prefix + m.Groups[1].Value, dir);
                continue;
            }
            if (Regex.Match(l, @"^disk\s+(\S+)") is { Success: true } dm)
            { disk = prefix + dm.Groups[1].Value; (cyls, heads) = (80, 2); tracks = new(); p = new(StringComparer.OrdinalIgnoreCase); cur = null; continue; }
            if (disk is null) continue;
            if (Regex.Match(l, @"^tracks\s+(\S+)\s+(\S+)") is { Success: true } tm)
            { cur = new TrackDef { Spec = tm.Groups[1].Value, Format = tm.Groups[2].Value }; continue; }
            if (l == "end")
            {
                // "end" first closes an open tracks block, and only the next one closes the disk.
                if (cur is not null) { tracks.Add(cur); cur = null; }
                else { Defs[disk] = new DiskDef(disk, cyls, heads) { Tracks = tracks, Params = p }; _collect?.Add(disk); disk = null; }
                continue;
            }
            if (Regex.Match(l, @"^([A-Za-z_0-9]+)\s*=\s*(.+)$") is not { Success: true } pm) continue;
            string k = pm.Groups[1].Value, v = pm.Groups[2].Value.Trim();
            var d = cur is not null ? cur.Params : p;
            // cyls and heads set the geometry only at disk level; inside a tracks block they are
            // stored as parameters.
            if (cur is null && k == "cyls" && int.TryParse(v, out int cy)) cyls = cy;
            else if (cur is null && k == "heads" && int.TryParse(v, out int hd)) heads = hd;
            else d[k] = v;
        }
    }
}
