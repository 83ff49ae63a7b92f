namespace RetroFluxer.Services;

/// <summary>
/// The 1541's GCR on flux. Reading turns the flux of a track into bit cells of the speed zone,
/// cuts them into revolutions at the index holes and keeps one revolution as G64 track bytes,
/// starting at the sync behind the longest gap; several revolutions and reads are merged sector by
/// sector. Writing turns G64 track bytes back into flux for one revolution of the drive.
/// </summary>
public static class C64Flux
{
    /// <summary>A 1541 turns at 300 rpm; the cell lengths of the zones refer to this revolution.</summary>
    const double NominalRev = 0.2;

    /// <summary>Bit cell of a speed zone: the 1541 divides 16 MHz by 16 - zone and takes four
    /// steps per bit, so zone 3 gives 3.25 µs and zone 0 gives 4 µs.</summary>
    public static double CellSeconds(int zone) => (16 - zone) * 4 / 16e6;

    /// <summary>One revolution of bit cells, rotated to the chosen start.</summary>
    sealed class Rev
    {
        public int Number;                                     // among all whole revolutions read
        public byte[] B = [];                                  // one byte per bit cell
        public int Index;                                      // where the index hole lies in B
        public List<(int Start, int End)> Syncs = [];          // first one bit, first bit behind
        public byte[] Data = [];                               // B packed as G64 track bytes
        public G64Track Info = null!;
        public Dictionary<int, byte[]> Sectors = [];
        // Syncs with at least two checked GCR blocks, at least two raw syncs, or regular data
        // without syncs; noise from an unformatted track gives none of these.
        public bool HasData => Info.Syncs > 0 || Info.RawSyncs >= 2 || G64.IsSynclessData(Data);
    }

    public static C64TrackRead Analyze(FluxTrack t, int halfIndex, int zone = -1)
        => Analyze(new List<FluxTrack> { t }, halfIndex, zone);

    public static C64TrackRead Analyze(List<FluxTrack> t, int halfIndex) => Analyze(t, halfIndex, -1);

    /// <summary>All revolutions of all reads at one zone: the one with the most good sectors is
    /// kept, and its bad sectors are replaced by good copies from the other revolutions.</summary>
    static C64TrackRead Analyze(List<FluxTrack> tracks, int halfIndex, int zone)
    {
        var res = new C64TrackRead { HalfIndex = halfIndex, Zone = zone };
        var reads = tracks.Where(x => x.Flux.Count > 0).ToList();
        // Tracks above 40 are written in the zone of track 40.
        if (zone < 0) res.Zone = reads.Count > 0 ? FindZone(reads.MaxBy(x => x.Flux.Count)!)
                                                 : G64.StandardSpeed(Math.Min(halfIndex / 2 + 1, 40));
        if (reads.Count == 0) return res;
        res.Rpm = 60.0 / reads.Average(x => x.RevolutionSeconds);
        var revs = Revolutions(reads, halfIndex, res.Zone, out res.Revs);
        var best = revs.Where(r => r.HasData).OrderByDescending(r => r.Info.SectorsOk)
            .ThenBy(r => r.Info.Errors).ThenByDescending(r => r.Info.Syncs).FirstOrDefault();
        if (best == null) return res;
        res.BestRev = best.Number;
        var (bits, index) = Merge(best, revs);
        res.Data = Pack(bits);
        res.IndexOffset = index % Math.Max(1, res.Data.Length * 8);
        res.Info = G64.AnalyzeTrack(halfIndex, res.Data, res.Zone).track;
        res.HasData = true;
        res.NoSync = res.Info.Syncs == 0;
        // Syncs but not a single DOS header: the track is kept as it is, in its own format.
        res.RawFormat = !res.NoSync && res.Info.HeaderTrack == 0;
        res.WeakBytes = res.NoSync ? 0 : Weak(bits, index, revs);
        if (res.NoSync)
            res.Note = G64.FillPattern(res.Data) is { } fill ? $"keine Syncs – Füllmuster {fill}" : "keine Syncs – Rohdaten übernommen";
        return res;
    }

