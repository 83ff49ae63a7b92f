/*
 * Reads and writes Apple II 5.25-inch WOZ disk images, where each track is a stream with one byte
 * per bit (0 or 1). Read walks the chunk list, then uses TMAP to find each whole track's bits in
 * TRKS and unpacks them with Unpack. LoadTracks and Sectors take these streams further, and
 * MarkWeak can zero bits that other reads don't confirm. Build does the reverse: it packs the
 * streams with Pack, writes INFO, TMAP, TRKS and META, and then fills the header CRC using Crc32,
 * which builds its shared lookup table on the first call.
 */
using System.IO;
using System.Text;

namespace RetroFluxer.Services;

/// <summary>
/// WOZ-Abbilder (".woz" - der de-facto-Standard der Apple-II-Emulatoren).
///
/// LESEN - WOZ1 und WOZ2, nur 5,25-Zoll-Disketten: die Spuren 0..39 werden als
/// SR-Bitstroeme (ein Byte je Bit) aus TMAP/TRKS geholt.
///
/// SCHREIBEN - <see cref="Build"/> erzeugt ein WOZ2 mit INFO, TMAP, TRKS und META
/// samt CRC32 im Kopf.
/// </summary>
public static class WozImage
{
    public const double Cell = 4e-6; // 4 µs

    /// <summary>
    /// Lookup table for Crc32. It is built on the first call and reused after that.
    /// </summary>
    private static uint[]? _crcTab;

    public sealed record Info(int Version, int DiskType, bool WriteProtected, bool Synchronized,
                              bool Cleaned, string Creator, int Tracks);

    public static bool IsWoz(byte[] d) =>
        d.Length >= 12 && d[0] == (byte)'W' && d[1] == (byte)'O' && d[2] == (byte)'Z' &&
        (d[3] == (byte)'1' || d[3] == (byte)'2') &&
        d[4] == 0xFF && d[5] == 0x0A && d[6] == 0x0D && d[7] == 0x0A;

    public static (Info Info, SortedDictionary<int, byte[]> Tracks) Read(byte[] d)
    {
        if (!IsWoz(d))
            throw new InvalidDataException("Keine WOZ-Datei.");
        // The digit after "WOZ" gives the version. IsWoz has already limited it to '1' or '2', so
        // this is 1 or 2.
        int version = d[3] - '0';
        byte[]? tmap = null;
        int trks = -1;
        int trksSize = 0;
        Info? info = null;

        int pos = 12;
        // Chunks start after the 12-byte header. Each one is a 4-byte ID and a 4-byte
        // little-endian size, followed by its data. Unknown IDs are skipped by their size.
        while (pos + 8 <= d.Length)
        {
            string id = Encoding.ASCII.GetString(d, pos, 4);
            int size = BitConverter.ToInt32(d, pos + 4);
            int data = pos + 8;
            // A negative size or a chunk that runs past the end of the file stops the scan. Chunks
            // read before it are kept.
            if (size < 0 || data + size > d.Length)
                break;
            switch (id)
            {
                case "INFO":
                    info = new Info(d[data], d[data + 1], d[data + 2] == 1, d[data + 3] == 1, d[data + 4] == 1,
                        Encoding.UTF8.GetString(d, data + 5, 32).TrimEnd(' ', '\0'), 0);
                    break;
                case "TMAP":
                    // TMAP has 160 entries, one per quarter track. Read only uses every fourth
                    // entry, the whole tracks.
                    tmap = d.AsSpan(data, 160).ToArray();
                    break;
                case "TRKS":
                    // Only the position and size are saved here. Track data is located later,
                    // because it depends on TMAP and on the version.
                    trks = data;
                    trksSize = size;
                    break;
            }
            pos = data + size;
        }

        if (info == null || tmap == null || trks < 0)
            throw new InvalidDataException("WOZ ohne INFO, TMAP oder TRKS.");
        if (info.DiskType != 1)
            throw new InvalidDataException("WOZ für 3,5-Zoll-Disketten wird nicht unterstützt (nur Apple II 5,25 Zoll).");

        var tracks = new SortedDictionary<int, byte[]>();
        // Only cylinders 0..39 are read. In TMAP, 0xFF means the quarter track is empty.
        for (int cyl = 0; cyl < 40; cyl++)
        {
            int idx = tmap[cyl * 4];
            if (idx == 0xFF)
                continue;
            byte[]? bits = version == 1 ? Woz1Track(d, trks, trksSize, idx) : Woz2Track(d, trks, idx);
            // Streams of 1000 bits or fewer are dropped, so a cylinder can be missing from the
            // result even when TMAP maps it.
            if (bits != null && bits.Length > 1000)
                tracks[cyl] = bits;
        }
        return (info with { Tracks = tracks.Count }, tracks);
    }

