/*
 * Turns a disk image file into an ImageMap: a grid size, a one-based flag for Commodore track
 * numbering, and one TrackEvent per track rated Good, Skipped, Protected or Bad, with a German
 * detail text. Build picks the reader from the file extension, then from the guessed format. Each
 * reader walks the image's tracks in its own way. Each one sizes the grid to at least a nominal
 * cylinder count, so tracks the file lacks show as gaps.
 */
using System.IO;

namespace RetroFluxer.Services;

/// <summary>Track grid built from an image file: what is actually on the disk.</summary>
public sealed record ImageMap(int Cyls, int Heads, bool OneBased, string Subtitle, List<TrackEvent> Tracks);

/// <summary>
/// Building a <see cref="ImageMap"/> grid from an image file: what is actually on the
/// disk. Sectorized images per <see cref="MfmDisk"/>, bit-exact containers per
/// <see cref="G64"/>/<see cref="WozImage"/>/<see cref="AtxImage"/>, everything else spun
/// through <see cref="TrackAnalysis"/>.
/// </summary>
public static class ImageTrackMap
{
    /// <summary>All images that can be mapped; null for unknown formats.</summary>
    public static ImageMap? Build(string path, string? system, string? capsDir)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var fmt = Profiles.GuessFormat(path);
        // Container extensions are checked before fmt is used, so a guessed format never overrides
        // them; fmt only matters for the sector-image fallbacks below.
        if (ext is ".g64" or ".nib" or ".nbz") return FromG64(path);
        if (ext == ".d64") return FromD64(File.ReadAllBytes(path));
        if (ext == ".d71") return FromD71(File.ReadAllBytes(path));
        if (ext == ".woz") return FromWoz(path);
        if (ext == ".atx") return FromAtx(path);
        if (ext is ".ipf" or ".hfe") return FromTrackImage(path, system, capsDir);
        if (ext == ".scp") return FromScp(path, system);
        // Fallback order: first an MFM layout for the guessed format with a supported plain-image
        // extension, then a DefDisk definition for non-flux extensions; anything else yields null.
        var mfm = fmt is null ? null : MfmDisk.Get(fmt);
        if (mfm is not null && MfmDisk.SupportsImage(ext)) return FromSectorImage(MfmDisk.LoadImage(path), mfm);
        if (fmt is not null && DefDisk.Supports(fmt) && DiskDefs.Get(fmt) is { } d && !Profiles.IsFlux(ext))
            return FromDefImage(MfmDisk.LoadImage(path), d, ext == ".nsi");
        return null;
    }

    /// <summary>Image from a DefDisk definition.</summary>
    static ImageMap FromDefImage(byte[] img, DiskDef def, bool side1Reversed)
    {
        var tracks = new List<TrackEvent>();
        foreach (var pt in DefDisk.PlanAll(def, false, side1Reversed))
        {
            // Planned tracks without bytes get no entry at all, not even a Skipped one.
            if (pt.Bytes <= 0) continue;
            // Without a layout the count assumes 256-byte sectors, e.g. 4608 bytes gives 18.
            var secs = pt.Layout?.Sectors.Count() ?? pt.Bytes / 256;
            // Files shorter than the definition list the missing tracks as Skipped instead of
            // letting AsSpan throw.
            if (pt.Offset + pt.Bytes <= img.Length)
                tracks.Add(Sectors(pt.Cyl, pt.Head, img.AsSpan(pt.Offset, pt.Bytes), secs));
            else
                tracks.Add(new TrackEvent(pt.Cyl, pt.Head, TrackState.Skipped,
                    "nicht im Abbild (Datei kürzer als das Format)"));
        }
        // A definition with zero heads still gets a one-row grid.
        return new ImageMap(def.Cyls, Math.Max(1, def.Heads), false, "Inhalt des Abbilds", tracks);
    }

    /// <summary>
    /// Null or any other system name falls back to "atari".
    /// </summary>
    static string MfmSystem(string? system) => system == "amiga" ? "amiga" : system == "c64" ? "c64" : "atari";

    /// <summary>
    /// Rates a track only on whether any byte is non-zero; secs is used just for the text.
    /// </summary>
    static TrackEvent Sectors(int cyl, int head, ReadOnlySpan<byte> data, int secs)
    {
        bool any = false;
        foreach (var b in data)
            if (b != 0) { any = true; break; }
        return any
            ? new TrackEvent(cyl, head, TrackState.Good,
                $"im Abbild: {secs} Sektoren mit Daten")
            : new TrackEvent(cyl, head, TrackState.Skipped,
                "im Abbild leer (nur Nullbytes) – wird als leere Spur formatiert");
    }

    /// <summary>Sectorized images with an MFM layout.</summary>
    static ImageMap FromSectorImage(byte[] img, MfmFormat f)
    {
        // Uses the cylinder count MfmWriter derives from the file size; failing that, the number
        // of whole tracks that fit, capped at the format. For example, 737280 bytes with 2 heads
        // of 4608 bytes gives 80.
        int cyls = MfmWriter.CylsOf(f, img.Length) ?? Math.Min(f.Cyls, img.Length / (f.Heads * f.TrackBytes));
        var tracks = new List<TrackEvent>();
        for (int c = 0; c < cyls; c++)
            for (int h = 0; h < f.Heads; h++)
            {
                var o = MfmDisk.ImageOffset(f, c, h);
                // Guards against images shorter than the computed cylinder count covers.
                if (o + f.TrackBytes <= img.Length)
                    tracks.Add(Sectors(c, h, img.AsSpan(o, f.TrackBytes), f.Secs));
            }
        // The grid keeps the format's full cylinder count even when the image has fewer.
        return new ImageMap(Math.Max(cyls, f.Cyls), f.Heads, false,
            "Inhalt des Abbilds", tracks);
    }

    static ImageMap FromD64(byte[] d)
    {
        // The track count comes from the file size, 35 if the size is not recognised.
        int cn = D64Gcr.TracksOf(d.Length) ?? 35;
        var tracks = new List<TrackEvent>();
        int off = 0;
        // D64 tracks count from 1 and are stored as cylinder t-1. Their size follows the per-track
        // sector count, so offsets accumulate track by track.
        for (int t = 1; t <= cn; t++)
        {
            int n = G64.StandardSectors(t) * 256;
            if (off + n <= d.Length) tracks.Add(Sectors(t - 1, 0, d.AsSpan(off, n), G64.StandardSectors(t)));
            off += n;
        }
        return new ImageMap(Math.Max(35, cn), 1, true, "Inhalt des Abbilds (D64)", tracks);
    }

    static ImageMap FromD71(byte[] d)
    {
        var tracks = new List<TrackEvent>();
        for (int side = 0; side < 2; side++)
        {
            // Each side restarts at a fixed offset: side 1 begins at 174848 bytes (683 sectors of
            // 256), independent of where side 0's loop ended.
            int off = side * 174848;
            for (int t = 1; t <= 35; t++)
            {
                int n = G64.StandardSectors(t) * 256;
                if (off + n <= d.Length) tracks.Add(Sectors(t - 1, side, d.AsSpan(off, n), G64.StandardSectors(t)));
                off += n;
            }
        }
        return new ImageMap(35, 2, true, "Inhalt des Abbilds (D71, Rückseite = Spuren 36–70)", tracks);
    }

    /// <summary>WOZ: only the bitstreams actually present, rated by sector count.</summary>
    static ImageMap FromWoz(string path)
    {
        // Only tracks present in the file are listed; a track index missing from counts reads as 0
        // sectors.
        var (_, trackData) = WozImage.Read(File.ReadAllBytes(path));
        var (_, counts) = WozImage.Sectors(trackData);
        var tracks = new List<TrackEvent>();
        foreach (var (ti, bits) in trackData)
        {
            int n = counts.GetValueOrDefault(ti);
            // Exactly 16 decoded sectors is Good; any other count, including 0, is Protected.
            tracks.Add(n == 16
                ? new TrackEvent(ti, 0, TrackState.Good, $"DOS 3.3/ProDOS · 16 Sektoren · {bits.Length:N0} Bit")
                : new TrackEvent(ti, 0, TrackState.Protected,
                    (n > 0 ? $"nur {n}/16 Standard-Sektoren" : "eigenes Format") + $" · {bits.Length:N0} Bit"));
        }
        return new ImageMap(35, 1, false, "Inhalt des Abbilds (WOZ, bitgenau)", tracks);
    }

    /// <summary>ATX: per-track description of the sector layout.</summary>
    static ImageMap FromAtx(string path)
    {
        var disk = AtxImage.Parse(File.ReadAllBytes(path));
        var tracks = new List<TrackEvent>();
        foreach (var track in disk.Tracks.Values)
        {
            // A track without sectors is Skipped whatever Describe returns.
            var (std, detail) = AtxImage.Describe(track, disk.SectorsPerTrack);
            tracks.Add(new TrackEvent(track.Number, 0,
                track.Sectors.Count == 0 ? TrackState.Skipped : std ? TrackState.Good : TrackState.Protected,
                track.Sectors.Count == 0 ? "keine Sektoren" : detail));
        }
        return new ImageMap(40, 1, false, "Inhalt des Abbilds (ATX, mit Sektorlage)", tracks);
    }

    /// <summary>
    /// G64: per-track analysis from the actual bit streams (not just sector counts) –
    /// tracks with fewer good sectors than expected carry the good sector count, and
    /// those listed in DamagedTracks (from the image info for the same path) are
    /// marked bad.
    /// </summary>
    static ImageMap? FromG64(string path)
    {
        var g = G64.Load(path);
        if (g is null) return null;
        var damaged = ImageInfo.Load(path)?.DamagedTracks;
        var tracks = new List<TrackEvent>();
        // Only even indices with Number up to 42 are used, and cyl = Index / 2, so odd indices
        // never get their own row.
        foreach (var t in g.Tracks.Where(t => t.Index % 2 == 0 && t.Number <= 42.0).OrderBy(t => t.Index))
        {
            int cyl = t.Index / 2;
            // A track is empty when it has no bytes, or no syncs of either kind, unless the image
            // marks it as syncless.
            if (t.Bytes == 0 || (t.Syncs == 0 && t.RawSyncs == 0 && !g.SynclessTracks.Contains(t.Index)))
            { tracks.Add(new TrackEvent(cyl, 0, TrackState.Skipped, "im Abbild leer")); continue; }
            // Good requires every expected sector and the standard speed for the one-based track
            // cyl+1.
            if (t.Expected > 0 && t.SectorsOk == t.Expected && t.Speed == G64.StandardSpeed(cyl + 1))
            { tracks.Add(new TrackEvent(cyl, 0, TrackState.Good, $"CBM-DOS {t.SectorsOk}/{t.Expected} Sektoren")); continue; }
            var issues = new List<string>();
            if (g.SynclessTracks.Contains(t.Index)) issues.Add("Spur ohne Sync (Prüfspur)");
            else if (t.SectorsOk == 0) issues.Add("eigene Kodierung");
            else if (t.SectorsOk < t.Expected) issues.Add($"nur {t.SectorsOk}/{t.Expected} Sektoren");
            if (t.Speed != G64.StandardSpeed(cyl + 1)) issues.Add($"Dichtezone {t.Speed} statt {G64.StandardSpeed(cyl + 1)}");
            // Bad needs a partial sector count below cylinder 35 plus a listing in DamagedTracks.
            // For example, 19 of 21 sectors on listed track 18 gives Bad with 19; otherwise -1 is
            // passed.
            bool dmg = cyl < 35 && t.SectorsOk > 0 && t.SectorsOk < t.Expected;
            tracks.Add(new TrackEvent(cyl, 0, dmg && damaged?.Contains(cyl + 1) == true ? TrackState.Bad : TrackState.Protected,
                string.Join(" · ", issues.DefaultIfEmpty("Sonderspur")), dmg ? t.SectorsOk : -1));
        }
        // The grid covers the highest cylinder found, but never fewer than 35.
        int cyls = tracks.Count == 0 ? 35 : tracks.Max(e => e.Cyl) + 1;
        return new ImageMap(Math.Max(35, cyls), 1, true, "Inhalt des Abbilds (Bitstrom)", tracks);
    }

    /// <summary>IPF/HFE: complete spin-through; weak bits are added as protection.</summary>
    static ImageMap FromTrackImage(string path, string? system, string? capsDir)
    {
        var tis = TrackImage.Load(path, capsDir, 83);
        // C64 images are analysed with the amiga setting; other systems pass through MfmSystem.
        var sys = MfmSystem(system) == "c64" ? "amiga" : MfmSystem(system);
        var tracks = new List<TrackEvent>();
        foreach (var ti in tis)
        {
            if (ti.Empty) { tracks.Add(new TrackEvent(ti.Cyl, ti.Head, TrackState.Skipped, "im Abbild leer")); continue; }
            // The track is repeated three times as ticks at 72 MHz, and the revolution length is
            // converted with the same rate so the index positions line up.
            var ticks = ti.RepeatedTicks(3, 72_000_000.0);
            long rev = (long)Math.Round(ti.RevSeconds * 72_000_000.0);
            var r = TrackAnalysis.Mfm(new FluxTrack { Flux = ticks,
                Index = [0L, rev, rev, rev], SampleFreq = 72_000_000.0 }, ti.Cyl, ti.Head, sys);
            var state = r.State;
            var detail = r.Detail;
            // Weak bits override the analyser's state with Protected and append the summed second
            // tuple values as the bit count.
            if (ti.Weak) { state = TrackState.Protected; detail += $" · Weak Bits ({ti.WeakAreas.Sum(w => w.Item2)} Bit)"; }
            tracks.Add(new TrackEvent(ti.Cyl, ti.Head, state, detail));
        }
        // At least 80 cylinders; heads come from the highest head seen, or 2 when nothing was
        // found.
        int culs = tracks.Count == 0 ? 80 : Math.Max(80, tracks.Max(e => e.Cyl) + 1);
        int heads = tracks.Count == 0 ? 2 : tracks.Max(e => e.Head) + 1;
        return new ImageMap(culs, heads, false, "Inhalt des Abbilds (Spuranalyse)", tracks);
    }

    static ImageMap FromScp(string path, string? system)
    {
        var sys = MfmSystem(system);
        var tracks = TrackAnalysis.AnalyzeScp(path, sys, null).Select(r => new TrackEvent(r.Cyl, r.Head, r.State, r.Detail)).ToList();
        // C64 gets a single-head, one-based grid of at least 35 cylinders; every other system uses
        // the 80-cylinder MFM grid.
        if (sys == "c64")
            return new ImageMap(Math.Max(35, tracks.Count == 0 ? 35 : tracks.Max(e => e.Cyl) + 1), 1, true, "Inhalt des Abbilds (Spuranalyse)", tracks);
        int culs = tracks.Count == 0 ? 80 : Math.Max(80, tracks.Max(e => e.Cyl) + 1);
        int heads = tracks.Count == 0 ? 2 : tracks.Max(e => e.Head) + 1;
        return new ImageMap(culs, heads, false, "Inhalt des Abbilds (Spuranalyse)", tracks);
    }
}
