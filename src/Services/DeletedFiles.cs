using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>One deleted file the scan found on an image. State: Perfect = all of the data is
/// still present and no block of it is in question; Doubt = all of the data is present but
/// some of its blocks may belong to something else; Partial = only some of the data is
/// still present; Lost = none of the data is left.</summary>
public enum DeletedState { Perfect, Doubt, Partial, Lost }

/// <param name="Data">The recovered bytes, zero filled where blocks are missing.</param>
public sealed record DeletedFile(string Name, string Folder, string FileName, long Size,
                                 DeletedState State, int Found, int Blocks, byte[] Data);

/// <summary>
/// Finds deleted files on disk images (AmigaDOS, CBM DOS, FAT) and works out how much of
/// each is still there. Blocks that a live file still uses are skipped; blocks that more
/// than one lost file claims, or that look reused, make the verdict doubtful.
/// </summary>
public static class DeletedFiles
{
    public static bool Supported(string path)
    {
        return System.IO.Path.GetExtension(path).ToLowerInvariant() is
            ".adf" or ".d64" or ".g64" or ".d71" or ".d81" or ".nib" or ".nbz" or ".msa"
            or ".img" or ".ima" or ".st";
    }

    public static List<DeletedFile> Find(string path)
    {
        var d = System.IO.File.ReadAllBytes(path);
        switch (System.IO.Path.GetExtension(path).ToLowerInvariant())
        {
            case ".adf": return Amiga(d);
            case ".d64": return Cbm(d, 1541);
            case ".d71": return Cbm(d, 1571);
            case ".d81": return Cbm(d, 1581);
            case ".g64": case ".nib": case ".nbz":
                var g = G64.Parse(d);
                return g == null ? new List<DeletedFile>() : Cbm(g.ToD64(out _), 1541);
            case ".msa":
                if (d.Length < 10 || d[0] != 0x0E || d[1] != 0x0F) return new List<DeletedFile>();
                var raw = ImageInspector.UnpackMsa(d, (d[2] << 8) | d[3], ((d[4] << 8) | d[5]) + 1,
                                                   (d[6] << 8) | d[7], (d[8] << 8) | d[9]);
                return raw == null ? new List<DeletedFile>() : Fat(raw, false);
            case ".img": case ".ima":
                return Fat(d, true);
            case ".st":
                return Fat(d, false);
            default:
                return new List<DeletedFile>();
        }
    }

    sealed class Hit
    {
        public string Name = "", Folder = "", FileName = "";
        public long Size;
        public int Blocks, Found;
        public List<int> Claims = new();
        public bool Doubt;
        public byte[] Data = Array.Empty<byte>();
    }

