/*
 * Turns disk read results into a ProtectionReport with a level, headline, reason, description,
 * list of notable tracks and a copy recommendation. FromC64 works on a G64 bitstream. A scheme
 * found by the G64 detector takes precedence, and a scan of the sector image runs only when that
 * detector returns nothing. Per-track findings come from the read result when one is given,
 * otherwise from the G64's own track list. FromAnalysis works on flux track reports for the other
 * systems, may strip a widespread sector-header note from the caller's report objects, and chooses
 * features per system. Level 2 means a named scheme, 1 a non-standard format without one, and 0
 * neither.
 */
using System.Linq;
using RetroFluxer;

namespace RetroFluxer.Services;

/// <summary>
/// Erkennt Kopierschutz an den gelesenen Daten und schlägt ein passendes Abbildformat vor.
/// </summary>
public static class ProtectionCheck
{
    /// <summary>Commodore: das D64-Sektorabbild sieht nur die Standardspuren.</summary>
    public static ProtectionReport FromC64(G64 g, C64ReadResult? res)
    {
        var a = new ProtectionReport { System = "c64" };
        // The sector-image scan only runs when DetectG64 returns null. Any exception from ToD64 or
        // from Scan leaves scan null, so the report falls back to the feature list.
        var det = CopyProtections.DetectG64(g);
        C64ProtectionScan.Result? scan = null;
        if (det == null)
        {
            try { scan = C64ProtectionScan.Scan(g.ToD64(out _)); }
            catch { }
        }
        // Features alone decide Level 1 when neither detector names a scheme.
        a.Features = g.Findings();
        // Jede auffällige G64-Spur einzeln listen – nicht nur im Protection-Lauf.
        if (res != null)
        {
            // Keys are zero-based half-track numbers, and ordering by key lists the tracks in disk
            // order.
            foreach (var (halftrack, t) in res.Tracks.OrderBy(k => k.Key))
            {
                if (!t.HasData) continue;
                var cyl = halftrack / 2.0;
                // cyl is halftrack / 2.0, so key 70 gives 35.0 and every key from 70 upward counts
                // as an extra track.
                var extended = cyl >= 35;
                bool odd = halftrack % 2 == 1;
                // An extra track is flagged only when it carries DOS syncs. A standard track is
                // flagged for a raw format, missing syncs, any weak byte, an odd half-track, or
                // fewer good sectors than expected.
                bool suspicious = extended
                    ? t.Info != null && t.Info.Syncs > 0   // Zusatzspur mit DOS-Signatur
                    : (t.RawFormat || t.NoSync || t.WeakBytes > 0 || odd
                       || (t.Info != null && t.Info.Expected > 0 && t.Info.SectorsOk < t.Info.Expected));
                if (!suspicious) continue;
                // Key 5 is odd and gives "Halbspur 3.5" in the current culture's number format.
                // Key 4 gives "Spur 3" through integer division.
                string name = odd ? $"Halbspur {1 + halftrack / 2.0:0.0}" : $"Spur {halftrack / 2 + 1}";
                // The first matching case wins: raw format, then missing syncs, then the DOS
                // sector count, and otherwise the generic label.
                string detail = t.RawFormat ? "eigene Kodierung"
                            : t.NoSync ? "ohne Syncs"
                            : t.Info != null && t.Info.Expected > 0 ? $"{t.Info.SectorsOk}/{t.Info.Expected} DOS-Sektoren"
                            : "Sonderformat";
                // The weak-byte count and any note are appended to whichever detail was chosen.
                if (t.WeakBytes > 0) detail += $" · {t.WeakBytes} Byte Weak Bits";
                if (t.Note.Length > 0) detail += " · " + t.Note;
                a.Tracks.Add((name, detail));
            }
        }
        else foreach (var t in g.Tracks.Where(t => t.Index % 2 == 0 && (t.Syncs > 0 || t.RawSyncs > 0)))
        {
            // leere und übersprungene Spuren nicht nennen
            bool suspicious = t.Number <= 35
                ? t.SectorsOk < t.Expected || g.SynclessTracks.Contains(t.Index)
                : t.Syncs > 0;   // Zusatzspuren: nur mit DOS-Signaturen
            // Without a read result, only even-indexed G64 tracks with syncs are checked. Tracks
            // up to number 35 are flagged for missing sectors or for being in SynclessTracks, and
            // higher tracks only for DOS syncs.
            if (!suspicious) continue;
            // A track with no good sector but raw syncs is shown by its sync count. For example, 0
            // good sectors and 12 raw syncs gives "eigenes Format (12 Syncs)". Otherwise it shows
            // good/expected sectors.
            a.Tracks.Add(($"Spur {t.Number:0}", t.SectorsOk == 0 && t.RawSyncs > 0
                ? $"eigenes Format ({t.RawSyncs} Syncs)"
                : $"{t.SectorsOk}/{t.Expected} DOS-Sektoren"));
        }
        // The detector's result wins over the scan's.
        var prot = det?.Protection ?? scan?.Protection;
        if (prot != null)
        {
            // When det is null, prot came from scan, so scan is non-null on this path.
            a.Level = 2; a.ProtectionId = prot.Id; a.Headline = prot.Name; a.Reason = det?.Reason ?? scan!.Reason; a.Description = prot.Description;
            // Schemes whose Support is "erkannt" get an extra line saying the written copy has not
            // yet been tried.
            a.Recommendation = "RAW Kopie (BruteFluxReader, G64 mit Index-Lage)"
                + " – " + "überträgt Weak Bits, Schlüssel- und Prüfspuren, Dichte je Spur und die Lage jeder Spur zum Indexloch."
                + " Eine normale Kopie (D64) läuft nicht."
                + (prot.Support == "erkannt" ? "\nHinweis: Dieses Verfahren wird bitgenau gesichert; ob die geschriebene Kopie läuft, ist noch nicht erprobt." : "");
        }
        else if (a.Features.Count > 0)
        {
            a.Level = 1; a.Headline = "Sonderformat – kein bekanntes Schutzverfahren"; a.Reason = string.Join(" · ", a.Features);
            a.Description = "Die Diskette weicht vom Standard-DOS ab. Welches Schutzverfahren dahintersteckt, lässt sich am Bitstrom nicht eindeutig sagen.";
            a.Recommendation = "RAW Kopie (BruteFluxReader, G64)" + " – " + "die Auffälligkeiten werden bitgenau übertragen." + " " + "Für die Sammlung als G64 speichern.";
        }
        else
        {
            a.Level = 0; a.Headline = "Kein Kopierschutz erkennbar";
            a.Description = "Alle Spuren sind Standard-DOS ohne Auffälligkeiten.";
            a.Recommendation = "Normale Kopie (D64) genügt.";
        }
        return a;
    }

