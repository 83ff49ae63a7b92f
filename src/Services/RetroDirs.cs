/*
 * Turns raw Atari 8-bit and Apple II disk images into a DiskContent with a title, summary, fact
 * pairs, free-space count and directory entries. Atari strips an optional ATR header, checks the
 * VTOC and first directory sector at fixed sector numbers, and then lists up to 64 directory
 * entries. Apple tries the declared sector order first and the other orders after it. For each
 * order it rearranges the image into one common layout, probes for DOS 3.3 and then ProDOS, and
 * hands off to the matching reader. When no filesystem is recognised, the result still carries an
 * explanatory title and note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RetroFluxer.Services;

/// <summary>
/// Liest das Inhaltsverzeichnis aus Ausleseabbildern von Atari-8-bit- und Apple-II-Disketten.
/// </summary>
public static class RetroDirs
{
    // ── Formathelfer ──

    private static int LE16(byte[] d, int o) => d[o] | d[o + 1] << 8;

    /// <summary>
    /// Chooses singular or plural by the count, e.g. N(1, "Datei", "Dateien") gives "1 Datei" and
    /// N(3, …) gives "3 Dateien".
    /// </summary>
    private static string N(int n, string one, string many) => $"{n} {(n == 1 ? one : many)}";

    /// <summary>ASCII-Teil einer Ausgabe; Nichtdruckbares wird zu „·“.</summary>
    private static string Ascii(byte[] d, int o, int len)
    {
        // Reading stops early at the end of the array, so a field cut off by a short buffer yields
        // a shorter string instead of throwing.
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < len && o + i < d.Length; i++)
        {
            // Masking drops the high bit, so 0xC1 becomes 0x41 and prints as 'A'.
            int c = d[o + i] & 0x7F;                     // Atari-DOS-Inverssinn auf 7 Bit
            sb.Append(c is >= 32 and < 127 ? (char)c : '·');
        }
        return sb.ToString();
    }

    // ─── Atari DOS 2.0/2.5 ──────────────────────────────────────────

    /// <param name="file">ATR (Kopf wird erkannt und übersprungen) oder Sektorabbild ohne Kopf.</param>
    public static DiskContent Atari(byte[] file)
    {
        // Sector numbers are 1-based here, so sector 360 starts at byte 359 × 128 = 45952.
        int Sec(int at) => (at - 1) * 128;

        // When Unwrap throws, the method returns early with only Kind, Title and Note set.
        var info = new DiskContent { Kind = "atari8" };
        byte[] d;
        try { d = AtrImage.Unwrap(file); }
        catch (Exception ex) { info.Title = "ATR nicht lesbar"; info.Note = ex.Message; return info; }

        // The sector count is rounded down, so trailing bytes short of a full 128-byte sector are
        // ignored.
        int sectors = d.Length / 128;
        info.Facts.Add(("Abbild", (AtrImage.IsAtr(file) ? "ATR" : "Sektorabbild")
            + $" · {sectors} Sektoren × 128 Byte"
            + (sectors >= 1040 ? " (Enhanced Density)" : sectors >= 720 ? " (Single Density)" : "")));
        // The second byte of the first sector is reported as the boot sector count, and 0 counts
        // as an empty boot area.
        int boot = d.Length > 1 ? d[1] : 0;

        // Erkennung: VTOC auf 360 mit gültiger Typ-Kennung; ohne sie gibt es ein leeres Verzeichnis.
        int vtoc = Sec(360);
        // Sec(369) is the byte offset just past sector 368, so the length test ensures that the
        // VTOC and all eight directory sectors can be indexed without running past the array.
        bool haveVtoc = d.Length >= Sec(369)
                        && d[vtoc] is 1 or 2
                        && LE16(d, vtoc + 1) is > 0 and <= 1040
                        && DirLooksValid(d, Sec(361));

        // Without a valid VTOC, the directory is never read, and only the boot information is
        // reported.
        if (!haveVtoc)
        {
            info.Title = "Kein Atari-DOS-Dateisystem";
            info.Summary = "Kein Verzeichnis";
            info.Facts.Add(("Bootsektor", boot > 0 ? $"vorhanden ({boot} Sektoren)" : "leer"));
            info.Note = "Auf Sektor 360 liegt kein DOS-Inhaltsverzeichnis (VTOC). Typisch für Spiele mit " +
                        "eigenem Lader (Boot-Diskette) – das Abbild kann trotzdem vollständig und korrekt sein.";
            return info;
        }

        // DOS 2.5 is assumed only when the image has at least 1040 sectors and the VTOC total
        // field reads 1010. Any other combination is treated as DOS 2.0S.
        bool dos25 = sectors >= 1040 && LE16(d, vtoc + 1) == 1010;

        // Freie Sektoren aus der VTOC; bei DOS 2.5 kommt der Zähler auf Sektor 1024 hinzu.
        int free = LE16(d, vtoc + 3);
        // The length guard keeps the second free counter from being read past the end of a
        // truncated image.
        if (dos25 && d.Length >= Sec(1025))
            free += LE16(d, Sec(1024) + 122);
        info.FreeBlocks = free;

        info.Facts.Add(("Dateisystem", dos25 ? "Atari DOS 2.5" : "Atari DOS 2.0S"));
        // Each sector holds 125 data bytes, so 707 free sectors give 707 × 125 / 1024 = 86 KB
        // after integer division.
        info.Facts.Add(("Frei", $"{free} Sektoren · {free * 125 / 1024:N0} KB"));

        // Verzeichnis, 64 Einträge in Sektoren 361–368, je Eintrag 16 Byte
        int files = 0, used = 0;
        bool hasDosSys = false;
        // Eight sectors of eight 16-byte entries give the 64 directory slots, and the goto leaves
        // both loops at the first never-used slot.
        for (int s = 361; s <= 368; s++)
        {
            for (int j = 0; j < 8; j++)
            {
                int e = Sec(s) + j * 16;
                byte flag = d[e];
                if (flag == 0) goto endOfDir;             // nie verwendeter Eintrag → Verzeichnisende
                if ((flag & 128) != 0) continue;          // gelöscht
                // An entry that is neither deleted nor marked in use by bit 6 is skipped rather
                // than listed.
                if ((flag & 64) == 0) continue;
                int count = LE16(d, e + 1);
                string name = Ascii(d, e + 5, 8).TrimEnd();
                string ext = Ascii(d, e + 13, 3).TrimEnd();
                string full = ext.Length > 0 ? name + "." + ext : name;
                if (full.Equals("DOS.SYS", StringComparison.OrdinalIgnoreCase)) hasDosSys = true;

                string kind = ext.ToUpperInvariant() switch
                {
                    "COM" or "EXE" or "XEX" or "OBJ" or "SYS" or "BIN" => "Programm",
                    "BAS" => "BASIC",
                    _ => "Datei",
                };
                // Bit 5 of the flag byte marks a locked file.
                string meta = kind + ((flag & 32) != 0 ? " · gesperrt" : "");
                // The size is the sector count × 125, so a 10-sector file is listed as 1250 bytes.
                info.Entries.Add(new DirEntry(full, meta, count * 125L));
                files++; used += count;
            }
        }
        // Statements after the directory loop run whether it ended at an empty slot or after all
        // 64 entries.
        endOfDir:

        info.Facts.Add(("Start", hasDosSys ? "startfähig (DOS.SYS)"
            : boot > 0 && d.Skip(3).Take(125).Any(b => b != 0) ? "Bootsektor vorhanden" : "Datendiskette"));

        // Title and Summary are set only after the directory loop, so every listed entry is
        // already counted in files and used.
        info.Title = dos25 ? "Atari DOS 2.5" : "Atari DOS 2.0S";
        // The summary reports sectors used by listed files and free sectors from the VTOC; these
        // two numbers need not add up to the disk size.
        info.Summary = $"{N(files, "Datei", "Dateien")} · {used} Sektoren belegt · {free} frei";
        return info;
    }

    /// <summary>Plausibilitätsprüfung, bevor aus zufälligen Daten eine Absurdität wird.</summary>
    private static bool DirLooksValid(byte[] d, int o)
    {
        // Only the eight entries of the first directory sector are checked, and reaching an unused
        // slot accepts the directory.
        for (int j = 0; j < 8; j++)
        {
            byte flag = d[o + j * 16];
            if (flag == 0) return true;
            if ((flag & 128) == 0)
            {
                // Any slot that is not deleted must have bit 6 set, or the whole directory is
                // rejected.
                if ((flag & 64) == 0) return false;       // nicht gelöscht, kein Datensatz → Unsinn
                int c = LE16(d, o + j * 16 + 3);
                if (c > 1040 || c == 0) return false;     // Startsektor nicht plausibel
            }
        }
        return true;
    }

    // ─── Apple II: DOS 3.3 und ProDOS ───────────────────────────────

    // Je 256-Byte-Block eines 16-Sektor-Abbilds – der Unterschied liegt allein in der
    // Sektorreihenfolge.
    private static readonly int[] PoToDo = [0, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1, 15];
    private static readonly int[] DosSkew = [0, 13, 11, 9, 7, 5, 3, 1, 14, 12, 10, 8, 6, 4, 2, 15];
    /// <summary>
    /// Block pairs these two tables by index: entry j of each gives the low and high 256-byte half
    /// of the j-th 512-byte block on a track.
    /// </summary>
    private static readonly int[] BlkLo = [0, 13, 11, 9, 7, 5, 3, 1];
    private static readonly int[] BlkHi = [14, 12, 10, 8, 6, 4, 2, 15];

    /// <summary>
    /// Any order string other than "do" or "po" takes the IndexOf path. Bytes past the last whole
    /// 4096-byte track are left zero in the copy.
    /// </summary>
    private static byte[] ToDosOrder(byte[] d, string order)
    {
        // The "do" order returns the input array itself, so callers must not modify the result.
        if (order == "do") return d;
        var o = new byte[d.Length];
        // A 143360-byte image gives 143360 / 4096 = 35 tracks of 16 sectors.
        for (int t = 0; t < d.Length / 4096; t++)
            for (int p = 0; p < 16; p++)
            {
                int from = order == "po" ? PoToDo[p] : Array.IndexOf(DosSkew, p);
                Array.Copy(d, (t * 16 + p) * 256, o, (t * 16 + from) * 256, 256);
            }
        return o;
    }

    /// <summary>
    /// Maps track and sector to a byte offset, e.g. TS(17, 0) = 17 × 16 × 256 = 69632.
    /// </summary>
    private static int TS(int t, int s) => (t * 16 + s) * 256;

    /// <summary>Logischer 512-Byte-Block b (0–279) aus DOS-Ordnung.</summary>
    private static byte[] Block(byte[] d, int b)
    {
        // When the block lies beyond the image, the array stays all zeros, which makes the later
        // ProDOS checks fail instead of throwing.
        var o = new byte[512];
        // Eight 512-byte blocks fill one 16-sector track, so block 5 lies on track 0 and uses
        // index 5 of BlkLo and BlkHi.
        int t = b / 8, j = b % 8;
        if (TS(t, BlkHi[j]) + 256 > d.Length) return o;
        Array.Copy(d, TS(t, BlkLo[j]), o, 0, 256);
        Array.Copy(d, TS(t, BlkHi[j]), o, 256, 256);
        return o;
    }

    /// <summary>
    /// The VTOC is expected at track 17, sector 0, and the length test guarantees that whole track
    /// is present.
    /// </summary>
    private static bool IsDos33(byte[] d)
    {
        int vtoc = TS(17, 0);
        return d.Length >= TS(18, 0)
            && d[vtoc + 1] == 17 && d[vtoc + 52] == 35 && d[vtoc + 53] == 16;   // Katalogspur 17, 16 Sektoren/Spur
    }

    /// <summary>
    /// These checks follow the ProDOS volume directory header: previous-block link 0, storage type
    /// $F, entry length 39 and 13 entries per block.
    /// </summary>
    private static bool IsProDos(byte[] d)
    {
        byte[] b2 = Block(d, 2);
        return LE16(b2, 0) == 0 && (b2[4] >> 4) == 0xF && b2[35] == 39 && b2[36] == 13;
    }

    /// <summary>
    /// Images shorter than 143360 bytes are rejected before any order is tried. Longer images are
    /// processed, but only whole tracks are rearranged.
    /// </summary>
    public static DiskContent Apple(byte[] file, string declared)
    {
        string OrderText(string o) => o switch
        {
            "po" => "ProDOS-Reihenfolge",
            "phys" => "Spurreihenfolge",
            _ => "DOS-Reihenfolge",
        };

        var info = new DiskContent { Kind = "apple2" };
        if (file.Length < 143360)
        {
            info.Title = "Abbild zu klein";
            info.Note = $"Ein Apple-II-Abbild hat 143.360 Byte, diese Datei {file.Length:N0} Byte.";
            return info;
        }

        // Reihenfolge raten: erst die angegebene, dann die übrigen.
        foreach (var order in new[] { declared }.Concat(new[] { "do", "po", "phys" }.Where(o => o != declared)))
        {
            byte[] d = ToDosOrder(file, order);
            // DOS 3.3 is tested before ProDOS, so an image matching both is read as DOS 3.3. The
            // flag notes when the matching order differs from the declared one.
            if (IsDos33(d)) return Dos33(d, info, OrderText(order), order != declared);
            if (IsProDos(d)) return ProDos(d, info, OrderText(order), order != declared);
        }

        info.Title = "Kein DOS-3.3- oder ProDOS-Dateisystem";
        info.Summary = "Kein Verzeichnis";
        // The failure report names the declared order, because no order matched.
        info.Facts.Add(("Abbild", "140 KB · " + OrderText(declared)));
        info.Note = "Weder auf Spur 17 (DOS 3.3) noch in Block 2 (ProDOS) liegt ein Inhaltsverzeichnis. " +
                    "Typisch für Spiele mit eigenem Lader oder Kopierschutz – das Abbild kann trotzdem " +
                    "vollständig und korrekt sein.";
        return info;
    }

    private static DiskContent Dos33(byte[] d, DiskContent info, string order, bool otherOrder)
    {
        int vtoc = TS(17, 0);
        // The byte at VTOC offset 6 is shown as the volume number in the facts and the title.
        int volume = d[vtoc + 6];

        // Freie Sektoren: Bitmaske je Spur – gesetztes Bit = frei.
        // 35 Spuren × 4 Bytes ab VTOC+56; gezählt werden die ersten beiden je Spur.
        int free = 0;
        // Two bitmap bytes per track give 16 bits, so a completely free track with bytes 0xFF and
        // 0xFF adds 16.
        for (int t = 0; t < 35; t++)
            for (int k = 0; k < 2; k++)
                free += System.Numerics.BitOperations.PopCount(d[vtoc + 56 + t * 4 + k]);

        // VTOC bytes 60 and 61 are the first bitmap bytes of track 1, since 56 + 1 × 4 = 60. The
        // disk counts as bootable when they are not both all-free and the first byte of track 0,
        // sector 0 is 0x01.
        bool bootable = (d[vtoc + 60] != 0xFF || d[vtoc + 61] != 0xFF) && d[TS(0, 0)] == 0x01;
        info.FreeBlocks = free;
        info.Facts.Add(("Abbild", "140 KB · " + order + (otherOrder ? " (anders als die Endung)" : "")));
        info.Facts.Add(("Dateisystem", $"Apple DOS 3.{d[vtoc + 3]}"));
        info.Facts.Add(("Volume", volume.ToString("000")));
        info.Facts.Add(("Frei", $"{free} Sektoren · {free * 256 / 1024:N0} KB"));
        info.Facts.Add(("Start", bootable ? "startfähig (DOS auf Spur 0–2)" : "Datendiskette"));

        int track = d[vtoc + 1], sect = d[vtoc + 2];
        int guard = 0, files = 0, used = 0;
        var seen = new HashSet<(int, int)>();
        // The catalog chain stops when the track leaves the range 1–34, the sector reaches 16, 32
        // sectors have been read, or a sector repeats, so a looping chain cannot run forever.
        while (track > 0 && track < 35 && sect < 16 && guard++ < 32 && seen.Add((track, sect)))
        {
            int o = TS(track, sect);
            for (int j = 0; j < 7; j++)
            {
                // Each catalog sector holds seven 35-byte entries starting at offset 0x0B.
                int e = o + 0x0B + j * 35;
                byte first = d[e];
                if (first == 0) goto done;
                if (first == 0xFF) continue;              // gelöscht
                byte ft = (byte)(d[e + 2] & 0x7F);
                int locked = (d[e + 2] & 0x80) != 0 ? 1 : 0;
                int secs = LE16(d, e + 0x21);
                string kind = ft switch
                {
                    0x00 => "Text", 0x01 => "Integer BASIC", 0x02 => "Applesoft BASIC",
                    0x04 => "Binär", 0x08 => "S-Datei", 0x10 => "Relativ", 0x20 => "A-Datei", 0x40 => "B-Datei",
                    _ => $"Typ ${ft:X2}",
                };
                string meta = kind + (locked != 0 ? " · gesperrt" : "");
                // One sector is subtracted from the count for the listed size, e.g. 10 sectors
                // give 9 × 256 = 2304 bytes, and a count of 0 is clamped to 0 bytes.
                info.Entries.Add(new DirEntry(Ascii(d, e + 3, 30).TrimEnd(), meta, Math.Max(0, secs - 1) * 256L));
                files++; used += secs;
            }
            // Bytes 1 and 2 of the current catalog sector hold the link to the next one.
            track = d[o + 1]; sect = d[o + 2];
        }
        done:

        info.Title = $"DOS 3.3 · Volume {volume:000}";
        info.Summary = $"{N(files, "Datei", "Dateien")} · {used} Sektoren belegt · {free} frei";
        return info;
    }

    /// <summary>
    /// Volume size, file lengths and types come from the directory entries. The free count comes
    /// from the bitmap blocks that the header points to.
    /// </summary>
    private static DiskContent ProDos(byte[] d, DiskContent info, string order, bool otherOrder)
    {
        byte[] h = Block(d, 2);                           // Volume-Verzeichnis-Kopf
        // Only the low four bits of byte 4 give the name length, so at most 15 characters are
        // read.
        string volume = Ascii(h, 5, h[4] & 15);
        int bitmapBlk = LE16(h, 39);
        int totalBlocks = LE16(h, 41);
        int free = 0;
        // Each bitmap block covers 4096 blocks, and a bit that is set means free. For block 10 the
        // check reads byte 1 with mask 0x80 >> 2 = 0x20.
        if (totalBlocks is > 0 and <= 65535)
            for (int i = 0; i < totalBlocks; i++)
            {
                byte[] m = Block(d, bitmapBlk + i / 4096);
                int b = i % 4096;
                if ((m[b / 8] & 0x80 >> b % 8) != 0) free++;
            }

        info.FreeBlocks = free;
        info.DiskName = volume;
        info.Facts.Add(("Abbild", "140 KB · " + order + (otherOrder ? " (anders als die Endung)" : "")));
        info.Facts.Add(("Dateisystem", "ProDOS"));
        info.Facts.Add(("Frei", $"{free} Blöcke · {free / 2:N0} KB von {totalBlocks / 2:N0} KB"));

        byte[] b0 = Block(d, 0);
        // A first byte of 0x01 in block 0 is taken as a boot block.
        info.Facts.Add(("Start", b0[0] == 0x01 ? "Startblock vorhanden" : "Datendiskette"));
        int files = 0, dirs = 0;
        long bytes = 0;
        // The seen set is shared by the whole recursive walk, so no block is listed twice, even
        // across different folders.
        var seen = new HashSet<int>();

        void Walk(int key, int indent)
        {
            int b = key, guard = 0;
            // Following a directory chain stops outside blocks 1–279, after 64 blocks, or on a
            // block already visited.
            while (b is > 0 and < 280 && guard++ < 64 && seen.Add(b))
            {
                byte[] r = Block(d, b);
                for (int i = 0; i < 13; i++)          // 39er Einträge ab Byte 4
                {
                    // Entry 0 of a directory's first block is its header, not a file, so it is
                    // skipped.
                    if (b == key && i == 0) continue;
                    int o = 4 + i * 39;
                    int storage = r[o] >> 4, nameLen = r[o] & 0x0F;
                    if (storage == 0 || nameLen == 0) continue;
                    string name = Ascii(r, o + 1, nameLen);
                    byte ft = r[o + 16];
                    int keyBlk = LE16(r, o + 17);
                    // The file length is a 3-byte little-endian value, e.g. bytes 00 10 00 give
                    // 4096.
                    long len = r[o + 21] | (r[o + 22] << 8) | (r[o + 23] << 16);
                    if (storage == 0x0D)                  // Unterordner – nicht weiter als 8 Ebenen
                    {
                        dirs++;
                        info.Entries.Add(new DirEntry(name, "Ordner", -1L, indent));
                        // Recursion stops below depth 8 or after 2000 entries. The folder itself
                        // is still listed, but its contents are not.
                        if (indent < 8 && info.Entries.Count < 2000) Walk(keyBlk, indent + 1);
                        continue;
                    }
                    files++;
                    bytes += len;
                    string kind = ft switch
                    {
                        0x04 => "Text", 0x06 => "Binär", 0xFC => "Applesoft BASIC", 0xFA => "Integer BASIC",
                        0xFF => "System", 0xF0 => "Befehl", 0x19 or 0x1A or 0x1B => "AppleWorks",
                        _ => $"Typ ${ft:X2}",
                    };
                    info.Entries.Add(new DirEntry(name, kind, len, indent));
                }
                // Bytes 2 and 3 link to the next block of the same directory, and 0 ends the
                // chain.
                b = LE16(r, 2);
            }
        }
        // The walk starts at block 2, the volume directory, at indent 0.
        Walk(2, 0);

        info.Title = volume.Length > 0 ? "/" + volume : "ProDOS";
        // The total in KB is the sum of the file lengths, excluding folders, divided by 1024 and
        // rounded for display.
        info.Summary = $"{N(files, "Datei", "Dateien")} · {N(dirs, "Ordner", "Ordner")} · {bytes / 1024.0:N0} KB";
        return info;
    }
}