    private static byte[]? Woz2Track(byte[] d, int trks, int idx)
    {
        if (idx >= 160)
            return null;
        // In WOZ2, each TRKS entry is 8 bytes: start block (uint16), block count (uint16) and bit
        // count (int32). Blocks are 512 bytes long and counted from the start of the file.
        int entry = trks + idx * 8;
        ushort startBlock = BitConverter.ToUInt16(d, entry);
        int blockCount = BitConverter.ToUInt16(d, entry + 2);
        int bitCount = BitConverter.ToInt32(d, entry + 4);
        int start = startBlock * 512;
        // Blocks 0..2 hold the header, INFO, TMAP and the TRKS table (1536 bytes, as Build lays
        // them out), so a start block below 3 is rejected.
        if (startBlock < 3 || blockCount == 0 || bitCount <= 0 || start + (bitCount + 7) / 8 > d.Length)
            return null;
        return Unpack(d, start, bitCount);
    }

    private static byte[]? Woz1Track(byte[] d, int trks, int size, int idx)
    {
        // WOZ1 stores tracks in fixed records spaced 6656 bytes apart, starting at the TRKS data.
        // The bit count is a uint16 at offset 6648 inside each record.
        int entry = trks + idx * 6656;
        if (entry + 6656 > d.Length || (idx + 1) * 6656 > size)
            return null;
        int bitCount = BitConverter.ToUInt16(d, entry + 6648);
        if (bitCount <= 0 || bitCount > 53168)
            return null;
        return Unpack(d, entry, bitCount);
    }

    private static byte[] Unpack(byte[] d, int off, int n)
    {
        var bits = new byte[n];
        // Bits are read most significant first. For example, byte 0xA0 becomes 1,0,1,0,0,0,0,0.
        for (int i = 0; i < n; i++)
            bits[i] = (byte)((d[off + i / 8] >> (7 - i % 8)) & 1);
        return bits;
    }

    /// <summary>
    /// Each track is passed to ImageTrack.FromBits as side 0, with a duration of bit count times
    /// Cell. For example, 50000 bits give 0.2 s. Its zero runs come from WeakRuns.
    /// </summary>
    public static System.Collections.Generic.List<ImageTrack> LoadTracks(string path, int maxCyl) =>
        Read(System.IO.File.ReadAllBytes(path)).Tracks
            .Where(t => t.Key <= maxCyl)
            .Select(t => ImageTrack.FromBits(t.Key, 0, t.Value,
                t.Value.Length * Cell, null, -1, WeakRuns(t.Value)))
            .ToList();

    /// <summary>Flux-Luecken eines SR-Bitstroms (ab <paramref name="min"/> Nullen).</summary>
    public static System.Collections.Generic.List<(int Pos, int Len)> WeakRuns(byte[] bits, int min = 16)
    {
        var runs = new List<(int Pos, int Len)>();
        int zeros = 0;
        // The loop runs one step past the end so that a zero run that reaches the end of the
        // stream is still recorded. For example, with 20 trailing zeros in 100 bits, (80, 20) is
        // added.
        for (int i = 0; i <= bits.Length; i++)
        {
            if (i < bits.Length && bits[i] == 0)
            {
                zeros++;
            }
            else
            {
                if (zeros >= min)
                    runs.Add((i - zeros, zeros));
                zeros = 0;
            }
        }
        return runs;
    }

