namespace RetroFluxer.Services;

/// <summary>Result of the disk test for one track.</summary>
public sealed record DiskTestTrack(int Cyl, int Head, string Name, double Found, int WeakSpots,
    TrackState State, string Detail);

public static class DiskTest {
    /// <summary>
    /// Sixteen 5-bit codes. GcrPattern picks from them uniformly.
    /// </summary>
    private static readonly int[] GcrCodes = { 0x0A, 0x0B, 0x12, 0x13, 0x0E, 0x0F, 0x16, 0x17,
                                               0x09, 0x19, 0x1A, 0x1B, 0x0D, 0x1D, 0x1E, 0x15 };

    private static byte[] GcrPattern(int bits, Random rnd) {
        var a = new byte[bits];
        // The pattern holds one bit per byte. Each code is written most significant bit first. Any
        // tail shorter than 5 bits gets alternating bits.
        for (int i = 0; i + 5 <= bits; i += 5) {
            int code = GcrCodes[rnd.Next(16)];
            for (int k = 0; k < 5; k++) a[i + k] = (byte)((code >> (4 - k)) & 1);
        }
        for (int i = bits - bits % 5; i < bits; i++) a[i] = (byte)(i % 2);
        return a;
    }

    private static byte[] MfmPattern(int bits, Random rnd) {
        var a = new byte[bits]; int prev = 0;
        // Each data bit is preceded by a clock bit, which is 1 only when both the previous and the
        // current data bit are 0. With an odd length, the last byte stays 0.
        for (int i = 0; i + 1 < bits; i += 2) {
            int b = rnd.Next(2);
            a[i] = (byte)((prev == 0 && b == 0) ? 1 : 0);
            a[i + 1] = (byte)b;
            prev = b;
        }
        return a;
    }

    private static List<int> BitsToFlux(byte[] bits, double cellTicks) {
        var flux = new List<int>(bits.Length / 2);
        double carry = 0, acc = 0;
        foreach (byte b in bits) {
            // The rounding error is carried forward, so the total time does not drift. Example:
            // with 2.4 ticks per cell, a 1 after two cells gives 4.8, written as 5 with carry
            // -0.2.
            acc += cellTicks;
            if (b == 1) { double v = acc + carry; int t = (int)Math.Round(v); carry = v - t; flux.Add(t); acc = 0; }
        }
        return flux;
    }

    /// <summary>
    /// Score compares 64-bit chunks taken every 192 bits of the pattern.
    /// </summary>
    private const int Chunk = 64, Step = 192;

    /// <summary>Looks up the chunks of pattern in rev. Returns the hit fraction, the number of gaps and the gap positions in %.</summary>
    private static (double Found, int Weak, List<double> Gaps) Score(string pattern, string rev) {
        int total = 0, hit = 0, weak = 0; bool gap = false;
        var gaps = new List<double>();
        // Starts 1 % into the pattern.
        for (int i = pattern.Length / 100; i + Chunk <= pattern.Length; i += Step) {
            total++;
            // The search window starts 1500 bits before the chunk's position and is at most 3064
            // bits long, so some shift between written and read bits is tolerated.
            int l = Math.Max(0, i - 1500), n = Math.Min(rev.Length - l, 3064);
            bool ok = n > Chunk && rev.IndexOf(pattern.Substring(i, Chunk), l, n, StringComparison.Ordinal) >= 0;
            if (ok) hit++;
            else { if (!gap) { weak++; gaps.Add(100.0 * i / pattern.Length); } }
            gap = !ok;
        }
        return (total == 0 ? 0 : (double)hit / total, weak, gaps);
    }