    /// <summary>The same sectors are missing in every revolution, so the fault is on the disk and
    /// not in the reading.</summary>
    public static bool IsFixedDefect(List<FluxTrack> t, C64TrackRead r)
    {
        if (!r.HasData || r.NoSync || r.Info.SectorsOk >= r.Info.Expected) return false;
        var revs = Revolutions(t.Where(x => x.Flux.Count > 0).ToList(), r.HalfIndex, r.Zone, out _);
        if (revs.Count < 2) return false;
        var first = revs[0].Sectors.Keys.ToHashSet();
        // A merged result with more sectors than each revolution had is no fixed fault.
        return first.Count == r.Info.SectorsOk && revs.All(x => first.SetEquals(x.Sectors.Keys));
    }

    /// <summary>GCR track bytes as flux for one revolution of revSec, written from the index.
    /// The cell of the zone is scaled to the drive's speed, and a track too long for the
    /// revolution is packed tighter; the rest of a shorter one is filled with the gap pattern in
    /// front of the track's start.
    /// offset: bit of the track that lies at the index (from a read); align: the header of
    /// sector 0 goes to the index; flippy: the disk runs the other way, so the flux is reversed.</summary>
    public static List<int> TrackToFlux(byte[] gcr, int zone, double revSec, double sampleFreq, int offset, bool flippy, bool align)
    {
        var flux = new List<int>();
        var bits = Unpack(gcr);
        int n = bits.Length;
        if (n == 0) return flux;
        int start = offset > 0 ? offset % n : align ? SectorZero(bits) : 0;
        double cell = CellSeconds(zone) * revSec / NominalRev;
        if (n * cell > revSec) cell = revSec / n;
        int cells = Math.Max(n, (int)(revSec / cell)), fill = cells - n, cut = n - start;
        double ticks = cell * sampleFreq, acc = 0;
        long last = 0;
        int run = 0;
        for (int i = 0; i < cells; i++)
        {
            run++;
            // The filler 1 0 1 0 … goes in front of the track's first bit, where a read puts the
            // sync behind the longest gap, and never makes three zeros in a row after GCR.
            int bit = i < cut ? bits[start + i] : i < cut + fill ? (i - cut + 1) % 2 : bits[i - cut - fill];
            if (bit == 0) continue;
            // The running position is rounded, so the rounding errors do not add up.
            acc += run * ticks;
            run = 0;
            long at = (long)Math.Round(acc);
            flux.Add((int)(at - last));
            last = at;
        }
        if (flippy) flux.Reverse();
        return flux;
    }

    /// <summary>Compares a written track with what was read back: the DOS sectors where it has
    /// any ("a/b Sektoren"), otherwise the pieces between its syncs ("a/b Stücke"), otherwise
    /// how much of the bit stream is found again.</summary>
    public static (bool Ok, string Info) Verify(byte[] gcr, int halfIndex, int zone, FluxTrack t)
    {
        var (want, wantSectors) = G64.AnalyzeTrack(halfIndex, gcr, zone);
        var read = Analyze(t, halfIndex, zone);
        if (!read.HasData)
        {
            var empty = want.Syncs == 0 && want.RawSyncs < 2 && !G64.IsSynclessData(gcr);
            return (empty, empty ? "leere Spur" : "keine Daten zurückgelesen");
        }
        if (wantSectors.Count > 0)
        {
            var got = G64.AnalyzeTrack(halfIndex, read.Data, read.Zone).headers;
            int same = wantSectors.Count(s => got.TryGetValue(s.Key, out var d) && d.AsSpan().SequenceEqual(s.Value));
            return (same == wantSectors.Count, $"{same}/{wantSectors.Count} Sektoren");
        }
        var bits = Unpack(gcr);
        var back = BitString(Unpack(read.Data));
        back += back;                                          // pieces over the end of the read
        var syncs = SyncRuns(bits);
        if (syncs.Count > 0)
        {
            int found = 0;
            for (int i = 0; i < syncs.Count; i++)
            {
                // The last byte in front of the next sync is left out: a read ends its track
                // in front of a sync on a whole byte.
                int from = syncs[i].End, to = syncs[(i + 1) % syncs.Count].Start;
                int len = Math.Max(0, (to - from + bits.Length) % bits.Length - 8);
                if (back.Contains(BitString(Cyclic(bits, from, len)), StringComparison.Ordinal)) found++;
            }
            // Single pieces may hold weak bits or the splice; most must come back.
            return (found * 10 >= syncs.Count * 9, $"{found}/{syncs.Count} Stücke");
        }
        // Without syncs: 64-bit pieces every 512 bits.
        int total = 0, hit = 0;
        var all = BitString(bits);
        for (int i = 0; i + 64 <= all.Length; i += 512, total++)
            if (back.Contains(all.Substring(i, 64), StringComparison.Ordinal)) hit++;
        double share = total == 0 ? 0 : (double)hit / total;
        return (share >= 0.9, $"ohne Syncs · {share * 100:0} % wiedergefunden");
    }

