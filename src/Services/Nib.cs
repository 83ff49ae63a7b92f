/*
 * Converts between a container of fixed 8192-byte track slots, optionally wrapped in an LZ-style
 * envelope, and per-track byte arrays. Reading goes Unpack, then Tracks, which walks the header
 * pairs and hands each non-empty slot to OneRevolution to cut out one revolution before G64.Build
 * gets the dictionary. OneRevolution picks among sync matching, exact or statistical periods and
 * bit-run alignment, depending on the RF marker. Writing goes the other way: FromG64 tiles each
 * track into a slot, writes RF so a later read keeps each slot's start, and optionally applies
 * LzCompress, whose format LzUncompress reads.
 */
using System.IO;

namespace RetroFluxer.Services;

/// <summary>
/// Liest und schreibt .nib/.nbz-Abbilder (roh bzw. LZ-komprimiert) und wandelt sie in G64 um.
/// Die Kennung „RF" ab Offset 14 markiert Spuren, deren Anfang erhalten bleiben soll.
/// </summary>
public static class Nib
{
    private const string Magic = "MNIB-1541-RAW";
    private const int TrackSize = 8192;
    /// <summary>
    /// Header bytes 16..255 hold (256-16)/2 = 120 pairs, so at most 120 slots follow: 256 +
    /// 120*8192 = 983296 bytes, the cap LzUncompress enforces.
    /// </summary>
    private const int MaxNibSize = 256 + ((256 - 16) / 2) * TrackSize;

    /// <summary>
    /// Decides by extension alone, case-insensitively; the content is not inspected.
    /// </summary>
    public static bool IsNibFile(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext == ".nib" || ext == ".nbz";
    }

    /// <summary>
    /// Rohform + Hülle entpacken.
    /// </summary>
    public static byte[]? Unpack(byte[] d)
    {
        if (IsRawNib(d))
        {
            return d;
        }
        // Anything not raw is tried as an LZ envelope; any exception from decoding, including a
        // truncated varint, is swallowed and yields null, as does a decoded result without the
        // magic.
        if (d.Length > 16)
        {
            try
            {
                byte[] u = LzUncompress(d);
                if (IsRawNib(u))
                {
                    return u;
                }
            }
            catch
            {
                // keine Hülle
            }
        }
        return null;
    }

    /// <summary>
    /// Short inputs fail the length test first, so GetString never reads past the array.
    /// </summary>
    private static bool IsRawNib(byte[] d)
    {
        return d.Length >= 256 && System.Text.Encoding.ASCII.GetString(d, 0, Magic.Length) == Magic;
    }

    /// <summary>
    /// Halbspur-Index → (Daten eines Umlaufs, Zone).
    /// </summary>
    public static Dictionary<int, (byte[] Data, int Zone)> Tracks(byte[] nib)
    {
        Dictionary<int, (byte[] Data, int Zone)> result = new();
        // Callers pass only buffers that passed IsRawNib, so indexes 14 and 15 exist.
        bool framed = nib[14] == 'R' && nib[15] == 'F';
        int stored = 0;
        // Slots are stored in header order, so every non-zero entry consumes a slot, even one
        // skipped below; a zero disk byte ends the list.
        for (int t = 16; t < 256; t += 2)
        {
            int disk = nib[t];
            if (disk == 0)
            {
                break;
            }
            // Stops at a slot the file is too short to hold in full.
            int off = 256 + stored * TrackSize;
            if (off + TrackSize > nib.Length)
            {
                break;
            }
            stored++;
            // Entries outside 2..85 are skipped after counting their slot, keeping later entries
            // aligned with their data.
            if (disk < 2 || disk > 85)
            {
                continue;
            }
            byte[] raw = nib.AsSpan(off, TrackSize).ToArray();
            if (raw.All(b => b == 0))
            {
                continue;
            }
            int zone = nib[t + 1] & 3;
            byte[]? outp = OneRevolution(raw, zone, framed);
            if (outp is not null)
            {
                // Keys are disk-2, so 0..83; a repeated disk number overwrites the earlier slot.
                result[disk - 2] = (outp, zone);
            }
        }
        return result;
    }

