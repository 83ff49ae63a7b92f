/*
 * Reads a disk image's bytes and builds a DiskContent for it: title, disk name, facts, free space,
 * directory entries and, for C64 images, copy-protection findings and per-track states. Inspect
 * reads the file and dispatches on the lower-cased extension, and for .img and .dsk also on the
 * byte length, to one parser per family: AmigaDOS, CBM DOS (D64/D71/D81, and G64/NIB/NBZ converted
 * to D64), Atari ST and PC FAT12 (MSA is unpacked first), and Atari and Apple images handed to
 * RetroDirs. Wrapper formats (ATX, WOZ, MSA, G64) run the plain parser on a converted sector image
 * and then replace or add facts. Parsers usually report bad input as a DiskContent with a Note,
 * and any exception that escapes is turned into a Kind "none" result by Inspect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RetroFluxer.Services;

/// <summary>Inhalt eines Abbilds: Diskname, Verzeichnis, freier Platz.</summary>
public static class ImageInspector
{
    /// <summary>
    /// Latin-1 maps every byte to exactly one char, so decoding Amiga name bytes never fails on an
    /// unmapped value.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>
    /// Returns null only when the file does not exist; a read failure becomes a Kind "none" result
    /// carrying the exception message instead of propagating.
    /// </summary>
    public static DiskContent? Inspect(string path)
    {
        try { return File.Exists(path) ? Inspect(path, File.ReadAllBytes(path)) : null; }
        catch (Exception ex) { return new DiskContent { Kind = "none", Title = Path.GetFileName(path), Note = "Abbild konnte nicht gelesen werden: " + ex.Message }; }
    }

    /// <summary>
    /// Switch arms are tried top to bottom, so an ".img" of 92160 or 133120 bytes goes to the Atari
    /// reader and one of 143360 bytes to the Apple reader. Only other ".img" sizes whose boot
    /// sector FatLayout.Read accepts reach the PC FAT parser. The protection flag changes only the
    /// ".d64" and G64/NIB/NBZ paths, and unmatched types get a Kind "none" result with a size fact.
    /// </summary>
    internal static DiskContent? Inspect(string path, byte[] data, bool protection = true)
    {
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext switch
            {
                ".adf" => Adf(data),
                ".d64" => protection ? WithProtectionScan(Cbm(data, 18, 0, 18, 1, D64Offset, 0x90, 0xA2, 0xA5, D64Free(data), "1541"), data)
                                     : Cbm(data, 18, 0, 18, 1, D64Offset, 0x90, 0xA2, 0xA5, D64Free(data), "1541"),
                ".d71" => Cbm(data, 18, 0, 18, 1, D71Offset, 0x90, 0xA2, 0xA5, D71Free(data), "1571"),
                ".d81" => Cbm(data, 40, 0, 40, 3, D81Offset, 0x04, 0x16, 0x19, D81Free(data), "1581"),
                ".g64" or ".nib" or ".nbz" => G64Content(path, data, protection),
                ".st" => Fat(data, false),
                ".msa" => Msa(data),
                ".atr" or ".xfd" => RetroDirs.Atari(data),
                ".atx" => AtxContent(data),
                ".woz" => WozContent(data), // nur die Spuren in Standardlage sind als Verzeichnis lesbar
                ".img" when data.Length is 92160 or 133120 => RetroDirs.Atari(data),
                ".do" => RetroDirs.Apple(data, "do"),
                ".dsk" when data.Length == 143360 => RetroDirs.Apple(data, "do"),
                ".po" => RetroDirs.Apple(data, "po"),
                ".img" when data.Length == 143360 => RetroDirs.Apple(data, "phys"),
                // PC-Disketten (.img/.ima) mit gültigem Bootsektor
                ".img" or ".ima" when FatLayout.Read(data, true) != null => Fat(data, true),
                _ => new DiskContent
                {
                    Kind = "none",
                    Title = Path.GetFileName(path),
                    Summary = ext == ".ipf" ? "IPF-Abbild (bitgenau, SPS)" : Profiles.IsFlux(ext) ? "Flux-Abbild" : "Sektorabbild",
                    Note = ext == ".ipf" ? "IPF-Abbilder speichern die Spuren bitgenau samt Kopierschutz. Ein Verzeichnis lässt sich daraus nicht direkt anzeigen."
                         : Profiles.IsFlux(ext) ? "Flux-Abbilder speichern die rohen Magnetwechsel. Ein Verzeichnis lässt sich daraus nicht direkt anzeigen."
                         : "Für diesen Abbildtyp zeigt RetroFluxer kein Verzeichnis an.",
                    Facts = { ("Größe", $"{data.Length:N0} Byte") }
                },
            };
        }
        catch (Exception ex) { return new DiskContent { Kind = "none", Title = Path.GetFileName(path), Note = "Abbild konnte nicht gelesen werden: " + ex.Message }; }
    }

    /// <summary>
    /// Chooses the singular or plural word by count: N(1, "Datei", "Dateien") gives "1 Datei", N(0,
    /// ...) gives "0 Dateien".
    /// </summary>
    private static string N(int n, string one, string many) => $"{n} {(n == 1 ? one : many)}";

    /// <summary>ATX: Atari-DOS-Verzeichnis wie beim .ATR + Info über die Spurstruktur.</summary>
    private static DiskContent AtxContent(byte[] data)
    {
        // The ATX is parsed, flattened to a plain sector image and listed with the same Atari
        // reader used for .atr files.
        var a = AtxImage.Parse(data);
        var c = RetroDirs.Atari(AtxImage.SectorImage(a));
        int spt = a.SectorsPerTrack;
        // A track counts as special when AtxImage.Describe reports it as not clean for the image's
        // sectors per track.
        int special = a.Tracks.Values.Count(t => !AtxImage.Describe(t, spt).clean);
        // The generic image fact from the Atari reader is removed and an ATX-specific one is put
        // first, so the list keeps a single "Abbild" entry.
        c.Facts.RemoveAll(f => f.Key == "Abbild");
        // Density value 1 is labelled enhanced; any other value is labelled single.
        c.Facts.Insert(0, ("Abbild", $"ATX · {a.Tracks.Count} Spuren · {(a.Density == 1 ? "Enhanced Density" : "Single Density")}"));
        if (special > 0)
        {
            c.Facts.Add(("Kopierschutz", special + " Spur(en) mit Besonderheiten"));
            string text = "Das ATX enthält Spuren mit doppelten Sektoren, CRC-Fehlern, fehlenden Daten oder Weak Bits – typisch für Kopierschutz. Beim Schreiben überträgt RetroFluxer sie mit ihrer Lage auf der Spur.";
            // The protection text goes before any note the Atari reader already set.
            c.Note = c.Note == null ? text : text + "\n" + c.Note;
        }
        return c;
    }

    /// <summary>WOZ: nur die Spuren in Standardlage sind als Verzeichnis lesbar; die übrigen bitgenau behalten.</summary>
    private static DiskContent WozContent(byte[] data)
    {
        // Header info and tracks are read, then the sectors are decoded into a DOS-order image
        // that the Apple reader lists; levels holds one value per decoded track.
        var (info, tracks) = WozImage.Read(data);
        var (img, levels) = WozImage.Sectors(tracks);
        var c = RetroDirs.Apple(img, "do");
        // Only tracks whose level value is 16 count as standard format, and odd is the rest of
        // tracks.Count.
        int full = levels.Count(l => l.Value == 16);
        int odd = tracks.Count - full;
        c.Facts.RemoveAll(f => f.Key == "Abbild");
        // data[3] is the version character after the "WOZ" signature, so a file starting "WOZ2"
        // shows as version 2.
        c.Facts.Insert(0, ("Abbild", $"WOZ {data[3] - '0'} · {tracks.Count} Spuren" + (info.Synchronized ? " · Spuren zueinander ausgerichtet" : "")));
        if (info.Creator.Length > 0) c.Facts.Add(("Erstellt mit", info.Creator));
        if (odd > 0)
        {
            c.Facts.Add(("Spuren", $"{full} im Standardformat · {odd} mit eigenem Aufbau"));
            // The bit-stream explanation is added only when there is no note yet or the directory
            // came out empty.
            if (c.Note == null || !c.Entries.Any())
                c.Note = (c.Note == null ? "" : c.Note + "\n") + "WOZ speichert jede Spur bitgenau – auch Kopierschutz. Beim Schreiben wird der Bitstrom unverändert übertragen.";
        }
        return c;
    }

    // ---- Amiga-ADF: AmigaDOS (OFS/FFS), Rootblock, Datum, freier Platz, Dateibaum ----
    private static uint BE32(byte[] d, int o) => (uint)((d[o] << 24) | (d[o + 1] << 16) | (d[o + 2] << 8) | d[o + 3]);

    /// <summary>
    /// Determines the Amiga disk size, checks the bootblock, validates the rootblock in the middle
    /// of the disk and then fills in free space and a recursive directory tree. Each failed step
    /// returns early with a title and a note.
    /// </summary>
    internal static DiskContent Adf(byte[] d)
    {
        var r = new DiskContent { Kind = "amiga" };
        int blocks = d.Length / 512;
        // 3520 blocks of 512 bytes mark an HD image and 1760 a DD image; smaller counts are still
        // parsed but labelled unusual.
        bool hd = blocks >= 3520;
        r.Facts.Add(("Abbild", hd ? "Amiga HD (1,76 MB)" : blocks >= 1760 ? "Amiga DD (880 KB)" : $"{blocks} Blöcke (ungewöhnliche Größe)"));
        // At least two blocks are required because the bootblock checksum below reads the first
        // 1024 bytes.
        if (blocks < 2) { r.Note = "Datei zu klein für ein ADF."; return r; }

        // The first three bytes must be "DOS"; the fourth byte selects the flavour name, and other
        // values show as DOS\ followed by the number.
        bool dos = d[0] == (byte)'D' && d[1] == (byte)'O' && d[2] == (byte)'S';
        string typ = dos ? (d[3] switch
        {
            0 => "OFS", 1 => "FFS", 2 => "OFS International", 3 => "FFS International",
            4 => "OFS DirCache", 5 => "FFS DirCache", 6 => "OFS Long Names", 7 => "FFS Long Names",
            var x => $"DOS\\{x}",
        }) : "kein AmigaDOS";
        // One's-complement sum over the 256 longwords of the bootblock, skipping the stored
        // checksum at offset 4; when an addition wraps (the sum ends up smaller than the value
        // just added), the carry is added back in.
        uint sum = 0;
        for (int o = 0; o < 1024; o += 4)
            if (o != 4) { uint v = BE32(d, o); sum += v; if (sum < v) sum++; } // Übertrag zurückführen
        // Bootable only if the sum equals the bitwise complement of the stored checksum and the
        // boot code after the 12-byte header is not all zeros.
        bool boot = sum == ~BE32(d, 4) && d.Skip(12).Take(1012).Any(b => b != 0);
        r.Facts.Add(("Dateisystem", typ));
        r.Facts.Add(("Bootblock", boot ? "startfähig (Prüfsumme gültig)" : "nicht startfähig"));

        if (!dos)
        {
            r.Title = "NDOS-Diskette";
            r.Summary = "Kein AmigaDOS-Dateisystem";
            r.Note = "Typisch für Spiele und Demos mit eigenem Lader. Das Abbild kann trotzdem vollständig und korrekt sein.";
            return r;
        }

        // The rootblock sits in the middle of the disk: block 880 of 1760 on DD (byte offset 880 *
        // 512 = 450560) and block 1760 of 3520 on HD.
        int root = (hd ? 1760 : 880);
        if ((root + 1) * 512 > d.Length) { r.Note = "Rootblock fehlt."; return r; }
        int ro = root * 512;
        // A rootblock needs type 2 in its first longword and secondary type 1 in its last;
        // otherwise a bootable disk is shown as a trackloader disk and a non-bootable one as
        // damaged.
        if (BE32(d, ro) != 2 || BE32(d, ro + 508) != 1)
        {
            if (boot)
            {
                r.Title = "Startdiskette mit eigenem Lader";
                r.Summary = "Kein AmigaDOS-Verzeichnis";
                r.Note = "Der Bootblock startet die Diskette, auf Block " + root + " liegen aber Daten statt eines Rootblocks. Typisch für Spiele und Demos mit Trackloader – das Abbild ist trotzdem in Ordnung.";
            }
            else { r.Title = "AmigaDOS (Rootblock beschädigt)"; r.Note = "Der Rootblock ist ungültig. Möglicherweise fehlen Sektoren auf Spur 40."; }
            return r;
        }
        // The name is a BCPL string at offset 432 of the block; file and directory headers store
        // their names at the same offset.
        r.DiskName = BcplName(d, ro + 432);
        r.Title = r.DiskName;
        r.Facts.Add(("Datum", AmigaDate(d, ro + 420)));

        // freier Platz: Bitmap (Bit je Block, gesetzt = frei), 25 Blöcke je Rootblock
        try
        {
            int used = 0, free = 0;
            // The rootblock holds up to 25 bitmap block pointers from offset 316; a pointer of 0,
            // or one at or beyond the image's block count, is skipped.
            for (int i = 0; i < 25; i++)
            {
                uint bm = BE32(d, ro + 316 + i * 4);
                if (bm == 0 || bm >= blocks) continue;
                int bo = (int)bm * 512;
                // Longword 0 of each bitmap block is skipped (w starts at 1), leaving 127
                // longwords of 32 bits per bitmap block.
                for (int w = 1; w < 128; w++)
                {
                    uint v = BE32(d, bo + w * 4);
                    for (int b = 0; b < 32; b++)
                    {
                        // Numbering starts at block 2: bitmap 0, word 1, bit 0 is block 2, and
                        // bitmap 1, word 1, bit 0 is 127 * 32 + 2 = 4066.
                        int blk = (i * 127 + (w - 1)) * 32 + b + 2;
                        if (blk >= blocks) break;
                        if ((v & (1 << b)) != 0) free++; else used++;
                    }
                }
            }
            // The percentage uses integer division, and free space is counted at 488 bytes per
            // block, e.g. 1000 free blocks give 1000 * 488 / 1024 = 476 KB. An exception from a
            // bad bitmap pointer is swallowed and leaves this fact out.
            if (free + used > 0) { r.FreeBlocks = free; r.Facts.Add(("Belegt", $"{used * 100 / (used + free)} % · {free * 488 / 1024:0} KB frei")); }
        }
        catch { }

        // Dateibaum ab Wurzelverzeichnis; Hash-Tabelle des Eintrags, Kette über nextHash
        var seen = new HashSet<uint>();
        int files = 0, dirs = 0; long bytes = 0; // Gesamtzahlen über alle Ordner, nicht aus r.Entries abgeleitet: die Liste ist auf 3000 Einträge gedeckelt

        // Reads the header block at byte offset hdrOff, collects its children from the hash table,
        // sorts them, adds them to r.Entries and recurses into each subdirectory.
        void Walk(int hdrOff, int indent)
        {
            int tableSize = (int)BE32(d, hdrOff + 12);
            // A table size outside 1 to 128 falls back to 72, so a corrupt size cannot drive reads
            // far past the block.
            if (tableSize <= 0 || tableSize > 128) tableSize = 72;
            var kids = new List<DirEntry>();
            for (int i = 0; i < tableSize; i++)
            {
                uint h = BE32(d, hdrOff + 24 + i * 4);
                int guard = 0;
                // Each hash slot starts a chain linked through offset 496. The shared seen set
                // stops cycles and blocks reached twice, guard limits one chain to 500 steps, and
                // r.Entries is capped at 3000.
                while (h != 0 && h < blocks && seen.Add(h) && guard++ < 500 && r.Entries.Count < 3000)
                {
                    int o = (int)h * 512;
                    // A block without header type 2 ends the chain.
                    if (BE32(d, o) != 2) break;
                    int sec = (int)BE32(d, o + 508);
                    string name = BcplName(d, o + 432);
                    // Secondary type 2 marks a directory with size -1, and its header offset is
                    // carried in Extra as text so the sort loop can recurse into it; -3 marks a
                    // file whose length is read from offset 324.
                    if (sec == 2) { dirs++; kids.Add(new DirEntry(name, "Schublade", -1, indent, o.ToString())); }
                    else if (sec == -3) { files++; long len = BE32(d, o + 324); bytes += len;
                        kids.Add(new DirEntry(name, name.EndsWith(".info", StringComparison.OrdinalIgnoreCase) ? "Symbol" : "Datei", len, indent)); }
                    h = BE32(d, o + 496);
                }
            }
            // Ordner zuerst, dann nach Name sortiert – die Tabellenreihenfolge ist hashbasiert
            foreach (var k in kids.OrderBy(ch => ch.Type != "Schublade").ThenBy(ch => ch.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Extra is cleared before storing, so the internal header offset never reaches
                // r.Entries.
                r.Entries.Add(k with { Extra = null });
                // Only directories recurse, and only while indent is below 8.
                if (k.Type == "Schublade" && indent < 8 && int.TryParse(k.Extra, out int sub)) Walk(sub, indent + 1);
            }
        }
        Walk(ro, 0);
        // The KB total uses floating division and is rounded by the format, e.g. 1800 bytes show
        // as "2 KB".
        r.Summary = $"{N(files, "Datei", "Dateien")} · {N(dirs, "Schublade", "Schubladen")} · {bytes / 1024d:0} KB";
        return r;
    }

    /// <summary>
    /// The length byte is capped at 30, and that many following bytes are decoded as Latin-1.
    /// </summary>
    private static string BcplName(byte[] d, int o) { int n = Math.Min((int)d[o], 30); return Latin1.GetString(d, o + 1, n); }
    private static string AmigaDate(byte[] d, int o)
    {
        try
        {
            // Days count from 1 January 1978 and minutes are added on top, e.g. days 1 and mins 60
            // give 02.01.1978 01:00. A day count of 0 or above 60000, or any exception, gives "–".
            uint days = BE32(d, o), mins = BE32(d, o + 4);
            if (days == 0 || days > 60000) return "–";
            return new DateTime(1978, 1, 1).AddDays(days).AddMinutes(mins).ToString("dd.MM.yyyy HH:mm");
        }
        catch { return "–"; }
    }

    /// <summary>
    /// Prüft ein D64 auf Kopierschutz. Erkennt die Lader-Analyse einen Schutz, wird er mit Hinweis gemeldet.
    /// </summary>
    private static DiskContent WithProtectionScan(DiskContent c, byte[] d64)
    {
        // With no scan hit the content is returned untouched; otherwise the same object gets the
        // protection id, its source, a fact and a warning placed before any existing note.
        var hit = C64ProtectionScan.Scan(d64);
        if (hit == null) return c;
        c.ProtectionId = hit.Protection.Id;
        c.ProtectionSource = "Lader-Analyse";
        c.Facts.Add(("Kopierschutz", hit.Protection.Name));
        string warn = "⚠ Kopierschutz erkannt: " + hit.Reason + ". "
            + "Ein D64 speichert die Lage der Spuren zum Indexloch nicht – auf Diskette geschrieben läuft das Programm nicht. "
            + "Das Original als G64 („Automatisch erkennen“) oder per RAW Kopie sichern.";
        c.Note = c.Note == null ? warn : warn + " " + c.Note;
        return c;
    }

    /// <summary>
    /// G64/NIB/NBZ: den DOS-Teil (Spur 1–35) in ein D64 umsetzen und Verzeichnis, Name, Kennung und freier Platz ableiten.
    /// Spuren ohne korrekt lesbare Sektoren (Kopierschutz, eigene Lader, beschädigt) werden in der Detailansicht
    /// je Spur aufgeführt – der Gesamtwert sagt dazu nur, wie viele Sektoren nicht lesbar waren.
    /// </summary>
    private static DiskContent G64Content(string path, byte[] d, bool protection)
    {
        // G64.Parse handles G64, NIB and NBZ; null means the data matched none of them.
        var g = G64.Parse(d);
        if (g == null) return new DiskContent { Kind = "none", Title = "Kein gültiges G64", Note = "Die Datei ist weder ein G64 („GCR-1541“) noch ein NIB/NBZ („MNIB-1541-RAW“)." };
        // ToD64 converts the tracks to a D64 and reports how many DOS sectors could not be
        // decoded; the directory then comes from the same Cbm call used for .d64 files.
        var d64 = g.ToD64(out int unreadable);
        var c = Cbm(d64, 18, 0, 18, 1, D64Offset, 0x90, 0xA2, 0xA5, D64Free(d64), "1541");
        if (!protection) return c; // ohne Kopierschutz-Inspektion
        // The facts from Cbm are dropped and rebuilt, so the image fact describes the G64/NIB
        // source instead of a D64 size.
        c.Facts.Clear();
        // Index counts half tracks: even indexes are whole tracks, and odd ones are half tracks,
        // which are reported only when they have sync marks.
        int wholeTracks = g.Tracks.Count(t => t.Index % 2 == 0), halfTracks = g.Tracks.Count(t => t.Index % 2 == 1 && t.Syncs > 0);
        string src = System.IO.Path.GetExtension(path).ToLowerInvariant() switch { ".nbz" => "NBZ (nibtools, gepackt)", ".nib" => "NIB (nibtools)", _ => $"G64 v{g.Version}" };
        c.Facts.Add(("Abbild", $"{src} · {wholeTracks} Spuren" + (halfTracks > 0 ? $" · {halfTracks} Halbspur(en) mit Daten" : "")));
        // Readable sectors are capped per track at the expected count, so surplus sectors cannot
        // push the total above 683, the sector count of 35 tracks in the D64Spt zones (17*21 +
        // 7*19 + 6*18 + 5*17).
        int okAll = g.Tracks.Where(t => t.Index % 2 == 0 && t.Number <= 35).Sum(t => Math.Min(t.SectorsOk, t.Expected));
        c.Facts.Add(("DOS-Sektoren", $"{okAll} von 683"));

        var info = ImageInfo.Load(path); // gespeicherter Kopierschutz hat Vorrang vor der Analyse
        var guess = CopyProtections.DetectG64(g);
        var guessed = guess?.Protection;
        // Order of precedence: a protection stored in ImageInfo other than "auto" or empty, then
        // the G64 analysis, then the loader scan on the converted D64. Only the first one that
        // yields a result is used.
        if (info != null && info.Protection is not ("auto" or "")) { c.ProtectionId = info.Protection; c.ProtectionSource = info.Source; c.Facts.Add(("Kopierschutz", CopyProtections.ById(info.Protection).Name + " (" + info.Source + ")")); }
        else if (guessed != null) { c.ProtectionId = guessed.Id; c.ProtectionSource = "G64-Analyse"; c.Facts.Add(("Kopierschutz", "vermutlich " + guessed.Name + " – " + guess!.Reason)); }
        else
        {
            var scan = C64ProtectionScan.Scan(d64);
            if (scan != null) { c.ProtectionId = scan.Protection.Id; c.ProtectionSource = "Lader-Analyse"; c.Facts.Add(("Kopierschutz", scan.Protection.Name)); }
        }
        string? alignNote = null;
        // The alignment note appears only for protections that need a flux copy, and its wording
        // depends on whether stored index offsets exist.
        if (CopyProtections.NeedsFluxCopy(c.ProtectionId))
            alignNote = info?.IndexOffsets is { Count: > 0 } ? "Spurlage-Prüfung: Die Index-Lage jeder Spur ist gespeichert (.rfinfo.json) – eine Kopie überträgt den Schutz."
                : "⚠ Spurlage-Prüfung, aber keine gespeicherte Index-Lage (.rfinfo.json fehlt): Beim Schreiben beginnt jede Spur am Abbildanfang – ob die Kopie läuft, hängt davon ab, wie das G64 erzeugt wurde. Im Zweifel das Original mit „Automatisch erkennen“ neu lesen.";
        var f = g.Findings();
        // Findings replace any note from Cbm; the "no protection" text is set only when there are
        // no findings and no protection id.
        if (f.Count > 0)
            c.Note = "Auffälligkeiten: " + string.Join(" · ", f) + (c.ProtectionId == null ? "\nDas deutet auf einen Kopierschutz oder Schnelllader hin." : "");
        else if (c.ProtectionId == null)
            c.Note = "Alle Spuren im Standard-DOS-Format – kein Kopierschutz erkennbar.";
        // The alignment note is placed before the other note.
        if (alignNote != null) c.Note = c.Note == null ? alignNote : alignNote + "\n" + c.Note;
        c.TrackStates = new List<(int, TrackState, string, int)>();
        static string SpeedZone(int z) => "Zone " + z;
        var damaged = info?.DamagedTracks;
        // Only whole tracks 1 to 42 get a state, and the if-chain is checked in order, so the
        // first matching case wins.
        foreach (var t in g.Tracks.Where(t => t.Index % 2 == 0 && t.Number <= 42))
        {
            int no = (int)t.Number;
            TrackState state; string note;
            // A track without syncs that appears in SynclessTracks counts as a check track; its
            // fill pattern is named when raw data for it exists.
            if (t.Syncs == 0 && g.SynclessTracks.Contains(t.Index)) { state = TrackState.Protected;
                string? fill = g.RawTracks.TryGetValue(t.Index, out var rw) ? G64.FillPattern(rw.Data) : null;
                note = "ohne Syncs" + (fill != null ? " · Füllmuster " + fill : "") + " · " + t.Bytes + " Byte · " + SpeedZone(t.Speed) + " (Prüfspur)"; }
            else if (t.Syncs == 0 && t.RawSyncs >= 2) { state = TrackState.Protected;
                // Syncs is zero here but RawSyncs is at least 2, which is reported as a custom
                // non-GCR format.
                note = $"eigenes Format ({t.RawSyncs} Syncs, Daten nicht GCR – z. B. RapidLok) · {t.Bytes} Byte · " + SpeedZone(t.Speed); }
            else if (t.Syncs == 0) { state = no > 35 ? TrackState.Empty : TrackState.Protected; note = no > 35 ? "unformatiert (normal)" : "keine Daten"; }
            else if (t.SectorsOk >= t.Expected && t.HeaderTrack == no) { state = TrackState.Good; note = $"{t.SectorsOk}/{t.Expected} DOS-Sektoren · " + SpeedZone(t.Speed); }
            else if (t.SectorsOk == 0 || no > 35 || (t.HeaderTrack != 0 && t.HeaderTrack != no))
            {
                // Protected when nothing was decoded, when the track is beyond 35, or when the
                // sector headers name another track; e.g. track 20 whose headers say track 21
                // lands here.
                state = TrackState.Protected;
                note = t.SectorsOk == 0 ? $"eigenes Format ({t.Syncs} Syncs, {t.Bytes} Byte, " + SpeedZone(t.Speed) + ")"
                                        : $"{t.SectorsOk} Sektoren mit Kopf „Spur {t.HeaderTrack}“ · " + SpeedZone(t.Speed);
            }
            else { state = damaged?.Contains(no) == true ? TrackState.Protected : TrackState.Warning;
                // Reached for tracks 1 to 35 that decoded some sectors without a conflicting
                // header track but failed the Good test, e.g. 15 of 19 sectors. Such a track is a
                // Warning unless the stored DamagedTracks list names it.
                note = $"{t.SectorsOk}/{t.Expected} DOS-Sektoren · {t.Errors} Fehler · " + SpeedZone(t.Speed); }
            // The tuple holds the zero-based track index, the state, the note and, for partly read
            // tracks 1 to 35, the number of readable sectors; otherwise it holds -1.
            c.TrackStates.Add((no - 1, state, note, no <= 35 && t.SectorsOk > 0 && t.SectorsOk < t.Expected ? t.SectorsOk : -1));
        }
        // The unreadable count is appended only when it lies strictly between 0 and 683, so it is
        // left out for fully readable and fully unreadable conversions.
        c.Summary += (unreadable > 0 && unreadable < 683 ? $" · {unreadable} DOS-Sektor(en) nicht lesbar" : "");
        return c;
    }

    // ---- Atari ST / PC: BPB, FAT12, Wurzelverzeichnis (Atari-TOS- und PC-Layout) ----
    private static int LE16(byte[] d, int o) => d[o] | (d[o + 1] << 8);

    /// <summary>
    /// Validates the boot sector through FatLayout.Read, reports geometry, boot status and free
    /// clusters, then walks the root directory and the subdirectories through their cluster chains.
    /// pc selects PC or Atari text decoding, the program extensions and whether the boot-sum fact
    /// is shown.
    /// </summary>
    private static DiskContent Fat(byte[] d, bool pc = false)
    {
        var c = new DiskContent { Kind = pc ? "pc" : "atari" };
        // Images under 1024 bytes are rejected before the boot sector is read.
        if (d.Length < 1024) { c.Note = "Datei zu klein."; return c; }
        // Bootsektor lesen und plausibilisieren → Geometrie, dann Verzeichnis
        var fat = FatLayout.Read(d, pc);
        if (fat == null)
        {
            c.Title = "Kein TOS-Dateisystem";
            c.Note = "Der Bootsektor enthält keinen gültigen BPB. Typisch für Spiele und Demos mit eigenem Lader – das Abbild kann trotzdem in Ordnung sein.";
            c.Facts.Add(("Größe", $"{d.Length:N0} Byte"));
            return c;
        }
        // spc is sectors per cluster, derived from the cluster size in bytes.
        int spc = fat.ClusterSize / 512, root = fat.RootOffset, rootCount = fat.RootEntries, clusters = fat.Clusters;
        c.Facts.Add(("Abbild", $"{d.Length / 1024} KB · {fat.Heads} Seite(n) · {fat.Spt} Sektoren/Spur"));
        // The Atari boot-sector sum must equal 0x1234 for the disk to be shown as startable.
        if (!pc) c.Facts.Add(("Bootsektor", BlankImage.AtariBootSum(d) == 0x1234 ? "startfähig (TOS)" : "nicht startfähig"));
        int free = 0;
        // Data clusters are numbered from 2, so clusters 2 to clusters+1 are checked, and a FAT
        // value of 0 counts as free.
        for (int i = 2; i < clusters + 2; i++) if (fat.Next(i) == 0) free++;
        c.FreeBlocks = free;
        // Example: 700 free clusters with spc 2 give 700 * 2 * 512 / 1024 = 700 KB.
        c.Facts.Add(("Frei", $"{free * spc * 512 / 1024:0} KB von {clusters * spc * 512 / 1024:0} KB"));

        int files = 0, dirs = 0; long bytes = 0;
        // seen is shared by all recursion levels, so a cluster reached through two directories is
        // read only once, which also breaks looping chains.
        var seen = new HashSet<int>();
        // Each offset starts one chunk of spc*512 bytes read as 32-byte entries; an entry whose
        // first byte is 0 ends the whole directory, not just the chunk.
        void ReadDir(IEnumerable<int> offsets, int indent)
        {
            // diese Liste ist auf 3000 Einträge gedeckelt und daher nicht für die Gesamtzahlen über alle Ordner
            var children = new List<(DirEntry e, int cluster)>();
            bool end = false;
            foreach (var start in offsets)
            {
                for (int o = start; o < start + spc * 512 && o + 32 <= d.Length; o += 32)
                {
                    byte f0 = d[o];
                    if (f0 == 0x00) { end = true; break; } // Ende des Verzeichnisses
                    byte attr = d[o + 11];
                    // Deleted entries (0xE5), long-name fragments (attribute 0x0F) and "." / ".."
                    // entries are skipped.
                    if (f0 == 0xE5 || attr == 0x0F || f0 == 0x2E) continue;
                    string name = FatLayout.Text(d, o, 8, pc).TrimEnd(), ext = FatLayout.Text(d, o + 8, 3, pc).TrimEnd();
                    // Volume-label attribute: the first label found becomes DiskName and is not
                    // listed as an entry.
                    if ((attr & 0x08) != 0) { c.DiskName ??= (name + ext).Trim(); continue; }
                    string full = ext.Length > 0 ? name + "." + ext : name;
                    // The start cluster is a 16-bit little-endian value at offset 26, and the file
                    // size a 32-bit value at offset 28.
                    int cluster = LE16(d, o + 26);
                    if ((attr & 0x10) != 0) { dirs++; children.Add((new DirEntry(full, "Ordner", -1, indent), cluster)); }
                    else
                    {
                        files++; long size = BitConverter.ToUInt32(d, o + 28); bytes += size;
                        // Program types depend on pc: EXE, COM and BAT for PC, and PRG, TOS, TTP,
                        // APP and GTP for Atari.
                        bool prg = pc ? ext.ToUpperInvariant() is "EXE" or "COM" or "BAT" : ext.ToUpperInvariant() is "PRG" or "TOS" or "TTP" or "APP" or "GTP";
                        children.Add((new DirEntry(full, prg ? "Programm" : "Datei", size, indent), cluster));
                    }
                }
                if (end) break;
            }
            // Ordner zuerst, dann nach Name
            foreach (var (e, cluster) in children.OrderBy(x => x.e.Type != "Ordner").ThenBy(x => x.e.Name))
            {
                c.Entries.Add(e);
                // Recursion is limited to 8 levels and stops once 3000 entries exist; start
                // clusters below 2 are not followed.
                if (e.Type == "Ordner" && indent < 8 && cluster >= 2 && c.Entries.Count < 3000)
                {
                    // Clusterkette des Ordners verfolgen
                    var chain = new List<int>(); int cur = cluster, g = 0;
                    // The chain stops at cluster values of 0x0FF0 and above, after 512 clusters,
                    // or at a cluster already seen; each cluster is turned into a byte offset for
                    // ReadDir.
                    while (cur >= 2 && cur < 0x0FF0 && g++ < 512 && seen.Add(cur)) { chain.Add(fat.Offset(cur)); cur = fat.Next(cur); }
                    ReadDir(chain, indent + 1);
                }
            }
        }
        var rootOffsets = new List<int>();
        // The root directory is contiguous and is split into cluster-sized chunks so ReadDir can
        // treat it like a chain, e.g. 112 entries (3584 bytes) with spc 2 give offsets root,
        // +1024, +2048 and +3072.
        for (int o = root; o < root + rootCount * 32; o += spc * 512) rootOffsets.Add(o);
        ReadDir(rootOffsets, 0);
        // Falls back to a generic title when no volume label was found.
        c.Title = string.IsNullOrEmpty(c.DiskName) ? (pc ? "PC-Diskette" : "TOS-Diskette") : c.DiskName;
        c.Summary = $"{N(files, "Datei", "Dateien")} · {N(dirs, "Ordner", "Ordner")} · {bytes / 1024d:0} KB";
        return c;
    }

    // ---- MSA (Magic Shadow Archiver) → TOS-Dateisystem ----
    private static DiskContent Msa(byte[] d)
    {
        // 10-Byte-Header: Signatur 0E 0F, Sektoren je Spur, Seitenzahl-1, erste Spur, letzte Spur (je BE16)
        if (d.Length < 10 || d[0] != 0x0E || d[1] != 0x0F)
            return new DiskContent { Kind = "none", Title = "Kein gültiges MSA", Note = "Die Datei beginnt nicht mit der MSA-Kennung (0E 0F)." };
        // Header fields are big-endian words, and the side count is stored minus one. Example: 00
        // 09 00 01 00 00 00 4F gives 9 sectors, 2 sides and tracks 0 to 79, so 80 tracks.
        int spt = (d[2] << 8) | d[3], sides = ((d[4] << 8) | d[5]) + 1, start = (d[6] << 8) | d[7], end = (d[8] << 8) | d[9];
        var info = $"MSA · {end - start + 1} Spuren · {sides} Seite(n) · {spt} Sektoren/Spur";
        var unpacked = UnpackMsa(d, spt, sides, start, end);
        if (unpacked == null) return new DiskContent { Kind = "none", Title = "MSA-Abbild beschädigt", Note = "Das gepackte Abbild ließ sich nicht entpacken.", Facts = { ("Abbild", info) } };
        // The unpacked bytes are parsed as an Atari (non-PC) FAT image, and its image fact is then
        // replaced by the MSA one.
        var c = Fat(unpacked);
        c.Facts.RemoveAll(f => f.Key == "Abbild");
        c.Facts.Insert(0, ("Abbild", info));
        return c;
    }

    /// <summary>MSA entpacken: je Spur und Seite BE16-Länge, dann Rohdaten oder RLE ($E5, Wert, BE16-Anzahl).</summary>
    internal static byte[]? UnpackMsa(byte[] d, int spt, int sides, int start, int end)
    {
        // Accepts 1 to 40 sectors per track, 1 or 2 sides and tracks 0 to 90; anything else
        // returns null.
        if (spt is < 1 or > 40 || sides is < 1 or > 2 || start < 0 || end < start || end > 90) return null;
        int trackSize = spt * 512;
        // The image is sized from track 0, so tracks before start stay zero-filled and every track
        // keeps its natural offset.
        var img = new byte[(end + 1) * sides * trackSize];
        int p = 10;
        for (int t = start; t <= end; t++)
            for (int s = 0; s < sides; s++)
            {
                if (p + 2 > d.Length) return null;
                // Each track side begins with a big-endian length; a length equal to the full
                // track means raw data, and any other length means RLE-packed data.
                int len = (d[p] << 8) | d[p + 1];
                p += 2;
                if (p + len > d.Length) return null;
                // Sides interleave per track: track 3, side 1 with 9 sectors starts at (3*2 + 1) *
                // 4608 = 32256.
                int o = (t * sides + s) * trackSize, stop = o + trackSize;
                if (len == trackSize) Array.Copy(d, p, img, o, trackSize);
                else
                {
                    int i = p, packedEnd = p + len;
                    // Output is clipped at the track end, and if the packed data runs short the
                    // rest of the track stays zero.
                    while (i < packedEnd && o < stop)
                    {
                        byte b = d[i++];
                        if (b != 0xE5) img[o++] = b;
                        else
                        {
                            // A run marker needs three more bytes, the value and a big-endian
                            // count, e.g. E5 00 01 00 writes 256 zero bytes.
                            if (i + 3 > packedEnd) return null;
                            byte v = d[i]; int n = (d[i + 1] << 8) | d[i + 2];
                            i += 3;
                            for (int k = 0; k < n && o < stop; k++) img[o++] = v;
                        }
                    }
                }
                // Advances by the stored length no matter how much of it the RLE loop consumed.
                p += len;
            }
        // Truncated input anywhere returns null rather than a partial image.
        return img;
    }

    // ---------- D64-Geometrie + Spuren-Grenze ----------
    internal static int D64Spt(int t) => t <= 17 ? 21 : t <= 24 ? 19 : t <= 30 ? 18 : 17; // Zone: 21,19,18,17

    /// <summary>Byte-Offset eines Sektors im D64 (die Spuren davor sind die kürzeren Zonen).</summary>
    internal static int D64Offset(int t, int s)
    {
        // Sums the sectors of all earlier tracks using the D64Spt zones, with 1-based track
        // numbers: track 18, sector 0 gives 17*21 = 357 sectors, so 91392 (0x16500).
        int o = 0; for (int i = 1; i < t; i++) o += D64Spt(i); return (o + s) * 256;
    }

    /// <summary>D71: wie D64; Seite 2 (ab Spur 36) folgt hinter den 35 Spuren der ersten Seite mit gleicher Zoneneinteilung.</summary>
    internal static int D71Offset(int t, int s) => t > 35 ? D64Gcr.D64Bytes + D64Offset(t - 35, s) : D64Offset(t, s);

    /// <summary>
    /// Example: track 40, sector 1 gives (39*40 + 1) * 256 = 399616.
    /// </summary>
    internal static int D81Offset(int t, int s) => ((t - 1) * 40 + s) * 256; // fixe Geometrie: 40 Sektoren je Spur

    private static int? D64Free(byte[] d) // BAM auf Spur 18 / Sektor 0: Einträge 4+4i = freie Sektoren in Spur i+1
    {
        // Returns null when the image ends before the whole BAM sector.
        int bam = D64Offset(18, 0); if (bam + 256 > d.Length) return null;
        // Track 18, where the BAM and directory start, is left out of the sum.
        int free = 0; for (int t = 1; t <= 35; t++) if (t != 18) free += d[bam + 4 * t];
        return free;
    }

    private static int? D71Free(byte[] d) // BAM-Seite 1 wie D64; Seite 2 ab $DD
    {
        int bam = D64Offset(18, 0); if (bam + 256 > d.Length) return null;
        int free = D64Free(d) ?? 0;
        // The second side's counts start at byte 0xDD of the same BAM sector, one byte per track
        // 36 to 70; track 53 (18 + 35) is skipped, mirroring track 18 on side one.
        for (int t = 36; t <= 70; t++) if (t != 53) free += d[bam + 0xDD + (t - 36)];
        return free;
    }

    private static int? D81Free(byte[] d) // BAM-Sektoren 40/1 und 40/2: 6 Bytes je Spur ab Offset 16, Zähler = frei
    {
        int free = 0;
        foreach (int s in new[] { 1, 2 })
        {
            int bam = D81Offset(40, s); if (bam + 256 > d.Length) return null;
            // Each BAM sector covers 40 tracks, and (s-1)*40 + t + 1 is the track number, so track
            // 40 (s = 1, t = 39), which holds the header and BAM, is skipped.
            for (int t = 0; t < 40; t++) if ((s - 1) * 40 + t + 1 != 40) free += d[bam + 16 + t * 6];
        }
        return free;
    }

    /// <summary>PETSCII → lesbarer Text (CBM-Code-Seite; Groß-/Grafik-Modus).</summary>
    public static string Petscii(byte[] d, int o, int len, bool stopAtPad = true)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < len && o + i < d.Length; i++)
        {
            byte b = d[o + i];
            // 0xA0 is padding; with stopAtPad the text ends there, otherwise it shows as a space.
            if (b == 0xA0 && stopAtPad) break;
            sb.Append(PetsciiChar(b));
        }
        return sb.ToString();
    }

    public static string? DiskName(byte[] d64)
    {
        if (d64.Length < 91648) return null;
        // 0x16500 is D64Offset(18, 0) and 0x90 the same name offset passed to Cbm; the 91648-byte
        // minimum covers that whole sector. Unmapped characters (·) are trimmed from both ends.
        string n = Petscii(d64, 0x16500 + 0x90, 16, false).TrimEnd().Trim('·').Trim();
        return n.Length > 0 ? n : null;
    }

    /// <summary>
    /// Maps to uppercase ASCII: 0x41–0x5A stay as they are, and 0x61–0x7A and 0xC1–0xDA both fold
    /// onto 'A'–'Z' (0x61 and 0xC1 both give 'A'). Any byte outside the listed cases becomes '·'.
    /// </summary>
    private static char PetsciiChar(byte b) => b switch
    {
        >= 0x20 and <= 0x40 => (char)b,
        >= 0x41 and <= 0x5A => (char)b,
        >= 0x61 and <= 0x7A => (char)(b - 32),
        >= 0xC1 and <= 0xDA => (char)(b - 128),
        0x5B => '[', 0x5C => '£', 0x5D => ']', 0x5E => '↑', 0x5F => '←',
        0xA0 => ' ',
        _ => '·',
    };

    // hT/hS: Spur/Sektor der Header-BAM; dirT/dirS: Anfang der Verzeichnisspur; off/nameOff/idOff/dosOff: Layout des jeweiligen Abbildtyps
    private static DiskContent Cbm(byte[] d, int hT, int hS, int dirT, int dirS, Func<int, int, int> off, int nameOff, int idOff, int dosOff, int? free, string drive)
    {
        // Reads the header sector for name and ID, labels the image by drive and size, then
        // follows the directory sector chain and lists up to eight 32-byte entries per sector; off
        // turns track and sector into a byte offset for the specific format.
        var c = new DiskContent { Kind = "c64" };
        int bam = off(hT, hS);
        if (bam + 256 > d.Length) { c.Note = "Datei zu klein."; return c; }
        c.DiskName = Petscii(d, bam + nameOff, 16, false).TrimEnd();
        // The ID shows the two ID characters and the two DOS-type characters separated by a space.
        c.DiskId = Petscii(d, bam + idOff, 2, false) + " " + Petscii(d, bam + dosOff, 2, false);
        c.Title = c.DiskName.Length > 0 ? c.DiskName : "(ohne Namen)";
        c.FreeBlocks = free;
        // 1541 sizes: 174848 = 683 * 256 for 35 tracks, and 175531 adds one error byte for each of
        // the 683 sectors; 196608 = 768 * 256 for 40 tracks, and 197376 adds 768.
        c.Facts.Add(("Abbild", drive switch
        {
            "1541" => d.Length switch { 174848 => "D64 · 35 Spuren", 175531 => "D64 · 35 Spuren + Fehlerinfo", 196608 => "D64 · 40 Spuren", 197376 => "D64 · 40 Spuren + Fehlerinfo", _ => $"D64 · {d.Length:N0} Byte" },
            _ => $"D{drive[^2..]} · {d.Length:N0} Byte"
        }));

        int dt = dirT, ds = dirS, guard = 0, files = 0, blocks = 0;
        var seen = new HashSet<(int, int)>();
        // The chain ends on a link track of 0, after 300 sectors, or when a sector comes up again.
        while (dt != 0 && guard++ < 300 && seen.Add((dt, ds)))
        {
            int o;
            // An offset function that throws on an out-of-range link stops the walk instead of
            // failing the inspection.
            try { o = off(dt, ds); } catch { break; }
            if (o + 256 > d.Length) break;
            for (int k = 0; k < 8; k++)
            {
                int e = o + k * 32;
                byte tp = d[e + 2];
                // A type byte of 0 marks an empty slot.
                if (tp == 0) continue;
                // The low nibble picks the type name; values of 7 and above all show as "???".
                string typ = (new[] { "DEL", "SEQ", "PRG", "USR", "REL", "CBM", "DIR", "???" })[Math.Min(tp & 0x0F, 7)];
                if ((tp & 0x80) == 0) typ = "*" + typ;   // nicht geschlossen
                if ((tp & 0x40) != 0) typ += "<";        // gesperrt
                // The block count is a little-endian 16-bit value in entry bytes 30 and 31 and is
                // summed as used blocks.
                int size = d[e + 30] | (d[e + 31] << 8);
                blocks += size;
                files++;
                c.Entries.Add(new DirEntry(Petscii(d, e + 5, 16), typ, size));
            }
            // The first two bytes of each directory sector link to the next track and sector.
            dt = d[o]; ds = d[o + 1];
        }
        c.Summary = $"{N(files, "Datei", "Dateien")} · {N(blocks, "Block", "Blöcke")} belegt" + (free is int f ? $" · {f} frei" : "");
        // The note is set only when both the directory and the disk name are empty.
        if (files == 0 && c.DiskName.Length == 0)
            c.Note = "Kein gültiges CBM-DOS-Verzeichnis gefunden. Kopiergeschützte oder leere Disketten sehen oft so aus.";
        return c;
    }
}
