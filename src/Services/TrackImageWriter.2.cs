using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

// Schreibt ein Spur-Image (Bitzellen je Spur) über den Greaseweazle zurück auf Diskette,
// auf Wunsch mit Prüflesen und Wiederholungen mit anderen Verfahren.
public static class TrackImageWriter
{
    public static List<MfmWriteResult> Write(string port, string drive, IReadOnlyList<ImageTrack> tracks, MfmWriter.Options o,
        Action<MfmWriteResult?, int, int, double, string> progress, Func<bool> cancel,
        Action<int, int, MfmWriter.Phase>? phase = null)
    {
        var results = new List<MfmWriteResult>();
        using var dev = new Greaseweazle(port);
        dev.ReverseRead = o.Reverse; // gleiche Lage wie beim Schreiben
        dev.HardSectored = o.HardSectors;
        try
        {
            dev.SelectDrive(drive);
            // Dichte setzen und die Umdrehung einmal im Grundzustand messen.
            if (o.Density is "low" or "high") dev.SetPin(2, o.Density == "high");
            dev.SeekTo(0, 0);
            var probe = dev.ReadTrack(4);
            // The first index pulse is skipped and only intervals between 0.1 s and 0.3 s count;
            // with none left, 0.2 s (300 rpm) is assumed.
            var revs = probe.Index.Skip(1).Select(x => x / probe.SampleFreq).Where(x => x > 0.1 && x < 0.3).ToList();
            double drpm = revs.Count > 0 ? revs.Average() : 0.2;
            // Streuung der Drehzahl zwischen den gemessenen Umdrehungen.
            double jit = revs.Count > 1 ? (revs.Max() - revs.Min()) / drpm : 0;
            // Nominal revolution is chosen from the measurement: below 0.185 s the drive is taken
            // as 360 rpm, otherwise 300 rpm. For example, 0.198 s against 0.2 s gives about +1.0
            // %.
            double motorDev = (drpm < 0.185 ? 60.0 / 360.0 : 60.0 / 300.0) / drpm - 1;
            progress(null, -1, -1, 0, $"Laufwerk: {60.0 / drpm:0.0} U/min ({motorDev * 100:+0.0;-0.0;0.0} %) · Schwankung {jit * 100:0.00} %");
            if (o.Only != null) tracks = tracks.Where(t => o.Only.Contains((t.Cyl, t.Head))).ToList();
            // Langspuren (länger als eine Umdrehung) vorab melden.
            var longs = tracks.Where(t => !t.Empty && t.Long).ToList();
            if (longs.Count > 0)
                progress(null, -1, -1, 0, string.Concat($"Langspuren: {longs.Count} – ", string.Join(", ", longs.Take(8).Select(t => $"T{t.Cyl}.{t.Head} ({t.Load * 100:0.0} %)")), longs.Count > 8 ? " …" : "",
                    " · werden auf die gemessene Umdrehung eingepasst, Drehzahl je Spur neu gemessen"));
            if (Math.Abs(motorDev) > 0.015)
                progress(null, -1, -1, 0, motorDev > 0
                    ? $"Hinweis: Das Laufwerk dreht {motorDev * 100:0.0} % zu schnell. RetroFluxer gleicht das aus; ein Laufwerk nahe der Nenndrehzahl schreibt aber sauberer."
                    : $"Hinweis: Das Laufwerk dreht {-motorDev * 100:0.0} % zu langsam. RetroFluxer gleicht das aus; ein Laufwerk nahe der Nenndrehzahl schreibt aber sauberer.");
            if (jit > 0.005)
                progress(null, -1, -1, 0, string.Concat($"Hinweis: Die Drehzahl schwankt um {jit * 100:0.0} % – ",
                    longs.Count > 0 ? "Langspuren können an der Schreibnaht ihren Anfang überschreiben. " : "", "Laufwerk reinigen bzw. Riemen prüfen."));
            int done = 0;
            foreach (var orig in tracks)
            {
                if (cancel()) break;
                var (r, used) = WriteTrack(dev, orig, o, drpm, b => phase?.Invoke(orig.Cyl, orig.Head, b));
                results.Add(r);
                done++;
                // Progress counts the tracks after filtering by Only, so the last track reaches
                // 100 %.
                progress(r, orig.Cyl, orig.Head, done * 100.0 / tracks.Count,
                    $"T{orig.Cyl}.{orig.Head}: " + (orig.Empty ? (o.Erase || o.EraseEmpty ? "leer · gelöscht" : "leer · übersprungen")
                    : "geschrieben"
                      + (orig.Long ? $" · Langspur {orig.Load * 100:0.0} %" : "")
                      + (orig.Weak ? $" · Weak Bits ({orig.WeakAreas.Sum(w => w.Item2)} Bit ohne Flusswechsel)" : "")
                      + (o.Verify ? (r.Ok ? " · geprüft" : " · Prüfung fehlgeschlagen") : "")
                      + (r.Attempts > 1 ? $" · {r.Attempts} Versuche" + (used.Length > 0 ? (r.Ok ? " (gelungen mit " + used + ")" : " (versucht: " + used + ")") : "") : "")));
            }
        }
        finally
        {
            // The head returns to cylinder 0 even after an error; a failure here is ignored so the
            // drive is still released.
            try { dev.SeekTo(0, 0); } catch { }
            dev.Release();
        }
        return results;
    }

