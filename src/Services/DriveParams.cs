/// <summary>Abtast-Berechnungen für den aktiven Treiber – frei von WPF, damit sie auch headless benutzt werden können.</summary>
namespace RetroFluxer.Services;

public static class DriveParams
{
    /// <summary>
    /// Auszulesende Spuren (<c>(Zyl, Kopf)</c>-Menge) aus einem Spezifikationstext. Erlaubt sind nur die Felder <c>c=…</c>
    /// und <c>h=…</c>; ein leerer Text liefert <c>null</c>.
    /// </summary>
    public static HashSet<(int Cyl, int Head)>? Tracks(string tspec, int lastCyl, int heads)
    {
        if (string.IsNullOrWhiteSpace(tspec)) return null;
        // Every field is checked before Plan runs. Other field kinds are rejected here, even
        // though Plan might accept them.
        foreach (var f in tspec.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!f.StartsWith("c=", StringComparison.OrdinalIgnoreCase) && !f.StartsWith("h=", StringComparison.OrdinalIgnoreCase))
                throw new FormatException($"„{f}“ – nur c=… und h=… (Schrittweite, Seitentausch und Versatz stehen in eigenen Feldern)");
        return ScpDisk.Plan(tspec, lastCyl, heads).Select(t => (t.Cyl, t.Head)).ToHashSet();
    }

    /// <summary>Fehlbit-Filter: kleine Intervalle (≤ <paramref name="threshTicks"/>) werden je nach dem folgenden
    /// Intervall zusammengefasst oder dem vorigen Intervall zugeschlagen.</summary>
    public static List<int> LowPass(IReadOnlyList<int> flux, double threshTicks)
    {
        // The leading 0 gives the first short interval somewhere to merge into. As a result, the
        // output always starts with a 0 entry.
        var o = new List<int>(flux.Count) { 0 };
        for (int i = 0; i < flux.Count; i++)
        {
            int x = flux[i];
            if (x <= threshTicks)
            {
                // A short interval at the end of the list is paired with 0. This keeps the loop
                // from reading past the end.
                int y = i + 1 < flux.Count ? flux[++i] : 0;
                // If the next interval is no longer than the short one, x, y and the one after are
                // merged into one interval. Otherwise x and y are added to the previous output
                // entry.
                if (y <= x)
                {
                    int z = i + 1 < flux.Count ? flux[++i] : 0;
                    o.Add(x + y + z); // Fehlbit zwischen zwei Intervallen → zusammenfügen
                }
                else o[o.Count - 1] += x + y; // dem vorigen Intervall zuschlagen
            }
            else o.Add(x);
        }

        return o;
    }

    /// <summary>
    /// Hartsektorierte Spur: der Flux wird am ersten Indexsignal begonnen; die Index-Intervalle werden zu Umläufen
    /// zusammengefasst, wobei kurze Intervalle (unter drei Vierteln des größeren aus erstem und drittem Intervall)
    /// als Teile des zusätzlichen Indexlochs gelten. Liefert zusätzlich die Anzahl der Sektoren des letzten Umlaufs.
    /// </summary>
    public static (FluxTrack Track, int Sectors) HardSectors(FluxTrack ft)
    {
        if (ft.Index.Count <= 3) throw new InvalidOperationException("Zu wenige Indexsignale für eine hartsektorierte Spur.");
        long c = ft.Index[0];
        var n = new List<int>(ft.Flux.Count);
        int i = 0;
        // Walk the flux until the running sum passes the first index position. The remaining c is
        // minus the part of that interval that lies after the index.
        while (i < ft.Flux.Count) { c -= ft.Flux[i]; if (c < 0) break; i++; }
        // If the first index lies beyond all flux, c stays non-negative and the flux list stays
        // empty.
        if (c < 0) // Flux am ersten Indexsignal beginnen lassen
        {
            n.Add((int)-c);
            for (int k = i + 1; k < ft.Flux.Count; k++) n.Add(ft.Flux[k]);
        }
        var iv = ft.Index.Skip(1).ToList(); // Index-Intervalle ohne das erste
        if (iv.Count < 3) throw new InvalidOperationException("Zu wenige Indexsignale für eine hartsektorierte Spur.");
        // The threshold comes from intervals 0 and 2 because, with one extra hole in between, at
        // least one of them is a full sector interval. Example: 1000 and 400 give 750.
        double thr = Math.Max(iv[0], iv[2]) * 0.75;
        long m = 0, g = 0;
        int h = 0;
        var o = new List<long>();                          // Intervalle des laufenden Umlaufs
        var q = new List<long>();                          // Länge je abgeschlossenem Umlauf
        var p = new List<List<long>>();                    // Intervalle je Umlauf (zuletzt aufgenommenes = Sektorenzähler)
        foreach (var v in iv)
        {
            bool x = v < thr;                              // kurzes Intervall → Teil des zusätzlichen Indexlochs
            if (x) { g += v; h++; }
            // A revolution closes after two short intervals in a row, or after one short interval
            // followed by a regular one. The regular interval is then counted toward the next
            // revolution.
            if (h != 0 && (h > 1 || !x))                   // zusätzliches Indexloch vollständig → Umlauf abschließen
            {
                // q holds the cumulative length of each revolution. The last element of p is the
                // interval list for the final revolution, and its count is returned as the sector
                // count.
                m += g; o.Add(g); q.Add(m); p.Add(o);
                o = new List<long>(); g = m = h = 0;
            }
            if (!x) { m += v; o.Add(v); }                  // reguläres Sektorintervall anrechnen
        }

        if (q.Count == 0) throw new InvalidOperationException("Kein Indexloch einer hartsektorierten Diskette gefunden.");
        return (new FluxTrack { Flux = n, Index = q, SampleFreq = ft.SampleFreq },
                p[^1].Count);
    }

