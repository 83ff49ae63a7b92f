/*
 * Converts disk images from one format into another. Convert first asks Fits whether the source
 * extension suits the chosen target. Make then picks a path based on the source extension, and the
 * result is written under a temporary name and moved into the output folder. C64 images, Apple II
 * sector files and MFM sector images are converted straight from their bytes. Every other source
 * is loaded into a Source, which collects flux tracks, detects a sector format and an encoding,
 * and feeds the STX, G64, WOZ, HFE or sector-image builders. Collect and NameOf prepare the list
 * of files and the output names, and a multi-file .raw capture counts as one disk.
 */
using System.IO;
using RetroFluxer;

namespace RetroFluxer.Services;

/// <summary>
/// Disk-Image-Umwandlung: in jedes Format, das zu diesem System, zum Ziel und zum Quellformat
/// passt. Sektor-Abbilder entstehen aus Flux-Aufnahmen über den Auto-Test von <see cref="SectorFormat.Detect"/>.
/// </summary>
public static class ImageConverter
{
    /// <summary>
    /// Flux captures. Fits accepts them for every target, and Make sends them through Source
    /// because they match none of the byte-image branches.
    /// </summary>
    private static readonly string[] Flux = [".scp", ".raw", ".a2r"];
    /// <summary>
    /// Plain MFM sector images, loaded with MfmDisk.LoadImage. Fits lets them reach only HFE, MSA
    /// (from .st), or ST and sector images (from .msa).
    /// </summary>
    private static readonly string[] Mfm = [".adf", ".st", ".msa", ".img", ".ima", ".d81"];
    /// <summary>
    /// Every extension accepted as input. Supported and Pattern both read from this list.
    /// </summary>
    private static readonly string[] All = [.. Flux, ".ipf", ".hfe", ".edsk", ".dmk",
        ".woz", ".atx", ".stx", ".g64", ".nib", ".nbz", ".d64", ".adf", ".st", ".msa", ".img", ".ima", ".d81",
        ".do", ".po", ".dsk"];

    /// <summary>
    /// Semicolon-separated wildcard list built from All, starting "*.scp;*.raw;*.a2r;*.ipf".
    /// </summary>
    public static string Pattern => string.Join(";", All.Select(e => "*" + e));

    /// <summary>
    /// The extension is lower-cased first, so ".ADF" and ".adf" both match.
    /// </summary>
    public static bool Supported(string path) => All.Contains(Ext(path));
    private static string Ext(string path) => Path.GetExtension(path).ToLowerInvariant();

    /// <summary>
    /// Decides by extension alone, except for .dsk, which needs a look at the file: an EDSK check
    /// for Sector and HFE, and a size check for the Apple targets. Targets with no case here, such
    /// as Stx, fit only flux captures. For example, a .d64 fits G64, Nib and Nbz but not Sector.
    /// </summary>
    public static bool Fits(string path, ConvTarget t)
    {
        var e = Ext(path);
        if (Flux.Contains(e)) return true;   // Flux-Aufnahmen passen zu jedem Ziel
        return t switch
        {
            ConvTarget.Sector => e is ".ipf" or ".hfe" or ".dmk" or ".woz" or ".atx" or ".stx"
                or ".g64" or ".nib" or ".nbz" or ".msa" or ".edsk" || e == ".dsk" && EdskImage.IsEdsk(path),
            ConvTarget.Protected => e is ".nib" or ".nbz",
            ConvTarget.G64 => e is ".nib" or ".nbz" or ".d64",
            ConvTarget.Nib => e is ".g64" or ".nbz" or ".d64",
            ConvTarget.Nbz => e is ".g64" or ".nib" or ".d64",
            ConvTarget.St => e is ".msa" or ".stx" or ".ipf" or ".hfe",
            ConvTarget.Msa => e is ".st" or ".stx" or ".ipf" or ".hfe",
            ConvTarget.Woz => e is ".do" or ".po" || AppleDsk(path),
            ConvTarget.Do => e is ".po" or ".woz" || AppleDsk(path),
            ConvTarget.Po => e is ".do" or ".woz" || AppleDsk(path),
            ConvTarget.Hfe => Mfm.Contains(e) || e is ".ipf" or ".stx" or ".edsk" or ".dmk"
                || e == ".dsk" && EdskImage.IsEdsk(path),
            _ => false,
        };
    }

    // .dsk ist auch bei Apple-II-Abbildern üblich (an der Größe erkannt)
    private static bool AppleDsk(string path)
    {
        // The size is 143360 bytes: 256-byte sectors, 16 per track, 35 tracks. An I/O error while
        // reading the length counts as no match.
        try { return Ext(path) == ".dsk" && new FileInfo(path).Length == 256L * 16 * 35; }
        catch (IOException) { return false; }
    }

    // ============================================================ Auflisten