    /// <summary>
    /// Setzt in <paramref name="best"/> alle Bits auf 0, deren 32-Bit-Bloecke in
    /// keinem der anderen Lesevorgaenge (Suchfenster ±256 Bits) wiederkehren -
    /// sofern mindestens zwei aufeinanderfolgende Bloecke betroffen sind.
    /// Liefert die Zahl der geloeschten Bits.
    /// </summary>
    public static int MarkWeak(byte[] best, IReadOnlyList<byte[]> others)
    {
        // Reads 32 bits starting at start, most significant first, and wraps around the end of q
        // because the streams are circular.
        ulong Key(byte[] q, int start)
        {
            ulong k = 0;
            for (int i = 0; i < 32; i++)
                k = (k << 1) | q[(start + i) % q.Length];
            return k;
        }

        // Needs at least two other reads and a stream longer than 999 bits. Otherwise nothing is
        // changed.
        if (others.Count < 2 || best.Length < 1000)
            return 0;

        int blocks = best.Length / 32;
        var weak = new bool[blocks];
        for (int blk = 0; blk < blocks; blk++)
        {
            int pos = blk * 32;
            ulong key = Key(best, pos);
            // An all-zero block is never marked weak. It also ends any run of weak blocks.
            if (key == 0)
                continue;
            bool found = false;
            foreach (var other in others)
            {
                // Scales the block position to the other read's length. For example, position 3200
                // in 51200 bits maps to 3187 in a 51000-bit read. The search then checks ±256 bits
                // around it, wrapping modulo the length.
                int expected = (int)((long)pos * other.Length / best.Length);
                for (int off = -256; off <= 256 && !found; off++)
                {
                    int at = ((expected + off) % other.Length + other.Length) % other.Length;
                    if (Key(other, at) == key)
                        found = true;
                }
                if (found)
                    break;
            }
            weak[blk] = !found;
        }

        int cleared = 0;
        int b = 0;
        while (b < blocks)
        {
            if (!weak[b])
            {
                b++;
                continue;
            }
            int end = b;
            while (end < blocks && weak[end])
                end++;
            // A single unmatched block is left as it is. Only runs of two or more weak blocks are
            // zeroed. Bits after the last full 32-bit block are never checked.
            if (end - b >= 2)
            {
                for (int i = b * 32; i < end * 32; i++)
                {
                    if (best[i] != 0)
                    {
                        best[i] = 0;
                        cleared++;
                    }
                }
            }
            b = end;
        }
        return cleared;
    }

    // 140-K-DOS-3.3-Abbild aus den Spuren: jede Spur wird doppelt hintereinander
    // dekodiert; je Zylinder wird die Zahl der gefundenen Sektoren geliefert.
    public static (byte[] Image, Dictionary<int, int> SectorOffset) Sectors(
        SortedDictionary<int, byte[]> tracks)
    {
        // PlanAll lays out cylinders and image offsets from the apple2.appledos.140 definition. If
        // that definition is missing, the method throws.
        var plan = DefDisk.PlanAll(DiskDefs.Get("apple2.appledos.140")
            ?? throw new InvalidOperationException("Formatdefinition apple2.appledos.140 fehlt."), false, false);
        var image = new byte[plan.Sum(p => p.Bytes)];
        var found = new Dictionary<int, int>();
        foreach (var pt in plan)
        {
            var codec = pt.NewCodec();
            // Plan entries without a codec are skipped, so their part of the image stays zero.
            if (codec == null)
                continue;
            if (tracks.TryGetValue(pt.Cyl, out var bits))
            {
                // The stream is decoded twice in a row so that a sector crossing the end of the
                // stream appears whole once.
                codec.DecodeBits(bits.Concat(bits).ToArray());
                found[pt.Cyl] = codec.Sectors - codec.Missing;
            }
            // The codec image is copied even for cylinders that have no track. Its size is capped
            // at pt.Bytes so it can't spill into the next cylinder's area.
            byte[] sectorImage = codec.GetImage();
            Array.Copy(sectorImage, 0, image, pt.Offset, Math.Min(sectorImage.Length, pt.Bytes));
        }
        return (image, found);
    }

