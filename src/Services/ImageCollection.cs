using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SharpCompress.Archives;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;

namespace RetroFluxer.Services;

/// <summary>
/// Scans the collection folder once and remembers what it found, with full
/// texts, sizes and checksums, so that everything afterwards — search and
/// duplicates — works from memory instead of reading every archive again.
/// </summary>
public sealed class ImageCollection
{
    const int Version = 2;
    const long MaxImage = 4 * 1024 * 1024;

    public static string DefaultPath => PathIn(AppContext.BaseDirectory);

    internal static string PathIn(string folder)
    {
        try
        {
            // Is the program folder writable? If it is, the collection belongs next
            // to the program like everything else it keeps; if not (inside a
            // bundle, program files) it lives in the user's area.
            var t = Path.Combine(folder, "RetroFluxer.sammlung.dat.test");
            // DeleteOnClose removes the test file as soon as the stream closes, so no trace stays
            // behind in the folder.
            using (new FileStream(t, FileMode.Create, FileAccess.Write, FileShare.None, 1,
                FileOptions.DeleteOnClose)) { }
            return Path.Combine(folder, "RetroFluxer.sammlung.dat");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "RetroFluxer",
                "RetroFluxer.sammlung.dat");
        }
    }

    public IReadOnlyList<CollectedImage> Images { get; private set; } = [];
    public DateTime? Scanned { get; private set; }

    public static ImageCollection Load(string file)
    {
        var c = new ImageCollection();
        if (!File.Exists(file)) return c;
        try
        {
            using var r = new BinaryReader(new GZipStream(File.OpenRead(file),
                CompressionMode.Decompress), System.Text.Encoding.UTF8);
            // The magic string and version are written first in Save; any mismatch returns an
            // empty collection, which makes the next scan read everything again.
            if (r.ReadString() != "RetroFluxer-Sammlung" || r.ReadInt32() != Version)
                return c;    // different version → scan again
            c.Scanned = new DateTime(r.ReadInt64());
            var n = r.ReadInt32();
            var list = new List<CollectedImage>();
            for (; n > 0; n--)
            {
                var img = new CollectedImage();
                img.Path = r.ReadString();
                img.Inner = r.ReadString();
                img.FileSize = r.ReadInt64();
                img.FileTime = r.ReadInt64();
                img.Size = r.ReadInt64();
                img.System = string.Intern(r.ReadString());     // few distinct values
                img.DiskName = r.ReadString();
                img.Hash = r.ReadString();
                img.Blank = r.ReadBoolean();
                img.Files = new CollectedFile[r.ReadInt32()];
                var folder = "";    // one string per folder, not one per file
                for (var i = 0; i < img.Files.Length; i++)
                {
                    var name = r.ReadString();
                    var f = r.ReadString();
                    // Reuses the previous folder string when the next file has the same folder, so
                    // a disk with 40 files in one folder holds one folder string in memory instead
                    // of 40.
                    img.Files[i] = new CollectedFile(name, folder = f == folder ? folder : f,
                        r.ReadInt64());
                }
                // the checksums for the lists of known images; none for an image not read
                var sums = r.ReadInt32();
                if (sums >= 0) img.Sums = [.. Enumerable.Range(0, sums).Select(_ =>
                    new ImageSum(r.ReadInt64(), r.ReadUInt32(), r.ReadString(), r.ReadString()))];
                list.Add(img);
            }
            c.Images = list;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or ArgumentException or OverflowException)
        {
            // A new instance is returned so that nothing read halfway through the damaged file is
            // kept.
            return new ImageCollection();     // damaged → rebuild
        }
        return c;
    }

    public void Save(string file)
    {
        // First into its own temporary file, then in place: a crash while
        // writing must never leave a half-finished collection behind.
        var tmp = file + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // Fastest compression keeps saving quick; Load reads any gzip level back.
        using (var w = new BinaryWriter(new GZipStream(File.Create(tmp),
            CompressionLevel.Fastest), System.Text.Encoding.UTF8))
        {
            w.Write("RetroFluxer-Sammlung");
            w.Write(Version);
            // A collection that was never scanned is stamped with the time of saving.
            w.Write((Scanned ?? DateTime.Now).Ticks);
            // every image with its complete contents
            w.Write(Images.Count);
            foreach (var i in Images)
            {
                w.Write(i.Path);
                w.Write(i.Inner);
                w.Write(i.FileSize);
                w.Write(i.FileTime);
                w.Write(i.Size);
                w.Write(i.System);
                w.Write(i.DiskName);
                w.Write(i.Hash);
                w.Write(i.Blank);
                w.Write(i.Files.Length);
                foreach (var f in i.Files) { w.Write(f.Name); w.Write(f.Folder); w.Write(f.Size); }
                w.Write(i.Sums?.Count ?? -1);
                foreach (var s in i.Sums ?? []) { w.Write(s.Size); w.Write(s.Crc); w.Write(s.Sha1); w.Write(s.Variant); }
            }
        }
        // The move replaces any existing collection in one step, so a reader sees either the old
        // file or the new one.
        File.Move(tmp, file, true);
    }

    // ------------------------------------------------------------------ scanning

    static bool Under(string path, string root) =>
        path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Remembers only the images below one of the given folders — on
    /// startup, when the collection may also contain folders that are no longer kept.</summary>
    public void Keep(IReadOnlyCollection<string> roots) =>
        Images = Images.Where(i => roots.Any(r => Under(i.Path, r))).ToList();

    /// <summary>Remembers the images of the collection in its own file once,
    /// so that searching afterwards works without reading every archive again.
    /// Only what has changed is read again.</summary>
    /// <param name="progress">Gets the number of files done, the number of files still to read and the current folder or file.</param>
    /// <param name="cancel">May stop the scan; then it is kept what is already found.</param>
    /// <param name="sums">Takes the checksums for the lists of known images too.</param>
    public ScanResult Scan(IReadOnlyCollection<string> roots,
        Action<int, int, string> progress, Func<bool> cancel, bool sums)
    {
        // 1. finding the files again is quick, the reading of the archives is
        // not, so only the aim of the work is collected here
        var found = new Dictionary<string, FileInfo>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        var eo = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
        foreach (var root in roots)
        {
            if (cancel()) break;
            try
            {
                var n = 0;
                foreach (var f in new DirectoryInfo(root).EnumerateFiles("*", eo))
                {
                    if (++n % 200 == 0)
                    {
                        if (cancel()) break;
                        progress(found.Count, 0, f.DirectoryName ?? "");
                    }
                    if (Wanted(f.Name, f.Length)) found[f.FullName] = f;
                }
                // a folder that is not there is not empty: its images are kept
                if (!Directory.Exists(root)) missing.Add(root);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                missing.Add(root);
            }
        }
        // 2. what can be kept is kept: if size and date are the same as before,
        // the contents are too. Only a loose flux image that has a neighbour of
        // the same size is read again, so that its checksum is known for the
        // duplicate search.
        var old = Images.GroupBy(i => i.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        var fresh = new List<CollectedImage>();
        var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var todo = new List<FileInfo>();
        foreach (var (p, f) in found)
        {
            // Only the first entry of a path is compared because every entry of one archive gets
            // the file's own size and time in Read, so all of them agree.
            if (old.TryGetValue(p, out var o) && o[0].FileSize == f.Length &&
                o[0].FileTime == f.LastWriteTimeUtc.Ticks)
            {
                fresh.AddRange(o);             // unchanged: what is stored applies
                kept.Add(p);
            }
            else todo.Add(f);
        }
        // Flux images of equal size need a checksum; an unchanged one without
        // it is read once more.
        var sizes = found.Values.Where(f => IsFlux(f.Name)).GroupBy(f => f.Length)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        // Only loose images qualify here (Inner is empty); a flux image inside an archive is never
        // hashed, so reading it again would not give it a checksum.
        foreach (var i in fresh.Where(i => i.Inner == "" && i.Hash == "" &&
            IsFlux(i.Path) && sizes.Contains(i.FileSize)).ToList())
        {
            // The path is taken out of kept as well, so that if the scan is stopped before it is
            // read again, step 4 still falls back to the stored entry.
            fresh.Remove(i); kept.Remove(i.Path);
            todo.Add(found[i.Path]);
        }
        // 3. only the rest gets read — several at once.
        var bag = new System.Collections.Concurrent.ConcurrentBag<CollectedImage>();
        var badFiles = new System.Collections.Concurrent.ConcurrentBag<string>();
        var done = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>(
            StringComparer.OrdinalIgnoreCase);
        var count = 0;
        // NoBuffering hands out one file at a time, so a worker busy with a large archive does not
        // hold a batch of files that others could read.
        Parallel.ForEach(Partitioner.Create(todo, EnumerablePartitionerOptions.NoBuffering),
            new ParallelOptions { MaxDegreeOfParallelism = 4 }, (f, state) =>
        {
            if (cancel()) { state.Stop(); return; }
            try
            {
                // a flux image with a neighbour of the same size gets its checksum
                foreach (var r in Read(f, sizes.Contains(f.Length), sums, cancel)) bag.Add(r);
                // Marked as done only after Read has returned; a cancelled or failing file is not
                // marked, so its stored entries can survive in step 4.
                done[f.FullName] = true;
            }
            catch (OperationCanceledException) { }     // a cancelled archive
            catch (Exception) { badFiles.Add(f.FullName); }
            // Progress is reported for failed and cancelled files too, so the count still reaches
            // the number of files to read.
            progress(Interlocked.Increment(ref count), todo.Count, f.FullName);
        });
        var stopped = cancel();
        // 4. What was neither found again nor read is removed — unless the
        // folder this belongs to can simply not be reached: then it probably
        // is not there at the moment, and the images are kept. A stopped scan
        // throws away nothing that was not looked at either.
        var fresh2 = fresh.Concat(bag).Concat(old.Where(x =>
            !done.ContainsKey(x.Key) &&
            (found.ContainsKey(x.Key) ? (stopped && !kept.Contains(x.Key))
                : stopped || missing.Any(m => Under(x.Key, m))))
            .SelectMany(x => x.Value)).OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.Inner, StringComparer.OrdinalIgnoreCase).ToList();
        var now = fresh2.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Archives marked "-" hold no image, so they are counted neither as new nor as removed.
        var added = bag.Count(i => i.System != "-" && !old.ContainsKey(i.Path));
        var gone = Images.Count(i => i.System != "-" && !now.Contains(i.Path));
        Images = fresh2;
        Scanned = DateTime.Now;
        return new ScanResult(added, gone, missing,
            badFiles.OrderBy(x => x).ToList(), stopped);
    }

    static string Ext(string name) => Path.GetExtension(name).ToLowerInvariant();
    static bool IsFlux(string name) => Ext(name) is ".scp" or ".hfe" or ".a2r" or ".raw"
        or ".ctr" or ".ipf" or ".fdi" or ".td0";

    static bool Wanted(string name, long size)
    {
        var e = Ext(name);
        if (size == 0) return false;
        if (WriteImageArchive.Supports(name)) return true;
        if (!Profiles.AllImageTypes.Contains(e)) return false;
        // a RAW image set is only represented by its first turn
        if (e == ".raw") return name.EndsWith("00.0.raw", StringComparison.OrdinalIgnoreCase);
        // Flux images are kept at any size; every other type is dropped once it is larger than 4
        // MiB.
        return IsFlux(name) || size <= MaxImage;   // enormous images are of no interest here
    }

    /// <summary>Reads what one file contains: the image itself, or every
    /// image inside an archive.</summary>
    /// <param name="hashFlux">A flux image gets its checksum only if it is needed for the duplicate search.</param>
    static IEnumerable<CollectedImage> Read(FileInfo f, bool hashFlux, bool sums, Func<bool> cancel)
    {
        var list = new List<CollectedImage>();
        if (!WriteImageArchive.Supports(f.Name))
        {
            var single = IsFlux(f.Name) ? Plain(f.Name, f.Length)
                : Inspect(f.FullName, File.ReadAllBytes(f.FullName), sums);
            if (IsFlux(f.Name) && hashFlux)
            {
                // read once for the checksum and for the lists of known images
                var bytes = File.ReadAllBytes(f.FullName);
                single.Hash = Short(SHA256.HashData(bytes));
                if (sums) single.Sums = KnownImages.Sums(f.Name, bytes);
            }
            single.Path = f.FullName;
            list.Add(single);
        }
        else using (var a = ArchiveFactory.OpenArchive(f.FullName))
        {
            // A solid archive and every 7-Zip archive is unpacked in one pass,
            // and only if it holds an image at all.
            if (a.IsSolid || a.Type == ArchiveType.SevenZip)
            {
                // Checking the entry list first avoids decompressing a whole solid or 7-Zip
                // archive that contains no wanted image.
                if (a.Entries.Any(e => !e.IsDirectory && e.Key is { } x && Wanted(x, e.Size) &&
                        !WriteImageArchive.Supports(x)))
                    using (var r = a.ExtractAllEntries())
                        while (r.MoveToNextEntry())
                            if (!r.Entry.IsDirectory && r.Entry.Key is { Length: > 0 } key)
                                Add(key, r.Entry.Size, () => r.OpenEntryStream());
            }
            else foreach (var e in a.Entries)
                if (!e.IsDirectory && e.Key is { Length: > 0 } key)
                    Add(key, e.Size, e.OpenEntryStream);

            // an archive without any image is still listed, marked with "-"
            if (list.Count == 0) list.Add(new CollectedImage { Path = f.FullName, Inner = "", System = "-" });
            void Add(string key, long size, Func<Stream> open)
            {
                // Checked per entry so a large archive can be left in the middle; the exception is
                // caught in Scan and the file is not marked as done.
                if (cancel()) throw new OperationCanceledException();
                if (!Wanted(key, size) || WriteImageArchive.Supports(key)) return;
                CollectedImage one;
                if (IsFlux(key))
                    // the contents of a flux image inside an archive are not read
                    one = Plain(key, size);
                else
                {
                    using var s = open();
                    // The initial capacity comes from the entry's declared size, which the loop
                    // does not trust: reading stops with an error once more than 4 MiB have
                    // arrived.
                    var m = new MemoryStream((int)size);
                    var buf = new byte[65536];
                    for (var n = 0; (n = s.Read(buf)) > 0;)
                    {
                        m.Write(buf, 0, n);
                        if (m.Length > MaxImage) throw new InvalidDataException();   // too large for a floppy
                    }
                    one = Inspect(key, m.ToArray(), sums);
                }
                one.Path = f.FullName;
                one.Inner = key;
                list.Add(one);
            }
        }
        // time and size of the file itself, not of the entry: that is what the
        // next scan compares
        foreach (var one in list)
        {
            one.FileSize = f.Length;
            one.FileTime = f.LastWriteTimeUtc.Ticks;
        }
        return list;
    }

    /// <summary>An image as one file on its own: no contents, but size and
    /// system in any case.</summary>
    static CollectedImage Plain(string name, long size) =>
        new() { Size = size, System = SystemOf(Ext(name)) };

    static CollectedImage Inspect(string name, byte[] d, bool sums)
    {
        var one = Plain(name, d.Length);
        // an MSA is packed: the checksum is taken of its unpacked tracks
        var hashed = d;
        // Header fields are read as big-endian 16-bit values from bytes 2 to 9; the fourth value
        // read gets 1 added before it is passed on. If unpacking returns null, the packed bytes
        // are hashed instead.
        if (Ext(name) == ".msa" && d.Length > 10 && d[0] == 0x0E && d[1] == 0x0F)
            hashed = ImageInspector.UnpackMsa(d, (d[2] << 8) | d[3], ((d[4] << 8) | d[5]) + 1,
                (d[6] << 8) | d[7], (d[8] << 8) | d[9]) ?? d;
        // a D64 can be saved with or without its 683 error bytes; the checksum
        // leaves them out
        else if (Ext(name) == ".d64" && d.Length == 175531) hashed = d[..D64Gcr.D64Bytes];
        one.Hash = Short(SHA256.HashData(hashed));
        if (sums) one.Sums = KnownImages.Sums(name, d);
        var content = ImageInspector.Inspect(name, d, false);
        if (content is null or { Kind: "" or "none" }) return one;
        one.System = content.Kind;
        one.DiskName = (content.DiskName ?? "").Trim();
        // the whole structure is kept — every file with the folder it belongs
        // to, reconstructed through the indentations, so the collection can
        // also be searched by path
        var folders = new List<string>();
        var files = new List<CollectedFile>();
        foreach (var e in content.Entries)
        {
            // An entry at indent n closes every folder at depth n or deeper, so its folder path is
            // made of the first n names still open.
            if (folders.Count > e.Indent) folders.RemoveRange(e.Indent, folders.Count - e.Indent);
            // Folder entries only open a folder and are not listed as files; entries with a blank
            // name are dropped.
            if (e.Type is "Schublade" or "Ordner") folders.Add(e.Name);
            else if (e.Name.Trim().Length > 0)
                files.Add(new CollectedFile(e.Name, string.Join("/", folders), e.Size));
        }
        one.Files = [.. files];
        // It only counts as unformatted if it holds no files and nearly all of
        // its blocks are the same.
        one.Blank = files.Count == 0 && MostlySame(d);
        return one;
    }

    static bool MostlySame(byte[] d)
    {
        var count = new Dictionary<int, int>();
        for (var i = 0; i + 256 <= d.Length; i += 256)
        {
            var h = new HashCode();
            h.AddBytes(d.AsSpan(i, 256));
            var k = h.ToHashCode();
            count[k] = count.GetValueOrDefault(k) + 1;
        }
        // A block count that rounds to zero, such as an image shorter than 256 bytes, counts as
        // mostly the same. Example: 819200 bytes give 3200 blocks, so at least 3040 of them must
        // share one hash.
        return count.Count == 0 || count.Values.Max() >= d.Length / 256 * 0.95;
    }

    /// <summary>
    /// Only the first 16 bytes of the SHA-256 are kept, giving 32 hex characters.
    /// </summary>
    static string Short(byte[] h) => Convert.ToHexString(h, 0, 16);

    static string SystemOf(string ext) => ext switch
    {
        ".adf" => "amiga",
        ".d64" or ".g64" or ".d71" or ".d81" or ".nib" or ".nbz" => "c64",
        ".msa" or ".st" => "atari",
        ".atr" or ".atx" => "atari8",
        ".woz" or ".do" or ".po" => "apple2",
        ".img" or ".ima" => "pc",
        _ => "",
    };

    // ------------------------------------------------------------------ clues

    /// <summary>Lists the images of the collection that are likely to be the same.</summary>
    public static List<DuplicateGroup> Duplicates(IEnumerable<CollectedImage> images)
    {
        // Image-less archives and unformatted disks would otherwise group as duplicates of each
        // other.
        var all = images.Where(i => i.System != "-" && !i.Blank).ToList();
        // 1st preference: images that are bit-identical no matter what they are called
        var groups = all.Where(i => i.Hash != "")
            .GroupBy(i => i.Hash).Where(g => g.Count() > 1)
            .Select(g => new DuplicateGroup(true, [.. g])).ToList();
        // 2nd preference: the same files in the same folders at the same size,
        //                 at least three of them, with different checksums
        groups.AddRange(all.Where(i => i.Files.Length >= 3)
            .GroupBy(i => i.System + "\n" + i.DiskName + "\n" +
                string.Join("\n", i.Files.Select(f => f.Folder + "/" + f.Name + "|" +
                    f.Size.ToString()).OrderBy(x => x, StringComparer.Ordinal)))
            .Where(g => g.Select(i => i.Hash).Distinct().Count() > 1)
            .Select(g => new DuplicateGroup(false, [.. g])));
        return groups;
    }

    /// <summary>Saves one image in the collection to a folder and returns the
    /// path to it there — also as a disk image that is inside an archive.</summary>
    public static string Extract(CollectedImage i, string folder)
    {
        // A loose image is returned at its own path; nothing is copied into the folder.
        if (i.Inner == "") return i.Path;                 // already an image on its own
        using var a = new WriteImageArchive(i.Path);
        var e = a.List(false).FirstOrDefault(x => x.Name == i.Inner)
            ?? throw new FileNotFoundException(Loc.Tr("Das Abbild ist nicht mehr im Archiv."));
        return a.Extract(e, folder, () => false);
    }

    /// <summary>How thoroughly a scan turned out.</summary>
    /// <param name="Missing">Folders that could not be reached this time.</param>
    /// <param name="Unreadable">Files still to read that refused — they bring
    /// back nothing and are read again the next time.</param>
    public sealed record ScanResult(int New, int Removed, List<string> Missing,
        List<string> Unreadable, bool Cancelled);

    // ------------------------------------------------------------------ search

    /// <summary>Words of a search: all of them must appear — in any order,
    /// anywhere in a text of the image, a folder or a file — with an asterisk
    /// or a question mark the part in between that may be any, in quotation
    /// marks exactly that text.</summary>
    public sealed class Query
    {
        readonly List<Func<string, bool>> _terms = [];
        public bool Empty => _terms.Count == 0;

        public Query(string text)
        {
            foreach (Match m in Regex.Matches(text, "\"([^\"]+)\"|(\\S+)"))
            {
                var t = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                if (t.IndexOfAny(['*', '?']) >= 0)
                {
                    // Escaping first and then turning the escaped * and ? back into .* and . keeps
                    // every other character literal; the ^ and $ anchors make a wildcard word
                    // match a whole text, unlike a plain word, which matches anywhere.
                    var r = new Regex("^" + Regex.Escape(t).Replace("\\*", ".*")
                        .Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    _terms.Add(r.IsMatch);
                }
                else _terms.Add(s => s.Contains(t, StringComparison.OrdinalIgnoreCase));
            }
        }

        public bool Image(CollectedImage i) => _terms.All(t => InImage(t, i));
        static bool InImage(Func<string, bool> t, CollectedImage i) =>
            t(i.DiskName) || t(i.ImageName) || t(Path.GetFileName(i.Path));

        /// <summary>The files of an image that answer the search: at least one
        /// word with its name, and each of the words with its name, its folder
        /// or its image.</summary>
        public IEnumerable<CollectedFile> Files(CollectedImage i)
        {
            var img = _terms.Select(t => InImage(t, i)).ToArray();
            foreach (var f in i.Files)
            {
                var have = false;
                var every = true;
                // The loop ends at the first word that neither this file, its folder nor its image
                // matches.
                for (var w = 0; w < img.Length && every; w++)
                {
                    var hit = _terms[w](f.Name);
                    have |= hit;
                    // The folder is only tested when it is not empty, so a file at the top level
                    // cannot match a word through an empty folder string.
                    every = hit || img[w] || f.Folder.Length > 0 && _terms[w](f.Folder);
                }
                if (have && every) yield return f;
            }
        }
    }
}
