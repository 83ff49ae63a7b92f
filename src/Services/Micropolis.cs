using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// Micropolis hard-sectored MFM: 16 sectors a turn, each after its sector hole a preamble of
/// zeros, the sync byte 0xFF, track and sector number, 10 bytes of user area, 256 data bytes and a
/// checksum byte, then ECC and postamble (written as zeros).
/// </summary>
public sealed class Micropolis : TrackCodec
{
    private const int Preamble = 40, User = 10, Tail = 5;
    public override string Name => "Micropolis";
    public override int ImageBytes => Sectors * 256;
    public override bool HardSectored => true;

    public Micropolis(TrackDef td, int cyl, int head)
    {
        Cyl = cyl; Head = head;
        Clock = ParseDouble(td.Str("clock", "2")) * 1e-6;
        TimePerRev = 60 / ParseDouble(td.Str("rpm", "300"));
        Sector = new byte[td.Int("secs", 16)][];
    }

    public override void SetImage(ReadOnlySpan<byte> img) => SetSectors(img, 256);

    public override byte[] GetImage() => GetSectors(256);

    /// <summary>
    /// Sum with end-around carry over track, sector, user area and data: a carry out of bit 7 is
    /// added back in at bit 0.
    /// </summary>
    internal static byte Checksum(IEnumerable<byte> b)
    {
        int s = 0;
        foreach (var x in b) { s += x; if (s > 0xFF) s = (s + 1) & 0xFF; }
        return (byte)s;
    }

    /// <summary>Preamble end and sync byte: the pattern that starts every sector.</summary>
    private static readonly byte[] Sync = { 0x00, 0x00, 0xFF };

    public override byte[] MasterBits()
    {
        // One byte is 16 cells, e.g. 100000 cells a turn give 6250 bytes, 390 per sector hole.
        int total = (int)(TimePerRev / Clock) / 16;
        var t = new List<byte>(total);
        for (int sec = 0; sec < Sectors; sec++)
        {
            while (t.Count < sec * total / Sectors) t.Add(0);
            var body = new List<byte> { (byte)Cyl, (byte)sec };
            body.AddRange(new byte[User]);
            body.AddRange(Sector[sec] ?? BadSector.Take(256).ToArray());
            t.AddRange(new byte[Preamble]);
            t.Add(0xFF);
            t.AddRange(body);
            t.Add(Checksum(body));
            t.AddRange(new byte[Tail]);
        }
        while (t.Count < total) t.Add(0);
        var enc = new List<byte>(t.Count * 2);
        Enc(enc, t.ToArray());
        return BytesToBits(MfmClocks(enc));
    }

    public override void DecodeBits(byte[] bits)
    {
        var enc = new List<byte>();
        Enc(enc, Sync);
        var pattern = BytesToBits(MfmClocks(enc));
        foreach (int a in SearchBits(bits, pattern))
        {
            if (Missing == 0) return;
            var b = MfmDecode(bits, a + pattern.Length, (2 + User + 256 + 1) * 16);
            if (b.Length < 2 + User + 256 + 1) continue;
            int sec = b[1];
            if (b[0] != Cyl || sec >= Sectors || Sector[sec] != null) continue;
            if (Checksum(b.Take(2 + User + 256)) == b[^1]) Sector[sec] = b[(2 + User)..^1];
        }
    }
}
