using System.IO;

namespace RetroFluxer.Services;

/// <summary>
/// DMK-Abbild (TRS-80): 16 Byte Kopf mit Schreibschutz, Spurzahl, Spurlänge und Flags (Bit 4 einseitig,
/// Bit 6 nur einfache Dichte, Bit 7 Dichte übergehen), dann je Spur und Seite 64 Zeiger auf die
/// ID-Marken (Bit 15 = doppelte Dichte) und die rohen Bytes der Spur. Die Bytes werden wieder zu
/// Bitzellen; an den Adressmarken stehen die Syncwörter mit fehlendem Takt.
/// </summary>
public static class DmkImage
{
    public static List<ImageTrack> Load(string path, int maxCyl)
    {
        var d = File.ReadAllBytes(path);
        int cyls = d[1], len = d[2] | d[3] << 8, flags = d[4];
        int heads = (flags & 0x10) != 0 ? 1 : 2;
        var list = new List<ImageTrack>();
        for (int c = 0; c < cyls && c <= maxCyl; c++)
            for (int h = 0; h < heads; h++)
            {
                // Tracks follow the header cylinder by cylinder, both sides of a cylinder together.
                int p = 16 + (c * heads + h) * len;
                if (p + len > d.Length) return list;
                list.Add(LoadTrack(d.AsSpan(p, len).ToArray(), c, h, flags));
            }
        return list;
    }

    private static ImageTrack LoadTrack(byte[] t, int cyl, int head, int flags)
    {
        var idams = new List<int>();
        bool mfm = false;
        for (int i = 0; i < 64; i++)
        {
            int w = t[2 * i] | t[2 * i + 1] << 8;
            if (w == 0) break;
            // The pointer counts from the start of the track, table included, to the FE byte.
            idams.Add((w & 0x3FFF) - 128);
            mfm |= (w & 0x8000) != 0;
        }
        // Eine Spur ohne ID-Marken ist unformatiert.
        if (idams.Count == 0) return new ImageTrack { Cyl = cyl, Head = head };
        var raw = t[128..];
        bool fm = !mfm;
        // Single-density bytes are stored twice in a file that is not single density only.
        if (fm && (flags & 0xC0) == 0)
        {
            raw = raw.Where((_, i) => i % 2 == 0).ToArray();
            idams = idams.Select(x => x / 2).ToList();
        }
        // Bytes written with a missing clock: the A1 (MFM) or the mark itself (FM, clock C7) before
        // each ID and data mark, and the C2 (FM: FC with clock D7) of the index mark.
        var words = new Dictionary<int, int>();
        void Sync(int at, int b)
        {
            if (fm) words[at] = IbmLayout.FmSync(b, b == 0xFC ? 0xD7 : 0xC7);
            else for (int k = at - 3; k < at; k++) words[k] = b == 0xFC ? 0x5224 : 0x4489;
        }
        bool Marked(int at, int pre) => at >= 3 && at < raw.Length
            && (fm ? raw[at - 1] == 0 : raw[at - 1] == pre && raw[at - 2] == pre && raw[at - 3] == pre);
        foreach (int at in idams.Where(x => x >= 3 && x < raw.Length))
        {
            Sync(at, 0xFE);
            // The data mark follows the 7 bytes of the ID field within 43 bytes (FM: 30), as the
            // FDC looks for it.
            for (int q = at + 7; q < Math.Min(raw.Length, at + 7 + (fm ? 30 : 43)); q++)
                if (raw[q] is >= 0xF8 and <= 0xFB && Marked(q, 0xA1)) { Sync(q, raw[q]); break; }
        }
        for (int q = 3; q < idams.Min(); q++)
            if (raw[q] == 0xFC && Marked(q, 0xC2)) { Sync(q, 0xFC); break; }

        // The track buffer is usually a little longer than the track: 5¼" disks turn at 300 rpm
        // with 3125 (FM) or 6250 (MFM) bytes; a longer track is an 8" one at 360 rpm and twice the
        // rate. The bytes of one revolution are kept, a shorter track is filled with gap bytes.
        bool fast = raw.Length > (fm ? 3125 : 6250) * 1.1;
        double rev = fast ? 60.0 / 360 : 0.2, cell = (fm ? 4e-6 : 2e-6) / (fast ? 2 : 1);
        int n = (int)Math.Round(rev / (16 * cell));
        var bits = new byte[n * 16];
        int last = 0, o = 0;
        for (int i = 0; i < n; i++)
        {
            if (words.TryGetValue(i, out int w))
            {
                for (int k = 15; k >= 0; k--) bits[o++] = (byte)((w >> k) & 1);
                last = w & 1;
                continue;
            }
            int b = i < raw.Length ? raw[i] : fm ? 0xFF : 0x4E;
            for (int k = 7; k >= 0; k--)
            {
                int x = (b >> k) & 1;
                // FM has a clock in every cell pair; MFM only between two zero data bits.
                bits[o++] = (byte)(fm || last == 0 && x == 0 ? 1 : 0);
                bits[o++] = (byte)x;
                last = x;
            }
        }
        return ImageTrack.FromBits(cyl, head, bits, rev);
    }
}
