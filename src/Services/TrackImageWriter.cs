using System.Security.Cryptography;
using System.Text;

namespace RetroFluxer.Services;

/// <summary>
/// Schreibt die Spuren eines Abbilds Spur für Spur auf die Diskette zurück.
/// Zu Beginn wird die Drehzahl des Laufwerks gemessen; jede Spur wird auf diese
/// Umdrehungszeit eingepasst. Mit Prüfung wird die Spur zurückgelesen und bei
/// Fehlschlag mit wechselnden Maßnahmen erneut geschrieben:
/// - Hochfrequenz-Löschen,
/// - Drehzahl je Spur neu messen (Langspuren immer),
/// - Vorkompensation (140 ns ab Zylinder 40) umschalten oder
/// - die Spur 0,3 % kürzer schreiben, damit die Naht Reserve hat.
/// </summary>
public static class TrackImageWriter
{
    /// <param name="tracks">Die zu schreibenden Spuren, in dieser Reihenfolge; mit
    /// <c>o.Only</c> auf eine Auswahl beschränkt.</param>
    public static List<MfmWriteResult> Write(string port, string drive,
        IReadOnlyList<ImageTrack> tracks, MfmWriter.Options o,
        Action<MfmWriteResult, int, int, double, string> progress, Func<bool> cancel,
        Action<int, int, MfmWriter.Phase>? phase = null)
    {
        var results = new List<MfmWriteResult>();
        using var gw = new Greaseweazle(port);
        gw.ReverseRead = o.Reverse;
        gw.HardSectored = o.HardSectors;
        try
        {
            gw.SelectDrive(drive);
            if (o.Density is "low" or "high")
                gw.SetPin(2, o.Density == "high");
            gw.SeekTo(0, 0);
            var probe = gw.ReadTrack(4);                // 4 Umdrehungen
            // The first index entry is skipped. Only values between 0.1 and 0.3 s count, and
            // without any the average defaults to 0.2 s.
            var revs = probe.Index.Skip(1).Select(x => x / probe.SampleFreq).Where(x => x is > 0.100 and < 0.300).ToList();
            // Spread is relative to the mean: 0.199 and 0.201 s give 1 %.
            double rev = revs.Count > 0 ? revs.Average() : 0.200, spread = revs.Count > 1 ? (revs.Max() - revs.Min()) / rev : 0;
            // The nominal revolution is 1/6 s when the measurement is below 0.185 s, otherwise 0.2
            // s; a positive ratio means too fast. Example: 0.197 s gives 0.2 / 0.197 − 1 ≈ +1.5 %.
            double ratio = (rev < 0.185 ? 1.0 / 6 : 0.2) / rev - 1;
            progress(null!, -1, -1, 0, $"Laufwerk: {60 / rev:0.0} U/min ({ratio * 100:+0.0;-0.0;0.0} %) · Schwankung {spread * 100:0.00} %");
            // The selection is applied before counting, so long-track notes and the percentages
            // refer only to the chosen tracks.
            if (o.Only != null) tracks = tracks.Where(t => o.Only.Contains((t.Cyl, t.Head))).ToList();
            var longs = tracks.Where(t => !t.Empty && t.Long).ToList();
            if (longs.Count > 0) progress(null!, -1, -1, 0,
                $"Langspuren: {longs.Count} – {string.Join(", ", longs.Take(8).Select(t => $"T{t.Cyl}.{t.Head} ({t.Load * 100:0.0} %)"))}{(longs.Count > 8 ? " …" : "")} · werden auf die gemessene Umdrehung eingepasst, Drehzahl je Spur neu gemessen");
            if (Math.Abs(ratio) > 0.015) progress(null!, -1, -1, 0, ratio > 0
                ? $"Hinweis: Das Laufwerk dreht {ratio * 100:0.0} % zu schnell. RetroFluxer gleicht das aus; ein Laufwerk nahe der Nenndrehzahl schreibt aber sauberer."
                : $"Hinweis: Das Laufwerk dreht {-ratio * 100:0.0} % zu langsam. RetroFluxer gleicht das aus; ein Laufwerk nahe der Nenndrehzahl schreibt aber sauberer.");
            if (spread > 0.005) progress(null!, -1, -1, 0,
                $"Hinweis: Die Drehzahl schwankt um {spread * 100:0.0} % – "
                + (longs.Count > 0 ? "Langspuren können an der Schreibnaht ihren Anfang überschreiben. " : "")
                + "Laufwerk reinigen bzw. Riemen prüfen.");
            int done = 0;
            foreach (var t in tracks)
            {
                if (cancel()) break;
                var (r, details) = WriteTrack(gw, t, o, rev, p => phase?.Invoke(t.Cyl, t.Head, p));
                results.Add(r);
                done++;
                progress(r, t.Cyl, t.Head, done * 100.0 / tracks.Count,
                    $"T{t.Cyl}.{t.Head}: " + (!t.Empty
                        ? "geschrieben" + (t.Long ? $" · Langspur {t.Load * 100:0.0} %" : "")
                          + (t.WeakAreas.Count > 0 ? $" · Weak Bits ({t.WeakAreas.Sum(w => w.Item2)} Bit ohne Flusswechsel)" : "")
                          + (t.SoftAreas.Count > 0 ? $" · {t.SoftAreas.Count} unsichere Bits" : "")
                          + (t.Altered > 16 ? " · überlappende Sektoren angenähert" : "")
                          + (!o.Verify ? "" : (r.Ok ? " · geprüft" : " · Prüfung fehlgeschlagen"))
                          + (r.Attempts > 1 ? $" · {r.Attempts} Versuche{(details.Length == 0 ? "" : r.Ok ? " (gelungen mit " + details + ")" : " (versucht: " + details + ")")}" : "")
                        : (o.Erase || o.EraseEmpty || t.MustErase ? "leer · gelöscht" : "leer · übersprungen")));
            }
        }
        finally
        {
            // The head returns to cylinder 0 even after a failure; its errors are ignored so that
            // Release still runs.
            try { gw.SeekTo(0, 0); } catch { }
            gw.Release();
        }
        return results;
    }

