/*
 * Reads and edits an AmigaDOS floppy image held in the inherited byte array, working on 512-byte
 * blocks of big-endian longwords. The constructor checks the boot and root blocks, then allows
 * writing only if the allocation bitmap agrees with every block reachable from the root. Directory
 * entries hang in 72-slot hash tables whose chains Link keeps sorted by block number. Link and
 * Unlink also restamp the directory and the root. Files are stored as a header plus extension
 * blocks that list data pointers. Every changed header, bitmap or OFS data block is resealed so
 * its longwords sum to zero.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace RetroFluxer.Services;

/// <summary>AmigaDOS (OFS und FFS, auch International) auf einem ADF-Abbild.</summary>
public sealed class AmigaFs : DiskFs
{
    /// <summary>
    /// Day zero for the day, minute and tick counts that Stamp writes and Date reads.
    /// </summary>
    private static readonly DateTime Epoch = new(1978, 1, 1);

    /// <summary>
    /// _root is the middle block: 880 on a 1760-block image, 1760 on a 3520-block one.
    /// </summary>
    private readonly int _blocks, _root;
    private readonly bool _ffs, _intl;
    /// <summary>
    /// Starts at 0, which Ok rejects, so the first Alloc begins searching just after the root.
    /// </summary>
    private int _next;

    public AmigaFs(byte[] d) : base(d)
    {
        // Only images of at least 1802240 bytes (3520 × 512) count as high density. Anything
        // smaller must hold 1760 blocks or is rejected below.
        _blocks = d.Length >= 1802240 ? 3520 : 1760;
        _root = _blocks / 2;
        if (d.Length < _blocks * 512
            || d[0] != 'D' || d[1] != 'O' || d[2] != 'S' || d[3] > 5
            || L(_root, 0) != 2 || L(_root, 508) != 1            // Wurzelblock
            || L(_root, 12) != 72)                               // Hashtabelle mit 72 Einträgen
            throw new DiskFsException(Loc.Tr(
                "Die Diskette hat kein AmigaDOS-Dateisystem, z. B. weil das Spiel einen eigenen Lader benutzt."));
        // Bit 0 of the flags byte selects FFS. Values from 2 upward turn on international folding
        // in Up, so 3 means international FFS.
        _ffs = (d[3] & 1) != 0;
        _intl = d[3] >= 2;
        if (d[3] >= 4)
        {
            ReadOnly = Loc.Tr("Disketten mit Verzeichnis-Cache (DOS\\4, DOS\\5) lassen sich nur lesen.");
            return;
        }
        // Geändert wird nur, wenn Bitmap und Verzeichnisbaum zueinander passen.
        if (L(_root, 312) != 0xFFFFFFFF         // Bitmap-Markierung
            || !Ok(Bitmap) || !SumOk(Bitmap))
        {
            ReadOnly = Loc.Tr("Die Blockbelegung der Diskette ist ungültig. Dateien lassen sich nur herausholen.");
            return;
        }
        var used = Used();
        if (used is null)
        {
            ReadOnly = Loc.Tr("Das Dateisystem ist beschädigt. Dateien lassen sich nur herausholen.");
            return;
        }
        // A reachable block marked free could be handed out again by Alloc, so writing is refused.
        if (used.Any(IsFree))
            ReadOnly = Loc.Tr("Belegte Blöcke sind als frei markiert. Dateien lassen sich nur herausholen.");
    }

    public override string Title => Name(_root);
    public override string System => "amiga";
    public override int Root => _root;
    public override bool HasFolders => true;
    public override int MaxName => 30;
    /// <summary>
    /// OFS data blocks give up 24 bytes to their own header, leaving 488 payload bytes.
    /// </summary>
    private int PerBlock => _ffs ? 512 : 488;
    private int Bitmap => (int)L(_root, 316);

    public override (long Free, long Total) Space
    {
        get
        {
            // Blocks 0 and 1 are not counted. Free stays 0 when the bitmap pointer is out of
            // range. For example, an 1760-block FFS disk reports a total of 1756 × 512 bytes.
            long free = 0;
            if (Ok(Bitmap))
                for (int b = 2; b < _blocks; b++) if (IsFree(b)) free++;
            return (free * PerBlock, (_blocks - 4L) * PerBlock);
        }
    }

    // --- alles auf der Diskette ist Motorola-Bigendian ---

    private uint L(int blk, int o) { o += blk * 512; return (uint)D[o] << 24 | (uint)D[o + 1] << 16 | (uint)D[o + 2] << 8 | D[o + 3]; }
    private void P(int blk, int o, uint v) { o += blk * 512; D[o] = (byte)(v >> 24); D[o + 1] = (byte)(v >> 16); D[o + 2] = (byte)(v >> 8); D[o + 3] = (byte)v; }
    private bool Ok(int b) => b >= 2 && b < _blocks;
    private uint Sum(int blk) { uint s = 0; for (int o = 0; o < 512; o += 4) s += L(blk, o); return s; }
    private bool SumOk(int blk) => Sum(blk) == 0;
    /// <summary>
    /// The checksum field is zeroed first so it drops out of the sum. Storing the negated sum then
    /// makes the whole block sum to 0, as SumOk expects. Headers keep this field at offset 20, the
    /// bitmap block at 0.
    /// </summary>
    private void Seal(int blk, int at = 20) { P(blk, at, 0); P(blk, at, (uint)-(int)Sum(blk)); }

    /// <summary>
    /// A length byte at offset 432 is followed by the Latin-1 characters; the length is clamped to
    /// 30.
    /// </summary>
    private string Name(int blk) => Encoding.Latin1.GetString(D, blk * 512 + 433, Math.Min((int)D[blk * 512 + 432], 30));
    private void SetName(int blk, string name)
    {
        // Clears the length byte and the next 31 bytes so no characters of a longer old name
        // remain.
        Array.Clear(D, blk * 512 + 432, 32);
        D[blk * 512 + 432] = (byte)name.Length;
        Encoding.Latin1.GetBytes(name).CopyTo(D, blk * 512 + 433);
    }
    private void Stamp(int blk, int o)
    {
        // For example, 3 h 5 min 7 s after midnight gives 185 minutes and 350 ticks at 50 per
        // second.
        var d = DateTime.Now - Epoch;
        P(blk, o, (uint)d.Days);
        P(blk, o + 4, (uint)(d.Hours * 60 + d.Minutes));
        P(blk, o + 8, (uint)(d.Seconds * 50));
    }
    private DateTime? Date(int blk)
    {
        uint days = L(blk, 420), min = L(blk, 424), tk = L(blk, 428);
        // Zero or over 40000 days, 1440 or more minutes, or 3000 or more ticks yield null. Integer
        // division by 50 drops fractions of a second.
        return days is <= 40000 and > 0 && min < 1440 && tk < 3000
            ? Epoch.AddDays(days).AddMinutes(min).AddSeconds(tk / 50) : null;
    }

    // --- Belegung: ein Bit je Block ab Diskblock 2 ---

    private bool IsFree(int b) => (L(Bitmap, 4 + (b - 2) / 32 * 4) & (1 << (b - 2) % 32)) != 0;
    /// <summary>
    /// A set bit means free. Block b is bit (b - 2) % 32 of the bitmap longword at 4 + (b - 2) / 32
    /// * 4, so block 880 is bit 14 at offset 112.
    /// </summary>
    private void Mark(int b, bool free)
    {
        int o = 4 + (b - 2) / 32 * 4;
        uint v = L(Bitmap, o), m = 1u << (b - 2) % 32;
        P(Bitmap, o, free ? v | m : v & ~m);
        Seal(Bitmap, 0);
    }
    private int Alloc()
    {
        // Searches round-robin over blocks 2 to _blocks - 1 from _next. With 1760 blocks and _next
        // 881, it tries 881 to 1759, then 2 to 880.
        if (!Ok(_next)) _next = _root + 1;
        for (int i = 0; i < _blocks - 2; i++)
        {
            int b = 2 + (_next - 2 + i) % (_blocks - 2);
            if (!IsFree(b)) continue;
            Mark(b, false);
            // The block is zeroed so pointers and a checksum from an earlier use don't survive.
            Array.Clear(D, b * 512, 512);
            _next = b + 1;
            return b;
        }
        // Throwing here lets Change restore the image from its backup.
        throw Full();
    }

    // Alle belegten Blöcke, vom Wurzelblock aus gesammelt; null, wenn der Baum nicht stimmt.
    private HashSet<int> Used()
    {
        var used = new HashSet<int> { _root, Bitmap };
        var dirs = new Stack<int>();
        dirs.Push(_root);
        while (dirs.Count > 0)
        {
            int dir = dirs.Pop();
            for (int s = 0; s < 72; s++)
                for (int b = (int)L(dir, 24 + s * 4); b != 0; b = (int)L(b, 496))
                {
                    // A pointer out of range, a block reached twice (which also ends cycles), a
                    // non-header type or a bad checksum marks the whole tree as broken.
                    if (!Ok(b) || !used.Add(b) || L(b, 0) != 2 || !SumOk(b)) return null;
                    int type = (int)L(b, 508);
                    if (type == 2) dirs.Push(b);
                    else if (type == -3)
                    {
                        var (data, extra) = Blocks(b);
                        // The pointer count must equal the size rounded up to whole blocks; 1000
                        // bytes on OFS need 3.
                        if (data.Count != ((long)L(b, 324) + PerBlock - 1) / PerBlock) return null;
                        foreach (int x in data.Concat(extra))
                            if (!Ok(x) || !used.Add(x)) return null;
                    }
                }
        }
        return used;
    }

    // Datenblöcke einer Datei aus Kopf und Erweiterungsblöcken, dazu die Erweiterungsblöcke.
    private (List<int> Data, List<int> Extra) Blocks(int head)
    {
        var data = new List<int>();
        var extra = new List<int>();
        // need stops collection after the last data block. A size claiming more blocks than the
        // disk has yields empty lists, which Used and Read then reject.
        long need = ((long)L(head, 324) + PerBlock - 1) / PerBlock;
        if (need > _blocks) return (data, extra);
        int blk = head;
        while (true)
        {
            // Pointer tables fill from slot 71 (offset 308) downward, so reading stops at the
            // first zero.
            for (int i = 71; i >= 0 && data.Count < need; i--)
            {
                int b = (int)L(blk, 24 + i * 4);
                if (b == 0) break;
                data.Add(b);
            }
            blk = (int)L(blk, 504);
            // The chain through offset 504 ends on a bad pointer, a repeated block or after 61
            // extension blocks.
            if (!Ok(blk) || extra.Contains(blk) || extra.Count > 60) break;
            extra.Add(blk);
        }
        return (data, extra);
    }

    public override List<FsEntry> List(int folder)
    {
        var r = new List<FsEntry>();
        var seen = new HashSet<int>();
        for (int s = 0; s < 72; s++)
        {
            int b = (int)L(folder, 24 + s * 4);
            // seen stops cycles. A non-header block quietly ends the chain.
            while (Ok(b) && seen.Add(b) && L(b, 0) == 2)
            {
                int type = (int)L(b, 508);
                // Files are locked when the longword at 472 is nonzero. A folder's Folder key is
                // its own block. Any other secondary type is listed as a locked link of size 0.
                r.Add(type == -3
                    ? new(Name(b), false, L(b, 324), Name(b).EndsWith(".info", StringComparison.OrdinalIgnoreCase) ? "Symbol" : "Datei", Date(b), b, 0, L(b, 472) != 0)
                    : type == 2
                    ? new(Name(b), true, -1, "Schublade", Date(b), b, b)
                    : new(Name(b), false, 0, "Verknüpfung", Date(b), b, 0, true));
                b = (int)L(b, 496);
            }
        }
        return r.OrderBy(e => !e.IsDir).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public override byte[] Read(FsEntry e)
    {
        long size = L(e.Key, 324);
        var (data, extra) = Blocks(e.Key);
        // Non-files, sizes beyond the image, too few pointers or out-of-range pointers are refused
        // before copying.
        if (size > D.Length || L(e.Key, 508) != unchecked((uint)-3) || (long)data.Count * PerBlock < size
            || data.Any(b => !Ok(b)))
            throw new DiskFsException(Loc.TrF($"„{e.Name}“ ist beschädigt."));
        var r = new byte[size];
        for (int i = 0; i < data.Count; i++)
        {
            // OFS-Datenblöcke tragen einen eigenen Kopf mit Typ und Prüfsumme.
            if (!_ffs && (L(data[i], 0) != 8 || !SumOk(data[i])))
                throw new DiskFsException(Loc.TrF($"„{e.Name}“ ist beschädigt."));
            // The last block gives only the remainder; 1000 bytes on OFS copy 488, 488 and 24.
            Array.Copy(D, data[i] * 512 + (_ffs ? 0 : 24), r, i * PerBlock, Math.Min(PerBlock, size - (long)i * PerBlock));
        }
        return r;
    }

    public override string FixName(string name, bool folder = false)
    {
        // Characters Latin-1 can't hold, control characters, 127 to 159, slash and colon become
        // '_'.
        string n = new(name.Select(c => c == '/' || c == ':' || c < ' ' || c is >= (char)127 and < (char)160 || c > (char)255 ? '_' : c).ToArray());
        if (n.Length <= 30) return n.Length == 0 ? "_" : n;
        // When a name is over 30 characters, an extension of 2 to 7 characters including the dot
        // survives. A 35-character name ending in .info keeps its first 25 characters plus .info.
        string ext = Path.GetExtension(n);
        // Kurze Erweiterungen bleiben beim Kürzen erhalten.
        return ext.Length > 1 && ext.Length < 8 ? n[..(30 - ext.Length)] + ext : n[..30];
    }

    // --- Namen: Basic-Latin-Großbuchstabe, bei International auch die Häkchen, ß bleibt ---

    private char Up(char c) =>
        c is >= 'a' and <= 'z' || (_intl && c is >= 'à' and <= 'þ' and not '÷')
            ? (char)(c - 32) : c;
    /// <summary>
    /// Both sides go through Up, the folding Slot hashes with. Under it, ß and ÷ stay unchanged.
    /// </summary>
    protected override bool Same(string a, string b) =>
        a.Length == b.Length && a.Zip(b).All(p => Up(p.First) == Up(p.Second));

    private int Slot(string name)
    {
        // For example, "A" gives 1 × 13 + 65 = 78 and 78 % 72 = 6, which is byte offset 48 of the
        // directory block.
        uint h = (uint)name.Length;
        foreach (char c in name) h = (h * 13 + Up(c)) & 2047;
        return 24 + (int)(h % 72) * 4;
    }

    // --- Hashkette: nach Blocknummer aufsteigend sortiert ---

    private void Link(int dir, int blk)
    {
        // Stops at the first link that is empty or not below blk, keeping the chain ascending.
        // After the first step, slot becomes 496, the chain field of a header.
        int prev = dir, slot = Slot(Name(blk));
        while (true)
        {
            int n = (int)L(prev, slot);
            if (n == 0 || n >= blk) break;
            prev = n; slot = 496;
        }
        // The new block takes prev's old successor before prev points to it. The reverse order
        // would cut off the rest of the chain.
        P(blk, 496, L(prev, slot));
        P(blk, 500, (uint)dir);                 // Rückzeiger
        Seal(blk, 20);
        P(prev, slot, (uint)blk);
        Seal(prev, 20);
        Touch(dir);
    }

    private void Unlink(int dir, int blk)
    {
        // Hashes the name currently stored, so a block must be unlinked before its name changes.
        int prev = dir, slot = Slot(Name(blk)), n = 0;
        for (int next; (next = (int)L(prev, slot)) != blk; prev = next, slot = 496)
            if (!Ok(next) || n++ > _blocks) throw new DiskFsException(Loc.Tr("Das Dateisystem im Abbild ist beschädigt."));
        P(prev, slot, L(blk, 496));
        Seal(prev, 20);
        // Clearing the chain field matters when DoRename relinks the same block.
        P(blk, 496, 0);
        Seal(blk, 20);
        Touch(dir);
    }

    private void Touch(int dir)
    {
        Stamp(dir, 420); Seal(dir, 20);
        Stamp(_root, 472); Seal(_root, 20);     // letzte Änderung im Wurzelblock
    }

    // --- Köpfe ---

    private int NewHeader(string name, int type)
    {
        // Alloc has already zeroed the block. Callers seal the header after filling in the rest.
        int b = Alloc();
        P(b, 0, 2);
        P(b, 4, (uint)b);
        P(b, 508, (uint)type);
        Stamp(b, 420);
        SetName(b, name);
        return b;
    }

    protected override void DoAdd(int folder, string name, byte[] data, string type)
    {
        int head = NewHeader(name, -3);
        int ext = head, prevData = 0;
        // Empty data needs no data blocks and leaves only the header.
        int need = (data.Length + PerBlock - 1) / PerBlock;
        P(head, 324, (uint)data.Length);
        for (int i = 0; i < need; i++)
        {
            // The header holds the first 72 pointers. Each further 72 go into a new extension
            // block that is chained through offset 504 and points back to the header at 500. For
            // example, 100 blocks put 72 in the header and 28 in one extension.
            if (i > 0 && i % 72 == 0)           // Datei-Erweiterungsblock für die nächsten 72 Datenblöcke
            {
                int e = Alloc();
                P(e, 0, 0x10); P(e, 4, (uint)e); P(e, 500, (uint)head); P(e, 508, unchecked((uint)-3));
                P(ext, 504, (uint)e); Seal(ext, 20);
                ext = e;
            }
            int dat = Alloc();
            int n = Math.Min(PerBlock, data.Length - i * PerBlock);
            // Slots fill downward to match Blocks. Offset 8 counts the pointers in the current
            // table.
            P(ext, 24 + (71 - i % 72) * 4, (uint)dat);
            P(ext, 8, (uint)(i % 72 + 1));
            if (i == 0) P(head, 16, (uint)dat);
            Array.Copy(data, i * PerBlock, D, dat * 512 + (_ffs ? 0 : 24), n);
            if (!_ffs)
            {
                // Each OFS data block records its header, a 1-based sequence number and its byte
                // count. The previous data block links to it through offset 16.
                P(dat, 0, 8); P(dat, 4, (uint)head); P(dat, 8, (uint)(i + 1)); P(dat, 12, (uint)n);
                Seal(dat, 20);
                if (prevData != 0) { P(prevData, 16, (uint)dat); Seal(prevData, 20); }
                prevData = dat;
            }
        }
        // The last table and the header are sealed only once all their pointers are written.
        Seal(ext, 20);
        Seal(head, 20);
        Link(folder, head);
    }

    protected override int DoMakeDir(int folder, string name)
    {
        int head = NewHeader(name, 2);
        Link(folder, head);
        return head;
    }

    protected override void DoDelete(int folder, FsEntry e)
    {
        // Unlinking comes first, while the name still gives the hash slot. A folder only frees its
        // header, because DeleteTree has emptied it beforehand.
        Unlink(folder, e.Key);
        if (!e.IsDir)
        {
            var (data, extra) = Blocks(e.Key);
            foreach (int b in data.Concat(extra)) Mark(b, true);
        }
        Mark(e.Key, true);
    }

    protected override void DoRename(int folder, FsEntry e, string name)
    {
        // Unlink needs the old name's slot and Link the new one, so SetName must come between
        // them.
        Unlink(folder, e.Key);
        SetName(e.Key, name);
        Link(folder, e.Key);
    }

    /// <summary>
    /// The title is adjusted with FixName rather than rejected.
    /// </summary>
    protected override void DoTitle(string name) { SetName(_root, FixName(name)); Stamp(_root, 472); Seal(_root, 20); }
}
