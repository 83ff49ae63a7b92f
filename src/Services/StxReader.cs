using System.IO;

namespace RetroFluxer.Services;

/// <summary>
/// Der eigene STX-Leser: liest Atari-ST-Spuren von der Diskette oder aus einem Flux-Abbild und hält
/// fest, was ein Pasti-Abbild aufzeichnet – jedes ID-Feld mit seiner Lage, CRC-Fehler, fehlende und
/// gelöschte Daten, Fuzzy Bits aus dem Vergleich der Umdrehungen, abweichende Lesezeiten und bei
/// besonderen Spuren das Spurabbild. <see cref="Build"/> schreibt daraus die STX-Datei.
/// </summary>
public static class StxReader
{
    /// <summary>Eine gelesene Spur: unformatiert oder nicht, wie oft gelesen, wie viele Lesefehler korrigiert.</summary>
    public sealed class Result
    {
        public StxImage.Track Track = new();
        public bool Blank;
        public int Reads = 1, Corrected;
    }

    /// <summary>PLL settings for a flux image, which brings none of its own.</summary>
    private static readonly MfmDisk.Options Plain = new(3, 0, 0, 1, false, 0, 0, "auto", 0.05, 0.6, 0, false, false);

    /// <summary>Bit cell of an Atari ST disk (250 kbit/s) and its revolution at 300 rpm.</summary>
    private const double Cell = 2e-6, Rev = 0.2;

    /// <summary>One reading of an ID field in one revolution, with its data field if one followed.</summary>
    private sealed record View(int Rev, int Pos, int C, int H, int R, int N, ushort IdCrc,
        byte[]? Data, bool DataOk, bool Deleted, double Us);

    // --- Lesen ----------------------------------------------------------------------------

    /// <summary>Jede Spur eines Flux-Abbilds (SCP, KryoFlux, A2R) als STX-Spur. Unformatierte Spuren
    /// werden gemeldet, aber nicht aufgenommen.</summary>
    public static StxImage.Disk FromFluxImage(string path, Action<int, int, Result?, double> progress, Func<bool> cancel)
    {
        var disk = new StxImage.Disk();
        var tracks = FluxImages.Read(path);
        for (int i = 0; i < tracks.Count; i++)
        {
            if (cancel()) break;
            // Flux images number their tracks cylinder × 2 + head.
            var (idx, ft) = tracks[i];
            int c = idx / 2, h = idx % 2;
            progress(c, h, null, i * 100.0 / tracks.Count);
            var r = Decode([ft], c, h, Plain);
            if (!r.Blank) disk.Tracks.Add(r.Track);
            progress(c, h, r, (i + 1) * 100.0 / tracks.Count);
        }
        return disk;
    }

    /// <summary>
    /// Die gewählten Spuren von der Diskette, je Lesedurchgang mindestens 3 Umdrehungen. Bleiben
    /// Lesefehler, wird die Spur bis zu Retries-mal erneut gelesen, bis ein Durchgang nichts mehr
    /// ändert. Der Fortschritt meldet zu Beginn jeder Spur null, danach ihr Ergebnis.
    /// </summary>
    public static StxImage.Disk ReadDisk(Func<IFluxDevice> device, string drive, List<(int Cyl, int Head)> tracks,
        MfmDisk.Options o, Action<int, int, Result?, double> progress, Func<bool> cancel)
    {
        var disk = new StxImage.Disk();
        using var dev = device();
        try
        {
            dev.SelectDrive(drive);
            if (o.Density is "low" or "high") dev.SetPin(2, o.Density == "high");
            dev.SeekTo(0, 0);
            for (int i = 0; i < tracks.Count; i++)
            {
                var (c, h) = tracks[i];
                if (cancel()) break;
                progress(c, h, null, i * 100.0 / tracks.Count);
                // HeadSwap and the offsets move only the head; the track keeps its logical place.
                int side = o.HeadSwap ? 1 - h : h;
                dev.SeekTo(c * o.Step + (side == 0 ? o.Head0Offset : o.Head1Offset), side);
                var reads = new List<FluxTrack> { dev.ReadTrack(Math.Max(3, o.Revs)) };
                var r = Decode(reads, c, h, o);
                while (!r.Blank && Unsure(r.Track) && reads.Count <= o.Retries && !cancel())
                {
                    string before = Signature(r.Track);
                    reads.Add(dev.ReadTrack(Math.Max(3, o.Revs)));
                    r = Decode(reads, c, h, o);
                    if (Signature(r.Track) == before) break;
                }
                if (!r.Blank) disk.Tracks.Add(r.Track);
                progress(c, h, r, (i + 1) * 100.0 / tracks.Count);
            }
        }
        finally
        {
            // The seek home is best effort, so a failing device still reaches Release.
            try { dev.SeekTo(0, 0); } catch { }
            dev.Release();
        }
        return disk;
    }