    /// <summary>Schreibt eine Spur (leere Spuren werden höchstens gelöscht) und prüft sie
    /// auf Wunsch; bei Fehlschlag wird mit wechselnden Maßnahmen wiederholt.
    /// Liefert das Ergebnis und die angewandten Maßnahmen als Text.</summary>
    internal static (MfmWriteResult, string) WriteTrack(IFluxDevice dev, ImageTrack orig, MfmWriter.Options o,
        double rev, Action<MfmWriter.Phase> phase)
    {
        var t = o.Reverse ? orig.Reversed() : orig;
        int head = o.HeadSwap ? 1 - t.Head : t.Head;
        // Example: cylinder 10 with step 2 and offset 0 goes to physical cylinder 20. The offset
        // follows the head after swapping.
        int cyl = t.Cyl * o.Step + (head == 0 ? o.Head0Offset : o.Head1Offset);
        var none = new List<int>();
        if (t.Empty)
        {
            if (o.Erase || o.EraseEmpty || t.MustErase)
            {
                dev.SeekTo(cyl, head);
                // Pin 2 is driven from the logical cylinder, not the stepped one.
                if (o.Tg43) dev.SetPin(2, t.Cyl < 43);
                phase(MfmWriter.Phase.Erase);
                if (o.EraseHighFreq) dev.EraseTrackHighFreq(rev);
                else dev.EraseTrack(rev * 1.05);
            }
            return (new MfmWriteResult(t.Cyl, t.Head, false, 0, none), "");
        }
        bool toSplice = t.SpliceBit > 0 && t.SpliceBit < t.Bits.Length;
        bool canPrecomp = t.Uniform && !t.Weak && t.Bits.Length != 0;
        // Wenige direkt benachbarte Einsen: die Bitfolge ist gewöhnliches MFM
        int adjacent = 0;
        // Counting stops at 50, which is all the threshold needs.
        for (int n = 1; n < t.Bits.Length && adjacent < 50; n++)
            if (t.Bits[n] == 1 && t.Bits[n - 1] == 1) adjacent++;
        bool mfmLike = adjacent < 50;
        var bad = new List<int>();
        int attempts = 0;
        string details = "";
        var tried = new List<string>();
        var amiga = AmigaSectors(orig);
        var ibm = o.Verify && amiga.Count == 0 ? IbmSectors(orig) : new HashSet<string>();
        for (int attempt = 0; attempt <= o.Retries; attempt++)
        {
            attempts++;
            dev.SeekTo(cyl, head);
            if (o.Tg43) dev.SetPin(2, t.Cyl < 43);
            // Retry schedule: attempt 0 is plain; 1 adds high-frequency erase; 2 remeasures and
            // applies the variant; 3 uses erase and remeasure; 4 and later use all three. Long
            // tracks always remeasure.
            bool hfErase = attempt == 1 || attempt >= 3;
            bool remeasure = attempt >= 2 || t.Long;
            bool variant = attempt == 2 || attempt >= 4;
            var steps = new List<string>();
            double r = rev;
            if (remeasure)
            {
                r = MeasureRev(rev);
                if (attempt >= 2) steps.Add($"Drehzahl neu gemessen ({60 / r:0.0} U/min)");
            }
            var pc = o.Precomp;
            double length = 1;
            // The variant changes precompensation only on uniform, non-weak, MFM-like tracks.
            // Otherwise it shortens the track, which is only done without a splice position.
            if (variant & canPrecomp & mfmLike)
            {
                pc = TogglePrecomp();
                steps.Add(pc == null ? "ohne Vorkompensation" : "Vorkompensation 140 ns ab Zylinder 40");
            }
            else if (variant && !toSplice)
            {
                length = 0.997;
                steps.Add("Spur 0,3 % kürzer (Naht mit Reserve)");
            }
            if (o.Erase || hfErase)
            {
                phase(MfmWriter.Phase.Erase);
                // High-frequency erase is listed as an extra step only when the settings do not
                // already request it.
                if (hfErase && !(o.Erase && o.EraseHighFreq))
                {
                    dev.EraseTrackHighFreq(r);
                    steps.Insert(0, "Hochfrequenz-Löschen");
                }
                else if (o.EraseHighFreq) dev.EraseTrackHighFreq(r);
                else dev.EraseTrack(r * 1.05);
            }
            phase(MfmWriter.Phase.Write);
            dev.WriteTrack(BuildFlux(r, length, pc), !toSplice, false);
            details = string.Join(", ", steps);
            foreach (var s in steps)
            {
                // All remeasure entries share one key, so differing rpm values appear only once in
                // the tried list.
                string key = s.StartsWith("Drehzahl") ? "Drehzahl neu gemessen" : s;
                if (!tried.Contains(key)) tried.Add(key);
            }
            if (!o.Verify)
                return (new MfmWriteResult(t.Cyl, t.Head, false, attempts, bad), details);
            phase(MfmWriter.Phase.Verify);
            var back = dev.ReadTrack(2);
            // The readback is measured against the duration actually written, r·length.
            var m = Matches(orig, back, r * length / orig.RevSeconds);
            bad.Clear();
            // A GCR sector comparison can still pass a track whose bit windows failed. In that
            // case bad records the number of windows found.
            if (!Passed(m) && !GcrSectorsSame(orig, back))
            {
                bad.Add(m.found);
            }
            else
            {
                if (amiga.Count > 0)
                {
                    int missing = AmigaSectorsMissing(amiga, back, orig);
                    if (missing > 0)
                    {
                        bad.Add(-missing);
                        // Missing Amiga sectors force another attempt. After the last one, bad
                        // stays non-empty.
                        continue;
                    }
                }
                // With no IBM fingerprints, a passed window check ends the retries.
                if (ibm.Count <= 0) break;
                int lost = ibm.Except(IbmSectors(MfmDisk.Pll(back.Flux,
                    orig.CellSeconds * r * length / orig.RevSeconds * back.SampleFreq, 0.05, 0.6))).Count();
                if (lost <= 0) break;
                bad.Add(-lost);
            }
        }
        // After a failed last attempt, details lists every step tried, not just the last one.
        if (bad.Count > 0) details = string.Join(", ", tried);
        return (new MfmWriteResult(t.Cyl, t.Head, true, attempts, bad), details);

        // Umdrehungszeit neu messen; außerhalb 0,1–0,3 s oder bei Lesefehler gilt der bisherige Wert
        double MeasureRev(double fallback)
        {
            try
            {
                double s = dev.ReadTrack(1).RevolutionSeconds;
                return s > 0.1 && s < 0.3 ? s : fallback;
            }
            catch (GreaseweazleException)
            {
                return fallback;
            }
        }

        // Gegenteil der eingestellten Vorkompensation: keine → 140 ns ab Zylinder 40, sonst keine
        DriveParams.Precomp? TogglePrecomp() =>
            o.Precomp == null || o.Precomp.NsFor(t.Cyl) <= 0
                ? new DriveParams.Precomp(true, new List<(int, int)> { (40, 140) })
                : null;

        // Flusswechsel der Spur, auf die Umdrehungszeit r·length skaliert, gefolgt vom
        // Anfang der Spur bis zur Naht; mit Vorkompensation aus den Bitzellen erzeugt
        List<int> BuildFlux(double r, double length, DriveParams.Precomp? pc)
        {
            // This converts image seconds to device ticks, rescaled so one image revolution lasts
            // r·length. With r = RevSeconds = 0.2 s, length 0.997 and 72 MHz, k is about 71.8
            // million ticks per second.
            double k = r * length / t.RevSeconds * dev.SampleFreq;
            var flux = new List<int>(t.Flux.Length + t.Flux.Length / 8);
            // acc holds the absolute position in device ticks and only the rounded difference is
            // emitted, so rounding errors never accumulate. For example, three 1.4-tick intervals
            // give positions 1, 3 and 4, so the emitted intervals are 1, 2 and 1.
            double acc = 0;
            long last = 0;
            foreach (double s in t.Flux) Add(s);
            // The tail time is added without emitting a transition, so it lengthens the first
            // interval of the wrapped lead-in.
            acc += t.TailSeconds * k;
            // The overlap past the end runs up to the splice bit, or 5 % of a revolution if there
            // is none. For example, splice bit 1000 of 100 000 bits at 0.2 s gives 2 ms.
            double lead = t.RevSeconds * (toSplice ? (double)t.SpliceBit / t.Bits.Length : 0.05);
            double sum = 0;
            var wrap = t.WrapFlux != null && t.WrapFlux.Length > 0 ? t.WrapFlux : t.Flux;
            // The loop stops after the first transition that reaches lead, so the overlap can
            // exceed lead by one interval.
            for (int i = 0; i < wrap.Length && sum < lead; i++)
            {
                sum += wrap[i];
                Add(wrap[i]);
            }
            // The precompensated path replaces the flux built above. The cells are the track bits
            // plus the same overlap as bits, and each cell is r·length·SampleFreq / bit count
            // ticks.
            if (pc != null && pc.NsFor(t.Cyl) > 0 && canPrecomp)
            {
                int extra = toSplice ? t.SpliceBit : (int)(t.Bits.Length * 0.05);
                byte[] cells = t.Bits.Concat(t.Bits.Take(extra)).ToArray();
                flux = DriveParams.CellsToFlux(cells, r * length * dev.SampleFreq / t.Bits.Length, pc, t.Cyl, dev.SampleFreq);
            }
            return flux;

            void Add(double sec)
            {
                acc += sec * k;
                long at = (long)Math.Round(acc);
                flux.Add((int)(at - last));
                last = at;
            }
        }
    }

