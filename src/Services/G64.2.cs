/*
 * Parses G64 disk images into per-track analyses, decoded sectors and raw track bytes, and writes
 * G64 images back out. Parse reads the header and the offset and speed tables, keeps each track's
 * bytes in RawTracks and runs AnalyzeTrack, which finds syncs and decodes and checksums GCR header
 * and data blocks. Analyze then files the sectors of whole tracks into Sectors. ToD64 and Findings
 * read only the state Parse filled in, while the static helpers inspect raw bytes on their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RetroFluxer.Services;

/// <summary>
/// Analyse von G64-Images: GCR-Syncs, Bitdichte und ob Sektor-Header eine
/// andere Spurnummer tragen als die Position ("fette" Spur).
/// </summary>
public sealed class G64
{
    public int Version { get; private set; }
    public int TrackCount { get; private set; }
    public int MaxTrackSize { get; private set; }
    public List<G64Track> Tracks { get; } = [];
    /// <summary>track → sektor → 256 Byte (nur tatsächlich gelesene).</summary>
    public Dictionary<int, Dictionary<int, byte[]>> Sectors { get; } = new();
    /// <summary>Rohdaten je G64-Index: (data, speed).</summary>
    public Dictionary<int, (byte[] Data, int Speed)> RawTracks { get; } = new();
    /// <summary>G64-Indizes ohne Syncs, die dennoch Daten statt eines Füllmusters tragen.</summary>
    public HashSet<int> SynclessTracks { get; } = [];

    /// <summary>
    /// Maps a 5-bit GCR code to its nibble: the 16 listed codes get 0–15 by position, and the other
    /// entries stay -1, which the decoders treat as invalid.
    /// </summary>
    internal static readonly int[] GcrToNibble = BuildTable();
    static int[] BuildTable()
    {
        var t = Enumerable.Repeat(-1, 32).ToArray();
        int[] codes = { 0x0A, 0x0B, 0x12, 0x13, 0x0E, 0x0F, 0x16, 0x17,
                        0x09, 0x19, 0x1A, 0x1B, 0x0D, 0x1D, 0x1E, 0x15 };
        for (int n = 0; n < 16; n++) t[codes[n]] = n;
        return t;
    }

    /// <summary>Standard-Dichte 1541 (Zonen) als ungefährer Referenzwert.</summary>
    public static int StandardSpeed(int track) => track <= 17 ? 3 : track <= 24 ? 2 : track <= 30 ? 1 : 0;

    /// <summary>Sektoren je Standard-Spur.</summary>
    public static int StandardSectors(int track) => track <= 17 ? 21 : track <= 24 ? 19 : track <= 30 ? 18 : 17;

    public static G64? Load(string path) => Parse(File.ReadAllBytes(path));

    public static G64? Parse(byte[] d)
    {
        // kein G64: als .nib-Image umzubauen versuchen
        if (d.Length >= 12 && Encoding.ASCII.GetString(d, 0, 8) != "GCR-1541")
        {
            // Input without the signature goes to Nib.ToG64. Only a non-null result replaces it;
            // anything else fails the signature check below and yields null.
            var g64 = Nib.ToG64(d);
            if (g64 != null) d = g64;
        }
        if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 8) != "GCR-1541") return null;
        // The header is 12 bytes: the signature, a version byte, a track count byte and a
        // little-endian 16-bit maximum track size.
        var g = new G64 { Version = d[8], TrackCount = d[9], MaxTrackSize = d[10] | (d[11] << 8) };
        int n = g.TrackCount;
        // The offset table and then the speed table, each n four-byte entries, must fit after the
        // header.
        if (12 + n * 8 > d.Length) return null;
        for (int i = 0; i < n; i++)
        {
            int off = BitConverter.ToInt32(d, 12 + i * 4);
            int spd = BitConverter.ToInt32(d, 12 + n * 4 + i * 4);
            // Offsets of zero or past the end mark absent tracks. Each track begins with a 16-bit
            // length, and tracks that don't fit are skipped, so Tracks can be shorter than
            // TrackCount.
            if (off <= 0 || off + 2 > d.Length) continue;
            int len = d[off] | (d[off + 1] << 8);
            if (len <= 0 || off + 2 + len > d.Length) continue;
            var data = new byte[len];
            Array.Copy(d, off + 2, data, 0, len);
            var track = g.Analyze(i, data, spd);
            g.Tracks.Add(track);
            // AnalyzeTrack gets the raw speed value, but RawTracks keeps it only if it is 0–3.
            // Otherwise it stores the zone default, e.g. index 10 → track 6 → speed 3.
            g.RawTracks[i] = (data, spd is >= 0 and <= 3 ? spd : StandardSpeed(i / 2 + 1));
            // Flagged only when no sync passed validation, at most one raw run of ones was seen,
            // and the bits look like data rather than filler.
            if (track.Syncs == 0 && track.RawSyncs <= 1 && IsSynclessData(data)) g.SynclessTracks.Add(i);
        }
        return g;
    }

    G64Track Analyze(int index, byte[] data, int speed)
    {
        var (track, headers) = AnalyzeTrack(index, data, speed);
        int num = index / 2 + 1;
        // Only whole-track indices whose headers name this track, or none, fill Sectors. The first
        // qualifying index wins and is never overwritten.
        if (index % 2 == 0 && headers.Count > 0
            && (track.HeaderTrack == num || track.HeaderTrack == 0) && !Sectors.ContainsKey(num))
            Sectors[num] = headers;
        return track;
    }

    /// <summary>
    /// Spur (gespeicherte Bytes) analysieren: Syncs, Sektorköpfe, Prüfsummen.
    /// Liefert Position, Syncs, Dichtebytes, OK-Anzahl, Spur-Verwechslung und die
    /// dekodierten Header-Daten je Sektor.
    /// </summary>
    public static (G64Track track, Dictionary<int, byte[]> headers)
        AnalyzeTrack(int index, byte[] data, int speed)
    {
        int nbits = data.Length * 8;
        double position = 1.0 + index / 2.0;
        bool halftrack = index % 2 != 0;
        int num = index / 2 + 1;

        // Positions wrap modulo the track length, so reads past the end continue at the start, as
        // on a rotating disk.
        bool Bit(int p) => (data[(p % nbits) >> 3] & (0x80 >> ((p % nbits) & 7))) != 0;
        // Decodes count bytes from count × 10 bits, each as two 5-bit codes with the high nibble
        // first. Any invalid code returns null.
        byte[]? BytesValS(int start, int count)
        {
            var outp = new byte[count];
            for (int i = 0; i < count; i++)
            {
                int hi = 0, lo = 0;
                for (int k = 0; k < 5; k++) hi = (hi << 1) | (Bit(start + i * 10 + k) ? 1 : 0);
                for (int k = 5; k < 10; k++) lo = (lo << 1) | (Bit(start + i * 10 + k) ? 1 : 0);
                int h = GcrToNibble[hi], l = GcrToNibble[lo];
                if (h < 0 || l < 0) return null;
                outp[i] = (byte)((h << 4) | l);
            }
            return outp;
        }

        // Syncs: Läufe von ≥10 Einsen (auch über die Rundung hinweg)
        var marks = new List<int>();
        int run = 0;
        // Scanning two revolutions lets a run of ones that crosses the end of the data still be
        // counted; mark positions are folded back into one revolution, and the filter below keeps
        // one revolution.
        for (int p = 0; p < nbits * 2; p++)
        {
            if (Bit(p)) { run++; continue; }
            // The mark is the first zero after the run, where the block after the sync begins.
            if (run >= 10) marks.Add(p % nbits);
            run = 0;
        }
        // Marken auf eine Umdrehung beschränken, doppelte entfernen
        marks = marks.Where(p => p < nbits).Distinct().OrderBy(p => p).ToList();
        int rawSyncs = marks.Count;

        // echte Syncs: dahinter folgen 24 gültige GCR-Codes; weniger als zwei → keine
        int headersOk = 0;
        // A mark is a real sync only if the next 120 bits are 24 valid codes. If fewer than two
        // marks pass, all marks are dropped, so the track reports zero syncs and no sectors, while
        // rawSyncs keeps the unfiltered count.
        foreach (int m in marks)
        {
            int ok = 0;
            for (int s = 0; s < 24; s++)
            {
                int code = 0;
                for (int b = 0; b < 5; b++) code = (code << 1) | (Bit(m + s * 5 + b) ? 1 : 0);
                if (GcrToNibble[code] < 0) break;
                ok++;
            }
            if (ok == 24) headersOk++;
        }
        if (headersOk < 2) marks.Clear();

        int okSectors = 0, trackErr = 0;
        var tracksKnown = new Dictionary<int, int>();
        var diskId = "";
        var headers = new Dictionary<int, byte[]>();

        for (int i = 0; i < marks.Count; i++)
        {
            var h = BytesValS(marks[i], 8);
            // A header block is id 0x08, then checksum, sector, track and two ID bytes. The XOR of
            // bytes 1–5 is zero exactly when the checksum equals the XOR of the other four.
            if (h == null || h[0] != 0x08) continue; // kein Sektorkopf (oder kein Sync-Code)
            bool hOk = ((h[1] ^ h[2] ^ h[3] ^ h[4] ^ h[5]) == 0);
            int sec = h[2], ht = h[3];
            if (!hOk) { trackErr++; continue; }
            tracksKnown[ht] = tracksKnown.GetValueOrDefault(ht) + 1;
            // Taken from the last valid header, with the two ID bytes in reverse order.
            diskId = $"{(char)h[5]}{(char)h[4]}";
            // The data block starts at the next mark. After the last mark, it is the first mark
            // one revolution later, which Bit folds back.
            int dStart = i + 1 < marks.Count ? marks[i + 1] : marks[0] + nbits;
            // This reads 258 bytes: block id 0x07, 256 data bytes and their XOR checksum.
            var dhdr = BytesValS(dStart, 258);
            if (dhdr == null || dhdr[0] != 0x07) { trackErr++; continue; }
            byte cs = 0;
            for (int b = 1; b <= 256; b++) cs ^= dhdr[b];
            if (cs != dhdr[257]) { trackErr++; continue; }
            // Only the first valid copy of a sector number is kept and counted.
            if (!headers.ContainsKey(sec)) { headers[sec] = dhdr[1..257]; okSectors++; }
        }

        // The track number seen most often in valid headers, or 0 if none validated.
        int fileTrack = tracksKnown.Count == 0 ? 0 : tracksKnown.OrderByDescending(k => k.Value).First().Key;
        var t = new G64Track(index, position, data.Length, speed, marks.Count,
                             halftrack || num > 42 ? 0 : StandardSectors(Math.Min(num, 40)),
                             okSectors, trackErr, fileTrack, diskId, rawSyncs);
        return (t, headers);
    }

    /// <summary>G64-Bild aus Spuren bauen (Index = Halbspur).</summary>
    /// <param name="tracks">G64-Index → (Rohdaten, Geschwindigkeitscode).</param>
    public static byte[] Build(IDictionary<int, (byte[] data, int speed)> tracks)
    {
        int maxLen = Math.Max(7928, tracks.Count == 0 ? 0 : tracks.Values.Max(t => t.data.Length));
        var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write(Encoding.ASCII.GetBytes("GCR-1541"));
        w.Write((byte)0);            // Version
        w.Write((byte)(42 * 2));     // Track count = 84 Halbspuren
        w.Write((ushort)maxLen);     // maximale Tracklänge
        long offTablePos = ms.Position;
        // Reserves both tables, 84 four-byte entries each (672 bytes), to be filled in later. The
        // first track therefore starts at offset 684.
        w.Write(new byte[42 * 8 + 42 * 8]);
        var offsets = new int[84];
        // Indices outside 0–83 are dropped, and absent tracks keep offset 0, which Parse reads as
        // missing.
        foreach (var (track, (data, _)) in tracks.Where(t => t.Key is >= 0 and < 84).OrderBy(t => t.Key))
        {
            offsets[track] = (int)ms.Position;
            w.Write((ushort)data.Length);
            w.Write(data);
        }
        ms.Position = offTablePos;
        for (int t = 0; t < 84; t++) w.Write(offsets[t]);
        for (int t = 0; t < 84; t++)
            w.Write(tracks.TryGetValue(t, out var e) ? e.speed : StandardSpeed(t / 2 + 1));
        return ms.ToArray();
    }

    /// <summary>Echte Daten statt Füllmuster: mehr als ein Viertel Einsen und kaum
    /// Läufe von drei oder mehr Nullen.</summary>
    public static bool IsSynclessData(byte[] data)
    {
        if (data.Length < 4000) return false;
        int n = data.Length * 8, ones = 0, run = 0, gaps3 = 0;
        for (int i = 0; i < n; i++)
        {
            // A zero run is counted once, when it reaches three bits, however long it grows.
            if ((data[i >> 3] & (0x80 >> (i & 7))) != 0) { ones++; run = 0; }
            else if (++run == 3) gaps3++;
        }
        // Example: 7000 bytes are 56000 bits, so this needs more than 14000 ones and at most 55
        // zero runs of three or more.
        return ones > n / 4 && gaps3 * 1000 < n;
    }

    /// <summary>Längster Lauf aus Einsen über alle Bytes.</summary>
    public static int LongestOnes(byte[] data)
    {
        // Bits are read most significant first, across byte boundaries, without wrapping from the
        // last byte to the first.
        int best = 0, cur = 0;
        foreach (var b in data)
            for (int i = 7; i >= 0; i--)
                if (((b >> i) & 1) == 1) { if (++cur > best) best = cur; }
                else cur = 0;
        return best;
    }

    /// <summary>Häufigkeit der 10-Bit-Codes direkt nach Syncs, über alle ganzen Spuren bis maxTrack.</summary>
    public static Dictionary<int, int> AfterSyncCodes(G64 g, int maxTrack)
    {
        var codes = new Dictionary<int, int>();
        foreach (var (idx, e) in g.RawTracks)
        {
            if (idx % 2 == 1) continue;
            int num = idx / 2 + 1;
            if (num > maxTrack || e.Data.Length == 0) continue;
            int bits = e.Data.Length * 8;
            int Bit(int p) => (e.Data[(p % bits) >> 3] >> (7 - ((p % bits) & 7))) & 1;
            int ones = 0;
            for (int i = 0; i < bits; i++)
            {
                if (Bit(i) == 1) { ones++; continue; }
                // At the first zero after ten or more ones, the ten bits starting at that zero are
                // tallied. A run of ones crossing the track end is not joined with the start.
                if (ones >= 10)
                {
                    int code = 0;
                    for (int k = 0; k < 10; k++) code = (code << 1) | Bit(i + k);
                    codes[code] = codes.GetValueOrDefault(code) + 1;
                }
                ones = 0;
            }
        }
        return codes;
    }

    /// <summary>Vorherrschendes Füllbyte einer Spur (mindestens 90 % gleicher Drehung), sonst null.</summary>
    public static string? FillPattern(byte[] data)
    {
        if (data.Length == 0) return null;
        // Bytes are grouped by rotation class, so a fill read at any bit offset counts as one
        // pattern.
        var dominant = data.GroupBy(b => MinRotation(b)).OrderByDescending(g => g.Count()).First();
        // At least 90 % must share a class, e.g. 900 of 1000 bytes. Then the most common exact
        // byte in it is returned as "$XX".
        if (dominant.Count() * 10 < data.Length * 9) return null;
        byte fill = dominant.GroupBy(b => b).OrderByDescending(g => g.Count()).First().Key;
        return $"${fill:X2}";
    }

    /// <summary>Minimale Drehung eines Bytes.</summary>
    internal static int MinRotation(byte b)
    {
        // The smallest of the byte's eight rotations, e.g. 0x55 and 0xAA both give 0x55.
        int best = b;
        for (int r = 1; r < 8; r++)
            best = Math.Min(best, ((b << r) | (b >> (8 - r))) & 0xFF);
        return best;
    }

    /// <summary>Dekodierte Sektoren als D64 (35 oder 40 Spuren), fehlende bleiben leer.</summary>
    public byte[] ToD64(out int missing)
    {
        // Forty tracks are written only if some track 36–40 has at least 17 sectors. Otherwise
        // there are 683 sectors (174848 bytes); with 40 tracks, 768 (196608 bytes).
        int tracks = Enumerable.Range(36, 5).Any(t => Sectors.ContainsKey(t) && Sectors[t].Count >= 17) ? 40 : 35;
        int total = 0;
        for (int t = 1; t <= tracks; t++) total += StandardSectors(t);
        var d64 = new byte[total * 256];
        missing = 0;
        int pos = 0;
        for (int t = 1; t <= tracks; t++)
            for (int s = 0; s < StandardSectors(t); s++)
            {
                // Sectors never decoded stay zero-filled and are counted in missing.
                if (Sectors.TryGetValue(t, out var secs) && secs.TryGetValue(s, out var hdr))
                    Array.Copy(hdr, 0, d64, pos, 256);
                else missing++;
                pos += 256;
            }
        return d64;
    }

    /// <summary>Auffälligkeiten als Zeichenfolgen, z. B. "Daten auf Zusatzspur(en) 36–40".</summary>
    public List<string> Findings()
    {
        // Half tracks appear only as the list of those with validated syncs. Every other check
        // uses whole tracks.
        List<G64Track> Tracks = this.Tracks.Where(t => t.Index % 2 == 0).ToList(); // halbe Spuren nicht einzeln betrachten
        var halftrackData = this.Tracks.Where(t => t.Index % 2 == 1 && t.Syncs > 0).ToList();
        var extra = Tracks.Where(t => t.Number > 35 && t.Syncs > 0).Select(t => (int)t.Number).ToList();
        // RawSyncs ≥ 2 also catches tracks 1–35 whose syncs failed validation.
        var noSectors = Tracks.Where(t => t.Number <= 35 && (t.Syncs > 0 || t.RawSyncs >= 2) && t.SectorsOk == 0)
                              .Select(t => (int)t.Number).ToList();
        var bad = Tracks.Where(t => t.Number <= 35 && t.SectorsOk > 0 && t.SectorsOk < t.Expected)
                        .Select(t => (int)t.Number).ToList();
        var density = Tracks.Where(t => t.Number <= 40 && t.Syncs > 0 && t.Speed <= 3 && t.Speed != StandardSpeed((int)t.Number))
                            .Select(t => (int)t.Number).ToList();
        var mixed = Tracks.Where(t => t.HeaderTrack != 0 && t.HeaderTrack != (int)t.Number)
                          .Select(t => (int)t.Number).ToList();

        var findings = new List<string>();
        if (extra.Count > 0) findings.Add("Daten auf Zusatzspur(en) " + Ranges(extra));
        if (halftrackData.Count > 0) findings.Add("Daten auf Halbspur(en) " + string.Join(", ", halftrackData.Select(t => t.Number.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))));
        if (noSectors.Count > 0) findings.Add("Spur(en) " + Ranges(noSectors) + " ohne DOS-Sektoren (eigenes Format)");
        // Limited to whole tracks 1–35, converted from index to track number.
        var syncless = SynclessTracks.Where(i => i % 2 == 0 && i / 2 + 1 <= 35).Select(i => i / 2 + 1).ToList();
        if (syncless.Count > 0) findings.Add("Spur(en) " + Ranges(syncless) + " ohne Syncs (Füllmuster – Prüfspur des Kopierschutzes)");
        if (bad.Count > 0) findings.Add("Spur(en) " + Ranges(bad) + " mit fehlenden/fehlerhaften Sektoren");
        if (density.Count > 0) findings.Add("abweichende Dichte auf Spur(en) " + Ranges(density));
        if (mixed.Count > 0) findings.Add("Sektorköpfe mit fremder Spurnummer auf " + Ranges(mixed) + " (z. B. „fette“ Spur)");
        return findings;
    }

    public static string Ranges(IEnumerable<int> nums)
    {
        // Collapses the numbers into runs, e.g. 5, 3, 4, 9 becomes "3–5, 9".
        var s = nums.Distinct().OrderBy(x => x).ToList();
        var parts = new List<string>();
        for (int i = 0; i < s.Count; i++)
        {
            int a = s[i];
            while (i + 1 < s.Count && s[i + 1] == s[i] + 1) i++;
            parts.Add(a == s[i] ? a.ToString() : $"{a}–{s[i]}");
        }
        return string.Join(", ", parts);
    }
}
