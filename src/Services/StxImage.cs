using System.IO;

namespace RetroFluxer.Services;

/// <summary>
/// Pasti-Abbild (<c>.stx</c>, Kennung <c>RSY\0</c>) für kopiergeschützte Atari-ST-Disketten. Zu
/// jeder Spur gehört eine Sektortabelle mit den ID-Feldern, der Lage ab Index, der Lesezeit und dem
/// FDC-Status (CRC-Fehler, fehlende Daten, gelöscht, Fuzzy Bits), dazu die Fuzzy-Masken und auf
/// Wunsch das Spurabbild, wie es der Befehl READ TRACK liefert. Geschrieben wird es von
/// <see cref="StxReader"/>.
/// </summary>
public static class StxImage
{
    /// <summary>Sektorstatus: die Bits des WD1772 und die Pasti-eigenen für Bitrate und Fuzzy Bits.</summary>
    public const byte StTiming = 0x01, StCrc = 0x08, StRnf = 0x10, StDeleted = 0x20, StFuzzy = 0x80;
    /// <summary>Spur-Flags: Sektortabelle vorhanden, Spurabbild vorhanden, Spurabbild mit Sync-Versatz.</summary>
    internal const int TrkSect = 0x01, TrkImage = 0x40, TrkSync = 0x80;

    public static bool IsStx(byte[] d) =>
        d.Length >= 16 && d[0] == 'R' && d[1] == 'S' && d[2] == 'Y' && d[3] == 0;

    // --- Datenmodell ----------------------------------------------------------------------

    public sealed class Sector
    {
        /// <summary>Das ID-Feld: Spur, Seite, Sektornummer, Größenkennung und seine CRC.</summary>
        public int Track, Side, Number, SizeCode;
        public ushort IdCrc;
        /// <summary>Lage des ID-Felds ab Index in Datenbits (8 je Byte).</summary>
        public int Position;
        /// <summary>Lesezeit der Sektordaten in µs, 0 = Standard.</summary>
        public int ReadTime;
        public byte Status;
        public byte[]? Data;
        /// <summary>Fuzzy-Maske: gesetzte Bits sind fest, gelöschte lesen sich jedes Mal anders.</summary>
        public byte[]? Fuzzy;
        /// <summary>The WD1772 takes only the low two bits of the size code.</summary>
        public int Size => 128 << (SizeCode & 3);
    }

    public sealed class Track
    {
        public int Cyl, Head;
        /// <summary>Länge der Spur in Byte (6250 bei 300 U/min).</summary>
        public int Length = 6250;
        public List<Sector> Sectors = new();
        /// <summary>Die Spur, wie READ TRACK sie liest, und der Versatz ihres ersten Sync-Bytes; null, wenn nicht aufgezeichnet.</summary>
        public byte[]? Image;
        public int FirstSync;
    }

    public sealed class Disk
    {
        public List<Track> Tracks = new();
        public int Cyls => Tracks.Select(t => t.Cyl + 1).DefaultIfEmpty(0).Max();
        public int Heads => Tracks.Select(t => t.Head + 1).DefaultIfEmpty(1).Max();
    }

    // --- Lesen ----------------------------------------------------------------------------

    public static Disk Parse(byte[] d)
    {
        if (!IsStx(d)) throw new InvalidDataException("Keine STX-Datei.");
        int U16(int p) => d[p] | d[p + 1] << 8;
        int U32(int p) => (int)BitConverter.ToUInt32(d, p);
        var disk = new Disk();
        int count = d[10], rec = 16;
        for (int i = 0; i < count && rec + 16 <= d.Length; i++)
        {
            int size = U32(rec), fuzzyCount = U32(rec + 4), nsec = U16(rec + 8), flags = U16(rec + 10);
            // Bit 7 of the track number is the side.
            var t = new Track { Length = U16(rec + 12), Cyl = d[rec + 14] & 0x7F, Head = d[rec + 14] >> 7 };
            int q = rec + 16;
            int fuzzy = q + ((flags & TrkSect) != 0 ? nsec * 16 : 0);
            // Sector data offsets count from the track data, which follows the fuzzy masks.
            int data = fuzzy + fuzzyCount;
            if ((flags & TrkSect) == 0)
            {
                // Without a sector table the track holds only standard sectors 1 … n of 512 bytes,
                // one after the other.
                for (int s = 0; s < nsec; s++)
                    t.Sectors.Add(new Sector { Track = t.Cyl, Side = t.Head, Number = s + 1, SizeCode = 2, Data = d.AsSpan(data + s * 512, 512).ToArray() });
            }
            else
            {
                for (int s = 0; s < nsec; s++, q += 16)
                {
                    var sec = new Sector
                    {
                        Position = U16(q + 4), ReadTime = U16(q + 6),
                        Track = d[q + 8], Side = d[q + 9], Number = d[q + 10], SizeCode = d[q + 11],
                        // The ID CRC is kept as it lies on the disk, high byte first.
                        IdCrc = (ushort)(d[q + 12] << 8 | d[q + 13]), Status = d[q + 14],
                    };
                    // A sector whose data field was not found (record not found) has no data.
                    if ((sec.Status & StRnf) == 0) sec.Data = d.AsSpan(data + U32(q), sec.Size).ToArray();
                    // The masks lie one after the other, one per fuzzy sector, in table order.
                    if ((sec.Status & StFuzzy) != 0) { sec.Fuzzy = d.AsSpan(fuzzy, sec.Size).ToArray(); fuzzy += sec.Size; }
                    t.Sectors.Add(sec);
                }
            }
            if ((flags & TrkImage) != 0)
            {
                int p = data;
                if ((flags & TrkSync) != 0) { t.FirstSync = U16(p); p += 2; }
                t.Image = d.AsSpan(p + 2, U16(p)).ToArray();
            }
            disk.Tracks.Add(t);
            rec += size;
        }
        return disk;
    }

