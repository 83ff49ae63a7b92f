/*
 * Loads, extends and queries a database of checksums of known disk images, read from list files in
 * XML or clrmamepro text format. With reads list files, folders and zip archives into a new
 * instance through Parse, and Without drops lists by name. Both finish with Indexed, which builds
 * lookups by size plus CRC, by system-prefixed file name and by normalized title. Save and Load
 * keep lists and entries in a gzip-compressed binary file that starts with a marker string and a
 * version. Sums computes checksums of an image and of converted variants, Match looks them up by
 * content, then by name, then by title, and Shared holds one lazily loaded instance behind a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace RetroFluxer.Services {
  /// <summary>Prüfsummen zu bekannten Abbildern aus eingelesenen Listen (XML oder clrmamepro-Text).
  /// Der Vergleich arbeitet auf dem Inhalt, nicht nur auf dem Dateinamen (viele Abbilder haben wenig aussagekräftige Namen).</summary>
  public sealed class KnownImages {
    /// <summary>
    /// Entries refer to their list by position in this list, so its order is part of the saved data
    /// and Without must renumber entries when lists are removed.
    /// </summary>
    private readonly List<ListInfo> _lists = new();
    private readonly List<Entry> _entries = new();

    /// <summary>
    /// Each index maps a key to positions in _entries; all three stay null until Indexed runs and
    /// must be rebuilt whenever entries change.
    /// </summary>
    private Dictionary<(long, uint), List<int>>? _bySum;
    /// <summary>
    /// Key is the system prefix plus the normalized title from TitleOf, for example
    /// "amiga|legendofx".
    /// </summary>
    private Dictionary<string, List<int>>? _byTitle;
    private Dictionary<string, List<int>>? _byName;
    private static KnownImages? _shared;

    private static readonly object Gate = new();

    /// <summary>
    /// Matches name tags such as "[b]", "[o2]" or "[v1 text]"; entries whose names carry one are
    /// stored as Bad.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex BadFlag = new(@"\[[bouv]\d*( [^\]]*)?\]", System.Text.RegularExpressions.RegexOptions.Compiled);

    public IReadOnlyList<ListInfo> Lists => _lists;
    public int Count => _entries.Count;

    /// <summary>Formatversion der Prüfsummendatei (gzip-gepackt, vorne eine Kennzeile zum Wiedererkennen).</summary>
    private const int FileVersion = 1;

    /// <summary>
    /// The checksum file sits in the same folder as ImageCollection.DefaultPath.
    /// </summary>
    public static string DefaultPath => Path.Combine(Path.GetDirectoryName(ImageCollection.DefaultPath)!, "RetroFluxer.pruefsummen.dat");

    public static KnownImages Shared {
      // The first read loads and indexes under the lock; a missing or unreadable file gives an
      // empty instance, which is cached as well.
      get { lock (Gate) return _shared ??= Load(DefaultPath).Indexed(); }
      set { lock (Gate) _shared = value; }
    }

    public static bool Any {
      get {
        lock (Gate) {
          // Once loaded, the answer comes from the entry count; before that only the file's
          // existence is checked, so Any can be true while Shared later turns out empty.
          if (_shared != null) return _shared.Count > 0;
        }
        return File.Exists(DefaultPath);
      }
    }

    // ---------------- Laden / Speichern ----------------

    public static KnownImages Load(string file) {
      // Every failure path returns an empty instance instead of throwing.
      var k = new KnownImages();
      if (!File.Exists(file)) return k;
      try {
        using var r = new BinaryReader(new BufferedStream(new GZipStream(File.OpenRead(file), CompressionMode.Decompress), 1 << 16), Encoding.UTF8);
        // Field order from here on must match Save exactly: per list Name, Version, Count; per
        // entry Name, Size, Crc, Sha1, Bad, List.
        if (r.ReadString() != "RetroFluxer-Pruefsummen" || r.ReadInt32() != FileVersion) return k;
        for (int i = r.ReadInt32(); i > 0; i--) k._lists.Add(new ListInfo(r.ReadString(), r.ReadString(), r.ReadInt32()));
        for (int i = r.ReadInt32(); i > 0; i--)
          k._entries.Add(new Entry(r.ReadString(), r.ReadInt64(), r.ReadUInt32(), r.ReadString(), r.ReadBoolean(), r.ReadInt32()));
        // The result is not indexed yet; Shared calls Indexed, and Match indexes on first use.
        return k._entries.Any(e => e.List < 0 || e.List >= k._lists.Count) ? new KnownImages() : k;   // Indexfehler ⇒ leer, gar nicht erst raten
      } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or OverflowException) { return new KnownImages(); }
    }
    public void Save(string file) {
      if (_lists.Count == 0) { File.Delete(file); return; }   // leer ⇒ keine Datei
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
      // Written to a ".tmp" file and moved over the target only after the using block has closed
      // the gzip stream, so an interrupted write leaves the previous file in place.
      using (var w = new BinaryWriter(new GZipStream(File.Create(file + ".tmp"), CompressionLevel.Fastest), Encoding.UTF8)) {
        w.Write("RetroFluxer-Pruefsummen"); w.Write(FileVersion);
        w.Write(_lists.Count);
        foreach (var l in _lists) { w.Write(l.Name); w.Write(l.Version); w.Write(l.Count); }
        w.Write(_entries.Count);
        foreach (var e in _entries) { w.Write(e.Name); w.Write(e.Size); w.Write(e.Crc); w.Write(e.Sha1); w.Write(e.Bad); w.Write(e.List); }
      }
      File.Move(file + ".tmp", file, true);
    }

    // ---------------- Index ----------------

    public KnownImages Indexed() {
      // Rebuilds all three indexes from scratch and returns this for chaining.
      _bySum = new();
      _byTitle = new();
      _byName = new(StringComparer.OrdinalIgnoreCase);
      for (int i = 0; i < _entries.Count; i++) {
        var e = _entries[i];
        AddTo(_bySum, (e.Size, e.Crc), i);
        // The system prefix keeps equal names on different platforms apart: "Game.adf" is keyed as
        // "amiga|Game".
        string bare = Path.GetFileNameWithoutExtension(e.Name), sys = SystemOf(e.Name);
        AddTo(_byName, sys + bare, i);
        var title = TitleOf(bare);
        // Titles shorter than four characters are not indexed; Match applies the same limit.
        if (title != null && title.Length >= 4) AddTo(_byTitle, sys + title, i);
      }
      return this;
    }

    /// <summary>
    /// Appends the position to the key's list, or starts a new list with room for one.
    /// </summary>
    internal static void AddTo<T>(Dictionary<T, List<int>> d, T key, int i) where T : notnull {
      if (d.TryGetValue(key, out var l)) { l.Add(i); return; }
      d[key] = new List<int>(1) { i };
    }

    // ---------------- Listen einlesen / entfernen ----------------

    public KnownImages With(IEnumerable<string> paths, Action<string>? progress, CancellationToken ct, out int added, out List<string> skipped) {
      // Only ".dat" and ".xml" count as list files inside folders and zip archives.
      static bool Dat(string f) => Path.GetExtension(f).ToLowerInvariant() is ".dat" or ".xml";

      // Works on a copy, so this instance stays unchanged; added counts lists read successfully,
      // skipped collects file names that failed or gave no usable entries.
      var k = new KnownImages();
      k._lists.AddRange(_lists);
      k._entries.AddRange(_entries);
      int n = 0;
      var skip = new List<string>();

      void One(string name, Func<Stream> open) {
        // Cancellation throws out of With and the partly filled copy is discarded.
        ct.ThrowIfCancellationRequested();
        progress?.Invoke(Path.GetFileName(name));
        string title, version;
        List<Entry> found;
        try {
          using var s = open();
          (title, version, found) = Parse(s);
        } catch (Exception ex) when (ex is XmlException or InvalidDataException or IOException or FormatException) {
          skip.Add(Path.GetFileName(name));
          return;
        }
        if (found.Count == 0) { skip.Add(Path.GetFileName(name)); return; }
        if (title.Length == 0) title = Path.GetFileNameWithoutExtension(name);
        // Lists are identified by title: a list with an existing title replaces that list's
        // entries but keeps its position, so the List values of other entries stay valid.
        int at = k._lists.FindIndex(l => l.Name == title);
        if (at >= 0) k._entries.RemoveAll(e => e.List == at);   // gleiche Liste erneut ⇒ ersetzen
        else { at = k._lists.Count; k._lists.Add(null!); }
        // A new list first gets a placeholder slot at the end, which is filled here.
        k._lists[at] = new ListInfo(title, version, found.Count);
        // Parsed entries carry List 0; the with-expression gives them their real position.
        k._entries.AddRange(found.Select(e => e with { List = at }));
        n++;
      }

      // depth 0 is an archive on disk; archives inside it are opened at depth 1 and their own
      // nested archives are ignored, so only one level is followed.
      void Zip(string name, Func<Stream> open, int depth) {
        try {
          using var zip = new ZipArchive(open(), ZipArchiveMode.Read);
          foreach (var z in zip.Entries) {
            if (Dat(z.Name)) One(z.FullName, z.Open);
            else if (depth == 0 && z.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && z.Length < 1L << 28)
              Zip(z.FullName, () => {
                // The inner archive is copied fully into memory, which is why its uncompressed
                // length must stay below 1 << 28 bytes.
                var ms = new MemoryStream();
                using (var s = z.Open()) s.CopyTo(ms);
                ms.Position = 0;
                return ms;
              }, 1);
          }
        } catch (InvalidDataException) {
          // A damaged archive is reported as skipped; lists already read from it are kept.
          skip.Add(Path.GetFileName(name));
        }
      }

      foreach (var p in paths) {
        // A folder is searched recursively, skipping inaccessible entries; any other path is
        // treated as a single file.
        var files = Directory.Exists(p)
          ? Directory.EnumerateFiles(p, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
          : new[] { p };
        foreach (var f in files) {
          // Zip files are always opened; other files found in folders are read only as .dat or
          // .xml, but a file given directly is read whatever its extension.
          if (f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) Zip(f, () => File.OpenRead(f), 0);
          else if (Dat(f) || !Directory.Exists(p)) One(f, () => File.OpenRead(f));
        }
      }
      added = n;
      skipped = skip;
      return k.Indexed();
    }

    /// <summary>
    /// Drops every list whose name is in names; map turns old list positions into new ones, so
    /// removing list 1 of lists 0, 1, 2 maps 0 to 0 and 2 to 1, and entries of removed lists are
    /// left out by the ContainsKey check.
    /// </summary>
    public KnownImages Without(IReadOnlyCollection<string> names) {
      var k = new KnownImages();
      var map = new Dictionary<int, int>();
      for (int i = 0; i < _lists.Count; i++) {
        if (!names.Contains(_lists[i].Name)) {
          map[i] = k._lists.Count;
          k._lists.Add(_lists[i]);
        }
      }
      k._entries.AddRange(_entries.Where(e => map.ContainsKey(e.List)).Select(e => e with { List = map[e.List] }));
      return k.Indexed();
    }

    // ---------------- Listenformate ----------------

    private static (string Title, string Version, List<Entry> Entries) Parse(Stream s) {
      // PeekStream takes up to 512 bytes for detection and hands them out again, so the parser
      // still reads the stream from its start.
      var buffered = new BufferedStream(new PeekStream(s, out var head), 1 << 16);
      var text = Encoding.UTF8.GetString(head).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
      // A leading "<" means XML; otherwise the text must start with "clrmamepro" or a "game (",
      // "emulator (" or "set (" block, else InvalidDataException, which With reports as skipped.
      if (text.StartsWith('<')) return ParseXml(buffered);
      if (!text.StartsWith("clrmamepro", StringComparison.OrdinalIgnoreCase) && !Regex.IsMatch(text, @"^(game|emulator|set)\s*\(", RegexOptions.IgnoreCase))
        throw new InvalidDataException();
      return ParseText(buffered);
    }

    private static void Add(List<Entry> l, string? name, string? size, string? crc, string? sha1, string? status) {
      // Entries without a name, with an unknown image extension, a missing or non-positive size,
      // or a CRC that is not hex are dropped silently.
      if (string.IsNullOrEmpty(name) || SystemOf(name) == "" || !long.TryParse(size, out var len) || len <= 0) return;
      if (!uint.TryParse(crc, NumberStyles.HexNumber, null, out var sum)) return;
      // Folder parts are removed: "disks\\a\\Game.adf" becomes "Game.adf".
      name = name.Replace('\\', '/');
      name = name[(name.LastIndexOf('/') + 1)..];
      // A SHA-1 is kept only at 40 characters, uppercased to compare with Convert.ToHexString; ""
      // means Match accepts any SHA-1 for that entry.
      l.Add(new Entry(name, len, sum, sha1 is { Length: 40 } ? sha1.ToUpperInvariant() : "", status is "baddump" or "nodump" || BadFlag.IsMatch(name), 0));
    }

    private static (string Title, string Version, List<Entry> Entries) ParseXml(Stream s) {
      var list = new List<Entry>();
      string title = "", version = "";
      // DTDs are ignored and no external resources are resolved.
      var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, IgnoreWhitespace = true };
      using var r = XmlReader.Create(s, settings);
      bool inHeader = false;
      while (!r.EOF) {
        if (r.NodeType == XmlNodeType.Element) {
          if (r.LocalName == "header") inHeader = true;
          else if (r.LocalName is "game" or "machine" or "software") inHeader = false;
          else {
            // continue skips r.Read() because ReadElementContentAsString already moves past the
            // element.
            if (inHeader && r.LocalName == "name") { title = r.ReadElementContentAsString().Trim(); continue; }
            if (inHeader && r.LocalName == "version") { version = r.ReadElementContentAsString().Trim(); continue; }
            // rom elements count anywhere in the document, with all data taken from attributes.
            if (r.LocalName == "rom")
              Add(list, r.GetAttribute("name"), r.GetAttribute("size"), r.GetAttribute("crc"), r.GetAttribute("sha1"), r.GetAttribute("status"));
          }
        } else if (r.NodeType == XmlNodeType.EndElement && r.LocalName == "header") inHeader = false;
        r.Read();
      }
      return (title, version, list);
    }

    private static (string Title, string Version, List<Entry> Entries) ParseText(Stream s) {
      var list = new List<Entry>();
      // block holds the lowercased name of the latest line ending in "(", for example "clrmamepro"
      // or "game".
      string title = "", version = "", block = "";
      using var r = new StreamReader(s, Encoding.UTF8);
      while (true) {
        string? line = r.ReadLine();
        if (line == null) break;
        line = line.Trim();

        string? Field(string key) {
          // The key must follow whitespace or "(", so "name" does not match inside "filename"; for
          // rom ( name "A b.adf" size 1024 crc 1a2b3c4d ) the quoted name keeps its space and size
          // yields "1024".
          var m = Regex.Match(line, @"[\s(]" + key + @"\s+(?:""([^""]*)""|(\S+))", RegexOptions.IgnoreCase);
          if (!m.Success) return null;
          return m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        }

        // Only rom entries written on a single line are read; "flags" stands in when "status" is
        // absent.
        if (line.StartsWith("rom", StringComparison.OrdinalIgnoreCase) && line.Contains('('))
          Add(list, Field("name"), Field("size"), Field("crc"), Field("sha1"), Field("status") ?? Field("flags"));
        else if (line.EndsWith('('))
          block = line[..^1].Trim().ToLowerInvariant();
        else if (block == "clrmamepro") {
          // block is not reset by a closing ")", only by the next line ending in "(", so name and
          // version lines count until then.
          var m = Regex.Match(line, @"^(name|version)\s+""?([^""]*)""?$", RegexOptions.IgnoreCase);
          if (m.Success) {
            if (m.Groups[1].Value.ToLowerInvariant() == "name") title = m.Groups[2].Value.Trim();
            else version = m.Groups[2].Value.Trim();
          }
        }
      }
      return (title, version, list);
    }

    /// <summary>
    /// Unknown extensions give "", which Add, Match and Check treat as not a disk image.
    /// </summary>
    private static string SystemOf(string name) => Path.GetExtension(name).ToLowerInvariant() switch {
      ".adf" or ".ipf" => "amiga|",
      ".d64" or ".g64" or ".d71" or ".d81" or ".nib" or ".nbz" => "c64|",
      ".msa" or ".stx" or ".st" => "st|",
      ".atr" or ".atx" or ".xfd" => "xl|",
      ".woz" or ".a2r" or ".do" or ".po" => "apple|",
      ".dsk" or ".edsk" => "dsk|",
      ".img" or ".ima" => "pc|",
      _ => "",
    };

    /// <summary>
    /// "Legend of X, The (1990)[cr]" is cut to "Legend of X, The", the article is removed, and the
    /// letters and digits give "legendofx"; a name starting with "(" or "[" is not cut.
    /// </summary>
    private static string TitleOf(string n) {
      int cut = n.IndexOfAny(new[] { '(', '[' });
      n = (cut > 0 ? n[..cut] : n).Trim();
      n = Regex.Replace(n, @",\s*(the|a|an|der|die|das|le|la|les)$|^(the|a|an|der|die|das)\s+", "", RegexOptions.IgnoreCase);
      return new string(n.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
    }

    // ---------------- Prüfsummen ----------------

    private static ImageSum Sum(byte[] d, string variant) =>
      new(d.Length, WozImage.Crc32(d, 0, d.Length), Convert.ToHexString(SHA1.HashData(d)), variant);

    /// <summary>
    /// The first sum always covers the raw bytes with an empty variant; each conversion adds a sum
    /// labelled with its target format, so an image can match a list entry stored in another
    /// format.
    /// </summary>
    public static List<ImageSum> Sums(string name, byte[] d) {
      var sums = new List<ImageSum> { Sum(d, "") };
      try {
        switch (Path.GetExtension(name).ToLowerInvariant()) {
          case ".msa":
            if (MsaImage.IsMsa(d)) sums.Add(Sum(MsaImage.ToSt(d), "ST"));
            break;
          case ".stx":
            if (!StxImage.IsStx(d)) break;
            var disk = StxImage.Parse(d);
            // An STX image is converted only when StxImage.Describe yields true as its first value
            // for every track.
            if (disk.Tracks.All(t => StxImage.Describe(t).Item1)) sums.Add(Sum(StxImage.SectorImage(disk), "ST"));
            break;
          case ".d64":
            // A D64 of exactly this length also gets a sum of its first D64Gcr.D64Bytes bytes.
            if (d.Length == 175531) sums.Add(Sum(d[..D64Gcr.D64Bytes], "D64"));
            break;
          case ".g64":
          case ".nib":
          case ".nbz":
            // NIB and NBZ data are turned into G64 first; if that or G64.Parse gives null, only
            // the raw sum remains.
            var g64 = Path.GetExtension(name).ToLowerInvariant() == ".g64" ? d : Nib.ToG64(d);
            var gcr = g64 == null ? null : G64.Parse(g64);
            if (gcr == null) break;
            var d64 = gcr.ToD64(out int errors);
            if (errors == 0) sums.Add(Sum(d64, "D64"));
            break;
          case ".dsk":
          case ".do":
          case ".po":
            // Images of exactly this length also get a sum of the AppleSwap result.
            if (d.Length == 143360) sums.Add(Sum(ImageConverter.AppleSwap(d), "DO/PO"));
            break;
        }
      } catch (Exception) {
      }
      // An exception in a conversion ends the list with the sums collected so far.
      return sums;
    }

    // ---------------- Anzeige ----------------

    /// <summary>Kopfzeile einer geladenen Liste.</summary>
    public sealed record ListInfo(string Name, string Version, int Count);
    /// <summary>
    /// Sha1 is "" when the list gave none; List is the position in _lists.
    /// </summary>
    private sealed record Entry(string Name, long Size, uint Crc, string Sha1, bool Bad, int List);

    /// <summary>
    /// Sums are tried in order and the first one with a confirmed hit decides, so the raw sum wins
    /// over converted variants; only without any content hit are name and then title compared.
    /// </summary>
    public KnownMatch Match(string name, IEnumerable<ImageSum> sums) {
      if (_bySum == null) Indexed();
      foreach (var s in sums) {
        if (!_bySum!.TryGetValue((s.Size, s.Crc), out var idx)) continue;
        // Entries with equal size and CRC count only if their SHA-1 matches or is unknown.
        var hits = idx.Select(i => _entries[i]).Where(e => e.Sha1 == "" || e.Sha1 == s.Sha1).ToList();
        if (hits.Count == 0) continue;
        var extra = new List<string>();
        if (s.Variant.Length > 0) extra.Add(Loc.TrF($"gleicher Inhalt als {s.Variant}"));
        var first = hits.FirstOrDefault(e => !e.Bad) ?? hits[0];   // bei mehreren Fassungen die maßgebliche zeigen, nicht die [b]-markierte
        // Flags modified releases by name tags such as "[cr]", "[h2]" or "[t1 text]".
        if (Regex.IsMatch(first.Name, @"\[(cr|h|t|m|f|p)\d*( [^\]]*)?\]")) extra.Add(Loc.Tr("veränderte Fassung (z. B. Crack oder Trainer)"));
        // Two hits give "1 weiterer Eintrag", four hits give "3 weitere Einträge".
        if (hits.Count > 1) extra.Add(hits.Count == 2 ? Loc.Tr("1 weiterer Eintrag") : Loc.TrF($"{hits.Count - 1} weitere Einträge"));
        if (first.Bad) extra.Insert(0, Loc.Tr("in der Liste als fehlerhaft gekennzeichnet"));
        return new(first.Bad ? KnownState.Bad : KnownState.Good, first.Name, _lists[first.List].Name, string.Join(" · ", extra));
      }
      string sys = SystemOf(name), bare = Path.GetFileNameWithoutExtension(name);
      if (sys == "") return new(KnownState.Unknown, "", "", "");
      // A name match without a content match reports the first such entry as Different.
      if (_byName!.TryGetValue(sys + bare, out var same)) return new(KnownState.Different, _entries[same[0]].Name, _lists[_entries[same[0]].List].Name, Loc.Tr("gleicher Name, anderer Inhalt"));
      var title = TitleOf(bare);
      if (title != null && title.Length >= 4 && _byTitle!.TryGetValue(sys + title, out var byTitle)) return new(KnownState.Different, _entries[byTitle[0]].Name, _lists[_entries[byTitle[0]].List].Name, byTitle.Count == 1 ? Loc.Tr("gleicher Titel, anderer Inhalt") : Loc.TrF($"gleicher Titel, anderer Inhalt als alle {byTitle.Count} Einträge"));
      return new(KnownState.Unknown, "", "", "");
    }

    /// <summary>Prüft ein einzelnes Abbild gegen die gemeinsame Liste; null, wenn keine Liste da ist, die Endung unbekannt oder die Datei leer oder zu groß ist.</summary>
    public static KnownMatch? Check(string path) {
      try {
        if (!Any || SystemOf(path) == "") return null;   // ohne Liste oder bekannte Dateiendung keine Meldung
        // Files must be non-empty and smaller than 1 << 24 bytes, since they are read whole into
        // memory.
        var fi = new FileInfo(path); if (!fi.Exists || fi.Length <= 0 || fi.Length >= 1 << 24) return null;
        return Shared.Match(Path.GetFileName(path), Sums(path, File.ReadAllBytes(path)));
      } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Liest die ersten Bytes vorab, damit das Format erkannt werden kann, und liefert sie danach beim Lesen wieder mit aus.</summary>
    private sealed class PeekStream : Stream {
      private readonly Stream _s;
      private readonly byte[] _head;
      private int _at;

      public PeekStream(Stream s, out byte[] head) {
        // Reads repeatedly until 512 bytes are in or the stream ends, because a single Read may
        // return fewer bytes.
        var buf = new byte[512];
        int got = 0, read;
        while (got < buf.Length && (read = s.Read(buf, got, buf.Length - got)) > 0) got += read;
        _s = s;
        _head = head = buf[..got];
      }

      public override int Read(byte[] buffer, int offset, int count) {
        if (_at >= _head.Length) return _s.Read(buffer, offset, count);
        // While head bytes remain, a read returns only those, even if more were asked for; callers
        // such as BufferedStream keep reading until they have enough.
        count = Math.Min(count, _head.Length - _at);
        Array.Copy(_head, _at, buffer, offset, count);
        _at += count;
        return count;
      }

      public override bool CanRead => true;
      /// <summary>
      /// The stream only reads forward, so Length, Position, Seek and all writing throw
      /// NotSupportedException.
      /// </summary>
      public override bool CanSeek => false;
      public override bool CanWrite => false;
      public override long Length => throw new NotSupportedException();
      public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
      public override void Flush() { }
      public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
      public override void SetLength(long value) => throw new NotSupportedException();
      public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
  }
}