    /// <summary>Read errors that another read may clear: a bad CRC without fuzzy bits, or an ID
    /// field without data.</summary>
    private static bool Unsure(StxImage.Track t) => t.Sectors.Any(s =>
        (s.Status & (StxImage.StCrc | StxImage.StRnf)) != 0 && (s.Status & StxImage.StFuzzy) == 0);

    private static string Signature(StxImage.Track t) => string.Join(",", t.Sectors.Select(s =>
        $"{s.Number}:{s.Status:X2}:{(s.Data == null ? "" : Convert.ToHexString(s.Data))}"));

    /// <summary>
    /// Alle Umdrehungen aller Lesedurchgänge einer Spur: die Lesungen eines ID-Felds werden nach
    /// Kennung und Lage zusammengelegt. Eine gute CRC in einer Lesung gilt, schlechte daneben
    /// zählen als korrigierte Lesefehler; ohne gute CRC gilt je Byte die Mehrheit, und Bits, die
    /// sich zwischen den Lesungen unterscheiden, sind Fuzzy Bits.
    /// </summary>
    private static Result Decode(IReadOnlyList<FluxTrack> reads, int cyl, int head, MfmDisk.Options o)
    {
        var views = new List<View>();
        bool formatted = false;
        byte[]? first = null;
        int firstCells = 0, rev = 0;
        foreach (var ft in reads)
        {
            var flux = MfmDisk.Filtered(ft, o.PllLowpassUs);
            // Index values are gaps; summed they give where each revolution starts.
            var at = new List<long>();
            long sum = 0;
            foreach (long x in ft.Index) at.Add(sum += x);
            int fi = 0;
            long t = 0;
            for (int k = 0; k + 1 < at.Count; k++, rev++)
            {
                while (fi < flux.Count && t + flux[fi] <= at[k]) t += flux[fi++];
                long len = at[k + 1] - at[k];
                // The revolution starts at the index, within the interval that spans it. Up to 15 % of
                // the next revolution is added, so a sector over the index reads whole.
                var buf = new List<int>();
                long u = t;
                for (int j = fi; j < flux.Count && u + flux[j] <= at[k + 1] + len * 15 / 100; j++)
                {
                    buf.Add((int)(u + flux[j] - Math.Max(u, at[k])));
                    u += flux[j];
                }
                // The cell follows the measured speed when it is plausible, as MfmDisk reads.
                double secs = len / ft.SampleFreq, speed = secs is > 0.1 and < 0.4 ? secs / Rev : 1;
                double cell = Cell * ft.SampleFreq * speed;
                var bits = MfmDisk.Pll(buf, cell, o.PllPeriod, o.PllPhase);
                int cells = (int)Math.Round(len / cell);
                formatted |= Scan(bits, cells, buf, 1e6 / ft.SampleFreq / speed, rev, views);
                if (first == null) { first = bits; firstCells = cells; }
            }
        }
        var r = new Result { Reads = reads.Count, Blank = !formatted, Track = new StxImage.Track { Cyl = cyl, Head = head } };
        var track = r.Track;
        if (first != null) track.Length = firstCells / 16;
        // Readings of one ID field lie within 1 % of a revolution; two alike in one revolution are
        // two sectors.
        int tol = Math.Max(1, firstCells / 100);
        var groups = new List<List<View>>();
        foreach (var v in views.OrderBy(v => v.Pos))
        {
            var g = groups.FirstOrDefault(x => x[0].C == v.C && x[0].H == v.H && x[0].R == v.R && x[0].N == v.N
                && Math.Abs(x[0].Pos - v.Pos) <= tol && x.All(y => y.Rev != v.Rev));
            if (g == null) groups.Add([v]);
            else g.Add(v);
        }
        foreach (var g in groups)
        {
            var s = new StxImage.Sector
            {
                Track = g[0].C, Side = g[0].H, Number = g[0].R, SizeCode = g[0].N, IdCrc = g[0].IdCrc,
                Position = (int)g.Average(x => x.Pos) / 2,
            };
            track.Sectors.Add(s);
            var with = g.Where(x => x.Data != null).ToList();
            if (with.Count == 0) { s.Status = StxImage.StRnf; continue; }
            if (with.Count(x => x.Deleted) * 2 > with.Count) s.Status |= StxImage.StDeleted;
            var good = with.Where(x => x.DataOk).ToList();
            if (good.Count > 0)
            {
                s.Data = good.GroupBy(x => Convert.ToHexString(x.Data!)).OrderByDescending(x => x.Count()).First().First().Data;
                if (good.Count < with.Count) r.Corrected++;
            }
            else
            {
                s.Status |= StxImage.StCrc;
                s.Data = new byte[s.Size];
                var mask = new byte[s.Size];
                for (int k = 0; k < s.Size; k++)
                {
                    s.Data[k] = with.GroupBy(x => x.Data![k]).OrderByDescending(x => x.Count()).First().Key;
                    int and = 0xFF, or = 0;
                    foreach (var x in with) { and &= x.Data![k]; or |= x.Data![k]; }
                    // A bit is stable when it reads the same in every reading.
                    mask[k] = (byte)~(and ^ or);
                }
                if (mask.Any(m => m != 0xFF)) { s.Fuzzy = mask; s.Status |= StxImage.StFuzzy; }
            }
            // 512 bytes take 16384 µs at the nominal rate; more than 3 % off is another bit rate.
            double us = with.Where(x => x.Us > 0).Select(x => x.Us).DefaultIfEmpty(0).Average();
            if (us > 0 && Math.Abs(us / (s.Size * 32.0) - 1) > 0.03) s.ReadTime = (int)Math.Round(us);
        }
        // A special track keeps its image, so what lies between the sectors is kept too.
        if (formatted && !StxImage.Describe(track).Standard) (track.Image, track.FirstSync) = TrackBytes(first!, firstCells);
        return r;
    }

