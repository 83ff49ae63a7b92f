/*
 * Builds the layout of an IBM-style FM or MFM floppy track from key/value track parameters, writes
 * sector data into a cell stream, and reads a cell stream back into sector data. From works out
 * the gap sizes, the data rate, the track length in bit cells and the byte position of each ID and
 * data field. ForContainer calls From and then overwrites the generated CHRN values with the
 * caller's values. Encode walks the index mark and the sectors in position order, filling gaps up
 * to each precomputed position through the private Cells writer. Decode scans cells for sync marks
 * and checks CRCs, and EncodeImage and ToImage map sectors to a flat image in ascending R order.
 */
using System.Collections;

namespace RetroFluxer.Services;

public sealed class IbmLayout
{
    // fdc_tables.cpp
    private static readonly int[] FmGap3 = [27, 42, 58, 138, 255, 255, 255, 255];
    private static readonly int[] MfmGap3 = [32, 54, 84, 116, 255, 255, 255, 255];

    public bool Fm;
    /// <summary>
    /// Presync is the number of zero bytes before each mark and Synclen the number of mark bytes
    /// counted in the layout: 6 and 1 for FM, 12 and 4 for MFM.
    /// </summary>
    public int Presync, GapByte, Synclen;
    /// <summary>
    /// Byte offset of the index mark's sync, or null when iam=no.
    /// </summary>
    public int? IamPos;
    public double TimePerRev;
    public int TrackLenBc;   // bit cells (BC_ARRAY_SIZE)
    public double CellSeconds => TimePerRev / TrackLenBc;
    public List<IbmSector> Sectors = [];
    public int? ImgBps;      // per-sector skip
    /// <summary>
    /// Set by From when the laid-out cells exceed the nominal revolution by more than 5%.
    /// </summary>
    public bool Oversized;   // TLEN むり
    /// <summary>
    /// Track length in bytes, which Encode pads up to at the end.
    /// </summary>
    internal int _tlenBytes;

    public int ImageBytes => Sectors.Sum(s => ImgBps ?? s.Size);
    public IEnumerable<IbmSector> ByR => Sectors.OrderBy(s => s.R);

    // TrackDef の params:
    //   secs,bps=csv,rate,rpm,interleave,cskew,hskew,h,id,
    //   gap1..gap4a,gapbyte,iam=yes|no,img_bps
    // rpm=auto は 300
    public static IbmLayout ForContainer(
        bool fm, int rate, int rpm,
        IReadOnlyList<(int C, int H, int R, int N, int Mark)> secs, int cyl, int head,
        IDictionary<string, string>? extra = null)
    {
        // bps lists 128 << N for each sector, so N=2 becomes "512".
        var td = new TrackDef
        {
            Format = fm ? "ibm.fm" : "ibm.mfm",
            Params =
            {
                ["secs"] = secs.Count.ToString(),
                ["bps"]  = secs.Count == 0 ? "512" : string.Join(",", secs.Select(s => (128 << s.N).ToString())),
                ["rate"] = rate.ToString(), ["rpm"] = rpm.ToString(),
            },
        };
        // Extra keys override the generated secs, bps, rate and rpm.
        if (extra != null) foreach (var (k, v) in extra) td.Params[k] = v;
        // From only returns null for non-IBM formats, and Format here is always ibm.fm or ibm.mfm.
        var lay = From(td, cyl, head)!;
        // From() は CHRN テーブルを typical 値で埋めるので、実データ値で上書き
        for (int k = 0; k < lay.Sectors.Count && k < secs.Count; k++)
            lay.Sectors[k] = lay.Sectors[k] with { C = secs[k].C, H = secs[k].H, R = secs[k].R, N = secs[k].N, Mark = secs[k].Mark };
        return lay;
    }

    /// <summary>
    /// Returns null for a missing key or "auto". A 0x prefix parses as hex, so "0x4E" gives 78, and
    /// bad text throws.
    /// </summary>
    private static int? Opt(TrackDef t, string k)
    {
        if (!t.Params.TryGetValue(k, out var v) || v == "auto") return null;
        v = v.Trim();
        return v.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToInt32(v[2..], 16) : int.Parse(v);
    }