    /// <summary>
    /// Prüffenster der Spur: bis zu 24 nicht periodische 64-Bit-Ausschnitte außerhalb der
    /// Weak Bits, verteilt über die Spur, ergänzt um bis zu 8 Ausschnitte ab Sync-Marken
    /// (4489), die mindestens 2000 Bit auseinanderliegen.
    /// </summary>
    private static List<string> Windows(ImageTrack t)
    {
        var windows = new List<string>();
        var seen = new HashSet<string>();
        // Stepping by the golden ratio spreads positions evenly between 3 % and 90 % of the track.
        // The 64-bit window therefore always fits.
        for (int i = 0; i < 400 && windows.Count < 24; i++)
        {
            int pos = (int)(t.Bits.Length * (0.03 + 0.87 * ((i * 0.618034) % 1)));
            if (t.InWeak(pos, 64, 64)) continue;
            string w = Read(pos);
            bool periodic()
            {
                foreach (int p in new[] { 2, 4, 8, 16, 32 })
                    if (string.CompareOrdinal(w, 0, w, p, 64 - p) == 0) return true;
                return false;
            }
            if (periodic()) continue;
            if (!seen.Add(w)) continue;
            windows.Add(w);
        }
        var seps = new List<int>();
        uint recent = 0;
        // Stopping 80 bits early keeps each 64-bit read in range; a window starts 15 bits before
        // the sync's last bit.
        for (int i = 0; i < t.Bits.Length - 80; i++)
        {
            recent = (recent << 1) | t.Bits[i];
            if ((recent & 0xFFFF) == 0x4489 && i >= 15)
                if (seps.Count == 0 || i - seps[^1] > 2000) seps.Add(i - 15);
        }
        seps.RemoveAll(sp => t.InWeak(sp, 64, 64));
        for (int i = 0; i < Math.Min(8, seps.Count); i++)
        {
            // This picks up to 8 syncs evenly spaced across the list.
            string w = Read(seps[i * seps.Count / Math.Min(8, seps.Count)]);
            if (seen.Add(w)) windows.Add(w);
        }
        return windows;
        string Read(int pos)
        {
            var sb = new StringBuilder(64);
            for (int k = 0; k < 64; k++) sb.Append(t.Bits[pos + k] == 1 ? '1' : '0');
            return sb.ToString();
        }
    }

