/*
 * Polls the device's disk sensor until a disk is inserted, reads a quick sample of its tracks
 * through FormatProbe, and turns the outcome into a FormatResult before waiting for the disk to be
 * removed. Run drives this loop, and Wait raises PhaseChanged for each phase. Check selects the
 * drive, probes it, and fills the result through Known when a sector format was detected or
 * through Guess otherwise; it always seeks home and releases the device afterwards. Known decodes
 * the probed flux into an image to read the disk name and the Amiga filesystem. Csv writes a batch
 * of results as a semicolon-separated manifest.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace RetroFluxer.Services;

/// <summary>Wie sicher das Format einer Diskette erkannt wurde.</summary>
public enum FormatVerdict { Known, Likely, Unknown, Empty, Failed }

/// <summary>
/// Mutable result filled by Check; Headline, Short, Size and Geometry are computed from the fields
/// each time they are read, and Number is only printed by Csv.
/// </summary>
public sealed class FormatResult
{
    public int Number;
    public FormatVerdict Verdict;
    public (string Head, string Tail) Headline => Verdict switch
    {
        FormatVerdict.Known => (Loc.Tr("Die Diskette ist im"), Loc.TrF($"{Compound}-Format")),
        FormatVerdict.Likely => (Loc.Tr("Die Diskette ist vermutlich im"), Loc.TrF($"{Compound}-Format")),
        FormatVerdict.Unknown => (Loc.Tr("Die Diskette hat ein"), Loc.Tr("unbekanntes Format")),
        FormatVerdict.Empty => (Loc.Tr("Die Diskette ist"), Loc.Tr("leer oder unformatiert")),
        _ => (Loc.Tr("Die Diskette ist"), Loc.Tr("nicht lesbar")),
    };
    // Im Deutschen wird der Systemname mit "-Format" zu einem zusammengesetzten Wort.
    string Compound => Loc.English ? System : System == "PC oder Atari ST" ? "PC- oder Atari-ST" : System.Replace(' ', '-');
    public string Short => Verdict switch
    {
        FormatVerdict.Known => System,
        FormatVerdict.Likely => Loc.TrF($"vermutlich {System}"),
        FormatVerdict.Unknown => Loc.Tr("unbekannt"),
        FormatVerdict.Empty => Loc.Tr("leer"),
        _ => Loc.Tr("nicht lesbar"),
    };
    public string System = "", Variant = "", Name = "", FileSystem = "", Ext = "", Note = "";
    public long Bytes;
    /// <summary>
    /// Only 1228800 and 1474560 bytes are shown as MB, divided by 1,024,000, giving 1.2 MB and 1.44
    /// MB; other sizes use whole KB, so 901120 bytes becomes 880 KB.
    /// </summary>
    public string Size => Bytes == 0 ? "" : Bytes is 1228800 or 1474560 ? $"{Bytes / 1_024_000.0:0.##} MB" : $"{Bytes / 1024} KB";
    public int Cyls, Heads;
    /// <summary>
    /// Cyls stays 0 when no format was recognised, which makes Geometry an empty string.
    /// </summary>
    public string Geometry => Cyls == 0 ? "" : Heads == 1 ? Loc.TrF($"einseitig, {Cyls} Spuren") : Loc.TrF($"doppelseitig, {Cyls} Spuren je Seite");
    public int Found, Total;
    public TimeSpan Duration;
}

/// <summary>Wartet auf den Einschub einer Diskette und ermittelt, in welchem Format sie beschrieben ist.</summary>
public sealed class FormatCheck(IFluxDevice dev, ProbeDrive d)
{
    static readonly string[] AmigaFs = ["OFS", "FFS", "OFS International", "FFS International", "OFS DirCache", "FFS DirCache", "OFS LongNames", "FFS LongNames"];

    public event Action<Phase>? PhaseChanged;
    public event Action<FormatResult>? Done;
    /// <summary>
    /// Set from another thread through CheckNow and read by the polling loop in Wait, so it is
    /// volatile.
    /// </summary>
    volatile bool _now;

    /// <summary>Sofort prüfen, ohne auf den Einschub zu warten.</summary>
    public void CheckNow() => _now = true;

    public enum Phase { WaitInsert, Detect, WaitRemove }

    public void Run(Func<bool> cancel)
    {
        var sensor = dev as IDiskSensor;
        // When the device does not implement IDiskSensor, both sensor tests are false, and only
        // CheckNow or cancel can end a wait.
        while (Wait(Phase.WaitInsert, () => sensor?.DiskInserted(d.Drive) == true, 500, cancel))
        {
            PhaseChanged?.Invoke(Phase.Detect);
            var result = Check(cancel);
            // Null means the check was cancelled, so the loop ends without raising Done.
            if (result == null) return;
            Done?.Invoke(result);
            if (!Wait(Phase.WaitRemove, () => sensor?.DiskRemoved(d.Drive) == true, 500, cancel)) return;
        }
    }

    bool Wait(Phase p, Func<bool> test, int pauseMs, Func<bool> cancel)
    {
        PhaseChanged?.Invoke(p);
        while (!cancel())
        {
            // The flag is cleared only when it ends an insert wait. If it is set during
            // WaitRemove, it ends that wait and then immediately ends the following insert wait,
            // so the same disk is checked again.
            if (_now) { if (p == Phase.WaitInsert) _now = false; return true; }
            if (test()) return true;
            // Sleeps in 50 ms slices, so cancel or CheckNow is noticed within about 50 ms; a 500
            // ms pause is at most ten slices.
            for (int i = 0; i < pauseMs / 50 && !cancel() && !_now; i++) Thread.Sleep(50);
        }
        return false;
    }

    public FormatResult? Check(Func<bool> cancel)
    {
        var r = new FormatResult();
        var sw = Stopwatch.StartNew();
        try
        {
            dev.SelectDrive(d.Drive);
            dev.SeekTo(0, 0);
            // Schnelle Erkennung: zuerst nur Spur 0 und die mittlere Spur.
            var probed = FormatProbe.Detect(dev, d, cancel, quick: true);
            if (cancel()) return null;
            // Known never assigns Verdict, so it keeps the enum default, Known.
            if (probed.Format is { } f) Known(r, f, probed);
            else Guess(r, probed);
        }
        catch (Exception ex)
        {
            r.Verdict = FormatVerdict.Failed;
            r.Note = Loc.TrText(ex.Message);
        }
        finally
        {
            // A failing seek is swallowed so that Release still runs.
            try { dev.SeekTo(0, 0); } catch { }
            dev.Release();
        }
        r.Duration = sw.Elapsed;
        // Cancel is checked again, so a cancellation during the probe or during error handling
        // yields null instead of a partial result.
        return cancel() ? null : r;
    }

    void Known(FormatResult r, SectorFormat f, FormatProbe.Result probe)
    {
        r.Variant = SeriesBackup.FormatName(f);
        r.System = SystemOf(f.Id);
        r.Cyls = f.Cyls;
        r.Heads = f.Heads;
        r.Ext = f.Ext;
        r.Found = probe.Found;
        r.Total = probe.Total;
        // Keyed by image cylinder and head, not by physical track.
        var tracks = new Dictionary<(int cyl, int head), SectorTrack>();
        // Gemessene Spuren auf Bildkoordinaten umrechnen.
        foreach (var ((cyl, head), flx) in probe.Flux)
            if (cyl % f.Step == 0 && head < f.Heads && cyl / f.Step < f.Cyls) Add(cyl / f.Step, head, flx);
        bool adf = f.Ext == ".adf";
        // Picks the track that holds directory data. For ADF this is the middle cylinder (80
        // cylinders gives 40), for the 1581 it is 39, and for single-sided .st it is 1; -1 means
        // no extra read. For ADF only head 0 is reread.
        int boot = adf ? f.Cyls / 2 : f.Id == "commodore.1581" ? 39 : f.Ext == ".st" && f.Heads == 1 ? 1 : -1;
        if (boot >= 0)
            // Die Spur mit den Verzeichnisdaten nachlesen, falls sie noch fehlt.
            for (int head = 0; head < (adf ? 1 : f.Heads); head++)
                if (!tracks.ContainsKey((boot, head)))
                {
                    // Physical maps the image cylinder back to the drive track, which undoes the
                    // Step division above.
                    dev.SeekTo(f.Physical(boot), head);
                    Add(boot, head, dev.ReadTrack(FormatProbe.Revs));
                }
        var img = f.Image(tracks);
        r.Bytes = img.Length;
        // The name "x" plus the extension only lets the inspector pick by file type; ATR data is
        // wrapped with a 128-byte sector size first. Any exception leaves Name empty.
        try { r.Name = (ImageInspector.Inspect("x" + f.Ext, f.Ext == ".atr" ? AtrImage.Wrap(img, 128) : img)?.DiskName ?? "").Trim(); }
        catch { }
        // The boot sector counts as read when track 0/0 exists and is not missing sector 0 for ADF
        // or sector 1 otherwise.
        bool bootOk = tracks.TryGetValue((0, 0), out var bootTrk) && !bootTrk.Missing.Contains(adf ? 0 : 1);
        if (adf && bootOk)
        {
            // The fourth byte indexes AmigaFs, so only values 0 to 7 name a filesystem.
            if (img[0] == 'D' && img[1] == 'O' && img[2] == 'S' && img[3] < 8) r.FileSystem = AmigaFs[img[3]];
            else r.Note = Loc.Tr("kein AmigaDOS-Bootblock, vermutlich eigener Lader");
        }
        // Without a readable boot sector, these 720/800 KB formats cannot tell PC and Atari ST
        // apart.
        if (!bootOk && (f.Id is "ibm.720" or "ibm.800" || f.Id.StartsWith("atarist."))) r.System = Loc.Tr("PC oder Atari ST");
        if (r.Found < r.Total)
        {
            string why = Loc.TrF($"{r.Total - r.Found} von {r.Total} geprüften Sektoren nicht lesbar – beschädigt oder kopiergeschützt");
            // Appends to any earlier note, such as the bootblock remark, with a " · " separator.
            r.Note = r.Note.Length > 0 ? r.Note + " · " + why : why;
        }

        // Decodes one flux track into a fresh SectorTrack and overwrites any earlier entry for the
        // same position.
        void Add(int cyl, int head, FluxTrack t)
        {
            var s = f.NewTrack(cyl, head);
            s.Add(t);
            tracks[(cyl, head)] = s;
        }
    }

    /// <summary>Ohne erkanntes Format: die häufigste Kodierung der gemessenen Spuren einem System zuordnen.</summary>
    internal static void Guess(FormatResult r, FormatProbe.Result p)
    {
        // If no tracks were probed, the list is empty and All returns true, so the verdict is
        // Empty.
        var xs = p.Flux.Select(x => DiskXray.Analyze(x.Value, x.Key.cyl, x.Key.head)).ToList();
        if (xs.All(t => t.Unformatted)) r.Verdict = FormatVerdict.Empty;
        else
        {
            // Ranks encodings by total good sectors and breaks ties by track count; for example,
            // two MFM tracks with 18 good sectors beat three FM tracks with 10.
            string? enc = xs.Where(t => t.Encoding != "").GroupBy(t => t.Encoding)
                .OrderByDescending(g => g.Sum(t => t.SectorsOk)).ThenByDescending(g => g.Count()).FirstOrDefault()?.Key;
            r.System = enc switch
            {
                "AmigaDOS" => "Amiga", "CBM-GCR" => "C64", "Apple-GCR" => "Apple II", "Macintosh-GCR" => "Macintosh",
                "IBM-FM" => "Atari XL/XE", "IBM-MFM" => Loc.Tr("PC oder Atari ST"), _ => "",
            };
            r.Verdict = r.System.Length > 0 ? FormatVerdict.Likely : FormatVerdict.Unknown;
            r.Note = r.System.Length > 0 ? Loc.Tr("nur einzelne Spuren lesbar – beschädigt oder kopiergeschützt")
                : Loc.Tr("Daten vorhanden, aber in keinem bekannten Format – vermutlich kopiergeschützt");
        }
    }

    /// <summary>
    /// "atarist." must be tested before "atari.", because the shorter prefix would also match ST
    /// ids; any unmatched id falls back to "PC".
    /// </summary>
    internal static string SystemOf(string id) => id.StartsWith("amiga.") ? "Amiga"
        : id == "commodore.1571" ? "C128" : id == "commodore.1541" ? "C64" : id == "commodore.1581" ? "C64 1581"
        : id.StartsWith("atarist.") ? "Atari ST" : id.StartsWith("atari.") ? "Atari XL/XE"
        : id.StartsWith("apple2.") ? "Apple II" : id.StartsWith("mac.") ? "Macintosh" : "PC";

    /// <summary>Manifest einer Abzugsliste, Excel-freundlich: Semikolon, CRLF, Anführungszeichen um jedes Feld.</summary>
    public static string Csv(IEnumerable<FormatResult> l)
    {
        // Doubles embedded quotes before wrapping the field, so a"b becomes "a""b".
        string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var b = new StringBuilder();
        b.AppendLine(string.Join(";", new[] { Loc.Tr("Nr."), Loc.Tr("Format"), Loc.Tr("Ausführung"), Loc.Tr("Diskettenname"), Loc.Tr("Größe"), Loc.Tr("Aufbau"), Loc.Tr("Hinweise") }.Select(Q)));
        foreach (var f in l)
            b.AppendLine(string.Join(";", new[] { f.Number.ToString(), f.Short, f.Variant, f.Name, f.Size, f.Geometry, f.Note }.Select(Q)));
        return b.ToString();
    }
}