    /// <summary>(Datei, Wurzel). Ordner rekursiv, die .raw-Dateien einer Diskette nur einmal.</summary>
    public static List<(string Path, string Root)> Collect(IEnumerable<string> paths, CancellationToken ct = default)
    {
        var res = new List<(string, string)>();
        // Holds plain file paths and, for .raw sets, the base name plus "*". The star keeps a set
        // key from colliding with a real file path. Comparisons ignore case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void add(string f, string root)
        {
            if (!Supported(f)) return;
            if (Ext(f) == ".raw")
            {
                // The set's base name is the key, so the first file of a set reached in
                // enumeration order stands for the whole set in the result.
                var b = FluxImages.Kryoflux.BaseName(f);
                if (b == Path.ChangeExtension(f, null)) return;  // keine Spurdatei eines Satzes
                if (!seen.Add(b + "*")) return;                 // Satz schon aufgenommen
            }
            else if (!seen.Add(f)) return;
            res.Add((f, root));
        }
        // IgnoreInaccessible skips folders that cannot be read instead of aborting the whole walk.
        var opt = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var p in paths)
        {
            ct.ThrowIfCancellationRequested();
            // Files are sorted case-insensitively, so the result order, and which .raw file
            // represents its set, does not depend on the file system. A file given directly gets
            // its parent folder as root, or an empty string.
            if (Directory.Exists(p))
                foreach (var f in Directory.EnumerateFiles(p, "*", opt).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
                {
                    ct.ThrowIfCancellationRequested();
                    add(f, p);
                }
            else if (File.Exists(p))
                add(p, Path.GetDirectoryName(p) ?? "");
        }
        return res;
    }