    /// <summary>Wie viele Prüffenster der Spur im zurückgelesenen Flux wiederzufinden sind
    /// (gefunden, gesamt).</summary>
    public static (int found, int windows) Matches(ImageTrack t, FluxTrack back, double scale)
    {
        // Tracks under 2000 bits count as found.
        if (t.Bits.Length < 2000) return (1, 1);
        double cell = t.CellSeconds * scale * back.SampleFreq;
        byte[] b = MfmDisk.Pll(back.Flux, cell, 0.05, 0.6);
        var sb = new StringBuilder(b.Length);
        foreach (var v in b) sb.Append(v == 1 ? '1' : '0');
        string tr = sb.ToString();
        int Direct(int at, string w, int from)
        {
            // 99 stands for out of range and always exceeds the 2-bit tolerance.
            if (at < 0 || at + 32 > tr.Length) return 99;
            int d = 0;
            for (int k = 0; k < 32; k++) if (tr[at + k] != w[from + k]) d++;
            return d;
        }
        /* Ein Fenster gilt als gefunden, wenn es vollständig vorkommt oder eine Hälfte
           exakt und die andere Hälfte direkt daneben mit höchstens 2 abweichenden Bits. */
        bool Matches(string w)
        {
            if (tr.Contains(w, StringComparison.Ordinal)) return true;
            bool Half(int half) {
                string need = half == 0 ? w.Substring(0, 32) : w.Substring(32);
                int i = tr.IndexOf(need, StringComparison.Ordinal);
                while (i >= 0)
                {
                    // A first half found at i expects the second half at i+32, and the reverse for
                    // the second half.
                    if (Direct(half == 0 ? i + 32 : i - 32, w, half == 0 ? 32 : 0) <= 2) return true;
                    i = tr.IndexOf(need, i + 1, StringComparison.Ordinal);
                }
                return false;
            }
            return Half(0) || Half(1);
        }
        var windows = Windows(t);
        return (windows.Count(Matches), windows.Count);
    }

