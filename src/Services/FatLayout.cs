using System.Linq;

namespace RetroFluxer.Services;

/// <summary>Liest die BPB eines FAT12-Datenträgerabbilds: wo ist was, wieviele Heads, wie gross ist ein Cluster.</summary>
internal sealed class FatLayout
{
    /// <summary>
    /// _fat is the byte offset of the first FAT and _data the first data sector; both are set only
    /// by Read.
    /// </summary>
    readonly byte[] _d; int _fat, _data, _copies, _fatBytes;
    public int RootOffset, RootEntries, Clusters, ClusterSize, Heads, Spt, Total;
    FatLayout(byte[] d) => _d = d;
    /// <summary>
    /// Little-endian 16-bit word at byte offset o, as BPB fields are stored.
    /// </summary>
    static int W(byte[] d, int o) => d[o] | d[o + 1] << 8;

    /// <summary>Liest die BPB. Fehlt eine gültige BPB, wird ein PC-Abbild an der Medienkennung (Byte 512, gefolgt von 0xFF 0xFF) und seiner Grösse erkannt.</summary>
    public static FatLayout? Read(byte[] d, bool pc)
    {
        // The fallback reads bytes 512 to 514, so anything shorter than two sectors is rejected
        // before any field is touched.
        if (d.Length < 1024) return null;
        int bps = W(d, 11), sp = d[13], res = W(d, 14), nf = d[16], re = W(d, 17), tot = W(d, 19),
            spf = W(d, 22), spt = W(d, 24), heads = W(d, 26);
        if (bps != 512 || sp is 0 or > 64 || nf is 0 or > 2 || spf is 0 or > 64 || re is 0 or > 1024 || res == 0)
        {
            // Abbild ohne BPB, aber mit Medienkennung am Anfang der FAT: daraus folgt die Geometrie
            if (!pc || d[513] != 0xFF || d[514] != 0xFF) return null;
            // Images without a BPB are assumed to have one reserved sector and two FATs; the
            // switch below supplies the rest from the media byte, and only when the image size in
            // KiB matches.
            res = 1; nf = 2;
            (sp, re, spf, spt, heads) = d[512] switch
            {
                0xFE when d.Length / 1024 == 160 => (1, 64, 1, 8, 1),
                0xFC when d.Length / 1024 == 180 => (1, 64, 2, 9, 1),
                0xFF when d.Length / 1024 == 320 => (2, 112, 1, 8, 2),
                0xFD when d.Length / 1024 == 360 => (2, 112, 2, 9, 2),
                _ => (0, 0, 0, 0, 0),
            };
            if (sp == 0) return null;
            tot = d.Length / 512;
        }
        // A zero sector count in the BPB means the count is taken from the image length instead.
        if (tot == 0) tot = d.Length / 512;
        // The root directory follows the reserved sectors and all FAT copies; data starts after
        // it, rounded up to whole sectors, e.g. 112 entries take 7 sectors.
        int root = res + nf * spf, data = root + (re * 32 + 511) / 512;
        // The cluster count is capped by the image size and by how many 12-bit entries one FAT
        // holds, minus the two reserved entries; a 2-sector FAT allows 1024*2/3-2 = 680.
        int cl = Math.Min(Math.Max(0, (tot - data) / sp), spf * 512 * 2 / 3 - 2);
        return new FatLayout(d) { _fat = res * 512, _copies = nf, _fatBytes = spf * 512, _data = data, RootOffset = root * 512, RootEntries = re,
            ClusterSize = sp * 512, Clusters = cl, Heads = heads, Spt = spt, Total = tot };
    }
    /// <summary>
    /// Cluster numbering starts at 2, so cluster 2 lies at the first data sector.
    /// </summary>
    public int Offset(int cl) => _data * 512 + (cl - 2) * ClusterSize;
    /// <summary>The next cluster of a chain, read from the FAT copy <paramref name="copy"/> (a disk
    /// with one FAT has only copy 0).</summary>
    public int Next(int cl, int copy = 0)
    {
        // FAT12 entries are 1.5 bytes wide: cluster 5 starts at byte 7, and as an odd cluster it
        // uses the upper 12 bits of the word there.
        int a = _fat + Math.Min(copy, _copies - 1) * _fatBytes + cl * 3 / 2;
        // Reads past the end of the image count as end of chain.
        if (a + 1 >= _d.Length) return 0xFFF;
        int v = _d[a] | _d[a + 1] << 8;
        return (cl & 1) != 0 ? v >> 4 : v & 0xFFF;
    }

    /// <summary>Sets the FAT entry of a cluster in every FAT copy.</summary>
    public void Set(int cl, int value)
    {
        for (int k = 0; k < _copies; k++)
        {
            int a = _fat + k * _fatBytes + cl * 3 / 2;
            if (a + 1 >= _d.Length) return;
            if ((cl & 1) != 0)
            {
                _d[a] = (byte)(_d[a] & 0x0F | value << 4 & 0xF0);
                _d[a + 1] = (byte)(value >> 4);
            }
            else
            {
                _d[a] = (byte)value;
                _d[a + 1] = (byte)(_d[a + 1] & 0xF0 | value >> 8 & 0x0F);
            }
        }
    }

    /// <summary>Dateinamen: Umlaute liegen auf PC (Code-Page 437) und Atari an denselben Stellen (0x81/0x84/0x8E/0x94/0x99/0x9A),
    /// nur ß unterscheidet sich (PC 0xE1, Atari 0x9E).</summary>
    public static string Text(byte[] d, int o, int len, bool pc) => new(d.Skip(o).Take(len).Select(b => b switch
    {
        0x81 => '\u00FC', 0x84 => 'ä', 0x8E => 'Ä', 0x94 => 'ö', 0x99 => 'Ö', 0x9A => 'Ü', 0xE1 when pc => 'ß', 0x9E when !pc => 'ß', _ => (char)b
    }).ToArray());
}