    public static byte[] Build(IReadOnlyDictionary<int, byte[]> trackBits,
                               bool synchronized, string creator)
    {
        // Only cylinders 0..39 with a non-empty stream are written. Their index in this list
        // becomes their TMAP value and their TRKS entry number.
        var list = trackBits
            .Where(t => t.Key >= 0 && t.Key < 40 && t.Value.Length != 0)
            .OrderBy(t => t.Key)
            .ToList();

        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("WOZ2"u8.ToArray());
        w.Write(new byte[] { 0xFF, 0x0A, 0x0D, 0x0A });
        // Placeholder at offset 8. It is replaced at the end with the CRC32 of everything after
        // byte 12.
        w.Write(0u); // CRC32, wird am Ende eingetragen

        // Size of the largest track in 512-byte blocks. For example, 51200 bits are 6400 bytes,
        // which is 13 blocks.
        int largest = list.Count == 0 ? 0 : list.Max(t => ((t.Value.Length + 7) / 8 + 511) / 512);

        w.Write("INFO"u8.ToArray());
        w.Write(60);
        var info = new byte[60];
        info[0] = 2;                          // INFO-Version
        info[1] = 1;                          // 5,25 Zoll
        info[2] = 0;                          // nicht schreibgeschuetzt
        info[3] = (byte)(synchronized ? 1 : 0);
        info[4] = 0;                          // nicht bereinigt
        // The creator is cut to 32 characters. The loop then keeps at most 32 UTF-8 bytes and pads
        // with spaces, the same padding that Read trims.
        byte[] creatorBytes = Encoding.UTF8.GetBytes(creator.Length > 32 ? creator.Substring(0, 32) : creator);
        for (int i = 0; i < 32; i++)
            info[5 + i] = i < creatorBytes.Length ? creatorBytes[i] : (byte)' ';
        info[37] = 1;                         // Seiten
        info[38] = 0;                         // Bootsektor-Format
        info[39] = 32;                        // optimales Bit-Timing (125 ns)
        BitConverter.GetBytes((ushort)0).CopyTo(info, 40);
        BitConverter.GetBytes((ushort)0).CopyTo(info, 42);
        BitConverter.GetBytes((ushort)largest).CopyTo(info, 44);
        w.Write(info);

        w.Write("TMAP"u8.ToArray());
        w.Write(160);
        var tmap = Enumerable.Repeat((byte)0xFF, 160).ToArray();
        for (int i = 0; i < list.Count; i++)
        {
            // Maps each whole track to quarter track 4·cyl, and also to the slots before and after
            // it. For example, cylinder 5 fills entries 19, 20 and 21.
            int q = list[i].Key * 4;
            tmap[q] = (byte)i;
            if (q - 1 >= 0 && tmap[q - 1] == 0xFF)
                tmap[q - 1] = (byte)i;
            if (q + 1 < 160)
                tmap[q + 1] = (byte)i;
        }
        w.Write(tmap);

        var packed = list.Select(t => Pack(t.Value)).ToList();
        int dataSize = packed.Sum(p => (p.Length + 511) / 512 * 512);
        w.Write("TRKS"u8.ToArray());
        // The chunk size is the 160 × 8-byte table plus the data padded to blocks. The data starts
        // at block 3: 12 + 68 + 168 + 8 + 1280 = 1536 = 3 × 512.
        w.Write(1280 + dataSize);
        int block = 3;
        for (int i = 0; i < 160; i++)
        {
            if (i < list.Count)
            {
                int count = (packed[i].Length + 511) / 512;
                w.Write((ushort)block);
                w.Write((ushort)count);
                w.Write((uint)list[i].Value.Length);
                block += count;
            }
            else
            {
                // Unused table entries are all zero, which Read's startBlock < 3 check treats as
                // no track.
                w.Write(0ul);
            }
        }
        foreach (var p in packed)
        {
            w.Write(p);
            // Each track is padded with zeros to a full 512-byte block so that the block numbers
            // written in the table stay correct.
            w.Write(new byte[(p.Length + 511) / 512 * 512 - p.Length]);
        }

        byte[] meta = Encoding.UTF8.GetBytes($"image_date\t{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss}Z\n");
        w.Write("META"u8.ToArray());
        w.Write(meta.Length);
        w.Write(meta);
        w.Flush();

        byte[] result = ms.ToArray();
        BitConverter.GetBytes(Crc32(result, 12, result.Length - 12)).CopyTo(result, 8);
        return result;
    }

    private static byte[] Pack(byte[] bits)
    {
        // Reverses Unpack: any non-zero value sets the bit, most significant first, and unused low
        // bits of the last byte stay 0.
        var packed = new byte[(bits.Length + 7) / 8];
        for (int i = 0; i < bits.Length; i++)
            if (bits[i] != 0)
                packed[i / 8] |= (byte)(0x80 >> (i % 8));
        return packed;
    }

    public static uint Crc32(byte[] d, int off, int len)
    {
        // Builds the standard reflected CRC-32 table (polynomial 0xEDB88320). Each start value is
        // shifted through 8 rounds.
        _crcTab ??= Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        // The register starts at all ones and is inverted at the end, as standard CRC-32 does.
        uint crc = 0xFFFFFFFFu;
        for (int i = off; i < off + len; i++)
            crc = _crcTab[(crc ^ d[i]) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }
}
