/*
 * Holds the disk-format catalog: profile arrays per system for selection, a table of identifiers
 * with display labels, and helpers that infer a format identifier from an image file. GuessFormat
 * decides by extension first, then by file size, and for .st, .msa and .atx also reads header
 * bytes. Each header reader catches every exception and returns null or 0, so an unreadable file
 * falls back to the size rules or yields null. SystemOf maps an identifier back to one of the four
 * keys that ForSystem accepts, and TextOf turns it into its label from All.
 */
using System;
using System.IO;

namespace RetroFluxer.Services;

public static class Profiles
{
    /// <summary>
    /// Identifier shared by GuessFormat (for .g64, .nib and .nbz), SystemOf (which classes it as
    /// "c64") and the All table; it has no entry in the C64 profile array, so ForSystem("c64") does
    /// not offer it.
    /// </summary>
    public const string G64Format = "c64.g64";

    /// <summary>
    /// In every entry here and in the other profile arrays, the first argument equals the key
    /// ForSystem uses for that array and the value SystemOf returns for the second argument, e.g.
    /// "amiga.amigados_hd" gives "amiga"; the HD entry alone omits ".ipf".
    /// </summary>
    public static readonly DiskProfile[] Amiga =
    {
        new("amiga", "amiga.amigados",
            "Amiga DD",
            "880 KB · 80 Zyl. · 2 Seiten · 11 Sektoren",
            new[] {".adf", ".ipf", ".scp", ".hfe"}),
        new("amiga", "amiga.amigados_525",
            "Amiga DD · 5,25\"",
            "880 KB · 5,25 Zoll · 80 Zyl. · 2 Seiten · 11 Sektoren (z. B. A1020)",
            new[] {".adf", ".ipf", ".scp", ".hfe"}),
        new("amiga", "amiga.amigados_hd",
            "Amiga HD",
            "1,76 MB · 80 Zyl. · 2 Seiten · 22 Sektoren",
            new[] {".adf", ".scp", ".hfe"}),
    };

    /// <summary>
    /// These three identifiers are the ones SystemOf names explicitly; a new Commodore identifier
    /// added here would be classed "other" unless SystemOf is extended too.
    /// </summary>
    public static readonly DiskProfile[] C64 =
    {
        new("c64", "commodore.1541",
            "1541",
            "5,25\" · 170 KB · 35/40 Spuren · 1 Seite (GCR)",
            new[] {".d64", ".scp", ".hfe"}),
        new("c64", "commodore.1571",
            "1571",
            "5,25\" · 340 KB · 35 Spuren · 2 Seiten (GCR)",
            new[] {".d71", ".scp", ".hfe"}),
        new("c64", "commodore.1581",
            "1581",
            "3,5\" · 800 KB · 80 Zyl. · 2 Seiten (MFM)",
            new[] {".d81", ".scp", ".hfe"}),
    };

    /// <summary>
    /// ST and XL/XE profiles share the key "atari"; SystemOf needs both prefixes because
    /// "atarist.720" does not start with "atari.". "atarist.400" and "atarist.440" can come out of
    /// GuessFormat but have no profile here.
    /// </summary>
    public static readonly DiskProfile[] Atari =
    {
        new("atari", "atarist.720",
            "Atari ST · doppelseitig",
            "720 KB · 80 Zyl. · 2 Seiten · 9 Sektoren",
            new[] {".st", ".msa", ".stx", ".scp", ".hfe"}),
        new("atari", "atarist.360",
            "Atari ST · einseitig",
            "360 KB · 80 Zyl. · 1 Seite · 9 Sektoren (SF354)",
            new[] {".st", ".msa", ".stx", ".scp", ".hfe"}),
        new("atari", "atarist.800",
            "Atari ST · 10 Sektoren",
            "800 KB · 80 Zyl. · 2 Seiten (erweitert formatiert)",
            new[] {".st", ".msa", ".stx", ".scp", ".hfe"}),
        new("atari", "atarist.880",
            "Atari ST · 11 Sektoren",
            "880 KB · 80 Zyl. · 2 Seiten (Twister/erweitert)",
            new[] {".st", ".msa", ".stx", ".scp", ".hfe"}),
        new("atari", "atari.90",
            "Atari XL/XE · 90 KB",
            "5,25\" · 40 Spuren · 1 Seite · 18 Sektoren (Single Density, 810/1050)",
            new[] {".atr", ".atx", ".img", ".scp", ".hfe"}),
        new("atari", "atari.130",
            "Atari XL/XE · 130 KB",
            "5,25\" · 40 Spuren · 1 Seite · 26 Sektoren (Enhanced Density, 1050)",
            new[] {".atr", ".atx", ".img", ".scp", ".hfe"}),
    };

