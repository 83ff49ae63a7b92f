namespace RetroFluxer.Services;

/// <summary>Packt eine Flux-Spur platzsparend in 16-Bit-Werte und entpackt sie verlustfrei. Abstände ab 0xFFFF werden als Folge
/// von 0xFFFF-Werten plus Rest abgelegt; beim Entpacken werden sie wieder aufaddiert.
/// </summary>
public sealed class PackedFlux
{
    readonly ushort[] _d;
    readonly long[] _index; readonly double _freq;
    const int Max = 0xFFFF;

    public PackedFlux(FluxTrack t)
    {
        _index = t.Index.ToArray(); _freq = t.SampleFreq;
        // Every value needs one slot, plus one extra per full 0xFFFF it holds: 70000 becomes
        // 0xFFFF and 4465.
        int n = t.Flux.Count; foreach (int v in t.Flux) n += v / Max;
        _d = new ushort[n];
        int i = 0;
        foreach (int v in t.Flux) { int r = v; for (; r >= Max; r -= Max) _d[i++] = Max; _d[i++] = (ushort)r; }
    }

    public FluxTrack Unpack()
    {
        var flux = new List<int>(_d.Length);
        int sum = 0;
        // 0xFFFF is only ever a carry, so a value ends at the first slot below it.
        foreach (ushort d in _d) { sum += d; if (d != Max) { flux.Add(sum); sum = 0; } }
        return new FluxTrack { Flux = flux, Index = _index.ToList(), SampleFreq = _freq };
    }
}