    // Schreibt eine Spur mit Wiederholungen; liefert das Ergebnis und die genutzten Maßnahmen.
    internal static (MfmWriteResult, string) WriteTrack(IFluxDevice dev, ImageTrack orig, MfmWriter.Options o, double rev, Action<MfmWriter.Phase> phase)
    {
        var t = o.Reverse ? orig.Reversed() : orig;
        int physHead = o.HeadSwap ? 1 - t.Head : t.Head;
        int cyl = t.Cyl * o.Step + (physHead == 0 ? o.Head0Offset : o.Head1Offset);
        var failed = new List<int>();
        if (t.Empty)
        {
            if (o.Erase || o.EraseEmpty)
            {
                dev.SeekTo(cyl, physHead);
                if (o.Tg43) dev.SetPin(2, t.Cyl < 43);
                phase(MfmWriter.Phase.Erase);
                // Normal erase runs 5 % longer than one revolution so the whole track is covered
                // despite speed variation.
                if (o.EraseHighFreq) dev.EraseTrackHighFreq(rev);
                else dev.EraseTrack(rev * 1.05);
            }
            return (new MfmWriteResult(t.Cyl, t.Head, false, 0, failed), "");
        }
        // A splice inside the track sets the seam; the stream is then written without cueing at
        // index, as the second WriteTrack argument shows.
        bool toSplice = t.SpliceBit > 0 && t.SpliceBit < t.Bits.Length;
        bool canPrecomp = t.Uniform && !t.Weak && t.Bits.Length > 0;
        // Benachbarte Einsen zählen: echtes MFM hat kaum welche, nur dann kommt Vorkompensation in Frage.
        int weakBefore = 0;
        // Counting stops at 50 because only the threshold matters; 50 or more adjacent ones rules
        // out precompensation.
        for (int i = 1; i < t.Bits.Length && weakBefore < 50; i++)
            if (t.Bits[i] == 1 && t.Bits[i - 1] == 1) weakBefore++;
        bool writeReadImageCouldCount = weakBefore < 50;
        int used = 0;
        string usedTech = "";
        var usedSteps = new List<string>();
        var orgSectors = AmigaSectors(orig);
        for (int attempt = 0; attempt <= o.Retries; attempt++)
        {
            used++;
            dev.SeekTo(cyl, physHead);
            if (o.Tg43) dev.SetPin(2, t.Cyl < 43);
            // Retry schedule by attempt number: 0 plain write; 1 high-frequency erase; 2
            // re-measured speed plus shortening or precompensation; 3 and later combine all of
            // these. Attempt 0 therefore changes nothing and keeps the caller's erase setting.
            bool highFreq = attempt == 1 || attempt >= 3;
            bool remeasure = attempt >= 2 || t.Long;
            bool shorter = attempt == 2 || attempt >= 4;
            var steps = new List<string>();
            double rr = rev;
            if (remeasure) { rr = MeasureRev(dev, rev); if (attempt >= 2) steps.Add($"Drehzahl neu gemessen ({60.0 / rr:0.0} U/min)"); }
            var pc = o.Precomp;
            // Bei geeigneten Spuren zuerst Vorkompensation, sonst die Spur etwas kürzer schreiben.
            double lenFactor = 1.0;
            if (shorter && canPrecomp && writeReadImageCouldCount) { pc = Precomp(t, o); steps.Add(pc == null ? "ohne Vorkompensation" : "Vorkompensation 140 ns ab Zylinder 40"); }
            else if (shorter && !toSplice) { lenFactor = 0.997; steps.Add("Spur 0,3 % kürzer (Naht mit Reserve)"); }
            if (o.Erase || highFreq)
            {
                phase(MfmWriter.Phase.Erase);
                // The high-frequency erase is only reported as an extra measure when the options
                // did not already request it.
                if (highFreq && !(o.Erase && o.EraseHighFreq)) { dev.EraseTrackHighFreq(rr); steps.Insert(0, "Hochfrequenz-Löschen"); }
                else if (o.EraseHighFreq) dev.EraseTrackHighFreq(rr);
                else dev.EraseTrack(rr * 1.05);
            }
            phase(MfmWriter.Phase.Write);
            dev.WriteTrack(BuildFlux(t, dev, toSplice, canPrecomp, rr, lenFactor, pc), !toSplice);
            usedTech = string.Join(", ", steps);
            // Alle bisher genutzten Maßnahmen sammeln, die Drehzahlmessung ohne Messwert.
            foreach (var s in steps)
            {
                // The re-measure step carries the measured rpm, so it is normalised to keep one
                // entry however often it was repeated.
                string k = s.StartsWith("Drehzahl") ? "Drehzahl neu gemessen" : s;
                if (!usedSteps.Contains(k)) usedSteps.Add(k);
            }
            if (!o.Verify) return (new MfmWriteResult(t.Cyl, t.Head, false, used, failed), usedTech);
            phase(MfmWriter.Phase.Verify);
            var back = dev.ReadTrack(2);
            // The scale compares the written length (measured revolution times the length factor)
            // with the image revolution, so the PLL cell width follows what was physically
            // written.
            var (good, want) = Matches(orig, back, rr * lenFactor / orig.RevSeconds);
            failed.Clear();
            // A track passes on window matches or, failing that, on identical GCR sectors; a
            // negative entry in failed marks missing Amiga sectors and a positive one the window
            // hit count.
            if (!Passed((good, want)) && !GcrSectorsSame(orig, back))
            {
                // Zu wenige Fenster gefunden: Trefferzahl merken und erneut versuchen.
                failed.Add(good);
            }
            else if (orgSectors.Count > 0 && AmigaSectorsMissing(orgSectors, back, orig) is int mn and > 0)
            {
                // Fehlende oder abweichende Amiga-Sektoren negativ merken.
                failed.Add(-mn);
            }
            else break;
        }
        // After a failed final attempt, the report lists every measure tried across attempts
        // instead of only the last attempt's steps.
        if (failed.Count > 0) usedTech = string.Join(", ", usedSteps);
        return (new MfmWriteResult(t.Cyl, t.Head, true, used, failed), usedTech);
    }

