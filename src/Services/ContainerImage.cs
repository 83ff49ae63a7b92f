/*
 * Reads IMD, D88, NFD, TD0, FDI, DIM and DCP floppy image files into a list of ContainerTrack
 * values, and writes IMD, D88, FDI, DIM and DCP (EDSK is handed to EdskImage). Load picks a parser
 * by file extension. IMD, D88, NFD and TD0 parsers collect each track's recorded C/H/R/N IDs and
 * marks, build an IbmLayout through IbmLayout.ForContainer, and then pair sector data with that
 * layout's sectors. The plain-sector formats instead take their track layouts from a DiskDef and
 * slice data sequentially. Save takes tracks whose data is keyed by sector number R, orders them
 * by cylinder then head, and emits the chosen format.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace RetroFluxer.Services;

// Abbild- und Containerformate für Sektordaten: IMD, D88, NFD und TD0 tragen die
// aufgezeichneten Sektorkennungen, FDI, DIM und DCP sind reine Sektorabbilder,
// deren Plattenlage aus der Diskettendefinition stammt.
public static class ContainerImage {
    /// <summary>
    /// Load-side check; TD0 and NFD are read-only here, while ".edsk" appears only in CanSave
    /// because writing it is delegated to EdskImage.
    /// </summary>
    public static bool Supports(string ext) => ext is ".imd" or ".d88" or ".fdi" or ".td0"
        or ".dim" or ".dcp" or ".nfd";
    public static bool CanSave(string ext) => ext is ".imd" or ".d88" or ".fdi" or ".dim" or ".dcp" or ".edsk";

    // Ohne Diskettendefinition wird sie für die reinen Abbilder aus Erweiterung und Kopf abgeleitet.
    public static List<ContainerTrack> Load(string path, DiskDef? def = null)
    {
        var d = File.ReadAllBytes(path);
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // A caller-supplied definition wins. Otherwise FormatOf maps the extension (and for DIM
        // the first byte) to a format name, which is passed to DiskDefs.Get; for IMD, D88, NFD and
        // TD0 the definition is computed but not used.
        def ??= FormatOf(path) is { } f ? DiskDefs.Get(f) : null;
        // FDI reads its data start from the 32-bit value at offset 8 (SaveFdi writes 0x1000 there,
        // so data begins at 4096). DIM data starts after a 256-byte header. DCP data starts after
        // a 162-byte table whose entry 1 + cyl*2 + head is 1 for each track stored; for example
        // cyl 3 head 1 checks byte 8.
        return ext switch
        {
            ".imd" => LoadImd(d),
            ".d88" => LoadD88(d),
            ".nfd" => LoadNfd(d),
            ".td0" => LoadTd0(d),
            ".fdi" => LoadImgAt(d, def, Le32(d, 8), null),
            ".dim" => LoadImgAt(d, def, 256, null),
            ".dcp" => LoadImgAt(d, def, 162, (c, h) => (c * 2 + h + 1) < 162 && d[1 + c * 2 + h] == 1),
            _ => throw new NotSupportedException(ext),
        };
    }

    /// <summary>
    /// Little-endian reads with no bounds check; bytes 00 10 00 00 give 0x1000 = 4096.
    /// </summary>
    static int Le32(byte[] d, int p) => d[p] | d[p + 1] << 8 | d[p + 2] << 16 | d[p + 3] << 24;
    static int Le16(byte[] d, int p) => d[p] | d[p + 1] << 8;

    // Die einfachen Abbilder haben keine Sektorkennungen; die Plattenlage stammt
    // aus der Diskettendefinition, die Daten liegen ab `pos` Spur für Spur nach R sortiert.
    static List<ContainerTrack> LoadImgAt(byte[] d, DiskDef? def, int pos, Func<int, int, bool>? present)
    {
        var list = new List<ContainerTrack>();
        // Each plan entry supplies cylinder, head and layout; entries without a layout, or marked
        // absent by the DCP table, are skipped without consuming file bytes.
        foreach (var (cyl, head, lay, _) in DefDisk.Plan(def, false, false))
        {
            if (lay is null || (present is not null && !present(cyl, head))) continue;
            var sec = new Dictionary<IbmSector, byte[]>();
            foreach (var s in lay.ByR)
            {
                // A sector that would run past the end of the file is left out of the dictionary
                // instead of failing, so truncated images load with missing sectors.
                if (pos + s.Size <= d.Length) sec[s] = d.AsSpan(pos, s.Size).ToArray();
                // The stride is the layout's ImgBps when set, else the sector's own size, so the
                // offset advances even for sectors that were not stored.
                pos += lay.ImgBps ?? s.Size;
            }
            list.Add(new ContainerTrack(cyl, head, lay, sec));
        }
        return list;
    }

    // NFD r0: 163 Spuren zu je 26 Sektoreinträgen à 16 Byte ab Versatz 288,
    // die Sektordaten folgen ab dem im Kopf genannten Datenversatz. r1 wird abgelehnt.
    static List<ContainerTrack> LoadNfd(byte[] d)
    {
        // The first 15 bytes including the trailing NUL are the signature; r1 files are recognised
        // only so they can be rejected with a clearer message.
        var sig = System.Text.Encoding.ASCII.GetString(d, 0, 15);
        if (sig == "T98FDDIMAGE.R1\0")
            throw new NotSupportedException("NFD r1 wird nicht unterstützt.");
        if (sig != "T98FDDIMAGE.R0\0") throw new InvalidDataException("Keine NFD-Datei.");
        // Offset 272 holds the start of sector data, and byte 277 must be 2 (two-sided); later
        // reads use this base instead of the end of the ID table.
        int baseOff = Le32(d, 272);
        if (d[277] != 2) throw new NotSupportedException("NFD: nur zweiseitige Abbilder.");
        var list = new List<ContainerTrack>();
        // fm records the density of the first non-empty track for the whole file, tfm that of the
        // current track, so a density change either within or between tracks is rejected.
        bool? fm = null;
        int pos = 288;
        var layouts = new List<(int track, int head, IbmLayout lay)>();
        // 163 tracks × 26 entries × 16 bytes = 67808 bytes of ID table, ending at 288 + 67808 =
        // 68096; track index t maps to cylinder t/2 and head t%2, e.g. t = 5 is cylinder 2 head 1.
        for (int t = 0; t < 163; t++)
        {
            var ids = new List<(int c, int h, int r, int n, int mark)>();
            bool? tfm = null;
            for (int i = 0; i < 26; i++, pos += 16)
            {
                int c = d[pos], h = d[pos + 1], r = d[pos + 2], n = d[pos + 3];
                int density = d[pos + 4], del = d[pos + 5];
                int err = d[pos + 6], st0 = d[pos + 7], st1 = d[pos + 8], st2 = d[pos + 9], pda = d[pos + 10];
                // A cylinder byte of 0xFF marks an unused entry; pos still advances by 16 through
                // the loop header.
                if (c == 0xFF) continue;
                if (tfm is null)
                {
                    tfm = density == 0;
                    if (fm is not null && fm != tfm) throw new NotSupportedException("NFD: FM und MFM gemischt.");
                    fm = tfm;
                }
                else if ((density == 0) != tfm.Value) throw new NotSupportedException("NFD: FM und MFM gemischt.");
                if (del != 0) throw new NotSupportedException("NFD: gelöschte Datenmarken werden nicht unterstützt.");
                // Head 0 must have status byte ST0 = 0 and head 1 ST0 = 4; any error flag, ST1 or
                // ST2 value is refused instead of being imported.
                if (err != 0 || (h == 0 && st0 != 0) || (h == 1 && st0 != 4) || st1 != 0 || st2 != 0)
                    throw new NotSupportedException("NFD: Fehlercodes des Controllers werden nicht unterstützt.");
                if (h is not (0 or 1)) throw new InvalidDataException("NFD: ungültige Kopfnummer.");
                if (pda != 0x90) throw new NotSupportedException($"NFD: PDA {pda:X2} wird nicht unterstützt.");
                // NFD entries carry no deleted marks after the check above, so every sector gets
                // the normal data mark 0xFB.
                ids.Add((c, h, r, n, 0xFB));
            }
            // Tracks with no used entries get no layout and so consume no data bytes in the second
            // pass. FM tracks use 250 and MFM tracks 500, both at 360 rpm.
            if (tfm is not null)
                layouts.Add((
                    t / 2, t % 2,
                    IbmLayout.ForContainer(tfm.Value, tfm.Value ? 250 : 500, 360,
                        ids, t / 2, t % 2)!));
        }
        // Second pass: data is consumed in the order of lay.Sectors, with 128 << N bytes each (N =
        // 3 gives 1024), so the order must match how entries were recorded.
        pos = baseOff;
        foreach (var (cy, he, lay) in layouts)
        {
            var sec = new Dictionary<IbmSector, byte[]>();
            foreach (var s in lay.Sectors)
            {
                int len = 128 << s.N;
                if (pos + len <= d.Length) sec[s] = d.AsSpan(pos, len).ToArray();
                pos += len;
            }
            list.Add(new ContainerTrack(cy, he, lay, sec));
        }
        return list;
    }

    // TD0-Prüfsumme, MSB zuerst.
    static ushort TdCrc(System.ReadOnlySpan<byte> b)
    {
        // CRC-16 with polynomial 0xA097, initial value 0, processed most significant bit first
        // with no final XOR.
        ushort crc = 0;
        foreach (var v in b)
        {
            // Each byte enters the high half of the register before eight shift steps.
            crc ^= (ushort)(v << 8);
            for (int i = 0; i < 8; i++)
                crc = (ushort)((crc & 0x8000) != 0 ? crc << 1 ^ 0xA097 : crc << 1);
        }
        return crc;
    }

    // TeleDisk, auch mit erweiterter Kompression („td"), die vor dem Lesen entpackt wird.
    static List<ContainerTrack> LoadTd0(byte[] file)
    {
        // Uppercase "TD" marks a plain image and lowercase "td" a compressed one; anything shorter
        // than the 12-byte header is refused.
        if (file.Length < 12 || ((file[0] != (byte)'T' || file[1] != (byte)'D')
            && (file[0] != (byte)'t' || file[1] != (byte)'d')))
            throw new InvalidDataException("Keine TD0-Datei.");
        // The header CRC covers bytes 0–9 and is stored little-endian at offset 10; it is checked
        // on the raw file, before any decompression.
        if (TdCrc(file.AsSpan(0, 10)) != Le16(file, 10))
            throw new InvalidDataException("TD0: Prüfsumme des Dateikopfs falsch.");
        // Only the bytes after the 12-byte header are passed through Lzhuf.Decode; the header is
        // kept as is, so every later offset is the same for both variants.
        var d = file[0] == (byte)'t'
            ? file.Take(12).Concat(Lzhuf.Decode(file.AsSpan(12))).ToArray()
            : file;
        int dataRate = d[5], stepping = d[7];
        // Bit 7 of the data-rate byte forces FM for every track, and the low bits index the rate
        // table; for example 0x82 gives all-FM and 500, which becomes 250 per FM track below.
        bool allFm = (dataRate >> 7) == 1;
        dataRate &= 0x7F;
        if (dataRate > 2) throw new InvalidDataException($"TD0: unbekannte Datenrate {dataRate}.");
        int rate = new[] { 250, 300, 500 }[dataRate];
        int pos = 12;
        // Bit 7 of the stepping byte marks an optional comment block: a 2-byte checksum, then 8
        // bytes starting with its length, then the text. The checksum covers everything after
        // itself.
        if ((stepping & 128) != 0)
        {
            int len = Le16(d, pos + 2);
            if (TdCrc(d.AsSpan(pos + 2, 8 + len)) != Le16(d, pos))
                throw new InvalidDataException("TD0: Prüfsumme des Kommentars falsch.");
            pos += 10 + len;
        }
        var tracks = new List<ContainerTrack>();
        // Tracks follow until the end of data or a sector count of 0xFF, which ends the track
        // list.
        while (pos < d.Length && d[pos] != 0xFF)
        {
            int n = d[pos], cyl = d[pos + 1], hd = d[pos + 2];
            // Only the low byte of the CRC over count, cylinder and head is stored in the fourth
            // byte.
            if ((TdCrc(d.AsSpan(pos, 3)) & 0xFF) != d[pos + 3])
                throw new InvalidDataException("TD0: Prüfsumme eines Spurkopfs falsch.");
            pos += 4;
            // Bit 7 of the head byte marks an FM track, and the rest is the head number.
            bool fm = (hd & 0x80) != 0 || allFm;
            hd &= 0x7F;
            var sectors = new List<(int c, int h, int r, int n, int flags, byte[] data)>();
            for (int i = 0; i < n; i++)
            {
                int sc = d[pos], sh = d[pos + 1], sr = d[pos + 2], sn = d[pos + 3], flags = d[pos + 4], crc = d[pos + 5];
                // Size code N gives 128 << N bytes; codes above 7 are treated as 32768.
                int len = sn <= 7 ? 128 << sn : 32768;
                byte[] data;
                // With flag bits 0x30 clear a data block follows; otherwise the sector header is
                // only 6 bytes and the sector is given zero-filled data.
                if ((flags & 0x30) == 0)
                {
                    // The stored block length includes the encoding byte, hence the minus one; the
                    // data starts after the 9-byte sector header.
                    int blk = Le16(d, pos + 6) - 1, enc = d[pos + 8];
                    var p = d.AsSpan(pos + 9, blk);
                    pos += 9 + blk;
                    var o = new List<byte>(len);
                    if (enc == 1)
                    {
                        // Encoding 1 is a list of 4-byte records: a 16-bit repeat count and a
                        // 2-byte pattern; for example count 256 with E5 E5 gives 512 bytes.
                        for (int j = 0; j < blk; j += 4)
                        {
                            int b = p[j] | p[j + 1] << 8;
                            if (o.Count + b * 2 > len) throw new InvalidDataException("TD0: Sektorlänge passt nicht.");
                            while (b-- > 0) { o.Add(p[j + 2]); o.Add(p[j + 3]); }
                        }
                    }
                    else if (enc == 2)
                    {
                        // Encoding 2 uses records of a length byte and a repeat byte: length 0
                        // copies the next rep bytes literally, otherwise len2*2 pattern bytes are
                        // repeated rep times, e.g. len2 1, rep 4 gives 8 bytes.
                        for (int j = 0; j < blk;)
                        {
                            int len2 = p[j], rep = p[j + 1];
                            j += 2;
                            if (len2 == 0) { o.AddRange(p.Slice(j, rep).ToArray()); j += rep; }
                            else
                            {
                                if (o.Count + len2 * 2 * rep > len) throw new InvalidDataException("TD0: Sektorlänge passt nicht.");
                                var pat = p.Slice(j, len2 * 2).ToArray(); for (int b = 0; b < rep; b++) o.AddRange(pat); j += len2 * 2;
                            }
                        }
                    }
                    else o.AddRange(p.ToArray());
                    data = o.ToArray();
                    // After decoding, the result must match the size implied by N exactly, and the
                    // low byte of its CRC must equal the stored check byte.
                    if (data.Length != len) throw new InvalidDataException("TD0: Sektorlänge passt nicht.");
                    if ((TdCrc(data) & 0xFF) != crc)
                        throw new InvalidDataException("TD0: Prüfsumme eines Sektors falsch.");
                }
                else
                {
                    pos += 6;
                    data = new byte[len];
                }
                sectors.Add((sc, sh, sr, sn, flags, data));
            }
            int trackRate = fm ? rate / 2 : rate;
            // Flag bit 0x04 turns the sector's mark into the deleted mark 0xF8; TD0 tracks are
            // laid out at 300 rpm.
            var lay = IbmLayout.ForContainer(fm, trackRate, 300, sectors.Select(s => (s.c, s.h, s.r, s.n, (s.flags & 0x04) != 0 ? 0xF8 : 0xFB)).ToList(), cyl, hd)!;
            var sd = new Dictionary<IbmSector, byte[]>();
            // Data is paired with layout sectors by list position, and the loop stops at the
            // shorter of the two lists.
            for (int i = 0; i < lay.Sectors.Count && i < sectors.Count; i++) sd[lay.Sectors[i]] = sectors[i].data;
            tracks.Add(new ContainerTrack(cyl, hd, lay, sd));
        }
        return tracks;
    }

    // D88. C/H/R/N aus dem Sektorkopf, Datenmarke aus dem Statusbyte; Datenrate und
    // Umdrehungszahl folgen aus der Medienart im Dateikopf.
    static List<ContainerTrack> LoadD88(byte[] d)
    {
        var kind = d[0x1B];
        int total = Le32(d, 0x1C);
        var offs = new List<int>();
        // The first 160 track offsets are read unconditionally, from 0x20 up to 0x20 + 160*4 =
        // 672.
        for (int i = 0; i < 160; i++) offs.Add(Le32(d, 0x20 + i * 4));
        // Der kleinste Spurversatz verrät die Kopflänge: 672 Byte für 160, 688 Byte für 164 Spuren.
        int maxTrack = offs.Where(x => x != 0).DefaultIfEmpty(672).Min();
        if (maxTrack == 688) for (int i = 160; i < 164; i++) offs.Add(Le32(d, 0x20 + i * 4));
        else if (maxTrack != 672) throw new InvalidDataException("D88: unbekannte Länge der Spurtabelle.");
        var list = new List<ContainerTrack>();
        for (int t = 0; t < offs.Count; t++)
        {
            int p = offs[t];
            // Zero offsets and offsets at or beyond the total size from the header mark absent
            // tracks; track t is cylinder t/2, head t%2.
            if (p == 0 || p >= total) continue;
            int cyl = t / 2, head = t % 2;
            bool? fm = null;
            // The sector count is unknown until the first 16-byte sector header is read; 255 is
            // only an upper bound until then.
            int count = 255;
            var list2 = new List<(int c, int h, int r, int n, byte[] data, bool deleted)>();
            while (list2.Count < count && p + 16 <= d.Length)
            {
                int c = d[p], h = d[p + 1], r = d[p + 2], n = d[p + 3];
                int rep = Le16(d, p + 4);
                // Sector header layout: C, H, R, N, sector count at 4–5, density at 6 (0x40 is
                // FM), deleted flag at 7, status at 8 and data length at 14–15.
                int density = d[p + 6], del = d[p + 7], status = d[p + 8], len = Le16(d, p + 14);
                p += 16;
                if (status != 0) throw new InvalidDataException("D88: Fehlercodes des Controllers werden nicht unterstützt.");
                if (fm is null) { fm = density == 0x40; count = rep; }
                else if ((density == 0x40) != fm) throw new InvalidDataException("D88: FM und MFM gemischt in einer Spur.");
                // The stored length must equal 128 << N exactly, so sectors with extra recorded
                // bytes are refused.
                if (len != 128 << n) throw new InvalidDataException("D88: zusätzliche Sektordaten werden nicht unterstützt.");
                list2.Add((c, h, r, n, d.AsSpan(p, len).ToArray(), del != 0));
                p += len;
            }
            // A track whose table entry points to no readable sector header is dropped.
            if (fm is null) continue;
            // Medienart 0x20 (2HD) dreht mit 360 U/min, alle anderen mit 300 U/min und halber Datenrate.
            int rate = kind != 0x20
                ? (fm.Value ? 125 : 250)
                : (fm.Value ? 250 : 500);
            int rpm = kind != 0x20 ? 300 : 360;
            IbmLayout Layout(List<(int c, int h, int r, int n, byte[] data, bool deleted)> secs) =>
                IbmLayout.ForContainer(fm.Value, rate, rpm,
                    secs.Select(s => (s.c, s.h, s.r, s.n, s.deleted ? 0xF8 : 0xFB)).ToList(), cyl, head)!;
            var lay = Layout(list2);
            // Passt die Spur nicht, werden doppelt aufgezeichnete Sektoren (gleiche Kennung,
            // gleicher Inhalt) nur einmal behalten.
            if (lay.Oversized)
            {
                var sane = new List<(int c, int h, int r, int n, byte[] data, bool deleted)>();
                foreach (var s in list2)
                    if (!sane.Any(u => u.c == s.c && u.h == s.h && u.r == s.r && u.n == s.n
                        && u.data.SequenceEqual(s.data)))
                        sane.Add(s);
                list2 = sane;
                lay = Layout(list2);
            }
            var sd = new Dictionary<IbmSector, byte[]>();
            // The layout's sectors are matched to list2 by index.
            for (int i = 0; i < lay.Sectors.Count; i++) sd[lay.Sectors[i]] = list2[i].data;
            list.Add(new ContainerTrack(cyl, head, lay, sd));
        }
        return list;
    }

    // D88 mit 164 Spureinträgen; Medienart 2HD, sobald eine Spur mit hoher Datenrate vorkommt.
    const int HeaderSize = 688;

    static byte[] SaveD88(IEnumerable<(int cyl, int head, IbmLayout lay,
        Dictionary<int, byte[]> data)> tracks)
    {
        // Tracks are written in cylinder/head order, so data offsets grow monotonically through
        // the file.
        var ordered = tracks.OrderBy(t => t.cyl).ThenBy(t => t.head).ToList();
        // Any track whose cell time is below 3 µs (FM) or 1.5 µs (MFM) switches the whole file to
        // media type 0x20, which LoadD88 reads as 360 rpm.
        bool highRate = ordered.Any(t => t.lay.CellSeconds < (t.lay.Fm ? 3.0e-6 : 1.5e-6));
        var data = new List<byte>();
        var track = new int[164];
        foreach (var (cyl, head, lay, sec) in ordered)
        {
            // Slot cyl*2 + head in the 164-entry table; tracks beyond slot 163 are silently
            // omitted.
            int i = cyl * 2 + head;
            if (i >= 164) continue;
            // Offsets are absolute, counted from the file start, so the first track is at 688,
            // just past the header.
            track[i] = 688 + data.Count;
            var secs = lay.Sectors.OrderBy(s => s.IdamPos).ToList();
            foreach (var s in secs)
            {
                // Lookup is by R only, so sectors sharing an R receive the same buffer; a missing
                // sector is written as zeros.
                var bytes = sec.TryGetValue(s.R, out var b) ? b : new byte[s.Size];
                // This writes a 16-byte sector header in the layout LoadD88 parses; a missing
                // sector gets status 0xB0, which LoadD88 would refuse on reading back.
                data.AddRange(new byte[] {
                    (byte)s.C, (byte)s.H, (byte)s.R, (byte)s.N,
                    (byte)secs.Count, (byte)(secs.Count >> 8),
                    (byte)(lay.Fm ? 0x40 : 0), (byte)(s.Mark == 0xF8 ? 0x10 : 0),
                    (byte)(sec.ContainsKey(s.R) ? 0x00 : 0xB0),
                    0, 0, 0, 0, 0,
                    (byte)bytes.Length, (byte)(bytes.Length >> 8) });
                data.AddRange(bytes);
            }
        }
        var header = new byte[HeaderSize];
        System.Text.Encoding.ASCII.GetBytes("RetroFluxer").CopyTo(header, 0);
        // HeaderSize is 688 = 0x20 + 164*4, so the table always holds 164 entries and LoadD88's
        // smallest-offset check will detect that size.
        header[0x1B] = highRate ? (byte)0x20 : (byte)0;
        // The total size field covers header and data together.
        BitConverter.GetBytes(HeaderSize + data.Count).CopyTo(header, 0x1C);
        for (int i = 0; i < 164; i++) BitConverter.GetBytes(track[i]).CopyTo(header, 0x20 + i * 4);
        return header.Concat(data).ToArray();
    }

    // FDI: 4096 Byte Kopf mit Kopfgröße, Datenlänge und Geometrie, danach die Sektordaten.
    static byte[] SaveFdi(IEnumerable<(int cyl, int head, IbmLayout lay,
        Dictionary<int, byte[]> data)> tracks)
    {
        // The geometry comes from ImgBody, which takes it from the first track.
        var body = ImgBody(tracks, out int bps, out int spt, out int heads, out int cyls);
        var h = new byte[4096];
        BitConverter.GetBytes(0x00000000).CopyTo(h, 0);
        BitConverter.GetBytes(0x00000090).CopyTo(h, 4);
        // The header size at offset 8 is 0x1000 = 4096, matching the array length, and is where
        // LoadImgAt starts reading FDI data.
        BitConverter.GetBytes(0x00001000).CopyTo(h, 8);
        BitConverter.GetBytes(body.Length).CopyTo(h, 12);
        BitConverter.GetBytes(bps).CopyTo(h, 16);
        BitConverter.GetBytes(spt).CopyTo(h, 20);
        BitConverter.GetBytes(heads).CopyTo(h, 24);
        BitConverter.GetBytes(cyls).CopyTo(h, 28);
        return h.Concat(body).ToArray();
    }

    // DIM: 256 Byte Kopf; das erste Byte kennzeichnet Abbilder mit 9 Sektoren je Spur.
    static byte[] SaveDim(IEnumerable<(int cyl, int head, IbmLayout lay,
        Dictionary<int, byte[]> data)> tracks)
    {
        var body = ImgBody(tracks, out int sectorSize, out int spt, out int heads, out int cyls);
        var header = new byte[0x100];
        // FormatOf reads this byte back: 1 selects "pc98.2hs", anything else "pc98.2hd".
        header[0x00] = spt == 9 ? (byte)1 : (byte)0;
        System.Text.Encoding.ASCII.GetBytes("DIFC HEADER  ").CopyTo(header, 0xAB);
        return header.Concat(body).ToArray();
    }

    // DCP: Kennbyte und eine Belegungstabelle der Spuren, danach die Sektordaten.
    static byte[] SaveDcp(IEnumerable<(int cyl, int head, IbmLayout lay,
        Dictionary<int, byte[]> data)> tracks)
    {
        var list = tracks.ToList();
        var body = ImgBody(list, out _, out _, out _, out _);
        // The 162-byte table starts with a fixed 1; entry 1 + cyl*2 + head is set for each track
        // present, matching the check in Load.
        var present = new byte[0xA2];
        present[0x00] = 1;
        foreach (var (cyl, head, _, _) in list)
            if (cyl * 2 + head < 161) present[1 + cyl * 2 + head] = 1;
        return present.Concat(body).ToArray();
    }

    // Gemeinsamer Datenteil der reinen Abbilder: Spuren geordnet, Sektoren nach R,
    // fehlende Sektoren mit Nullen aufgefüllt. Die Geometrie stammt aus der ersten Spur.
    static byte[] ImgBody(IEnumerable<(int cyl, int head, IbmLayout lay,
        Dictionary<int, byte[]> data)> tracks, out int bps, out int spt, out int heads, out int cyls)
    {
        var list = tracks.OrderBy(t => t.cyl).ThenBy(t => t.head).ToList();
        var buf = new List<byte>();
        foreach (var (_, _, lay, sec) in list)
            foreach (var s in lay.ByR)
                buf.AddRange(sec.TryGetValue(s.R, out var b) ? b : new byte[s.Size]);
        // The first track in cylinder/head order supplies the geometry; with no tracks it falls
        // back to 1024 bytes per sector and 8 sectors per track.
        var proto = list.FirstOrDefault().lay;
        bps = proto?.Sectors.FirstOrDefault()?.Size ?? 1024;
        spt = proto?.Sectors.Count ?? 8;
        // Heads and cylinders are counted as distinct values seen, not as the highest number plus
        // one.
        heads = list.Select(t => t.head).Distinct().Count();
        cyls = list.Select(t => t.cyl).Distinct().Count();
        return buf.ToArray();
    }

    /// <summary>
    /// Tracks carry sector data keyed by R, unlike the loaders, which key by IbmSector.
    /// </summary>
    public static byte[] Save(string ext, IEnumerable<(int cyl, int head, IbmLayout lay,
        Dictionary<int, byte[]> data)> tracks) => ext switch
    {
        ".imd" => SaveImd(tracks),
        ".d88" => SaveD88(tracks),
        ".fdi" => SaveFdi(tracks),
        ".dim" => SaveDim(tracks),
        ".dcp" => SaveDcp(tracks),
        ".edsk" => EdskImage.Save(tracks, "RetroFluxer"),
        _ => throw new NotSupportedException(ext),
    };

    /// <summary>
    /// Version reduced to three components; if the assembly has no version, only the name and a
    /// space remain.
    /// </summary>
    static string Creator => "RetroFluxer " + typeof(ContainerImage).Assembly.GetName().Version?.ToString(3);

    // Diskettenformat der reinen Abbilder, soweit es sich aus Erweiterung und Kopf ergibt.
    public static string? FormatOf(string path)
    {
        try
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".fdi":
                case ".dcp":
                    return "pc98.2hd";
                case ".dim":
                {
                    var d = File.ReadAllBytes(path);
                    // Any read failure falls to the catch below and yields null, so Load then
                    // proceeds without a definition.
                    return d.Length > 0 && d[0] == 1 ? "pc98.2hs" : "pc98.2hd";
                }
            }
        }
        catch
        {
            // Unlesbare Datei: das Format bleibt offen.
        }
        return null;
    }

    // ImageDisk: Kommentar bis 0x1A, danach je Spur Modus, Zylinder, Kopf, Sektorzahl,
    // Größe, Sektornummern, optionale Zylinder- und Kopftabellen und die Sektordaten.
    static List<ContainerTrack> LoadImd(byte[] d)
    {
        if (d.Length < 4 || System.Text.Encoding.ASCII.GetString(d, 0, 4) != "IMD ")
            throw new InvalidDataException("Keine IMD-Datei.");
        // The free-text comment runs up to the first 0x1A byte; track records start right after
        // it.
        int p = Array.IndexOf(d, (byte)0x1A);
        if (p < 0) throw new InvalidDataException("IMD: Kommentar ohne Ende.");
        p++;
        var list = new List<ContainerTrack>();
        // A track record needs at least its 5-byte header, so a shorter tail ends the loop.
        while (p < d.Length - 5)
        {
            int mode = d[p], cyl = d[p + 1], head = d[p + 2], n = d[p + 3];
            int sizeBits = d[p + 4];
            p += 5;
            if (sizeBits > 6) throw new InvalidDataException($"IMD: Sektorgröße {sizeBits:X}.");
            // Bits 7 and 6 of the head byte announce per-sector cylinder and head tables; the low
            // six bits are the head.
            bool hasCylMap = (head & 0x80) != 0, hasHeadMap = (head & 0x40) != 0;
            head &= 0x3F;
            int rpm = 300;
            bool fm; int rate;
            switch (mode)
            {
                // Modes 0 and 3 with 26 sectors per track are treated as 360 rpm; all other cases
                // use 300 rpm.
                case 0: fm = true; rate = 250; if (n == 26) rpm = 360; break;
                case 1: case 2: fm = true; rate = 125; break;
                case 3: fm = false; rate = 500; if (n == 26) rpm = 360; break;
                case 4: case 5: fm = false; rate = 250; break;
                default: throw new InvalidDataException($"IMD: Spurmodus {mode:X}.");
            }
            // The range expression reads n sector numbers and advances p past them in one step.
            var ids = d[p..(p += n)];
            byte[]? cylMap = null, headMap = null;
            if (hasCylMap) { cylMap = d[p..(p += n)]; }
            if (hasHeadMap) { headMap = d[p..(p += n)]; }
            int size = 128 << sizeBits;
            var infos = new List<(int c, int h, int r, int n, int mark)>();
            var blobs = new List<byte[]?>();
            for (int i = 0; i < n; i++)
            {
                int t = d[p++];
                int mark = 0xFB;
                byte[]? data = null;
                // Type 0 means no data. Otherwise, after subtracting one, bit 0 means one fill
                // byte for the whole sector and bit 1 means a deleted mark; for example type 4
                // gives 3, a compressed deleted sector.
                if (t != 0)
                {
                    t--;
                    if ((t & 1) != 0) { data = Enumerable.Repeat(d[p], size).ToArray(); p++; }
                    else { data = d[p..(p += size)]; }
                    if ((t & 2) != 0) mark = 0xF8;
                }
                infos.Add((cylMap is null ? cyl : cylMap[i], headMap is null ? head : headMap[i], (int)ids[i], sizeBits, mark));
                blobs.Add(data);
            }
            // blobs is indexed in parallel with infos, and sectors without data are left out of
            // the dictionary.
            var lay = IbmLayout.ForContainer(fm, rate, rpm, infos, cyl, head)!;
            var sec = new Dictionary<IbmSector, byte[]>();
            for (int i = 0; i < lay.Sectors.Count; i++)
                if (blobs[i] is { } b) sec[lay.Sectors[i]] = b;
            list.Add(new ContainerTrack(cyl, head, lay, sec));
        }
        return list;
    }

    // ImageDisk schreiben. Alle Sektoren einer Spur müssen gleich groß sein; gleichförmige
    // Sektoren werden komprimiert abgelegt, fehlende als „nicht lesbar" vermerkt.
    static byte[] SaveImd(IEnumerable<(int cyl, int head, IbmLayout lay,
        Dictionary<int, byte[]> data)> tracks)
    {
        var o = new List<byte>();
        // The header includes the current local time and the Creator string and ends with 0x1A,
        // which LoadImd searches for.
        o.AddRange(System.Text.Encoding.ASCII.GetBytes($"IMD 1.17: {DateTime.Now:dd/MM/yyyy HH:mm:ss}\r\n{Creator}\r\n\u001A"));
        foreach (var (cyl, head, lay, sec) in tracks.OrderBy(t => t.cyl).ThenBy(t => t.head))
        {
            var secs = lay.Sectors.OrderBy(s => s.IdamPos).ToList();
            // FM maps to mode 0 or 2 and MFM to 3 or 5, using the same cell-time thresholds as
            // SaveD88.
            int mode = lay.Fm ? (lay.CellSeconds < 3.0e-6 ? 0 : 2) : (lay.CellSeconds < 1.5e-6 ? 3 : 5);
            int hd = head;
            int secN = secs.Count > 0 ? secs[0].N : 0;
            if (secs.Any(s => s.N != secN))
                throw new InvalidDataException($"IMD kann Spur {cyl}.{head} nicht aufnehmen: Sektoren unterschiedlich groß.");
            // If any sector's recorded C or H differs from the track position, the matching table
            // flag is set and the full per-sector table is written after the R list.
            if (secs.Any(s => s.C != cyl)) hd |= 0x80;
            if (secs.Any(s => s.H != head)) hd |= 0x40;
            o.AddRange(new byte[] { (byte)mode, (byte)cyl, (byte)hd, (byte)secs.Count, (byte)secN });
            foreach (var s in secs) o.Add((byte)s.R);
            if ((hd & 0x80) != 0)
                foreach (var s in secs) o.Add((byte)s.C);
            if ((hd & 0x40) != 0)
                foreach (var s in secs) o.Add((byte)s.H);
            foreach (var s in secs)
            {
                if (!sec.TryGetValue(s.R, out var dt))
                {
                    o.Add(0);
                    continue;
                }
                // For example, a normal sector filled with E5 gives kind 1, so it is written as
                // type 2 followed by a single E5 byte.
                int kind = (dt.All(x => x == dt[0]) ? 1 : 0) | (s.Mark == 0xF8 ? 2 : 0);
                o.Add((byte)(kind + 1));
                if ((kind & 1) != 0) o.Add(dt[0]);
                else o.AddRange(dt);
            }
        }
        return o.ToArray();
    }
}
