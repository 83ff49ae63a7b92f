using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// One track: byte-image sectors plus a flux codec. Built only via
/// <see cref="Create"/>, which returns null for a format id that has no codec implemented
/// here (so a free-text or mistyped "fmt" is rejected rather than decoded wrongly).
/// <see cref="Sector"/>[i] may be null (missing) and <see cref="Missing"/>/<see cref="MissingIds"/> expose that.
/// </summary>
public abstract class TrackCodec
{
    public int Cyl, Head;
    public double Clock;
    public double TimePerRev = 0.2;
    public byte[][] Sector = Array.Empty<byte[]>();

    protected TrackCodec() { }

    /// <summary>Fill that stands in for sectors lost to bad flux.</summary>
    internal static readonly byte[] BadSector =
        Enumerable.Range(0, 32).SelectMany(_ => "-=[BAD SECTOR]=-"u8.ToArray()).ToArray();

    public int Sectors => Sector.Length;
    public int Missing => Sector.Count(s => s == null);
    public IEnumerable<int> MissingIds => Enumerable.Range(0, Sector.Length).Where(i => Sector[i] == null);

    public abstract int ImageBytes { get; }
    public abstract string Name { get; }

    public abstract void SetImage(ReadOnlySpan<byte> img);
    public abstract byte[] GetImage();

    /// <summary>Splits a sector image into sectors of <paramref name="size"/> bytes in image order;
    /// a short image leaves the rest zero-filled.</summary>
    protected void SetSectors(ReadOnlySpan<byte> img, int size)
    {
        for (int i = 0; i < Sectors; i++)
        {
            var d = new byte[size];
            int off = i * size;
            if (off < img.Length) img.Slice(off, Math.Min(size, img.Length - off)).CopyTo(d);
            Sector[i] = d;
        }
    }

    /// <summary>The sectors in image order, a missing one filled with <see cref="BadSector"/>.</summary>
    protected byte[] GetSectors(int size) => Sector.SelectMany(s => s ?? BadSector.Take(size).ToArray()).ToArray();
    /// <summary>The track's raw bit clocks, one byte per cell in {0,1}.</summary>
    public abstract byte[] MasterBits();
    public abstract void DecodeBits(byte[] bits);

    /// <summary>Public entry point; forwards to <see cref="DecodeFluxCore"/> with the default
    /// PLL period and phase adjustments.</summary>
    public void DecodeFlux(FluxTrack t, double periodAdj = 0.05, double phaseAdj = 0.6, double lowpassUs = 0) =>
        DecodeFluxCore(t, periodAdj, phaseAdj, lowpassUs);

    /// <summary>Generic flux → bits → sectors path; codecs may override it for per-format handling.</summary>
    public virtual void DecodeFluxCore(FluxTrack t, double periodAdj, double phaseAdj, double lowpassUs)
    {
        // Samples per bit cell: Clock is in seconds, so a 4e-6 s cell sampled at 24e6 per second
        // gives 96.
        double spc = Clock * t.SampleFreq;
        // Rescale spc to the measured revolution time when it lies between 0.1 s and 0.4 s.
        double rd = t.RevolutionSeconds;
        // A measured 0.21 s turn against the nominal 0.2 s stretches spc by 1.05; values outside
        // this window are ignored as not a usable revolution time.
        if (rd > 0.1 && rd < 0.4)
            spc *= rd / TimePerRev;
        DecodeBits(MfmDisk.Pll(MfmDisk.Filtered(t, lowpassUs), spc, periodAdj, phaseAdj));
    }

    /// <summary>
    /// Returns null for any id not listed here; keep this list in step with Supported.
    /// </summary>
    public static TrackCodec? Create(TrackDef td, int cyl, int head) => td.Format switch
    {
        "mac.gcr" => new MacGcr(td, cyl, head),
        "apple2.gcr" => new Apple2Gcr(td, cyl, head),
        "micropolis" => new Micropolis(td, cyl, head),
        "northstar" => new NorthStar(td, cyl, head),
        "hp.mmfm" => new HpMmfm(td, cyl, head),
        "datageneral" => new DataGeneral(td, cyl, head),
        "dec.rx02" => new DecRx02(td, cyl, head),
        _ => null,
    };

    /// <summary>Precheck gate: a format id with no codec of its own here is not decodable,
    /// so it's rejected up front rather than run through the wrong codec.</summary>
    public static bool Supported(string format) => format switch
    {
        "mac.gcr" or "hp.mmfm" or "apple2.gcr" or "micropolis" or "northstar" or "datageneral" or "dec.rx02" => true,
        _ => false,
    };

    // ---- shared helpers ----

