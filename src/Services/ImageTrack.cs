namespace RetroFluxer.Services;

/// <summary>One track of a track image (SCP, HFE, IPF, WOZ, ATX …) as bit cells and as the flux
/// they give: the intervals between transitions in seconds, starting at the index.</summary>
public sealed class ImageTrack
{
    public int Cyl, Head;
    /// <summary>Length of one revolution, and the time from the last transition to its end.</summary>
    public double RevSeconds, TailSeconds;
    /// <summary>Mean bit cell.</summary>
    public double CellSeconds;
    /// <summary>Share of a nominal revolution the track's bits fill; above 1 it is a long track.</summary>
    public double Load = 1;
    public double[] Flux = [];
    /// <summary>The flux of the following revolution, when the image holds one.</summary>
    public double[]? WrapFlux;
    public byte[] Bits = [];
    /// <summary>Bit where the track was written; -1 when unknown.</summary>
    public int SpliceBit = -1;
    /// <summary>Stretches of bits without a reliable transition (weak bits).</summary>
    public List<(int Pos, int Len)> WeakAreas = new();
    public List<int> SoftAreas = new();
    public int Altered;
    public bool MustErase;
    /// <summary>Length of each cell in seconds, when the cells are not all the same.</summary>
    private double[]? _cells;

    public bool Empty => Flux.Length == 0;
    public bool Long => Load > 1;
    public bool Uniform => _cells == null;
    public bool Weak => WeakAreas.Count > 0;

    /// <summary>True when bits pos..pos+len, widened by margin on both sides, touch a weak area.</summary>
    public bool InWeak(int pos, int len, int margin) =>
        WeakAreas.Any(w => w.Pos < pos + len + margin && w.Pos + w.Len > pos - margin);

    /// <summary>Builds a track from its bit cells (1 = transition). cellPerMille gives the relative
    /// length of each cell; the cells are scaled to fill revSec.</summary>
    public static ImageTrack FromBits(int cyl, int head, byte[] bits, double revSec,
        Func<int, double>? cellPerMille = null, int splice = -1, List<(int, int)>? weak = null)
    {
        var t = new ImageTrack { Cyl = cyl, Head = head, RevSeconds = revSec, Bits = bits, SpliceBit = splice };
        if (weak != null) t.WeakAreas = weak.Select(w => (w.Item1, w.Item2)).ToList();
        int n = bits.Length;
        if (n == 0) return t;
        t.CellSeconds = revSec / n;
        if (cellPerMille != null)
        {
            var cells = new double[n];
            double sum = 0;
            for (int i = 0; i < n; i++) sum += cells[i] = cellPerMille(i);
            for (int i = 0; i < n; i++) cells[i] *= revSec / sum;
            if (cells.Any(c => Math.Abs(c - t.CellSeconds) > t.CellSeconds * 1e-6)) t._cells = cells;
        }
        var flux = new List<double>();
        double run = 0;
        for (int i = 0; i < n; i++)
        {
            run += t._cells?[i] ?? t.CellSeconds;
            if (bits[i] == 1) { flux.Add(run); run = 0; }
        }
        t.Flux = flux.ToArray();
        t.TailSeconds = run;
        return t;
    }

    /// <summary>The track as the other side of a flippy disk reads it: backwards.</summary>
    public ImageTrack Reversed()
    {
        if (Bits.Length == 0)
            return new ImageTrack { Cyl = Cyl, Head = Head, RevSeconds = RevSeconds, Flux = Flux.Reverse().ToArray(), TailSeconds = TailSeconds };
        int n = Bits.Length;
        var cells = _cells;
        var r = FromBits(Cyl, Head, Bits.Reverse().ToArray(), RevSeconds,
            cells == null ? null : i => cells[n - 1 - i], SpliceBit < 0 ? -1 : n - SpliceBit,
            WeakAreas.Select(w => (n - w.Pos - w.Len, w.Len)).ToList());
        r.Load = Load;
        return r;
    }

    /// <summary>The revolution repeated revs times, in ticks of freq; the tail joins each revolution
    /// to the next.</summary>
    public List<int> RepeatedTicks(int revs, double freq)
    {
        var seconds = new List<double>();
        for (int r = 0; r < revs; r++)
            for (int i = 0; i < Flux.Length; i++)
                seconds.Add(i == 0 && r > 0 ? Flux[0] + TailSeconds : Flux[i]);
        return Ticks(seconds, freq);
    }

    /// <summary>The revolution and the one after it (the image's own, or a repeat), in ticks of
    /// freq, so that a sector over the index reads whole.</summary>
    public List<int> ContinuousTicks(double freq)
    {
        var next = WrapFlux is { Length: > 0 } w ? w : Flux;
        var seconds = new List<double>(Flux);
        for (int i = 0; i < next.Length; i++) seconds.Add(i == 0 && WrapFlux is not { Length: > 0 } ? next[0] + TailSeconds : next[i]);
        return Ticks(seconds, freq);
    }

    /// <summary>Seconds to ticks, rounding the running position so that no error adds up.</summary>
    private static List<int> Ticks(List<double> seconds, double freq)
    {
        var ticks = new List<int>(seconds.Count);
        double acc = 0;
        long last = 0;
        foreach (double s in seconds)
        {
            acc += s * freq;
            long at = (long)Math.Round(acc);
            ticks.Add((int)(at - last));
            last = at;
        }
        return ticks;
    }
}