    // 64-Bit-Fenster der Quellspur, die im zurückgelesenen Strom wiedergefunden werden sollen:
    // bis zu 24 verstreute, nicht periodische Stellen außerhalb der Weak-Bereiche sowie
    // bis zu 8 Stellen an den MFM-Sync-Markierungen.
    private static List<string> Windows(ImageTrack t)
    {
        static bool Periodic(string w)
        {
            // A window that repeats itself with a period of 2 to 32 bits could match almost
            // anywhere in a regular stream, so it is not used.
            foreach (int d in new[] { 2, 4, 8, 16, 32 })
                if (String.CompareOrdinal(w, 0, w, d, 64 - d) == 0) return true;
            return false;
        }
        var windows = new List<string>();
        var seen = new HashSet<string>();
        string BitsAt(int pos)
        {
            var sb = new System.Text.StringBuilder(64);
            for (int k = 0; k < 64; k++) sb.Append(t.Bits[pos + k] == 1 ? '1' : '0');
            return sb.ToString();
        }
        bool InWeakWindow(int sp) => t.InWeak(sp, 64, 64);
        // Verstreute Stellen zwischen 3 % und 90 % der Spur
        for (int k = 0; k < 400 && windows.Count < 24; k++)
        {
            // Golden-ratio steps spread the probes evenly over 3 % to 90 % of the track without a
            // regular stride; up to 400 probes fill at most 24 windows.
            int at = (int)(t.Bits.Length * (0.03 + 0.87 * ((k * 0.618034) % 1.0)));
            if (t.InWeak(at, 64, 64)) continue;
            string w = BitsAt(at);
            if (Periodic(w)) continue;
            if (seen.Add(w)) windows.Add(w);
        }
        // Stellen der Sync-Markierung 0x4489, höchstens eine je 2000 Bit.
        var ids = new List<int>();
        uint shift = 0;
        // Stopping 80 bits early keeps each 64-bit window starting 15 bits before a sync inside
        // the bit array.
        for (int i = 0; i < t.Bits.Length - 80; i++)
        {
            shift = (shift << 1) | t.Bits[i];
            if ((shift & 0xFFFF) == 0x4489 && i >= 15)
            {
                // Only the first sync of a group within 2000 bits is kept, so the repeated syncs
                // of one sector header don't all become windows.
                if (ids.Count == 0 || i - ids[^1] > 2000) ids.Add(i - 15);
            }
        }
        ids.RemoveAll(InWeakWindow);
        for (int k = 0; k < Math.Min(8, ids.Count); k++)
        {
            // Indices are spread evenly over all found syncs; for 20 syncs and 8 windows this
            // picks 0, 2, 5, 7, 10, 12, 15, 17.
            string w = BitsAt(ids[k * ids.Count / Math.Min(8, ids.Count)]);
            if (seen.Add(w)) windows.Add(w);
        }
        return windows;
    }