    /// <summary>
    /// A file is Lost with no blocks found, Partial with fewer than expected, then Doubt if flagged
    /// or sharing a block with another lost file. Lost files sort last, the rest by folder then
    /// name, ignoring case.
    /// </summary>
    static List<DeletedFile> Finish(List<Hit> hits)
    {
        // a block claimed by more than one lost file cannot be trusted for any of them
        var owners = hits
            .SelectMany(h => h.Claims.Distinct())
            .GroupBy(b => b)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();
        return hits
            .Select(h => new DeletedFile(h.Name, h.Folder, h.FileName, h.Size,
                h.Found == 0 ? DeletedState.Lost
                    : h.Found < h.Blocks ? DeletedState.Partial
                    : h.Doubt || h.Claims.Any(owners.Contains) ? DeletedState.Doubt
                    : DeletedState.Perfect,
                h.Found, h.Blocks, h.Data))
            .OrderBy(f => f.State == DeletedState.Lost)
            .ThenBy(f => f.Folder, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ---- AmigaDOS OFS/FFS ------------------------------------------------------------------
    static uint BE(byte[] d, int o) => (uint)d[o] << 24 | (uint)d[o + 1] << 16 | (uint)d[o + 2] << 8 | d[o + 3];

    static bool SumOk(byte[] d, int blk)
    {
        uint s = 0;
        for (int o = 0; o < 512; o += 4) s += BE(d, blk * 512 + o);
        return s == 0;
    }

    internal static List<DeletedFile> Amiga(byte[] d)
    {
        // An 880 KB DD image has 1760 blocks and an HD one 3520; the root block sits at the
        // middle, 880 or 1760. Anything shorter than the root cannot hold it, and DOS type bytes
        // above 5 are rejected.
        int blocks = d.Length / 512, root = (blocks >= 3520 ? 3520 : 1760) / 2;
        if (blocks <= root || d[0] != 'D' || d[1] != 'O' || d[2] != 'S' || d[3] > 5)
            return new List<DeletedFile>();
        if (BE(d, root * 512) != 2 || BE(d, root * 512 + 508) != 1) return new List<DeletedFile>();
        bool ffs = (d[3] & 1) == 1;
        bool InRange(uint b) => b >= 2 && b < blocks;
        uint At(uint blk, int o) => BE(d, (int)blk * 512 + o);
        bool IsHeader(uint b, int type) => At(b, 0) == 2 && At(b, 4) == b && (int)At(b, 508) == type && SumOk(d, (int)b);
        // The name length byte is capped at 30, the longest AmigaDOS name.
        string NameAt(uint b) => System.Text.Encoding.Latin1.GetString(d, (int)b * 512 + 433, Math.Min((int)d[(int)b * 512 + 432], 30));
        string FolderOf(uint h)
        {
            var parts = new List<string>();
            uint up = At(h, 500);
            // Walking up is capped at 16 levels and stops at the root or at anything that is not a
            // directory header, so a damaged parent pointer still yields a usable folder path.
            for (int depth = 0; depth < 16 && InRange(up) && up != root && IsHeader(up, 2); depth++, up = At(up, 500))
                parts.Insert(0, NameAt(up));
            return string.Join("/", parts);
        }
        bool LooksLikeHeader(int b)
        {
            uint type = At((uint)b, 0);
            return (type == 2 || type == 16) && At((uint)b, 4) == b;
        }

        // 1. the directory tree as the file system itself reads it - live headers and their
        //    data blocks are spoken for
        var live = new HashSet<uint> { 0, 1, (uint)root };
        void MarkHeader(uint h)
        {
            var seen = new HashSet<uint>();
            // The seen set stops an extension chain that loops back on itself.
            for (uint b = h; InRange(b) && seen.Add(b); b = At(b, 504))
            {
                live.Add(b);
                for (int i = 0; i < 72; i++) { uint ex = At(b, 24 + i * 4); if (InRange(ex)) live.Add(ex); }
            }
        }
        var stack = new Stack<uint>();
        stack.Push((uint)root);
        while (stack.Count > 0)
        {
            uint dir = stack.Pop();
            if (d[3] == 4 || d[3] == 5) // directory cache blocks belong to the directory too
            {
                for (uint t = At(dir, 504); InRange(t) && live.Add(t); t = At(t, 16)) { }
            }
            for (int slot = 0; slot < 72; slot++)
            {
                // A hash chain ends at an out of range block, a block already seen or a block that
                // is not a header, so a loop or a reused block cannot make this run forever.
                for (uint h = At(dir, 24 + slot * 4); InRange(h) && live.Add(h) && At(h, 0) == 2; h = At(h, 496))
                {
                    if (At(h, 508) == 2) stack.Push(h);
                    else if (At(h, 508) == 0xFFFFFFFD) MarkHeader(h);
                }
            }
        }
        // blocks the bitmap marks as in use
        var allocated = new HashSet<uint>();
        foreach (var h in Enumerable.Range(0, 25))
        {
            uint bm = At((uint)root, 316 + h * 4);
            if (!InRange(bm)) continue;
            live.Add(bm);
            for (int i = 0; i < 127 * 32; i++)
            {
                uint b = (uint)(h * 127 * 32 + i + 2);
                // A set bit in the bitmap means free, so a clear bit marks a block as allocated.
                // Block numbering starts at 2 because blocks 0 and 1 are the boot blocks; each
                // bitmap block covers 127 longs of 32 bits.
                if (b < blocks && ((At(bm, 4 + i / 32 * 4) >> (i % 32)) & 1) == 0) allocated.Add(b);
            }
        }

        // 2. the orphans: file headers nothing in the tree points at any more, and the data
        //    blocks they still list
        var hits = new List<Hit>();
        int perBlock = ffs ? 512 : 488;
        for (uint b = 2; b < blocks; b++)
        {
            if (live.Contains(b) || !IsHeader(b, -3)) continue;
            string name = NameAt(b);
            long size = At(b, 324);
            if (name.Length == 0 || name.Any(ch => ch < ' ' || ch == '/' || ch == ':')
                || size == 0 || size > d.Length) continue;
            // OFS data blocks carry a 24 byte header and hold 488 bytes, FFS blocks hold a full
            // 512; a 1000 byte file needs 3 OFS blocks or 2 FFS blocks.
            int expect = (int)((size + perBlock - 1) / perBlock);
            var h2 = new Hit { Name = name, FileName = Safe(name), Folder = FolderOf(b), Size = size,
                               Blocks = expect, Data = new byte[size] };
            uint data = b;
            for (int i = 0; i < expect; i++)
            {
                // Each header or extension block lists 72 data blocks, so every 72nd block moves
                // on to the next extension, which must be a type 16 block naming itself and
                // pointing back at this header, or the file stops there.
                if (i > 0 && i % 72 == 0)
                {
                    uint ext = At(data, 504);
                    if (!InRange(ext) || live.Contains(ext) || At(ext, 0) != 16 || At(ext, 4) != ext
                        || At(ext, 500) != b || !SumOk(d, (int)ext)) break;
                    data = ext;
                }
                // Block pointers are stored in reverse order: the first data block sits in the
                // last table slot, 71, then 70 and so on.
                uint blk = At(data, 24 + (71 - i % 72) * 4);
                if (!InRange(blk) || live.Contains(blk)) continue;
                int n = (int)Math.Min(perBlock, size - (long)i * perBlock);
                if (ffs)
                {
                    h2.Claims.Add((int)blk);
                    if (allocated.Contains(blk)) h2.Doubt = true;
                }
                else if (At(blk, 0) != 8 || At(blk, 4) != b || At(blk, 8) != i + 1 || !SumOk(d, (int)blk)) continue;
                System.Array.Copy(d, (int)(blk * 512 + (ffs ? 0 : 24)), h2.Data, (long)i * perBlock, n);
                h2.Found++;
            }
            hits.Add(h2);
        }
        // This runs after every orphan is read so that a block claimed by one file and now holding
        // any header counts against it, whichever order the headers were found in.
        if (ffs) foreach (var h in hits)
            if (h.Claims.Any(LooksLikeHeader)) // a claimed block now holds a header or extension block
                h.Doubt = true;
        return Finish(hits);
    }

    // ---- Commodore CBM DOS -----------------------------------------------------------------
    internal static List<DeletedFile> Cbm(byte[] d, int drive)
    {
        int Spt(int t) => drive == 1581 ? 40 : drive == 1571 ? ImageInspector.D64Spt(t > 35 ? t - 35 : t)
                                                            : ImageInspector.D64Spt(t);
        int Pos(int t, int s) => drive == 1581 ? ImageInspector.D81Offset(t, s)
                               : drive == 1571 ? ImageInspector.D71Offset(t, s) : ImageInspector.D64Offset(t, s);
        // A D64 of at least 196608 bytes has 40 tracks instead of 35.
        int tracks = drive == 1581 ? 80 : drive == 1571 ? 70 : d.Length >= 196608 ? 40 : 35;
        bool Ok(int t, int s) => t >= 1 && t <= tracks && s < Spt(t) && Pos(t, s) + 256 <= d.Length;
        bool Free(int t, int s)
        {
            // Each 1581 BAM sector covers 40 tracks with 6 bytes per track; 1541 tracks 1-35 use 4
            // bytes each in 18/0; 1571 tracks 36-70 use 3 bytes each in 53/0. A set bit means
            // free. With no BAM location the sector is taken as free.
            int a = drive == 1581 ? Pos(40, t <= 40 ? 1 : 2) + 17 + (t - 1) % 40 * 6
                  : t <= 35 ? Pos(18, 0) + 4 * t + 1
                  : drive == 1571 ? Pos(53, 0) + (t - 36) * 3 : -1;
            return a < 0 || (d[a + s / 8] & 1 << s % 8) != 0;
        }
        int dirT = drive == 1581 ? 40 : 18;
        if (!Ok(dirT, 0)) return new List<DeletedFile>();

        // the header, BAM and directory sectors and the chains of every file still listed
        // are in use
        var live = new HashSet<int>();
        var entry = new List<int>();
        for (int k = 0; k < (drive == 1581 ? 3 : 1); k++) live.Add(Pos(dirT, k));
        if (drive == 1571) for (int bm = 0; bm < Spt(53); bm++) live.Add(Pos(53, bm));
        // live.Add failing on a sector already seen ends a directory chain that loops.
        for (int t = dirT, s = drive == 1581 ? 3 : 1; Ok(t, s) && live.Add(Pos(t, s));)
        {
            int o = Pos(t, s);
            for (int i = 0; i < 8; i++) entry.Add(o + i * 32);
            t = d[o]; s = d[o + 1];
        }
        bool Used(int e) => d[e + 2] != 0;
        foreach (int e in entry.Where(Used))
        {
            // The partition's start sector index is the track offset divided by 256 plus the
            // sector, and its length in sectors is the size field.
            if (drive == 1581 && (d[e + 2] & 15) == 5) // 1581 partition: a contiguous area
            {
                int a = Pos(d[e + 3], 0) / 256 + d[e + 4];
                for (int n = d[e + 30] | d[e + 31] << 8, r = 0; r < n; r++) live.Add((a + r) * 256);
                continue;
            }
            void Chain(int t, int s)
            {
                while (Ok(t, s) && live.Add(Pos(t, s))) { int o = Pos(t, s); t = d[o]; s = d[o + 1]; }
            }
            Chain(d[e + 3], d[e + 4]);
            // Type 4 is a relative file; its side sector chain starts at bytes 21-22 and is in use
            // as well.
            if ((d[e + 2] & 15) == 4) Chain(d[e + 21], d[e + 22]);
        }

        // a scratched entry has its file type cleared, its first sector and size stay
        bool Gone(int e) => d[e + 2] == 0;
        var hits = new List<Hit>();
        foreach (int e in entry.Where(Gone))
        {
            int t = d[e + 3], s = d[e + 4], sz = d[e + 30] | d[e + 31] << 8;
            string name = ImageInspector.Petscii(d, e + 5, 16, true);
            if (sz == 0 || !Ok(t, s) || t == dirT || name.Trim().Length == 0 || sz > d.Length / 256) continue;
            var h = new Hit { Name = name, Size = sz, Blocks = sz };
            var data = new MemoryStream();
            var tried = new HashSet<int>();
            bool endOk = false; // the chain reached its last sector
            // The chain stops at a sector it has already visited, at one a listed file uses, or
            // once the listed number of blocks is reached.
            while (Ok(t, s) && tried.Add(Pos(t, s)) && !live.Contains(Pos(t, s)) && h.Found < sz)
            {
                int p = Pos(t, s);
                if (d[p] == 0 && d[p + 1] == 0) break;
                h.Claims.Add(p);
                if (!Free(t, s)) h.Doubt = true; // the BAM gives this sector to something else
                h.Found++;
                // A next track of 0 marks the last sector, whose second byte is the index of the
                // last used byte; 2 to 255 data bytes follow, with at least one written.
                int n = d[p] != 0 ? 255 : Math.Max(d[p + 1], (byte)1);
                data.Write(d, p + 2, n - 1);
                if (d[p] == 0) { endOk = true; break; }
                t = d[p]; s = d[p + 1];
            }
            // a chain that ends before the listed size, or reaches it without ending, is doubtful
            if (!endOk && h.Found == sz || endOk && h.Found < sz) h.Doubt = true;
            h.Data = data.ToArray();
            // Data made only of printable PETSCII and line ends is saved as .seq, anything else as
            // .prg.
            h.FileName = Safe(name) + (Text(h.Data) ? ".seq" : ".prg");
            hits.Add(h);
        }
        return Finish(hits);
    }

    static bool Text(byte[] b) => b.Length > 0 && b.All(x => x is (>= 32 and < 128) or 10 or 13 or >= 160);

    // ---- FAT -------------------------------------------------------------------------------
    struct FatScan
    {
        public byte[] d;
        public bool pc;
        public FatLayout f;
        public HashSet<(int c, long s)> alive;
        public List<(int e, string folder, string? longName)> found;
    }

    static bool Walk(int start, int len, string folder, bool inDeleted, int depth,
                     List<(int c, string folder, bool inDeleted)> subs, ref FatScan s)
    {
        var parts = new List<int>();
        for (int e = start; e < start + len && e + 32 <= s.d.Length; e += 32)
        {
            // A zero first byte ends the directory, and the false return stops the caller from
            // following the cluster chain further.
            if (s.d[e] == 0) return false; // end of directory
            byte attr = s.d[e + 11];
            if (attr == 0x0F) { parts.Add(e); continue; }
            bool del = s.d[e] == 0xE5 || inDeleted;
            int cl = s.d[e + 26] | s.d[e + 27] << 8;
            long sz = BitConverter.ToUInt32(s.d, e + 28);
            // Long name parts collect only until the next short entry; each short entry takes the
            // ones before it and starts a fresh list.
            var longParts = parts; parts = new List<int>();
            if (s.d[e] == 0x2E || (attr & 0x08) != 0) continue; // . .. volume label
            // The cluster must be between 2 and Clusters + 1, the valid data cluster numbers.
            if (!Plausible(s.d, e, s.pc) || cl < 2 || cl > s.f.Clusters + 1) continue; // garbage, not an entry
            var name = del && s.d[e] == 0xE5 ? LongName(s.d, e, longParts) : null;
            if ((attr & 0x10) != 0)
            {
                if (depth < 8) subs.Add((cl, Join(folder, name ?? ShortName(s.d, e, s.pc)), del));
            }
            else if (!del) s.alive.Add((cl, sz));
            else if (sz > 0 && sz <= s.d.Length) s.found.Add((e, folder, name));
        }
        return true;
    }

    internal static List<DeletedFile> Fat(byte[] d, bool pc)
    {
        var f = FatLayout.Read(d, pc);
        if (f == null) return new List<DeletedFile>();
        int clusterSize = f.ClusterSize;

        var hits = new List<Hit>();
        var scan = new FatScan { d = d, pc = pc, f = f,
                             alive = new HashSet<(int c, long s)>(),
                             found = new List<(int e, string folder, string? longName)>() };
        var entriesFound = new HashSet<int>();
        var queue = new Queue<(int c, string folder, bool inDeleted, int depth)>();
        var subs = new List<(int c, string folder, bool inDeleted)>();
        Walk(f.RootOffset, f.RootEntries * 32, "", false, 0, subs, ref scan); // FAT12/16: flat at the directory's first sector
        foreach (var (c, fd, del) in subs) queue.Enqueue((c, fd, del, 1));
        while (queue.Count > 0)
        {
            var (start, folder, inDeleted, depth) = queue.Dequeue();
            subs.Clear();
            if (!inDeleted)
            {
                // Each cluster is walked once, so a looped or shared chain cannot revisit a
                // directory.
                for (int c = start; c >= 2 && c <= f.Clusters + 1 && entriesFound.Add(c)
                     && Walk(f.Offset(c), clusterSize, folder, false, depth, subs, ref scan); c = f.Next(c)) { }
            }
            else if (f.Offset(start) + 64 <= d.Length
                     && f.Next(start) == 0 && d[f.Offset(start)] == 0x2E && d[f.Offset(start) + 32] == 0x2E
                     && (d[f.Offset(start) + 26] | d[f.Offset(start) + 27] << 8) == start && entriesFound.Add(start))
                Walk(f.Offset(start), clusterSize, folder, true, depth, subs, ref scan); // a deleted folder keeps its contents: ". " names itself
            foreach (var (c, fd, del) in subs) queue.Enqueue((c, fd, del, depth + 1));
        }
        // an entry with the cluster and size of a live file, or a second copy of an entry
        // already taken, is not a file of its own
        var seen = new HashSet<(int c, long s)>();
        foreach (var (e, folder, longName) in scan.found)
        {
            int cl = d[e + 26] | d[e + 27] << 8;
            long sz = BitConverter.ToUInt32(d, e + 28);
            // The same cluster and size can show up more than once, through a deleted folder and
            // its live copy for example; only the first is kept.
            if (scan.alive.Contains((cl, sz)) || !seen.Add((cl, sz))) continue;
            string name = longName ?? ShortName(d, e, pc);
            int blocks = (int)((sz + clusterSize - 1) / clusterSize);
            var h = new Hit { Name = name, Folder = folder, Size = sz, Blocks = blocks,
                              Data = new byte[sz], FileName = Safe(name) };
            // A file whose first cluster is in use again in the FAT gets no data and ends up Lost.
            if (f.Next(cl) == 0)
            {
                // the clusters of a deleted file are free in the FAT; they are taken as
                // contiguous, skipping any that are in use again
                for (int k = cl; k <= f.Clusters + 1 && h.Found < blocks; k++)
                {
                    if (f.Next(k) != 0) { h.Doubt = true; continue; }
                    int o = f.Offset(k);
                    // The last cluster copies only the rest of the file; with 1024 byte clusters
                    // and a 2500 byte file the third copies 452 bytes.
                    int n = (int)Math.Min(clusterSize, sz - (long)h.Found * clusterSize);
                    if (o + n > d.Length) break;
                    System.Array.Copy(d, o, h.Data, (long)h.Found * clusterSize, n);
                    h.Claims.Add(k); h.Found++;
                }
            }
            hits.Add(h);
        }
        return Finish(hits);
    }

    static string Join(string folder, string name) => folder.Length == 0 ? name : folder + "/" + name;

    static bool Plausible(byte[] d, int e, bool pc)
    {
        if ((d[e + 11] & 0xC0) != 0) return false;
        for (int i = d[e] == 0xE5 ? 1 : 0; i < 11; i++)
            if (d[e + i] < 0x20 || ("\"*+,/:;<=>?[\\]|".IndexOf((char)d[e + i]) >= 0 && (pc || d[e + i] == '/' || d[e + i] == ':' || d[e + i] == '\\')))
                return false;
        return !(d[e + 1] == 0xE5 && d[e + 2] == 0xE5); // two deleted chars in a row: volume garbage
    }

    static string ShortName(byte[] d, int e, bool pc)
    {
        string n = (d[e] == 0xE5 ? "?" : FatLayout.Text(d, e, 1, pc)) + FatLayout.Text(d, e + 1, 7, pc);
        string ext = FatLayout.Text(d, e + 8, 3, pc).TrimEnd();
        n = n.TrimEnd();
        return ext.Length > 0 ? n + "." + ext : n;
    }

    static string? LongName(byte[] d, int e, List<int> parts)
    {
        if (parts.Count == 0) return null;
        // parts are stored highest sequence first, the directly preceding entry is the last element
        int cs = d[parts[^1] + 13];
        var sb = new System.Text.StringBuilder();
        for (int i = parts.Count - 1; i >= 0 && d[parts[i] + 13] == cs; i--)
            foreach (int o in new[] { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 })
            {
                ushort ch = (ushort)(d[parts[i] + o] | d[parts[i] + o + 1] << 8);
                if (ch == 0 || ch == 0xFFFF) { i = 0; break; }
                sb.Append((char)ch);
            }
        // The first short name byte was overwritten by the deletion mark, so every value is tried
        // until the checksum fits. The name is kept only if that byte matches the long name's
        // first letter, or is '_' or a high character.
        for (int c = 0x21; c < 256; c++) // find the short name this chain belongs to
        {
            int s = c;
            for (int i = 1; i < 11; i++) s = (((s & 1) << 7) | (s >> 1)) + d[e + i] & 0xFF;
            if (s != cs) continue;
            char first = sb.ToString().TrimStart(' ', '.').FirstOrDefault();
            return first != 0 && (c == char.ToUpperInvariant(first) || c == '_' || (c >= 128 && first >= 128))
                ? sb.ToString() : null;
        }
        return null;
    }

    internal static string Safe(string name)
    {
        var s = new string(name.Select(c => c < ' ' || System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        if (s.Length == 0) s = "_";
        // Windows reserves these device names even with an extension, so they get a leading
        // underscore.
        var stem = s.Split('.')[0].TrimEnd().ToUpperInvariant();
        if (stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL"
            || (stem.Length == 4 && (stem[..3] == "COM" || stem[..3] == "LPT") && char.IsDigit(stem[^1])))
            s = "_" + s;
        return s;
    }

    /// <summary>Saves recovered files below target, the folder structure they lived in on the
    /// image is recreated. Lost files have no data left and are skipped.</summary>
    public static int Save(IEnumerable<DeletedFile> files, string target)
    {
        int n = 0;
        foreach (var f in files.Where(f => f.State != DeletedState.Lost))
        {
            string dir = f.Folder.Split('/', System.StringSplitOptions.RemoveEmptyEntries)
                .Aggregate(target, (a, b) => System.IO.Path.Combine(a, Safe(b)));
            System.IO.Directory.CreateDirectory(dir);
            string stem = System.IO.Path.GetFileNameWithoutExtension(f.FileName);
            string ext = System.IO.Path.GetExtension(f.FileName);
            string path = System.IO.Path.Combine(dir, f.FileName);
            // "save all" must not overwrite a file the disk didn't name distinctly
            for (int i = 2; System.IO.File.Exists(path) || System.IO.Directory.Exists(path); i++)
                path = System.IO.Path.Combine(dir, stem + " (" + i + ")" + ext);
            // CreateNew throws rather than overwrite if the path appears between the check and the
            // write.
            using var s = new System.IO.FileStream(path, System.IO.FileMode.CreateNew);
            s.Write(f.Data);
            n++;
        }
        return n;
    }
}