    /// <summary>
    /// The ID fields of one revolution (cells past <paramref name="cells"/> come from the next one
    /// and only complete a sector over the index). True when the revolution holds any A1 sync.
    /// </summary>
    private static bool Scan(byte[] bits, int cells, List<int> flux, double usPerTick, int rev, List<View> views)
    {
        // The time at each cell, when every flux transition gave exactly one 1 (the PLL merged none);
        // otherwise the read time is not measured.
        long[]? time = null;
        if (bits.Count(b => b == 1) == flux.Count)
        {
            time = new long[bits.Length + 1];
            long t = 0;
            for (int i = 0, k = 0; i < bits.Length; i++) { if (bits[i] == 1) t += flux[k++]; time[i + 1] = t; }
        }
        bool sync = false;
        ulong w = 0;
        for (int i = 0; i < bits.Length; i++)
        {
            w = (w << 1) | bits[i];
            // Three A1 sync bytes with their missing clock bit; the mark byte follows.
            if ((w & 0xFFFFFFFFFFFF) != 0x448944894489) continue;
            int start = i - 47, p = i + 1;
            if (start >= cells) break;
            sync = true;
            if (p + 7 * 16 > bits.Length || IbmLayout.DataByte(bits, p) != 0xFE) continue;
            // Mark, C, H, R, N and the CRC: 7 bytes of 16 cells.
            var h = new int[7];
            ushort crc = 0xCDB4;
            for (int k = 0; k < 7; k++) { h[k] = IbmLayout.DataByte(bits, p + k * 16); if (k < 5) crc = MfmDisk.Crc16(crc, h[k]); }
            int idEnd = p + 7 * 16;
            i = idEnd - 1; w = 0;
            // The FDC passes over an ID field with a bad CRC.
            if (crc != (h[5] << 8 | h[6])) continue;
            byte[]? data = null;
            bool ok = false, deleted = false;
            double us = 0;
            ulong v = 0;
            // The WD1772 looks for the data mark within 43 bytes after the ID field.
            for (int j = idEnd; j < Math.Min(bits.Length, idEnd + 43 * 16); j++)
            {
                v = (v << 1) | bits[j];
                if ((v & 0xFFFFFFFFFFFF) != 0x448944894489) continue;
                int q = j + 1, size = 128 << (h[4] & 3);
                // Any other mark (the next ID field) means this sector has no data field.
                if (q + (size + 3) * 16 > bits.Length || IbmLayout.DataByte(bits, q) is not (>= 0xF8 and <= 0xFB)) break;
                int mark = IbmLayout.DataByte(bits, q);
                ushort c2 = MfmDisk.Crc16(0xCDB4, mark);
                data = new byte[size];
                for (int k = 0; k < size; k++) c2 = MfmDisk.Crc16(c2, data[k] = (byte)IbmLayout.DataByte(bits, q + 16 + k * 16));
                ok = c2 == (IbmLayout.DataByte(bits, q + 16 + size * 16) << 8 | IbmLayout.DataByte(bits, q + 32 + size * 16));
                deleted = mark == 0xF8;
                if (time != null) us = (time[q + 16 + size * 16] - time[q + 16]) * usPerTick;
                i = q + (size + 3) * 16 - 1;
                break;
            }
            views.Add(new View(rev, start, h[1], h[2], h[3], h[4], (ushort)(h[5] << 8 | h[6]), data, ok, deleted, us));
        }
        return sync;
    }

