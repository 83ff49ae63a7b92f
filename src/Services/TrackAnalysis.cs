using System.IO;

namespace RetroFluxer.Services;

/// <summary>
/// Spuranalyse auf Flux-Ebene: liest SCP-Abbilder, wertet Amiga-, Atari-ST- und C64-Spuren aus
/// (Format, Sektoren, Drehzahl, Länge, Weak Bits, Dichtezonen) und vergleicht eine Kopie Spur für
/// Spur mit ihrem Original. Die Merkmale stehen als Notizen mit festen Anfangswörtern im
/// <see cref="TrackReport"/>, nach denen die Leser suchen.
/// </summary>
public static class TrackAnalysis
{
    /// <summary>Eine Zeile des Vergleichs. State: Good = gleich, Retried = kleine Abweichung,
    /// Bad = Abweichung bei einem Merkmal des Originals; Lost, wenn die Spur oder ein Merkmal
    /// des Originals in der Kopie ganz fehlt.</summary>
    public sealed record CompareRow(int Cyl, int Head, string Name, TrackState State, string Text,
        TrackReport? Src = null, TrackReport? Copy = null, bool Lost = false);

    // ---------- SCP ----------

    /// <summary>
    /// Alle Spuren eines SuperCard-Pro-Abbilds als (Zylinder × 2 + Kopf, Flux) mit allen
    /// Umdrehungen. Jede Umdrehung beginnt am Index: Index[0] ist 0, die weiteren Einträge sind die
    /// Umlaufzeiten, und die Flusswechsel der Umdrehungen stehen hintereinander.
    /// </summary>
    public static List<(int, FluxTrack)> ReadScp(string path)
    {
        var d = File.ReadAllBytes(path);
        if (d.Length < 16 + 168 * 4 || d[0] != 'S' || d[1] != 'C' || d[2] != 'P')
            throw new InvalidDataException("Keine SCP-Datei.");
        int revs = d[5];
        // Byte 11 is the resolution in multiples of 25 ns; 0 means 40 MHz.
        double freq = 40e6 / (d[11] + 1);
        var list = new List<(int, FluxTrack)>();
        for (int key = 0; key < 168; key++)
        {
            // An entry of 0 in the table means the track is not in the image.
            long off = BitConverter.ToUInt32(d, 16 + key * 4);
            if (off == 0) continue;
            if (off + 4 + revs * 12 > d.Length || d[off] != 'T' || d[off + 1] != 'R' || d[off + 2] != 'K')
                throw new InvalidDataException($"SCP: Spur {key / 2}.{key % 2} ist beschädigt.");
            var flux = new List<int>();
            var index = new List<long> { 0 };
            for (int r = 0; r < revs; r++)
            {
                // Per revolution: its duration, the number of values and their offset from the TRK
                // header.
                long e = off + 4 + r * 12;
                uint len = BitConverter.ToUInt32(d, (int)e), n = BitConverter.ToUInt32(d, (int)e + 4);
                long p = off + BitConverter.ToUInt32(d, (int)e + 8);
                if (p + n * 2L > d.Length)
                    throw new InvalidDataException($"SCP: Spur {key / 2}.{key % 2} ist beschädigt.");
                index.Add(len);
                // Values are big-endian; a 0 adds 65536 ticks to the next value.
                int carry = 0;
                for (long i = 0; i < n; i++, p += 2)
                {
                    int v = d[p] << 8 | d[p + 1];
                    if (v == 0) { carry += 65536; continue; }
                    flux.Add(carry + v);
                    carry = 0;
                }
            }
            list.Add((key, new FluxTrack { Flux = flux, Index = index, SampleFreq = freq }));
        }
        return list;
    }