    /// <summary>The bit cells of each whole revolution, one byte per cell.</summary>
    public static List<byte[]> FluxToRevolutions(FluxTrack t, double cellTicks)
    {
        var (bits, cuts) = Cells(t, cellTicks);
        var revs = new List<byte[]>();
        for (int r = 0; r + 1 < cuts.Count; r++) revs.Add(bits.GetRange(cuts[r], cuts[r + 1] - cuts[r]).ToArray());
        return revs;
    }

    /// <summary>Bit cells (one byte each) as a string of '0' and '1'.</summary>
    public static string BitString(byte[] bits)
        => string.Create(bits.Length, bits, (s, b) => { for (int i = 0; i < b.Length; i++) s[i] = b[i] != 0 ? '1' : '0'; });

    // ---------- reading ----------

    /// <summary>Bit cells of a whole flux stream at a cell length in sample ticks, and the bit
    /// position of every index hole the stream reaches. The cell follows the flux slowly, by
    /// at most 12 %.</summary>
    static (List<byte> Bits, List<int> Cuts) Cells(FluxTrack t, double cellTicks)
    {
        var idx = new List<long>();
        long at = 0;
        foreach (var d in t.Index) { at += d; idx.Add(at); }
        var bits = new List<byte>(t.Flux.Count * 2);
        var cuts = new List<int>();
        double cell = cellTicks;
        long now = 0;
        int k = 0;
        foreach (int f in t.Flux)
        {
            int n = Math.Max(1, (int)Math.Round(f / cell));
            // An index hole inside this interval falls on the cell that passes under it.
            for (; k < idx.Count && idx[k] < now + f; k++)
                cuts.Add(bits.Count + Math.Min(n - 1, (int)((idx[k] - now) / cell)));
            for (int i = 1; i < n; i++) bits.Add(0);
            bits.Add(1);
            now += f;
            if (n <= 4) cell = Math.Clamp(cell + (f / (double)n - cell) * 0.02, cellTicks * 0.88, cellTicks * 1.12);
        }
        // An index a few cells behind the last flux change still closes the revolution.
        if (k < idx.Count && idx[k] - now <= 8 * cellTicks) cuts.Add(bits.Count);
        return (bits, cuts);
    }

    /// <summary>The zone whose cell is nearest to the mean cell of the flux, taken over the
    /// intervals of one to three cells and scaled to 300 rpm.</summary>
    static int FindZone(FluxTrack t)
    {
        double scale = Scale(t), cell = (CellSeconds(0) + CellSeconds(3)) / 2 * scale * t.SampleFreq;
        for (int round = 0; round < 4; round++)
        {
            double sum = 0;
            long cells = 0;
            foreach (int f in t.Flux)
            {
                int n = (int)Math.Round(f / cell);
                if (n is >= 1 and <= 3) { sum += f; cells += n; }
            }
            if (cells == 0) break;
            cell = sum / cells;
        }
        double sec = cell / t.SampleFreq / scale;
        return Enumerable.Range(0, 4).MinBy(z => Math.Abs(CellSeconds(z) - sec));
    }