    /// <summary>
    /// .nib/.nbz → .g64; null, wenn nicht entpackbar oder ohne Spuren.
    /// </summary>
    public static byte[]? ToG64(byte[] d)
    {
        byte[]? nib = Unpack(d);
        if (nib is null)
        {
            return null;
        }
        var tracks = Tracks(nib);
        return tracks.Count == 0 ? null : G64.Build(tracks);
    }

    /// <summary>
    /// Returns about one revolution of the slot, or null when the chosen length is below 1000
    /// bytes; the zone indexes Capacity for the nominal length.
    /// </summary>
    private static byte[]? OneRevolution(byte[] raw, int zone, bool keepStart)
    {
        int cap = Capacity[zone];

        // Without the RF marker an unambiguous sync-to-sync match wins outright and its start and
        // length are used as found.
        if (!keepStart && SyncToSync(raw, cap) is var s2 && s2 is not null)
        {
            (int s, int len) = s2.Value;
            return raw.AsSpan(s, len).ToArray();
        }

        // With the RF marker an exact repetition is preferred; otherwise a statistical period, and
        // failing that the nominal capacity.
        int? period = keepStart ? ExactPeriod(raw, cap) : null;
        period ??= FindPeriod(raw, cap) ?? cap;
        int len0 = Math.Min(period.Value, raw.Length);
        if (len0 < 1000)
        {
            return null;
        }

        // Finds the longest run of set bits over the whole slot, MSB first; runStart is the first
        // bit of that run, or -1 if no bit is set.
        int runStart = -1; int runMax = 0;
        int cur = 0;
        int totalBits = raw.Length * 8;
        for (int bit = 0; bit < totalBits; bit++)
        {
            if ((raw[bit >> 3] & (0x80 >> (bit & 7))) != 0)
            {
                cur++;
                if (cur > runMax)
                {
                    runMax = cur;
                    runStart = bit - cur + 1;
                }
            }
            else
            {
                cur = 0;
            }
        }
        // With the marker, the prefix is kept as long as the longest run ends inside it; an
        // all-zero run (runStart -1) also passes.
        if (keepStart && runStart + runMax <= len0 * 8)
        {
            return raw.AsSpan(0, len0).ToArray();
        }
        // A run of 200 or more bits (25 bytes) starts the output two bytes before the run's byte,
        // clamped so the slice fits; e.g. run at bit 9600 gives start 1198.
        if (runMax >= 200)
        {
            int st = Math.Max(0, (runStart / 8) - 2);
            if (st + len0 > raw.Length)
            {
                st = raw.Length - len0;
            }
            return raw.AsSpan(st, len0).ToArray();
        }

        // Fallback: the first run of ten set bits inside the first len0 bytes; gap is its first
        // bit.
        int gap = -1; cur = 0;
        for (int bit = 0; bit < len0 * 8 && gap < 0; bit++)
        {
            if ((raw[bit >> 3] & (0x80 >> (bit & 7))) != 0)
            {
                if (++cur == 10)
                {
                    gap = bit - 9;
                }
            }
            else
            {
                cur = 0;
            }
        }
        // The output rotates the first len0 bytes to start two bytes before that run; e.g. len0
        // 6250, gap at bit 800 gives rs 98, so outp[0]=raw[98] and outp[6152]=raw[0].
        int rs = gap < 0 ? 0 : Math.Max(0, (gap / 8) - 2);
        byte[] outp = new byte[len0];
        for (int i = 0; i < len0; i++)
        {
            outp[i] = raw[(rs + i) % len0];
        }
        return outp;
    }