    /// <summary>GCR: decodiert die Sektoren des Originals aus den Spurzeiten und die der
    /// zurückgelesenen Spur mit derselben Zone und vergleicht sie Sektor für Sektor.
    /// Falsch, wenn am Original nichts decodierbar ist oder ein Fehler auftritt.</summary>
    public static bool GcrSectorsSame(ImageTrack t, FluxTrack back)
    {
        try
        {
            const double freq = 72e6;
            var ticks = t.RepeatedTicks(2, freq);
            long rev = (long)Math.Round(t.RevSeconds * freq);
            var ft = new FluxTrack { Flux = ticks, Index = new List<long> { 0, rev, rev }, SampleFreq = freq };
            int cc = t.Cyl * 2;
            var orig = C64Flux.Analyze(ft, cc, -1);
            var srcSectors = G64.AnalyzeTrack(cc, orig.Data, orig.Zone).headers;
            if (srcSectors.Count == 0) return false;         /* nichts decodierbar */
            // The readback is decoded with the zone found in the original.
            var an = C64Flux.Analyze(back, cc, orig.Zone);
            var rsec = G64.AnalyzeTrack(cc, an.Data, orig.Zone).headers;
            return srcSectors.All(kv => rsec.TryGetValue(kv.Key, out var v) && v.AsSpan().SequenceEqual(kv.Value));
        }
        catch { return false; }
    }