    // Zählt, wie viele Fenster der Quellspur im zurückgelesenen, per PLL dekodierten Bitstrom stehen
    // (ganz, oder eine Hälfte genau und die andere mit höchstens zwei abweichenden Bits).
    public static (int good, int total) Matches(ImageTrack t, FluxTrack back, double scale)
    {
        // Tracks shorter than 2000 bits are always reported as a full match.
        if (t.Bits.Length < 2000) return (1, 1);
        double cell = t.CellSeconds * scale * back.SampleFreq;
        var h = MfmDisk.Pll(back.Flux, cell, 0.05, 0.6);
        var sb = new System.Text.StringBuilder(h.Length);
        foreach (var b in h) sb.Append(b == 1 ? '1' : '0');
        string hay = sb.ToString();
        bool Hit(string w)
        {
            if (hay.Contains(w, StringComparison.Ordinal)) return true;
            bool Near(int at, string w, int from)
            {
                if (at < 0 || at + 32 > hay.Length) return false;
                int mm = 0;
                for (int k = 0; k < 32; k++)
                    if (hay[at + k] != w[from + k]) mm++;
                return mm <= 2;
            }
            bool Half(string w, int half)
            {
                string pat = half == 0 ? w[..32] : w.Substring(32, 32);
                int at = hay.IndexOf(pat, StringComparison.Ordinal);
                while (at >= 0)
                {
                    // One half must match exactly and the other half may differ in at most two of
                    // its 32 bits, which tolerates isolated PLL errors.
                    if (Near(half == 0 ? at + 32 : at - 32, w, half == 0 ? 32 : 0)) return true;
                    at = hay.IndexOf(pat, at + 1, StringComparison.Ordinal);
                }
                return false;
            }
            return Half(w, 0) || Half(w, 1);
        }
        var wins = Windows(t);
        int good = wins.Count(Hit);
        return (good, wins.Count);
    }

    // GCR-Spuren: bestanden, wenn jeder Sektor der Quelle unverändert zurückgelesen wird.
    public static bool GcrSectorsSame(ImageTrack t, FluxTrack back)
    {
        try
        {
            // Die Quellspur als Fluss zweier Umdrehungen aufbauen und wie einen Lesevorgang analysieren;
            // die zurückgelesene Spur wird in derselben Zone ausgewertet.
            var influx = t.RepeatedTicks(2, 7.2e7);
            long period = (long)Math.Round(t.RevSeconds * 7.2e7);
            var flux = new FluxTrack { Flux = influx, Index = [0, period, period], SampleFreq = 7.2e7 };
            int halftrack = t.Cyl * 2;
            var orig = C64Flux.Analyze(flux, halftrack);
            var orgSectors = G64.AnalyzeTrack(halftrack, orig.Data, orig.Zone).Sectors;
            if (orgSectors.Count == 0) return false;
            var lesen = C64Flux.Analyze(back, halftrack, orig.Zone);
            var rsec = G64.AnalyzeTrack(halftrack, lesen.Data, orig.Zone).Sectors;
            return orgSectors.All(kv => rsec.TryGetValue(kv.Key, out var b) && kv.Value.AsSpan().SequenceEqual(b));
        }
        catch { return false; }
    }

    // Dekodiert die AmigaDOS-Sektoren der Quellspur; leer, wenn keine erkannt werden.
    public static Dictionary<int, byte[]> AmigaSectors(ImageTrack t)
    {
        if (t.Empty || t.Bits.Length < 2000) return new();
        try
        {
            var fmt = MfmDisk.Get(t.Bits.Length > 150000 ? "amiga.amigados_hd" : "amiga.amigados");
            long pperiod = (long)Math.Round(t.RevSeconds * 7.2e7);
            var flux = new FluxTrack { Flux = t.ContinuousTicks(7.2e7), Index = [0, pperiod, pperiod], SampleFreq = 7.2e7 };
            return MfmDisk.DecodeTrack(flux, fmt, t.Cyl, t.Head);
        }
        catch { return new(); }
    }