    /// <summary>
    /// All three share 140 KB geometry and differ only in sector order, so GuessFormat picks among
    /// them by extension, or by size for .img.
    /// </summary>
    public static readonly DiskProfile[] Apple2 =
    {
        new("apple2", "apple2.appledos.140",
            "Apple II · DOS 3.3",
            "5,25\" · 140 KB · 35 Spuren · 1 Seite · 16 Sektoren (DOS-Reihenfolge)",
            new[] {".do", ".dsk", ".woz", ".scp", ".hfe"}),
        new("apple2", "apple2.prodos.140",
            "Apple II · ProDOS",
            "5,25\" · 140 KB · 35 Spuren · 1 Seite · 16 Sektoren (ProDOS-Reihenfolge)",
            new[] {".po", ".woz", ".scp", ".hfe"}),
        new("apple2", "apple2.nofs.140",
            "Apple II · ohne Dateisystem",
            "5,25\" · 140 KB · 35 Spuren · Sektoren in Spurreihenfolge",
            new[] {".img", ".woz", ".scp", ".hfe"}),
    };

    /// <summary>Anzeigename eines Diskformat-Bezeichners.</summary>
    public static readonly (string Format, string Text)[] All =
    {
        ("amiga.amigados", "Amiga DD 880 KB"),
        ("amiga.amigados_525", "Amiga DD 880 KB · 5,25\""),
        ("amiga.amigados_hd", "Amiga HD 1,76 MB"),
        ("commodore.1541", "Commodore 1541 (D64)"),
        ("commodore.1571", "Commodore 1571 (D71)"),
        ("commodore.1581", "Commodore 1581 (D81)"),
        ("c64.g64", "C64 G64 – bitgenau (Kopierschutz)"),
        ("commodore.cmd.fd2000.dd", "CMD FD2000 DD"),
        ("commodore.cmd.fd2000.hd", "CMD FD2000 HD"),
        ("commodore.cmd.fd4000.ed", "CMD FD4000 ED"),
        ("atarist.360", "Atari ST 360 KB"),
        ("atarist.400", "Atari ST 400 KB"),
        ("atarist.440", "Atari ST 440 KB"),
        ("atarist.720", "Atari ST 720 KB"),
        ("atarist.800", "Atari ST 800 KB"),
        ("atarist.880", "Atari ST 880 KB"),
        ("atari.90", "Atari XL/XE 90 KB"),
        ("atari.130", "Atari XL/XE 130 KB"),
        ("ibm.160", "PC 160 KB"),
        ("ibm.180", "PC 180 KB"),
        ("ibm.320", "PC 320 KB"),
        ("ibm.360", "PC 360 KB"),
        ("ibm.720", "PC 720 KB"),
        ("ibm.800", "PC 800 KB"),
        ("ibm.1200", "PC 1,2 MB"),
        ("ibm.1440", "PC 1,44 MB"),
        ("ibm.1680", "PC 1,68 MB"),
        ("ibm.2880", "PC 2,88 MB"),
        ("ibm.dmf", "PC DMF"),
        ("ibm.scan", "PC (Scan)"),
        ("mac.400", "Macintosh 400 KB"),
        ("mac.800", "Macintosh 800 KB"),
        ("apple2.appledos.140", "Apple II DOS 3.3"),
        ("apple2.prodos.140", "Apple II ProDOS"),
        ("apple2.nofs.140", "Apple II (ohne DS)"),
        ("msx.1d", "MSX 1D"),
        ("msx.1dd", "MSX 1DD"),
        ("msx.2d", "MSX 2D"),
        ("msx.2dd", "MSX 2DD"),
        ("acorn.adfs.160", "Acorn ADFS S"),
        ("acorn.adfs.320", "Acorn ADFS M"),
        ("acorn.adfs.640", "Acorn ADFS L"),
        ("acorn.adfs.800", "Acorn ADFS D/E"),
        ("acorn.adfs.1600", "Acorn ADFS F"),
        ("acorn.dfs.ss", "Acorn DFS SS"),
        ("acorn.dfs.ds", "Acorn DFS DS"),
        ("acorn.dfs.ss80", "Acorn DFS SS80"),
        ("acorn.dfs.ds80", "Acorn DFS DS80"),
        ("akai.800", "Akai 800 KB"),
        ("akai.1600", "Akai 1,6 MB"),
        ("coco.decb", "CoCo DECB"),
        ("coco.decb.40t", "CoCo DECB 40T"),
        ("coco.os9.40ds", "CoCo OS-9 40DS"),
        ("coco.os9.40ss", "CoCo OS-9 40SS"),
        ("coco.os9.80ds", "CoCo OS-9 80DS"),
        ("coco.os9.80ss", "CoCo OS-9 80SS"),
        ("dragon.40ds", "Dragon 40DS"),
        ("dragon.40ss", "Dragon 40SS"),
        ("dragon.80ds", "Dragon 80DS"),
        ("dragon.80ss", "Dragon 80SS"),
        ("ensoniq.800", "Ensoniq 800 KB"),
        ("ensoniq.1600", "Ensoniq 1,6 MB"),
        ("ensoniq.mirage", "Ensoniq Mirage"),
        ("pc98.2d", "PC-98 2D"),
        ("pc98.2dd", "PC-98 2DD"),
        ("pc98.2hd", "PC-98 2HD"),
        ("pc98.2hs", "PC-98 2HS"),
        ("pc98.n88basic.hd", "PC-98 N88-BASIC"),
        ("sega.sf7000", "Sega SF-7000"),
        ("thomson.1s80", "Thomson 1S80"),
        ("thomson.1s160", "Thomson 1S160"),
        ("thomson.1s320", "Thomson 1S320"),
        ("thomson.2s160", "Thomson 2S160"),
        ("thomson.2s320", "Thomson 2S320"),
        ("zx.3dos.ds80", "ZX +3DOS DS80"),
        ("zx.3dos.ss40", "ZX +3DOS SS40"),
        ("zx.trdos.ds80", "ZX TR-DOS DS80"),
        ("zx.plusd.ds80", "ZX +D DS80"),
        ("zx.opus.ds80", "ZX Opus DS80"),
        ("zx.opus.ss40", "ZX Opus SS40"),
        ("zx.d80.ds80", "ZX D80"),
        ("zx.fdd3000.ds80", "ZX FDD3000 DS80"),
        ("zx.fdd3000.ss40", "ZX FDD3000 SS40"),
        ("zx.kempston.ds80", "ZX Kempston DS80"),
        ("zx.kempston.ss40", "ZX Kempston SS40"),
        ("zx.quorum.ds80", "ZX Quorum"),
        ("zx.rocky.ds80", "ZX Rocky DS80"),
        ("zx.rocky.ss40", "ZX Rocky SS40"),
        ("zx.turbodrive.ds40", "ZX Turbodrive DS40"),
        ("zx.turbodrive.ds80", "ZX Turbodrive DS80"),
        ("zx.watford.ds80", "ZX Watford DS80"),
        ("zx.watford.ss40", "ZX Watford SS40"),
        ("datageneral.2f", "Data General 2F"),
        ("dec.rx01", "DEC RX01"),
        ("dec.rx02", "DEC RX02"),
        ("eagle.dsqd.800", "Eagle DSQD"),
        ("eagle.ssqd.400", "Eagle SSQD"),
        ("epson.qx10.320", "Epson QX-10 320"),
        ("epson.qx10.396", "Epson QX-10 396"),
        ("epson.qx10.399", "Epson QX-10 399"),
        ("epson.qx10.400", "Epson QX-10 400"),
        ("epson.qx10.booter", "Epson QX-10 Booter"),
        ("epson.qx10.logo", "Epson QX-10 Logo"),
        ("gem.1600", "GEM 1,6 MB"),
        ("hp.mmfm.9885", "HP 9885"),
        ("hp.mmfm.9895", "HP 9895"),
        ("kaypro.dsdd.40", "Kaypro DSDD40"),
        ("kaypro.dsdd.80", "Kaypro DSDD80"),
        ("kaypro.ssdd.40", "Kaypro SSDD40"),
        ("luxor.80", "Luxor 80"),
        ("luxor.160", "Luxor 160"),
        ("luxor.320", "Luxor 320"),
        ("luxor.640", "Luxor 640"),
        ("luxor.1000.abcnet", "Luxor 1000 ABCnet"),
        ("luxor.1000.data", "Luxor 1000 Daten"),
        ("luxor.1000.program", "Luxor 1000 Programm"),
        ("micropolis.48tpi.ss", "Micropolis 48tpi SS"),
        ("micropolis.48tpi.ds", "Micropolis 48tpi DS"),
        ("micropolis.100tpi.ss", "Micropolis 100tpi SS"),
        ("micropolis.100tpi.ds", "Micropolis 100tpi DS"),
        ("mm1.os9.80dshd_32", "MM/1 OS-9 32"),
        ("mm1.os9.80dshd_33", "MM/1 OS-9 33"),
        ("mm1.os9.80dshd_36", "MM/1 OS-9 36"),
        ("mm1.os9.80dshd_37", "MM/1 OS-9 37"),
        ("northstar.fm.ss", "North Star FM SS"),
        ("northstar.fm.ds", "North Star FM DS"),
        ("northstar.mfm.ss", "North Star MFM SS"),
        ("northstar.mfm.ds", "North Star MFM DS"),
        ("occ1.sd", "Osborne SD"),
        ("occ1.dd", "Osborne DD"),
        ("olivetti.m20", "Olivetti M20"),
        ("sci.prophet", "SCI Prophet"),
        ("tsc.flex.ssdd", "TSC FLEX SSDD"),
        ("tsc.flex.dsdd", "TSC FLEX DSDD"),
        ("xerox.860.ss", "Xerox 860 SS"),
        ("xerox.860.dssd", "Xerox 860 DSSD"),
        ("raw.125", "Roh 125 kbit/s"),
        ("raw.250", "Roh 250 kbit/s"),
        ("raw.500", "Roh 500 kbit/s"),
    };

