using System.IO;
using System.Text;

namespace RetroFluxer.Services;

/// <summary>
/// Erweitertes CPC-Abbild (EDSK): ein Kopf mit der Tabelle der Spurlängen, dann je Spur ein Block
/// „Track-Info" mit der Sektorliste (C, H, R, N, ST1, ST2, gespeicherte Länge) und den Sektordaten.
/// Beim Laden werden die Spuren über <see cref="IbmLayout"/> zu Bitzellen kodiert.
/// </summary>
public static class EdskImage
{
    private const string Signature = "EXTENDED CPC DSK File\r\nDisk-Info\r\n";

    /// <summary>
    /// Nur der Dateiinhalt zählt: eine .dsk-Datei ist EDSK, wenn sie mit der Kennung beginnt. Eine
    /// Datei, die sich nicht lesen lässt, ist keine.
    /// </summary>
    public static bool IsEdsk(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            var head = new byte[Signature.Length];
            return f.Read(head, 0, head.Length) == head.Length && Encoding.ASCII.GetString(head) == Signature;
        }
        catch (IOException) { return false; }
    }

    public static List<ImageTrack> Load(string path, int maxCyl)
    {
        var d = File.ReadAllBytes(path);
        if (d.Length < 256 || Encoding.ASCII.GetString(d, 0, Signature.Length) != Signature)
            throw new InvalidDataException("Keine EDSK-Datei.");
        int cyls = d[0x30], sides = d[0x31];
        var list = new List<ImageTrack>();
        int p = 0x100;
        for (int i = 0; i < cyls * sides; i++)
        {
            // The table holds the high byte of each track's length, info block included; 0 is a
            // track that is not in the file.
            int len = d[0x34 + i] * 256;
            if (len == 0) continue;
            if (i / sides <= maxCyl) list.Add(LoadTrack(d, p, i / sides, i % sides));
            p += len;
        }
        return list;
    }

    /// <summary>
    /// Eine Spur aus ihrem Block. Datenrate 1 (SD/DD), 2 (HD), 3 (ED), Aufzeichnung 1 = FM, sonst
    /// MFM. Sektoren mit Datenfehler (ST2 Bit 5) oder ohne Daten werden als fehlend kodiert, denn
    /// IbmLayout schreibt jede CRC richtig.
    /// </summary>
    private static ImageTrack LoadTrack(byte[] d, int p, int cyl, int head)
    {
        if (Encoding.ASCII.GetString(d, p, 10) != "Track-Info")
            throw new InvalidDataException($"EDSK: Spur {cyl}.{head} ist beschädigt.");
        bool fm = d[p + 0x13] == 1;
        // IbmLayout counts the rate in MFM terms, so FM runs at half of it.
        int rate = (d[p + 0x12] switch { 2 => 500, 3 => 1000, _ => 250 }) / (fm ? 2 : 1);
        var ids = new List<(int C, int H, int R, int N, int Mark)>();
        var blobs = new List<byte[]?>();
        int q = p + 0x100;
        for (int k = 0; k < d[p + 0x15]; k++)
        {
            int e = p + 0x18 + k * 8;
            int n = d[e + 3], st2 = d[e + 5], len = d[e + 6] | d[e + 7] << 8;
            // ST2 bit 6 (control mark) is the deleted data mark.
            ids.Add((d[e], d[e + 1], d[e + 2], n, (st2 & 0x40) != 0 ? 0xF8 : 0xFB));
            // Weak sectors are stored as several copies one after the other; the first one counts.
            blobs.Add(len == 0 || (st2 & 0x20) != 0 ? null : d.AsSpan(q, Math.Min(len, n > 7 ? 0x8000 : 128 << n)).ToArray());
            q += len;
        }
        var lay = IbmLayout.ForContainer(fm, rate, 300, ids, cyl, head);
        var data = new Dictionary<IbmSector, byte[]?>();
        for (int k = 0; k < lay.Sectors.Count; k++) data[lay.Sectors[k]] = blobs[k];
        var bits = lay.Encode(s => data[s]);
        // At 300 rpm a revolution holds rate × 400 cells, so 250 gives 2 µs cells.
        double cell = 1.0 / (rate * 2000.0);
        var t = ImageTrack.FromBits(cyl, head, bits, bits.Length * cell);
        t.RevSeconds = Math.Max(0.2, bits.Length * cell);
        t.Load = bits.Length * cell / 0.2;
        return t;
    }

    /// <summary>
    /// EDSK schreiben: Sektoren in ihrer Reihenfolge auf der Spur, Daten nach R. Fehlende Sektoren
    /// werden mit Nullen und Datenfehler (ST1/ST2 Bit 5) abgelegt, gelöschte mit ST2 Bit 6.
    /// </summary>
    public static byte[] Save(IEnumerable<(int cyl, int head, IbmLayout lay, Dictionary<int, byte[]> data)> tracks, string creator)
    {
        var list = tracks.OrderBy(t => t.cyl).ThenBy(t => t.head).ToList();
        int cyls = list.Select(t => t.cyl + 1).DefaultIfEmpty(0).Max();
        int sides = list.Select(t => t.head + 1).DefaultIfEmpty(1).Max();
        var header = new byte[0x100];
        Encoding.ASCII.GetBytes(Signature).CopyTo(header, 0);
        // The creator field has 14 bytes.
        Encoding.ASCII.GetBytes(creator.Length > 14 ? creator[..14] : creator).CopyTo(header, 0x22);
        header[0x30] = (byte)cyls;
        header[0x31] = (byte)sides;
        var body = new List<byte>();
        foreach (var (cyl, head, lay, data) in list)
        {
            var block = TrackBlock(cyl, head, lay, data);
            header[0x34 + cyl * sides + head] = (byte)(block.Length / 256);
            body.AddRange(block);
        }
        return [.. header, .. body];
    }

    private static byte[] TrackBlock(int cyl, int head, IbmLayout lay, Dictionary<int, byte[]> data)
    {
        var secs = lay.Sectors.OrderBy(s => s.IdamPos).ToList();
        var b = new List<byte>(new byte[0x100]);
        for (int i = 0; i < 12; i++) b[i] = (byte)"Track-Info\r\n"[i];
        b[0x10] = (byte)cyl;
        b[0x11] = (byte)head;
        // A cell shorter than 3 µs (FM) or 1.5 µs (MFM) is a high-density track.
        b[0x12] = (byte)(lay.CellSeconds < (lay.Fm ? 3.0e-6 : 1.5e-6) ? 2 : 1);
        b[0x13] = (byte)(lay.Fm ? 1 : 2);
        b[0x14] = (byte)(secs.Count > 0 ? secs[0].N : 2);
        b[0x15] = (byte)secs.Count;
        // Gap 3 as the layout placed it between the first two sectors: from the end of the data
        // CRC to the presync of the next ID field.
        b[0x16] = (byte)(secs.Count > 1 ? secs[1].IdamPos - lay.Presync - secs[0].DamPos - lay.Synclen - secs[0].Size - 2 : 0x4E);
        b[0x17] = 0xE5;                       // Füllbyte
        for (int k = 0; k < secs.Count; k++)
        {
            var s = secs[k];
            bool have = data.TryGetValue(s.R, out var bytes);
            bytes ??= new byte[s.Size];
            int e = 0x18 + k * 8;
            b[e] = (byte)s.C; b[e + 1] = (byte)s.H; b[e + 2] = (byte)s.R; b[e + 3] = (byte)s.N;
            b[e + 4] = (byte)(have ? 0 : 0x20);
            b[e + 5] = (byte)((have ? 0 : 0x20) | (s.Mark == 0xF8 ? 0x40 : 0));
            b[e + 6] = (byte)bytes.Length; b[e + 7] = (byte)(bytes.Length >> 8);
            b.AddRange(bytes);
        }
        // Each block fills whole 256-byte units, as the length table counts them.
        while (b.Count % 256 != 0) b.Add(0);
        return b.ToArray();
    }
}