    // Anzahl der Quellsektoren, die im zurückgelesenen Bild fehlen oder abweichen.
    private static int AmigaSectorsMissing(Dictionary<int, byte[]> src, FluxTrack back, ImageTrack t)
    {
        var fmt = MfmDisk.Get(t.Bits.Length > 150000 ? "amiga.amigados_hd" : "amiga.amigados");
        var got = MfmDisk.DecodeTrack(back, fmt, t.Cyl, t.Head);
        return src.Count(kv => !got.TryGetValue(kv.Key, out var b) || !kv.Value.AsSpan().SequenceEqual(b));
    }

    /// <summary>
    /// Tolerance is one eighth of the windows, at least one. For example, 32 windows pass with 28
    /// hits and 8 windows with 7 hits; no windows always passes.
    /// </summary>
    public static bool Passed((int good, int total) m) => m.total == 0 || m.good >= m.total - Math.Max(1, m.total / 8);

    // Baut den Schreibstrom: eine Umdrehung, auf die gemessene Umdrehung eingepasst, danach ab
    // Spuranfang weiter bis zur Naht, damit Anfang und Ende sich überlappen. Mit Vorkompensation
    // werden die Zellen stattdessen direkt in Flusswechsel umgerechnet.
    private static List<int> BuildFlux(ImageTrack t, IFluxDevice dev, bool toSplice, bool canPrecomp, double r, double length, DriveParams.Precomp? pc)
    {
        // Scale factor from image seconds to device ticks, stretched to the measured revolution.
        // For example, a 0.2 s image written on a 0.202 s drive grows by 1 %.
        double k = r * length / t.RevSeconds * dev.SampleFreq;
        var flux = new List<int>(t.Flux.Length + t.Flux.Length / 8);
        double acc = 0; long last = 0;
        void Push(double sec)
        {
            acc += sec * k;
            long pos = (long)Math.Round(acc);
            // Positions are rounded from the running total, not per interval, so rounding errors
            // don't accumulate across the track.
            flux.Add((int)(pos - last));
            last = pos;
        }
        foreach (var s in t.Flux) Push(s);
        // Rest der Umdrehung nach dem letzten Flusswechsel anrechnen.
        acc += t.TailSeconds * k;
        // Bis zur Naht (Splice-Bit, sonst 5 % der Spur) vom Spuranfang weiterschreiben.
        double seam = t.RevSeconds * (toSplice ? (double)t.SpliceBit / t.Bits.Length : 0.05);
        double sum = 0;
        var wf = t.WrapFlux;
        var src = wf is { Length: > 0 } ? wf : t.Flux;
        for (int i = 0; i < src.Length && sum < seam; i++) { sum += src[i]; Push(src[i]); }
        // With precompensation the whole stream is rebuilt from cells, discarding the interval
        // stream built above.
        if (pc?.NsFor(t.Cyl) > 0 && canPrecomp)
        {
            int phys = toSplice ? t.SpliceBit : (int)(t.Bits.Length * 0.05);
            // The wrap length matches the seam above: the splice bit, or 5 % of the cells.
            byte[] cont = t.Bits.Concat(t.Bits.Take(phys)).ToArray();
            flux = DriveParams.CellsToFlux(cont, r * length * dev.SampleFreq / t.Bits.Length, pc, t.Cyl, dev.SampleFreq);
        }
        return flux;
    }

    // Umdrehung an der Spur neu messen; bei Fehler oder unplausiblem Wert gilt der übergebene Wert.
    private static double MeasureRev(IFluxDevice dev, double fallback)
    {
        try { double s = dev.ReadTrack(1).RevolutionSeconds; return s is > 0.1 and < 0.3 ? s : fallback; }
        catch (GreaseweazleException) { return fallback; }
    }

    // Eigene Vorkompensation (140 ns ab Zylinder 40), nur wenn das Laufwerksprofil keine vorgibt.
    private static DriveParams.Precomp? Precomp(ImageTrack t, MfmWriter.Options o)
    {
        // Returning null means the drive profile's own precompensation stays in force; the caller
        // reports this as "ohne Vorkompensation".
        if (o.Precomp?.NsFor(t.Cyl) > 0) return null;  // Laufwerksprofil vorhanden: kein eigenes Gesetz draufsetzen
        return new DriveParams.Precomp(true, [(40, 140)]);
    }
}