    /// <summary>
    /// Any other key, including "other" from SystemOf, gives an empty array rather than null; known
    /// keys return the shared static arrays themselves, not copies.
    /// </summary>
    public static DiskProfile[] ForSystem(string system) => system switch
    {
        "amiga" => Amiga,
        "c64" => C64,
        "atari" => Atari,
        "apple2" => Apple2,
        _ => Array.Empty<DiskProfile>(),
    };

    /// <summary>
    /// Matches the same three extensions that GuessFormat maps to G64Format, ignoring case, so
    /// "Disk.NIB" counts.
    /// </summary>
    public static bool IsG64Like(string path)
    {
        // Path.GetExtension keeps the leading dot and gives an empty string when there is none, so
        // a path without an extension yields false.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".g64" or ".nib" or ".nbz";
    }

    /// <summary>
    /// Unlike IsG64Like this takes the extension itself and does not lowercase it, so callers must
    /// pass it lowercased with its dot; ".SCP" gives false.
    /// </summary>
    public static bool IsFlux(string ext) => ext is ".scp" or ".hfe" or ".raw" or ".a2r";

    /// <summary>
    /// Format-Bezeichner aus Dateiendung, Bildgröße und ggf. Kopfdaten (null wenn unbekannt).
    /// </summary>
    public static string? GuessFormat(string path)
    {
        // Lowercased once so every arm below matches regardless of the file's spelling.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // If the file is missing or unreadable, size stays 0: .adf then gives DD, .st gives
        // "atarist.360" (the header read fails too), .img and .ima give "ibm.160", and .atr, .dsk
        // and .nsi give null.
        long size = 0;
        try { size = new FileInfo(path).Length; } catch { }
        // Example: an .adf of 1,802,240 bytes (80 × 2 × 22 × 512) reaches the 1,700,000 threshold
        // and gives "amiga.amigados_hd", while 901,120 bytes gives DD. The .atr sizes accept each
        // capacity with or without 16 extra bytes, and .atx takes 130 KB only when AtxDensity
        // returns exactly 1, so a failed read means 90 KB. An .msa with an unrecognized header
        // gives null because it has no size fallback.
        return ext switch
        {
            ".adf" => size >= 1700000 ? "amiga.amigados_hd" : "amiga.amigados",
            ".d64" => "commodore.1541",
            ".g64" or ".nib" or ".nbz" => G64Format,
            ".d71" => "commodore.1571",
            ".d81" => "commodore.1581",
            ".msa" => MsaFormat(path),
            ".st" => StFormat(path) ??
                // ST-Größenordnungen aus der Bildgröße:
                (size <= 360 * 1024 ? "atarist.360" :
                    size <= 400 * 1024 ? "atarist.400" :
                    size <= 440 * 1024 ? "atarist.440" :
                    size <= 720 * 1024 ? "atarist.720" :
                    size <= 800 * 1024 ? "atarist.800" : "atarist.880"),
            ".atr" => size is 92176 or 92160 ? "atari.90"
                    : size is 133136 or 133120 ? "atari.130" : null,
            ".atx" => AtxDensity(path) == 1 ? "atari.130" : "atari.90",
            ".woz" => "apple2.appledos.140",
            ".do" => "apple2.appledos.140",
            ".po" => "apple2.prodos.140",
            ".dsk" => size == 143360 ? "apple2.appledos.140" : null,
            ".nsi" => size switch { 89600 => "northstar.fm.ss", 179200 => "northstar.mfm.ss", 358400 => "northstar.mfm.ds", _ => null },
            // Nackte IMG/IMA: der Dateiname sagt nichts, die Bildgröße alles
            ".img" => size switch { 92160 => "atari.90", 133120 => "atari.130", 143360 => "apple2.nofs.140", _ => ImaFormat(size) },
            ".ima" => ImaFormat(size),
            _ => null,
        };
    }

