using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// Data General 6030/6097 diskettes: 8" FM at 360 rpm, 8 sectors of 512 bytes. Each sector is a
/// preamble of zeros, the sync byte 0x01, track, head and sector number, the data and a CRC over
/// everything after the sync byte.
/// </summary>
public sealed class DataGeneral : TrackCodec
{
    private const int Preamble = 16, Gap = 24;
    public override string Name => "Data General FM";
    public override int ImageBytes => Sectors * 512;

    public DataGeneral(TrackDef td, int cyl, int head)
    {
        Cyl = cyl; Head = head;
        // 250 kbit/s FM: 2 µs cells.
        Clock = ParseDouble(td.Str("clock", "2")) * 1e-6;
        TimePerRev = 60 / ParseDouble(td.Str("rpm", "360"));
        Sector = new byte[td.Int("secs", 8)][];
    }

    public override void SetImage(ReadOnlySpan<byte> img) => SetSectors(img, 512);

    public override byte[] GetImage() => GetSectors(512);

    private static ushort Crc(IEnumerable<byte> b)
    {
        ushort c = 0xFFFF;
        foreach (var x in b) c = MfmDisk.Crc16(c, x);
        return c;
    }

    private static readonly byte[] Sync = { 0x00, 0x00, 0x01 };

    public override byte[] MasterBits()
    {
        var t = new List<byte>();
        for (int sec = 0; sec < Sectors; sec++)
        {
            t.AddRange(new byte[Gap + Preamble]);
            t.Add(0x01);
            var body = new List<byte> { (byte)Cyl, (byte)Head, (byte)sec };
            body.AddRange(Sector[sec] ?? BadSector.Take(512).ToArray());
            int crc = Crc(body);
            t.AddRange(body);
            t.Add((byte)(crc >> 8)); t.Add((byte)crc);
        }
        // 16 cells a byte: 60/360 s / 2 µs = 83333 cells, 5208 bytes.
        while (t.Count < (int)(TimePerRev / Clock) / 16) t.Add(0);
        return NorthStar.FmBits(t);
    }

    public override void DecodeBits(byte[] bits)
    {
        var pattern = NorthStar.FmBits(Sync);
        foreach (int a in SearchBits(bits, pattern))
        {
            if (Missing == 0) return;
            var b = MfmDecode(bits, a + pattern.Length, (3 + 512 + 2) * 16);
            if (b.Length < 3 + 512 + 2) continue;
            int sec = b[2];
            if (b[0] != Cyl || b[1] != Head || sec >= Sectors || Sector[sec] != null) continue;
            if (Crc(b.Take(3 + 512)) == (b[^2] << 8 | b[^1])) Sector[sec] = b[3..^2];
        }
    }
}