    /// <summary>Revolution of the reading drive against 300 rpm; without a plausible index the
    /// nominal speed.</summary>
    static double Scale(FluxTrack t) => t.RevolutionSeconds is > 0.15 and < 0.25 ? t.RevolutionSeconds / NominalRev : 1;

    /// <summary>The whole revolutions of the reads, each taken from the sync behind its longest
    /// gap (on a DOS track the header of the first sector) for one revolution on, so that the
    /// flux under the index is read in one piece; the last revolution of a read has nothing
    /// behind it and is left out unless it is the only one. whole counts all of them.</summary>
    static List<Rev> Revolutions(List<FluxTrack> reads, int halfIndex, int zone, out int whole)
    {
        var list = new List<Rev>();
        whole = 0;
        foreach (var t in reads)
        {
            var (bits, cuts) = Cells(t, CellSeconds(zone) * t.SampleFreq * Scale(t));
            for (int r = 0; r + 1 < cuts.Count; r++, whole++)
            {
                int n = cuts[r + 1] - cuts[r];
                if (n < 64) continue;
                var one = bits.GetRange(cuts[r], n).ToArray();
                int start = 0;
                var syncs = SyncRuns(one);
                if (syncs.Count > 0)
                {
                    int bestGap = -1;
                    for (int i = 0; i < syncs.Count; i++)
                    {
                        var next = syncs[(i + 1) % syncs.Count];
                        int gap = (next.Start - syncs[i].End + n) % n;
                        if (gap > bestGap) { bestGap = gap; start = next.Start; }
                    }
                }
                int from = cuts[r] + start;
                if (from + n > bits.Count && cuts.Count > 2) continue;
                var rev = new Rev
                {
                    Number = whole,
                    B = from + n <= bits.Count ? bits.GetRange(from, n).ToArray() : Cyclic(one, start, n),
                    Index = (n - start) % n,
                };
                rev.Syncs = Blocks(rev.B);
                rev.Data = Pack(rev.B);
                (rev.Info, rev.Sectors) = G64.AnalyzeTrack(halfIndex, rev.Data, zone);
                list.Add(rev);
            }
        }
        return list;
    }

    /// <summary>The best revolution with each bad sector (header and data block) replaced by a
    /// good copy of the same sector from another revolution; a sector whose header cannot be
    /// read is taken from the same place of the track. Returns the bits and the index position.</summary>
    static (byte[] Bits, int Index) Merge(Rev best, List<Rev> revs)
    {
        int track = best.Info.HeaderTrack;
        if (track == 0 || best.Info.SectorsOk >= best.Info.Expected || revs.Count < 2) return (best.B, best.Index);
        var good = best.Sectors.Keys.ToHashSet();
        var donors = revs.Where(r => r != best).SelectMany(r => Enumerable.Range(0, r.Syncs.Count)
            .Select(i => (Rev: r, Run: i, Sector: GoodSector(r, i, track))).Where(x => x.Sector >= 0)).ToList();
        var o = new List<byte>(best.B.Length + 512);
        int pos = 0, index = best.Index;
        for (int i = 0; i < best.Syncs.Count; i++)
        {
            if (Block(best, i) != 0x08 || GoodSector(best, i, track) >= 0) continue;
            var h = Gcr(best.B, best.Syncs[i].End, 8);
            int sec = h != null && (h[1] ^ h[2] ^ h[3] ^ h[4] ^ h[5]) == 0 && h[3] == track ? h[2] : -1;
            if (sec >= 0 && good.Contains(sec)) continue;
            var d = donors.FirstOrDefault(x => sec >= 0 ? x.Sector == sec
                : !good.Contains(x.Sector) && Near(Where(best, best.Syncs[i].Start), Where(x.Rev, x.Rev.Syncs[x.Run].Start)));
            if (d.Rev == null) continue;
            // The unit ends behind its data block, or at the next sync when that is none.
            int from = best.Syncs[i].Start, to = End(best, Block(best, i + 1) == 0x07 ? i + 2 : i + 1);
            int dFrom = d.Rev.Syncs[d.Run].Start, dTo = End(d.Rev, d.Run + 2);
            for (; pos < from; pos++) o.Add(best.B[pos]);
            o.AddRange(d.Rev.B.AsSpan(dFrom, dTo - dFrom).ToArray());
            if (to <= best.Index) index += (dTo - dFrom) - (to - from);
            pos = to;
            good.Add(d.Sector);
        }
        if (o.Count == 0) return (best.B, best.Index);
        for (; pos < best.B.Length; pos++) o.Add(best.B[pos]);
        return (o.ToArray(), Math.Clamp(index, 0, o.Count - 1));
    }