    /// <summary>
    /// The first bound the size does not exceed wins, so sizes between standard capacities round
    /// up: 737,280 bytes gives "ibm.720", one byte more gives "ibm.1200", and anything above
    /// 1,474,560 gives "ibm.2880".
    /// </summary>
    private static string ImaFormat(long size) => size switch
    {
        <= 160 * 1024 => "ibm.160", <= 180 * 1024 => "ibm.180", <= 320 * 1024 => "ibm.320",
        <= 360 * 1024 => "ibm.360", <= 720 * 1024 => "ibm.720", <= 1200 * 1024 => "ibm.1200",
        <= 1440 * 1024 => "ibm.1440", _ => "ibm.2880"
    };

    /// <summary>
    /// Returns the byte at offset 18 of the file, or 0 when fewer than 19 bytes come back or any
    /// exception occurs; GuessFormat treats only 1 as the 130 KB density.
    /// </summary>
    private static int AtxDensity(string path)
    {
        try
        {
            // The using declaration closes the file when the method returns, on every path
            // including the early return.
            using var fs = File.OpenRead(path);
            var h = new byte[19];
            // A read that yields fewer bytes than the buffer returns 0, which GuessFormat turns
            // into "atari.90".
            if (fs.Read(h, 0, h.Length) != h.Length) return 0;
            return h[18];
        }
        catch { return 0; }
    }