    /// <summary>
    /// Writes a test pattern on every track. For a C64 that is 35 tracks per chosen side in the
    /// standard speed zone; otherwise 80 cylinders on both heads. It can erase with high frequency
    /// first. Each track is read back, scored and reported. Opens its own session on the
    /// Greaseweazle.
    /// </summary>
    public static List<DiskTestTrack> Run(string port, string drive, string system, bool fortyTrack,
        string density, bool highFreq, Action<DiskTestTrack?, int, int, double> progress, Func<bool> cancel,
        int[]? c64Sides = null, int cylOffset = 0) {
        var result = new List<DiskTestTrack>();
        // A fixed seed means every run writes the same patterns.
        var rnd = new Random(1541);

        using var gw = new Greaseweazle(port);
        try {
            gw.SelectDrive(drive);
            bool c64 = system == "c64";
            if (c64) gw.SetPin(2, density == "high");
            gw.SeekTo(c64 ? (fortyTrack ? 17 : 34) : 40, 0);
            double rev = gw.ReadTrack(1).RevolutionSeconds;
            // A measured revolution outside 0.1 to 0.3 s is replaced by 0.2 s.
            if (rev is < 0.1 or > 0.3) rev = 0.2;
            // Scales the cell length to the measured speed. Example: at 0.21 s the scale is about
            // 0.952, so the cells get longer and the pattern still fills one revolution.
            double rpmScale = 0.2 / rev;
            double freq = gw.SampleFreq;

            var tracks = new List<(int physCyl, int head, int tallyCyl, string name, int side)>();
            int[] sides = (c64Sides is { Length: > 0 } cs) ? cs : new[] { 0 };
            if (c64) {
                for (int s = 0; s < sides.Length; s++) for (int trk = 1; trk <= 35; trk++) {
                    int head = sides[s];
                    // Steps one cylinder per track on 40-track drives and two otherwise. Only head
                    // 1 is shifted by cylOffset.
                    int phys = (fortyTrack ? trk - 1 : (trk - 1) * 2) + (head == 1 ? cylOffset : 0);
                    tracks.Add((phys, head, trk, sides.Length > 1 || head == 1 ? $"Seite {head + 1}, Spur {trk}" : $"Spur {trk}", s));
                }
            } else {
                for (int c = 0; c < 80; c++) for (int h = 0; h < 2; h++) tracks.Add((c, h, 0, $"Spur {c}.{h}", h));
            }

            for (int ti = 0; ti < tracks.Count; ti++) {
                if (cancel()) break;
                var tr = tracks[ti];
                int cyl = c64 ? tr.tallyCyl - 1 : tr.physCyl;
                progress(null, cyl, tr.side, ti * 100.0 / tracks.Count);
                gw.SeekTo(tr.physCyl, tr.head);
                if (highFreq) {                              // high-frequency erase, then a normal erase
                    gw.EraseTrackHighFreq(rev);
                    gw.EraseTrack(rev * 1.1);
                }
                // Cell length converted into sample ticks.
                double cell = (c64 ? C64Flux.CellSeconds(G64.StandardSpeed(tr.tallyCyl)) : 2e-6) / rpmScale * freq;
                // The pattern covers 98.5 % of one revolution.
                int bits = (int)(rev * freq / cell * 0.985);
                byte[] pattern = c64 ? GcrPattern(bits, rnd) : MfmPattern(bits, rnd);

                gw.WriteTrack(BitsToFlux(pattern, cell));
                var revs = C64Flux.FluxToRevolutions(gw.ReadTrack(3), cell);
                string ps = C64Flux.BitString(pattern);
                double found = 1; int weak = 0; var gaps = new List<double>();
                // Keeps the worst result over up to three revolutions: the lowest hit fraction,
                // and the gap list of the revolution with the most gaps.
                foreach (var r in revs.Take(3)) {
                    var (f, w, gp) = Score(ps, C64Flux.BitString(r));
                    if (f < found) found = f;
                    if (w > weak) { weak = w; gaps = gp; }
                }
                // If no revolution was decoded, nothing counts as found.
                if (revs.Count == 0) found = 0;

                // At least 99.5 % is Good, at least 97 % is Retried, and anything lower is Bad.
                TrackState state = found >= 0.995 ? TrackState.Good : found >= 0.97 ? TrackState.Retried : TrackState.Bad;
                string verdict = state == TrackState.Good ? "Prüfmuster fehlerfrei"
                               : state == TrackState.Retried ? "schwache Stellen" : "nicht zuverlässig beschreibbar";
                var parts = verdict + $" · {found * 100:0.0} % wiedergefunden";
                if (weak > 0) parts += $" · {weak} Fehlstelle(n) bei {string.Join(", ", gaps.Take(4).Select(g => $"{g:0} %"))} der Spur";
                var track = new DiskTestTrack(cyl, tr.side, tr.name, found, weak, state, parts);
                result.Add(track);
                progress(track, cyl, tr.side, (ti + 1) * 100.0 / tracks.Count);
            }
        } finally {
            // Seek errors are swallowed so that Release still runs.
            try { gw.SeekTo(0, 0); } catch { }
            gw.Release();
        }
        return result;
    }

    /// <summary>Overall verdict: a level (0 suitable, 1 weak spots, 2 unusable) and a sentence that names the affected tracks.</summary>
    public static (int Level, string Text) Verdict(IReadOnlyList<DiskTestTrack> t) {
        int bad = t.Count(x => x.State == TrackState.Bad), retried = t.Count(x => x.State == TrackState.Retried);
        // Lists at most 8 track names and adds "…" when there are more.
        string Names(IEnumerable<DiskTestTrack> x) => string.Join(", ", x.Select(r => r.Name).Take(8)) + (x.Count() > 8 ? " …" : "");
        if (bad > 0) return (2, $"Nicht verwenden: {bad} Spur(en) lassen sich nicht zuverlässig beschreiben " +
            $"({Names(t.Where(x => x.State == TrackState.Bad))}). " +
            "Mehrfach mit Hochfrequenz löschen und erneut testen – oder eine andere Diskette nehmen.");
        if (retried > 0) return (1, $"Nur bedingt geeignet: schwache Stellen auf {retried} Spur(en) " +
            $"({Names(t.Where(x => x.State == TrackState.Retried))}). " +
            "Für Standard-Disketten meist ausreichend, für Kopien mit Kopierschutz besser eine andere Diskette.");
        return (0, $"Geeignet: Alle {t.Count} Spuren haben das Prüfmuster fehlerfrei aufgenommen – auch für Kopien mit Kopierschutz.");
    }
}