    /// <summary>
    /// Tries candidates nearest the nominal first, lower before higher (6250, 6249, 6251, ... up to
    /// ±625), and returns the first shift under which every byte equals the one that many bytes
    /// later.
    /// </summary>
    private static int? ExactPeriod(byte[] raw, int nominal)
    {
        int maxDist = nominal / 10;
        for (int dist = 0; dist <= maxDist; dist++)
        {
            foreach (int cand in dist == 0 ? new[] { nominal } : new[] { nominal - dist, nominal + dist })
            {
                // Shifts below 1000 or not shorter than the slot are never accepted.
                if (cand < 1000 || cand >= raw.Length)
                {
                    continue;
                }
                bool ok = true;
                for (int k = 0; k + cand < raw.Length && ok; k++)
                {
                    ok = raw[k] == raw[k + cand];
                }
                if (ok)
                {
                    return cand;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Looks for a run of 0xFF bytes, at most 40 long and preceded by a non-0xFF byte, followed by
    /// 32 bytes of which at least 8 are outside 00/55/AA/FF; then finds the same start about one
    /// revolution later.
    /// </summary>
    private static (int Start, int Len)? SyncToSync(byte[] raw, int nominal)
    {
        int lo = (int)(nominal * 0.97);
        int hi = (int)(nominal * 1.03);
        // The bound keeps c+63 inside the slot for every c up to st+hi; e.g. nominal 6250 gives lo
        // 6062, hi 6437, so st runs up to 1691 in an 8192-byte slot.
        for (int st = 1; st + hi + 64 <= raw.Length; st++)
        {
            if (raw[st] != 0xFF || raw[st - 1] == 0xFF)
            {
                continue;
            }
            int e = st;
            while (e < raw.Length && raw[e] == 0xFF)
            {
                e++;
            }
            int bad = 0;
            for (int i = e; i < Math.Min(e + 32, raw.Length); i++)
            {
                byte b = raw[i];
                if (b != 0x00 && b != 0x55 && b != 0xAA && b != 0xFF)
                {
                    bad++;
                }
            }
            if (bad < 8 || e - st > 40)
            {
                continue;
            }
            int best = -1, bestScore = -1, second = -1;
            // Candidates must also start a 0xFF run; each is scored by how many of 64 bytes match
            // those at st.
            for (int c = st + lo; c <= st + hi; c++)
            {
                if (raw[c] != 0xFF || raw[c - 1] == 0xFF)
                {
                    continue;
                }
                int matches = 0;
                for (int k = 0; k < 64; k++)
                {
                    if (raw[st + k] == raw[c + k])
                    {
                        matches++;
                    }
                }
                if (matches > bestScore)
                {
                    // A new best pushes the old best into second, so second is the best score of
                    // any other candidate.
                    second = bestScore;
                    bestScore = matches;
                    best = c;
                }
                else if (matches > second)
                {
                    second = matches;
                }
            }
            // Requires 62 of 64 matching and every other candidate below 56, so only an
            // unambiguous match counts; with no candidate bestScore stays -1.
            if (bestScore >= 62 && second < 56)
            {
                return (st, best - st);
            }
        }
        return null;
    }

    /// <summary>
    /// Fewer than 200 bytes outside 00/55/AA/FF means too little varied content to judge, so no
    /// period is returned.
    /// </summary>
    private static int? FindPeriod(byte[] raw, int nominal)
    {
        int flux = 0;
        foreach (byte b in raw)
        {
            if (b != 0x00 && b != 0x55 && b != 0xAA && b != 0xFF)
            {
                flux++;
            }
        }
        if (flux < 200)
        {
            return null;
        }
        // A slot that repeats at any shift of 1..64 for 90% of its bytes would match almost any
        // long period, so it is rejected.
        for (int lag = 1; lag <= 64; lag++)
        {
            int eq = 0;
            for (int i = lag; i < raw.Length; i++)
            {
                if (raw[i] == raw[i - lag])
                {
                    eq++;
                }
            }
            if (eq >= (raw.Length - lag) * 0.9)
            {
                return null;
            }
        }

        // Scans shifts within ±4% of nominal, limited so at least 64 bytes are compared; e.g. 6250
        // gives 6000..6500.
        int lo = (int)(nominal * 0.96);
        int hi = Math.Min((int)(nominal * 1.04), raw.Length - 64);
        int best = -1;
        double bestScore = -1;
        for (int p = lo; p <= hi; p++)
        {
            int n = raw.Length - p;
            int eq = 0;
            for (int i = 0; i < n; i++)
            {
                if (raw[i] == raw[i + p])
                {
                    eq++;
                }
            }
            double score = (double)eq / n;
            // The first shift always beats the initial -1; equal scores go to the shift nearer
            // nominal.
            if (score > bestScore + 1e-9 || (Math.Abs(score - bestScore) < 1e-9 &&
                Math.Abs(p - nominal) < Math.Abs(best - nominal)))
            {
                bestScore = score;
                best = p;
            }
        }
        // At least 70% of compared bytes must repeat at the best shift.
        return bestScore >= 0.7 ? best : null;
    }

    public static byte[] FromG64(G64 g, bool compress)
    {
        // Only non-empty tracks with keys below 84 are written, in key order, at most 120 to fit
        // the header.
        var items = g.RawTracks
            .Where(t => t.Value.Item1.Length > 0 && t.Key < 84)
            .OrderBy(t => t.Key).Take(120).ToList();
        byte[] raw = new byte[256 + items.Count * TrackSize];
        System.Text.Encoding.ASCII.GetBytes(Magic).CopyTo(raw, 0);
        raw[13] = 3;
        raw[14] = (byte)'R';
        raw[15] = (byte)'F';
        for (int i = 0; i < items.Count; i++)
        {
            (int disk, (byte[] data, int zone)) = items[i];
            // disk+2 matches the disk-2 mapping in Tracks, so keys survive a round trip.
            raw[16 + (i * 2)] = (byte)(disk + 2);
            raw[17 + (i * 2)] = (byte)((zone & 3) | (G64.IsSynclessData(data) ? 0x40 : 0));
            int off = 256 + (i * TrackSize);
            // Tracks are tiled cyclically to fill the slot; a 7000-byte track fills bytes
            // 7000..8191 with data[0..1191], giving the slot an exact repetition that ExactPeriod
            // can detect.
            for (int o = 0; o < TrackSize; o++)
            {
                raw[off + o] = data[o % data.Length];
            }
        }
        return compress ? LzCompress(raw) : raw;
    }

    public static byte[] LzUncompress(byte[] inp)
    {
        if (inp.Length < 1)
        {
            return Array.Empty<byte>();
        }
        // The first byte is the marker; every other byte is a literal except a marker, which is
        // followed by 0 for a literal marker or by two varints, length then distance.
        byte repCode = inp[0];
        int pos = 1;
        // Varints are big-endian 7-bit groups, high bit meaning more follow: 0x81 0x00 reads as
        // 128.
        int ReadVar()
        {
            int value = 0, b;
            do
            {
                b = inp[pos++];
                value = (value << 7) | (b & 0x7F);
            } while ((b & 0x80) != 0);
            return value;
        }
        var outp = new List<byte>(inp.Length * 4);
        while (pos < inp.Length)
        {
            byte op = inp[pos++];
            if (op != repCode)
            {
                outp.Add(op);
                continue;
            }
            if (inp[pos] == 0)
            {
                outp.Add(repCode);
                pos++;
                continue;
            }
            int len = ReadVar();
            int dist = ReadVar();
            // Distance must point into output already produced, and output may not grow past
            // MaxNibSize.
            if (dist <= 0 || dist > outp.Count)
            {
                throw new InvalidDataException("LZ: ungültiger Verweis");
            }
            if (len < 0 || (long)outp.Count + len > MaxNibSize)
            {
                throw new InvalidDataException("LZ: ungültige Länge");
            }
            // Copying byte by byte lets the source overlap the new bytes: after 'A', length 5
            // distance 1 yields AAAAAA.
            int from = outp.Count - dist;
            for (int k = 0; k < len; k++)
            {
                outp.Add(outp[from + k]);
            }
        }
        return outp.ToArray();
    }

    public static byte[] LzCompress(byte[] inp)
    {
        Span<int> freq = stackalloc int[256];
        foreach (byte b in inp)
        {
            freq[b]++;
        }
        // The marker is the lowest byte value among the least frequent ones; if a value never
        // occurs, no literal escapes are needed.
        byte repCode = (byte)freq.IndexOf(freq.ToArray().Min());
        var outp = new List<byte>(inp.Length / 2) { repCode };

        void WriteVar(int x)
        {
            List<byte> parts = new();
            do
            {
                parts.Add((byte)(x & 0x7F));
                x >>= 7;
            } while (x > 0);
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                outp.Add((byte)(parts[i] | (i > 0 ? 0x80 : 0)));
            }
        }

        // Maps three-byte keys to the newest 64 positions where they occur, oldest first.
        var last = new Dictionary<int, List<int>>();
        void Remember(int pos)
        {
            if (pos + 3 > inp.Length)
            {
                return;
            }
            int k = inp[pos] | (inp[pos + 1] << 8) | (inp[pos + 2] << 16);
            if (!last.TryGetValue(k, out var list))
            {
                last[k] = list = new List<int>();
            }
            list.Add(pos);
            if (list.Count > 64)
            {
                list.RemoveRange(0, list.Count - 64);
            }
        }

        int d = 0;
        while (d < inp.Length)
        {
            int bestLen = 0, bestDist = 0;
            if (d + 3 <= inp.Length)
            {
                int k = inp[d] | (inp[d + 1] << 8) | (inp[d + 2] << 16);
                if (last.TryGetValue(k, out var cands))
                {
                    // Checks at most the 32 newest candidates and stops once one is over 65536
                    // bytes back; matches are capped at 32767 bytes and may run into the current
                    // position.
                    for (int c = cands.Count - 1, n = 0; c >= 0 && n < 32; c--, n++)
                    {
                        int p = cands[c];
                        if (d - p > 65536)
                        {
                            break;
                        }
                        int l = 0;
                        while (d + l < inp.Length && inp[p + l] == inp[d + l] && l < 32767)
                        {
                            l++;
                        }
                        if (l > bestLen)
                        {
                            bestLen = l;
                            bestDist = d - p;
                        }
                    }
                }
            }
            // A match is emitted only if longer than its encoded token: length 100 at distance 300
            // costs 1+1+2=4 and is used, length 3 at distance 1 costs 3 and is not.
            int tokenCost = 1 + VarSize(bestLen) + VarSize(bestDist);
            if (bestLen > tokenCost)
            {
                outp.Add(repCode);
                WriteVar(bestLen);
                WriteVar(bestDist);
                // Every covered position is recorded so later matches can refer into this one.
                for (int i = 0; i < bestLen; i++)
                {
                    Remember(d + i);
                }
                d += bestLen;
            }
            else
            {
                outp.Add(inp[d]);
                // A literal equal to the marker is followed by 0 so LzUncompress reads it as data.
                if (inp[d] == repCode)
                {
                    outp.Add(0);
                }
                Remember(d);
                d++;
            }
        }
        return outp.ToArray();
    }

    /// <summary>
    /// Counts 7-bit groups as WriteVar emits them: 127 gives 1, 128 gives 2, 16384 gives 3.
    /// </summary>
    private static int VarSize(int x)
    {
        int n = 1;
        while ((x >>= 7) > 0)
        {
            n++;
        }
        return n;
    }

    /// <summary>
    /// Indexed by zone (0..3, from the low two header bits) as the nominal revolution length in
    /// bytes.
    /// </summary>
    private static readonly int[] Capacity = { 6250, 6666, 7142, 7692 };
}
