/*
 * Loads disk track images without a drive and returns one ImageTrack per cylinder and head,
 * choosing the reader by file extension. Flux files (SCP, RAW, A2R) pass through FromRevolution.
 * It cuts one revolution out of the flux, rejects it as noise through a histogram peak test,
 * estimates the half cell and runs MfmDisk.Pll to get bits, then guesses the splice from Amiga
 * sector syncs. HFE is decoded here: v1 with a fixed cell length from the header bitrate, v3 by
 * interpreting in-stream opcodes. IPF goes through the native CAPSImg library, loaded once into
 * the static _capsLoaded state; each load takes an image slot, locks the image and its tracks,
 * copies bits, timing and weak ranges, and removes the slot in finally.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace RetroFluxer.Services;

/// <summary>
/// Spurabbilder (IPF, HFE, SCP/RAW/A2R, DMK, WOZ, ATX, EDSK) als Spuren laden – ohne Laufwerk.
/// </summary>
public static class TrackImage
{
    private const uint DI_LOCK_DENVAR = 0x0004;
    private const uint DI_LOCK_UPDATEFD = 0x0100;
    private const uint DI_LOCK_TYPE = 0x0200;
    private const uint DI_LOCK_OVLBIT = 0x0800;
    private const uint DI_LOCK_TRKBIT = 0x1000;
    private const uint DI_LOCK_NOUPDATE = 0x2000;
    /// <summary>
    /// This one flag set is passed both to CAPSLoadImage and to every CAPSLockTrack call, so image
    /// and track locking use the same options.
    /// </summary>
    private const uint LockFlags = DI_LOCK_DENVAR | DI_LOCK_UPDATEFD | DI_LOCK_TYPE
        | DI_LOCK_OVLBIT | DI_LOCK_TRKBIT | DI_LOCK_NOUPDATE;

    /// <summary>
    /// Loading CAPSImg.dll by full path first lets the later DllImport("CAPSImg") calls bind to
    /// that already loaded module instead of searching the default paths.
    /// </summary>
    [DllImport("kernel32", EntryPoint = "LoadLibrary", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibrary(string path);
    /// <summary>
    /// Set only after CAPSInit succeeds, so a failed start is retried on the next IPF load.
    /// </summary>
    private static bool _capsLoaded;

    [DllImport("CAPSImg")] private static extern int CAPSInit();
    [DllImport("CAPSImg")] private static extern int CAPSAddImage();
    [DllImport("CAPSImg")] private static extern int CAPSRemImage(int id);
    [DllImport("CAPSImg", CharSet = CharSet.Ansi)] private static extern int CAPSLockImage(int id, string name);
    [DllImport("CAPSImg")] private static extern int CAPSUnlockImage(int id);
    [DllImport("CAPSImg")] private static extern int CAPSLoadImage(int id, uint flag);
    [DllImport("CAPSImg")] private static extern int CAPSGetImageInfo(nint pi, int id);
    [DllImport("CAPSImg")] private static extern int CAPSLockTrack(ref CapsTrackInfoT2 ti, int id, uint cyl, uint head, uint flag);
    [DllImport("CAPSImg")] private static extern int CAPSUnlockAllTracks(int id);
    // einmal fuer Weak Bits (CapsDataInfo), einmal fuer Sektoren (CapsSectorInfo):
    // gleicher Einsprung, anderes Blatt
    [DllImport("CAPSImg")] private static extern int CAPSGetInfo(ref CapsDataInfo pinfo, int id, uint cyl, uint head, uint inftype, uint infid);
    [DllImport("CAPSImg", EntryPoint = "CAPSGetInfo")] private static extern int CAPSGetSectorInfo(ref CapsSectorInfo pinfo, int id, uint cyl, uint head, uint inftype, uint infid);

    /// <summary>
    /// Every extension except .dsk is accepted without opening the file; a .dsk counts only when
    /// EdskImage.IsEdsk confirms it.
    /// </summary>
    public static bool Supported(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".ipf" or ".hfe" or ".scp" or ".raw" or ".a2r" or ".dmk" or ".woz" or ".atx" or ".edsk"
            || (ext == ".dsk" && EdskImage.IsEdsk(path));
    }

    /// <summary>
    /// maxCyl is inclusive for every reader. Load sends .dsk to EdskImage without the IsEdsk check
    /// that Supported makes. Unknown extensions throw NotSupportedException.
    /// </summary>
    public static List<ImageTrack> Load(string path, string capsDir = null, int maxCyl = 81)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".ipf" => LoadIpf(path, capsDir, maxCyl),
            ".hfe" => LoadHfe(path, maxCyl),
            ".scp" or ".raw" or ".a2r" => LoadScp(path, maxCyl),
            ".dsk" or ".edsk" => EdskImage.Load(path, maxCyl),
            ".dmk" => DmkImage.Load(path, maxCyl),
            ".woz" => WozImage.LoadTracks(path, maxCyl),
            ".atx" => AtxImage.Parse(File.ReadAllBytes(path)).Tracks.Values
                .Where(t => t.Number <= maxCyl).Select(AtxImage.Encode).ToList(),
            _ => throw new NotSupportedException("Kein Spurabbild."),
        };
    }

    /// <summary>SCP/RAW/A2r: Umlaufzeit und Flux liefert die Datei - kein Entschluesseln noetig.</summary>
    private static List<ImageTrack> LoadScp(string path, int maxCyl)
    {
        var list = new List<ImageTrack>();
        foreach (var (physIdx, ft) in FluxImages.Read(path))
        {
            // Spur 0,2,4,... - Kopf 0; 1,3,... - Kopf 1
            int cyl = physIdx / 2;
            int head = physIdx % 2;
            // Revolutions with fewer than two index entries are dropped. With maxCyl 81, physIdx
            // 163 gives cylinder 81, head 1 and is kept, while 164 gives cylinder 82 and is
            // skipped.
            if (cyl > maxCyl || ft.Index.Count < 2) continue;
            list.Add(FromRevolution(cyl, head, ft));
        }
        return list;
    }

    /// <summary>Ein Umlauf als Spur: ab Index 0, Index 1 ist die Umlauflaenge in Samples.</summary>
    public static ImageTrack FromRevolution(int cyl, int head, FluxTrack ft)
    {
        // The 0.2 s default stays only on the early return below; every later path overwrites
        // RevSeconds from the index length.
        var r = new ImageTrack { Cyl = cyl, Head = head, RevSeconds = 0.2 };
        if (ft.Index.Count < 2) return r; // kein Index -> leer
        long start = ft.Index[0], len = ft.Index[1];
        var raw = ft.Flux;
        int i = 0;
        long t = 0;
        while (i < raw.Count && t + raw[i] <= start) t += raw[i++];
        // Intervals are measured from the index, not from the last skipped transition. In the
        // example the first tick is 110 - 100 = 10, then 80 if len is at least 90.
        long prev = start;
        var ticks = new List<int>();
        while (i < raw.Count && t + raw[i] <= start + len)
        {
            t += raw[i++];
            ticks.Add((int)(t - prev));
            prev = t;
        }
        var seconds = ticks.Select(x => x / ft.SampleFreq).ToList();
        r.RevSeconds = len / ft.SampleFreq;
        r.Flux = seconds.ToArray();
        // The sample time between the last transition in the revolution and the revolution end,
        // clamped to zero.
        r.TailSeconds = Math.Max(0, start + len - prev) / ft.SampleFreq;
        // Was nach der Umlaufzeit kommt, ist der Kopf des naechsten Umlaufs.
        long wrapEnd = start + len;
        // Collects up to one more revolution after the end, measured from wrapEnd. WrapFlux is
        // kept only if the last transition lies more than a quarter revolution past wrapEnd: with
        // len 8000, beyond wrapEnd + 2000.
        long wp = wrapEnd;
        var wrapFlux = new List<double>();
        while (i < raw.Count && t + raw[i] <= wrapEnd + len)
        {
            t += raw[i++];
            wrapFlux.Add((t - wp) / ft.SampleFreq);
            wp = t;
        }
        // Nur anhaengen, wenn da wirklich nochmal Fluss ist.
        if (wp - wrapEnd > len / 4)
            r.WrapFlux = wrapFlux.ToArray();
        if (r.Empty) return r; // leerer Umlauf - keine Spur

        // Ohne klare Pikes im Spektrum ist der Umlauf Rauschen.
        if (PeakShare(seconds) < 0.75)
        {
            // A noisy revolution keeps RevSeconds and TailSeconds but loses its flux and gets no
            // Bits or CellSeconds.
            r.Flux = Array.Empty<double>();
            r.WrapFlux = null;
            return r;
        }
        // Halbe Zelle aus dem Zelldiagramm.
        double half = HalfCell(seconds);
        r.CellSeconds = half;
        // Turn the half cell from seconds back into samples for the PLL, which works on the
        // integer intervals in ticks.
        double cell = half * ft.SampleFreq;
        r.Bits = MfmDisk.Pll(ticks, cell, 0.05, 0.60);
        // Stays -1 when the bits show no Amiga sector chain with a clear gap.
        r.SpliceBit = AmigaGapSplice(r.Bits);
        return r;
    }

    /// <summary>
    /// Wo der Schreibvorgang die Spur geschlossen hat: die groesste Luecke hinter
    /// einer Kette von Amiga-Sektoren (Sync 4489 4489, 8704 Bits je Sektor).
    /// -1, wenn keine eindeutige Luecke zu finden ist.
    /// </summary>
    private static int AmigaGapSplice(byte[] bits)
    {
        // Each bit is shifted into w, so the uint holds exactly the last 32 bits. A match is
        // stored at i - 31, the first bit of the double sync. Another match within 1000 bits of
        // the previous one is ignored.
        int n = bits.Length;
        var hits = new List<int>();
        uint w = 0;
        for (int i = 0; i < n; i++)
        {
            w = (w << 1) | bits[i];
            if ((w & 0xFFFFFFFFu) == 0x44894489u && (hits.Count == 0 || i - hits[^1] > 1000))
                hits.Add(i - 31);
        }
        // Fewer than five sectors give no reliable chain.
        if (hits.Count < 5) return -1;
        int chain = 0;
        for (int k = 0; k + 1 < hits.Count; k++)
            if (Math.Abs(hits[k + 1] - hits[k] - 8704) < 64) chain++;
        // At most one neighbour pair may break the 8704 ± 63 spacing, namely the pair spanning the
        // write gap. With 11 syncs, at least 9 of the 10 pairs must fit.
        if (chain < hits.Count - 2) return -1;
        int best = -1, bestGap = 0;
        for (int k = 0; k < hits.Count; k++)
        {
            // The gap is the space after sector k ends. For the last sector it wraps to hits[0] +
            // n. With n = 100000 and 11 syncs at 0, 8704 … 87040, the last gap is 100000 - 87040 -
            // 8704 = 4256.
            int g = (k + 1 < hits.Count ? hits[k + 1] : hits[0] + n) - hits[k] - 8704;
            if (g > bestGap) { bestGap = g; best = k; }
        }
        if (best < 0 || bestGap < 800) return -1;
        // The splice lies mid-gap: 87040 + 8704 + 2128 = 97872 in the example above.
        return (hits[best] + 8704 + bestGap / 2) % n;
    }

    private static double HalfCell(List<double> flux)
    {
        // Long tracks are thinned with step Count / 6000. With 15000 intervals the step is 2,
        // which keeps 7500 values.
        var f = flux.Count > 6000 ? flux.Where((_, i) => i % (flux.Count / 6000) == 0).ToList() : flux;
        double[] sorted = f.OrderBy(x => x).ToArray();
        // The 10th percentile stands in for the shortest common interval.
        double tf0 = sorted[sorted.Length / 10];
        // Die halbe Zelle suchen, deren Vielfache (2 bis 8) die Flusswechsel am besten treffen.
        double bestHalf = tf0 / 2, best = double.MaxValue;
        // Candidates run from tf0 / 1.6 down to tf0 / 2.6, each 0.3 % smaller. With tf0 = 4 µs,
        // that is 2.5 µs down to about 1.54 µs.
        for (double tf = tf0 / 1.6; tf >= tf0 / 2.6; tf *= 0.997)
        {
            double dev = 0;
            foreach (double v in f)
            {
                double x = v / tf;
                // The nearest multiple is clamped to 2..8. Each squared error is capped at 0.25,
                // so stray intervals cannot dominate.
                double n = Math.Clamp(Math.Round(x), 2, 8);
                dev += Math.Min(Math.Abs(x - n), 0.5) * Math.Min(Math.Abs(x - n), 0.5);
            }
            // A smaller candidate must beat the best by 2 %, so near ties keep the larger half
            // cell found first.
            if (dev < best * 0.98) { best = dev; bestHalf = tf; }
        }
        return bestHalf;
    }

    /// <summary>
    /// Der Anteil der drei staerksten Pikes im Spektrum (250-ns-Faecher).
    /// </summary>
    private static double PeakShare(List<double> flux)
    {
        if (flux.Count == 0) return 0;
        var bins = new int[200];
        foreach (var us in flux)
        {
            // The values are in seconds; multiplying by 4,000,000 gives 250 ns bins. Intervals of
            // 2, 3 and 4 µs land in bins 8, 12 and 16. Anything from about 49.9 µs upward falls
            // outside the 200 bins but still counts in the divisor.
            int idx = (int)Math.Round(us * 4_000_000.0);
            if (idx is >= 0 and < 200) bins[idx]++;
        }
        var used = new bool[200];
        int top = 0;
        // Each pass takes the highest free bin and adds its still free neighbours within ±2. It
        // then blocks ±3, so the next peak must lie at least four bins away.
        for (int p = 0; p < 3; p++)
        {
            int peak = -1;
            for (int k = 0; k < 200; k++)
                if (!used[k] && (peak < 0 || bins[k] > bins[peak])) peak = k;
            if (peak < 0 || bins[peak] == 0) break;
            for (int k = Math.Max(0, peak - 2); k <= Math.Min(199, peak + 2); k++)
                if (!used[k]) { top += bins[k]; used[k] = true; }
            for (int k = Math.Max(0, peak - 3); k <= Math.Min(199, peak + 3); k++) used[k] = true;
        }
        return (double)top / flux.Count;
    }

    /// <summary>HFE Version 1: die Bits eines Bytes liegen vom niedrigsten zum hoechsten vor.</summary>
    private static List<ImageTrack> LoadHfe(string path, int maxCyl)
    {
        var data = File.ReadAllBytes(path);
        if (data.Length < 512) throw new InvalidDataException("Keine HFE-Datei.");
        string sig = System.Text.Encoding.ASCII.GetString(data, 0, 8);
        bool v3 = sig == "HXCHFEV3";
        if (!v3 && sig != "HXCPICFE") throw new InvalidDataException("Keine HFE-Datei.");
        // Header fields: cylinders at byte 9, heads at 10, bitrate at 12, rpm at 14, and the track
        // table's 512-byte block number at 18.
        int cyls = data[9], heads = data[10];
        int rpm = BitConverter.ToUInt16(data, 14);
        int bitrate = BitConverter.ToUInt16(data, 12);
        int lut = BitConverter.ToUInt16(data, 18) * 512;
        // An rpm outside 101–499 falls back to 300, which gives a 0.2 s revolution.
        double period = 60.0 / (rpm > 100 && rpm < 500 ? rpm : 300); // eine Umdrehung bei der Drehzahl
        var list = new List<ImageTrack>();
        for (int c = 0; c < cyls && c <= maxCyl; c++)
        {
            // Each table entry is 4 bytes: the track offset in 512-byte blocks and the byte length
            // for both heads together, so each head gets half.
            int toff = BitConverter.ToUInt16(data, lut + c * 4) * 512;
            int tlen = BitConverter.ToUInt16(data, lut + c * 4 + 2);
            for (int h = 0; h < heads; h++)
            {
                int n = tlen / 2;
                var bits = new byte[n * 8];
                for (int k = 0; k < n; k++)
                {
                    // Track data alternates in 512-byte blocks, 256 bytes for head 0, then 256 for
                    // head 1. For k = 300 and h = 1, the offset is toff + 512 + 256 + 44.
                    int o = toff + (k / 256) * 512 + h * 256 + k % 256;
                    // If the file is truncated, the remaining bits stay zero.
                    if (o >= data.Length) break;
                    int b = data[o];
                    for (int j = 0; j < 8; j++) bits[k * 8 + j] = (byte)((b >> j) & 1);
                }
                if (v3) { list.Add(HfeV3Track(c, h, bits)); continue; }
                // With bitrate 250 this is 1 / 500000 = 2 µs per bit cell.
                double cell = 1.0 / (2 * bitrate * 1000); // v1: alle Zellen gleich lang
                var t = ImageTrack.FromBits(c, h, bits, bits.Length * cell);
                t.RevSeconds = Math.Max(period, bits.Length * cell); // die Spur ist eine Umdrehung
                // The track's duration relative to one revolution: 100000 bits × 2 µs = 0.2 s
                // gives 1.0.
                t.Load = bits.Length * cell / period;
                list.Add(t);
            }
        }
        return list;
    }

    /// <summary>
    /// HFE v3: Opcodes im Datenstrom (Index, Bitrate, Skip-Bits, Weak Bits) werden
    /// ausgewertet; jedes Bit traegt die zuletzt gesetzte Bitrate.
    /// </summary>
    private static ImageTrack HfeV3Track(int c, int h, byte[] lsbBits)
    {
        // bits and tick grow together, so tick[k] is the rate byte in effect when bits[k] was
        // written.
        var bits = new List<byte>();
        var tick = new List<int>();
        var weak = new List<(int, int)>();
        int rate = 0;
        // Appends the top n bits of x, highest first.
        void Push(int x, int n)
        {
            for (int j = 7; j >= 8 - n; j--)
            {
                bits.Add((byte)((x >> j) & 1));
                tick.Add(rate);
            }
        }
        // A range that starts exactly where the previous one ends extends it, so runs of weak
        // bytes become one range.
        void Weak(int pos, int n)
        {
            if (weak.Count > 0 && weak[^1].Item1 + weak[^1].Item2 == pos)
                weak[^1] = (weak[^1].Item1, weak[^1].Item2 + n);
            else weak.Add((pos, n));
        }
        int i = 0;
        // Bytes bitgespiegelt zusammensetzen: die Opcodes stehen in dieser Form.
        var bytes = new byte[lsbBits.Length / 8];
        for (int k = 0; k < bytes.Length; k++)
        {
            int b = 0;
            for (int j = 0; j < 8; j++) b = (b << 1) | lsbBits[k * 8 + j];
            bytes[k] = (byte)b;
        }
        while (i < bytes.Length)
        {
            int b = bytes[i++];
            if (b == 0xF0 || b == 0xF1) continue; // Index-Markierung: ohne Wirkung
            // F2 carries the new rate in the next byte; if the track ends there, decoding stops.
            if (b == 0xF2) { if (i >= bytes.Length) break; rate = bytes[i++]; continue; }
            if (b == 0xF3)
            {
                if (i + 2 > bytes.Length) throw new InvalidDataException($"T{c}.{h}: HFE v3 – Skip-Bits abgeschnitten.");
                int skip = bytes[i], data = bytes[i + 1];
                i += 2;
                if (skip is <= 0 or >= 8) throw new InvalidDataException($"T{c}.{h}: HFE v3 – ungültige Skip-Bits {skip}.");
                if (data == 0xF4) { Weak(bits.Count, 8 - skip); data = 0; } // Weak Bit
                // Pushes the low 8 - skip bits of data. With skip 3 and data 10110101, the bits
                // 10101 are appended.
                Push((data << skip) & 0xFF, 8 - skip);
                continue;
            }
            if (b == 0xF4) { Weak(bits.Count, 8); Push(0, 8); continue; } // volles Weak Byte
            // The remaining F5–FF bytes have no meaning here, so a track using them is rejected
            // rather than read as data.
            if ((b & 0xF0) == 0xF0)
                throw new InvalidDataException($"T{c}.{h}: HFE v3 – unbekannter Opcode {b:X2}.");
            Push(b, 8);
        }
        if (rate == 0) throw new InvalidDataException("HFE v3: Bitrate in der Spur nie gesetzt.");
        // Bits vor dem ersten Bitraten-Opcode bekommen die Spurrate.
        for (int k = 0; k < tick.Count && tick[k] == 0; k++) tick[k] = rate;
        // The revolution time is the sum of all per-bit tick values divided by 36,000,000.
        double rev = tick.Sum(x => (double)x) / 36_000_000.0;
        var tk = tick.ToArray();
        // Each bit's cell comes from its own tick value. -1 means the splice is not known.
        return ImageTrack.FromBits(c, h, bits.ToArray(), rev, x => tk[x], -1, weak);
    }

    // ---------------------------------------------------------------- IPF über CAPS

    private static void EnsureCaps(string dir)
    {
        if (_capsLoaded) return;
        // The caller's directory is tried before the application directory. If neither loads,
        // CAPSInit relies on the default DLL search.
        foreach (var d in new[] { dir, AppContext.BaseDirectory })
        {
            if (d is null) continue;
            var dll = Path.Combine(d, "CAPSImg.dll");
            if (File.Exists(dll) && LoadLibrary(dll) != 0) break;
        }
        if (CAPSInit() != 0)
            throw new InvalidOperationException("CAPSImg.dll ließ sich nicht starten.");
        _capsLoaded = true;
    }

    private static List<ImageTrack> LoadIpf(string path, string capsDir, int maxCyl)
    {
        EnsureCaps(capsDir);
        // Every slot taken here is released by CAPSRemImage in finally, even when a later step
        // throws.
        int id = CAPSAddImage();
        if (id < 0) throw new InvalidOperationException("CAPSImg: kein Abbild-Platz frei.");
        var list = new List<ImageTrack>();
        // The 256-byte buffer receives the image info; the int32 values at offsets 12–24 give the
        // inclusive cylinder and head ranges.
        var pi = Marshal.AllocHGlobal(256);
        try
        {
            if (CAPSLockImage(id, path) != 0)
                throw new InvalidDataException("IPF-Datei ließ sich nicht öffnen.");
            // The return value is not checked; a failure shows up in CAPSGetImageInfo or in the
            // track locks.
            CAPSLoadImage(id, LockFlags);
            if (CAPSGetImageInfo(pi, id) != 0)
                throw new InvalidDataException("IPF-Datei ist beschädigt.");
            int mincyl = Marshal.ReadInt32(pi, 12), maxcyl = Marshal.ReadInt32(pi, 16);
            int minhead = Marshal.ReadInt32(pi, 20), maxhead = Marshal.ReadInt32(pi, 24);
            for (int c = mincyl; c <= Math.Min(maxcyl, maxCyl); c++)
            for (int h = minhead; h <= maxhead; h++)
            {
                var ti = new CapsTrackInfoT2 { type = 2 };
                // A failed lock or an empty buffer still adds a blank track, so every cylinder and
                // head pair in range is present in the list.
                if (CAPSLockTrack(ref ti, id, (uint)c, (uint)h, LockFlags) != 0
                    || ti.tracklen == 0 || ti.trackbuf == 0)
                {
                    list.Add(new ImageTrack { Cyl = c, Head = h }); // leere Spur
                    continue;
                }
                int n = (int)ti.tracklen;
                var raw = new byte[(n + 7) / 8];
                Marshal.Copy(ti.trackbuf, raw, 0, raw.Length);
                var bits = new byte[n];
                for (int i = 0; i < n; i++)
                    bits[i] = (byte)((raw[i >> 3] >> (7 - (i & 7))) & 1);
                int[]? tb = null;
                if (ti.timebuf != 0 && ti.timelen > 0)
                { tb = new int[ti.timelen]; Marshal.Copy(ti.timebuf, tb, 0, tb.Length); }
                // Timing is given per byte (i >> 3). A missing or non-positive entry counts as
                // 1000.
                Func<int, double>? cell = tb is null ? null : i => i >> 3 < tb.Length && tb[i >> 3] > 0 ? tb[i >> 3] : 1000;
                // Weak Bits kommen durch CAPSGetInfo(2,i): je Block Startbit/Bitzahl.
                var weak = new List<(int Pos, int Count)>();
                for (uint i = 0; i < ti.weakcnt; i++)
                {
                    var inf = new CapsDataInfo();
                    if (CAPSGetInfo(ref inf, id, (uint)c, (uint)h, 2, i) != 0 || inf.size == 0) continue;
                    // Der Block kann über das Spurende laufen: den Rest vorn,
                    // nicht den Block verlieren.
                    int p0 = (int)(inf.start % (uint)n);
                    int cnt = (int)Math.Min(inf.size, (uint)n);
                    if (p0 + cnt <= n) weak.Add((p0, cnt));
                    else { weak.Add((p0, n - p0)); weak.Add((0, p0 + cnt - n)); }
                }
                if (ti.weakcnt > 0 && weak.Count == 0)
                    throw new NotSupportedException($"Weak Bits auf Spur {c}.{h} ohne Lageangabe");
                // overlap = die Stelle, an der die Spur geschlossen wurde.
                // Fehlt sie, wird sie aus Weak Bits oder Sektorlage geschaetzt.
                int overlap = ti.overlap;
                if (overlap < 0 && weak.Count > 0)
                {
                    // Weak Bits ueber ein weites Stueck: dort ist die Luecke
                    var w = weak.OrderByDescending(x => x.Count).First();
                    // Only a weak block longer than 200 bits is trusted; its middle becomes the
                    // splice.
                    if (w.Count > 200) overlap = (w.Pos + w.Count / 2) % n;
                }
                if (overlap < 0 && ti.sectorcnt > 0)
                {
                    // Die groesste Luecke zwischen zwei Sektoren: dort ist der Schnitt.
                    var ranges = new List<(int Start, int Len)>();
                    for (uint i = 0; i < ti.sectorcnt; i++)
                    {
                        var si = new CapsSectorInfo();
                        if (CAPSGetSectorInfo(ref si, id, (uint)c, (uint)h, 1, i) != 0) continue;
                        ranges.Add(((int)(si.datastart % (uint)n), (int)si.datasize));
                    }
                    if (ranges.Count > 0)
                    {
                        ranges.Sort();
                        int bestStart = 0, bestGap = -1;
                        for (int k = 0; k < ranges.Count; k++)
                        {
                            // The gap is computed modulo n, so the last sector's gap wraps to the
                            // first sector's start.
                            int gap = ((ranges[(k + 1) % ranges.Count].Start
                                - ranges[k].Start - ranges[k].Len) % n + n) % n;
                            if (gap > bestGap) { bestGap = gap; bestStart = k; }
                        }
                        overlap = (ranges[bestStart].Start + ranges[bestStart].Len
                            + bestGap / 2) % n;
                    }
                }

                // With no library value, no wide weak block and no sector data, the splice is
                // assumed at bit 0.
                if (overlap < 0) overlap = 0;
                var t = ImageTrack.FromBits(c, h, bits, 0.2, cell, overlap, weak);
                double tot = 0; for (int i = 0; i < n; i++) tot += cell != null ? cell(i) : 1000;
                t.Load = tot / 1000 * (n > 150000 ? 1e-6 : 2e-6) / 0.2; // MFM 2 us/Bit, Rest 1 us
                list.Add(t);
            }
            // The unlock calls are skipped when an exception is thrown, but the slot is still
            // removed in finally.
            CAPSUnlockAllTracks(id);
            CAPSUnlockImage(id);
        }
        finally
        {
            Marshal.FreeHGlobal(pi);
            CAPSRemImage(id);
        }
        return list;
    }

    /// <summary>
    /// Field order and Pack = 1 must match the native structure, because CAPSGetInfo fills it in
    /// place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct CapsDataInfo
    {
        public uint type;
        public uint start;
        public uint size;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct CapsSectorInfo
    {
        public uint descdatasize;
        public uint descgapsize;
        public uint datasize;
        public uint gapsize;
        public uint datastart;
        public uint gapstart;
        public uint gapsizews0;
        public uint gapsizews1;
        public uint gapws0mode;
        public uint gapws1mode;
        public uint celltype;
        public uint enctype;
    }

    /// <summary>
    /// Filled by CAPSLockTrack through ref. The buffers it points to are read with Marshal.Copy,
    /// which only works while the track is still locked.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct CapsTrackInfoT2
    {
        public uint type;
        public uint cylinder;
        public uint head;
        public uint sectorcnt;
        public uint sectorsize;
        public nint trackbuf;
        public uint tracklen;
        public uint timelen;
        public nint timebuf;
        public int overlap;
        public uint startbit;
        public uint wseed;
        public uint weakcnt;
    }
}