    /// <summary>Counts the bytes of the blocks behind the syncs that do not read the same in most
    /// revolutions: 10 bytes of a header, 325 of a data block, and up to two bytes before the
    /// next sync otherwise, so that gaps and write splices are left out.</summary>
    static int Weak(byte[] bits, int index, List<Rev> revs)
    {
        if (revs.Count < 2) return 0;
        var b = new Rev { B = bits, Index = index, Syncs = Blocks(bits) };
        int weak = 0;
        for (int i = 0; i < b.Syncs.Count; i++)
        {
            int kind = Kind(b, i);
            double where = Where(b, b.Syncs[i].Start);
            var same = new List<(byte[] B, int From, int Len)>();
            foreach (var r in revs)
            {
                // The run of the same kind nearest to the same place of the track.
                int j = Enumerable.Range(0, r.Syncs.Count).Where(x => Kind(r, x) == kind && Near(where, Where(r, r.Syncs[x].Start)))
                    .DefaultIfEmpty(-1).MinBy(x => x < 0 ? 1 : Distance(where, Where(r, r.Syncs[x].Start)));
                if (j >= 0) same.Add((r.B, r.Syncs[j].End, Compared(r, j)));
            }
            if (same.Count < 2) continue;
            int bytes = same.Min(x => x.Len) / 8;
            for (int k = 0; k < bytes; k++)
            {
                var values = same.Select(x => Byte(x.B, x.From + k * 8)).ToList();
                if (values.GroupBy(v => v).Max(g => g.Count()) * 2 <= values.Count) weak++;
            }
        }
        return weak;
    }

    /// <summary>Bits of a block behind sync run i that are compared between revolutions.</summary>
    static int Compared(Rev r, int i) => Block(r, i) switch
    {
        0x08 => 80,
        0x07 => 2600,
        _ => Math.Max(0, (End(r, i + 1) - r.Syncs[i].End) - 16),
    };

    /// <summary>The first GCR byte behind sync run i, or -1.</summary>
    static int Block(Rev r, int i) => i < r.Syncs.Count && Gcr(r.B, r.Syncs[i].End, 1) is { } b ? b[0] : -1;

    /// <summary>What a block is taken as: its first GCR byte, or its first ten bits plus 256.</summary>
    static int Kind(Rev r, int i)
    {
        int b = Block(r, i);
        if (b >= 0) return b;
        int v = 0;
        for (int k = 0; k < 10; k++) v = v << 1 | r.B[(r.Syncs[i].End + k) % r.B.Length];
        return 256 + v;
    }

    /// <summary>The sector of a header at sync run i whose data block behind the next sync is
    /// good as well, or -1.</summary>
    static int GoodSector(Rev r, int i, int track)
    {
        if (i + 1 >= r.Syncs.Count) return -1;
        var h = Gcr(r.B, r.Syncs[i].End, 8);
        if (h == null || h[0] != 0x08 || (h[1] ^ h[2] ^ h[3] ^ h[4] ^ h[5]) != 0 || h[3] != track) return -1;
        var d = Gcr(r.B, r.Syncs[i + 1].End, 258);
        if (d == null || d[0] != 0x07) return -1;
        byte cs = 0;
        for (int k = 1; k <= 256; k++) cs ^= d[k];
        return cs == d[257] ? h[2] : -1;
    }