    /// <summary>Wertet alle Spuren einer Flux-Aufnahme (SCP, KryoFlux, A2R) für das System aus.</summary>
    public static List<TrackReport> AnalyzeScp(string path, string system, Action<double>? progress)
    {
        var tracks = FluxImages.Read(path);
        bool c64 = system == "c64";
        // C64: side 0 only. If the cylinders go no further than 44, the capture holds whole tracks
        // rather than half-track steps.
        if (c64) tracks = tracks.Where(x => x.PhysIdx % 2 == 0).ToList();
        int step = c64 && tracks.Count > 0 && tracks.Max(x => x.PhysIdx / 2) < 45 ? 2 : 1;
        var res = new TrackReport?[tracks.Count];
        int done = 0;
        Parallel.For(0, tracks.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) }, i =>
        {
            var (key, t) = tracks[i];
            res[i] = c64 ? C64(new List<FluxTrack> { t }, key / 2 * step) : Mfm(t, key / 2, key % 2, system);
            progress?.Invoke(100.0 * Interlocked.Increment(ref done) / tracks.Count);
        });
        return res.OfType<TrackReport>().OrderBy(r => r.Cyl).ThenBy(r => r.Name.StartsWith("Halbspur")).ThenBy(r => r.Head).ToList();
    }

    /// <summary>
    /// Liest die Diskette im Laufwerk nur lesend mit revs Umdrehungen je Spur und wertet jede Spur
    /// aus: C64 die Spuren 1–42 samt Halbspuren (im 40-Spur-Laufwerk 1–40), sonst die Zylinder
    /// 0–81 beider Seiten. progress meldet (null, Zylinder, Kopf, %) vor und den Bericht nach jeder Spur.
    /// </summary>
    public static List<TrackReport> ReadAndAnalyze(string port, string drive, string system, bool forty, string density, int revs,
        Action<TrackReport?, int, int, double> progress, Func<bool> cancel)
    {
        bool c64 = system == "c64";
        var plan = c64
            ? (forty ? Enumerable.Range(0, 40).Select(t => (t * 2, 0)) : Enumerable.Range(0, 83).Select(h => (h, 0))).ToList()
            : Enumerable.Range(0, forty ? 42 : 82).SelectMany(c => new[] { (c, 0), (c, 1) }).ToList();
        var list = new List<TrackReport>();
        using var gw = new Greaseweazle(port);
        try
        {
            gw.SelectDrive(drive);
            if (c64) C64Disk.ApplyDensity(gw, port, drive, forty, density);
            else if (density is "low" or "high") gw.SetPin(2, density == "high");
            for (int i = 0; i < plan.Count && !cancel(); i++)
            {
                var (a, b) = plan[i];
                TrackReport? rep;
                if (c64)
                {
                    // Half tracks have no cell on the map; they only report.
                    if (a % 2 == 0) progress(null, a / 2, 0, i * 100.0 / plan.Count);
                    gw.SeekTo(C64Disk.Cylinder(a, forty), 0);
                    rep = C64(new List<FluxTrack> { gw.ReadTrack(revs) }, a);
                    if (rep == null) continue;
                }
                else
                {
                    progress(null, a, b, i * 100.0 / plan.Count);
                    gw.SeekTo(a, b);
                    rep = Mfm(gw.ReadTrack(revs), a, b, system);
                }
                list.Add(rep);
                progress(rep, rep.Cyl, rep.Head, (i + 1) * 100.0 / plan.Count);
            }
        }
        finally
        {
            try { gw.SeekTo(0, 0); } catch { }
            gw.Release();
        }
        return list;
    }

    // ---------- C64 ----------

    /// <summary>Eine Halbspur, deren Sektorköpfe eine der beiden Nachbarspuren nennen, liest nur
    /// deren Übersprechen und trägt keine eigenen Daten. Auf Seite 1 einer doppelseitigen Diskette
    /// zählen die Köpfe ab 36.</summary>
    public static bool IsCrosstalk(int halfIndex, G64Track info)
    {
        if (halfIndex % 2 == 0 || info.HeaderTrack == 0) return false;
        int below = halfIndex / 2 + 1, n = info.HeaderTrack;
        return n == below || n == below + 1 || n == below + 35 || n == below + 36;
    }

    /// <summary>Bericht einer C64-Spur (halfIndex 0 = Spur 1); null für eine Halbspur ohne eigene Daten.</summary>
    private static TrackReport? C64(List<FluxTrack> reads, int halfIndex)
    {
        var r = C64Flux.Analyze(reads, halfIndex);
        bool half = halfIndex % 2 == 1;
        if (half && (!r.HasData || IsCrosstalk(halfIndex, r.Info))) return null;
        int track = halfIndex / 2 + 1;
        var rep = new TrackReport { Cyl = halfIndex / 2, Name = half ? $"Halbspur {1 + halfIndex / 2.0:0.0}" : $"Spur {track}", Revs = r.Revs, Rpm = r.Rpm };
        if (!r.HasData) { rep.Unformatted = true; rep.Format = "unformatiert"; return rep; }
        // The same errors in every revolution belong to the disk (up to track 35 only).
        if (halfIndex < 70) r.FixedDefect = C64Flux.IsFixedDefect(reads, r);
        var i = r.Info;
        int std = G64.StandardSpeed(Math.Min(track, 40));
        rep.Format = r.NoSync ? (r.Note.Length > 0 ? r.Note : "ohne Syncs")
            : (i.SectorsOk > 0 ? "CBM-DOS" : "eigenes Format") + (r.Note.Length > 0 ? " · " + r.Note : "");
        // The length of a revolution against the standard length of the zone that was read.
        rep.LengthPct = (r.Data.Length * 8 * C64Flux.CellSeconds(r.Zone) / 0.2 - 1) * 100;
        rep.WeakBytes = r.WeakBytes;
        if (r.Zone != std) rep.Notes.Add($"Dichte: Zone {r.Zone} statt {std}");
        if (rep.LengthPct > 3) rep.Notes.Add($"lange Spur ({rep.LengthPct:+0.0} %)");
        if (r.WeakBytes > 0) rep.Notes.Add($"Weak Bits: {r.WeakBytes} Byte");
        if (!half && i.HeaderTrack != 0 && i.HeaderTrack != track) rep.Notes.Add($"Sektorköpfe melden Spur {i.HeaderTrack}");
        if (i.Expected > 0 && i.SectorsOk > 0 && i.SectorsOk < i.Expected)
            rep.Notes.Add(r.FixedDefect ? $"Sektorfehler in jeder Umdrehung gleich ({i.SectorsOk}/{i.Expected} Sektoren)"
                : $"nur {i.SectorsOk}/{i.Expected} Sektoren fehlerfrei");
        rep.Standard = !half && track <= 35 && i.SectorsOk > 0 && i.SectorsOk == i.Expected && rep.Notes.Count == 0;
        return rep;
    }

    // ---------- MFM ----------

    private sealed class Hit
    {
        public int Rev, Pos, Id = -1, Cyl, Side, Size = 512, DataPos = -1, DataEnd = -1;
        public bool HdrOk, DataOk;
        public byte[]? Data;
    }

    private const double ZoneDev = 3;   // bit-cell deviation in percent from which a stretch is a density zone

    /// <summary>
    /// Wertet eine MFM-Spur aus, für den Amiga („amiga“, AmigaDOS) oder sonst den Atari ST
    /// (IBM-Sektoren): Format, gute und fehlerhafte Sektoren, Drehzahl, Länge gegenüber dem Standard,
    /// Abschnitte mit anderer Dichte und Stellen, die sich von Umdrehung zu Umdrehung ändern.
    /// </summary>
    public static TrackReport Mfm(FluxTrack t, int cyl, int head, string system)
    {
        bool amiga = system == "amiga";
        var rep = new TrackReport { Cyl = cyl, Head = head, Name = $"{cyl}.{head}", Rpm = 60 / t.RevolutionSeconds,
            Unformatted = true, Format = "unformatiert" };
        if (t.Index.Count < 2) return rep;
        // Revolutions as a read takes them: the flux transitions between two index marks; what
        // lies before the first one does not count. Each revolution is followed by a piece of the
        // next (the last one by the start of the first), so a sector across the index reads whole.
        var pulses = MfmDisk.Filtered(t, 0);
        var parts = new List<List<int>>();
        // For each part, how far its first interval reaches back over the index before it.
        var over = new List<long>();
        long acc = 0, at = 0;
        int pi = 0;
        foreach (long step in t.Index)
        {
            over.Add(at - acc);
            at += step;
            var rp = new List<int>();
            while (pi < pulses.Count && acc + pulses[pi] <= at) { acc += pulses[pi]; rp.Add(pulses[pi++]); }
            parts.Add(rp);
        }
        parts.Add(pulses.Skip(pi).ToList());
        var revs = new List<(List<int> Flux, List<int> Next)>();
        // An interval across an index is split there, as FluxImages.CueAtIndex does, so each
        // revolution starts at its index; a silent stretch before the index would otherwise shift
        // every revolution after the first. The piece that follows a revolution keeps the whole
        // interval, so the flux across the index stays as it was read.
        for (int r = 1; r < t.Index.Count; r++)
            if (parts[r].Count >= 1000)
                revs.Add(([(int)(parts[r][0] - over[r]), .. parts[r].Skip(1)],
                    parts[r + 1].Count >= parts[r].Count / 5 ? parts[r + 1] : parts[1]));
        if (revs.Count == 0) return rep;
        rep.Revs = revs.Count;

        // The cell comes from the revolution time and the cell count of the standard format. If the
        // shortest common intervals are one DD cell long instead of two, the disk is HD.
        bool hd = false;
        MfmFormat Std(bool ami) => MfmDisk.Get(ami ? (hd ? "amiga.amigados_hd" : "amiga.amigados") : (hd ? "ibm.1440" : "atarist.720"))!;
        double StdCells(MfmFormat f) => 60 / f.Rpm / (f.CellUs * 1e-6);
        double cell = t.RevolutionSeconds * t.SampleFreq / StdCells(Std(amiga));
        var sorted = revs[0].Flux.OrderBy(x => x).ToList();
        if (sorted[sorted.Count / 10] < cell * 1.4)
        {
            hd = true;
            cell = t.RevolutionSeconds * t.SampleFreq / StdCells(Std(amiga));
        }

        // Cells per revolution (each interval rounded to whole cells) and the PLL's bit stream.
        var bits = new List<byte[]>();
        var lens = new List<int>();
        foreach (var (flux, next) in revs)
        {
            int n = 0;
            long len = 0;
            foreach (int p in flux) { n += Math.Max(1, (int)Math.Round(p / cell)); len += p; }
            var buf = new List<int>(flux);
            long add = 0;
            foreach (int p in next) { if (add > len * 0.15) break; buf.Add(p); add += p; }
            bits.Add(MfmDisk.Pll(buf, (double)len / n, PllSetting.Normal.Period, PllSetting.Normal.Phase));
            lens.Add(n);
        }

        // Sectors are looked for in the system's format first, otherwise in the other one.
        var hits = new List<Hit>();
        bool ami = amiga;
        void Scan() { for (int r = 0; r < bits.Count; r++) { if (ami) ScanAmiga(bits[r], lens[r], r, hits); else ScanIbm(bits[r], lens[r], r, hits); } }
        Scan();
        if (!hits.Any(x => x.HdrOk)) { hits.Clear(); ami = !ami; Scan(); }
        var good = hits.Where(x => x.HdrOk).ToList();

        // First revolution: how well the intervals fit 2, 3 or 4 cells (MFM or noise), and the mean
        // cell per hundredth of the revolution.
        var r0 = revs[0].Flux;
        long len0 = r0.Sum(x => (long)x);
        double c0 = (double)len0 / lens[0];
        var wSum = new double[100];
        var wCells = new int[100];
        var wAll = new int[100];
        int fit = 0, threes = 0;
        long pos = 0;
        foreach (int p in r0)
        {
            double x = p / c0;
            int k = (int)Math.Round(x), w = (int)(pos * 100 / len0);
            if (k is >= 2 and <= 4)
            {
                if (Math.Abs(x - k) < 0.25) { fit++; if (k == 3) threes++; }
                wSum[w] += p; wCells[w] += k;
            }
            wAll[w]++;
            pos += p;
        }
        if (good.Count == 0 && (fit < r0.Count * 0.78 || threes < r0.Count * 0.04)) return rep;
        rep.Unformatted = false;
        rep.LengthPct = (lens.Average() / StdCells(Std(amiga)) - 1) * 100;

        if (good.Count == 0) rep.Format = "eigenes Format";
        else
        {
            var f = Std(ami);
            var ids = good.Select(x => x.Id).Distinct().OrderBy(x => x).ToList();
            int first = ami ? 0 : f.FirstSector, expected = Math.Max(f.Secs, ids.Count);
            rep.Format = ami ? (hd ? "AmigaDOS HD" : "AmigaDOS") : $"IBM-MFM, {ids.Count} Sektoren";
            // Headers that name another track or side (Amiga: track = cylinder × 2 + head).
            int want = ami ? cyl * 2 + head : cyl;
            var foreign = good.Where(x => x.Cyl != want).GroupBy(x => x.Cyl).OrderByDescending(g => g.Count()).FirstOrDefault();
            if (foreign != null)
                rep.Notes.Add(ami ? $"Sektorköpfe melden Spur {foreign.Key / 2}.{foreign.Key % 2}" : $"Sektorköpfe melden Spur {foreign.Key}");
            int side = MfmDisk.HeaderHead(f, head);
            if (!ami && good.FirstOrDefault(x => x.Side != side) is { } s) rep.Notes.Add($"Sektorköpfe melden Seite {s.Side}");
            // Sector numbers outside the usual range, other sizes, duplicate sectors.
            var odd = ids.Where(x => x < first || x >= first + Math.Max(f.Secs, 11)).ToList();
            if (odd.Count > 0) rep.Notes.Add("Sektornummern " + string.Join(", ", odd));
            foreach (var g in good.Where(x => x.Size != f.Bps).GroupBy(x => x.Id))
                rep.Notes.Add($"Sektor {g.Key}: {g.First().Size} Byte");
            foreach (var id in good.GroupBy(x => (x.Rev, x.Id)).Where(g => g.Count() > 1).Select(g => g.Key.Id).Distinct())
                rep.Notes.Add($"Sektor {id} doppelt");
            // A sector is good if it was free of errors in one revolution. If it reads equally
            // wrong in every revolution, it was written that way.
            int ok = 0, meant = 0;
            foreach (var id in ids)
            {
                var all = good.Where(x => x.Id == id).ToList();
                var data = all.Where(x => x.Data != null).ToList();
                if (all.Any(x => x.DataOk)) ok++;
                else if (data.Count == 0) { rep.Notes.Add($"Sektor {id} ohne Datenblock"); meant++; }
                else if (data.Count > 1 && data.All(x => x.Data!.AsSpan().SequenceEqual(data[0].Data))) { rep.Notes.Add($"Sektor {id}: Prüfsumme in jeder Umdrehung gleich falsch"); meant++; }
            }
            if (ok + meant < expected) rep.Notes.Add($"nur {ok}/{expected} Sektoren fehlerfrei");
        }
        if (rep.LengthPct > 3) rep.Notes.Add($"lange Spur ({rep.LengthPct:+0.0} %)");

        // Density zones: stretches whose cell differs from the track's by more than ZoneDev
        // percent. A stretch counts only if nearly all its intervals are whole multiples of its
        // cell (no noise), and a zone needs two stretches.
        var wc = new double[100];
        var wFit = new int[100];
        pos = 0;
        for (int w = 0; w < 100; w++) wc[w] = wCells[w] >= 500 ? wSum[w] / wCells[w] : 0;
        foreach (int p in r0)
        {
            int w = (int)(pos * 100 / len0);
            pos += p;
            if (wc[w] == 0) continue;
            double x = p / wc[w];
            if (Math.Round(x) is >= 2 and <= 4 && Math.Abs(x - Math.Round(x)) < 0.2) wFit[w]++;
        }
        for (int w = 0; w < 100; w++) if (wFit[w] < wAll[w] * 0.8) wc[w] = 0;
        var valid = wc.Where(x => x > 0).OrderBy(x => x).ToList();
        if (valid.Count >= 10)
        {
            double med = valid[valid.Count / 2];
            var dev = wc.Select(x => x > 0 ? (x / med - 1) * 100 : 0).ToArray();
            rep.DensityDev = dev.OrderByDescending(x => Math.Abs(x)).First();
            for (int w = 0; w < 100;)
            {
                if (Math.Abs(dev[w]) < ZoneDev) { w++; continue; }
                int s = w, sign = Math.Sign(dev[w]);
                double sum = 0;
                while (w < 100 && Math.Abs(dev[w]) >= ZoneDev && Math.Sign(dev[w]) == sign) sum += dev[w++];
                if (w - s >= 2) rep.Zones.Add((s, w, sum / (w - s)));
            }
            if (rep.Zones.Count > 0)
                rep.Notes.Add("Dichte abweichend: " + string.Join(", ", rep.Zones.Select(z => $"{z.Start:0}–{z.End:0} % ({z.Dev:+0.0;-0.0} %)")));
        }

        // Weak bits: on tracks with sectors they are looked for only in the data blocks.
        FindWeak(rep, bits, lens, good.Count == 0 ? null : hits.Where(x => x.Rev == 0 && x.Data != null).Select(x => (x.DataPos, x.DataEnd)).ToList());

        rep.Standard = good.Count > 0 && ami == amiga && rep.Notes.Count == 0;
        return rep;
    }

    private static uint Word(byte[] b, int p, int n)
    {
        uint v = 0;
        for (int i = 0; i < n; i++) v = v << 1 | (uint)(p + i < b.Length ? b[p + i] : 0);
        return v;
    }

    // An MFM byte from its data cells: every second cell, each one after its clock cell.
    private static int Byte(byte[] b, int p)
    {
        int v = 0;
        for (int i = 0; i < 8; i++) v = v << 1 | b[p + 2 * i + 1];
        return v;
    }

    /// <summary>IBM-Sektoren (Atari ST): drei A1-Syncs, dann Kopf FE C H R N mit CRC oder Daten
    /// FB/F8 mit CRC. n ist die Länge der Umdrehung in Zellen; was dahinter beginnt, gehört zur nächsten.</summary>
    private static void ScanIbm(byte[] b, int n, int rev, List<Hit> hits)
    {
        ulong w = 0;
        Hit? hdr = null;
        for (int i = 0; i < b.Length; i++)
        {
            w = (w << 1 | b[i]) & 0xFFFFFFFFFFFF;
            if (w != 0x448944894489) continue;
            int h = i + 1;
            if (h + 16 * 7 > b.Length) break;
            int mark = Byte(b, h);
            if (mark == 0xFE)
            {
                if (i - 47 >= n) break;
                var x = new byte[7];
                ushort crc = 0xCDB4;
                for (int k = 0; k < 7; k++) crc = MfmDisk.Crc16(crc, x[k] = (byte)Byte(b, h + 16 * k));
                // The ST's WD1772 takes only the lower two bits of the size.
                hdr = new Hit { Rev = rev, Pos = h, HdrOk = crc == 0, Cyl = x[1], Side = x[2], Id = x[3], Size = 128 << (x[4] & 3) };
                hits.Add(hdr);
                i = h + 16 * 7 - 1;
                w = 0;
            }
            // The data mark follows at most 70 bytes after the header.
            else if (mark is 0xFB or 0xF8 && hdr != null && h - hdr.Pos < 77 * 16)
            {
                int end = h + 16 * (hdr.Size + 3);
                if (end > b.Length) break;
                var d = new byte[hdr.Size];
                ushort crc = MfmDisk.Crc16(0xCDB4, mark);
                for (int k = 0; k < hdr.Size; k++) crc = MfmDisk.Crc16(crc, d[k] = (byte)Byte(b, h + 16 * (k + 1)));
                for (int k = hdr.Size + 1; k < hdr.Size + 3; k++) crc = MfmDisk.Crc16(crc, Byte(b, h + 16 * k));
                hdr.Data = d; hdr.DataOk = crc == 0; hdr.DataPos = h; hdr.DataEnd = end;
                hdr = null;
                i = end - 1;
                w = 0;
            }
            else if (i - 47 >= n) break;
        }
    }

    /// <summary>AmigaDOS: Sync 4489 4489, Kopf (Format, Spur, Sektor, Rest) und Etikett in
    /// ungeraden/geraden Bits mit Prüfsumme, dann 512 Byte Daten ebenso aufgeteilt.</summary>
    private static void ScanAmiga(byte[] b, int n, int rev, List<Hit> hits)
    {
        const uint M = 0x55555555;
        uint w = 0;
        for (int i = 0; i < b.Length; i++)
        {
            w = w << 1 | b[i];
            if (w != 0x44894489) continue;
            int h = i + 1;
            if (i - 31 >= n || h + 448 + 8192 > b.Length) break;
            // A third sync word: the sector starts only after it.
            if (Word(b, h, 16) == 0x4489) continue;
            uint info = (Word(b, h, 32) & M) << 1 | Word(b, h + 32, 32) & M, hs = 0, ds = 0;
            for (int k = 0; k < 10; k++) hs ^= Word(b, h + 32 * k, 32);
            bool ok = info >> 24 == 0xFF && (hs & M) == ((Word(b, h + 320, 32) & M) << 1 | Word(b, h + 352, 32) & M);
            var d = new byte[512];
            for (int k = 0; k < 128; k++)
            {
                uint hi = Word(b, h + 448 + 32 * k, 32), lo = Word(b, h + 448 + 4096 + 32 * k, 32);
                ds ^= hi ^ lo;
                uint v = (hi & M) << 1 | lo & M;
                d[4 * k] = (byte)(v >> 24); d[4 * k + 1] = (byte)(v >> 16); d[4 * k + 2] = (byte)(v >> 8); d[4 * k + 3] = (byte)v;
            }
            hits.Add(new Hit { Rev = rev, Pos = h, HdrOk = ok, Id = (int)(info >> 8 & 0xFF), Cyl = (int)(info >> 16 & 0xFF), Data = d,
                DataOk = ok && (ds & M) == ((Word(b, h + 384, 32) & M) << 1 | Word(b, h + 416, 32) & M),
                DataPos = h + 448, DataEnd = h + 448 + 8192 });
            // After a good header the search goes on only at the end of the data, so patterns in
            // the data do not count as a sync.
            if (ok) { i = h + 448 + 8000; w = 0; }
        }
    }

    /// <summary>
    /// Sucht Abschnitte von 256 Zellen der ersten Umdrehung in den übrigen: vier 64-Bit-Anker je
    /// Abschnitt, im Umkreis von 400 Zellen der entsprechenden Lage. Was in weniger als der Hälfte
    /// der übrigen Umdrehungen wiederkehrt, ist instabil. regions beschränkt die Suche auf die
    /// Datenblöcke; ohne Sektoren zählen erst drei Abschnitte. Anfang und Ende der Umdrehung
    /// bleiben außen vor.
    /// </summary>
    private static void FindWeak(TrackReport rep, List<byte[]> bits, List<int> lens, List<(int A, int B)>? regions)
    {
        if (bits.Count < 2) return;
        var roll = bits.Select(b => { var a = new ulong[b.Length]; ulong w = 0; for (int i = 0; i < b.Length; i++) a[i] = w = w << 1 | b[i]; return a; }).ToList();
        int n0 = lens[0];
        var weak = new List<int>();
        for (int o = n0 / 50; o + 256 <= Math.Min(n0 - n0 / 33, bits[0].Length); o += 256)
        {
            if (regions != null && !regions.Any(x => o >= x.A && o + 256 <= x.B)) continue;
            int same = 0;
            for (int r = 1; r < bits.Count; r++)
            {
                int q = (int)((long)o * lens[r] / n0), found = 0;
                for (int v = 0; v < 256; v += 64)
                {
                    ulong anchor = roll[0][o + v + 63];
                    int end = q + v + 63;
                    for (int e = Math.Max(63, end - 400); e <= Math.Min(roll[r].Length - 1, end + 400); e++)
                        if (roll[r][e] == anchor) { found++; break; }
                }
                if (found >= 3) same++;
            }
            if (same * 2 < bits.Count - 1) weak.Add(o);
        }
        if (weak.Count == 0 || regions == null && weak.Count < 3) return;
        // Unstable counts the cells of the unstable stretches.
        rep.Unstable = weak.Count * 256;
        rep.WeakBytes = weak.Count * 16;
        rep.Windows = weak.Count(o => !weak.Contains(o - 256));
        rep.Notes.Add($"Weak Bits: {rep.WeakBytes} Byte in {rep.Windows} Bereich(en)");
    }

    // ---------- Summary and comparison ----------

    private static string Names(IEnumerable<string> names)
    {
        var l = names.ToList();
        return string.Join(", ", l.Take(8)) + (l.Count > 8 ? $" … ({l.Count})" : "");
    }

    /// <summary>Die Merkmale der ganzen Diskette, je eine Zeile mit den Spuren, auf denen sie
    /// vorkommen; leer bei einer Diskette im Standardformat.</summary>
    public static List<string> Summary(IEnumerable<TrackReport> reports, string system)
    {
        var reps = reports.ToList();
        var lines = new List<string>();
        void Add(string what, Func<TrackReport, bool> p)
        {
            var l = reps.Where(p).Select(t => t.Name).ToList();
            if (l.Count > 0) lines.Add(what + " " + Names(l));
        }
        bool Has(TrackReport t, string prefix) => t.Notes.Any(n => n.StartsWith(prefix));
        bool half(TrackReport t) => t.Name.StartsWith("Halbspur");
        Add("Dichtezonen auf", t => t.Zones.Count > 0 || Has(t, "Dichte"));
        Add("lange Spur(en)", t => Has(t, "lange Spur"));
        Add("Weak Bits auf", t => Has(t, "Weak"));
        Add("Sektorköpfe mit fremder Spurnummer auf", t => Has(t, "Sektorköpfe melden"));
        Add("Sektor-Auffälligkeiten auf", t => t.Notes.Any(n => n.StartsWith("Sektor") && !n.StartsWith("Sektorköpfe melden")));
        Add("fehlerhafte Sektoren auf", t => Has(t, "nur "));
        Add("eigenes Format auf", t => !t.Unformatted && !half(t) && t.Format == "eigenes Format");
        Add("Daten auf Zusatzspur(en)", t => !t.Unformatted && !half(t) && t.Cyl >= (system == "c64" ? 35 : 80));
        Add("Daten auf Halbspur(en)", t => !t.Unformatted && half(t));
        return lines;
    }

    private static readonly string[] Kinds = ["lange Spur", "Weak", "Dichte", "Sektorköpfe melden", "Sektor", "nur "];
    private static List<string> KindsOf(TrackReport t) => t.Notes.Select(n => Kinds.FirstOrDefault(n.StartsWith) ?? n).Distinct().ToList();
    private static string KindText(string k) => k == "nur " ? "fehlerhafte Sektoren" : k == "Weak" ? "Weak Bits" : k;

    /// <summary>Vergleicht die Analyse einer Kopie Spur für Spur (nach Namen) mit der des Originals.</summary>
    public static List<CompareRow> Compare(IReadOnlyList<TrackReport> reference, IReadOnlyList<TrackReport> copy)
    {
        var rows = new List<CompareRow>();
        foreach (var s in reference)
        {
            var c = copy.FirstOrDefault(x => x.Name == s.Name);
            CompareRow Row(TrackState st, string text, bool lost = false) => new(s.Cyl, s.Head, s.Name, st, text, s, c, lost);
            if (s.Unformatted) { rows.Add(c?.Unformatted != false ? Row(TrackState.Good, "unformatiert") : Row(TrackState.Retried, "in der Kopie formatiert, im Original leer")); continue; }
            if (c == null) { rows.Add(Row(TrackState.Bad, "in der Kopie nicht gelesen", true)); continue; }
            if (c.Unformatted) { rows.Add(Row(TrackState.Bad, "in der Kopie unformatiert", true)); continue; }
            var sk = KindsOf(s);
            var ck = KindsOf(c);
            var missing = sk.Where(k => k != "nur " && !ck.Contains(k)).ToList();
            var extra = ck.Where(k => !sk.Contains(k)).ToList();
            // C64: what follows " · " is a remark on the read, not a format.
            string fs = s.Format.Split(" · ")[0], fc = c.Format.Split(" · ")[0];
            if (fs != fc) rows.Add(Row(TrackState.Bad, $"Format: {fs} → {fc}"));
            else if (missing.Count > 0) rows.Add(Row(TrackState.Bad, "fehlt in der Kopie: " + string.Join(", ", missing.Select(KindText)), true));
            else if (extra.Contains("nur ") || extra.Contains("Sektor")) rows.Add(Row(TrackState.Bad, "Sektoren in der Kopie fehlerhaft"));
            else if (extra.Count > 0) rows.Add(Row(TrackState.Retried, "in der Kopie zusätzlich: " + string.Join(", ", extra.Select(KindText))));
            else if (Math.Abs(c.LengthPct - s.LengthPct) > 2.5) rows.Add(Row(TrackState.Retried, $"Länge {s.LengthPct:+0.0} % → {c.LengthPct:+0.0} %"));
            else rows.Add(Row(TrackState.Good, "gleich"));
        }
        return rows;
    }

    /// <summary>Urteil über den Vergleich: gut, solange keine Spur bei einem Merkmal des Originals
    /// abweicht; der Text nennt die abweichenden Spuren.</summary>
    public static (bool Ok, string Text) Verdict(IReadOnlyList<CompareRow> rows)
    {
        var bad = rows.Where(r => r.State == TrackState.Bad).ToList();
        int small = rows.Count(r => r.State == TrackState.Retried);
        if (bad.Count > 0) return (false, $"{bad.Count} Spur(en) weichen vom Original ab: " + Names(bad.Select(r => r.Name)));
        return (true, small == 0 ? $"Kopie identisch: alle {rows.Count} Spuren entsprechen dem Original"
            : $"Kopie entspricht dem Original ({small} Spur(en) mit kleinen Abweichungen)");
    }
}
