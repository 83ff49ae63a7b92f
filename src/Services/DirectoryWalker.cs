using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// Welche Spuren braucht das Dateisystem (Root, Bitmap bzw. FAT, Verzeichnisse) noch, weil sie bisher fehlen?
/// </summary>
public static class DirectoryWalker
{
    /// <summary>Amiga-Root + Bitmap-Blöcke + Verzeichniskette: welche Einträge von <paramref name="have"/> fehlen dafür noch?</summary>
    public static HashSet<int> AmigaMissing(byte[] img, bool[] have)
    {
        var missing = new HashSet<int>();
        int total = img.Length / 512, spt = total / have.Length;
        // Marks the track of sector o as missing and reports false; sectors past the have array
        // are rejected without being recorded.
        bool Present(int o) { int p = o / spt; if (p >= have.Length) return false; if (!have[p]) { missing.Add(p); return false; } return true; }
        int L(int b, int off) { int p = b * 512 + off; return img[p] << 24 | img[p + 1] << 16 | img[p + 2] << 8 | img[p + 3]; }

        // The Amiga root block lies in the middle of the disk, e.g. block 880 of 1760.
        int rootBlk = total / 2;
        var seen = new HashSet<int>();
        var dirs = new Queue<int>(new[] { rootBlk });
        while (dirs.Count > 0)
        {
            int b = dirs.Dequeue();
            // seen stops loops in corrupt hash chains; block numbers 0 and 1 are the boot blocks
            // and are never followed.
            if (b < 2 || b >= total || !seen.Add(b) || !Present(b)) continue;   // Present meldet den Sektor als lückig
            if (L(b, 0) != 2) continue;                       // T_HEADER
            int type = L(b, 508);
            if (b == rootBlk)
            {
                if (type != 1) continue;
                // The 25 bitmap block pointers of the root are only checked for presence and never
                // walked.
                for (int i = 0; i < 25; i++) { int f = L(b, 316 + i * 4); if (f > 1 && f < total) Present(f); }
            }
            // The 72 hash-table slots are walked for the root and for user directories; file
            // headers only add their chain link.
            if (type is 1 or 2) for (int h = 0; h < 72; h++) { var child = L(b, 24 + h * 4); if (child > 1 && child < total) dirs.Enqueue(child); }
            // The root has no hash-chain successor, so only other blocks follow the link at offset
            // 496.
            if (b != rootBlk) { var next = L(b, 496); if (next > 1 && next < total) dirs.Enqueue(next); }
        }
        return missing;
    }

    /// <summary>FAT12-Root + Verzeichniskette (BPB-Lage): welche Sektoren gehören zum Inhaltsverzeichnis?
    /// Ohne gültige BPB gibt es keinen verlässlichen Startpunkt - dann wird nichts gemeldet.</summary>
    public static HashSet<int> AtariMissing(byte[] img, bool[] have, int heads)
    {
        var missing = new HashSet<int>();
        int total = img.Length / 512, spt = total / have.Length;
        bool Present(int at) { int b = at / spt; if (b >= have.Length) return false; if (!have[b]) { missing.Add(b); return false; } return true; }

        // Without sector 0 the BPB cannot be read, so only the boot track is reported.
        if (!Present(0)) return missing;
        int spc = img[13], reserved = img[14] | img[15] << 8, nfat = img[16],
            rootEntries = img[17] | img[18] << 8, spf = img[22] | img[23] << 8;
        if (spc == 0 || nfat is 0 or > 2 || spf == 0 || rootEntries == 0) return missing;
        int rootStart = reserved + nfat * spf, rootSize = (rootEntries * 32 + 511) / 512, data = rootStart + rootSize;
        bool rootOk = true;
        // Only the first FAT copy is needed to follow cluster chains.
        for (int s = reserved; s < reserved + spf; s++) rootOk &= Present(s);
        for (int s = rootStart; s < data; s++) rootOk &= Present(s);
        // Subdirectories are only searched once the first FAT and the whole root are present.
        if (!rootOk) return missing;

        int Fat(int cl) { int b = reserved * 512 + cl * 3 / 2; if (b + 1 >= img.Length) return 0xFFF;
            int v = img[b] | img[b + 1] << 8; return (cl & 1) == 1 ? v >> 4 : v & 0xFFF; }
        // Unterverzeichnisse folgen der Clusterkette der FAT; ungültige Nummern, die Grenze von 512 Clustern
        // und schon gesehene Cluster beenden die Kette, so dass keine Zyklen entstehen.
        var queue = new Queue<List<int>>();
        queue.Enqueue(Enumerable.Range(rootStart, rootSize).ToList());
        var tasted = new HashSet<int>();
        while (queue.Count > 0)
        {
            var blocks = queue.Dequeue();
            bool last = false;
            foreach (int b in blocks)
            {
                // Once an end marker is found, the remaining sectors of this directory are
                // skipped.
                if (last || b >= total || !Present(b)) continue;        // ausserhalb des Abbilds oder Sektor fehlt
                for (int i = 0; i < 16 && !last; i++)
                {
                    int o = b * 512 + i * 32; byte first = img[o];
                    if (first == 0) { last = true; break; }                    // Verzeichnisende
                    if (first == 0x2E || first == 0xE5) continue;              // geloescht / Selbstverweis
                    // Volume labels also carry attribute 0x08 and are not directories.
                    if ((img[o + 11] & 0x10) == 0 || (img[o + 11] & 0x08) != 0) continue; // kein Unterverzeichnis
                    int cl = img[o + 26] | img[o + 27] << 8;
                    var sub = new List<int>();
                    // tasted is shared by all directories, so a cluster already taken from any
                    // chain is never queued again.
                    for (int guard = 0; cl >= 2 && cl < 0xFF0 && guard < 512 && tasted.Add(cl); guard++)
                    {
                        // Cluster cl maps to spc consecutive sectors from the data start, e.g.
                        // cluster 3 with 2 sectors per cluster maps to data+2 and data+3.
                        for (int s = 0; s < spc; s++) sub.Add(data + (cl - 2) * spc + s);
                        cl = Fat(cl);
                    }
                    if (sub.Count > 0) queue.Enqueue(sub);
                }
            }
        }
        return missing;
    }
}
