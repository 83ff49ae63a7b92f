using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// Macintosh 400K/800K GCR: 6-and-2 nibbles of the Apple table, sectors of 12 tag bytes plus 512
/// data bytes, 2:1 interleave. The speed zone of the track comes from its definition ("secs" and
/// "rpm"), so the same number of 2 µs cells fills one turn at any rpm.
/// </summary>
public sealed class MacGcr : TrackCodec
{
    private readonly int _format;
    public override string Name => "Macintosh GCR";
    /// <summary>
    /// Only the 512 data bytes of each sector go into the image; the tag bytes are not kept.
    /// </summary>
    public override int ImageBytes => Sectors * 512;

    public MacGcr(TrackDef td, int cyl, int head)
    {
        Cyl = cyl; Head = head;
        Clock = ParseDouble(td.Str("clock", "2")) * 1e-6;
        TimePerRev = 60 / ParseDouble(td.Str("rpm", "394"));
        // Format nibble of the address field: 0x22 double-sided, 0x02 single-sided (2:1 interleave).
        _format = ParseInt(td.Str("format", "0x22"));
        Sector = new byte[td.Int("secs", 12)][];
    }

    public override void SetImage(ReadOnlySpan<byte> img) => SetSectors(img, 512);

    public override byte[] GetImage() => GetSectors(512);

    // ---- sector codec ----

    /// <summary>
    /// The three running checksums over 524 bytes: each byte is XORed with one of them before it is
    /// written, and they are carried into each other byte by byte.
    /// </summary>
    private static void Sums(byte[] plain, byte[] coded, bool encode, out int c1, out int c2, out int c3)
    {
        c1 = c2 = c3 = 0;
        for (int i = 0; i < 524; i += 3)
        {
            // c1 is rotated left; the bit that leaves it is carried into c3.
            c1 = (c1 & 0xFF) << 1;
            if (c1 > 0xFF) c1++;
            int carry = c1 >> 8; c1 &= 0xFF;
            if (encode) coded[i] = (byte)(plain[i] ^ c1); else plain[i] = (byte)(coded[i] ^ c1);
            c3 += plain[i] + carry;
            carry = c3 >> 8; c3 &= 0xFF;
            if (encode) coded[i + 1] = (byte)(plain[i + 1] ^ c3); else plain[i + 1] = (byte)(coded[i + 1] ^ c3);
            c2 += plain[i + 1] + carry;
            // 524 = 174 × 3 + 2: the last group has two bytes.
            if (i + 2 >= 524) break;
            carry = c2 >> 8; c2 &= 0xFF;
            if (encode) coded[i + 2] = (byte)(plain[i + 2] ^ c2); else plain[i + 2] = (byte)(coded[i + 2] ^ c2);
            c1 += plain[i + 2] + carry;
        }
        c1 &= 0xFF; c2 &= 0xFF; c3 &= 0xFF;
    }

    /// <summary>Three bytes as four 6-bit values: the top two bits of each first, then their low six bits.</summary>
    private static void Group(List<byte> o, int a, int b, int c, bool three)
    {
        o.Add((byte)((a & 0xC0) >> 2 | (b & 0xC0) >> 4 | (c & 0xC0) >> 6));
        o.Add((byte)(a & 0x3F));
        o.Add((byte)(b & 0x3F));
        if (three) o.Add((byte)(c & 0x3F));
    }

    /// <summary>524 bytes (tags and data) to 703 6-bit values: 699 for the data, 4 for the checksum.</summary>
    public static byte[] EncodeSector(byte[] d)
    {
        var coded = new byte[524];
        Sums(d, coded, true, out int c1, out int c2, out int c3);
        var o = new List<byte>(703);
        for (int i = 0; i < 524; i += 3)
            Group(o, coded[i], coded[i + 1], i + 2 < 524 ? coded[i + 2] : 0, i + 2 < 524);
        Group(o, c3, c2, c1, true);
        return o.ToArray();
    }

