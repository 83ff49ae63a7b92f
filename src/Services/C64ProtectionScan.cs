/*
 * Walks the directory of a 683-block D64 image, rebuilds each file by following its sector links,
 * and searches the file bytes for the encrypting loop, its decrypted counterpart or the
 * sync-timing loop. Spt and Offset turn a track/sector pair into a byte offset for both the
 * directory walk and the file chains. The first file that matches decides the result. Images that
 * are too short give null, and so does any exception thrown while reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// Erkennt in den Dateien eines D64-Images den Messcode bekannter Kopierschutz-Arten.
/// </summary>
public static class C64ProtectionScan
{
    /// <summary>Verschlüsselungsschleife der Spurlage-Prüfung (eor #$12 über $1c90–$1d17).</summary>
    private static readonly byte[] WernerStub =
    {
        0xA9, 0x90,                   // lda #$90
        0x85, 0xF9,                   // sta $f9
        0xA9, 0x1C,                   // lda #$1c
        0x85, 0xFA,                   // sta $fa
        0xA0, 0x00,                   // ldy #0
        0xB1, 0xF9,                   // lda ($f9),y
        0x49, 0x12,                   // eor #$12
        0x91, 0xF9,                   // sta ($f9),y
        0xC8,                         // iny
        0xC0, 0x88,                   // cpy #$88
        0xD0, 0xF5,                   // bne
    };

    /// <summary>Rainbow-Arts-Messung: ldx #0 / ldy #0 / iny / bne / inx / lda $1c00 / bpl — Sync-Zeitmessung.</summary>
    private static readonly byte[] RainbowMeasure =
    {
        0xA2, 0x00,                   // ldx #0
        0xA0, 0x00,                   // ldy #0
        0xC8,                         // iny
        0xD0, 0x01,                   // bne
        0xE8,                         // inx
        0xAD, 0x00, 0x1C,             // lda $1c00
        0x10, 0xF7,                   // bpl
        0x8E, 0x00, 0x06,             // stx $0600
        0x8C, 0x01, 0x06,             // sty $0601
    };

    /// <summary>Sektoren je Spur in einem regulären 683-Block-D64 (1541).</summary>
    private static readonly int[] Spt = Enumerable.Repeat(21, 17)
        .Concat(Enumerable.Repeat(19, 7))
        .Concat(Enumerable.Repeat(18, 6))
        .Concat(Enumerable.Repeat(17, 5))
        .ToArray();

    /// <summary>
    /// Protection is the detected kind, File the directory name of the file that matched, and
    /// Reason a readable explanation.
    /// </summary>
    public sealed record Result(CopyProtection Protection, string File, string Reason);

    /// <summary>
    /// Files are checked in directory order, and for each file the track-alignment test runs before
    /// the Rainbow test, so a file holding both patterns reports track alignment.
    /// </summary>
    public static Result? Scan(byte[] d64)
    {
        try
        {
            // The length is only a lower bound, so longer images are scanned as well.
            if (d64.Length < 683 * 256)
            {
                return null;                                    // nur reguläre 683-Block-Images auswerten
            }
            foreach (var (name, data) in Files(d64))
            {
                // Either the encrypted loop or the already decrypted measuring code counts as the
                // track-alignment check.
                if (IndexOf(data, WernerStub) >= 0 || Decrypted(data))
                {
                    return new Result(CopyProtections.ById("trackalign")!, name,
                        $"Lader „{name}“ enthält die Spurlage-Prüfung (Messcode für die 1541, verschlüsselt)");
                }
                if (IndexOf(data, RainbowMeasure) >= 0)
                {
                    return new Result(CopyProtections.ById("rainbowarts")!, name,
                        $"Lader „{name}“ misst in der 1541 die Länge der langen Sync auf Spur 36");
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>Entschlüsselter Messcode: "lda $19 / ldx $07 / sta $0380,x / dec $06 / dec $07".</summary>
    private static bool Decrypted(byte[] data)
    {
        var sig = new byte[] { 0xA5, 0x19, 0xA6, 0x07, 0x9D, 0x80, 0x03, 0xC6, 0x06, 0xC6, 0x07 };
        return IndexOf(data, sig) >= 0;
    }

    /// <summary>
    /// Sums the sector counts of all tracks before t, adds s and scales by 256; t is 1-based and s
    /// is 0-based. Example: track 18 sector 1 gives (17*21 + 1) * 256 = 91,648.
    /// </summary>
    private static int Offset(int t, int s) => (Spt.Take(t - 1).Sum() + s) * 256;

    /// <summary>Die verketteten Dateien durch das Verzeichnis (Ketten- und Schleifenschutz).</summary>
    private static IEnumerable<(string Name, byte[] Data)> Files(byte[] d)
    {
        // The directory chain starts at track 18 sector 1. guardDir caps the walk at 19 directory
        // sectors, and seenDir ends it when a packed track*32+sector key comes up a second time.
        int track = 18, sector = 1, guardDir = 0;
        var seenDir = new HashSet<int>();
        while (track >= 1 && track <= 35 && guardDir++ < 19 && seenDir.Add(track * 32 + sector))
        {
            var o = Offset(track, sector);
            // Each 256-byte directory sector holds 8 entries of 32 bytes. Its first two bytes are
            // the link that is read after this loop.
            for (var e = 0; e < 8; e++)
            {
                var p = o + e * 32;
                // Entries whose file-type byte has its low three bits clear are skipped.
                if ((d[p + 2] & 0x07) == 0)
                {
                    continue;
                }
                var t = d[p + 3];
                var s = d[p + 4];
                // The name field is at most 16 bytes and is cut at the first 0xA0 or 0 byte. Each
                // byte becomes a char unchanged.
                var name = new string(d.Skip(p + 5).Take(16).TakeWhile(b => b != 0xA0 && b != 0).Select(b => (char)b).ToArray());
                var content = new List<byte>();
                var guard = new HashSet<int>();
                // Following the chain stops at an out-of-range track, a sector beyond that track's
                // count, a sector already visited, or 200,000 collected bytes.
                while (t >= 1 && t <= 35 && s < Spt[t - 1] && guard.Add(t * 32 + s) && content.Count < 200_000)
                {
                    var q = Offset(t, s);
                    var nt = d[q];
                    var ns = d[q + 1];
                    // A link track of 0 marks the last block, and its sector byte gives the last
                    // used byte index. For example, 80 takes 79 bytes from offset 2. Math.Max
                    // turns 0 into an empty take.
                    if (nt == 0)
                    {
                        content.AddRange(d.Skip(q + 2).Take(Math.Max(0, ns - 1)));
                        break;
                    }
                    // A linked block contributes its 254 bytes after the 2-byte link.
                    content.AddRange(d.Skip(q + 2).Take(254));
                    t = nt;
                    s = ns;
                }
                // Files are yielded lazily, so enumeration stops as soon as Scan returns on a
                // match.
                yield return (name, content.ToArray());
            }
            // The first two bytes of the current directory sector name the next one, and track 0
            // ends the directory.
            track = d[o];
            sector = d[o + 1];
            if (track == 0)
            {
                break;
            }
        }
    }

    /// <summary>
    /// A plain left-to-right search that returns the first offset where n matches completely, or
    /// -1. An empty n matches at 0.
    /// </summary>
    private static int IndexOf(byte[] h, byte[] n)
    {
        for (var i = 0; i + n.Length <= h.Length; i++)
        {
            var j = 0;
            while (j < n.Length && h[i + j] == n[j])
            {
                j++;
            }
            if (j == n.Length)
            {
                return i;
            }
        }
        return -1;
    }
}