    /// <summary>Die ersten <paramref name="revCells"/> Zellen in umgekehrter Reihenfolge; ein Zehntel davon wird
    /// als Überlappung nochmals angehängt.</summary>
    public static byte[] ReverseRevolution(byte[] cells, int revCells)
    {
        // A revCells value outside the valid range is clamped to the array length. An empty cells
        // array would make the range 1..0, and Clamp throws on that.
        revCells = Math.Clamp(revCells, 1, cells.Length);
        var rev = cells.Take(revCells).Reverse().ToArray();
        // The overlap is the first tenth of the reversed cells. With fewer than 10 cells, no
        // overlap is appended.
        return rev.Concat(rev.Take(revCells / 10)).ToArray();
    }

    /// <summary>Umlaufszeit auf <paramref name="targetRevSeconds"/> skalieren: jedes Intervall wird mit demselben Faktor
    /// gestreckt, Rundungsfehler werden in das nächste Intervall übertragen.</summary>
    public static FluxTrack AdjustSpeed(FluxTrack ft, double targetRevSeconds)
    {
        double cur = ft.RevolutionSeconds;
        // A non-positive target or current revolution time leaves the track unchanged, and the
        // same instance is returned.
        if (targetRevSeconds <= 0 || cur <= 0) return ft;
        double f = targetRevSeconds / cur;
        double err = 0;
        var flux = new List<int>(ft.Flux.Count);
        foreach (int v in ft.Flux)
        {
            // The rounding remainder carries into the next interval, so the total length drifts by
            // less than one tick. Example: 3 intervals of 10 with f=1.05 become 11, 10, 11, which
            // sums to 32 (31.5 exactly).
            double g = v * f + err;
            int r = (int)Math.Round(g);
            err = g - r; // sammeln, nicht verlieren
            // An interval is never allowed below 1 tick. Clamping can add up to one tick beyond
            // the carried error.
            flux.Add(Math.Max(1, r));
        }

        return new FluxTrack
        {
            Flux = flux, Index = ft.Index.Select(i => (long)Math.Round(i * f)).ToList(),
            SampleFreq = ft.SampleFreq
        };
    }

