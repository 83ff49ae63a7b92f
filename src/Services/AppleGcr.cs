/*
 * Converts Apple II sectors between 256-byte plaintext and 6-and-2 GCR disk bytes, and builds or
 * reads whole tracks of clock bits. AppleGcr maps 6-bit values to disk bytes and back.
 * EncodeSector and DecodeSector split each byte into a 2-bit part, packed into 86 auxiliary
 * values, and a 6-bit part, chained by XOR with a trailing checksum. MasterBits lays out gaps,
 * address fields and data fields; DecodeBits finds address marks, validates them and fills Sector
 * from the data field that follows. The volume id taken from the first accepted address field is
 * shared by later decoding and by mastering.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>6-and-2 GCR for Apple II sectors.</summary>
internal static class AppleGcr
{
    internal static readonly byte[] Table =
    {
        0x96, 0x97, 0x9A, 0x9B, 0x9D, 0x9E, 0x9F, 0xA6, 0xA7, 0xAB, 0xAC, 0xAD, 0xAE, 0xAF,
        0xB2, 0xB3, 0xB4, 0xB5, 0xB6, 0xB7, 0xB9, 0xBA, 0xBB, 0xBC, 0xBD, 0xBE, 0xBF, 0xCB,
        0xCD, 0xCE, 0xCF, 0xD3, 0xD6, 0xD7, 0xD9, 0xDA, 0xDB, 0xDC, 0xDD, 0xDE, 0xDF, 0xE5,
        0xE6, 0xE7, 0xE9, 0xEA, 0xEB, 0xEC, 0xED, 0xEE, 0xEF, 0xF2, 0xF3, 0xF4, 0xF5, 0xF6,
        0xF7, 0xF9, 0xFA, 0xFB, 0xFC, 0xFD, 0xFE, 0xFF,
    };
    /// <summary>
    /// Maps each table byte back to its 6-bit index; every other byte maps to 0xFF, which
    /// DecodeSector rejects.
    /// </summary>
    private static readonly byte[] Inv = BuildInv();
    private static byte[] BuildInv()
    {
        var v = Enumerable.Repeat((byte)0xFF, 256).ToArray();
        for (int i = 0; i < 64; i++) v[Table[i]] = (byte)i;
        return v;
    }

    public static byte[] Encode(IReadOnlyList<byte> v)
    {
        var o = new byte[v.Count];
        // Only the low 6 bits index the table, so 0x45 encodes as Table[0x05].
        for (int i = 0; i < o.Length; i++) o[i] = Table[v[i] & 0x3F];
        return o;
    }

    public static byte[] Decode(IReadOnlyList<byte> b)
    {
        var o = new byte[b.Count];
        for (int i = 0; i < o.Length; i++) o[i] = Inv[b[i]];
        return o;
    }
}

public sealed class Apple2Gcr : TrackCodec
{
    private readonly int[] _secs;
    private int? _volId;                      // accept only sector markers matching this track's volume id
    public override string Name => "Apple II GCR";
    public override int ImageBytes => Sectors * 256;

    public Apple2Gcr(TrackDef td, int cyl, int head)
    {
        Cyl = cyl; Head = head;
        // "secs" lists sector numbers in image order; its length sets the sector count and each
        // entry indexes Sector.
        _secs = td.Str("secs", "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.Parse(x.Trim())).ToArray();
        // The clock is given in microseconds and stored in seconds.
        Clock = ParseDouble(td.Str("clock", "")) * 1e-6;
        Sector = new byte[_secs.Length][];
    }

    public override void SetImage(ReadOnlySpan<byte> img)
    {
        for (int i = 0; i < _secs.Length; i++)
        {
            var d = new byte[256];
            int off = i * 256;
            if (off < img.Length) img.Slice(off, Math.Min(256, img.Length - off)).CopyTo(d);
            // Image slot i goes to sector number _secs[i]; a short image leaves the rest zero.
            Sector[_secs[i]] = d;
        }
    }

    /// <summary>
    /// Emits sectors in "secs" order, with a missing one filled from 256 bytes of BadSector.
    /// </summary>
    public override byte[] GetImage() => _secs.SelectMany(i => Sector[i] ?? BadSector.Take(256).ToArray()).ToArray();

    // ---- sector codec ----

    public static byte[] EncodeSector(byte[] d)
    {
        var r = new int[342];
        // Aux value i holds the bit-swapped low two bits of bytes i, i+86 and i+172 in slots 0, 1
        // and 2; for i of 84 and 85 the third index passes 255, so that slot stays 0.
        for (int i = 0; i < 86; i++)
        {
            int v = 0;
            for (int j = 0; j < 3; j++)
            {
                int k = i + 86 * j;
                if (k < 256)
                {
                    int l = d[k];
                    v |= ((l & 1) << 1 | (l & 2) >> 1) << (2 * j);
                }
            }
            r[i] = v;
        }
        for (int k = 0; k < 256; k++) r[86 + k] = d[k] >> 2;
        var o = new byte[343];
        int prev = 0;
        // Each output byte is the XOR of neighbouring values, and byte 342 carries the last value
        // as a checksum.
        for (int i = 0; i < 342; i++)
        {
            o[i] = AppleGcr.Table[(r[i] ^ prev) & 0x3F];
            prev = r[i];
        }
        o[342] = AppleGcr.Table[prev & 0x3F];
        return o;
    }

    /// <returns>Plaintext + checksum validity.</returns>
    public static (byte[] Data, bool Ok) DecodeSector(byte[] b)
    {
        if (b.Length < 343) return (Array.Empty<byte>(), false);
        var raw = AppleGcr.Decode(b.Take(343).ToArray());
        // A byte outside the table fails the whole sector.
        if (raw.Any(x => x == 0xFF)) return (Array.Empty<byte>(), false);
        var r = new int[342];
        int prev = 0;
        for (int i = 0; i < 342; i++)
        {
            r[i] = raw[i] ^ prev;
            prev = r[i];
        }
        bool ok = raw[342] == prev;
        var o = new byte[256];
        for (int k = 0; k < 256; k++)
        {
            // Undoes the packing: for k = 90 this reads slot 1 of aux value 4.
            int l = r[k % 86] >> (2 * (k / 86)) & 3;
            o[k] = (byte)(r[86 + k] << 2 | ((l & 1) << 1) | ((l & 2) >> 1));
        }
        return (o, ok);
    }

    // ---- mastering -> clock bits ----

    private static readonly byte[] AddrSync = { 0xD5, 0xAA, 0x96 };
    private static readonly byte[] DataSync = { 0xD5, 0xAA, 0xAD };
    private static readonly byte[] Trailer = { 0xDE, 0xAA, 0xEB };
    private static readonly byte[] Ff40 = { 1, 1, 1, 1, 1, 1, 1, 1, 0, 0 };

    public override byte[] MasterBits()
    {
        // 0xFE stands in for the volume until one has been read.
        int vol = _volId ?? 0xFE, tr = Cyl;
        var o = new List<byte>(60000);
        for (int i = 0; i < 300; i++) o.Add(1);                   // GAP1
        for (int sec = 0; sec < Sectors; sec++)
        {
            var d = Sector[sec] ?? BadSector.Take(256).ToArray();
            for (int i = 0; i < 18; i++) o.AddRange(Ff40);        // ADDR sync gap
            o.AddRange(Ff40[..8]);
            o.AddRange(BytesToBits(AddrSync));
            foreach (int c in new[] { vol, tr, sec, vol ^ tr ^ sec })
                o.AddRange(BytesToBits(new[] { (byte)((c >> 1) | 0xAA), (byte)(c | 0xAA) }));
            o.AddRange(BytesToBits(Trailer));
            for (int i = 0; i < 6; i++) o.AddRange(Ff40);         // DATA sync gap
            o.AddRange(BytesToBits(DataSync));
            o.AddRange(BytesToBits(EncodeSector(d)));
            o.AddRange(BytesToBits(Trailer));
        }
        // Pads the track with ones to one full revolution of cells.
        int full = (int)(TimePerRev / Clock);
        while (o.Count < full) o.Add(1);
        return o.ToArray();
    }

    public override void DecodeFluxCore(FluxTrack t, double periodAdj, double phaseAdj, double lowpassUs) =>
        base.DecodeFluxCore(t, periodAdj, phaseAdj, lowpassUs > 0 ? lowpassUs : 2.5);

    /// <summary>Finds address fields, checks them against this track and volume, and decodes
    /// the data field that follows each one.</summary>
    public override void DecodeBits(byte[] bits)
    {
        foreach (int a in Search(bits, AddrSync))
        {
            // Stops once every sector has been filled.
            if (Missing == 0) return;
            int e = a + 24;
            if (e + 64 > bits.Length) continue;
            var raw = BitsToBytes(bits, e, 64);
            // Recombines a pair: for 0xFF, 0xFE, p is 0xFFFE, p >> 7 is 0x1FF, and the AND masked
            // to 8 bits gives 0xFE.
            int H(int n) { int p = (raw[n * 2] << 8) | raw[n * 2 + 1]; return p & (p >> 7) & 0xFF; }
            int vol = H(0), tr = H(1), sec = H(2);
            if (H(3) != (vol ^ tr ^ sec) || tr != Cyl || sec >= Sectors) continue;
            // The first valid address field fixes the volume, and later fields must match it.
            if (_volId == null) _volId = vol; else if (_volId != vol) continue;
            if (Sector[sec] != null) continue;
            e += 64;
            // The data mark must occur exactly once within 800 bits; none or several skips this
            // sector.
            var m = Search(bits, DataSync, e, e + 800).ToList();
            if (m.Count != 1) continue;
            e = m[0];
            var (data, ok) = DecodeSector(BitsToBytes(bits, e + 24, 3176));
            // On a bad checksum the sector stays null, so a later copy on the track can still fill
            // it.
            if (ok) Sector[sec] = data;
        }
    }
}