    /// <summary>Start of sync run i, or the end of the revolution.</summary>
    static int End(Rev r, int i) => i < r.Syncs.Count ? r.Syncs[i].Start : r.B.Length;

    /// <summary>Place of a bit on the track as a share of the revolution from the index.</summary>
    static double Where(Rev r, int bit) => (double)((bit - r.Index + r.B.Length) % r.B.Length) / r.B.Length;

    static double Distance(double a, double b) { double d = Math.Abs(a - b); return Math.Min(d, 1 - d); }

    /// <summary>Within half a percent of a revolution, about 300 bits.</summary>
    static bool Near(double a, double b) => Distance(a, b) < 0.005;

    // ---------- bits ----------

    /// <summary>Runs of at least ten one bits, also over the end of the revolution, sorted by
    /// start; none where every bit is one.</summary>
    static List<(int Start, int End)> SyncRuns(byte[] b)
    {
        var runs = new List<(int Start, int End)>();
        int n = b.Length, z = Array.IndexOf(b, (byte)0), run = 0;
        if (z < 0) return runs;
        for (int i = 1; i <= n; i++)
        {
            int p = (z + i) % n;
            if (b[p] != 0) { run++; continue; }
            if (run >= 10) runs.Add(((p - run + n) % n, p));
            run = 0;
        }
        runs.Sort();
        return runs;
    }

    /// <summary>The sync runs of a revolution that starts at a sync: one bits at its end belong to
    /// the run at its start.</summary>
    static List<(int Start, int End)> Blocks(byte[] b)
        => SyncRuns(b).Select(x => x.Start > x.End ? (Start: 0, x.End) : x).OrderBy(x => x.Start).ToList();

    /// <summary>The sync run in front of the header of sector 0, or the start.</summary>
    static int SectorZero(byte[] bits)
    {
        foreach (var (start, end) in SyncRuns(bits))
            if (Gcr(bits, end, 8) is { } h && h[0] == 0x08 && h[2] == 0) return start;
        return 0;
    }

    /// <summary>count GCR bytes from bit position at, over the end of the revolution; null at an
    /// invalid code.</summary>
    static byte[]? Gcr(byte[] b, int at, int count)
    {
        var o = new byte[count];
        for (int i = 0; i < count; i++)
        {
            int hi = 0, lo = 0;
            for (int k = 0; k < 5; k++) hi = hi << 1 | b[(at + i * 10 + k) % b.Length];
            for (int k = 5; k < 10; k++) lo = lo << 1 | b[(at + i * 10 + k) % b.Length];
            if (G64.GcrToNibble[hi] < 0 || G64.GcrToNibble[lo] < 0) return null;
            o[i] = (byte)(G64.GcrToNibble[hi] << 4 | G64.GcrToNibble[lo]);
        }
        return o;
    }

    static int Byte(byte[] b, int at)
    {
        int v = 0;
        for (int k = 0; k < 8; k++) v = v << 1 | b[(at + k) % b.Length];
        return v;
    }

    /// <summary>len bits from position from, over the end.</summary>
    static byte[] Cyclic(byte[] b, int from, int len)
    {
        var o = new byte[len];
        for (int i = 0; i < len; i++) o[i] = b[(from + i) % b.Length];
        return o;
    }

    /// <summary>Bit cells to track bytes, highest bit first. The up to seven cells beyond the
    /// last whole byte are left out: they are the end of the gap in front of the start, and a
    /// track written back and read again keeps its length and index position.</summary>
    static byte[] Pack(byte[] bits)
    {
        var o = new byte[bits.Length / 8];
        for (int i = 0; i < o.Length * 8; i++)
            if (bits[i] != 0) o[i >> 3] |= (byte)(0x80 >> (i & 7));
        return o;
    }

    static byte[] Unpack(byte[] data)
    {
        var o = new byte[data.Length * 8];
        for (int i = 0; i < o.Length; i++) o[i] = (byte)((data[i >> 3] >> (7 - (i & 7))) & 1);
        return o;
    }
}
