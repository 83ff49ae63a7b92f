/*
 * Runs five detectors in a fixed order over the raw tracks of a G64 and returns the first Hit.
 * Each RawTracks key k stands for track k/2+1, odd keys are skipped as half tracks, and each
 * track's bytes are read as a cyclic bit stream. Some detectors look for byte patterns at all
 * eight bit alignments produced by Shifted. Others locate syncs of at least ten one-bits with
 * Headers, decode GCR header bytes through GcrToNibble in Decode, and then test the header layout,
 * gaps or zero-bit runs. Only the static tables are shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// Erkennt im Bitstrom der Spuren (gerade Spur-Indizes, 1541-Headerblöcke)
/// die Schutz-Spuren von Pirate Slayer, GMA/Securispeed, B.O.S.S. DOS, Radwar und EA.
/// </summary>
public static class C64TrackSignatures
{
    /// <summary>
    /// Id names the detected protection, and Reason is the text shown for it.
    /// </summary>
    public sealed record Hit(string Id, string Reason);

    /// <summary>5-Bit-GCR-Code → Nibble, -1 = ungültig.</summary>
    private static readonly int[] GcrToNibble = BuildTable();

    /// <summary>
    /// Starts from 32 entries of -1 and writes n at index values[n], so values lists the 5-bit code
    /// for each nibble 0 to 15. Codes that are not listed stay -1.
    /// </summary>
    private static int[] BuildTable()
    {
        var t = Enumerable.Repeat(-1, 32).ToArray();
        int[] values = { 10, 11, 18, 19, 14, 15, 22, 23, 9, 25, 26, 27, 13, 29, 30, 21 };
        for (var n = 0; n < 16; n++)
        {
            t[values[n]] = n;
        }
        return t;
    }

    public static Hit? Detect(G64 g)
    {
        try
        {
            // The first non-null result wins, so later detectors never run once an earlier one
            // hits. An exception in any detector discards all of them.
            return PirateSlayer(g) ?? KeyTracks(g) ?? BossDos(g) ?? Radwar(g) ?? EaTrack35(g);
        }
        catch
        {
            return null;
        }
    }

    private static Hit? PirateSlayer(G64 g)
    {
        // Ordering by key reports the lowest matching track.
        foreach (var (track, (data, _)) in g.RawTracks.OrderBy(k => k.Key))
        {
            if (track % 2 == 1 || data.Length < 1000)
            {
                continue;                                       // Halbspuren und kurze Spuren überspringen
            }
            // Shifted moves the stream left by h bits, so a pattern that starts at any bit offset
            // is byte-aligned in one of the eight copies.
            for (var h = 0; h < 8; h++)                         // auf allen Bitlagen
            {
                var d = Shifted(data, h);
                var v1 = IndexOf(d, SlayerSig1) >= 0;            // Version 1: 235 215 170 85 170
                var v2 = IndexOf(d, SlayerSig2) >= 0;            // Version 2: 215 215 235 204 173
                // A version signature and one of the two keys must both appear in the same
                // alignment. If both signatures are present, version 2 is reported.
                if ((v1 || v2) && (IndexOf(d, SlayerKey1) >= 0 || IndexOf(d, SlayerKey2) >= 0))
                {
                    return new Hit("pirateslayer", $"PirateSlayer-Schlüssel auf Spur {track / 2 + 1} (Version {(v2 ? 2 : 1)})");
                }
            }
        }
        return null;
    }

    private static Hit? KeyTracks(G64 g)
    {
        // k/2+1 >= 36 keeps the even keys from 70 upward, which are the tracks beyond the standard
        // 35.
        foreach (var (track, (data, _)) in g.RawTracks.Where(k => k.Key % 2 == 0 && k.Key / 2 + 1 >= 36).OrderBy(k => k.Key))
        {                                                        // Schlüsselspuren ab Spur 36
            if (data.Length < 1000)
            {
                continue;
            }
            var number = track / 2 + 1;
            var comp = false;
            // All eight alignments are computed once and reused by both loops below.
            var rot = Enumerable.Range(0, 8).Select(h => Shifted(data, h)).ToArray();
            foreach (var d in rot)
            {
                // comp becomes true if any alignment has at least 3000 bytes equal to 0x55 or
                // 0xAA. It gates the Securispeed and GMA tests but not the magic-bytes test.
                if (d.Count(b => b == 0x55 || b == 0xAA) >= 3000)
                {
                    comp = true;                                  // dichter 55/AA-Bereich
                    break;
                }
            }
            foreach (var d in rot)
            {
                if (comp && IndexOf(d, Securispeed) >= 0)
                {
                    return new Hit("gma", $"Securispeed-Schlüssel auf Spur {number}");
                }
                if (comp && GmaAt(d) >= 0)
                {
                    return new Hit("gma", $"GMA-Schlüssel auf Spur {number}");
                }
                // More than 60 back-to-back copies means at least 61 * 5 = 305 consecutive bytes.
                if (LongestRepeat(d, MagicBytes) > 60)
                {
                    return new Hit("rainbowarts", $"Magic-Bytes-Schlüssel auf Spur {number}");
                }
            }
        }
        return null;
    }

    /// <summary>Erstes Byte 0x69, danach Bitmaske 50 50 A0 A0, je zwei gleiche Bytes, viertes Byte nach Muster 1010xx11.</summary>
    private static int GmaAt(byte[] d)
    {
        for (var i = 0; i + Gma.Length <= d.Length; i++)
        {
            if (d[i] != Gma[0])
            {
                continue;
            }
            var j = 1;
            while (j < Gma.Length && (d[i + j] & Gma[j]) == Gma[j])
            {
                j++;
            }
            // Beyond the masks, bytes 1 and 2 must be equal, and so must bytes 3 and 4. For
            // example, 69 50 50 A3 A3 passes because 0xA3 keeps the 0xA0 mask and 0xA3 & 0xF3 =
            // 0xA3.
            if (j == Gma.Length && d[i + 1] == d[i + 2] && d[i + 3] == d[i + 4] && (d[i + 3] & 0b11110011) == 0b10100011)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Längste Folge des Musters in dichter Folge (z. B. 190 85 91 ...).</summary>
    private static int LongestRepeat(byte[] d, byte[] p)
    {
        // Returns a count of pattern copies, not bytes, and does not wrap past the end of the
        // track.
        var best = 0;
        for (var i = 0; i + p.Length <= d.Length; i++)
        {
            if (d[i] == p[0])
            {
                var run = 0;
                var j = i;
                while (j + p.Length <= d.Length && Match(d, p, j))
                {
                    run++;
                    j += p.Length;
                }
                if (run > best)
                {
                    best = run;
                }
                if (run > 1)
                {
                    // After a run of two or more, the scan resumes just past the run. A single
                    // copy does not skip ahead.
                    i = j - 1;
                }
            }
        }
        return best;
    }

    /// <summary>Alle GCR-Headerblöcke nach einer Sync im Spurstrom: (Bitposition nach der Sync, Spur, Sektor).</summary>
    private static List<(int End, int Track, int Sector)> Headers(byte[] data, out List<int> syncEnds)
    {
        // Bit takes positions modulo nbits, so a read past the end continues at the start of the
        // track.
        var nbits = data.Length * 8;
        bool Bit(int p)
        {
            p %= nbits;
            return (data[p >> 3] & (0x80 >> (p & 7))) != 0;
        }
        syncEnds = new List<int>();
        var run = 0;
        // The stream is scanned twice around so that a sync crossing the end of the track is still
        // seen. Ends on both passes are recorded, and duplicates are removed below.
        for (var p = 0; p < nbits * 2; p++)
        {
            if (Bit(p))
            {
                run++;
                continue;
            }
            if (run >= 10)
            {
                syncEnds.Add(p % nbits);                        // erstes 0-Bit nach einem mind. 10-Bit-Syncblock
            }
            run = 0;
        }
        syncEnds = syncEnds.Distinct().OrderBy(p => p).ToList();
        var result = new List<(int, int, int)>();
        foreach (var start in syncEnds)                        // Header: 08, Prüfsumme, Sektor, Spur, ID (6 Bytes)
        {
            // Decodes six bytes from the 60 bits after each sync end. Because bytes 1 to 5 must
            // XOR to zero, the checksum byte equals the XOR of sector, track and the two ID bytes.
            // h[3] is kept as the track and h[2] as the sector.
            var h = Decode(data, start, 6);
            if (h != null && h[0] == 0x08 && (h[1] ^ h[2] ^ h[3] ^ h[4] ^ h[5]) == 0)
            {
                result.Add((start, h[3], h[2]));
            }
        }
        return result;
    }

    private static byte[]? Decode(byte[] data, int start, int count)
    {
        var nbits = data.Length * 8;
        int Bit(int p)
        {
            p %= nbits;
            return (data[p >> 3] >> (7 - (p & 7))) & 1;
        }
        var o = new byte[count];
        for (var i = 0; i < count; i++)
        {
            var hi = 0;
            var lo = 0;
            for (var k = 0; k < 5; k++)
            {
                // Each output byte uses 10 bits, read most significant first: the first five give
                // the high nibble and the next five the low nibble.
                hi = (hi << 1) | Bit(start + i * 10 + k);
            }
            for (var k = 5; k < 10; k++)
            {
                lo = (lo << 1) | Bit(start + i * 10 + k);
            }
            // A single invalid 5-bit code rejects the whole decode.
            if (GcrToNibble[hi] < 0 || GcrToNibble[lo] < 0)
            {
                return null;
            }
            o[i] = (byte)((GcrToNibble[hi] << 4) | GcrToNibble[lo]);
        }
        return o;
    }

    /// <summary>B.O.S.S. DOS: mindestens drei Spuren mit wenigen großen Sektoren (0–2) weit auseinanderliegender Header.</summary>
    private static Hit? BossDos(G64 g)
    {
        var hits = new List<int>();
        // Only even keys up to track 35 with at least 4000 bytes are examined, and only headers
        // naming their own track count.
        foreach (var (track, (data, _)) in g.RawTracks.Where(k => k.Key % 2 == 0 && k.Key / 2 + 1 <= 35))
        {
            if (data.Length < 4000)
            {
                continue;
            }
            var number = track / 2 + 1;
            var headers = Headers(data, out _).Where(h => h.Track == number).ToList();
            if (headers.Count < 2 || headers.Count > 4)
            {
                continue;                                       // zwei bis vier Header je Spur
            }
            if (headers.Any(h => h.Sector > 2))                 // nur die Sektoren 0–2 kommen bei BossDOS vor
            {
                continue;
            }
            var far = true;
            for (var i = 1; i < headers.Count; i++)
            {
                // End values come from the sorted sync list, so only gaps between consecutive
                // headers are checked, not the wrap from the last header back to the first. 16384
                // bits equal 2048 bytes.
                if (headers[i].End - headers[i - 1].End < 16384) // mindestens 16384 Bits Abstand zwischen den Headern
                {
                    far = false;
                }
            }
            if (far && headers.Select(h => h.Sector).Distinct().Count() >= 2)
            {
                hits.Add(number);
            }
        }
        if (hits.Count < 3)
        {
            return null;                                        // erst ab drei Spuren
        }
        return new Hit("bossdos", "Spur(en) " + G64.Ranges(hits) + " mit drei großen Sektoren (BossDOS-Format)");
    }

    /// <summary>Radwar: Sektoren 2–18 auf Spur 18, deren Datenblock gehäuft drei 0-Bits in Folge enthält (Weak Bits).</summary>
    private static Hit? Radwar(G64 g)
    {
        // Key 34 is track 18 under the k/2+1 mapping.
        if (!g.RawTracks.TryGetValue(34, out var track) || track.Data.Length < 4000)
        {
            return null;                                        // die Prüfung liegt auf Spur 18
        }
        var data = track.Data;
        var track18 = g.Tracks.FirstOrDefault(t => t.Index == 34);
        if (track18 == null || track18.SectorsOk < 15)
        {
            return null;                                        // Spur 18 muss weitgehend lesbar sein
        }
        var nbits = data.Length * 8;
        var headers = Headers(data, out var syncEnds);
        var anomalous = new List<int>();
        foreach (var h in headers.Where(h => h.Track == 18 && h.Sector >= 2 && h.Sector <= 18))
        {
            // The data block is read from the first sync after the header. When no later sync
            // exists, the search wraps to the first sync plus nbits, so the read continues around
            // the track.
            var next = syncEnds.FirstOrDefault(s => s > h.End, syncEnds.Count > 0 ? syncEnds[0] + nbits : -1);
            if (next < 0)
            {
                continue;
            }
            var zeros = 0;
            // Reads 320 bytes, or 2560 bits, from that sync, most significant bit first, with
            // positions taken modulo nbits.
            for (var i = 0; i < 320; i++)                       // 320 Bytes nach der nächsten Sync
            {
                var b = 0;
                for (var k = 0; k < 8; k++)
                {
                    var p = (next + i * 8 + k) % nbits;
                    b = (b << 1) | ((data[p >> 3] >> (7 - (p & 7))) & 1);
                }
                if (HasThreeZeros(b))
                {
                    zeros++;
                }
            }
            // A sector counts as anomalous when more than 4 of those 320 bytes contain three
            // consecutive zero bits.
            if (zeros > 4)
            {
                anomalous.Add(h.Sector);
            }
        }
        var distinct = anomalous.Distinct().Count();
        if (distinct < 1 || distinct > 2)
        {
            return null;                                        // ein oder zwei Sektoren hat die Radwar-Prüfung
        }
        return new Hit("radwar", $"Weak Bits im Datenblock von Sektor {string.Join(", ", anomalous.Distinct())} auf Spur 18");
    }

    /// <summary>
    /// Checks the 3-bit windows at shifts 0 to 5 of an 8-bit value. Runs that cross a byte boundary
    /// are not seen. Example: 0x8F shifted by 4 is 0b1000, and its low three bits are zero, so the
    /// result is true.
    /// </summary>
    private static bool HasThreeZeros(int v)
    {
        for (var i = 0; i <= 5; i++)
        {
            if (((v >> i) & 0b111) == 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>EA: Spur 35 mit DOS-Sektoren plus viele Weak Bits auf dieser Spur.</summary>
    private static Hit? EaTrack35(G64 g)
    {
        // Key 68 is track 35 under the k/2+1 mapping.
        if (!g.RawTracks.TryGetValue(68, out var track) || track.Data.Length < 4000)
        {
            return null;
        }
        var data = track.Data;
        if (!Headers(data, out _).Any(h => h.Track == 35))
        {
            return null;                                        // Spur 35 muss DOS-Header tragen
        }
        var weak = 0;
        var run = 0;
        // The run counter carries across byte boundaries but not from the end of the track back to
        // its start. It resets after each count, so six zeros in a row count twice and five count
        // once.
        foreach (var b in data)                                 // mehr als zwei 0-Bits in Folge zählen als Weak-Bit-Stelle
        {
            for (var k = 7; k >= 0; k--)
            {
                if (((b >> k) & 1) == 1)
                {
                    run = 0;
                    continue;
                }
                if (++run > 2)
                {
                    weak++;
                    run = 0;
                }
            }
        }
        if (weak <= 4000)
        {
            return null;                                        // erst ab mehr als 4000 Stellen
        }
        return new Hit("eaweak", $"Spur 35 mit DOS-Sektoren und {weak} Weak-Bit-Stellen (EA-Prüfspur)");
    }

    /// <summary>
    /// For h of 0 the input array itself is returned, not a copy.
    /// </summary>
    private static byte[] Shifted(byte[] data, int h)
    {
        if (h == 0)
        {
            return data;                                        // lückenlos zyklisch, kein zusätzlicher Kopiergang
        }
        var o = new byte[data.Length];
        for (var i = 0; i < data.Length; i++)
        {
            // Each output byte joins the low bits of byte i with the top h bits of the next byte,
            // and the last byte takes its bits from the first. The byte cast drops overflow.
            // Example with h = 3: 0x81 followed by 0xE0 gives 0x08 | 0x07 = 0x0F.
            o[i] = (byte)((data[i] << h) | (data[(i + 1) % data.Length] >> (8 - h)));
        }
        return o;
    }

    /// <summary>
    /// The caller must ensure that at + p.Length does not exceed d.Length.
    /// </summary>
    private static bool Match(byte[] d, byte[] p, int at)
    {
        for (var i = 0; i < p.Length; i++)
        {
            if (d[at + i] != p[i])
            {
                return false;
            }
        }
        return true;
    }

    private static int IndexOf(byte[] d, byte[] p)
    {
        // p must not be empty, because p[0] is read before Match.
        for (var i = 0; i + p.Length <= d.Length; i++)
        {
            if (d[i] == p[0] && Match(d, p, i))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// These sequences are compared with bit-aligned track bytes. In Gma, only the first byte must
    /// match exactly; the rest serve as masks in GmaAt.
    /// </summary>
    private static readonly byte[] SlayerSig1 = { 0xEB, 0xD7, 0xAA, 0x55, 0xAA };          // Version 1
    private static readonly byte[] SlayerSig2 = { 0xD7, 0xD7, 0xEB, 0xCC, 0xAD };          // Version 2
    private static readonly byte[] SlayerKey1 = { 0x55, 0xAE, 0x9B, 0x55, 0xAD, 0x55, 0xCB, 0xAE, 0x6B, 0xAB, 0xAD, 0xAF };
    private static readonly byte[] SlayerKey2 = { 0x55, 0xAE, 0x9B, 0x55, 0xAD, 0x55, 0x2B, 0xAE, 0x2B, 0xAB, 0xAD, 0xAF };
    private static readonly byte[] Securispeed = { 0xFF, 0x56, 0x56, 0xA3, 0xA3 };
    private static readonly byte[] Gma = { 0x69, 0x50, 0x50, 0xA0, 0xA0 };
    private static readonly byte[] MagicBytes = { 0xBE, 0x55, 0x5B, 0xE5, 0x55 };
}