    /// <summary>
    /// Der BPB (Offset 24/26) nennt Sektoren/Spur und Seiten; passt die Bildgröße
    /// nicht zu 79..84 Zylindern, bleibt es bei null.
    /// </summary>
    private static string? StFormat(string path)
    {
        // Any exception while opening or reading makes the method return null, so GuessFormat
        // falls back to the size ranges.
        try
        {
            using var fs = File.OpenRead(path);
            var h = new byte[32];
            if (fs.Read(h, 0, 32) < 32) return null;
            // Both fields are 16-bit little-endian; bytes 09 00 at offset 24 and 02 00 at offset
            // 26 give 9 sectors per track and 2 sides.
            int spt = h[24] | (h[25] << 8), sides = h[26] | (h[27] << 8);
            long bpc;
            // Bytes per cylinder; a zero field makes this 0, which the next check must catch
            // before dividing.
            try { bpc = checked((long)spt * 512 * sides); }
            catch (OverflowException) { return null; }
            // The range tests come first so that || short-circuits before fs.Length % bpc can
            // divide by zero when spt or sides is 0.
            if (spt is < 9 or > 11 || sides is < 1 or > 2 || fs.Length % bpc != 0)
                return null;
            // Example: 9 sectors and 2 sides give 9,216 bytes per cylinder; a 737,280-byte image
            // is exactly 80 cylinders and maps to "atarist.720", and 82 cylinders (755,712 bytes)
            // is also accepted.
            long cyl = fs.Length / bpc;
            if (cyl is < 79 or > 84) return null; // kein 80-Zylinder-Disk
            return (spt, sides) switch
            {
                (9, 1) => "atarist.360", (10, 1) => "atarist.400",
                (11, 1) => "atarist.440", (9, 2) => "atarist.720",
                (10, 2) => "atarist.800", (11, 2) => "atarist.880",
                _ => "atarist.880"
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// MSA-Kopf: 0x0E 0x0F, Sektoren/Spur (BE), (Seiten-1) (BE).
    /// </summary>
    private static string? MsaFormat(string path)
    {
        // Returns null when the file is shorter than 10 bytes, lacks the two marker bytes, or the
        // header read throws.
        try
        {
            using var fs = File.OpenRead(path);
            var h = new byte[10];
            if (fs.Read(h, 0, 10) < 10 || h[0] != 0x0E || h[1] != 0x0F) return null;
            // Both fields are big-endian and the side count is stored minus one: bytes 00 09 00 01
            // give 9 sectors and 2 sides, hence "atarist.720". Any side count other than 1 goes to
            // the double-sided arms, and sector counts outside 9–11 give null.
            int spt = (h[2] << 8) | h[3], sides = ((h[4] << 8) | h[5]) + 1;
            return (spt, sides) switch
            {
                (9, 1) => "atarist.360", (10, 1) => "atarist.400",
                (11, 1) => "atarist.440", (9, _) => "atarist.720",
                (10, _) => "atarist.800", (11, _) => "atarist.880",
                _ => null,
            };
        }
        catch { return null; }
    }

    /// <summary>DiskProfile.System eines Format-Bezeichners ("other" wenn unbekannt).</summary>
    public static string SystemOf(string format)
    {
        // Plain prefix tests; everything not matched here or in the Commodore list below, such as
        // every "ibm." identifier, becomes "other", for which ForSystem returns an empty array.
        if (format.StartsWith("amiga.")) return "amiga";
        if (format.StartsWith("atarist.") || format.StartsWith("atari.")) return "atari";
        if (format.StartsWith("apple2.")) return "apple2";
        return format is "commodore.1541" or "commodore.1571" or "commodore.1581" or G64Format ? "c64" : "other";
    }

    /// <summary>Anzeigename zu einem Format-Bezeichner (sonst der Bezeichner selbst).</summary>
    public static string TextOf(string format)
    {
        // Linear scan of All that returns the first label whose identifier matches exactly, e.g.
        // "atarist.440" gives "Atari ST 440 KB"; an identifier missing from All is returned
        // unchanged.
        foreach (var (f, t) in All)
            if (f == format) return t;
        return format;
    }

    /// <summary>
    /// Bekannte Bildformate (Dateiendungen).
    /// </summary>
    public static readonly string[] AllImageTypes =
    {
        ".adf",".d64",".g64",".nbz",".nib",".d71",".d81",".scp",".hfe",".ipf",".img",".ima",".st",".msa",
        ".dsk",".edsk",".imd",".td0",".do",".po",".ssd",".dsd",".adl",".adm",".ads",".d88",".dim",".dmk",
        ".fdi",".hdm",".mgt",".nfd",".nsi",".sf7",".xdf",".fd",".dcp",".d1m",".d2m",".d4m",".a2r",".raw",
        ".ctr",".atr",".atx",".woz"
    };
}