    /// <summary>AmigaDOS: die aus den Spurzeiten des Originals decodierten Sektoren
    /// (HD ab 150 000 Bit); leer, wenn nichts decodierbar ist.</summary>
    public static Dictionary<int, byte[]> AmigaSectors(ImageTrack t)
    {
        if (t.Empty || t.Bits.Length < 2000) return new Dictionary<int, byte[]>();
        try
        {
            const double freq = 72e6;
            var format = MfmDisk.Get(t.Bits.Length > 150_000 ? "amiga.amigados_hd" : "amiga.amigados");
            var ticks = t.ContinuousTicks(freq);
            long rev = (long)Math.Round(t.RevSeconds * freq);
            var ft = new FluxTrack { Flux = ticks, Index = new List<long> { 0, rev, rev }, SampleFreq = freq };
            return MfmDisk.DecodeTrack(ft, format, t.Cyl, t.Head);
        }
        catch { return new Dictionary<int, byte[]>(); }
    }

    /// <summary>Anzahl der Sektoren des Originals, die in der zurückgelesenen Spur fehlen
    /// oder inhaltlich abweichen.</summary>
    private static int AmigaSectorsMissing(Dictionary<int, byte[]> src, FluxTrack back, ImageTrack t)
    {
        var format = MfmDisk.Get(t.Bits.Length > 150_000 ? "amiga.amigados_hd" : "amiga.amigados");
        var got = MfmDisk.DecodeTrack(back, format, t.Cyl, t.Head);
        return src.Count(kv => !got.TryGetValue(kv.Key, out var v) || !v.AsSpan().SequenceEqual(kv.Value));
    }

