using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// North Star hard-sectored disks: 10 sectors a turn without any header, so a sector is known by
/// its hole alone. Single density (mode = fm): 256 bytes, 16 zero bytes and one sync byte 0xFB;
/// double density (mode = mfm): 512 bytes, 32 zero bytes and two sync bytes. A check byte follows
/// the data.
/// </summary>
public sealed class NorthStar : TrackCodec
{
    private readonly bool _fm;
    private int Bps => _fm ? 256 : 512;
    private int Preamble => _fm ? 16 : 32;
    private byte[] Sync => _fm ? new byte[] { 0xFB } : new byte[] { 0xFB, 0xFB };
    public override string Name => _fm ? "North Star FM" : "North Star MFM";
    public override int ImageBytes => Sectors * Bps;
    public override bool HardSectored => true;

    public NorthStar(TrackDef td, int cyl, int head)
    {
        Cyl = cyl; Head = head;
        _fm = td.Str("mode", "mfm") == "fm";
        // 125 kbit/s FM or 250 kbit/s MFM at 300 rpm.
        Clock = _fm ? 4e-6 : 2e-6;
        Sector = new byte[td.Int("secs", 10)][];
    }

    public override void SetImage(ReadOnlySpan<byte> img) => SetSectors(img, Bps);

    public override byte[] GetImage() => GetSectors(Bps);

    /// <summary>Each data byte is XORed into the check byte, which is then rotated left by one.</summary>
    internal static byte Check(IEnumerable<byte> b)
    {
        int c = 0;
        foreach (var x in b) { c ^= x; c = (c << 1 | c >> 7) & 0xFF; }
        return (byte)c;
    }

    /// <summary>FM: a clock cell of 1 before every data cell.</summary>
    internal static byte[] FmBits(IEnumerable<byte> d) =>
        d.SelectMany(c => Enumerable.Range(0, 8).SelectMany(k => new[] { (byte)1, (byte)(c >> (7 - k) & 1) })).ToArray();

    private byte[] Cells(byte[] d)
    {
        if (_fm) return FmBits(d);
        var enc = new List<byte>(d.Length * 2);
        Enc(enc, d);
        return BytesToBits(MfmClocks(enc));
    }

    /// <summary>Cells of one turn, starting at the hole of sector 0.</summary>
    private int TurnCells => (int)(TimePerRev / Clock);

    public override byte[] MasterBits()
    {
        int total = TurnCells / 16;
        var t = new List<byte>(total);
        for (int sec = 0; sec < Sectors; sec++)
        {
            while (t.Count < sec * total / Sectors) t.Add(0);
            var d = Sector[sec] ?? BadSector.Take(Bps).ToArray();
            t.AddRange(new byte[Preamble]);
            t.AddRange(Sync);
            t.AddRange(d);
            t.Add(Check(d));
        }
        while (t.Count < total) t.Add(0);
        return Cells(t.ToArray());
    }

    /// <summary>
    /// Each turn is decoded on its own, so that the position after the index gives the sector.
    /// </summary>
    public override void DecodeFluxCore(FluxTrack t, double periodAdj, double phaseAdj, double lowpassUs)
    {
        foreach (var rev in RevolutionBits(t, periodAdj, phaseAdj, lowpassUs)) DecodeBits(rev);
    }

    /// <summary>The bits start at the hole of sector 0; a sync found in the n-th tenth of a turn
    /// belongs to sector n.</summary>
    public override void DecodeBits(byte[] bits)
    {
        var pattern = Cells([0, 0, .. Sync]);
        int window = TurnCells / Sectors;
        foreach (int a in SearchBits(bits, pattern))
        {
            if (Missing == 0) return;
            int sec = a / window % Sectors;
            if (Sector[sec] != null) continue;
            var b = MfmDecode(bits, a + pattern.Length, (Bps + 1) * 16);
            if (b.Length == Bps + 1 && Check(b.Take(Bps)) == b[^1]) Sector[sec] = b[..^1];
        }
    }
}