    /// <summary>Die Spur als Bytes, wie READ TRACK sie liest: jedes Sync-Byte A1 richtet die
    /// Bytegrenze neu aus.</summary>
    private static (byte[], int) TrackBytes(byte[] bits, int cells)
    {
        var img = new List<byte>(cells / 16);
        int firstSync = -1, end = Math.Min(cells, bits.Length);
        for (int p = 0; p + 16 <= end; p += 16)
        {
            int s = p;
            while (s < p + 16 && s + 16 <= end && Word(bits, s) != 0x4489) s++;
            if (s < p + 16 && s + 16 <= end)
            {
                p = s;
                if (firstSync < 0) firstSync = img.Count;
            }
            img.Add((byte)IbmLayout.DataByte(bits, p));
        }
        return (img.ToArray(), Math.Max(0, firstSync));
    }

    private static int Word(byte[] b, int p)
    {
        int v = 0;
        for (int i = 0; i < 16; i++) v = v << 1 | b[p + i];
        return v;
    }

    // --- Schreiben ------------------------------------------------------------------------

    /// <summary>
    /// Die STX-Datei: Dateikopf, dann je Spur Spurkopf, Sektortabelle, Fuzzy-Masken und Spurdaten
    /// (das Spurabbild, falls vorhanden, dann die Sektordaten). Alle Felder little-endian, nur die
    /// ID-CRC steht wie auf der Diskette.
    /// </summary>
    public static byte[] Build(StxImage.Disk disk)
    {
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RSY\0"u8);
        w.Write((ushort)3);                   // Version
        w.Write((ushort)0);                   // Werkzeug
        w.Write((ushort)0);                   // reserviert
        w.Write((byte)disk.Tracks.Count);
        w.Write((byte)2);                     // Revision
        w.Write(0u);                          // reserviert
        foreach (var t in disk.Tracks)
        {
            var fuzzy = t.Sectors.Where(s => (s.Status & StxImage.StFuzzy) != 0).SelectMany(s => s.Fuzzy!).ToArray();
            // With a track image, the track data starts with the sync offset and the image length.
            int image = t.Image != null ? 4 + t.Image.Length : 0;
            int data = image + t.Sectors.Where(s => s.Data != null).Sum(s => s.Size);
            w.Write((uint)(16 + 16 * t.Sectors.Count + fuzzy.Length + data));
            w.Write((uint)fuzzy.Length);
            w.Write((ushort)t.Sectors.Count);
            w.Write((ushort)(StxImage.TrkSect | (t.Image != null ? StxImage.TrkImage | StxImage.TrkSync : 0)));
            w.Write((ushort)t.Length);
            w.Write((byte)(t.Cyl | t.Head << 7));
            w.Write((byte)0);                 // Spurart
            int off = image;
            foreach (var s in t.Sectors)
            {
                w.Write((uint)(s.Data != null ? off : 0));
                if (s.Data != null) off += s.Size;
                w.Write((ushort)s.Position);
                w.Write((ushort)s.ReadTime);
                w.Write((byte)s.Track);
                w.Write((byte)s.Side);
                w.Write((byte)s.Number);
                w.Write((byte)s.SizeCode);
                w.Write((byte)(s.IdCrc >> 8));
                w.Write((byte)s.IdCrc);
                // A sector without data is always marked record-not-found, so a reader never
                // follows its offset.
                w.Write((byte)(s.Data == null ? s.Status | StxImage.StRnf : s.Status));
                w.Write((byte)0);             // reserviert
            }
            w.Write(fuzzy);
            if (t.Image != null)
            {
                w.Write((ushort)t.FirstSync);
                w.Write((ushort)t.Image.Length);
                w.Write(t.Image);
            }
            foreach (var s in t.Sectors)
                if (s.Data != null) w.Write(s.Data, 0, s.Size);
        }
        w.Flush();
        return ms.ToArray();
    }
}
