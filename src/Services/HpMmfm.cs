using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// HP 9885/9895 double density in M2FM (modified MFM): a clock cell is written between two zero
/// data bits only if the cell before had no clock either. Each sector has an ID field (mark,
/// track, head, sector, CRC) and a data field (mark, 256 bytes, CRC); both marks carry the clock
/// pattern 0x70, three clocks in a row, which M2FM data never has.
/// </summary>
public sealed class HpMmfm : TrackCodec
{
    private const int IdMark = 0x0E, DataMark = 0x0A, MarkClock = 0x70;
    private readonly int _interleave;
    public override string Name => "HP M2FM";
    public override int ImageBytes => Sectors * 256;

    public HpMmfm(TrackDef td, int cyl, int head)
    {
        Cyl = cyl; Head = head;
        // 500 kbit/s at 360 rpm (8" double density).
        Clock = ParseDouble(td.Str("clock", "1")) * 1e-6;
        TimePerRev = 60 / ParseDouble(td.Str("rpm", "360"));
        _interleave = td.Int("interleave", 1);
        Sector = new byte[td.Int("secs", 30)][];
    }

    public override void SetImage(ReadOnlySpan<byte> img) => SetSectors(img, 256);

    public override byte[] GetImage() => GetSectors(256);

    /// <summary>M2FM cell writer; <see cref="Mark"/> writes a byte with its own clock pattern.</summary>
    private sealed class Cells
    {
        public readonly List<byte> C = new(170000);
        private int _clock, _data;
        public void Byte(int b)
        {
            for (int i = 7; i >= 0; i--)
            {
                int d = b >> i & 1;
                _clock = _data == 0 && d == 0 && _clock == 0 ? 1 : 0;
                C.Add((byte)_clock); C.Add((byte)d);
                _data = d;
            }
        }
        public void Fill(int b, int n) { for (int i = 0; i < n; i++) Byte(b); }
        public void Mark(int data)
        {
            for (int i = 7; i >= 0; i--) { C.Add((byte)(MarkClock >> i & 1)); C.Add((byte)(data >> i & 1)); }
            _clock = MarkClock & 1; _data = data & 1;
        }
    }

    /// <summary>
    /// The cells of a mark alone: its three clocks in a row cannot come from M2FM data, and the ID
    /// mark not even when read one cell off.
    /// </summary>
    private static byte[] Pattern(int mark)
    {
        var c = new Cells();
        c.Mark(mark);
        return c.C.ToArray();
    }

    private static ushort Crc(IEnumerable<int> b)
    {
        ushort c = 0xFFFF;
        foreach (int x in b) c = MfmDisk.Crc16(c, x);
        return c;
    }

    public override byte[] MasterBits()
    {
        var w = new Cells();
        w.Fill(0, 40);
        foreach (int sec in SecMap(Sectors, _interleave))
        {
            w.Fill(0, 16);
            w.Mark(IdMark);
            int[] id = { Cyl, Head, sec };
            foreach (int b in id) w.Byte(b);
            int crc = Crc(id.Prepend(IdMark));
            w.Byte(crc >> 8); w.Byte(crc & 0xFF);
            w.Fill(0, 17);
            w.Mark(DataMark);
            var d = Sector[sec] ?? BadSector.Take(256).ToArray();
            foreach (byte b in d) w.Byte(b);
            crc = Crc(d.Select(x => (int)x).Prepend(DataMark));
            w.Byte(crc >> 8); w.Byte(crc & 0xFF);
            w.Fill(0, 16);
        }
        int full = (int)(TimePerRev / Clock);
        while (w.C.Count < full) w.Byte(0);
        return w.C.ToArray();
    }

    public override void DecodeBits(byte[] bits)
    {
        var idp = Pattern(IdMark);
        var datp = Pattern(DataMark);
        foreach (int a in SearchBits(bits, idp))
        {
            if (Missing == 0) return;
            int e = a + idp.Length;
            var h = MfmDecode(bits, e, 5 * 16);
            if (h.Length < 5 || Crc(h.Take(3).Select(x => (int)x).Prepend(IdMark)) != (h[3] << 8 | h[4])) continue;
            int sec = h[2];
            if (h[0] != Cyl || h[1] != Head || sec >= Sectors || Sector[sec] != null) continue;
            e += 5 * 16;
            var m = SearchBits(bits, datp, e, e + 40 * 16).Take(1).ToList();
            if (m.Count == 0) continue;
            var d = MfmDecode(bits, m[0] + datp.Length, 258 * 16);
            if (d.Length == 258 && Crc(d.Take(256).Select(x => (int)x).Prepend(DataMark)) == (d[256] << 8 | d[257]))
                Sector[sec] = d[..256];
        }
    }
}