    /// <summary>Name für die Ausgabedatei: bei .raw-Sätzen der gemeinsame Name (sonst der
    /// Ordner), sonst der Dateiname.</summary>
    public static string NameOf(string path) =>
        Ext(path) == ".raw"
            ? (Path.GetFileName(FluxImages.Kryoflux.BaseName(path)).TrimEnd('_', '-', ' ', '.') is var n
               && n.Length > 0 && !n.Equals("track", StringComparison.OrdinalIgnoreCase)
                ? n
                : Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(path))) is { Length: > 0 } dir ? dir : "Disk")
            : Path.GetFileNameWithoutExtension(path);

    // ============================================================ Umwandeln

    public static ConvResult Convert(string path, ConvTarget target, string folder, bool incomplete,
        Action<double>? progress = null, CancellationToken ct = default)
    {
        // Conversion failures come back as a ConvResult rather than an exception. Cancellation,
        // ConvException, common I/O and format errors, a missing CAPSImg.dll, and any other
        // exception each get their own message.
        try
        {
            if (!Fits(path, target))
                return new(ConvState.Skipped, Loc.Tr("passt nicht zum gewählten Ziel"), "");
            var fixedExt = FixedExt(target);
            // Targets with a fixed extension can be checked before the costly read. Sector-image
            // targets only know their extension after Make.
            if (fixedExt != null && File.Exists(Path.Combine(folder, NameOf(path) + fixedExt)))
                return Exists(NameOf(path) + fixedExt);   // gibt es schon: Umwandlung sparen
            var o = Make(path, target, progress ?? (_ => { }), ct);
            ct.ThrowIfCancellationRequested();
            var name = NameOf(path) + o.Ext;
            var dest = Path.Combine(folder, name);
            // Without incomplete, an image with missing sectors is reported as Failed and nothing
            // is written, though the message still carries the track note.
            if (o.Missing > 0 && !incomplete)
                return new(ConvState.Failed,
                    (o.Missing == 1 ? Loc.Tr("1 Sektor fehlt") : Loc.TrF($"{o.Missing} Sektoren fehlen"))
                    + " · " + (o.Note.Length > 0 ? o.Note + " · " : "") + Loc.Tr("nicht gespeichert"), o.System);
            if (File.Exists(dest)) return Exists(name);  // nach der Umwandlung, vor Überschreiben warnen
            Directory.CreateDirectory(folder);
            // The process id keeps parallel instances from sharing a temp file. Move with
            // overwrite false throws if dest appeared in the meantime; the catch then deletes the
            // temp file and rethrows into the I/O branch below.
            var tmp = dest + ".tmp" + Environment.ProcessId;
            try { File.WriteAllBytes(tmp, o.Data); File.Move(tmp, dest, false); }
            catch { try { File.Delete(tmp); } catch (IOException) { } throw; }
            // The companion info file is written only after the image exists under its final name.
            o.Info?.Save(dest);
            var miss = o.Missing == 0 ? "" : o.Missing == 1 ? Loc.Tr("1 Sektor fehlt") : Loc.TrF($"{o.Missing} Sektoren fehlen");
            var note = string.Join(" · ", new[] { miss, o.Note }.Where(s => s.Length > 0));
            // Warn covers images saved with missing sectors and outputs that set Warn, such as a
            // D64 that loses its copy protection.
            return new(o.Missing > 0 || o.Warn ? ConvState.Warn : ConvState.Ok, note, o.System, dest);
        }
        catch (OperationCanceledException) { return new(ConvState.Cancelled, Loc.Tr("abgebrochen"), ""); }
        catch (ConvException e) { return new(ConvState.Failed, e.Message, ""); }
        catch (Exception e) when (e is IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
        { return new(ConvState.Failed, Loc.TrText(e.Message), ""); }
        catch (DllNotFoundException) { return new(ConvState.Failed, Loc.Tr("Für IPF fehlt die Datei CAPSImg.dll im Programmordner"), ""); }
        catch (Exception e) { return new(ConvState.Failed, Loc.TrF($"Das Abbild ist beschädigt ({e.GetType().Name})."), ""); }
    }

    private static ConvResult Exists(string name) => new(ConvState.Skipped, Loc.TrF($"„{name}“ gibt es schon"), "");

    /// <summary>Ziele mit festem Ergebnisformat (Sektorabbilder hängen vom erkannten Format ab).</summary>
    private static string? FixedExt(ConvTarget t) => t switch
    { ConvTarget.G64 => ".g64", ConvTarget.Nib => ".nib", ConvTarget.Nbz => ".nbz", ConvTarget.St => ".st",
      ConvTarget.Stx => ".stx", ConvTarget.Msa => ".msa", ConvTarget.Woz => ".woz", ConvTarget.Do => ".do",
      ConvTarget.Po => ".po", ConvTarget.Hfe => ".hfe", _ => null };

    /// <summary>
    /// Sources that are already byte-level images are handled first, without flux decoding; only
    /// the rest pay for building a Source. Fits has already limited which targets reach each
    /// branch.
    /// </summary>
    private static Output Make(string path, ConvTarget target, Action<double> progress, CancellationToken ct)
    {
        var quelle = Ext(path);

        // --- Quellformate mit eigenem Ziel
        if (quelle is ".g64" or ".nib" or ".nbz" or ".d64")
            return FromC64(path, quelle, target);
        // A .dsk counts as Apple only at the Apple size, so other .dsk files, such as EDSK, go on
        // to the Source path.
        if (quelle is ".do" or ".po" || AppleDsk(path))  // .dsk verwenden Emulatoren auch für ProDOS
            return FromApple(File.ReadAllBytes(path), quelle, target);
        if (Mfm.Contains(quelle))
        {
            // Sektorabbilder: als ST übernehmen, nach MSA packen, sonst nach HFE
            var img = MfmDisk.LoadImage(path);
            return target switch
            {
                ConvTarget.Sector or ConvTarget.St => new(".st", img, "Atari ST"),
                ConvTarget.Msa => ToMsa(img, 0, ""),
                _ => HfeFromSectors(img, quelle),
            };
        }

        // --- Spuren lesen und auswerten
        var src = new Source(path, progress, ct);

        // --- Zielformat
        switch (target)
        {
            // Chooses the format that keeps copy protection, based on the detected encoding.
            // IBM-MFM goes to STX only when no format, or an Atari ST format, was detected; other
            // MFM formats fall through to the generic error.
            case ConvTarget.Protected:
                return src.Encoding switch
                {
                    "CBM-GCR" => ToG64(src, ConvTarget.G64, progress, ct),
                    "Apple-GCR" => ToWoz(src),
                    // Atari ST: als STX
                    "IBM-MFM" when src.Format is null || src.Format.Ext == ".st" => ToStx(path, progress, ct),
                    "AmigaDOS" => throw new ConvException(Loc.Tr("Für den Amiga gibt es hier kein Ziel mit Kopierschutz – als Sektorabbild oder HFE umwandeln")),
                    "" => throw NoFormat(),
                    _ => throw new ConvException(Loc.Tr("Für dieses System gibt es kein Ziel mit Kopierschutz – als Sektorabbild umwandeln")),
                };

            case ConvTarget.G64:
            case ConvTarget.Nib:
            case ConvTarget.Nbz:
                // An empty encoding is let through, so ToG64 decides from its own read whether
                // this is a C64 disk.
                if (src.Encoding is not ("CBM-GCR" or ""))
                    throw new ConvException(Loc.Tr("keine C64-Diskette"));
                return ToG64(src, target, progress, ct);

            case ConvTarget.Stx:
                // As with G64, an empty encoding is let through and StxReader tries the capture
                // anyway.
                if (src.Encoding is not ("IBM-MFM" or ""))
                    throw new ConvException(Loc.Tr("keine Atari-ST-Diskette"));
                return ToStx(path, progress, ct);

            case ConvTarget.Woz:
                if (src.Encoding != "Apple-GCR")
                    throw new ConvException(Loc.Tr("keine Apple-II-Diskette"));
                return ToWoz(src);

            case ConvTarget.Hfe:
                return HfeFromTracks(src, path);

            default:  // Sektorabbild
                var o = ToSectors(src, progress, ct);
                // ST und MSA nur aus Atari-ST-Abbildern oder 720/800-KB-Formaten
                if (target is ConvTarget.St or ConvTarget.Msa)
                {
                    // A result that is not .st is accepted only for ibm.720 and ibm.800, and it is
                    // then relabelled as an Atari ST image.
                    if (o.Ext != ".st" && src.Format?.Id is not ("ibm.720" or "ibm.800"))
                        throw new ConvException(Loc.Tr("keine Atari-ST-Diskette"));
                    return target == ConvTarget.Msa ? ToMsa(o.Data, o.Missing, o.Note) : o with { Ext = ".st", System = "Atari ST" };
                }
                // Apple II: .do/.po innerhalb des Systems vertauschen
                if (target is ConvTarget.Do or ConvTarget.Po)
                {
                    if (o.Ext is not (".do" or ".po"))
                        throw new ConvException(Loc.Tr("keine Apple-II-Diskette"));
                    var want = FixedExt(target)!;
                    // Sectors are reordered only when the detected order differs from the wanted
                    // one.
                    return o with { Ext = want, Data = o.Ext == want ? o.Data : AppleSwap(o.Data) };
                }
                return o;
        }
    }

    /// <summary>
    /// Shared message for captures where neither a format nor a usable encoding was found.
    /// </summary>
    private static ConvException NoFormat() => new(Loc.Tr("kein bekanntes Diskettenformat gefunden"));

    /// <summary>Sektorabbild im erkannten Format lesen; fehlt das Format, sagt die Meldung warum.</summary>
    private static Output ToSectors(Source src, Action<double> progress, CancellationToken ct)
    {
        // A missing format fails early. With a CBM-GCR encoding, the message points the user to
        // G64 instead.
        var f = src.Format ?? throw (src.Encoding == "CBM-GCR"
            ? new ConvException(Loc.Tr("zu viele Spuren in eigenem Format – als G64 umwandeln"))
            : NoFormat());
        var done = new System.Collections.Concurrent.ConcurrentDictionary<(int, int), SectorTrack>();
        int n = 0, total = f.Cyls * f.Heads;
        // Uses one worker per core minus one, and at least one. Each (cylinder, head) writes only
        // its own entry in the concurrent dictionary.
        Parallel.ForEach(f.Tracks(),
            new ParallelOptions { CancellationToken = ct, MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) },
            k =>
            {
                var t = done[k] = f.NewTrack(k.Item1, k.Item2);
                // Physical maps the logical cylinder to the captured one. Twice returns that track
                // with its revolution duplicated, or null if it was not captured, in which case
                // the track stays as NewTrack created it.
                var fl = src.Twice(f.Physical(k.Item1), k.Item2);
                if (fl != null)
                {
                    t.Add(fl);
                    if (!t.Complete) t.Add(fl, true);  // 2. Umdrehung klärt Lesefehler
                }
                // Maps finished tracks onto 20–100 %. For example, with 160 tracks the 80th
                // reports 60.
                progress(20 + 80 * Interlocked.Increment(ref n) / (double)total);
            });
        var incomplete = done.Values.Where(t => !t.Complete)
            .OrderBy(t => t.Cyl).ThenBy(t => t.Head).ToList();
        var data = f.Image(done);
        if (f.Ext == ".atr") data = AtrImage.Wrap(data);
        // At most six tracks are named, followed by "…" if there are more. C64 numbering is
        // 1-based and continues on side two, so cylinder 17 head 1 shows as 53. Single-sided
        // formats show the cylinder; others show cylinder.head.
        var spur = string.Join(", ", incomplete.Take(6).Select(t =>
            f.C64 ? $"{t.Cyl + 1 + t.Head * 35}" : f.Heads == 1 ? $"{t.Cyl}" : $"{t.Cyl}.{t.Head}"))
            + (incomplete.Count > 6 ? " …" : "");
        return new(f.Ext, data, SeriesBackup.FormatName(f),
            Missing: incomplete.Sum(t => t.Missing.Count),
            Note: incomplete.Count > 0 ? Loc.TrF($"Spur {spur}") : "");
    }

    // ============================================================ Atari ST (STX)

    private static Output ToStx(string path, Action<double> progress, CancellationToken ct)
    {
        // The reader's percentage is mapped onto 20–100, and cancellation is polled through the
        // callback. The token is checked again afterwards so that a cancelled read ends in the
        // Cancelled result.
        var disk = StxReader.FromFluxImage(path, (_, _, _, p) => progress(20 + p * 0.8), () => ct.IsCancellationRequested);
        ct.ThrowIfCancellationRequested();
        return new(".stx", StxReader.Build(disk), "Atari ST");
    }

    // ============================================================ C64

    private static Output FromC64(string path, string e, ConvTarget target)
    {
        // Every C64 source is first turned into G64 bytes and parsed, so all targets start from
        // the same track model.
        var d = File.ReadAllBytes(path);
        // A D64 whose length matches no known track count is rejected before conversion.
        if (e == ".d64" && D64Gcr.TracksOf(d.Length) == null)
            throw new InvalidDataException("Die Größe des Abbilds passt zu keinem bekannten Format.");
        var gcr = e == ".g64" ? d : (e == ".d64" ? D64Gcr.ToG64(d) : Nib.ToG64(d));
        var g = (gcr != null ? G64.Parse(gcr) : null)
            ?? throw new InvalidDataException("Das Abbild ist beschädigt oder kein gültiges C64-Spurabbild.");
        if (target == ConvTarget.Sector)
        {
            // Tracks 1–35 that are absent or have fewer than the standard number of sectors are
            // named first in the note, followed by any copy-protection hint. A non-empty note also
            // sets Warn.
            var img = g.ToD64(out int missingSectors);
            // D64 sind 17-21 Sektoren je Spur fest – Kopierschutzspuren passen nicht hinein
            var fehlend = Enumerable.Range(1, 35).Where(t =>
                !g.Sectors.TryGetValue(t, out var m) || m.Count < G64.StandardSectors(t)).ToList();
            var hinweis = CopyProtections.DetectG64(g)?.Protection is { } kp
                ? Loc.TrF($"Kopierschutz {Loc.TrText(kp.Name)} geht im D64 verloren") : "";
            if (fehlend.Count > 0)
                hinweis = Loc.TrF($"Spur {G64.Ranges(fehlend)}") + (hinweis.Length > 0 ? " · " + hinweis : "");
            return new(".d64", img, "C64", missingSectors, hinweis, hinweis.Length > 0);
        }
        // For G64, NIB and NBZ targets, the source's own G64 bytes are reused.
        return C64Out(g, gcr!, target, null, "");
    }

    /// <summary>G64 → .g64/.nib/.nbz aus den enthaltenen Spurbildern (bitgenau).</summary>
    private static Output C64Out(G64 g, byte[] g64, ConvTarget target, ImageInfo? info, string note) =>
        target switch
        {
            ConvTarget.Nib => new(".nib", Nib.FromG64(g, false), "C64", 0, note, note.Length > 0),
            ConvTarget.Nbz => new(".nbz", Nib.FromG64(g, true), "C64", 0, note, note.Length > 0),
            _ => new(".g64", g64, "C64", 0, note, note.Length > 0, info),
        };

    private static Output ToG64(Source src, ConvTarget target, Action<double> progress, CancellationToken ct)
    {
        // Double-sided 1571 disks are turned away here.
        if (src.Format?.Id == "commodore.1571")
            throw new ConvException(Loc.Tr("beidseitige 1571-Diskette – als Sektorabbild (D71) umwandeln"));
        // Schrittweite aus dem erkannten Format, sonst aus der Spuranzahl der Aufnahme
        bool fortyTrack = src.Format is { } sf ? sf.Step == 1 : src.Forty;
        // FluxFile serves the tracks already read to C64Disk.Read as if they came from a drive.
        // Only the first result of Read is used.
        using var flux = new FluxFile(src.Tracks);
        // Aus einer Aufnahme ohne Wiederholungen lesen
        var res = C64Disk.Read(flux, "", "A", fortyTrack, CopyProtections.Auto with { ReadRetries = 0 },
            p => progress(20 + p.Percent * 0.8), () => ct.IsCancellationRequested, "low", false)[0];
        ct.ThrowIfCancellationRequested();
        var g = G64.Parse(res.G64);
        // Fewer than ten tracks with data is treated as not a C64 disk.
        if (g == null || res.Tracks.Count(t => t.Value.HasData) < 10)
            throw new ConvException(Loc.Tr("keine C64-Diskette"));
        // Kopierschutz und Befunde werden als Begleitdatei mitgeschrieben
        var cp = CopyProtections.DetectG64(g)?.Protection;
        var info = new ImageInfo
        {
            Protection = cp?.Id ?? "auto", Source = cp != null ? "Analyse" : "",
            Detections = g.Findings(), IndexOffsets = res.IndexOffsets, DamagedTracks = res.DamagedTracks,
        };
        // The read-error note is built only when no protection was found. With a protection, the
        // note starts empty and is replaced by the protection name, so damaged tracks then appear
        // only in the info file.
        var o = C64Out(g, res.G64, target, info,
            cp == null && res.DamagedTracks.Count > 0
                ? Loc.TrF($"Lesefehler auf Spur {G64.Ranges(res.DamagedTracks)}") : "");
        return cp != null && o.Note.Length == 0 ? o with { Note = Loc.TrF($"Kopierschutz: {Loc.TrText(cp.Name)}") } : o;
    }

    // ============================================================ Atari ST

    /// <summary>ST → MSA. Geometrie aus dem Bootsektor, sonst das erste passende Format; das
    /// Ergebnis muss sich unverändert nach ST zurückwandeln lassen.</summary>
    private static Output ToMsa(byte[] st, int missing, string note)
    {
        // Candidates are the atarist. formats whose geometry accepts the image size.
        var fs = MfmDisk.Formats.Where(x => x.Id.StartsWith("atarist.") && MfmWriter.CylsOf(x, st.Length) != null).ToList();
        if (fs.Count == 0) throw new InvalidDataException("Die Größe des Abbilds passt zu keinem bekannten Format.");
        // Bytes 24–25 and 26–27 are the little-endian sectors-per-track and head counts from the
        // boot sector's BIOS parameter block. If no candidate matches them, the first candidate is
        // used.
        var f = fs.FirstOrDefault(x => x.Secs == (st[24] | st[25] << 8) && x.Heads == (st[26] | st[27] << 8)) ?? fs[0];
        var msa = MsaImage.FromSt(st, f.Secs, f.Heads);
        // The round trip back to ST must reproduce the input byte for byte; otherwise the geometry
        // is rejected.
        if (!MsaImage.ToSt(msa).AsSpan().SequenceEqual(st))
            throw new InvalidDataException("Die Größe des Abbilds passt zu keinem bekannten Format.");
        return new(".msa", msa, "Atari ST", missing, note);
    }

    // ProDOS-Reihenfolge: Kopf des Volume-Verzeichnisses in Block 2
    private static bool ProDosOrder(byte[] b) => b[1024] == 0 && b[1025] == 0 && b[1028] >> 4 == 15 && (b[1028] & 15) > 0;

    /// <summary>
    /// Remaps sectors within each 16-sector track: 0 and 15 stay put, and every other s moves to 15
    /// − s, so 1 swaps with 14 and 7 with 8. Because the mapping is its own inverse, one function
    /// serves both .do→.po and .po→.do. Bytes past the last whole 256-byte sector stay zero.
    /// </summary>
    public static byte[] AppleSwap(byte[] d)
    {
        var r = new byte[d.Length];
        for (int s = 0; s < d.Length / 256; s++)
            Array.Copy(d, s * 256, r, (s / 16 * 16 + (s % 16 is 0 or 15 ? s % 16 : 15 - s % 16)) * 256, 256);
        return r;
    }

    /// <summary>
    /// Only 35-track images of 16 sectors of 256 bytes are accepted.
    /// </summary>
    private static Output FromApple(byte[] d, string e, ConvTarget target)
    {
        if (d.Length != 256 * 16 * 35) throw new InvalidDataException("Die Größe des Abbilds passt zu keinem bekannten Format.");
        // A .dsk counts as ProDOS order only when block 2 looks like a volume directory header;
        // otherwise DOS order is assumed.
        bool po = e == ".po" || e == ".dsk" && ProDosOrder(d);
        // Apple-II-Formate sind in sich Sektorabbilder: .do ⇄ .po vertauschen, sonst nach WOZ.
        if (target is ConvTarget.Do or ConvTarget.Po)
            return new(FixedExt(target)!, po == (target == ConvTarget.Po) ? d : AppleSwap(d), "Apple II");
        // For WOZ, each track plan's codec encodes its slice of the image into track bits, keyed
        // by cylinder. Plans without a codec are skipped. The disk definition follows the detected
        // sector order.
        var sp = new Dictionary<int, byte[]>();
        foreach (var pl in DefDisk.PlanAll(DiskDefs.Get(po ? "apple2.prodos.140" : "apple2.appledos.140") ?? throw new InvalidOperationException()))
        {
            var codec = pl.NewCodec();
            if (codec == null) continue;
            codec.SetImage(d.AsSpan(pl.Offset, pl.Bytes));
            sp[pl.Cyl] = codec.MasterBits();
        }
        return new(".woz", WozImage.Build(sp, false, Creator), "Apple II");
    }

    /// <summary>
    /// The version is trimmed to three parts. Without an assembly version, only the program name
    /// and a space remain.
    /// </summary>
    private static string Creator => "RetroFluxer " + typeof(ImageConverter).Assembly.GetName().Version?.ToString(3);

    /// <summary>Apple II → WOZ: je Spur die Umdrehung mit den meisten lesbaren Sektoren als
    /// Vorlage, abweichende Stellen der übrigen Umdrehungen werden zu Weak Bits.</summary>
    private static Output ToWoz(Source src)
    {
        // Without a detected format, a 40-track capture is read at every cylinder and any other
        // capture at every second one. With step 2, WOZ track 17 comes from captured cylinder 34.
        var step = src.Format?.Step ?? (src.Forty ? 1 : 2);
        // Only plans that carry data bytes are kept, and they are indexed by track number below.
        var plan = DefDisk.PlanAll(DiskDefs.Get("apple2.appledos.140")!).Where(p => p.Bytes > 0).ToList();
        var res = new System.Collections.Concurrent.ConcurrentDictionary<int, byte[]>();
        int weak = 0;
        // Only head 0 of the first 40 tracks is read. Tracks that were not captured or gave no
        // revolutions are simply left out.
        Parallel.For(0, 40, c =>
        {
            if (!src.Tracks.TryGetValue((c * step, 0), out var ft)) return;
            var revs = DefDisk.RevolutionsBits(ft, 4e-6, 0.2,
                new DefDisk.Options(2, 3, 0, 1, false, 0, 0, "auto", false, true, false, true, 0.05, 0.6, 0, null, false, null, false, false, false),
                2.5);
            if (revs.Count == 0) return;
            // Each revolution is decoded joined to itself, so a sector crossing the index is still
            // found, and the revolution with the most sectors minus missing wins. Tracks beyond
            // the plan take the first revolution and are kept only if analysis reports Apple-GCR.
            byte[] best = c < plan.Count
                ? revs.OrderByDescending(b => { var t = plan[Math.Min(c, plan.Count - 1)].NewCodec()!;
                    t.DecodeBits(b.Concat(b).ToArray()); return t.Sectors - t.Missing; }).First()
                : revs[0];
            if (c >= plan.Count && DiskXray.Analyze(ft, c, 0).Encoding != "Apple-GCR") return;
            var master = best.ToArray();
            // Differences in the other revolutions become weak bits in a copy of the chosen one.
            // The total only decides whether the note appears.
            Interlocked.Add(ref weak, WozImage.MarkWeak(master, revs.Where(x => x != best).ToList()));
            res[c] = master;
        });
        // Fewer than 20 decoded tracks means this is not an Apple II disk.
        if (res.Count < 20) throw new ConvException(Loc.Tr("keine Apple-II-Diskette"));
        return new(".woz", WozImage.Build(res, true, Creator), "Apple II", 0, weak > 0 ? Loc.Tr("mit Weak Bits") : "");
    }

    // ============================================================ Andere MFM-Abbilder nach HFE

    private static Output HfeFromSectors(byte[] img, string e)
    {
        // The source extension selects the format family. The first format in that family whose
        // geometry fits the image size is used.
        var pre = e switch { ".adf" => "amiga.", ".st" or ".msa" => "atarist.", ".d81" => "commodore.", _ => "ibm." };
        var f = MfmDisk.Formats.FirstOrDefault(x => x.Id.StartsWith(pre) && MfmWriter.CylsOf(x, img.Length) != null)
            ?? throw new InvalidDataException("Die Größe des Abbilds passt zu keinem bekannten Format.");
        var cyls = MfmWriter.CylsOf(f, img.Length)!.Value;
        // Spur auf die Bitzahl einer ganzen Umdrehung auffüllen
        int bits = (int)Math.Round(60.0 / f.Rpm / (f.CellUs * 1e-6));
        var tracks = new Dictionary<(int, int), (byte[], double, bool)>();
        for (int c = 0; c < cyls; c++)
            for (int h = 0; h < f.Heads; h++)
            {
                // Short tracks are padded with alternating cells after the last one until the
                // revolution is full. Tracks that are already long enough are kept as they are.
                var spur = MfmWriter.EncodeTrack(f, img, c, h).ToList();
                while (spur.Count < bits) spur.Add((byte)(spur[^1] == 0 ? 1 : 0));
                tracks[(c, h)] = (spur.ToArray(), 60.0 / f.Rpm, false);
            }
        return new(".hfe", HfeDisk.Build(tracks), f.Amiga ? "Amiga" : pre switch { "atarist." => "Atari ST", "commodore." => "C64", _ => "PC" });
    }

    private static Output HfeFromTracks(Source src, string path)
    {
        // GCR encodings are rejected outright, and an empty encoding reports that no format was
        // found.
        if (src.Encoding is "CBM-GCR" or "Apple-GCR" or "Macintosh-GCR")
            throw new ConvException(Loc.Tr("HFE eignet sich nur für MFM- und FM-Disketten"));
        if (src.Encoding == "") throw NoFormat();
        // Without a format, every cylinder and both heads are taken.
        var step = src.Format?.Step ?? 1;
        var heads = src.Format?.Heads ?? 2;
        var tracks = new Dictionary<(int, int), (byte[], double, bool)>();
        foreach (var t in TrackImage.Load(path))
        {
            // Skips empty tracks, tracks of 1000 bits or fewer, cylinders off the step grid, and
            // heads beyond the format.
            if (t.Empty || t.Bits is not { Length: > 1000 } b || t.Cyl % step != 0 || t.Head >= heads) continue;
            // The rate in kbps is cells per second divided by 2000. For example, 100000 bits in
            // 0.2 s gives 250.
            double kbps = b.Length / t.RevSeconds / 2000;
            // For example, a revolution of 0.166 s at 300 kbps gets 0.2 s, while 0.166 s at 500
            // kbps gets 1/6 s. Revolutions of 0.18 s or more always get 0.2 s.
            double revSeconds = t.RevSeconds < 0.18 && kbps > 270 && kbps < 330 ? 0.2  // 300-U/min-Laufwerk
                        : t.RevSeconds < 0.18 ? 1.0 / 6 : 0.2;              // 360-U/min-Laufwerk
            // The doubled flag is set below 180 kbps.
            tracks[(t.Cyl / step, t.Head)] = (b, revSeconds, kbps < 180);
        }
        if (tracks.Count == 0) throw NoFormat();
        // The system name comes from the detected format, or is empty when none was found.
        return new(".hfe", HfeDisk.Build(tracks), src.Format is { } f ? SeriesBackup.FormatName(f) : "");
    }

    // ============================================================ Ergebnis

    private sealed record Output(string Ext, byte[] Data, string System, int Missing = 0, string Note = "",
        bool Warn = false, ImageInfo? Info = null);

    // ============================================================ Spuren → Flux

    /// <summary>Spuren einer Flux-Aufnahme oder eines Spurabbilds samt erkanntem Format und
    /// Kodierung.</summary>
    private sealed class Source
    {
        /// <summary>
        /// Tracks are keyed by (cylinder, head). The constructor guarantees at least one entry.
        /// </summary>
        public readonly SortedDictionary<(int, int), FluxTrack> Tracks = new();
        public readonly SectorFormat? Format;
        public readonly string Encoding;
        /// <summary>
        /// True when the highest captured cylinder is below 45.
        /// </summary>
        public readonly bool Forty;

        public Source(string path, Action<double> progress, CancellationToken ct)
        {
            if (FluxImages.IsFluxFile(path))
            {
                // Flux files number tracks as 2·cylinder + head. Only tracks with at least two
                // index entries and some flux are kept.
                foreach (var (n, ft) in FluxImages.Read(path))
                    if (ft.Index.Count >= 2 && ft.Flux.Count > 0) Tracks[(n / 2, n % 2)] = ft;
            }
            else
                foreach (var t in TrackImage.Load(path))
                    if (!t.Empty) Tracks[(t.Cyl, t.Head)] = DiskXray.FromImage(t);
            if (Tracks.Count == 0) throw new InvalidDataException("Keine Spuren in der Datei.");
            ct.ThrowIfCancellationRequested();
            // Loading reports 10 %, and detection ends at 20 %, where the builders' 20–100 range
            // begins.
            progress(10);
            Forty = Tracks.Keys.Max(k => k.Item1) < 45;
            // Detection tries the geometry that matches the capture first, then the other one.
            Format = Find(Forty) ?? Find(!Forty);
            // Uses the probe cylinders for this geometry on both heads, limited to those actually
            // captured.
            var typische = (Forty ? SectorFormat.ProbeCyls40 : SectorFormat.ProbeCyls80)
                .SelectMany(c => new (int, int)[] { (c, 0), (c, 1) }).Where(Tracks.ContainsKey);
            // C64 and Apple formats fix the encoding. Otherwise, the encoding with the most
            // sectors across the probe tracks wins, or the encoding is empty if none is found.
            Encoding = Format?.C64 == true ? "CBM-GCR"
                : Format?.Id.StartsWith("apple2.") == true ? "Apple-GCR"
                : (typische.Select(k => DiskXray.Analyze(Tracks[k], k.Item1, k.Item2)).Where(x => x.Encoding != "")
                       .GroupBy(x => x.Encoding).OrderByDescending(g => g.Sum(x => x.SectorsTotal))
                       .FirstOrDefault()?.Key ?? "");
            progress(20);
        }

        /// <summary>
        /// Detection reads its tracks through Twice, the same way ToSectors does.
        /// </summary>
        private SectorFormat? Find(bool forty) => SectorFormat.Detect(Twice, forty, false);

        /// <summary>
        /// Returns the track unchanged when it is absent (null), has more than two index entries,
        /// or has its first index entry above 0. Otherwise the first revolution is duplicated. For
        /// example, intervals 3, 4, 5 with the index at 10 keep 3 and 4 (sum 7), add 3 + 3 = 6,
        /// then 4 again, giving 3, 4, 6, 4.
        /// </summary>
        public FluxTrack? Twice(int cyl, int head)
        {
            if (!Tracks.TryGetValue((cyl, head), out var t) || t.Index.Count > 2 || t.Index[0] != 0) return t;
            long il = t.Index[1], k = 0;
            var fl = new List<int>(t.Flux.Count);
            foreach (var f in t.Flux)
            {
                if (k + f > il) break;
                k += f; fl.Add(f);
            }
            // If no interval fits before the index, there is nothing to duplicate.
            if (fl.Count == 0) return t;
            var dd = new List<int>(fl) { fl[0] + (int)(il - k) };
            dd.AddRange(fl.Skip(1));  // Rest bis zum Index plus erstes Intervall, dann die Umdrehung noch einmal
            return new FluxTrack { Flux = dd, Index = [0, il, il], SampleFreq = t.SampleFreq };
        }
    }

    /// <summary>Dateibasierte Flux-Quelle (raw/scp) für den C64-Leser.</summary>
    private sealed class FluxFile(IReadOnlyDictionary<(int, int), FluxTrack> tracks) : IFluxDevice
    {
        /// <summary>
        /// Takes the sample rate from the first track; Source guarantees that one exists.
        /// </summary>
        public double SampleFreq => tracks.Values.First().SampleFreq;
        public void SelectDrive(string drive) { }
        /// <summary>
        /// The stored position is all that ReadTrack uses, and the revs argument is ignored.
        /// </summary>
        public void SeekTo(int cyl, int head = 0) => _at = (cyl, head);
        public void SetPin(int pin, bool high) { }
        public FluxTrack ReadTrack(int revs) => tracks.TryGetValue(_at, out var t) ? t : Blank;
        /// <summary>
        /// The device is read-only, so writing and erasing throw NotSupportedException.
        /// </summary>
        public void WriteTrack(System.Collections.Generic.IEnumerable<int> flux, bool terminateAtIndex = true, bool astableGaps = false) => throw new System.NotSupportedException();
        public void EraseTrack(double seconds = .25) => throw new System.NotSupportedException();
        public void EraseTrackHighFreq(double revolutionSeconds) => throw new System.NotSupportedException();
        public void MotorOff(string drive) { }
        public void Release() { }
        public void Dispose() { }
        private (int, int) _at;
        /// <summary>
        /// Returned for positions that were not captured: a single interval of 8000000 samples at
        /// 40 MHz, which is 0.2 s with no transitions, with the index at its end.
        /// </summary>
        private static readonly FluxTrack Blank = new() { Flux = [8_000_000], Index = [0, 8_000_000, 8_000_000], SampleFreq = 40_000_000 };
    }
}

/// <summary>
/// Skipped covers sources that do not fit the target and outputs that already exist. Warn means the
/// image was saved but with missing sectors or a flagged note.
/// </summary>
public enum ConvState { Ok, Warn, Failed, Skipped, Cancelled }