    /// <summary>Ein Sektor, wie ihn TOS liest: Nummer 1–11, 512 Byte, mit Daten.</summary>
    private static bool IsAtari(Sector s) => s.Data != null && s.Size == 512 && s.Number is >= 1 and <= 11;

    /// <summary>Trägt die Sektorliste wenigstens einen Sektor, wie ihn TOS liest?</summary>
    public static bool HasAtariSectors(IEnumerable<Sector> sectors) => sectors.Any(IsAtari);

    /// <summary>
    /// Das .st-Abbild: Sektorzahl je Spur wie auf den meisten Spuren, Zylinder und Seiten bis zur
    /// letzten Spur mit Atari-Sektoren. Von doppelten Sektoren gilt der erste ohne CRC-Fehler;
    /// fehlende Sektoren bleiben Nullen.
    /// </summary>
    public static byte[] SectorImage(Disk disk)
    {
        var tracks = disk.Tracks.Where(t => HasAtariSectors(t.Sectors)).ToList();
        if (tracks.Count == 0) return [];
        // On a tie the larger count wins, so a 10-sector disk with some damaged tracks stays 10.
        int spt = tracks.GroupBy(t => t.Sectors.Where(IsAtari).Select(s => s.Number).Distinct().Count())
            .OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First().Key;
        int cyls = tracks.Max(t => t.Cyl) + 1, heads = tracks.Max(t => t.Head) + 1;
        var img = new byte[cyls * heads * spt * 512];
        foreach (var t in tracks)
            foreach (var g in t.Sectors.Where(s => IsAtari(s) && s.Number <= spt).GroupBy(s => s.Number))
            {
                var s = g.FirstOrDefault(x => (x.Status & StCrc) == 0) ?? g.First();
                // Cylinder 1, head 1, sector 3 with 9 sectors on 2 heads lands at (3·9 + 2)·512.
                Array.Copy(s.Data!, 0, img, ((t.Cyl * heads + t.Head) * spt + s.Number - 1) * 512, 512);
            }
        return img;
    }

    /// <summary>
    /// Standard ist eine Spur mit 9, 10 oder 11 Sektoren 1 … n zu 512 Byte, deren ID-Felder Spur und
    /// Seite nennen und die ohne Fehler, Fuzzy Bits und abweichende Bitrate gelesen wurden. Sonst
    /// nennt der Text, was besonders ist.
    /// </summary>
    public static (bool Standard, string Detail) Describe(Track t)
    {
        var s = t.Sectors;
        var issues = new List<string>();
        void Count(Func<Sector, bool> p, string what)
        {
            int n = s.Count(p);
            if (n > 0) issues.Add(n + what);
        }
        int dup = s.Count - s.Select(x => x.Number).Distinct().Count();
        if (dup > 0) issues.Add(dup + " doppelte Sektoren");
        Count(x => (x.Status & StCrc) != 0, " mit CRC-Fehler");
        Count(x => (x.Status & StRnf) != 0, " ohne Daten");
        Count(x => (x.Status & StDeleted) != 0, " gelöscht markiert");
        Count(x => (x.Status & StFuzzy) != 0, " mit Weak Bits");
        Count(x => (x.Status & StTiming) != 0 || x.ReadTime != 0, " mit abweichender Bitrate");
        Count(x => x.Size != 512, " nicht 512 Byte groß");
        Count(x => x.Track != t.Cyl || x.Side != t.Head, " mit fremder Spur im ID-Feld");
        Count(x => x.Number < 1 || x.Number > s.Count, $" mit Nummer außerhalb 1–{s.Count}");
        return (issues.Count == 0 && s.Count is >= 9 and <= 11,
            s.Count + " Sektoren" + (issues.Count > 0 ? " · " + string.Join(" · ", issues) : ""));
    }
}