    /// <summary>IBM-MFM: Fingerabdrücke der Sektoren mit gültiger CRC (Header als Hex +
    /// SHA-256 von Datenmarke und Daten). Header ab Bit <paramref name="headsBefore"/>
    /// beenden die Suche.</summary>
    private static HashSet<string> IbmSectors(byte[] bits, int headsBefore = int.MaxValue)
    {
        var set = new HashSet<string>();
        ulong acc = 0; byte[]? hdr = null; int hdrEnd = 0;   /* Sync A1 A1 A1 (4489 4489 4489) */
        for (int i = 0; i < bits.Length; i++)
        {
            acc = (acc << 1) | bits[i];
            if ((acc & 0xFFFFFFFFFFFF) != 0x448944894489) continue;
            int mark = Bits(i + 1);
            if (mark == 254)                                      /* Adressmarke */
            {
                if (i >= headsBefore) break;
                // The header is mark plus C H R N plus CRC, 7 bytes of 16 raw bits each, 112 in
                // all.
                hdr = RawBytes(i + 1, 5); hdrEnd = i + 1 + 112; continue;      /* Marke C H R N */
            }
            // The data mark must start within 960 raw bits, that is 60 bytes, after the header.
            if ((mark != 248 && mark != 251) || hdr == null || i - hdrEnd >= 30 * 32) continue;
            // N = 2 gives 128 << 2 = 512 bytes.
            int size = 128 << (hdr[4] & 3);
            byte[]? dat = RawBytes(i + 1, 1 + size);                       /* Datenmarke + Daten */
            if (dat != null) set.Add(Convert.ToHexString(hdr) + Convert.ToHexString(SHA256.HashData(dat)));
            // Each header is paired with at most one data field.
            hdr = null;
        }
        return set;

        // 8 Datenbits ab Stelle p (jedes zweite Bit; die Taktbits entfallen)
        int Bits(int p) { int v = 0; for (int k = 0; k < 8; k++) v = (v << 1) | (p + k * 2 + 1 < bits.Length ? bits[p + k * 2 + 1] : 0); return v; }

        // n Bytes ab Stelle p, sofern die folgende CRC (ab Startwert nach A1 A1 A1) stimmt
        byte[]? RawBytes(int p, int n)
        {
            // n bytes and 2 CRC bytes, each 16 raw bits, must fit.
            if (p + (n + 2) * 16 > bits.Length) return null;
            var d = new byte[n];
            ushort c = 0xCDB4; for (int k = 0; k < n; k++) c = Crc(c, d[k] = (byte)Bits(p + k * 16));
            int have = (Bits(p + n * 16) << 8) | Bits(p + n * 16 + 16);
            return have != c ? null : d;
        }
    }

    /// <summary>Fingerabdrücke der IBM-MFM-Sektoren des Originals, aus seinen Spurzeiten
    /// gelesen; nur Header innerhalb der ersten Umdrehung zählen.</summary>
    private static HashSet<string> IbmSectors(ImageTrack t)
    {
        if (t.Empty || t.Bits.Length < 2000) return new HashSet<string>();
        // Passing the bit length as the limit keeps headers from the repeated revolution out of
        // the set.
        return IbmSectors(MfmDisk.Pll(t.ContinuousTicks(7.2e+07), t.CellSeconds * 7.2e+07, 0.05, 0.6), t.Bits.Length);
    }

    /// <summary>Bestanden, wenn es keine Prüffenster gibt oder höchstens ein Achtel
    /// (mindestens eines) fehlt.</summary>
    public static bool Passed((int found, int windows) m) =>
        m.windows == 0 || m.found >= m.windows - Math.Max(1, m.windows / 8);

    /// <summary>CRC-CCITT (Polynom 0x1021) um ein Byte weiterrechnen.</summary>
    internal static ushort Crc(ushort c, int x)
    {
        c ^= (ushort)(x << 8);
        // The CRC is computed most significant bit first.
        for (int i = 0; i < 8; i++) c = (ushort)((c & 0x8000) != 0 ? (c << 1) ^ 0x1021 : c << 1);
        return c;
    }
}
