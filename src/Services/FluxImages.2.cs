/*
 * Turns flux images of three formats into lists of tracks keyed by physical index cylinder*2+head,
 * and writes tracks back out as KryoFlux stream files. Read picks the parser by extension.
 * KryoFlux sets are read as one file per track and decoded in two passes over the stream bytes,
 * while A2R files are walked chunk by chunk and one capture per track is converted. Each FluxTrack
 * carries cell lengths in sample ticks, index data and the tick frequency. Encode first cues a
 * track with CueAtIndex, then rescales it to the default KryoFlux clock.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RetroFluxer.Services;

// Flux images: SuperCard Pro .scp (read in TrackAnalysis), KryoFlux .raw (one file
// per track) and Applesauce .a2r.
public static class FluxImages
{
    /// <summary>
    /// Case-insensitive check on the extension alone; the file contents are not looked at.
    /// </summary>
    public static bool IsFluxFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".scp" or ".raw" or ".a2r";
    }

    // Whole image -> flux per physical track index (cyl*2 + head).
    public static List<(int PhysIdx, FluxTrack Track)> Read(string path)
    {
        // Any other extension throws NotSupportedException.
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".scp": return TrackAnalysis.ReadScp(path);
            case ".raw": return Kryoflux.Load(path);
            case ".a2r": return A2r.Load(path);
            default: throw new NotSupportedException("Kein Flux-Abbild.");
        }
    }

    // drops the flux before the first index so the track starts there; the
    // following index intervals stay as they are
    public static FluxTrack CueAtIndex(FluxTrack t)
    {
        // With no index data there is nothing to cue on, so the track is returned unchanged.
        if (t.Index.Count < 1) return t;
        var off = t.Index[0];
        if (off == 0 && t.Index.Count > 0) return t; // already at index
        var flux = new List<int>();
        int i = 0;
        // Walks cells until the running remainder goes negative, which happens at the cell that
        // crosses the first index; a cell ending exactly on the index leaves off at zero and is
        // dropped with the pre-index flux.
        for (; i < t.Flux.Count; i++)
        {
            off -= t.Flux[i];
            if (off < 0) break;
        }
        // Example: Index[0]=150 and Flux=[100,80,60] give off 50, then -30 at i=1, so the result
        // is [30,60]. If the flux never reaches the index, the result has no cells.
        if (off < 0)
        {
            // Keeps only the part of the straddling cell that lies after the index.
            flux.Add((int)-off);
            for (int k = i + 1; k < t.Flux.Count; k++) flux.Add(t.Flux[k]);
        }
        // The new first entry is 0 because the track now begins at the index; later entries are
        // kept as intervals.
        var idx = new List<long> { 0 };
        idx.AddRange(t.Index.Skip(1));
        return new FluxTrack { Flux = flux, Index = idx, SampleFreq = t.SampleFreq };
    }

    public static class Kryoflux
    {
        /// <summary>
        /// Matches a trailing two-digit cylinder, a head of 0 or 1 and the .raw extension.
        /// </summary>
        static readonly Regex Pattern = new(@"\d{2}\.[01]\.raw$", RegexOptions.IgnoreCase);
        const double DefSck = 2.402742857142857e+07; // default sample clock, Hz
        /// <summary>
        /// Stream bytes 0x00–0x07 start two-byte cells, 0x0e–0xff are one-byte cells, and the named
        /// opcodes cover the rest; OOB blocks have a 4-byte header ending in a 16-bit little-endian
        /// payload length.
        /// </summary>
        const byte OpNop1 = 0x8, OpNop2 = 0x9, OpNop3 = 0xa, OpOvl16 = 0xb, OpFlux3 = 0xc, OpOob = 0xd,
                   OobStreamInfo = 1, OobIndex = 2, OobStreamEnd = 3, OobKfInfo = 4, OobEof = 13;

        /// <summary>
        /// Example: "disk05.1.raw" gives "disk"; a path without the NN.H suffix only loses its
        /// extension.
        /// </summary>
        public static string BaseName(string path)
        {
            var m = Pattern.Match(path);
            return m.Success ? path[..m.Index] : Path.ChangeExtension(path, null);
        }

        /// <summary>
        /// Zero-padded, so TrackFile("disk", 5, 1) is "disk05.1.raw".
        /// </summary>
        public static string TrackFile(string baseName, int cyl, int head)
            => $"{baseName}{cyl:00}.{head}.raw";

        // first existing track file of the set a selected .raw belongs to
        public static string? FirstFile(string path)
        {
            var baseName = BaseName(path);
            var dir = Path.GetDirectoryName(Path.GetFullPath(baseName))!;
            var name = Path.GetFileName(baseName);
            if (!Directory.Exists(dir)) return null;
            // The prefix wildcard also catches sets whose base name merely starts with the same
            // text, so each hit is reduced to its own base name and compared. Zero-padded names
            // make ordinal sorting put the lowest cylinder and head first.
            return Directory.EnumerateFiles(dir, name + "*.raw")
                .Where(f => Pattern.IsMatch(f) &&
                    Path.GetFileName(BaseName(f)).Equals(name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        }

        public static List<(int PhysIdx, FluxTrack Track)> Load(string path)
        {
            var baseName = BaseName(path);
            var list = new List<(int, FluxTrack)>();
            // Probes cylinders 0–99 on both heads and skips missing files, so gaps in a set are
            // allowed.
            for (int cyl = 0; cyl < 100; cyl++)
                for (int head = 0; head < 2; head++)
                {
                    var f = TrackFile(baseName, cyl, head);
                    if (!File.Exists(f)) continue;
                    var t = Decode(File.ReadAllBytes(f));
                    if (t != null) list.Add((cyl * 2 + head, t));
                }
            // Not finding a single track file is an error rather than an empty image.
            if (list.Count == 0)
                throw new InvalidDataException("Keine KryoFlux-Spurdateien (nameNN.N.raw) gefunden.");
            return list;
        }

        // first pass collects the index stream positions and the sample clock from the
        // OOB blocks; the second decodes the flux cells and splits them at those positions
        public static FluxTrack? Decode(byte[] dat)
        {
            var indexPos = new List<long>();
            double sck = DefSck;
            // Pass one only steps over opcodes by their sizes, so index positions and the clock
            // are known before any cell is placed.
            for (int i = 0; i < dat.Length;)
            {
                int op = dat[i];
                if (op == OpOob)
                {
                    if (i + 4 > dat.Length) break;
                    int type = dat[i + 1];
                    int len = dat[i + 2] | (dat[i + 3] << 8);
                    i += 4;
                    if (type == OobIndex)
                    { if (i + 4 <= dat.Length) indexPos.Add(BitConverter.ToUInt32(dat, i)); }
                    else if (type == OobEof) break;
                    else if (type == OobKfInfo)
                    {
                        // len-1 leaves out the terminating NUL that Encode writes, and the length
                        // is clamped to the bytes actually present.
                        var m = Regex.Match(Encoding.UTF8.GetString(dat, i, Math.Max(0, Math.Min(len - 1, dat.Length - i))),
                            @"sck=([^,]+)");
                        if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                            sck = v;
                    }
                    // An OOB payload is skipped by its declared length whatever its type.
                    i += len;
                }
                else if (op is OpNop3 or OpFlux3) i += 3;
                else if (op <= 7 || op == OpNop2) i += 2;
                else i++;
            }

            var index = new List<long>();
            var flux = new List<long>();
            var cur = new List<long>();
            // t accumulates overflow until a cell ends; streamPos counts stream bytes outside OOB
            // blocks, the unit of the positions stored in index, stream info and stream end
            // blocks.
            long t = 0, streamPos = 0;
            int idx = 0;
            for (int i = 0; i < dat.Length;)
            {
                // The check runs before the opcode at that position, so the cell starting at the
                // recorded position falls after the index; the cells since the previous index are
                // summed into one interval.
                if (idx < indexPos.Count && streamPos >= indexPos[idx])
                { index.Add(cur.Sum()); flux.AddRange(cur); cur.Clear(); idx++; }
                int op = dat[i];
                if (op <= 7)
                {
                    if (i + 1 >= dat.Length) break;
                    // Example: bytes 0x01 0x20 give a cell of 256+32=288 ticks plus any pending
                    // overflow.
                    t += (op << 8) + dat[i + 1];
                    cur.Add(t); t = 0; streamPos += 2; i += 2;
                }
                else if (op <= 10) { var n = op - 7; streamPos += n; i += n; }
                else if (op == OpOvl16) { t += 65536; streamPos++; i++; }
                else if (op == OpFlux3)
                {
                    if (i + 2 >= dat.Length) break;
                    t += (dat[i + 1] << 8) + dat[i + 2];
                    cur.Add(t); t = 0; streamPos += 3; i += 3;
                }
                else if (op == OpOob)
                {
                    if (i + 4 > dat.Length) break;
                    int type = dat[i + 1];
                    int len = dat[i + 2] | (dat[i + 3] << 8);
                    i += 4;
                    // A position mismatch in stream info or stream end means stream bytes went
                    // missing, so decoding stops with an exception.
                    if (type is OobStreamInfo or OobStreamEnd && i + 4 <= dat.Length &&
                        BitConverter.ToUInt32(dat, i) != streamPos)
                        throw new InvalidDataException("KryoFlux-Stream nicht synchron.");
                    if (type == OobEof) break;
                    i += len;
                }
                else { t += op; cur.Add(t); t = 0; streamPos++; i++; }
            }
            // Cells after the last index stay in the flux without an interval of their own.
            flux.AddRange(cur);
            if (index.Count > 1)
            {
                // drop the flux before the first index so the track starts there
                long cut = index[0];
                index.RemoveAt(0);
                long pos = 0;
                int start = 0;
                // Skips cells until their running sum reaches cut; since cut is exactly the sum of
                // the cells before the first index, start lands on the first cell after it.
                for (; start < flux.Count; start++)
                { if (pos >= cut) break; pos += flux[start]; }
                // If the cut would remove every cell, the last one is kept.
                if (start >= flux.Count) start = Math.Max(0, flux.Count - 1);
                flux = flux.GetRange(start, flux.Count - start);
            }
            var indexList = new List<long> { 0 };
            indexList.AddRange(index);
            return new FluxTrack
            { Flux = flux.Select(x => (int)Math.Min(int.MaxValue, x)).ToList(),
              Index = indexList, SampleFreq = sck };
        }

        // one track as a KryoFlux stream at the default sample clock, cued at the index
        public static byte[] Encode(FluxTrack t, string? version = null)
        {
            // Cueing first makes the stream begin at an index, which the all-zero index block
            // written below relies on.
            var cued = CueAtIndex(t);
            double sck = DefSck;
            // Example: a track sampled at 8 MHz is stretched by about 3.0034, so all cells end up
            // in default-clock ticks.
            double scale = sck / cued.SampleFreq;
            var dat = new List<byte>();
            var index = new List<double>();
            int indexIdx = 0;
            double total = 0;
            // streamIdx mirrors the decoder's streamPos, counting bytes outside OOB blocks, so the
            // positions written here match on reading.
            long streamIdx = 0;

            void Oob(byte type, uint[] words)
            {
                dat.Add(OpOob); dat.Add(type);
                // Payload length as 16-bit little endian, four bytes per word.
                dat.Add((byte)(words.Length * 4)); dat.Add((byte)((words.Length * 4) >> 8));
                foreach (var w in words) dat.AddRange(BitConverter.GetBytes(w));
            }

            // index block once the stream passes the next index: stream position,
            // sample offset inside the current cell and index clock
            void CheckIndex(long prev)
            {
                // Fires only once total has passed the index, so the index lies inside the cell
                // just written; at most one pending index is handled per call.
                if (indexIdx < index.Count && total >= index[indexIdx])
                {
                    // Words: stream position after the cell, how far into that cell of length prev
                    // the index falls, and the count on the index clock ick = sck/8.
                    Oob(OobIndex, [(uint)streamIdx, (uint)Math.Round(index[indexIdx] - total + prev),
                        (uint)Math.Round(index[indexIdx] / 8)]);
                    indexIdx++;
                }
            }

            void Emit(long x)
            {
                // Each overflow opcode adds 65536 ticks to the cell being built and can itself
                // cross an index.
                while (x >= 65536)
                {
                    streamIdx++; dat.Add(OpOvl16);
                    x -= 65536; total += 65536;
                    CheckIndex(65536);
                }
                // Example: 70000 ticks become one overflow byte and a three-byte cell of 4464.
                // Values 0–13 would read as opcodes, so they and 256–2047 use the two-byte form
                // with the high bits in the opcode byte.
                if (x >= 2048)
                { streamIdx += 3; dat.Add(OpFlux3); dat.Add((byte)(x >> 8)); dat.Add((byte)x); }
                else if (x > 13 && x < 256)
                { streamIdx++; dat.Add((byte)x); }
                else
                { streamIdx += 2; dat.Add((byte)(x >> 8)); dat.Add((byte)x); }
                total += x;
                CheckIndex(x);
            }

            var now = DateTime.Now;
            var info = $"name=RetroFluxer, version={version ?? "1"}, host_date={now:yyyy.MM.dd}, host_time={now:HH:mm:ss}, " +
                $"sck={sck.ToString("F7", CultureInfo.InvariantCulture)}, ick={(sck / 8).ToString("F7", CultureInfo.InvariantCulture)}";
            var infoBytes = Encoding.UTF8.GetBytes(info);
            dat.Add(OpOob); dat.Add(OobKfInfo);
            // The length counts the NUL terminator, which the decoder's len-1 strips again.
            dat.Add((byte)(infoBytes.Length + 1)); dat.Add((byte)((infoBytes.Length + 1) >> 8));
            dat.AddRange(infoBytes); dat.Add(0);
            // Index block at stream position 0 with zero offset, marking the start of the cued
            // track.
            Oob(OobIndex, new uint[3]);

            double pos = 0;
            // Converts the index intervals after the leading 0 into absolute positions on the new
            // clock.
            foreach (var len in cued.Index.Skip(1))
            {
                pos += len * scale;
                index.Add(pos);
            }
            // remainders of the rounding roll forward into the next cell
            double resid = 0;
            foreach (var v in cued.Flux)
            {
                // Example: scale 1.5 and cells 3,3: 4.5 rounds to 4 (to even) leaving 0.5, then
                // 5.0 rounds to 5, so the total stays 9 = 6×1.5.
                double e = v * scale + resid;
                double n = Math.Round(e);
                resid = e - n;
                Emit((long)n);
            }
            // The extra cell reaches past the pending index so CheckIndex writes its block.
            if (indexIdx < index.Count) // run on past an index the flux did not reach
                Emit((long)Math.Ceiling(index[indexIdx] - total) + 1);
            // A trailing cell of about 12 µs: 2.4027e7 × 12e-6 ≈ 288 ticks.
            Emit((long)Math.Round(sck * 12e-6));
            // Carries the final stream position, which the decoder checks against its own count.
            Oob(OobStreamEnd, [(uint)streamIdx, 0]);
            // The decoder stops at this EOF block without reading its payload.
            dat.Add(OpOob); dat.Add(OobEof); dat.Add(0x0d); dat.Add(0x0d);
            return [.. dat];
        }

        public static void Save(string path, IEnumerable<(int PhysIdx, FluxTrack Track)> tracks, string? version = null)
        {
            var baseName = BaseName(path);
            foreach (var (idx, t) in tracks)
                File.WriteAllBytes(TrackFile(baseName, idx / 2, idx % 2), Encode(t, version));
        }
    }

    // Applesauce .a2r (version 3): flux from the RWCP captures, per track preferring
    // a capture with two index marks
    public static class A2r
    {
        public static List<(int PhysIdx, FluxTrack Track)> Load(string path)
        {
            var dat = File.ReadAllBytes(path);
            // Only the version-3 signature followed by the bytes FF 0A 0D 0A is accepted.
            if (dat.Length < 8 || Encoding.ASCII.GetString(dat, 0, 4) != "A2R3" ||
                dat[4] != 0xff || dat[5] != 0x0a || dat[6] != 0x0d || dat[7] != 0x0a)
                throw new InvalidDataException("A2R: ungültige Kennung (nur A2R 3).");
            var caps = new SortedDictionary<int, List<(int Pos, int Data)>>();
            var psOf = new Dictionary<int, uint>();
            // Chunks are a 4-byte ID and a 32-bit little-endian length; a length past the file end
            // is clamped, and the loop stops once 8 bytes or fewer remain.
            for (int i = 8; dat.Length - i > 8;)
            {
                string id = Encoding.ASCII.GetString(dat, i, 4);
                long len = BitConverter.ToUInt32(dat, i + 4);
                i += 8;
                int end = (int)Math.Min(dat.Length, i + len);
                if (id == "RWCP") Rwcp(dat, i, end, caps, psOf);
                i = end;
            }
            var list = new List<(int, FluxTrack)>();
            foreach (var (phys, infos) in caps)
            {
                // Byte 4 of a capture is its index-mark count, so this picks the first capture
                // with two marks; pos 0 cannot be a real capture start, so it means none matched
                // and the last capture is used.
                var (pos, _) = infos.FirstOrDefault(c => dat[c.Pos + 4] == 0x02);
                if (pos == 0) pos = infos[^1].Pos;
                list.Add((phys, Flux(dat, pos, psOf[phys])));
            }
            return list;
        }

        static void Rwcp(byte[] dat, int start, int end,
            SortedDictionary<int, List<(int Pos, int Data)>> caps, Dictionary<int, uint> ps)
        {
            if (start + 5 > end) return;
            // Picoseconds per tick, read at offset 1 of the chunk; for a track found in several
            // chunks the last value read wins.
            uint psPerTick = BitConverter.ToUInt32(dat, start + 1);
            int pos = start + 16; // past the chunk header
            // Captures follow one another, each starting with the marker byte 0x43; any other byte
            // ends the scan of this chunk.
            while (pos < end && dat[pos] == 0x43)
            {
                if (pos + 5 > end) break;
                int cap = pos;
                byte type = dat[pos + 1];
                int idx = dat[pos + 2] | (dat[pos + 3] << 8);
                int clocks = dat[pos + 4];
                // Capture header: type, 16-bit location, index count, four bytes per index mark,
                // then a 32-bit data size.
                pos += 5 + clocks * 4;
                if (pos + 4 > end) break;
                long size = BitConverter.ToUInt32(dat, pos);
                // A size running past the chunk stops the scan instead of reading beyond it.
                if (size > end - pos - 4) break;
                pos += 4 + (int)size;
                if (type != 1 && type != 3) continue; // capture types 1 and 3 only
                int phys = (idx / 2) * 2 + idx % 2;
                if (!caps.TryGetValue(phys, out var v)) caps[phys] = v = [];
                // Stores the capture's start; the second value is the position after its data.
                v.Add((cap, pos));
                ps[phys] = psPerTick;
            }
        }

        static FluxTrack Flux(byte[] dat, int s, uint psPerTick)
        {
            int sets = dat[s + 4];
            int pos = s + 5;
            var index = new List<long>();
            for (int i = 0; i < sets; i++) index.Add(BitConverter.ToUInt32(dat, pos + 4 * i));
            // Absolute index times become intervals by differencing from the back: [1000, 201000]
            // becomes [1000, 200000], so Index[0] stays the offset of the first mark from the
            // capture start, which CueAtIndex later cuts away.
            for (int i = index.Count - 1; i > 0; i--) index[i] -= index[i - 1];
            pos += sets * 4;
            int cells = (int)BitConverter.ToUInt32(dat, pos);
            pos += 4;
            var flux = new List<int>();
            int run = 0;
            for (int i = pos; i < pos + cells && i < dat.Length; i++)
            {
                // A byte of 0xff continues the cell: ff ff 10 is one cell of 255+255+16 = 526
                // ticks.
                run += dat[i];
                if (dat[i] != 0xff) { flux.Add(run); run = 0; }
            }
            // A run still open at the end of the data is kept as a final cell.
            if (run != 0) flux.Add(run);
            if (index.Count == 0) index.Add(0);
            return new FluxTrack
            { Flux = flux, Index = index, SampleFreq = 1e12 / psPerTick };
        }
    }
}
