namespace RetroFluxer.Services;

/// <summary>
/// Places index marks on a flux read without index signal, using the revolution
/// time found from repeating flux patterns.
/// </summary>
public sealed class FakeIndex(double revSeconds)
{
    private const double MinRev = 0.15, MaxRev = 0.215;   // accepted revolution times in seconds
    private const int Gram = 24;                           // intervals per sliding fingerprint
    private const double Lead = 0.002;                     // seconds of read before the index

    /// <summary>Track (cylinder, head) the stored first fingerprint belongs to.</summary>
    private (int, int)? _pos;
    /// <summary>First fingerprint of the track and the time of its first index.</summary>
    private (Pattern Img, double To)? _first;

    public double RevSeconds { get; private set; } = revSeconds;

    /// <summary>Time for reading <paramref name="revs"/> rotations.</summary>
    public double ReadSeconds(int revs) => (revs + 1.3) * RevSeconds;

    /// <summary>The revolution time the buffer has.</summary>
    public static double? Measure(FluxTrack ft) => Period(new(ft));

    // ----------------------------------------------------------------------
    private static double? Period(Pattern p) => Shift(p, p, MinRev, MaxRev, 0, p.End - MaxRev);

    /// <summary>Sets index marks for <paramref name="revs"/> rotations of the track <paramref name="pos"/>.</summary>
    public FluxTrack Apply(FluxTrack ft, int revs, (int Cyl, int Head) pos)
    {
        var img = new Pattern(ft);
        double rev = RevSeconds;

        // measure the revolution time over the whole buffer
        if (Period(img) is { } t && Math.Abs(t / RevSeconds - 1) < 0.03)
        {
            // Only a time within 3% is used; RevSeconds moves 20% toward it, so 0.200 and 0.202
            // give 0.2004.
            rev = t;
            RevSeconds += (t - RevSeconds) * 0.2;
        }

        // A new track discards the stored first read.
        if (_pos != pos) { _pos = pos; _first = null; }

        // align the first index with the first read of this track
        double first = Lead;
        // A later read is matched to the first read's fingerprints after its index so its first
        // index lands at the same disk position, then refined within 1 ms.
        if (_first is { } f && Shift(f.Img, img, Lead - f.To, Lead - f.To + rev * 1.02,
                                     f.To, f.To + rev) is { } d)
            first = Math.Max(0, f.To + (Shift(f.Img, img, d - .001, d + .001,
                                              f.To - .004, f.To + .012, 8) ?? d));
        _first ??= (img, first);

        var rotations = new List<double> { first };
        for (int i = 0; i < revs; i++)
        {
            double a = rotations[^1];
            // Each index is searched within 1 ms of one revolution after the last, with 8 hits
            // enough; otherwise rev is used.
            rotations.Add(a + (Shift(img, img, rev - .001, rev + .001,
                                     a - .004, a + .012, 8) ?? rev));
        }

        var offsets = new List<long>();
        long prev = 0;
        foreach (double x in rotations)
        {
            // Index[0] is the ticks to the first index, not 0, as CueAtIndex reads it.
            long c = (long)Math.Round(x * ft.SampleFreq);
            offsets.Add(c - prev); prev = c;
        }
        return new FluxTrack { Flux = ft.Flux, Index = offsets, SampleFreq = ft.SampleFreq };
    }

    /// <summary>
    /// Time shifts from the fingerprints of A (between from..to) to the same fingerprints in B,
    /// as a histogram in 250 us bins over min..max.
    /// Returns the median of the largest peak, or null if it is not pronounced.
    /// </summary>
    private static double? Shift(Pattern a, Pattern b, double min, double max, double from, double to, int need = 40)
    {
        const double DT = 0.00025;
        // One spare bin at each end lets gl read k - 1 and k + 1.
        var bins = new int[(int)((max - min) / DT) + 3];
        var dists = new List<double>();
        int used = 0;
        for (int i = a.Find(from); i < a.Keys.Length && a.Times[i] < to; i++)
        {
            if (a.Count(a.Keys[i]) > a.Limit || b.Count(a.Keys[i]) > b.Limit) continue;   // ambiguous, too frequent
            used++;
            if (!b.At.TryGetValue(a.Keys[i], out var places)) continue;
            foreach (int k in places)
            {
                double r = b.Times[k] - a.Times[i];
                if (r < min || r > max) continue;
                bins[(int)((r - min) / DT) + 1]++;
                dists.Add(r);
            }
        }
        // Three bins together keep a peak that straddles a bin border.
        int gl(int k) => bins[k - 1] + bins[k] + bins[k + 1];
        int best = 1;
        for (int k = 2; k < bins.Length - 1; k++) if (gl(k) > gl(best)) best = k;
        if (gl(best) < need || gl(best) < used * .25) return null;
        // lo..hi covers bins best - 1 to best + 1, the window gl summed.
        double lo = min + (best - 2) * DT, hi = min + (best + 1) * DT;
        return dists.Where(d => d >= lo && d < hi).OrderBy(d => d).ToList() is { Count: > 0 } l
            ? l[l.Count / 2] : null;
    }

    /// <summary>Sliding fingerprints of a flux buffer: (<see cref="Gram"/> intervals, time at their start).</summary>
    private sealed class Pattern
    {
        public readonly ulong[] Keys;                // fingerprint at 2 bit per interval
        public readonly double[] Times;
        public readonly Dictionary<ulong, List<int>> At = new();
        public readonly double End;
        public readonly int Limit;

        public Pattern(FluxTrack ft)
        {
            int n = ft.Flux.Count;
            // Fewer than Gram + 1 intervals give no fingerprints, so every search returns null.
            if (n < Gram + 1)
            { Keys = []; Times = []; return; }
            var all = ft.Flux.ToArray();
            Array.Sort(all);
            // The 10th-percentile interval is the unit; each interval becomes round(x / u) - 1 in
            // 0..3, so u 96 and 190 give 1.
            double u = Math.Max(1, all[n / 10]);
            Keys = new ulong[n - Gram + 1];
            Times = new double[n - Gram + 1];
            var t = new double[n];
            long sum = 0; ulong key = 0;
            for (int i = 0; i < n; i++)
            {
                sum += ft.Flux[i];
                t[i] = sum / ft.SampleFreq;
                key = ((key << 2) | (uint)Math.Clamp((long)Math.Round(ft.Flux[i] / u) - 1, 0, 3))
                    & ((1UL << (Gram * 2)) - 1);
                int p = i - Gram + 1;
                if (p < 0) continue;
                Keys[p] = key; Times[p] = t[p];
                if (!At.TryGetValue(key, out var l)) At[key] = l = new(4);
                l.Add(p);
            }
            End = sum / ft.SampleFreq;
            // This allows two hits per possible revolution: 0.86 s gives 2 * 6 = 12.
            Limit = 2 * (int)Math.Ceiling(End / MinRev);
        }

        public int Count(ulong key) => At.TryGetValue(key, out var l) ? l.Count : 0;

        public int Find(double t)
        {
            int x = Array.BinarySearch(Times, t);
            return x >= 0 ? x : ~x;
        }
    }
}
