/*
 * Reads and edits a FAT12 floppy image held in the byte array D, for Atari ST or PC. The
 * constructor validates the layout and, if the two FAT copies differ or a walk of the directory
 * tree finds broken chains, shared clusters or short files, sets ReadOnly instead of failing.
 * Reading follows cluster chains from each 32-byte directory entry. Writing reserves a slot with
 * Slot, claims clusters one at a time with Alloc and links them into the chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace RetroFluxer.Services;

/// <summary>FAT-Dateisystem von Atari-ST- und PC-Disketten (12-Bit-FAT, 8.3-Namen).</summary>
public sealed class FatFs : DiskFs
{
    private readonly bool _pc;
    /// <summary>
    /// Parsed again from D on each access rather than cached in a field.
    /// </summary>
    private FatLayout F => FatLayout.Read(D, _pc);

    public FatFs(byte[] d, bool pc) : base(d)
    {
        _pc = pc;
        var f = FatLayout.Read(d, pc);
        // Rejects images whose layout can't be read, that have no data clusters, or whose root
        // directory runs past the image end; every later root slot access relies on the root
        // fitting.
        if (f == null || f.Clusters <= 0 || f.RootOffset + f.RootEntries * 32 > d.Length)
            throw new DiskFsException(Loc.Tr("Die Diskette hat kein lesbares Dateisystem, z. B. weil das Spiel einen eigenen Lader benutzt."));
        // Data clusters are numbered 2 to Clusters+1, and each one's entry in FAT 0 is compared
        // with FAT 1. A mismatch blocks writing, and the soundness walk is skipped.
        if (Enumerable.Range(2, f.Clusters).Any(c => f.Next(c, 0) != f.Next(c, 1)))
        {
            ReadOnly = Loc.Tr("Die beiden Belegungstabellen (FAT) der Diskette unterscheiden sich. Dateien lassen sich nur herausholen.");
            return;
        }
        if (!Sound()) ReadOnly = Loc.Tr("Das Dateisystem ist beschädigt. Dateien lassen sich nur herausholen.");
    }

    public override string System => _pc ? "pc" : "atari";
    public override int Root => 0;
    public override bool HasFolders => true;
    public override int MaxName => 12;

    public override string Title
    {
        get
        {
            var slot = LabelSlot();
            // Without a label the title is empty; otherwise the 11 label bytes are decoded and the
            // padding spaces are dropped.
            return slot < 0 ? "" : FatLayout.Text(D, slot, 11, _pc).TrimEnd();
        }
    }

    /// <summary>Namenseintrag für die Diskettenbezeichnung im Hauptverzeichnis.</summary>
    private int LabelSlot()
    {
        foreach (int s in Slots(0))
        {
            // A first byte of 0 marks the end of the directory, so nothing after it is looked at.
            if (D[s] == 0) break;
            // 229 marks a deleted entry. The mask 0x18 requires the volume bit 8 with the
            // directory bit 0x10 clear; attribute 0x0F also passes that mask, so long-name entries
            // are excluded explicitly.
            if (D[s] != 229 && (D[s + 11] & 0x18) == 8 && D[s + 11] != 15) return s;
        }
        return -1;
    }

    /// <summary>Ein Cluster gilt nur dann als benutzbar, wenn er komplett in der Datei liegt.</summary>
    private bool Usable(FatLayout f, int c) => f.Offset(c) + f.ClusterSize <= D.Length;

    public override (long Free, long Total) Space
    {
        get
        {
            var f = F;
            // Clusters that would run past the image end count neither as free nor as total space.
            var all = Enumerable.Range(2, f.Clusters).Where(c => Usable(f, c)).ToList();
            // A FAT value of 0 means free; for example, 700 usable clusters with 100 free at 1024
            // bytes give (102400, 716800).
            return (all.Count(c => f.Next(c, 0) == 0) * (long)f.ClusterSize, all.Count * (long)f.ClusterSize);
        }
    }

    /// <summary>Reihenfolge der Cluster einer Kette. Schleifen und Zeiger ins Leere melden sich hier.</summary>
    private List<int> Chain(int c, out bool ok)
    {
        var f = F;
        var list = new List<int>();
        var seen = new HashSet<int>();
        // 0 and 1 are not data clusters, and values from 0xFF0 up are reserved, bad or end
        // markers, so they all end the walk.
        while (c >= 2 && c < 0xFF0)
        {
            // Fails on a number past the last cluster, on one already visited (a loop), or on one
            // reaching beyond the image; the clusters collected so far are still returned.
            if (c > f.Clusters + 1 || !seen.Add(c) || !Usable(f, c)) { ok = false; return list; }
            list.Add(c);
            c = f.Next(c, 0);
        }
        // Only an end marker from 0xFF8 to 0xFFF counts as a proper end; a start of 0 or a
        // reserved value gives ok false.
        ok = c >= 0xFF8;
        return list;
    }

    private bool Sound()
    {
        // Holds every cluster claimed by any entry; a second claim means cross-linked entries.
        var used = new HashSet<int>();
        var todo = new Stack<(int, int)>();
        todo.Push((0, 0));
        var f0 = F;
        while (todo.Count > 0)
        {
            var (folder, depth) = todo.Pop();
            foreach (var e in List(folder))
            {
                // The start cluster is stored little-endian at bytes 26–27 of the entry.
                int start = D[e.Key + 26] | D[e.Key + 27] << 8;
                // An empty file has no cluster, which is only valid with size 0. A folder with
                // start 0 goes on to Chain and fails there.
                if (start == 0 && !e.IsDir) { if (e.Size > 0) return false; continue; }
                var chain = Chain(start, out bool ok);
                // All stops at the first cluster already in used. A file's chain must hold at
                // least its size, and extra clusters are tolerated. Nesting deeper than 40 levels
                // counts as damage.
                if (!ok || !chain.All(used.Add) || (!e.IsDir && chain.Count * (long)f0.ClusterSize < e.Size) || depth > 40) return false;
                if (e.IsDir) todo.Push((e.Folder, depth + 1));
            }
        }
        return true;
    }

    /// <summary>Verzeichniseinträge: 32-Byte-Zeilen; das Stammverzeichnis hat eine feste Länge, jeder Unterordner belegt Cluster.</summary>
    private IEnumerable<int> Slots(int folder)
    {
        var f = F;
        return folder == 0
            ? Enumerable.Range(0, f.RootEntries).Select(i => f.RootOffset + i * 32)
            : Chain(folder, out _).SelectMany(c => Enumerable.Range(0, f.ClusterSize / 32).Select(i => f.Offset(c) + i * 32));
    }

    public override List<FsEntry> List(int folder)
    {
        var files = new List<FsEntry>();
        foreach (int ofs in Slots(folder))
        {
            if (D[ofs] == 0) break;
            int attr = D[ofs + 11];
            // Skips deleted entries, the "." and ".." rows, long-name parts (0x0F) and the volume
            // label (bit 8).
            if (D[ofs] == 229 || D[ofs] == '.' || attr == 0x0F || (attr & 8) != 0) continue;
            string name = FatLayout.Text(D, ofs, 8, _pc).TrimEnd();
            string ext = FatLayout.Text(D, ofs + 8, 3, _pc).TrimEnd();
            bool dir = (attr & 0x10) != 0;
            bool program = !dir && (_pc
                ? new[] { "EXE", "COM", "BAT" }.Contains(ext.ToUpperInvariant())
                : new[] { "PRG", "TOS", "TTP", "APP", "GTP" }.Contains(ext.ToUpperInvariant()));
            int time = D[ofs + 22] | D[ofs + 23] << 8, date = D[ofs + 24] | D[ofs + 25] << 8;
            DateTime? modified = null;
            // The date packs year−1980, month and day into bits 9–15, 5–8 and 0–4. The time packs
            // hour, minute and seconds/2 into bits 11–15, 5–10 and 0–4. A seconds field of 31
            // means 62 s, which is why seconds are clamped to 59. Impossible values such as month
            // 0 make DateTime throw, and the entry then has no date.
            try
            {
                if (date != 0) modified = new DateTime(1980 + (date >> 9), (date >> 5) & 0x0F, date & 0x1F,
                    time >> 11, (time >> 5) & 0x3F, Math.Min((time & 0x1F) * 2, 59));
            }
            catch (ArgumentException) { }
            // A folder's size is ulong.MaxValue, which becomes −1 when cast to long. A file takes
            // the 32-bit size at byte 28. The key is the entry's byte offset, which Read, DoDelete
            // and DoRename use to find the entry again.
            files.Add(new FsEntry(ext.Length > 0 ? name + "." + ext : name, dir, (long)(dir ? ulong.MaxValue : BitConverter.ToUInt32(D, ofs + 28)),
                dir ? "Ordner" : program ? "Programm" : "Datei", modified, ofs, D[ofs + 26] | D[ofs + 27] << 8, false));
        }
        return files.OrderBy(e => !e.IsDir).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public override byte[] Read(FsEntry e)
    {
        var f = F;
        // Capping at the image length keeps a huge size field from allocating more than the image
        // could hold.
        var data = new byte[Math.Min(e.Size, D.Length)];
        var chain = Chain(D[e.Key + 26] | D[e.Key + 27] << 8, out _);
        // Checked before copying, so a short chain raises a clear error instead of an index past
        // the end of the list.
        if (e.Size > chain.Count * (long)f.ClusterSize) throw new DiskFsException(Loc.TrF($"„{e.Name}“ ist beschädigt."));
        // Copies whole clusters and then only the remainder of the last one; a size of 2500 with
        // 1024-byte clusters copies 1024, 1024 and 452 bytes.
        for (int i = 0; (long)i * f.ClusterSize < e.Size; i++)
            Array.Copy(D, f.Offset(chain[i]), data, (long)i * f.ClusterSize, Math.Min((long)f.ClusterSize, e.Size - (long)i * f.ClusterSize));
        return data;
    }

    /// <summary>Umlaute und ß als Byte der Diskette; ß unterscheidet sich bei Atari und PC.</summary>
    private byte Code(char c) => c switch { 'Ü' or 'ü' => 0x9A, 'Ä' or 'ä' => 0x8E, 'Ö' or 'ö' => 0x99, 'ß' => _pc ? (byte)0xE1 : (byte)0x9E, _ => (byte)c };

    /// <summary>
    /// Upper-cases the text and turns every character outside the listed set into an underscore
    /// before handing it to Trim with the length limit.
    /// </summary>
    private static string Part(string s, int max) => Trim(new string(s.ToUpperInvariant().Select(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9' || "!#$%&'()-@^_`{}~ÄÖÜß".Contains(c) ? c : '_').ToArray()), max);
    public override string FixName(string name, bool folder = false)
    {
        // Outer dots are removed so that the last dot separates a real extension; dot > 0 then
        // means the base is not empty.
        name = name.Trim().TrimEnd('.').TrimStart('.');
        int dot = name.LastIndexOf('.');
        // For example, "my.game.prg" gives the base "MY_GAME" and the extension "PRG".
        string baseName = Part(dot > 0 ? name[..dot] : name, 8);
        string ext = dot > 0 ? Part(name[(dot + 1)..], 3) : "";
        // A name made only of dots or spaces leaves an empty base, and "_" keeps the entry valid.
        if (baseName.Length == 0) baseName = "_";
        return ext.Length > 0 ? baseName + "." + ext : baseName;
    }

    /// <summary>Namenseintrag: 8 Bytes Name, 3 Bytes Erweiterung.</summary>
    private void PutName(int e, string name)
    {
        int dot = name.IndexOf('.');
        // Expects a name already shaped by FixName. Each part is padded with spaces to 8 and 3
        // bytes, and anything longer is cut at those lengths.
        string b = (dot >= 0 ? name[..dot] : name).PadRight(8), x = (dot < 0 ? "" : name[(dot + 1)..]).PadRight(3);
        for (int i = 0; i < 11; i++) D[e + i] = Code(i < 8 ? b[i] : x[i - 8]);
    }

    private void Stamp(int e)
    {
        var now = DateTime.Now;
        int time = now.Hour << 11 | now.Minute << 5 | now.Second / 2;
        // Year − 1980 is evaluated before the shift, because additive operators bind tighter than
        // <<.
        int date = now.Year - 1980 << 9 | now.Month << 5 | now.Day;
        D[e + 22] = (byte)time; D[e + 23] = (byte)(time >> 8);
        D[e + 24] = (byte)date; D[e + 25] = (byte)(date >> 8);
    }

    private int Alloc(int prev)
    {
        var f = F;
        // FirstOrDefault yields 0 when no cluster qualifies, and 0 is never a data cluster, so it
        // signals a full disk.
        int c = Enumerable.Range(2, f.Clusters).FirstOrDefault(c => f.Next(c, 0) == 0 && Usable(f, c));
        if (c == 0) throw Full();
        // Cleared so that a new folder cluster reads as empty and a file's tail carries no old
        // bytes.
        Array.Clear(D, f.Offset(c), f.ClusterSize);
        // The new cluster is marked as a chain end before it is linked, so the chain stays
        // terminated at every step.
        f.Set(c, 0xFFF);
        if (prev != 0) f.Set(prev, c);
        return c;
    }

    /// <summary>Erster freier Eintrag; belegt er die Endmarke, rückt diese einen Eintrag weiter.</summary>
    private int Slot(int folder)
    {
        foreach (int e in Slots(folder))
        {
            if (D[e] != 0 && D[e] != 229) continue;
            int next = Slots(folder).SkipWhile(x => x != e).Skip(1).FirstOrDefault(-1);
            // Reusing the end marker moves it: the next row is zeroed so listing stops right after
            // the new entry instead of reading stale rows.
            if (D[e] == 0 && next >= 0) Array.Clear(D, next, 32);
            Array.Clear(D, e, 32);
            return e;
        }
        if (folder == 0) throw new DiskFsException(Loc.Tr("Das Hauptverzeichnis der Diskette ist voll. In einem Ordner ist noch Platz."));
        // A full subfolder grows by one cluster appended to its chain. Alloc zeroes that cluster,
        // so its first row is taken and the rest read as the end.
        var chain = Chain(folder, out _);
        return F.Offset(Alloc(chain[^1]));
    }

    protected override void DoAdd(int folder, string name, byte[] data, string type)
    {
        int e = Slot(folder);
        int cl = F.ClusterSize, prev = 0;
        PutName(e, name);
        Stamp(e);
        // PC entries get the archive bit 0x20; Atari entries get no attribute.
        D[e + 11] = (byte)(_pc ? 0x20 : 0);
        BitConverter.GetBytes((uint)data.Length).CopyTo(D, e + 28);
        // Uses one cluster per ClusterSize chunk. An empty file gets none and keeps start 0, which
        // Sound accepts for size 0.
        for (int ofs = 0; ofs < data.Length; ofs += cl)
        {
            int c = Alloc(prev);
            // Only the first cluster is recorded in the entry; the later ones are linked through
            // Alloc(prev).
            if (prev == 0) { D[e + 26] = (byte)c; D[e + 27] = (byte)(c >> 8); }
            Array.Copy(data, ofs, D, F.Offset(c), Math.Min(cl, data.Length - ofs));
            prev = c;
        }
    }

    protected override int DoMakeDir(int folder, string name)
    {
        int e = Slot(folder), c = Alloc(0);
        int o = F.Offset(c);
        PutName(e, name);
        Stamp(e);
        D[e + 11] = 0x10;
        D[e + 26] = (byte)c; D[e + 27] = (byte)(c >> 8);
        // Fills the first two rows of the new cluster: "." points to the cluster itself and ".."
        // points to the parent, where 0 stands for the root.
        for (int i = 0; i < 2; i++)
        {
            for (int j = 0; j < 11; j++) D[o + i * 32 + j] = j <= i ? (byte)'.' : (byte)' ';
            D[o + i * 32 + 11] = 0x10;
            Stamp(o + i * 32);
            int to = i == 0 ? c : folder;
            D[o + i * 32 + 26] = (byte)to; D[o + i * 32 + 27] = (byte)(to >> 8);
        }
        return c;
    }

    private void DropLongName(int folder, int key)
    {
        var before = Slots(folder).TakeWhile(x => x != key).ToList();
        // Walks backwards over the long-name rows just before the entry and marks each one
        // deleted. It stops at the first other row or already deleted row, so a neighbouring entry
        // keeps its name.
        for (int i = before.Count - 1; i >= 0 && D[before[i] + 11] == 0x0F && D[before[i]] != 229; i--) D[before[i]] = 229;
    }

    protected override void DoDelete(int folder, FsEntry e)
    {
        DropLongName(folder, e.Key);
        // Frees each cluster of the chain in the FAT; a start of 0 gives an empty chain.
        foreach (int c in Chain(D[e.Key + 26] | D[e.Key + 27] << 8, out _)) F.Set(c, 0);
        D[e.Key] = 229;
    }

    protected override void DoRename(int folder, FsEntry e, string name)
    {
        // Drops the old long name, because a reader that uses long names would otherwise still
        // show it.
        DropLongName(folder, e.Key);
        PutName(e.Key, name);
    }

    protected override void DoTitle(string name)
    {
        // Spaces become underscores before cleaning. The limit of 11 covers the whole 8+3 field
        // with no dot.
        name = Part(name.Replace(' ', '_'), 11);
        int slot = LabelSlot();
        if (name.Length == 0) { if (slot >= 0) D[slot] = 229; return; }
        // A new label takes a free root slot with attribute 8, the volume bit.
        if (slot < 0) { slot = Slot(0); D[slot + 11] = 8; }
        for (int i = 0; i < 11; i++) D[slot + i] = i < name.Length ? Code(name[i]) : (byte)' ';
        Stamp(slot);
        // 0x29 at byte 38 marks an extended boot record; without it, byte 43 holds no label field
        // and is left untouched.
        if (_pc && D[38] == 0x29) Array.Copy(D, slot, D, 43, 11);                         // Bezeichnung auch im erweiterten BPB des Bootsektors
    }
}
