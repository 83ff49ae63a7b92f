/*
 * Converts flux image files into lists of (track, FluxTrack) pairs and writes KryoFlux stream sets
 * back out. Read picks a reader by extension. The KryoFlux and A2R readers walk their binary
 * layouts, turning cell lengths into flux intervals and index positions into a list: first the
 * offset from read start to the first index, then the gaps between indexes. CueAtIndex trims a
 * track so its read begins at the first index, and the KryoFlux encoder calls it so each written
 * stream starts at an index. Track numbers are cylinder * 2 + head.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using RetroFluxer.Internal;

namespace RetroFluxer.Services;

/// <summary>
/// Flux image formats: KryoFlux OOB stream, SuperCard Pro (SCP), A2R (Apple II).
/// </summary>
public static class FluxImages
{
    /// <summary>
    /// Only the extension decides; the contents are not checked.
    /// </summary>
    public static bool IsFluxFile(string path) => Path.GetExtension(path).ToLowerInvariant() is ".scp" or ".raw" or ".a2r";

    /// <summary>Reads a flux image into a track list.</summary>
    public static List<(int Track, FluxTrack Data)> Read(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".scp" => TrackAnalysis.ReadScp(path),
        ".raw" => Kryoflux.Load(path),
        ".a2r" => A2r.Load(path),
        _ => throw new NotSupportedException("Kein Flux-Abbild."),
    };

    /// <summary>
    /// Shifts the read beginning to the first index, dropping the flux before it.
    /// </summary>
    public static FluxTrack CueAtIndex(FluxTrack t)
    {
        // Without any index entry there is nothing to align to.
        if (t.Index.Count < 1) return t;
        long toIndex = t.Index[0];
        // A zero first offset means the read already starts at an index.
        if (toIndex == 0 && t.Index.Count > 0) return t;
        var flux = new List<int>();
        int i = 0;
        // Whole intervals are subtracted until the remainder goes negative, which marks the
        // interval spanning the index.
        for (; i < t.Flux.Count; i++)
        {
            toIndex -= t.Flux[i];
            if (toIndex < 0) break;
        }
        // Only the part of the spanning interval after the index is kept: for Index[0] = 250 and
        // intervals 100, 100, 100, 90 the remainder reaches -50, so the new flux is 50, 90. If no
        // interval crosses the index, the result has no flux.
        if (toIndex < 0)
        {
            flux.Add((int)-toIndex);
            for (int j = i + 1; j < t.Flux.Count; j++) flux.Add(t.Flux[j]);
        }
        // The first index now sits at the start, so its offset becomes zero while the later gaps
        // stay.
        var index = new List<long> { 0L };
        index.AddRange(t.Index.Skip(1));
        return new() { Flux = flux, Index = index, SampleFreq = t.SampleFreq };
    }

    // ---------------------------------------------------------------------
    // KryoFlux OOB raw stream: streamInfo, index, streamEnd, kfInfo, EOF.
    // ---------------------------------------------------------------------
    public static class Kryoflux
    {
        /// <summary>
        /// Default sample clock in Hz, used when kfInfo has no sck entry and always used for
        /// encoding.
        /// </summary>
        private const double DefSck = 24027428.571428571;
        /// <summary>
        /// Stream opcodes; 0x00–0x07 begin two-byte flux cells and 0x0E and above are one-byte
        /// cells.
        /// </summary>
        private const byte OpNop1 = 8;
        private const byte OpNop2 = 9;
        private const byte OpNop3 = 10;
        private const byte OpOvl16 = 11;
        private const byte OpFlux3 = 12;
        private const byte OpOob = 13;
        /// <summary>
        /// OOB block types, which follow the 0x0D opcode.
        /// </summary>
        private const byte OobStreamInfo = 1;
        private const byte OobIndex = 2;
        private const byte OobStreamEnd = 3;
        private const byte OobKfInfo = 4;
        private const byte OobEof = 13;

        /// <summary>
        /// Strips the cylinder.head.raw suffix, so "disk05.1.raw" gives "disk"; other paths just
        /// lose their extension.
        /// </summary>
        public static string BaseName(string path)
        {
            var m = Pattern.Match(path);
            return m.Success ? path[..m.Index] : Path.ChangeExtension(path, null)!;
        }
        public static string TrackFile(string baseName, int cyl, int head) => $"{baseName}{cyl:00}.{head}.raw";

        public static string? FirstFile(string path)
        {
            string baseName = BaseName(path);
            string? dir = Path.GetDirectoryName(Path.GetFullPath(baseName));
            string name = Path.GetFileName(baseName);
            // The wildcard can hit other sets sharing the prefix, so only files whose own base
            // name matches are kept; the sort puts the lowest cylinder and head first. Null if the
            // directory is missing or nothing matches.
            return dir != null && Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, name + "*.raw")
                    .Where(f => Pattern.IsMatch(f) && Path.GetFileName(BaseName(f)).Equals(name, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                : null;
        }

        /// <summary>Loads all track files nameNN.N.raw of a set (track = cylinder * 2 + head).</summary>
        public static List<(int Track, FluxTrack Data)> Load(string path)
        {
            string baseName = BaseName(path);
            var tracks = new List<(int, FluxTrack)>();
            // Cylinders 0–99 and both heads are probed; missing files are skipped, so a set may
            // have gaps.
            for (int c = 0; c < 100; c++)
                for (int h = 0; h < 2; h++)
                {
                    string t = TrackFile(baseName, c, h);
                    if (File.Exists(t) && Decode(File.ReadAllBytes(t)) is { } ft)
                        tracks.Add((c * 2 + h, ft));
                }
            if (tracks.Count == 0) throw new InvalidDataException("Keine KryoFlux-Spurdateien (nameNN.N.raw) gefunden.");
            return tracks;
        }

        /// <summary>
        /// The first pass collects index stream positions and the clock so the second pass can
        /// split the flux at each index as it reaches that position.
        /// </summary>
        public static FluxTrack Decode(byte[] dat)
        {
            // 1st pass: index positions + sample clock
            var index = new List<long>(); double sck = DefSck;
            for (int i = 0; i < dat.Length;)
            {
                int op = dat[i];
                // OOB blocks have a 16-bit little-endian length after the type byte; an index
                // block's first word is the stream position of the index.
                if (op == 0x0D)
                {
                    if (i + 4 > dat.Length) break;
                    int oob = dat[i + 1]; int len = dat[i + 2] | (dat[i + 3] << 8); i += 4;
                    if (oob == 0x02 && i + 4 <= dat.Length) index.Add(BitConverter.ToUInt32(dat, i));
                    else if (oob == 0x0D) break;
                    else if (oob == 0x04)
                    {
                        // The payload ends in a terminator byte, hence len - 1, clamped to the
                        // bytes left; a parsable sck value replaces the default.
                        var tx = System.Text.Encoding.UTF8.GetString(dat, i, Math.Max(0, Math.Min(len - 1, dat.Length - i)));
                        if (Regex.Match(tx, @"sck=([^,]+)").Success
                            && double.TryParse(Regex.Match(tx, @"sck=([^,]+)").Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                            sck = v;
                    }
                    i += len; continue;
                }
                // Opcode sizes match the second pass so both walks keep the same byte boundaries.
                if (op is OpNop3 or OpFlux3) { i += 3; continue; }             // nop3, flux3
                if (op <= 0x07 || op == OpNop2) { i += 2; continue; }           // flux2, nop2
                i++;                                                            // nop1, ovl16, flux1
            }

            // 2nd pass: flux values
            var seg = new List<long>(); var all = new List<long>(); var cur = new List<long>();
            // cnt counts stream bytes outside OOB blocks, the position that index, streamInfo and
            // streamEnd refer to; sample gathers overflows until a cell completes.
            long sample = 0, cnt = 0; int idx = 0;
            for (int i = 0; i < dat.Length;)
            {
                // On reaching the next index, the finished cells form a segment: seg gets their
                // summed length and they move to all. seg[0] is thus the time before the first
                // index, later entries the time between indexes.
                if (idx < index.Count && cnt >= index[idx])
                {
                    seg.Add(cur.Sum()); all.AddRange(cur); cur.Clear(); idx++;
                }
                int op = dat[i];
                if (op <= 0x07)
                {
                    if (i + 1 >= dat.Length) break;
                    // The opcode supplies the high byte, e.g. 0x03 0x20 gives 800 ticks, plus any
                    // pending overflow.
                    sample += (op << 8) + dat[i + 1]; cur.Add(sample); sample = 0; cnt += 2; i += 2; continue;
                }
                // Nops 0x08–0x0A skip 1, 2 or 3 bytes, all counted in the position.
                if (op is >= 0x08 and <= 0x0A) { cnt += op - 7; i += op - 7; continue; }
                if (op == 0x0B) { sample += 65536; cnt++; i++; continue; }
                if (op == 0x0C)
                {
                    if (i + 2 >= dat.Length) break;
                    sample += (dat[i + 1] << 8) + dat[i + 2]; cur.Add(sample); sample = 0; cnt += 3; i += 3; continue;
                }
                if (op == 0x0D)
                {
                    if (i + 4 > dat.Length) break;
                    int oob = dat[i + 1]; int len = dat[i + 2] | (dat[i + 3] << 8); i += 4;
                    // A mismatch between the recorded position and cnt means bytes were lost or
                    // misread, so decoding stops with an exception.
                    if ((oob == 0x01 || oob == 0x03) && i + 4 <= dat.Length && (long)BitConverter.ToUInt32(dat, i) != cnt)
                        throw new InvalidDataException("KryoFlux-Stream nicht synchron.");
                    if (oob == 0x0D) break;
                    i += len; continue;
                }
                sample += op; cur.Add(sample); sample = 0; cnt++; i++;
            }
            // Cells after the last index join all without a segment; a trailing overflow with no
            // closing cell is dropped.
            all.AddRange(cur);

            // cut the read start away up to the first index
            if (seg.Count > 1)
            {
                // With two or more indexes the lead-in is removed, including the cell crossing the
                // index: for 250 ticks and cells 100, 100, 100, 80 the sums run 100, 200, 300 and
                // flux resumes at 80.
                long toIndex = seg[0]; seg.RemoveAt(0);
                long sum = 0; int k = 0;
                for (; k < all.Count; k++) { if (sum >= toIndex) break; sum += all[k]; }
                if (k >= all.Count) k = Math.Max(0, all.Count - 1);
                all = all.GetRange(k, all.Count - k);
            }
            // The leading 0 marks the first index at the start; with fewer than two indexes
            // nothing was removed and the segments follow unchanged.
            var flux = new List<long> { 0 }; flux.AddRange(seg);
            return new() { Flux = all.Select(x => (int)Math.Min(int.MaxValue, x)).ToList(), Index = flux, SampleFreq = sck };
        }

        /// <summary>Flux values to an OOB stream; the index hole is at the track start.</summary>
        public static byte[] Encode(FluxTrack t, string? version = null)
        {
            var ft = FluxImages.CueAtIndex(t);
            // f rescales ticks from the track's rate to the KryoFlux clock, e.g. about 0.5 for a
            // 48 MHz track.
            const double sck = DefSck; double f = sck / ft.SampleFreq;
            var dat = new List<byte>();
            void Oob(byte type, uint[] words)
            {
                dat.Add(0x0D); dat.Add(type); dat.Add((byte)(words.Length * 4)); dat.Add((byte)((words.Length * 4) >> 8));
                foreach (uint w in words) dat.AddRange(BitConverter.GetBytes(w));
            }
            var ef = DateTime.Now; string info = $"name=RetroFluxer, version={version ?? "1"}, host_date={ef:yyyy.MM.dd}, host_time={ef:HH:mm:ss}, " +
                $"sck={sck.ToString("F7", System.Globalization.CultureInfo.InvariantCulture)}, ick={(sck / 8).ToString("F7", System.Globalization.CultureInfo.InvariantCulture)}";
            var tx = Encoding.UTF8.GetBytes(info);
            dat.Add(0x0D); dat.Add(0x04); dat.Add((byte)(tx.Length + 1)); dat.Add((byte)((tx.Length + 1) >> 8));
            dat.AddRange(tx); dat.Add(0);
            // Index block at the start, with all three words zero.
            Oob(0x02, new uint[3]);
            // positions of the index holes
            var index = new List<double>();
            double cum = 0;
            // Skip(1) drops the leading zero; the gaps are summed into absolute positions on the
            // KryoFlux clock.
            foreach (var x in ft.Index.Skip(1)) { cum += x * f; index.Add(cum); }
            // streamIdx counts non-OOB bytes, the same position Decode keeps in cnt; rem carries
            // rounding residue.
            int indexIdx = 0; long streamIdx = 0; double total = 0; double rem = 0;
            void CheckIndex(long prev)
            {
                // Called after a cell or overflow of length prev; once emitted time passes the
                // next index, its block holds the stream position, the offset into that cell
                // (index 950, cell of 100 ending at 1000 gives 50) and the position on the sck / 8
                // index clock. At most one index is written per call.
                if (indexIdx < index.Count && total >= index[indexIdx])
                {
                    Oob(0x02, new uint[] { (uint)streamIdx, (uint)Math.Round(index[indexIdx] - total + prev), (uint)Math.Round(index[indexIdx] / 8) });
                    indexIdx++;
                }
            }
            void Emit(long x)
            {
                while (x >= 0x10000) { streamIdx++; dat.Add(0x0B); x -= 0x10000; total += 0x10000; CheckIndex(0x10000); }
                // 14 to 255 fit one byte because 0x08–0x0D are opcodes; smaller values and
                // 0x100–0x7FF use flux2, larger use flux3.
                if (x >= 0x800) { streamIdx += 3; dat.Add(0x0C); dat.Add((byte)(x >> 8)); dat.Add((byte)x); }
                else if (x is > 13 and < 0x100) { streamIdx++; dat.Add((byte)x); }
                else { streamIdx += 2; dat.Add((byte)(x >> 8)); dat.Add((byte)x); }
                total += x; CheckIndex(x);
            }
            foreach (var ff in ft.Flux)
            {
                // The carried residue stops drift: with f = 0.5 two cells of 3 give 1.5 → 2 (rem
                // -0.5), then 1.0 → 1, totalling 3.
                double v = ff * f + rem; double r = Math.Round(v); rem = v - r; Emit((long)r);
            }
            // An index beyond the last cell gets one more cell just long enough to pass it, so its
            // block is written.
            if (indexIdx < index.Count) Emit((long)Math.Ceiling(index[indexIdx] - total) + 1);
            Emit((long)Math.Round(sck * 12e-6));
            // Decode checks this final position against its own count.
            Oob(0x03, new uint[] { (uint)streamIdx, 0 });
            // EOF block; Decode stops at type 0x0D without using its length bytes.
            dat.Add(0x0D); dat.Add(0x0D); dat.Add(0x0D); dat.Add(0x0D);
            return dat.ToArray();
        }

        /// <summary>Writes the tracks as nameNN.N.raw (track = cylinder * 2 + head).</summary>
        public static void Save(string path, IEnumerable<(int Track, FluxTrack Data)> tracks, string? version = null)
        {
            // Existing files are overwritten.
            string baseName = BaseName(path);
            foreach (var (track, data) in tracks)
                File.WriteAllBytes(TrackFile(baseName, track / 2, track % 2), Encode(data, version));
        }

        // -----------------------------------------------------------------
        private static readonly Regex Pattern = new(@"\d{2}\.[01]\.raw$", RegexOptions.IgnoreCase);
    }

    // ---------------------------------------------------------------------
    // A2R 3 image: flux captures from the RWCP chunks.
    // ---------------------------------------------------------------------
    public static class A2r
    {
        public static List<(int Track, FluxTrack Data)> Load(string path)
        {
            byte[] dat = File.ReadAllBytes(path);
            if (dat.Length < 8 || Encoding.ASCII.GetString(dat, 0, 4) != "A2R3" || dat[4] != 0xFF || dat[5] != 0x0A || dat[6] != 0x0D || dat[7] != 0x0A)
                throw new InvalidDataException("A2R: ungültige Kennung (nur A2R 3).");

            // first pass: find captures and their picoseconds per tick
            var caps = new SortedDictionary<int, List<(int Pos, int End)>>();   // capture start/end per track
            var ps = new Dictionary<int, uint>();
            int pos = 8;
            // Each chunk is a 4-byte id and 32-bit length; the end is clamped to the file size and
            // only RWCP chunks are parsed.
            while (dat.Length - pos > 8)
            {
                string id = Encoding.ASCII.GetString(dat, pos, 4);
                long n = BitConverter.ToUInt32(dat, pos + 4); pos += 8;
                int end = (int)Math.Min(dat.Length, pos + n);
                if (id == "RWCP") Rwcp(dat, pos, end, caps, ps);
                pos = end;
            }

            var tracks = new List<(int, FluxTrack)>();
            foreach (var (track, list) in caps)
            {
                // Prefers a capture with exactly two index entries; otherwise FirstOrDefault's
                // zeroed tuple, which no real capture matches, selects the last capture.
                var first = list.FirstOrDefault(c => dat[c.Pos + 4] == 2);
                if (first.Pos == 0 && first.End == 0) first = list[^1];
                tracks.Add((track, Flux(dat, first.Pos, ps[track])));
            }
            return tracks;
        }

        private static void Rwcp(byte[] dat, int start, int end, SortedDictionary<int, List<(int, int)>> caps, Dictionary<int, uint> ps)
        {
            if (start + 5 > end) return;
            uint psPerTick = BitConverter.ToUInt32(dat, start + 1);
            int i = start + 16;
            // Capture records start 16 bytes into the chunk and continue while each begins with
            // 'C'.
            while (i + 5 <= end && dat[i] == 'C')
            {
                int s = i; int type = dat[i + 1]; int copies = dat[i + 2] | (dat[i + 3] << 8);
                int optional = dat[i + 4]; i += 5 + optional * 4;
                if (i + 4 > end) break;
                long n = BitConverter.ToUInt32(dat, i);
                i = (int)Math.Min(end, i + 4 + n);
                if (type is 3 or 1)
                {
                    // This equals the location value itself, e.g. 7 gives 3 * 2 + 1 = 7.
                    int track = (copies >> 1) * 2 + (copies & 1);
                    if (!caps.TryGetValue(track, out var list)) caps[track] = list = new();
                    list.Add((s, i));
                    // A later RWCP chunk overwrites the resolution for its tracks.
                    ps[track] = psPerTick;
                }
            }
        }

        private static FluxTrack Flux(byte[] dat, int s, uint psPerTick)
        {
            // index count, index positions (u32 each), blob length (u32), flux bytes (0xFF continues)
            int cnt = dat[s + 4]; int p = s + 5;
            var index = new List<long>();
            for (int k = 0; k < cnt && p + 4 * k + 4 <= dat.Length; k++) index.Add(BitConverter.ToUInt32(dat, p + 4 * k));
            // Walking backwards keeps each predecessor absolute while subtracting: 100, 350, 600
            // becomes 100, 250, 250.
            for (int k = index.Count - 1; k > 0; k--) index[k] -= index[k - 1];
            p += cnt * 4;
            long blob = p + 4 <= dat.Length ? BitConverter.ToUInt32(dat, p) : 0; p += 4;
            var flux = new List<int>(); int zeros = 0;
            for (int k = p; k < p + blob && k < dat.Length; k++)
            {
                // 0xFF adds 255 and continues the cell; any other byte ends it, so FF FF 10 gives
                // 526 ticks.
                zeros += dat[k];
                if (dat[k] != 0xFF) { flux.Add(zeros); zeros = 0; }
            }
            if (zeros != 0) flux.Add(zeros);
            index.Insert(0, 0);
            // Picoseconds per tick become ticks per second, e.g. 125000 ps gives 8 MHz.
            return new() { Flux = flux, Index = index, SampleFreq = 1e12 / psPerTick };
        }
    }
}