    /// <summary>
    /// Features are built from all reports, including half-tracks, while detection uses whole
    /// tracks only. The filtered list holds the caller's TrackReport objects, so removing notes and
    /// setting Standard below changes them for the caller. For example, with 50 formatted tracks of
    /// which 30 carry "Sektorköpfe melden", 60 &gt; 50, so the note is removed and each of those
    /// tracks becomes standard unless another note remains.
    /// </summary>
    public static ProtectionReport FromAnalysis(IReadOnlyCollection<TrackReport> reps, string system)
    {
        var a = new ProtectionReport { System = system };
        var allReps = reps;
        // Nur Ganzspuren zählen – Halbspuren haben kein eigenes Format
        reps = reps.Where(t => !t.Name.StartsWith("Halbspur")).ToList();
        // Hängt immer nur von den Daten ab, nicht von der Einlesereihenfolge
        if (reps.Count(t => t.Notes.Any(n => n.StartsWith("Sektorköpfe melden"))) * 2 > reps.Count(t => !t.Unformatted))
            foreach (var t in reps.Where(t => t.Notes.RemoveAll(n => n.StartsWith("Sektorköpfe melden")) > 0))
                t.Standard = t.Notes.Count == 0;   // andere Auffälligkeit hebt den Lauf hervor
        // This is the cylinder-0, head-1 check. On non-Atari systems it names the specific scheme
        // instead of generic density zones.
        var rob = reps.Any(t => t.Cyl == 0 && t.Head == 1 && (t.Zones.Count > 0
            || t.Notes.Any(n => n.StartsWith("Dichte"))));
        var zones = reps.Where(t => t.Zones.Count > 0 || t.Notes.Any(n => n.StartsWith("Dichte"))).ToList();
        var longT = reps.Where(t => t.Notes.Any(n => n.StartsWith("lange Spur"))).ToList();
        var weakT = reps.Where(t => t.Notes.Any(n => n.StartsWith("Weak"))).ToList();
        // Formatted non-standard tracks only matter for Level 1, and only when they make up more
        // than half of the whole tracks.
        var odd = reps.Where(t => !t.Unformatted && !t.Standard).ToList();
        a.Features = TrackAnalysis.Summary(allReps, system);
        // Anomalous tracks are listed whatever level is finally chosen.
        foreach (var t in reps.Where(t => t.Anomalous)) a.Tracks.Add((t.Name, t.Detail));
        var feats = new List<string>();
        bool atari = system == "atari";
        // The "Sektor" prefix also matches "Sektorköpfe melden" notes that survived because they
        // were not on a majority of tracks. Only the Atari branch uses this list.
        var badSec = reps.Where(t => t.Notes.Any(n => n.StartsWith("Sektor"))).ToList();
        if (atari)
        {
            if (zones.Count > 0) feats.Add("Copylock ST (Rob Northen, Dichtezonen)");
            if (weakT.Count > 0) feats.Add("Fuzzy Sectors (Weak Bits)");
            if (longT.Count > 0) feats.Add("Lange Spur (z. B. Macrodos/Speedlock)");
            if (badSec.Count > 0) feats.Add("Sektor-Tricks");
        }
        else
        {
            if (rob) feats.Add("Rob Northen Copylock");
            else if (zones.Count > 0) feats.Add("Dichtezonen-Schutz");
            if (longT.Count > 0) feats.Add("Lange Spur (z. B. Speedlock)");
            if (weakT.Count > 0) feats.Add("Weak Bits");
        }
        if (feats.Count > 0)
        {
            // ProtectionId is the joined headline, so it differs for each combination of features.
            a.Level = 2; a.Headline = string.Join(" + ", feats); a.ProtectionId = a.Headline;
            // Each part names at most six tracks, and null parts are dropped. The sector part adds
            // the first "Sektor" note of the first such track.
            a.Reason = string.Join(" · ", new[]
            {
                zones.Count > 0 ? "Dichtezonen auf " + string.Join(", ", zones.Select(t => t.Name).Take(6)) : null,
                longT.Count > 0 ? "lange Spuren " + string.Join(", ", longT.Select(t => t.Name).Take(6)) : null,
                weakT.Count > 0 ? "Weak Bits auf " + string.Join(", ", weakT.Select(t => t.Name).Take(6)) : null,
                badSec.Count > 0 ? "Sektorköpfe auf " + string.Join(", ", badSec.Select(t => t.Name).Take(6))
                                   + ": " + badSec[0].Notes.First(n => n.StartsWith("Sektor")) : null,
            }.Where(x => x != null));
            a.Description = atari
                ? string.Join(" ", new[]
                {
                    zones.Count > 0 ? "Copylock ST: Ein Sektor ist mit absichtlich kürzeren/längeren Bitzellen geschrieben; das Programm misst die Lesezeit." : null,
                    weakT.Count > 0 ? "Fuzzy Sectors: Ein Sektor liest sich bei jedem Zugriff anders; das Programm liest ihn mehrmals und vergleicht." : null,
                    longT.Count > 0 ? "Lange Spur: Die Spur enthält mehr Daten, als bei normaler Dichte auf eine Umdrehung passen." : null,
                    badSec.Count > 0 ? "Sektor-Tricks: falsche Spurnummern, ungewöhnliche Sektornummern oder -größen, absichtliche CRC-Fehler oder doppelte Sektoren – ein normaler Kopierer überträgt sie nicht." : null,
                }.Where(x => x != null))
                : (rob ? "Rob Northen Copylock: Auf Spur 0.1 sind Bitzellen absichtlich kürzer/länger geschrieben; das Programm misst die Zeiten."
                    : "Die Diskette enthält Merkmale, die sich mit einer Sektorkopie nicht übertragen lassen.");
            // The text is chosen per system, not per feature.
            a.Recommendation = (atari ? "RAW Kopie (Flux, SCP)" : "RAW Kopie (Flux) bzw. als IPF/SCP sichern")
                + " – " + (atari ? "ein ST/MSA-Abbild verliert den Schutz." : "ein ADF/ST-Abbild verliert den Schutz.");
        }
        else if (odd.Count > reps.Count / 2)
        {
            // reps.Count / 2 uses integer division, so with 80 whole tracks at least 41 must be
            // non-standard.
            a.Level = 1; a.Headline = "Eigenes Spurformat" + " (Trackloader)"; a.ProtectionId = a.Headline;
            a.Reason = $"{odd.Count} Spuren nicht im Standardformat";
            a.Description = "Das Programm liest die Diskette mit eigenem Lader. Das ist oft schon der Kopierschutz.";
            a.Recommendation = "RAW Kopie (Flux) bzw. IPF/SCP" + " – " + "ein ADF/ST-Abbild ist nicht möglich.";
        }
        else
        {
            a.Level = 0; a.Headline = "Kein Kopierschutz erkennbar";
            a.Description = "Standardformat ohne Auffälligkeiten auf Flux-Ebene.";
            a.Recommendation = "Normale Kopie genügt.";
        }
        return a;
    }
}
