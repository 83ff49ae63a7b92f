/*
 * Turns each track of a disk image into an MFM cell sequence, either in IBM layout or in AmigaDOS
 * layout, and writes it through a Greaseweazle device. Write measures the drive's rotation time
 * once and then walks every selected cylinder and head, calling WriteTrack for each. WriteTrack
 * encodes the track with EncodeTrack and appends Filler cells. It converts the cells to flux
 * intervals, then seeks, optionally erases, writes, and optionally reads back to compare sectors,
 * retrying on failure. The Cells builder carries the last data bit between calls, so clock bits
 * stay correct across gaps, sync words and the filler.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// Schreibt MFM-Spuren (IBM-MFM und AmigaDOS) über Greaseweazle, auf Wunsch
/// mit Löschen vorab und anschließender Prüflesung mit Wiederholungen.
///   - IBM-MFM: Gap4a, optional IAM, je Sektor IDAM mit Header-CRC, Gap2,
///     DAM mit Daten-CRC, Gap3.
///   - Amiga: je Sektor Sync, Header, Label, Prüfsummen und Daten in
///     ungeraden/geraden Bits.
/// Der Rest der Umdrehung wird mit Füllbytes aufgefüllt.
/// </summary>
public static class MfmWriter
{
    public enum Phase { Erase, Write, Verify }

    public sealed record Options(int Retries = 3, bool Verify = true, int Step = 1,
        bool HeadSwap = false, int Head0Offset = 0, int Head1Offset = 0,
        string Density = "auto", bool Erase = false, bool EraseHighFreq = true,
        IReadOnlySet<(int Cyl, int Head)>? Only = null, bool EraseEmpty = false, bool Tg43 = false,
        DriveParams.Precomp? Precomp = null, bool Reverse = false, bool HardSectors = false);

    /// <summary>Zylinderzahl des Abbilds: Ganzzahl, höchstens MaxExtraCyls über dem Nennwert.</summary>
    public static int? CylsOf(MfmFormat f, long length)
    {
        // The length must split evenly into heads times track bytes; for example, 2 heads × 9216
        // bytes with 1474560 bytes gives 80, which is accepted if Cyls is 80, or if 80 lies within
        // Cyls + MaxExtraCyls.
        long sizing = (long)f.Heads * f.TrackBytes;
        if (length % sizing != 0) return null;
        long c = length / sizing;
        return c == f.Cyls || (c > f.Cyls && c <= f.Cyls + f.MaxExtraCyls) ? (int)c : null;
    }

    public static List<MfmWriteResult> Write(string port, string drive, MfmFormat f,
        byte[] img, Options o,
        Action<MfmWriteResult?, int, int, double, string> progress,
        Func<bool> cancel, Action<int, int, Phase>? phase = null)
    {
        int cyls = CylsOf(f, img.Length) ?? throw new InvalidOperationException(
            $"Das Abbild passt nicht zu {f.Id}: {img.Length:N0} Byte statt {f.ImageBytes:N0}.");
        var results = new List<MfmWriteResult>();
        // The finally block seeks back to track 0 and releases the drive even after a cancel or an
        // exception.
        using var dev = new Greaseweazle(port) { ReverseRead = o.Reverse, HardSectored = o.HardSectors };
        try
        {
            dev.SelectDrive(drive);
            // Pin 2 is only driven for an explicit "low" or "high"; "auto" leaves it untouched.
            if (o.Density is "low" or "high")
                dev.SetPin(2, o.Density == "high");   // Drive Select 1 = HD
            dev.SeekTo(0, 0);
            // A measured revolution outside 0.1–0.3 s is discarded in favour of the nominal
            // 60/Rpm, which is 0.2 s at 300 rpm.
            double rev = dev.ReadTrack(1).RevolutionSeconds;
            if (rev is < 0.1 or > 0.3) rev = 60.0 / f.Rpm;
            progress(null, -1, -1, 0, $"Laufwerk: {60.0 / rev:0.0} U/min");

            // Only entries beyond the image's cylinders or heads are not counted, so the
            // percentage can reach 100.
            int total = o.Only?.Count(t => t.Cyl < cyls && t.Head < f.Heads) ?? cyls * f.Heads;
            int done = 0;
            for (int cyl = 0; cyl < cyls; cyl++)
                for (int head = 0; head < f.Heads; head++)
                {
                    if (o.Only != null && !o.Only.Contains((cyl, head))) continue;
                    // Cancel is polled before each track and returns the results so far.
                    if (cancel()) return results;
                    var r = WriteTrack(dev, f, img, o, cyl, head, rev,
                        p => phase?.Invoke(cyl, head, p));
                    results.Add(r);
                    done++;
                    progress(r, cyl, head, done * 100.0 / total, LogLine(f, r, o.Verify));
                }
        }
        finally
        {
            try { dev.SeekTo(0, 0); } catch { }
            dev.Release();
        }
        return results;
    }

    private static string LogLine(MfmFormat f, MfmWriteResult r, bool verify)
    {
        string side = $"T{r.Cyl}.{r.Head}: {(f.Amiga ? "AmigaDOS" : "IBM MFM")} geschrieben";
        string ver = !verify ? ""
            : r.Ok ? " · geprüft"
            : $" · Prüfung fehlgeschlagen (Sektor {string.Join(", ", r.Bad)})";
        string retry = r.Attempts > 1 ? $" · {r.Attempts} Versuche" : "";
        return side + ver + retry;
    }

    internal static MfmWriteResult WriteTrack(IFluxDevice dev, MfmFormat f, byte[] img,
        Options o, int cyl, int head, double rev, Action<Phase> phase)
    {
        // The physical track is cyl × Step plus the offset of the physical head; for example, Step
        // 2, cyl 10 and Head1Offset 1 give track 21 on head 1.
        int wHead = o.HeadSwap ? 1 - head : head;
        int wtrack = cyl * o.Step + (wHead == 0 ? o.Head0Offset : o.Head1Offset);
        byte[] body = EncodeTrack(f, img, cyl, head);
        // The nominal cell width is stretched by measured over nominal rotation time, so the track
        // fills the same share of a faster or slower drive; at 72 MHz, a CellUs of 1 and 0.21 s
        // against 0.2 s give 75.6 ticks.
        double ticksPerCell = f.CellUs * 1e-6 * dev.SampleFreq * rev / (60.0 / f.Rpm);
        if (body.Length * ticksPerCell > rev * dev.SampleFreq)
            throw new InvalidOperationException($"Spur {cyl}.{head} ist zu lang für eine Umdrehung des Laufwerks ({60.0 / rev:0.0} U/min).");
        // Filler extends the write to about 1.1 revolutions, with a minimum of 16 cells, so the
        // tail overlaps the track start.
        int fill = (int)(rev * 1.1 * dev.SampleFreq / ticksPerCell) - body.Length;
        // Seeding the filler with the last body cell lets its first clock bit follow the MFM rule.
        byte[] tail = Filler(f, Math.Max(16, fill), body[^1]);
        // The reverse path trims the cells to one revolution before reversing, the precompensation
        // path is used only when this cylinder gets a nonzero shift, and otherwise the plain
        // ToFlux conversion applies.
        List<int> flux = o.Reverse
            ? DriveParams.CellsToFlux(DriveParams.ReverseRevolution([.. body, .. tail],
                (int)(rev * dev.SampleFreq / ticksPerCell)), ticksPerCell, o.Precomp, cyl, dev.SampleFreq)
            : o.Precomp != null && o.Precomp.NsFor(cyl) > 0
            ? DriveParams.CellsToFlux([.. body, .. tail], ticksPerCell, o.Precomp, cyl, dev.SampleFreq)
            : ToFlux(body, tail, ticksPerCell);
        var bad = new List<int>();
        int attempts = 0;
        // At most Retries + 1 attempts are made, and each one re-seeks, sets the TG43 pin high
        // below cylinder 43 when enabled, and erases if requested.
        for (int attempt = 0; attempt <= o.Retries; attempt++)
        {
            attempts++;
            dev.SeekTo(wtrack, wHead);
            if (o.Tg43) dev.SetPin(2, cyl < 43);
            if (o.Erase)
            {
                phase(Phase.Erase);
                if (o.EraseHighFreq) dev.EraseTrackHighFreq(rev);
                else dev.EraseTrack(rev * 1.05);
            }
            phase(Phase.Write);
            dev.WriteTrack(flux);
            // Without verification, the first write ends the track and bad stays empty.
            if (!o.Verify) return new MfmWriteResult(cyl, head, false, attempts, bad);

            phase(Phase.Verify);
            // Two revolutions are read back and decoded, and a sector counts as bad when it is
            // missing or differs from the image; Amiga ids start at 0 and IBM ids at FirstSector.
            var back = MfmDisk.DecodeTrack(dev.ReadTrack(2), f, cyl, head);
            // The list is cleared so that only the last attempt's failures are reported.
            bad.Clear();
            int off = MfmDisk.ImageOffset(f, cyl, head);
            for (int s = 0; s < f.Secs; s++)
            {
                int id = f.Amiga ? s : f.FirstSector + s;
                if (!back.TryGetValue(id, out var sec) ||
                    !sec.AsSpan().SequenceEqual(img.AsSpan(off + s * f.Bps, f.Bps)))
                    bad.Add(id);
            }
            if (bad.Count == 0) break;
        }
        return new MfmWriteResult(cyl, head, true, attempts, bad);
    }

    private static List<int> ToFlux(byte[] cells, byte[] tail, double cellTicks)
    {
        // k counts cells across body and tail; each 1 cell adds the distance from the previous
        // transition, and rounding absolute times stops drift from adding up. With 2.5 ticks,
        // cells 0,1,0,1 give times 5 and 10, so the intervals are 5 and 5.
        var flux = new List<int>(cells.Length / 2);
        long last = 0;
        int k = 0;
        void Append(byte[] a)
        {
            foreach (byte c in a)
            {
                k++;
                if (c == 0) continue;
                long t = (long)Math.Round(k * cellTicks);
                flux.Add((int)(t - last));
                last = t;
            }
        }
        Append(cells);
        Append(tail);
        return flux;
    }

    /// <summary>
    /// Füllzellen bis zum Ende der Umdrehung: 0x4E bei IBM-MFM, 0x00 bei Amiga.
    /// </summary>
    private static byte[] Filler(MfmFormat f, int ncells, byte lastCell)
    {
        var c = new Cells(lastCell);
        while (c.Count < ncells) c.Byte(f.Amiga ? 0x00 : 0x4E);
        return c.ToArray();
    }

    /// <summary>Zellenfolge einer Spur, 1 = Flusswechsel, 0 = kein Flux.</summary>
    public static byte[] EncodeTrack(MfmFormat f, byte[] img, int cyl, int head)
    {
        // Amiga headers carry the track number cyl × 2 + head, while IBM headers take their head
        // value from HeaderHead.
        int off = MfmDisk.ImageOffset(f, cyl, head);
        return f.Amiga
            ? EncodeAmiga(f, img, off, cyl * 2 + head)
            : EncodeIbm(f, img, off, cyl, MfmDisk.HeaderHead(f, head), head);
    }

    private static byte[] EncodeIbm(MfmFormat f, byte[] img, int off, int cyl, int hdr, int head)
    {
        var c = new Cells();
        // Gap4a: 4E ×Gap4a, 00 ×Sync, then the IAM if the format has one
        c.Bytes(0x4E, f.Gap4a);
        c.Bytes(0x00, f.Sync);
        if (f.Iam)
        {
            // 3 × C2-Sync (0x5224), IAM 0xFC, Gap1
            c.Raw(0x5224); c.Raw(0x5224); c.Raw(0x5224);
            c.Byte(0xFC);
            c.Bytes(0x4E, 50);
            c.Bytes(0x00, 12);
        }
        int n = f.Secs;
        // Sektorversatz je Zylinder und Kopf
        int bps = f.Bps;
        // The size code in the ID field falls back to 2 for unlisted sector sizes.
        int n_code = bps switch { 128 => 0, 256 => 1, 512 => 2, 1024 => 3, _ => 2 };
        // The start position is rotated by the cylinder and head skews and normalised to 0..n-1.
        // Slot j then holds logical sector (j − start) mod n; with n = 9 and start = 2, slot 0
        // holds sector FirstSector+7 and slot 2 holds FirstSector+0.
        int start = (((cyl * f.CSkew + head * f.HSkew) % n) + n) % n;
        for (int j = 0; j < n; j++)
        {
            int i = (((j - start) % n) + n) % n;
            int sec = f.FirstSector + i;
            // from the second sector on, Sync × 00 before the A1 sync
            if (j > 0) c.Bytes(0x00, f.Sync);
            c.Raw(0x4489); c.Raw(0x4489); c.Raw(0x4489);
            ushort crc = 0xCDB4;   // CRC über A1A1A1
            foreach (int x in (ReadOnlySpan<int>)[0xFE, cyl, hdr, sec, n_code])
            { c.Byte(x); crc = MfmDisk.Crc16(crc, x); }
            c.Byte(crc >> 8); c.Byte(crc & 0xff);            // IDAM-CRC
            c.Bytes(0x4E, 22);                               // Gap2
            c.Bytes(0x00, 12);
            c.Raw(0x4489); c.Raw(0x4489); c.Raw(0x4489);     // A1A1A1
            crc = MfmDisk.Crc16(0xCDB4, 0xFB);
            c.Byte(0xFB);                                    // DAM, dann Daten+CRC
            // Data come from the logical index i, not from the slot j, so skew reorders placement
            // only.
            int src = off + i * f.Bps;
            for (int k = 0; k < f.Bps; k++)
            { c.Byte(img[src + k]); crc = MfmDisk.Crc16(crc, img[src + k]); }
            c.Byte(crc >> 8); c.Byte(crc & 0xff);            // DAM-CRC
            c.Bytes(0x4E, f.Gap3);                           // Gap3
        }
        return c.ToArray();
    }

    private static byte[] EncodeAmiga(MfmFormat f, byte[] img, int off, int track)
    {
        var cells = new Cells();
        // The lead-in scales with the data rate: 126 zero bytes at 250 kbps and 254 at 500 kbps.
        cells.Bytes(0x00, (int)(128.0 * f.RateKbps / 250) - 2);  // Track-Vorlauf
        int nw = f.Bps / 4;         // Langworte je Sektor
        var even = new uint[nw];
        var odd = new uint[nw];
        for (int s = 0; s < f.Secs; s++)
        {
            // The header longword packs 0xFF, the track, the sector and the sectors left until the
            // gap; track 3, sector 0 of 11 gives 0xFF03000B.
            uint hdr = (uint)(unchecked((int)0xFF000000) | (track << 16) | (s << 8) | (f.Secs - s));
            int src = off + s * f.Bps;
            for (int i = 0; i < nw; i++)
            {
                uint v = ((uint)img[src + 4 * i] << 24) | ((uint)img[src + 4 * i + 1] << 16) |
                         ((uint)img[src + 4 * i + 2] << 8) | img[src + 4 * i + 3];
                // Each data longword is split into its shifted-down upper bits and its lower bits,
                // each masked to 0x55555555, so every written field holds only data bits at even
                // positions.
                even[i] = (v >> 1) & 0x55555555;
                odd[i] = v & 0x55555555;
            }
            // Both checksums XOR the already split words and are then split again for writing.
            uint hck = ((hdr >> 1) & 0x55555555) ^ (hdr & 0x55555555);
            uint dck = 0; foreach (uint x in even) dck ^= x; foreach (uint x in odd) dck ^= x;
            cells.Byte(0x00); cells.Byte(0x00);         // zwei Nullbytes
            cells.Raw(0x4489); cells.Raw(0x4489);       // Sync
            cells.Field(unchecked(hdr >> 1) & 0x55555555);   // Header, ungerade Bits
            cells.Field(hdr & 0x55555555);                   // Header, gerade Bits
            // Each Field encodes 16 data bits, so eight fields form the empty 16-byte label,
            // written as odd and even halves.
            for (int i = 0; i < 8; i++) cells.Field(0);       // Sektor-Label (leer)
            cells.Field((unchecked(hck >> 1)) & 0x55555555); // Header-Prüfsumme
            cells.Field(hck & 0x55555555);
            cells.Field((unchecked(dck >> 1)) & 0x55555555); // Daten-Prüfsumme
            cells.Field(dck & 0x55555555);
            foreach (uint x in even) cells.Field(x);
            foreach (uint x in odd) cells.Field(x);
        }
        return cells.ToArray();
    }

    /// <summary>Zellenfolge einer Spur mit MFM-Taktbits.</summary>
    private sealed class Cells
    {
        /// <summary>
        /// _c stores one byte per cell, and _last holds the previous data bit that decides the next
        /// clock bit.
        /// </summary>
        private readonly List<byte> _c;
        private int _last;

        public Cells(byte last = 0) { _c = new List<byte>(220_000); _last = last & 1; }
        public int Count => _c.Count;
        public byte[] ToArray() => _c.ToArray();

        /// <summary>
        /// The clock cell is 1 only between two zero data bits; after a 0, data 0 yields cells 1,0
        /// and data 1 yields 0,1.
        /// </summary>
        public void Bit(int d) { _c.Add((byte)(_last == 0 && d == 0 ? 1 : 0)); _c.Add((byte)d); _last = d; }

        public void Byte(int b) { for (int i = 7; i >= 0; i--) Bit((b >> i) & 1); }

        public void Bytes(int b, int n) { for (int i = 0; i < n; i++) Byte(b); }

        /// <summary>16 Zellen unverändert übernehmen (Syncworte mit fehlendem Takt).</summary>
        public void Raw(int w)
        {
            for (int i = 15; i >= 0; i--) _c.Add((byte)((w >> i) & 1));
            // Taking _last from the word's low cell lets the next Bit compute a valid clock after
            // a sync word.
            _last = w & 1;
        }

        /// <summary>Die 16 Bits an den geraden Bitpositionen MFM-kodiert (Amiga).</summary>
        public void Field(uint v)
        {
            // Bits 30, 28, …, 0 of v are encoded, so Field expects values already masked to
            // 0x55555555.
            for (int i = 15; i >= 0; i--) Bit((int)(v >> (2 * i)) & 1);
        }
    }
}