    /// <summary>
    /// Entries are "size" or "size*count", so "512*9,1024" yields nine 2s followed by one 3. A size
    /// that is not 128 &lt;&lt; n for n up to 23 throws.
    /// </summary>
    public static List<int> SizeList(TrackDef t)
    {
        var list = new List<int>();
        foreach (var s in t.Str("bps", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = s.Trim().Split('*');
            int bps = int.Parse(kv[0]), cnt = kv.Length > 1 ? int.Parse(kv[1]) : 1;
            int n = 0;
            while (bps != (128 << n)) if (++n > 23) throw new FormatException($"bps {bps} is not 128 << n");
            for (int i = 0; i < cnt; i++) list.Add(n);
        }
        return list;
    }

    // fdc_tables.cpp over_ibm_sec_map
    public static int[] SecMap(int nsec, int interleave, int cskew, int hskew, int cyl, int head)
    {
        // map[slot] holds a logical sector index. Each next index lands interleave slots later and
        // steps forward on collision; with nsec=9, interleave=2 and start 0 the result is
        // [0,5,1,6,2,7,3,8,4].
        var map = Enumerable.Repeat(-1, nsec).ToArray();
        // The start slot is skewed by cylinder and head, and the guard avoids a modulo by zero.
        int pos = nsec != 0 ? (cyl * cskew + head * hskew) % nsec : 0;
        for (int i = 0; i < nsec; i++)
        {
            while (map[pos] != -1) pos = (pos + 1) % nsec;
            map[pos] = i;
            pos = (pos + interleave) % nsec;
        }
        return map;
    }

    // IBM/FM トラックの幾何を組み立てる。
    // TrackLenBc とセクタ位置はここで確定する。
    public static IbmLayout? From(TrackDef td, int cyl, int head)
    {
        bool mfm = td.Format == "ibm.mfm", fm = td.Format == "ibm.fm";
        if (!mfm && !fm) return null;
        var L = new IbmLayout
        {
            Fm = fm, Presync = fm ? 6 : 12,
            GapByte = fm ? 255 : 78, Synclen = fm ? 1 : 4,
        };
        int gap1d = fm ? 26 : 50, gap2d = fm ? 11 : 22, gap4ad = fm ? 40 : 80;
        int[] tab3 = fm ? FmGap3 : MfmGap3;

        int nsec = Opt(td, "secs") ?? 0;
        var sz = SizeList(td);
        // Sectors beyond the size list reuse its last entry, and an empty list gives N=2.
        int SecN(int i) => i < sz.Count ? sz[i] : (sz.Count > 0 ? sz[^1] : 2);

        L.ImgBps = Opt(td, "img_bps");
        L.GapByte = Opt(td, "gapbyte") ?? L.GapByte;
        bool iam = td.Str("iam", "yes") != "no";
        int? g1 = Opt(td, "gap1"), g2 = Opt(td, "gap2"), g3 = Opt(td, "gap3"), g4a = Opt(td, "gap4a");
        // Without an index mark there is no gap1 either.
        int? gap1 = iam ? g1 ?? gap1d : null;
        // A gap3 of 0 is a placeholder until the rate is known.
        int gap2 = g2 ?? gap2d, gap3 = g3 ?? 0, gap4a = g4a ?? gap4ad;

        int syn = L.Synclen, pre = L.Presync;
        int indexSize = gap4a;
        if (gap1.HasValue) indexSize += pre + syn + gap1.Value;
        int idSize = pre + syn + 4 + 2 + gap2;
        int dataHdr = pre + syn;
        int dataTail = 2 + gap3;
        // total is counted in bytes here and becomes cells at the *16, because each byte is 16
        // clock/data cells.
        long total = indexSize + (long)(idSize + dataHdr + dataTail) * nsec;
        for (int i = 0; i < nsec; i++) total += 128 << SecN(i);
        total *= 16;

        int rate = Opt(td, "rate") ?? 0;
        int rpm = Opt(td, "rpm") ?? 300;
        // Auto rate tries 125 << r (MFM from 250 up to 1000, FM 125 to 250) and picks the first
        // whose cells per revolution plus 3% exceed total. MFM 9×512 at 300 rpm needs 84992 cells,
        // and r=1 gives 103000, so the rate is 250.
        if (rate == 0)
        {
            int r = mfm ? 1 : 0;
            for (int rmax = mfm ? 3 : 1; ; r++)
            {
                // Shift binds looser than division, so this is (15000000 / rpm) << r.
                long tRev = 15_000_000L / rpm << r;
                tRev += tRev * 300L / 10000;
                if (total < tRev || r == rmax) break;
            }
            rate = 125 << r;
        }
        // 高レート MFM: gap2 を 41 に広げる
        if (mfm && g2 == null && rate >= 1000)
        {
            int add = 41 - gap2d;
            idSize += add; total += 16L * nsec * add; gap2 = 41;
        }

        // Cells per revolution: 250 kbps at 300 rpm gives 100000.
        long bitFreq = rate * 400L * 300 / rpm;
        long tRevBits = bitFreq;
        // Slack of 1% of a revolution, reduced by one gap3 when there are sectors, then added to
        // total.
        long maxlen = bitFreq / 100;
        if (g3 == null && nsec != 0)
        {
            // Free cells are split evenly per sector and capped by the table entry for the first
            // sector's N. MFM 9×512 has 15008 free cells, so 15008/144 = 104, which is capped to
            // 84.
            gap3 = (int)Math.Min(Math.Max(0, tRevBits - total) / (16 * nsec), tab3[SecN(0)]);
            dataTail += gap3;
            total += 16L * nsec * gap3;
        }
        if (nsec != 0) maxlen = Math.Max(0, maxlen - gap3 * 16);
        total += maxlen;
        // gap4a is halved only when it was not given explicitly.
        if (total > tRevBits && g4a == null)
        {
            // 収まらなければ gap4a を半分に
            int keep = gap4a / 2;
            indexSize -= gap4a - keep;
            total -= 16L * (gap4a - keep);
            gap4a = keep;
        }
        if (total > tRevBits * 105 / 100) L.Oversized = true;
        // The track length grows to hold the layout rather than truncating it.
        tRevBits = Math.Max(tRevBits, total);
        L.TimePerRev = 60.0 / rpm;
        double bcell = L.TimePerRev / tRevBits;
        L.TrackLenBc = (int)tRevBits;
        L._tlenBytes = (int)(L.TimePerRev / bcell) / 16;

        // Positions are byte offsets from the index.
        int pos = gap4a;
        if (gap1.HasValue)
        {
            pos += pre;
            L.IamPos = pos;
            pos += syn + gap1.Value;
        }
        int id = Opt(td, "id") ?? 1;
        int H = Opt(td, "h") ?? head;
        int interleave = Opt(td, "interleave") ?? 1;
        int cskew = Opt(td, "cskew") ?? 0, hskew = Opt(td, "hskew") ?? 0;
        // Sectors are placed in physical slot order, and k is the logical index, so R = id + k.
        foreach (int k in SecMap(nsec, interleave, cskew, hskew, cyl, head))
        {
            pos += pre;
            // IdamPos and DamPos point past the presync zeros, at the first sync byte.
            int idam = pos;
            int n = SecN(k);
            pos += syn + 4 + 2 + gap2 + pre;
            var s = new IbmSector(idam, pos, cyl, H, id + k, n, 0xfb);
            L.Sectors.Add(s);
            pos += syn + s.Size + 2 + gap3;
        }
        return L;
    }

    private static ushort Crc(ushort crc, int x) => MfmDisk.Crc16(crc, x);
    /// <summary>
    /// Interleaves clock and data bits MSB first, clock before data, into a 16-bit cell word.
    /// </summary>
    public static int FmSync(int dat, int clk = 0xc7)
    {
        int n = 0;
        for (int i = 0; i < 8; i++)
        {
            n = (n << 1) | ((clk >> (7 - i)) & 1);
            n = (n << 1) | ((dat >> (7 - i)) & 1);
        }
        return n;
    }

    /// <summary>
    /// A null from data produces the bad-sector pattern, and a short buffer is zero-padded to
    /// s.Size.
    /// </summary>
    public byte[] Encode(Func<IbmSector, byte[]?> data)
    {
        var w = new Cells(Fm);
        // Gap bytes run up to start, then Presync zeros follow, so calling with pos - Presync puts
        // the mark exactly at pos.
        void GapTo(int start) { w.Fill(GapByte, Math.Max(start - w.Bytes, 0)); w.Fill(0, Presync); }
        var events = new List<(int Pos, IbmSector? S)>();
        if (IamPos is int ip) events.Add((ip, null));
        foreach (var s in Sectors) events.Add((s.IdamPos, s));
        foreach (var (pos, s) in events.OrderBy(e => e.Pos))
        {
            GapTo(pos - Presync);
            if (s == null)
            {   // IAM: FM は D7、MFM は C2C2C2 FC
                // The FM index mark uses clock D7 with data FC.
                if (Fm) w.Raw(FmSync(0xfc, 0xd7));
                else { w.Raw(0x5224); w.Raw(0x5224); w.Raw(0x5224); w.Byte(0xfc); }
                continue;
            }
            ushort crc;
            // CRC starts at 0xffff plus the mark for FM. For MFM the raw sync words are not fed to
            // Crc, and it starts from 0xcdb4 instead.
            if (Fm) { crc = Crc(0xffff, 0xfe); w.Raw(FmSync(0xfe, 0xc7)); }
            else { crc = Crc(0xcdb4, 0xfe); w.Raw(0x4489); w.Raw(0x4489); w.Raw(0x4489); w.Byte(0xfe); }
            foreach (int d in new[] { s.C, s.H, s.R, s.N }) { w.Byte(d); crc = Crc(crc, d); }
            // The CRC is written high byte first.
            w.Byte(crc >> 8); w.Byte(crc & 0xff);
            GapTo(s.DamPos - Presync);
            var buf = data(s) ?? Bad(s.Size);
            if (Fm) { crc = Crc(0xffff, s.Mark); w.Raw(FmSync(s.Mark, 0xc7)); }
            else { crc = Crc(0xcdb4, s.Mark); w.Raw(0x4489); w.Raw(0x4489); w.Raw(0x4489); w.Byte(s.Mark); }
            for (int i = 0; i < s.Size; i++)
            {
                int d = i < buf.Length ? buf[i] : 0;
                w.Byte(d); crc = Crc(crc, d);
            }
            w.Byte(crc >> 8); w.Byte(crc & 0xff);
        }
        // No padding is written if the sectors already run past the track length.
        w.Fill(GapByte, Math.Max(_tlenBytes - w.Bytes, 0));
        return w.C.ToArray();
    }

    private static byte[] Bad(int size)
    {
        // The 16-byte text repeats across the whole sector.
        var pat = "-=[BAD SECTOR]=-"u8.ToArray();
        var b = new byte[size];
        for (int i = 0; i < size; i++) b[i] = pat[i % 16];
        return b;
    }

    // img の skip に沿って各セクタを encode する
    public byte[] EncodeImage(byte[] img, int offset)
    {
        var map = new Dictionary<IbmSector, int>();
        int p = offset;
        // Image offsets follow ascending R with a stride of ImgBps or the sector size.
        foreach (var s in ByR) { map[s] = p; p += ImgBps ?? s.Size; }
        // Sectors that would read past the image end get null and so the bad pattern.
        return Encode(s => map[s] + s.Size <= img.Length ? img.AsSpan(map[s], s.Size).ToArray() : null);
    }

    // ---------------- Decode ----------------
    // b: セル列（1 要素 1 ビット）。戻り値 sector# -> data
    internal static int DataByte(byte[] b, int p)
    { int n = 0; for (int i = 0; i < 8; i++) n = (n << 1) | (p + i * 2 + 1 < b.Length ? b[p + i * 2 + 1] : 0); return n; }
    /// <summary>
    /// Reads 16 consecutive cells MSB first, with 0 for cells past the end.
    /// </summary>
    private static int Word(byte[] b, int p)
    { int n = 0; for (int i = 0; i < 16; i++) n = (n << 1) | (p + i < b.Length ? b[p + i] : 0); return n; }

    /// <summary>
    /// Returns R mapped to data. Only sectors whose C, H and R appear in the layout with the same N
    /// are kept, and the first good copy of each R wins.
    /// </summary>
    public Dictionary<int, byte[]> Decode(byte[] b, int cyl)
    {
        var res = new Dictionary<int, byte[]>();
        var want = new Dictionary<(int, int, int), int>();
        // TryAdd keeps the first entry on duplicate CHR.
        foreach (var s in Sectors) want.TryAdd((s.C, s.H, s.R), s.N);

        int idmark = FmSync(0xfe);
        var dmarks = new HashSet<int> { FmSync(0xfb), FmSync(0xf8), FmSync(0xfa), FmSync(0xf9) };
        int cur = -1, N = 0, datap = -1;
        bool fm = Fm;

        // Shift register of the most recent cells.
        ulong d = 0;
        for (int bi = 0; bi < b.Length; bi++)
        {
            d = (d << 1) | b[bi];
            int p, dat;
            ushort crc;
            if (!fm)
            {
                // MFM detects three 0x4489 sync words in the last 48 cells, reads the mark byte
                // from the next 16 cells and leaves p just after it.
                if ((d & 0xffffffffffff) != 0x448944894489) continue;
                p = bi + 1; dat = DataByte(b, p); p += 16;
            }
            else
            { // p はマークの直後
                // FM matches the last 16 cells against the marks with a C7 clock. The data bits
                // sit at bit positions 14, 12, ... 0.
                int shift = (int)(d & 0xffff);
                if (shift != idmark && !dmarks.Contains(shift)) continue;
                p = bi + 1; dat = 0;
                for (int i = 0; i < 8; i++) dat = (dat << 1) | (int)((d >> (14 - 2 * i)) & 1);
            }
            crc = fm ? Crc(0xffff, dat) : Crc(0xcdb4, dat);
            if (dat == 0xfe)
            { // ID アドレスマーク
                // The ID field needs 6 bytes, which is 96 cells.
                if (p + 96 > b.Length) break;
                var s = new int[6];
                for (int i = 0; i < 6; i++) { s[i] = DataByte(b, p + i * 16); if (i < 4) crc = Crc(crc, s[i]); }
                cur = -1;
                // On a match the scan jumps past the ID field and clears d so those cells cannot
                // match again.
                if (crc == (s[4] << 8 | s[5]) && want.TryGetValue((s[0], s[1], s[2]), out int n) && n == s[3] && !res.ContainsKey(s[2]))
                { cur = s[2]; N = s[3]; datap = p; bi = p + 96 - 1; d = 0; }
            }
            else if (dat >= 0xf8 && dat <= 0xfb && cur >= 0)
            { // データアドレスマーク
                // A data mark more than 1600 cells (100 bytes) after the ID field is not paired
                // with it.
                if (p - datap > 1600) { cur = -1; continue; }
                int size = N <= 7 ? 128 << N : 0x8000;
                // A truncated field ends the scan.
                if (p + (size + 2) * 16 > b.Length) break;
                var buf = new byte[size];
                for (int i = 0; i < size; i++) { buf[i] = (byte)DataByte(b, p + i * 16); crc = Crc(crc, buf[i]); }
                int c1 = DataByte(b, p + size * 16), c2 = DataByte(b, p + size * 16 + 16);
                // On a CRC failure the data is dropped but the field is still skipped.
                if (crc == (c1 << 8 | c2)) res[cur] = buf;
                cur = -1; bi = p + (size + 2) * 16 - 1; d = 0;
            }
        }
        return res;
    }

    // 取り出せた分をイメージへ。書けなかったセクタの R を返す
    public List<int> ToImage(Dictionary<int, byte[]> found, byte[] img, int offset)
    {
        var missed = new List<int>();
        int p = offset;
        foreach (var s in ByR)
        {
            // The copy is limited to ImgBps and to the space left in img.
            if (found.TryGetValue(s.R, out var dat)) Array.Copy(dat, 0, img, p, Math.Min(Math.Min(dat.Length, ImgBps ?? dat.Length), img.Length - p));
            else missed.Add(s.R);
            p += ImgBps ?? s.Size;
        }
        return missed;
    }

    // セル列ライタ（クロック/データを 1 ビットずつ）
    private sealed class Cells(bool fm)
    {
        /// <summary>
        /// One cell per element, clock and data alternating.
        /// </summary>
        public readonly List<byte> C = new(260000);
        private int _last;
        public int Bytes => C.Count / 16;
        public void Byte(int b)
        {
            for (int i = 7; i >= 0; i--)
            {
                int x = (b >> i) & 1;
                // The FM clock is always 1. The MFM clock is 1 only between two zero data bits.
                C.Add(fm ? (byte)1 : (byte)(_last == 0 && x == 0 ? 1 : 0));
                C.Add((byte)x);
                _last = x;
            }
        }
        public void Fill(int b, int n) { for (int i = 0; i < n; i++) Byte(b); }
        public void Raw(int w)
        {
            for (int i = 15; i >= 0; i--) C.Add((byte)((w >> i) & 1));
            // The next clock is computed from the raw word's last cell, which is a data cell.
            _last = w & 1;
        }
    }
}
