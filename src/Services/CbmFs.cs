/*
 * Reads and edits Commodore disk images held in the byte array D, choosing the 1541, 1571 or 1581
 * geometry from the drive number. Directory entries are 32-byte slots in a chain of directory
 * sectors. File data is a sector chain in which each block's first two bytes link to the next
 * track and sector, and track 0 marks the last block. Free sectors are bits in per-track bitmaps
 * located by MapOff. Alloc, Mark and UsedBy work together so that a new file avoids sectors
 * claimed by any chain even where the bitmap says free. DoAdd, DoDelete, DoRename, DoMove and
 * DoTitle change D in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RetroFluxer.Services;

/// <summary>Commodore-Dateisystem für Abbilder von 1541, 1571 und 1581. Das Verzeichnis liegt in
/// Spur 18 bzw. 40, Dateien werden als Sektorkette gelesen und geschrieben.</summary>
public sealed class CbmFs : DiskFs
{
    private readonly int _drive;
    private readonly int _tracks, _dirT;
    private readonly bool _geos;
    private static readonly string[] Types = ["DEL", "SEQ", "PRG", "USR", "REL", "CBM"];

    public CbmFs(byte[] d, int drive) : base(d)
    {
        _drive = drive;
        // Minimum image length per drive; any drive number other than 1581 or 1571 is handled as a
        // 1541.
        var need = drive == 1581 ? 819200 : drive == 1571 ? 349696 : 174848;
        if (d.Length < need)
            throw new DiskFsException(Loc.Tr("Das Abbild ist zu klein."));
        // A 1541 image counts as 40 tracks once it reaches 196608 bytes, otherwise 35; for
        // example, 174848 bytes gives 35.
        _tracks = drive == 1581 ? 80 : drive == 1571 ? 70 : (d.Length >= 196608 ? 40 : 35);
        _dirT = drive == 1581 ? 40 : 18;
        var root = Off(_dirT, 0);
        // The header sector's first byte must link back to the directory track, and that link must
        // name a valid sector.
        if (d[root] != _dirT || !In(d[root], d[root + 1]))
            throw new DiskFsException(Loc.Tr("Die Diskette hat kein Commodore-Verzeichnis."));
        // The four ASCII bytes at 0xAD of the header decide whether Geos can recognise GEOS
        // entries at all.
        _geos = Encoding.ASCII.GetString(d, root + 0xAD, 4) == "GEOS";
        if (DirBlocks() == null)
            ReadOnly = Loc.Tr("Das Verzeichnis ist beschädigt. Dateien lassen sich nur herausholen.");
    }

    public override string System => "c64";
    public override int Root => 0;
    public override bool HasFolders => false;
    public override bool CanMove => true;
    public override int MaxName => 16;
    private int TitleOff => Off(_dirT, 0) + (_drive == 1581 ? 4 : 0x90);
    public override string Title => ImageInspector.Petscii(D, TitleOff, 16, false).TrimEnd();

    // Geometrie: Sektoren pro Spur und Offsets im Abbild
    private int Spt(int t) => _drive == 1581 ? 40 : ImageInspector.D64Spt(t > 35 && _drive == 1571 ? t - 35 : t);
    private int Off(int t, int s) => _drive == 1581 ? ImageInspector.D81Offset(t, s)
        : _drive == 1571 ? ImageInspector.D71Offset(t, s) : ImageInspector.D64Offset(t, s);
    private bool In(int t, int s) => t >= 1 && t <= _tracks && s < Spt(t);

    /// <summary>Offset der Belegungsbits einer Spur, -1 wenn unbekannt.</summary>
    private int MapOff(int t)
    {
        // On a 1581, tracks 1-40 are described in sector 1 and tracks 41-80 in sector 2, 6 bytes
        // per track from 0x10 with the count byte first; track 3 gives Off(40,1)+0x11+12.
        if (_drive == 1581)
            return Off(40, t <= 40 ? 1 : 2) + 0x10 + 1 + (t - 1) % 40 * 6;
        // Four bytes per track from offset 4 with the count byte first, so track 1's bits start at
        // header+5; 1541 tracks 36-40 get -1 and so have no bitmap.
        if (t <= 35)
            // 1541 und die erste Seite einer 1571
            return Off(18, 0) + 4 * t + 1;
        // zweite Seite einer 1571: Belegungsbits in Spur 53
        return _drive == 1571 ? Off(53, 0) + (t - 36) * 3 : -1;
    }

    /// <summary>
    /// Side-two counts of a 1571 sit in the header from 0xDD, so track 36 uses 0xDD; otherwise the
    /// count is the byte just before the bitmap.
    /// </summary>
    private int CountOff(int t)
        => _drive == 1571 && t > 35 ? Off(18, 0) + 0xDD + (t - 36) : MapOff(t) - 1;

    /// <summary>
    /// A set bit means free, at bit s%8 of byte s/8; sector 10 is bit 2 of byte 1, and tracks
    /// without a bitmap read as used.
    /// </summary>
    private bool IsFree(int t, int s) { int o = MapOff(t); return o >= 0 && (D[o + s / 8] & (1 << (s % 8))) != 0; }

    /// <summary>Setzt das Belegungsbit eines Sektors und zählt die freien Sektoren der Spur neu.</summary>
    private void Mark(int t, int s, bool free)
    {
        int o = MapOff(t);
        if (o < 0)
            return;
        if (free)
            D[o + s / 8] |= (byte)(1 << s % 8);
        else
            D[o + s / 8] &= (byte)~(1 << s % 8);
        // Recounting the whole track keeps the count right even if the bit already had the
        // requested value.
        var cnt = Enumerable.Range(0, Spt(t)).Count(x => IsFree(t, x));
        D[CountOff(t)] = (byte)cnt;
    }

    /// <summary>
    /// Excludes the directory track, the 1571's track 53 that holds side-two bitmaps, and tracks
    /// without a bitmap.
    /// </summary>
    private bool DataTrack(int t)
        => t != _dirT && !(_drive == 1571 && t == 53) && MapOff(t) >= 0;

    public override (long Free, long Total) Space
    {
        get
        {
            long free = 0, cap = 0;
            for (int t = 1; t <= _tracks; t++)
                if (DataTrack(t))
                {
                    cap += Spt(t);
                    free += Enumerable.Range(0, Spt(t)).Count(s => IsFree(t, s));
                }
            // Each block carries 254 data bytes after its two link bytes; for example, 664 free
            // blocks report 168656 bytes.
            return (free * 254L, cap * 254L);
        }
    }

    private List<(int, int)>? DirBlocks()
    {
        var list = new List<(int, int)>();
        // The first directory sector is sector 3 on a 1581, after the header and both bitmap
        // sectors, and sector 1 elsewhere.
        int t = _dirT, s = _drive == 1581 ? 3 : 1;
        while (t != 0)
        {
            // Stops on an invalid link, a loop or more than 400 blocks; the reachable part is
            // returned only when ReadOnly is already set, otherwise null.
            if (!In(t, s) || list.Contains((t, s)) || list.Count > 400)
                return list.Count > 0 && ReadOnly != null ? list : null;
            list.Add((t, s));
            int o = Off(t, s);
            t = D[o]; s = D[o + 1];
        }
        return list;
    }

    private IEnumerable<int> Slots()
        => (DirBlocks() ?? []).SelectMany(b => Enumerable.Range(0, 8).Select(i => Off(b.Item1, b.Item2) + i * 32));

    private List<(int, int)> Chain(int t, int s, out bool ok)
    {
        var list = new List<(int, int)>();
        var seen = new HashSet<(int, int)>();
        while (t != 0)
        {
            // An invalid link or a repeated sector ends the walk with ok false, but the blocks
            // read so far are still returned.
            if (!In(t, s) || !seen.Add((t, s)))
            {
                ok = false;
                return list;
            }
            list.Add((t, s));
            int o = Off(t, s);
            t = D[o]; s = D[o + 1];
        }
        // A chain starting at track 0 is empty and also reports ok false.
        ok = list.Count > 0;
        return list;
    }

    /// <summary>GEOS-Datei erkennen: GEOS-Diskette, GEOS-Dateityp gesetzt, Typ SEQ, PRG oder USR
    /// und ein Verweis auf den Infoblock.</summary>
    private bool Geos(int e)
    {
        // Byte 24 is the GEOS file type and byte 21 the info block's track; only SEQ, PRG and USR
        // entries qualify.
        bool geos = _geos && D[e + 24] != 0;
        if (geos)
        {
            int t = D[e + 2] & 7;
            geos = t is >= 1 and <= 3;
        }
        return geos && D[e + 21] != 0;
    }

    public override List<FsEntry> List(int folder) => Slots()
        .Where(e => D[e + 2] != 0)
        .Select(e =>
        {
            int type = D[e + 2] & 7;
            var tname = type < Types.Length ? Types[type] : "?";
            bool geos = Geos(e);
            bool locked = geos || type >= 5 || (type == 4 && _drive == 1581);
            // Type text gets a '*' when bit 7 (closed) is clear and a '<' when bit 6 is set; for
            // example, 0xC2 gives "PRG<" and 0x01 gives "*SEQ". The size is the little-endian
            // block count at 30/31, and the key is the slot offset.
            return new FsEntry(ImageInspector.Petscii(D, e + 5, 16, true), false,
                D[e + 30] | D[e + 31] << 8, ((D[e + 2] & 0x80) == 0 ? "*" : "") + (geos ? "GEOS" : tname)
                + ((D[e + 2] & 0x40) != 0 ? "<" : ""), null, e, 0, locked);
        }).ToList();

    public override byte[] Read(FsEntry e)
    {
        int t = D[e.Key + 3], s = D[e.Key + 4];
        var ch = Chain(t, s, out bool ok);
        // Leere Datei oder gelöschter Eintrag mit zerstörter Kette liefert nichts
        if (t == 0 || (D[e.Key + 2] & 7) == 0 && !ok)
            return [];
        if (!ok)
            throw new DiskFsException(Loc.TrF($"„{e.Name}“ ist beschädigt."));
        var ms = new MemoryStream();
        foreach (var (a, b2) in ch)
        {
            int o = Off(a, b2);
            // In the last block, the second byte is the index of the last used byte, so 0x40
            // yields 63 bytes; Max guards against a zero byte.
            ms.Write(D, o + 2, D[o] == 0 ? Math.Max(D[o + 1] - 1, 0) : 254);
        }
        return ms.ToArray();
    }

    public override string HostName(FsEntry e)
    {
        // '*' and '<' are stripped first, so "*SEQ<" becomes ".seq"; GEOS, CBM and unknown types
        // fall back to ".prg".
        string b = DeletedFiles.Safe(e.Name.Trim()), ext = e.Type.Trim('*', '<');
        bool plain = ext is "SEQ" or "USR" or "REL" or "DEL";
        return b + "." + (plain ? ext.ToLowerInvariant() : "prg");
    }

    // ---- Namen ----
    private static char Petscii(char c)
    {
        // Lowercase letters are uppercased first, so they survive as capitals; 'ä' becomes 'A'.
        char u = char.ToUpperInvariant(c);
        return u switch
        {
            'Ä' => 'A', 'Ö' => 'O', 'Ü' => 'U', 'ß' or 'ẞ' => 'S', '_' => '-',
            '"' or '$' or '*' or ':' or ',' or '=' or '?' or '@' => '-',
            // Großbuchstaben, Ziffern, Satzzeichen und die PETSCII-Sonderzeichen bleiben, der Rest wird '-'
            _ => u is >= ' ' and <= 'Z' or '[' or ']' or '£' or '←' or '↑' ? u : '-'
        };
    }

    /// <summary>Bildet £, ↑ und ← auf ihre PETSCII-Codes ab, alle anderen Zeichen bleiben.</summary>
    private static byte Code(char c) => c switch { '£' => 0x5C, '↑' => 0x5E, '←' => 0x5F, _ => (byte)c };

    public override string FixName(string name, bool folder = false)
    {
        var clean = Trim(new string(name.Select(Petscii).ToArray()), 16).TrimEnd();
        // A name that cleans down to nothing becomes "-", so an entry never gets an empty name.
        return clean.Length > 0 ? clean : "-";
    }

    private void PutName(int o, string name)
    {
        // Names are padded to 16 bytes with 0xA0, the Commodore shifted-space filler.
        for (int i = 0; i < 16; i++)
            D[o + i] = i < name.Length ? Code(name[i]) : (byte)0xA0;
    }

    public (string Name, string Type, byte[] Data) Import(string file, byte[] data)
    {
        string ext = Path.GetExtension(file).ToLowerInvariant(), baseName = Path.GetFileNameWithoutExtension(file);
        // PC64-Dateien (P00, S00, U00): Kennung "C64File", Name ab Byte 8, Daten ab Byte 26
        if (data.Length >= 26 && Encoding.ASCII.GetString(data, 0, 7) == "C64File" && ext.Length == 4 && "psu".Contains(ext[1]))
        {
            var n = ImageInspector.Petscii(data, 8, 16, true).TrimEnd('·','\0');
            return (FixName(n), ext[1] == 's' ? "SEQ" : ext[1] == 'u' ? "USR" : "PRG", data[26..]);
        }
        return ext switch
        {
            ".prg" => (FixName(baseName), "PRG", data),
            ".seq" or ".txt" => (FixName(baseName), "SEQ", data),
            ".usr" => (FixName(baseName), "USR", data),
            _ => (FixName(Path.GetFileName(file)), "PRG", data)   // REL und alles andere bleibt PRG
        };
    }

    // ---- Belegung ----
    /// <summary>Belegt den nächsten freien Sektor: erst mit Versatz hinter dem letzten Block, dann
    /// auf den Nachbarspuren, sonst vom Verzeichnis aus nach außen.</summary>
    private (int, int) Alloc((int, int)? last, HashSet<(int, int)> used)
    {
        bool Free((int, int) c) => IsFree(c.Item1, c.Item2) && !used.Contains(c);

        // Interleave between consecutive blocks of a file: 10 on a 1541, 6 on a 1571, 1 on a 1581.
        int step = _drive == 1581 ? 1 : _drive == 1571 ? 6 : 10;
        (int, int)? a = null;
        if (last is (int lt, int ls))
        {
            int s = ls + step;
            // On wrapping, one extra step back is taken except on a 1581; on a 21-sector track,
            // last sector 17 gives 27, then 6, then 5.
            if (s >= Spt(lt) && (s -= Spt(lt)) > 0 && _drive != 1581) s--;
            a = First(lt, s);
            // The search moves away from the directory track, or from track 53 on side two, in the
            // direction the last block already lies.
            int home = _drive == 1571 && lt > 35 ? 53 : _dirT, dir = lt < home ? -1 : 1;
            // die Suche bleibt auf der Seite der 1571, auf der der letzte Block liegt
            int max = _drive == 1581 ? 80 : lt > 35 ? 70 : 35;
            for (int t = lt + dir; a == null && t >= (lt > 35 && _drive == 1571 ? 36 : 1) && t <= max; t += dir)
                if (DataTrack(t)) a = First(t, 0);
        }
        // sonst vom Verzeichnis aus abwechselnd nach innen und außen suchen
        foreach (int home in _drive == 1571 ? new[] { 18, 53 } : new[] { _dirT })
            for (int r = 1; a == null && r < 80; r++)
                foreach (int t in new[] { home - r, home + r })
                    if (a == null && t >= 1 && t <= _tracks && DataTrack(t)
                        && (_drive != 1571 || t <= 35 == (home == 18))) a = First(t, 0);
        var found = a ?? throw Full();
        // Clearing the bitmap bit makes later Alloc calls skip this block, even though the used
        // set is not updated.
        Mark(found.Item1, found.Item2, false);
        Fresh(found.Item1, found.Item2);
        return found;

        (int, int)? First(int t, int from)
        {
            int spt = Spt(t);
            for (int i = 0; i < spt; i++)
                if (Free((t, (from + i) % spt)))
                    return (t, (from + i) % spt);
            return null;
        }
    }

    private void Fresh(int t, int s)
    {
        int o = Off(t, s);
        // An image of 257 bytes per sector holds 256 data bytes per sector plus an error byte
        // table after all the data, so sectors is the sector count. Example: 683 × 257 = 175531.
        int sectors = D.Length / 257;
        // New sectors start zeroed, so a fresh directory sector has all slots empty and link track
        // 0.
        Array.Clear(D, o, 256);
        // Abbilder mit angehängten Fehlerbytes: den Eintrag des Sektors auf "kein Fehler" setzen
        if (D.Length % 257 == 0 && D.Length % 256 != 0)
            D[sectors * 256 + o / 256] = 1;
    }

    private HashSet<(int, int)> UsedBy(int except = -1)
    {
        // Verzeichnis, Kopf- und BAM-Sektoren, bei der 1571 dazu die ganze Spur 53
        var used = new HashSet<(int, int)>(DirBlocks()!);
        for (int s = 0; s < (_drive == 1581 ? 3 : 1); s++) used.Add((_dirT, s));
        if (_drive == 1571) for (int s = 0; s < Spt(53); s++) used.Add((53, s));
        foreach (int e in Slots().Where(e => D[e + 2] != 0 && e != except))
        {
            // Partitions are contiguous: the start is converted to a linear index at 40 sectors
            // per track, so track 3 sector 5 is 85, and size-many blocks are reserved.
            if (_drive == 1581 && (D[e + 2] & 7) == 5)    // Partition, zusammenhängend
            {
                int from = (D[e + 3] - 1) * 40 + D[e + 4];
                int count = D[e + 30] | D[e + 31] << 8;
                for (int i = from; i < from + count; i++) used.Add((i / 40 + 1, i % 40));
            }
            else
            {
                // The ok flag is ignored, so even a broken chain keeps the sectors it did reach.
                used.UnionWith(Chain(D[e + 3], D[e + 4], out _));
                if (Geos(e))
                {
                    used.Add((D[e + 21], D[e + 22]));
                    // VLIR-Datei: die Ketten aller Datensätze aus dem Indexblock
                    if (D[e + 23] == 1 && In(D[e + 3], D[e + 4]))
                    {
                        int v = Off(D[e + 3], D[e + 4]);
                        for (int i = 1; i < 128; i++)
                            if (D[v + i * 2] != 0) used.UnionWith(Chain(D[v + i * 2], D[v + i * 2 + 1], out _));
                    }
                }
                else if ((D[e + 2] & 7) == 4)              // REL: Kette der Seitensektoren
                    used.UnionWith(Chain(D[e + 21], D[e + 22], out _));
            }
        }
        return used;
    }

    protected override void DoAdd(int folder, string name, byte[] data, string type)
    {
        // An empty type means PRG; only indices 1-3 (SEQ, PRG, USR) are accepted.
        int ti = Array.IndexOf(Types, type.Length == 0 ? "PRG" : type);
        if (ti is < 1 or > 3)
            throw new DiskFsException(Loc.Tr("Dieser Dateityp wird nicht unterstützt."));
        // Empty data is stored as a single byte 13, so every file has at least one block.
        if (data.Length == 0) data = [13];
        var used = UsedBy();
        int e = Slots().Cast<int?>().FirstOrDefault(e => D[e!.Value + 2] == 0) ?? -1;
        if (e < 0)
        {
            // Neuer Block: bevorzugt ganz hinten am Verzeichnis anhängen
            var chain = DirBlocks()!;
            var (lt, ls) = chain[^1];
            // A new directory sector is searched from the last directory block plus 3 (plus 1 on a
            // 1581), wrapping within the directory track.
            int spt = Spt(_dirT), step = _drive == 1581 ? 1 : 3;
            int free = -1;
            for (int i = 0; i < spt && free < 0; i++)
            {
                int s = (ls + step + i) % spt;
                if (IsFree(_dirT, s) && !used.Contains((_dirT, s))) free = s;
            }
            if (free < 0) throw new DiskFsException(Loc.Tr("Das Verzeichnis der Diskette ist voll."));
            Mark(_dirT, free, false);
            Fresh(_dirT, free);
            // Fresh left the link track at 0, so the new sector ends the chain.
            D[Off(_dirT, free) + 1] = 0xFF;
            D[Off(lt, ls)] = (byte)_dirT;
            D[Off(lt, ls) + 1] = (byte)free;
            e = Off(_dirT, free);
        }
        // Blocks are ceil(length / 254); for example, 600 bytes need 3 blocks, and the last holds
        // 92 bytes with link byte 93.
        int nblocks = (data.Length + 253) / 254;
        (int, int)? last = null;
        // Bytes 0-1 are left alone because in the first slot of a sector they hold the directory
        // link.
        Array.Clear(D, e + 2, 30);
        for (int i = 0; i < nblocks; i++)
        {
            var blk = Alloc(last, used);
            if (last == null) { D[e + 3] = (byte)blk.Item1; D[e + 4] = (byte)blk.Item2; }
            else { D[Off(last.Value.Item1, last.Value.Item2)] = (byte)blk.Item1;
                   D[Off(last.Value.Item1, last.Value.Item2) + 1] = (byte)blk.Item2; }
            int o = Off(blk.Item1, blk.Item2);
            int len = Math.Min(254, data.Length - i * 254);
            Array.Copy(data, i * 254, D, o + 2, len);
            if (i == nblocks - 1) { D[o] = 0; D[o + 1] = (byte)(len + 1); }
            last = blk;
        }
        // Bit 7 marks the file as closed, so the list shows no '*'.
        D[e + 2] = (byte)(0x80 | ti);
        PutName(e + 5, name);
        D[e + 30] = (byte)nblocks; D[e + 31] = (byte)(nblocks >> 8);
    }

    protected override void DoDelete(int folder, FsEntry e)
    {
        int o = e.Key;
        // Sectors still claimed by other entries stay allocated, and only data-track sectors are
        // freed.
        var used = UsedBy(o);
        var chain = (D[o + 3] == 0 ? new List<(int, int)>() : Chain(D[o + 3], D[o + 4], out _)).ToList();
        if ((D[o + 2] & 7) == 4)
            chain.AddRange(Chain(D[o + 21], D[o + 22], out _));
        foreach (var (t, s) in chain)
            if (!used.Contains((t, s)) && DataTrack(t)) Mark(t, s, true);
        // Only the type byte is zeroed, which leaves the name and start link in the slot.
        D[o + 2] = 0;
    }

    /// <summary>
    /// Rename stores the name as given, while the title goes through FixName first.
    /// </summary>
    protected override void DoRename(int folder, FsEntry e, string name) => PutName(e.Key + 5, name);
    protected override void DoTitle(string name) => PutName(TitleOff, FixName(name));

    protected override void DoMove(FsEntry e, int by)
    {
        var slots = Slots().Where(x => D[x + 2] != 0).ToList();
        int i = slots.IndexOf(e.Key), j = i + by;
        // Moves that would leave the list of occupied slots are silently ignored.
        if (i < 0 || j < 0 || j >= slots.Count) return;
        // Only bytes 2-31 are swapped, so each slot keeps its own directory link bytes and keys
        // remain slot offsets.
        var a = D[(slots[i] + 2)..(slots[i] + 32)].ToArray();
        Array.Copy(D, slots[j] + 2, D, slots[i] + 2, 30);
        a.CopyTo(D, slots[j] + 2);
    }
}