    internal static int ParseInt(string s) =>
        s.Trim().StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToInt32(s.Trim()[2..], 16)
            : int.Parse(s.Trim(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture so "0.5" parses the same under any locale.
    /// </summary>
    internal static double ParseDouble(string s) => double.Parse(s.Trim(), CultureInfo.InvariantCulture);

    /// <summary>
    /// Most significant bit first: 0xA5 becomes 1,0,1,0,0,1,0,1.
    /// </summary>
    internal static byte[] BytesToBits(IReadOnlyList<byte> b)
    {
        var o = new byte[b.Count * 8];
        for (int i = 0; i < b.Count; i++)
            for (int j = 0; j < 8; j++)
                o[i * 8 + j] = (byte)((b[i] >> (7 - j)) & 1);
        return o;
    }

    /// <summary>Pack bits from nbits positions starting at offset (zero-padded past end).</summary>
    internal static byte[] BitsToBytes(byte[] bits, int from, int nbits)
    {
        // Only whole bytes are produced; a trailing remainder of nbits below 8 is dropped.
        var o = new byte[nbits / 8];
        for (int i = 0; i < o.Length; i++)
        {
            int v = 0;
            for (int j = 0; j < 8; j++)
            {
                int p = from + i * 8 + j;
                v = (v << 1) | (p < bits.Length ? bits[p] : 0);
            }
            o[i] = (byte)v;
        }
        return o;
    }

    /// <summary>Find every offset in the master clock array that matches the given byte pattern.</summary>
    internal static IEnumerable<int> Search(byte[] bits, byte[] pattern, int from = 0, int to = int.MaxValue) =>
        SearchBits(bits, BytesToBits(pattern), from, to);

    /// <summary>
    /// Every match is yielded, overlapping ones included, and a match must end at or before to.
    /// </summary>
    internal static IEnumerable<int> SearchBits(byte[] bits, byte[] pb, int from = 0, int to = int.MaxValue)
    {
        to = Math.Min(to, bits.Length);
        for (int i = Math.Max(0, from); i + pb.Length <= to; i++)
        {
            int j = 0;
            while (j < pb.Length && bits[i + j] == pb[j]) j++;
            if (j == pb.Length) yield return i;
        }
    }

    public virtual bool HardSectored => false;

    /// <summary>Split the flux at index pulses, PLL each segment after the first, and return
    /// the bits of each.</summary>
    internal List<byte[]> RevolutionBits(FluxTrack t, double periodAdj, double phaseAdj, double lowpassUs)
    {
        double spc = Clock * t.SampleFreq;
        double rd = t.RevolutionSeconds;
        if (rd > 0.1 && rd < 0.4) spc *= rd / TimePerRev;
        var tr = MfmDisk.Filtered(t, lowpassUs);
        var bits = new List<byte[]>();
        long pos = 0, ends = 0;
        int fluxPos = 0;
        // Index holds sample counts between index pulses; segment 0 runs up to the first pulse, so
        // it is a partial turn and is skipped.
        for (int j = 0; j < t.Index.Count; j++)
        {
            ends += t.Index[j];
            var fl = new List<int>();
            // An interval crossing a pulse is counted in the next segment, and flux after the last
            // pulse is dropped.
            while (fluxPos < tr.Count && pos + tr[fluxPos] <= ends)
            {
                pos += tr[fluxPos];
                if (j > 0) fl.Add(tr[fluxPos]);
                fluxPos++;
            }
            // Empty segments add nothing, so list positions need not match revolution numbers.
            if (j > 0 && fl.Count > 0)
                bits.Add(MfmDisk.Pll(fl, spc, periodAdj, phaseAdj));
        }
        return bits;
    }


    // ---- MFM encode for mastering: data bytes -> clock byte sequence ----

    internal static void Enc(List<byte> t, ReadOnlySpan<byte> d)
    {
        foreach (var c in d)
        {
            // Each data bit lands in the low bit of a pair, with clock bits left 0: 0xFF becomes
            // 0x55, 0x55.
            int t2 = 0;
            for (int k = 7; k >= 0; k--) t2 = (t2 << 2) | ((c >> k) & 1);
            t.Add((byte)(t2 >> 8));
            t.Add((byte)t2);
        }
    }

    /// <summary>MFM clock bits for a byte stream: a clock is inserted between data bits iff both
    /// neighbours are 0.</summary>
    internal static byte[] MfmClocks(List<byte> d)
    {
        var o = new byte[d.Count];
        int state = 0;
        for (int i = 0; i < d.Count; i++)
        {
            int r = d[i];
            // The previous output byte sits in the high bits so the first clock of this byte sees
            // the last data bit before it.
            state = (state << 8) | r;
            if ((r & 0xAA) == 0)                       // ~(byte >> 1 | byte << 1) & 0xAAAA
                state |= ~(state >> 1 | state << 1) & 0xAAAA;
            state &= 0xFF;
            o[i] = (byte)state;
        }
        return o;
    }

    /// <summary>Decode data bits at byte-aligned bit positions.</summary>
    internal static byte[] MfmDecode(byte[] bits, int from, int nbits)
    {
        // One byte per 16 bits available; a from past the end yields an empty array.
        var o = new byte[Math.Max(0, Math.Min(nbits, bits.Length - from)) / 16];
        for (int i = 0; i < o.Length; i++)
        {
            int v = 0;
            for (int j = 0; j < 8; j++) v = (v << 1) | bits[from + i * 16 + j * 2 + 1];
            o[i] = (byte)v;
        }
        return o;
    }

    /// <summary>Logical-sector → physical-slot map.</summary>
    internal static int[] SecMap(int nsec, int interleave, int start = 0)
    {
        // The index is the physical slot and the value the logical sector: nsec 4, interleave 2
        // gives [0,2,1,3].
        var map = Enumerable.Repeat(-1, nsec).ToArray();
        int i = nsec > 0 ? start % nsec : 0;
        for (int j = 0; j < nsec;)
        {
            while (map[i] != -1) i = (i + 1) % nsec;
            // A taken slot pushes the sector to the next free slot.
            map[i] = j++;
            i = (i + interleave) % nsec;
        }
        return map;
    }
}