    /// <summary>Umlaufszeit in Sekunden aus „…rpm“, „…ms“, „…s“ oder einer bloßen Drehzahl (≥ 100); sonst 0.</summary>
    public static double ParseSpeed(string s)
    {
        static double D(string t) => double.TryParse(t, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
        // The comma is treated as a decimal point, so "0,2s" is read as 0.2.
        s = (s ?? "").Trim().ToLowerInvariant().Replace(',', '.');
        if (s.Length == 0) return 0;
        if (s.EndsWith("rpm")) { var r = D(s[..^3]); return r > 0 ? 60.0 / r : 0; }
        if (s.EndsWith("ms")) return D(s[..^2]) / 1000;
        // This check must follow the "ms" check, because "ms" also ends in "s".
        if (s.EndsWith("s")) return D(s[..^1]);
        var v = D(s);
        // A bare number counts as a speed only when it is at least 100. Smaller numbers return 0.
        // Example: "300" gives 60/300 = 0.2 s.
        return v >= 100 ? 60.0 / v : 0; // bloße Drehzahl
    }

    /// <summary>Zellenspur (Zelle ≠ 0 = Flusswechsel) in Flux-Intervalle umrechnen. Jede Zelle dauert
    /// <paramref name="cellTicks"/>; mit <paramref name="pc"/> wird der Schreibvorhalt für <paramref name="cyl"/> angewandt.
    /// </summary>
    public static List<int> CellsToFlux(IReadOnlyList<byte> cells, double cellTicks,
        Precomp? pc = null, int cyl = 0, double sampleFreq = 0)
    {
        var ticks = new double[cells.Count];
        Array.Fill(ticks, cellTicks);
        if (pc is not null)
        {
            int ns = pc.NsFor(cyl);
            // ns is converted to ticks: ns·1e-9·sampleFreq. With the default sampleFreq of 0, the
            // shift is 0.
            if (ns > 0) pc.Apply(cells, ticks, ns * 1e-9 * sampleFreq);
        }

        var flux = new List<int>(cells.Count / 2);
        double acc = 0; long prev = 0;
        for (int i = 0; i < cells.Count; i++)
        {
            acc += ticks[i];
            // Zero cells only add time. Trailing zeros after the last transition are dropped.
            if (cells[i] == 0) continue;
            // Rounding the cumulative time instead of each interval keeps rounding error from
            // building up over the track.
            long t = (long)Math.Round(acc);
            flux.Add((int)(t - prev));
            prev = t;
        }

        return flux;
    }

    /// <summary>Schreibseitiger Vorhalt (Writeprecomp): je nach Zellenmuster werden benachbarte Zellen um einen
    /// zylinderabhängigen Betrag in Nanosekunden verschoben.
    /// </summary>
    public sealed record Precomp(bool Mfm, List<(int Cyl, int Ns)> Steps)
    {
        /// <summary>Aus „type=mfm|fm|gcr:Zyl=ns:…“ lesen; ein leerer Text liefert <c>null</c>.
        /// </summary>
        public static Precomp? Parse(string? spec)
        {
            if (string.IsNullOrWhiteSpace(spec)) return null;
            bool mfm = true;
            var list = new List<(int, int)>();
            foreach (var f in spec.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var kv = f.Split('='); if (kv.Length != 2) throw new FormatException($"„{f}“");
                if (kv[0].Equals("type", StringComparison.OrdinalIgnoreCase))
                    mfm = kv[1].ToLowerInvariant() switch { "mfm" => true, "fm" or "gcr" => false, _ => throw new FormatException($"Typ „{kv[1]}“") };
                else list.Add((int.Parse(kv[0]), int.Parse(kv[1])));
            }
            return new Precomp(mfm, list);
        }

        public int NsFor(int cyl)
        {
            // Steps are assumed to be sorted by ascending cylinder. The last step at or below cyl
            // wins. Cylinders below the first step get 0.
            for (int i = Steps.Count - 1; i >= 0; i--) if (cyl >= Steps[i].Cyl) return Steps[i].Ns;
            return 0;
        }

        /// <summary>Zellenintervalle um <paramref name="t"/> verkürzen bzw. verlängern, wo die Schreibstruktur dies erfordert.</summary>
        public void Apply(IReadOnlyList<byte> cells, double[] ticks, double t)
        {
            bool At(int i, string pat)
            {
                if (i + pat.Length > cells.Count) return false;
                for (int k = 0; k < pat.Length; k++) if (cells[i + k] != (pat[k] - '0')) return false;
                return true;
            }

            if (Mfm)
            {
                // Each pattern shifts the transition between cell i+2 and cell i+3, so the total
                // track length stays the same.
                for (int i = 0; i < cells.Count; i++) if (At(i, "10100")) { ticks[i + 2] -= t; ticks[i + 3] += t; }
                for (int i = 0; i < cells.Count; i++) if (At(i, "00101")) { ticks[i + 2] += t; ticks[i + 3] -= t; }
            }
            else // FM/GCR: Muster 110 und 011
            {
                for (int i = 0; i < cells.Count; i++) if (At(i, "110")) { ticks[i + 1] -= t; ticks[i + 2] += t; }
                for (int i = 0; i < cells.Count; i++) if (At(i, "011")) { ticks[i + 1] += t; ticks[i + 2] -= t; }
            }
        }
    }
}
