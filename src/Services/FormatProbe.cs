/*
 * Detects a disk's sector format, trying one or two densities and caching the read flux per
 * density so that later passes reuse tracks already read. Tracks are read lazily through a
 * callback given to SectorFormat.Detect. In quick mode, a first pass restricts reads to cylinder 0
 * and the middle cylinder, and a full pass follows only if no result was Sure. Each candidate
 * format is scored by decoding the cached tracks. The best result is returned, and the density pin
 * is left set for that result's density.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// Erkennt das Sektorformat einer Diskette. Ist die Dichte nicht vorgegeben, probiert ein 5,25-Zoll-Laufwerk mit 80 Spuren
/// beide Dichten und behält die mit dem besten Anteil lesbarer Sektoren.
/// </summary>
public static class FormatProbe
{
    /// <summary>
    /// Revolutions per track read; FormatCheck also uses it when it rereads a track.
    /// </summary>
    public const int Revs = 3;

    public sealed class Result
    {
        public SectorFormat? Format;
        public Dictionary<(int cyl, int head), FluxTrack> Flux = new();
        public int Found, Total;
        /// <summary>
        /// Ratio of good to expected sectors, and 0 when no sector was checked.
        /// </summary>
        public double Score => Total == 0 ? 0 : (double)Found / Total;
        public bool Sure;
    }

    public static Result Detect(IFluxDevice dev, ProbeDrive d, Func<bool> cancel, bool quick = false)
    {
        // A forced density gives one entry, an 80-track 5.25" drive tries low then high, and null
        // means the density pin is left untouched.
        var densities = (d.Density is "low" or "high")
            ? new[] { (bool?)(d.Density == "high") }
            : d.Drive525 && !d.FortyTrack
                ? new[] { (bool?)false, (bool?)true }
                : new bool?[] { null };
        var fluxes = densities.Select(_ => new Dictionary<(int, int), FluxTrack>()).ToArray();
        int middle = d.FortyTrack ? 17 : 34;
        int bestD = 0;
        Result? best = null;
        var passes = quick ? new[] { true, false } : new[] { false };
        for (int p = 0; p < passes.Length; p++)
        {
            bool few = passes[p];
            for (int i = 0; i < densities.Length && !cancel(); i++)
            {
                if (densities[i] is bool hi) dev.SetPin(2, hi);
                var flux = fluxes[i];
                var r = new Result { Flux = flux };
                r.Format = SectorFormat.Detect((c, h) =>
                {
                    // In the quick pass, any track other than 0 and the middle one returns null
                    // instead of being read.
                    if (cancel() || (few && c != 0 && c != middle)) return null;
                    if (flux.TryGetValue((c, h), out var f)) return f;
                    dev.SeekTo(c, h);
                    return flux[(c, h)] = dev.ReadTrack(Revs);
                }, d.FortyTrack, d.Drive525);
                if (r.Format is { } f0)
                    foreach (var ((cyl, head), flx) in flux)
                    {
                        if (cyl % f0.Step != 0 || head >= f0.Heads || cyl / f0.Step >= f0.Cyls) continue;
                        var t = f0.NewTrack(cyl / f0.Step, head);
                        t.Add(flx);
                        r.Found += t.Found;
                        r.Total += t.Expected;
                        // Sure once any single track reaches three quarters; for example, 14 of 18
                        // sectors gives 56 ≥ 54.
                        r.Sure |= t.Found * 4 >= t.Expected * 3;
                    }
                // In the full pass, a result for the density that already won replaces the earlier
                // result even if its score is lower.
                if (best == null || r.Score > best.Score || (!few && bestD == i)) { best = r; bestD = i; }
                // Stops trying further densities once every sector was read, or, in the quick
                // pass, once the result is Sure.
                if (r.Score >= 1 || (few && r.Sure)) break;
            }
            if (best is { Sure: true }) break; // erste Runde hat schon ein Format mit mehrheitlich guten Spuren geliefert
        }
        // The loop may have left the other density selected, so the pin is set back to the winning
        // density.
        if (densities[bestD] is bool hi2) dev.SetPin(2, hi2);
        return best ?? new Result();
    }
}
