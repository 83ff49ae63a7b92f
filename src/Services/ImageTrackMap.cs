/*
 * Builds a track-by-track picture of a disk image for the bar display. Build chooses a reader by
 * file extension, and each reader returns an ImageMap holding the cylinder and head count to draw,
 * whether tracks are numbered from one, a subtitle, and one TrackEvent per track with a state and
 * a detail text. Plain sector images are judged only by whether a track's bytes are all zero, in
 * Sectors. G64 tracks are judged by syncs, sector counts and density zone. IPF, HFE and SCP tracks
 * go through the same TrackAnalysis used for flux. The two records at the end carry an image's
 * size and checksums, and the result of matching it against a list of known images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RetroFluxer.Services;

// =====================================================================
//  Der Aufbau eines Abbilds – Spur für Spur – für die Balkenanzeige.
//
//  Nach dem Format richtet sich, was man sieht:
//    g64 / nib  – bitgenau, Prüfspuren ohne Sync, eigene Kodierung,
//                 abweichende Dichtezonen
//    d64 / d71  – aus der Dateilänge zusammengesetzt
//    woz        – bitgenau
//    atx / stx  – mit Sektorlage
//    ipf / hfe  – per Spuranalyse der entpackten Spuren
//    scp        – per TrackAnalysis
//    sonst      – Sektorabbilder nach dem erkannten Format
// =====================================================================

/// <summary>Spurenaufbau eines Abbilds für die Anzeige.</summary>
public sealed record ImageMap(int Cyls, int Heads, bool OneBased, string Subtitle, List<TrackEvent> Tracks);

/// <summary>Woraus sich der Spurenaufbau des Abbilds ergibt.</summary>
public static class ImageTrackMap
{
    /// <summary>
    /// Extension checks come first, and the guessed format is used only when none of them matches.
    /// Null is returned when nothing fits, and also when FromG64 cannot load the file, so callers
    /// must handle a null map.
    /// </summary>
    public static ImageMap Build(string path, string system, string capsDir)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var fmt = Profiles.GuessFormat(path);
        // .nbz files take the same G64 path as .g64 and .nib.
        if (ext is ".g64" or ".nib" or ".nbz")
            return FromG64(path);
        if (ext == ".d64")
            return FromD64(File.ReadAllBytes(path));
        if (ext == ".d71")
            return FromD71(File.ReadAllBytes(path));
        if (ext == ".woz")
            return FromWoz(path);
        if (ext == ".atx")
            return FromAtx(path);
        if (ext == ".stx")
            return FromStx(path);
        if (ext is ".ipf" or ".hfe")
            return FromTrackImage(path, system, capsDir);
        if (ext == ".scp")
            return FromScp(path, system);
        // A known MFM format whose image type MfmDisk supports wins over a disk definition for the
        // same format.
        var mfm = fmt != null ? MfmDisk.Get(fmt) : null;
        if (mfm != null && MfmDisk.SupportsImage(ext))
            return FromSectorImage(MfmDisk.LoadImage(path), mfm);
        if (fmt != null && DefDisk.Supports(fmt))
        {
            var def = DiskDefs.Get(fmt);
            // Files with a flux extension never use the definition path, and only .nsi files get
            // their second side read in reverse.
            if (def != null && !Profiles.IsFlux(ext))
                return FromDefImage(MfmDisk.LoadImage(path), def, ext == ".nsi");
        }
        return null;
    }

    /// <summary>Abbild nach einer Diskettendefinition, Spur für Spur
    /// nach dem Plan der Definition.</summary>
    private static ImageMap FromDefImage(byte[] img, DiskDef def, bool side1Reversed)
    {
        var list = new List<TrackEvent>();
        foreach (var st in DefDisk.PlanAll(def, false, side1Reversed))
        {
            // Planned tracks with no bytes are left out of the list entirely, so they show up as
            // gaps.
            if (st.Bytes <= 0)
                continue;
            // Without a sector layout the count assumes 256-byte sectors, for example 2560 bytes
            // gives 10.
            var secs = st.Layout?.Sectors.Count() ?? st.Bytes / 256;
            // A truncated file gets a Skipped entry with a reason, because slicing past the end of
            // the array would throw.
            if (st.Offset + st.Bytes > img.Length)
                list.Add(new TrackEvent(st.Cyl, st.Head, TrackState.Skipped,
                    "nicht im Abbild (Datei kürzer als das Format)"));
            else
                list.Add(Sectors(st.Cyl, st.Head, img.AsSpan(st.Offset, st.Bytes), secs));
        }
        // The head count is at least one, so a definition with zero heads still draws one row.
        return new ImageMap(def.Cyls, Math.Max(1, def.Heads), false, "Inhalt des Abbilds", list);
    }

    // ------------------------------------------------------------------
    //  Nach der Sektorlage (MFM-Disketten und -Abbilder)
    // ------------------------------------------------------------------

    private static string MfmSystem(string system) =>
        system == "amiga" ? "amiga" : system == "c64" ? "c64" : "atari";

    /// <summary>
    /// The state depends only on the bytes; secs is used only in the detail text.
    /// </summary>
    private static TrackEvent Sectors(int cyl, int head, ReadOnlySpan<byte> data, int secs)
    {
        // Nur Nullbytes statt Sektoren: diese Spur wird als leere Spur
        // formatiert (grau). Das gilt für jedes Sektorabbild: IMG/ADF/ST,
        // nach Definition (FromDefImage → Sectors()), D64 und D71.
        bool hasData = false;
        // hasData becomes true at the first non-zero byte, and an empty span counts as all zero, so
        // it is Skipped.
        foreach (var b in data)
            if (b != 0) { hasData = true; break; }
        if (!hasData)
            return new TrackEvent(cyl, head, TrackState.Skipped,
                "im Abbild leer (nur Nullbytes) – wird als leere Spur formatiert");
        return new TrackEvent(cyl, head, TrackState.Good, $"im Abbild: {secs} Sektoren mit Daten");
    }

    private static ImageMap FromSectorImage(byte[] img, MfmFormat f)
    {
        // If CylsOf gives no answer, the count is the number of whole cylinders in the file,
        // capped at the format's count. For example, 901120 bytes with 2 heads and 5632 bytes per
        // track gives 80.
        var cyls = MfmWriter.CylsOf(f, img.Length) ?? Math.Min(f.Cyls, img.Length / (f.Heads * f.TrackBytes));
        var list = new List<TrackEvent>();
        for (int c = 0; c < cyls; c++)
            for (int h = 0; h < f.Heads; h++)
            {
                var off = MfmDisk.ImageOffset(f, c, h);
                // Tracks past the end of the file are simply left out here and are not marked
                // Skipped.
                if (off + f.TrackBytes > img.Length)
                    continue;
                list.Add(Sectors(c, h, img.AsSpan(off, f.TrackBytes), f.Secs));
            }
        // At least the format's cylinder count is drawn, so a short image shows its missing tracks
        // as gaps.
        return new ImageMap(Math.Max(cyls, f.Cyls), f.Heads, false, "Inhalt des Abbilds", list);
    }

    // ------------------------------------------------------------------
    //  Aus der Dateilänge (D64, D71)
    // ------------------------------------------------------------------

    private static ImageMap FromD64(byte[] d)
    {
        // If TracksOf cannot work out a track count from the length, 35 tracks are assumed.
        var tracks = D64Gcr.TracksOf(d.Length) ?? 35;
        var list = new List<TrackEvent>();
        int off = 0;
        // Tracks are counted from 1, and each one takes StandardSectors(t) times 256 bytes. The
        // offset advances even for tracks that lie past the end, so later tracks are never read
        // from the wrong place.
        for (int t = 1; t <= tracks; t++)
        {
            int bytes = G64.StandardSectors(t) * 256;
            if (off + bytes <= d.Length)
                list.Add(Sectors(t - 1, 0, d.AsSpan(off, bytes), G64.StandardSectors(t)));
            off += bytes;
        }
        // OneBased is true, so the event for track t is stored at cylinder t-1.
        return new ImageMap(Math.Max(35, tracks), 1, true, "Inhalt des Abbilds (D64)", list);
    }

    /// <summary>D71: 35 Spuren vorn, 35 hinten, nachlaufend.</summary>
    private static ImageMap FromD71(byte[] d)
    {
        var list = new List<TrackEvent>();
        for (int head = 0; head < 2; head++)
        {
            // The second side starts at a fixed offset of 683 × 256 = 174848 bytes, and each side
            // is then read with the same zone layout.
            int off = head * 683 * 256;
            for (int t = 1; t <= 35; t++)
            {
                int bytes = G64.StandardSectors(t) * 256;
                if (off + bytes <= d.Length)
                    list.Add(Sectors(t - 1, head, d.AsSpan(off, bytes), G64.StandardSectors(t)));
                off += bytes;
            }
        }
        return new ImageMap(35, 2, true, "Inhalt des Abbilds (D71, Rückseite = Spuren 36–70)", list);
    }

    // ------------------------------------------------------------------
    //  Bitgenaue Bilder
    // ------------------------------------------------------------------

    private static ImageMap FromWoz(string path)
    {
        var (_, tracks) = WozImage.Read(File.ReadAllBytes(path));
        // byTrack maps a track number to the number of standard sectors found on it.
        var byTrack = WozImage.Sectors(tracks).Item2;
        var list = new List<TrackEvent>();
        foreach (var (tno, bits) in tracks)
        {
            // A track missing from byTrack gives 0 and is shown as its own format.
            var n = byTrack.GetValueOrDefault(tno);
            // Only exactly 16 sectors counts as Good; any other count, including more than 16, is
            // Protected.
            list.Add(n switch
            {
                16 => new TrackEvent(tno, 0, TrackState.Good, $"DOS 3.3/ProDOS · 16 Sektoren · {bits.Length:N0} Bit"),
                _ => new TrackEvent(tno, 0, TrackState.Protected,
                    (n > 0 ? $"nur {n}/16 Standard-Sektoren" : "eigenes Format") + $" · {bits.Length:N0} Bit"),
            });
        }
        // The map always spans 35 cylinders, whatever tracks the file holds.
        return new ImageMap(35, 1, false, "Inhalt des Abbilds (WOZ, bitgenau)", list);
    }

    /// <summary>ATX nach Spurstelle und Sektoranzahl.</summary>
    private static ImageMap FromAtx(string path)
    {
        var disk = AtxImage.Parse(File.ReadAllBytes(path));
        var list = new List<TrackEvent>();
        foreach (var track in disk.Tracks.Values)
        {
            // A track with no sectors is Empty whatever Describe reports; otherwise Describe's
            // clean flag chooses between Good and Protected.
            var (clean, detail) = AtxImage.Describe(track, disk.SectorsPerTrack);
            list.Add(new TrackEvent(track.Number, 0,
                track.Sectors.Count == 0 ? TrackState.Empty : clean ? TrackState.Good : TrackState.Protected,
                track.Sectors.Count == 0 ? "keine Sektoren" : detail));
        }
        return new ImageMap(40, 1, false, "Inhalt des Abbilds (ATX, mit Sektorlage)", list);
    }

    /// <summary>STX nach Spurstelle und Sektoranzahl.</summary>
    private static ImageMap FromStx(string path)
    {
        var disk = StxImage.Parse(File.ReadAllBytes(path));
        var list = new List<TrackEvent>();
        // Tracks whose head number is not below the image's head count are dropped.
        foreach (var track in disk.Tracks.Where(t => t.Head < disk.Heads))
        {
            var (standard, detail) = StxImage.Describe(track);
            list.Add(new TrackEvent(track.Cyl, track.Head,
                track.Sectors.Count == 0 ? TrackState.Empty : standard ? TrackState.Good : TrackState.Protected,
                track.Sectors.Count == 0 ? "keine Sektoren" : detail));
        }
        // At least 80 cylinders are drawn, or more if the image has more.
        return new ImageMap(Math.Max(80, disk.Cyls), disk.Heads, false, "Inhalt des Abbilds (STX, mit Sektorlage)", list);
    }

    /// <summary>G64 spurgenau, nur die vollen Spuren bis 42: leer, CBM-DOS
    /// vollständig oder Sonderspur mit Grund. Fehlende Sektoren auf einer als
    /// beschädigt vermerkten Spur gelten als Fehler.</summary>
    private static ImageMap FromG64(string path)
    {
        var g = G64.Load(path);
        if (g is null)
            return null;
        // If there is no damaged list, no track can become Error.
        var damaged = ImageInfo.Load(path)?.DamagedTracks;
        var list = new List<TrackEvent>();
        // Only even indexes, meaning full tracks, up to track 42 are shown, in index order, with
        // cylinder = Index / 2.
        foreach (var t in g.Tracks.Where(t => t.Index % 2 == 0 && t.Number <= 42).OrderBy(t => t.Index))
        {
            var cyl = t.Index / 2;
            // A track is empty when it has no bytes, or has neither kind of sync and is not listed
            // as a track without sync.
            if (t.Bytes == 0 || (t.Syncs == 0 && t.RawSyncs == 0 && !g.SynclessTracks.Contains(t.Index)))
                list.Add(new TrackEvent(cyl, 0, TrackState.Skipped, "im Abbild leer"));
            else if (t.Expected > 0 && t.SectorsOk == t.Expected && t.Speed == G64.StandardSpeed(cyl + 1))
                list.Add(new TrackEvent(cyl, 0, TrackState.Good, $"CBM-DOS {t.SectorsOk}/{t.Expected} Sektoren"));
            else
            {
                var bits = new List<string>();
                // At most one reason about sync or sectors is added. A speed mismatch adds its own
                // reason, and if no reason applies the text falls back to "Sonderspur".
                if (g.SynclessTracks.Contains(t.Index))
                    bits.Add("Spur ohne Sync (Prüfspur)");
                else if (t.SectorsOk == 0)
                    bits.Add("eigene Kodierung");
                else if (t.SectorsOk < t.Expected)
                    bits.Add($"nur {t.SectorsOk}/{t.Expected} Sektoren");
                if (t.Speed != G64.StandardSpeed(cyl + 1))
                    bits.Add($"Dichtezone {t.Speed} statt {G64.StandardSpeed(cyl + 1)}");
                // Example: cylinder 17 (track 18) with 15 of 19 sectors is bad. It becomes Error
                // only if the damaged list contains 18; the good-sector count is passed on, and -1
                // is used otherwise.
                var bad = cyl is < 35 && t.SectorsOk > 0 && t.SectorsOk < t.Expected;
                list.Add(new TrackEvent(cyl, 0,
                    bad && damaged?.Contains(cyl + 1) == true ? TrackState.Error : TrackState.Protected,
                    string.Join(" · ", bits.DefaultIfEmpty("Sonderspur")), bad ? t.SectorsOk : -1));
            }
        }
        // The width follows the highest cylinder listed, with at least 35 cylinders drawn.
        var cyls = list.Count == 0 ? 35 : list.Max(e => e.Cyl) + 1;
        return new ImageMap(Math.Max(35, cyls), 1, true, "Inhalt des Abbilds (Bitstrom)", list);
    }

    // ------------------------------------------------------------------
    //  Entpackte Spuren (IPF, HFE)
    // ------------------------------------------------------------------

    private static ImageMap FromTrackImage(string path, string system, string capsDir)
    {
        // Die Spuren werden wie bei Flux geprüft; für den C64 gilt dabei
        // die Amiga-Auswertung.
        var tracks = TrackImage.Load(path, capsDir, 83);
        // C64 is evaluated as Amiga and Amiga stays Amiga; every other system maps to atari.
        var sys = MfmSystem(system) == "c64" ? "amiga" : MfmSystem(system);
        var list = new List<TrackEvent>();
        foreach (var t in tracks)
        {
            if (t.Empty)
            {
                list.Add(new TrackEvent(t.Cyl, t.Head, TrackState.Skipped, "im Abbild leer"));
                continue;
            }
            // Three revolutions at a 72 MHz sample rate are built for the analysis.
            var flux = t.RepeatedTicks(3, 72e6);
            // Indexabstand aus der Umdrehungszeit, drei gleiche Umläufe.
            var fs = (long)Math.Round(t.RevSeconds * 72e6);
            var r = TrackAnalysis.Mfm(new FluxTrack { Flux = flux, Index = [ 0L, fs, fs, fs ],
                SampleFreq = 72e6 }, t.Cyl, t.Head, sys);
            var state = r.State;
            var detail = r.Detail;
            // Weak bits force Protected whatever the analysis said, and the total count of weak
            // bits is added to the text.
            if (t.Weak)
            {
                state = TrackState.Protected;
                detail += $" · Weak Bits ({t.WeakAreas.Sum(w => w.Item2)} Bit)";
            }
            list.Add(new TrackEvent(t.Cyl, t.Head, state, detail));
        }
        // At least 80 cylinders are drawn. The head count follows the highest head seen, so a file
        // with only head 0 gives one row, and an empty list gives 2.
        var cyls = list.Count == 0 ? 80 : Math.Max(80, list.Max(e => e.Cyl) + 1);
        var heads = list.Count == 0 ? 2 : list.Max(e => e.Head) + 1;
        return new ImageMap(cyls, heads, false, "Inhalt des Abbilds (Spuranalyse)", list);
    }

    /// <summary>SCP spurweise geprüft – dasselbe Ergebnis, das eine Flux-Prüfung
    /// gebracht hätte.</summary>
    private static ImageMap FromScp(string path, string system)
    {
        var sys = MfmSystem(system);
        var reports = TrackAnalysis.AnalyzeScp(path, sys, null);
        List<TrackEvent> list = reports.Select(r => new TrackEvent(r.Cyl, r.Head, r.State, r.Detail)).ToList();
        // For C64 the map has one head, one-based track numbers and at least 35 cylinders; for
        // other systems it uses the same sizing as the IPF/HFE path.
        if (sys == "c64")
        {
            var cyls = Math.Max(35, list.Count == 0 ? 35 : list.Max(e => e.Cyl) + 1);
            return new ImageMap(cyls, 1, true, "Inhalt des Abbilds (Spuranalyse)", list);
        }
        var cyls2 = list.Count == 0 ? 80 : Math.Max(80, list.Max(e => e.Cyl) + 1);
        var heads = list.Count == 0 ? 2 : list.Max(e => e.Head) + 1;
        return new ImageMap(cyls2, heads, false, "Inhalt des Abbilds (Spuranalyse)", list);
    }
}

/// <summary>Größe und Prüfsummen eines Abbilds.</summary>
public readonly record struct ImageSum(long Size, uint Crc, string Sha1, string Variant);

/// <summary>Ergebnis des Abgleichs mit einer Liste bekannter Abbilder.</summary>
public sealed record KnownMatch(KnownState State, string Name = "", string List = "", string Detail = "")
{
    /// <summary>
    /// Each state text goes through Loc.Tr, and any value other than the three named states reads
    /// as "unbekannt".
    /// </summary>
    public static string StateText(KnownState s) => s switch
    {
        KnownState.Good => Loc.Tr("bekannt und fehlerfrei"),
        KnownState.Faulty => Loc.Tr("bekannt, aber fehlerhaft"),
        KnownState.Different => Loc.Tr("abweichend"),
        _ => Loc.Tr("unbekannt"),
    };
}
