using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// Rohe Flusswechsel einer Spur, wie vom Greaseweazle gelesen.
/// </summary>
public sealed class FluxTrack
{
    /// <summary>Zeitabstände zwischen Flusswechseln in Tick-Einheiten.</summary>
    public required List<int> Flux { get; init; }

    /// <summary>Indexlochimpulse (gleiche Einheit).</summary>
    public required List<long> Index { get; init; }

    /// <summary>Tick-Frequenz in Hz.</summary>
    public required double SampleFreq { get; init; }

    /// <summary>Dauer einer Umdrehung in Sekunden.</summary>
    public double RevolutionSeconds =>
        Index.Count > 1 ? Index.Skip(1).Average() / SampleFreq : 0.2;
}