    /// <param name="nibbles">703 6-bit values after the sector number (0xFF for a byte outside the table).</param>
    /// <returns>The 524 bytes (12 tag bytes, then the data) and whether the checksum matches.</returns>
    public static (byte[] Data, bool Ok) DecodeSector(byte[] nibbles)
    {
        if (nibbles.Length < 703 || nibbles.Take(703).Any(x => x > 0x3F)) return (Array.Empty<byte>(), false);
        var coded = new byte[524];
        int n = 0;
        byte Top(int hi, int shift, int low) => (byte)((hi << shift) & 0xC0 | low);
        for (int i = 0; i < 524; i += 3)
        {
            int hi = nibbles[n++];
            coded[i] = Top(hi, 2, nibbles[n++]);
            coded[i + 1] = Top(hi, 4, nibbles[n++]);
            if (i + 2 < 524) coded[i + 2] = Top(hi, 6, nibbles[n++]);
        }
        var plain = new byte[524];
        Sums(plain, coded, false, out int c1, out int c2, out int c3);
        int h = nibbles[n];
        bool ok = Top(h, 2, nibbles[n + 1]) == c3 && Top(h, 4, nibbles[n + 2]) == c2 && Top(h, 6, nibbles[n + 3]) == c1;
        return (plain, ok);
    }

    // ---- mastering -> clock bits ----

    private static readonly byte[] AddrSync = { 0xD5, 0xAA, 0x96 };
    private static readonly byte[] DataSync = { 0xD5, 0xAA, 0xAD };
    private static readonly byte[] Slip = { 0xDE, 0xAA };
    /// <summary>
    /// One self-sync byte: eight ones and two zeros.
    /// </summary>
    private static readonly byte[] Ff40 = { 1, 1, 1, 1, 1, 1, 1, 1, 0, 0 };

    /// <summary>Side nibble: bit 5 the head, bit 0 the seventh bit of the track.</summary>
    private int Side => Head << 5 | Cyl >> 6;

    public override byte[] MasterBits()
    {
        var o = new List<byte>(80000);
        for (int i = 0; i < 20; i++) o.AddRange(Ff40);
        // 2:1 interleave: slot k holds sector map[k].
        foreach (int sec in SecMap(Sectors, 2))
        {
            var d = new byte[524];
            (Sector[sec] ?? BadSector.Take(512).ToArray()).CopyTo(d, 12);
            for (int i = 0; i < 6; i++) o.AddRange(Ff40);        // ADDR sync
            o.AddRange(BytesToBits(AddrSync));
            int trk = Cyl & 0x3F;
            o.AddRange(BytesToBits(AppleGcr.Encode(new byte[] { (byte)trk, (byte)sec, (byte)Side, (byte)_format,
                (byte)(trk ^ sec ^ Side ^ _format) })));
            o.AddRange(BytesToBits(Slip));
            for (int i = 0; i < 5; i++) o.AddRange(Ff40);        // DATA sync
            o.AddRange(BytesToBits(DataSync));
            o.AddRange(BytesToBits(AppleGcr.Encode(new[] { (byte)sec })));
            o.AddRange(BytesToBits(AppleGcr.Encode(EncodeSector(d))));
            o.AddRange(BytesToBits(Slip));
            o.AddRange(BytesToBits(new byte[] { 0xFF }));
        }
        // Ones pad to one revolution, e.g. 60/394 s / 2 µs = 76142 cells in the outer zone.
        int full = (int)(TimePerRev / Clock);
        while (o.Count < full) o.Add(1);
        return o.ToArray();
    }

    /// <summary>Finds address fields of this track and side and decodes the data field that follows
    /// each one.</summary>
    public override void DecodeBits(byte[] bits)
    {
        foreach (int a in Search(bits, AddrSync))
        {
            if (Missing == 0) return;
            int e = a + 24;
            if (e + 40 > bits.Length) continue;
            var h = AppleGcr.Decode(BitsToBytes(bits, e, 40));
            if (h.Any(x => x > 0x3F) || (h[0] ^ h[1] ^ h[2] ^ h[3]) != h[4]) continue;
            int trk = h[0] | (h[2] & 1) << 6, sec = h[1];
            if (trk != Cyl || (h[2] >> 5 & 1) != Head || sec >= Sectors || Sector[sec] != null) continue;
            e += 40;
            var m = Search(bits, DataSync, e, e + 1000).ToList();
            if (m.Count != 1) continue;
            var nib = AppleGcr.Decode(BitsToBytes(bits, m[0] + 24, 704 * 8));
            if (nib.Length < 704 || nib[0] != sec) continue;
            var (data, ok) = DecodeSector(nib[1..]);
            if (ok) Sector[sec] = data[12..];
        }
    }
}
