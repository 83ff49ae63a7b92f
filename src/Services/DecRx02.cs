using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// DEC RX02 double density: IBM 3740 FM ID fields (26 sectors, R from 1), the data mark 0xFD in
/// FM, then 256 data bytes and the CRC in DEC's modified MFM at twice the rate. The cells here are
/// those of the MFM part (1 µs); an FM cell takes two of them.
/// </summary>
public sealed class DecRx02 : TrackCodec
{
    public override string Name => "DEC RX02";
    public override int ImageBytes => Sectors * 256;

    public DecRx02(TrackDef td, int cyl, int head)
    {
        Cyl = cyl; Head = head;
        Clock = ParseDouble(td.Str("clock", "1")) * 1e-6;
        TimePerRev = 60 / ParseDouble(td.Str("rpm", "360"));
        Sector = new byte[td.Int("secs", 26)][];
    }

    public override void SetImage(ReadOnlySpan<byte> img) => SetSectors(img, 256);

    public override byte[] GetImage() => GetSectors(256);

    private static ushort Crc(int mark, IEnumerable<byte> b)
    {
        ushort c = MfmDisk.Crc16(0xFFFF, mark);
        foreach (var x in b) c = MfmDisk.Crc16(c, x);
        return c;
    }

    /// <summary>FM bytes (with the clock pattern given, 0xFF for plain data) in cells of half the
    /// FM cell: each FM cell is followed by an empty one.</summary>
    private static void Fm(List<byte> o, int b, int clock = 0xFF)
    {
        int w = IbmLayout.FmSync(b, clock);
        for (int i = 15; i >= 0; i--) { o.Add((byte)(w >> i & 1)); o.Add(0); }
    }

    private static int FmByte(byte[] bits, int p)
    {
        int v = 0;
        for (int i = 0; i < 8; i++) v = v << 1 | (p + i * 4 + 2 < bits.Length ? bits[p + i * 4 + 2] : 0);
        return v;
    }

    /// <summary>
    /// DEC's modified MFM: plain MFM, except that in a run of an even number of ones between two
    /// zeros the last one is written without its flux change. That leaves two zero cells without
    /// the clock plain MFM puts between them, which marks the place for the reader.
    /// </summary>
    private static void Mmfm(List<byte> o, byte[] d)
    {
        var bits = BytesToBits(d);
        var drop = new bool[bits.Length];
        for (int i = 0; i < bits.Length;)
        {
            if (bits[i] == 0) { i++; continue; }
            int j = i;
            while (j < bits.Length && bits[j] == 1) j++;
            // The run before the first bit follows the data mark, whose last bit is a one.
            if (i > 0 && j < bits.Length && (j - i) % 2 == 0) drop[j - 1] = true;
            i = j;
        }
        int prev = 1;
        for (int i = 0; i < bits.Length; i++)
        {
            o.Add((byte)(prev == 0 && bits[i] == 0 ? 1 : 0));
            o.Add((byte)(drop[i] ? 0 : bits[i]));
            prev = bits[i];
        }
    }

    private static byte[] UnMmfm(byte[] cells, int p, int n)
    {
        var d = new byte[n];
        for (int k = 0; k < n; k++)
        {
            int v = 0;
            for (int i = 0; i < 8; i++)
            {
                int c = p + (k * 8 + i) * 2;
                int bit = cells[c + 1];
                // Two zeros in a row with no clock between them: the first was a dropped one.
                if (bit == 0 && c + 3 < cells.Length && cells[c + 2] == 0 && cells[c + 3] == 0) bit = 1;
                v = v << 1 | bit;
            }
            d[k] = (byte)v;
        }
        return d;
    }

    private static byte[] Pattern(int mark)
    {
        var o = new List<byte>();
        Fm(o, 0); Fm(o, 0); Fm(o, mark, 0xC7);
        return o.ToArray();
    }

    public override byte[] MasterBits()
    {
        var o = new List<byte>(170000);
        for (int i = 0; i < 40; i++) Fm(o, 0xFF);
        for (int sec = 0; sec < Sectors; sec++)
        {
            for (int i = 0; i < 6; i++) Fm(o, 0);
            Fm(o, 0xFE, 0xC7);
            byte[] id = { (byte)Cyl, (byte)Head, (byte)(sec + 1), 1 };
            foreach (var b in id) Fm(o, b);
            int crc = Crc(0xFE, id);
            Fm(o, crc >> 8); Fm(o, crc & 0xFF);
            for (int i = 0; i < 11; i++) Fm(o, 0xFF);
            for (int i = 0; i < 6; i++) Fm(o, 0);
            Fm(o, 0xFD, 0xC7);
            var d = Sector[sec] ?? BadSector.Take(256).ToArray();
            crc = Crc(0xFD, d);
            // One zero byte after the CRC closes its last run of ones.
            Mmfm(o, [.. d, (byte)(crc >> 8), (byte)crc, 0]);
            for (int i = 0; i < 24; i++) Fm(o, 0xFF);
        }
        int full = (int)(TimePerRev / Clock);
        while (o.Count < full) Fm(o, 0xFF);
        return o.ToArray();
    }

    public override void DecodeBits(byte[] bits)
    {
        var idp = Pattern(0xFE);
        var datp = Pattern(0xFD);
        foreach (int a in SearchBits(bits, idp))
        {
            if (Missing == 0) return;
            int e = a + idp.Length;
            if (e + 6 * 32 > bits.Length) continue;
            var h = Enumerable.Range(0, 6).Select(k => (byte)FmByte(bits, e + k * 32)).ToArray();
            if (Crc(0xFE, h.Take(4)) != (h[4] << 8 | h[5])) continue;
            int sec = h[2] - 1;
            if (h[0] != Cyl || sec < 0 || sec >= Sectors || Sector[sec] != null) continue;
            e += 6 * 32;
            var m = SearchBits(bits, datp, e, e + 40 * 32).Take(1).ToList();
            if (m.Count == 0 || m[0] + datp.Length + 259 * 16 > bits.Length) continue;
            var d = UnMmfm(bits, m[0] + datp.Length, 258);
            if (Crc(0xFD, d.Take(256)) == (d[256] << 8 | d[257])) Sector[sec] = d[..256];
        }
    }
}
