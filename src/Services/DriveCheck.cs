/*
 * Measures a floppy drive by reading an inserted disk and collects the findings as check lines in
 * a DriveCheckResult. Run selects the drive and spins it up, then measures speed from index
 * pulses. It analyses each head on three cylinders, then derives the disk encoding, the evenness,
 * the per-head read quality and the seek accuracy from those measurements. r.Disk must be set
 * before Head and Seeks run, because both read it. The finally block returns the head to cylinder
 * 0 and releases the device even when a step throws. Advice compares several results to decide
 * whether a fault lies with the drive or with the disk.
 */
using System.Text;

namespace RetroFluxer.Services;

/// <summary>
/// Laufwerkscheck: misst Drehzahl, Gleichlauf, Lesequalität beider Köpfe und
/// Kopfpositionierung an einer eingelegten Diskette.
/// Die Messung liest die eingelegte Diskette nur; geschrieben wird nichts.
/// </summary>
public static class DriveCheck
{
    /// <summary>
    /// One track measurement: Jitter is a percentage of the half bit cell, and is 100 when the
    /// track is unformatted or has no cell width. ReadOk is the fraction of sector reads that were
    /// good, and Profile holds one row of section ratios per revolution.
    /// </summary>
    sealed record Quality(int Cyl, int Head, XrayTrack X, double Jitter, double ReadOk,
                   bool Usable, double[][] Profile);

    /// <summary>Abschnitte je Umdrehung für das Zeitprofil.</summary>
    const int Parts = 24;

    /// <summary>Eine vollständige Messung.
    /// fortyTrack/drive525/density: was im Hauptfenster am Laufwerk eingestellt ist.</summary>
    public static DriveCheckResult Run(IFluxDevice dev, string drive, bool fortyTrack,
                                       bool drive525, string density,
                                       Action<string, double> progress, Func<bool> cancel)
    {
        // The result is created before the try so that a cancelled run still returns whatever
        // lines were added so far.
        var r = new DriveCheckResult { Drive = drive };
        try
        {
            progress(Loc.Tr("Drehzahl wird gemessen …"), 0);
            dev.SelectDrive(drive);
            // Pin 2 is only driven when the density is given explicitly; otherwise it is left as
            // it is, or BestDensity chooses it further down.
            if (density is "low" or "high") dev.SetPin(2, density == "high");
            dev.SeekTo(0, 0);
            dev.ReadTrack(2); // Motor anfahren; erste Umdrehung nach Anlaufen verwerfen
            Speed(r, dev, drive525, cancel);

            // Outer, middle and inner cylinder. Seeks later uses cyls[1] to pick the probe track
            // and cyls[2] as the inner seek limit.
            var cyls = fortyTrack ? new[] { 0, 17, 34 } : new[] { 0, 34, 68 };
            // Ohne Vorgabe der Dichte auf 5 1/4"-Laufwerken die passende Einstellung
            // auf der Diskettenmitte ausmessen.
            if (density is not "low" and not "high" && drive525 && !fortyTrack)
                BestDensity(dev, cyls[1]);
            var q = new List<Quality>();
            for (int i = 0; i < cyls.Length && !cancel(); i++)
                for (int head = 0; head < 2 && !cancel(); head++)
                {
                    // Progress runs from 20 to 70 in steps of 10 over the six reads, for example
                    // 20 + 10 * (1 * 2 + 1) = 50 for the middle cylinder on head 1.
                    progress(Loc.TrF($"Lesequalität: Spur {cyls[i]}, Kopf {head} …"),
                             20 + 10 * (i * 2 + head));
                    dev.SeekTo(cyls[i], head);
                    q.Add(Measure(dev.ReadTrack(8), cyls[i], head));
                }
            // On cancel the result usually holds only the speed lines; the finally block still
            // parks and releases the drive.
            if (cancel()) return r;

            // The most frequent non-empty encoding wins. The sort is stable, so on a tie the
            // encoding seen first keeps its place. With no recognised encoding the value is the
            // empty string.
            r.Disk = q.Where(x => x.X.Encoding != "")
                      .GroupBy(x => x.X.Encoding).OrderByDescending(g => g.Count())
                      .FirstOrDefault()?.Key ?? "";
            foreach (var x in q)
            {
                // For each track, the print records the lowest-numbered data sector that was read
                // well at least once, together with its start position.
                var ok = x.X.Segments.Where(s => s.IsData && s.Good > 0).MinBy(s => s.Sector);
                if (ok != null) r.Print[(x.Cyl, x.Head)] = (ok.Sector, ok.Start);
            }
            Evenness(r, q);
            for (int head = 0; head < 2; head++)
                Head(r, q.Where(x => x.Head == head).ToList(), head, cyls);
            progress(Loc.Tr("Treffsicherheit des Kopfes …"), 82);
            Seeks(r, dev, q, cyls, cancel);
            progress("", 100);
        }
        finally
        {
            // Errors from the final seek are swallowed so that Release is always reached.
            try { dev.SeekTo(0, 0); } catch { }
            dev.Release();
        }
        return r;
    }

    /// <summary>Umdrehungsdauer über Indeximpulse.</summary>
    static void Speed(DriveCheckResult r, IFluxDevice dev, bool drive525, Func<bool> cancel)
    {
        var revs = new List<double>();
        for (int i = 0; i < 4 && !cancel(); i++)
        {
            // Index[0] is the offset to the first index pulse and is skipped; each later entry is
            // one revolution length in samples, which becomes seconds when divided by SampleFreq.
            var t = dev.ReadTrack(8);
            revs.AddRange(t.Index.Skip(1).Select(x => x / t.SampleFreq));
        }
        // Fewer than four revolution times give no speed lines at all.
        if (revs.Count < 4) return;
        double mean = revs.Average();
        double rpm = 60 / mean;
        // The nominal speed is whichever of 300 and 360 rpm is closer. A mean of 0.198 s gives
        // 303.03 rpm, which maps to nominal 300, a deviation of +1.01 % and therefore Fair.
        double nominal = Math.Abs(rpm - 360) < Math.Abs(rpm - 300) ? 360 : 300;
        double dev2 = 100 * (rpm / nominal - 1);
        // Spread between the slowest and fastest revolution relative to the mean: 0.2002 s and
        // 0.1998 s with a mean of 0.2 s give 0.2 %, which is Good.
        double flutter = 100 * (revs.Max() - revs.Min()) / mean;

        r.Lines.Add(new CheckLine("speed", Loc.Tr("Drehzahl"),
            Loc.TrF($"{rpm:0.00} U/min ({dev2:+0.00;-0.00;0.00} %)"),
            Level(Math.Abs(dev2), 1, 2),
            Loc.TrF($"Soll: {nominal} U/min. Bis 1 % Abweichung ist unbedenklich, ab 2 % entstehen Disketten, die andere Laufwerke schlecht lesen.")));
        r.Lines.Add(new CheckLine("wobble", Loc.Tr("Schwankung je Umdrehung"),
            Loc.TrF($"{flutter:0.000} %"),
            Level(flutter, 0.25, 0.8),
            Loc.TrF($"Unterschied zwischen der schnellsten und der langsamsten von {revs.Count} Umdrehungen. Hohe Werte: Riemen, Motor oder schwergängige Diskette.")));
    }

    /// <summary>
    /// Below fair is Good, from fair up to below bad is Fair, otherwise Bad; exactly 1 with
    /// thresholds 1 and 2 is Fair.
    /// </summary>
    static CheckLevel Level(double v, double fair, double bad)
        => v < fair ? CheckLevel.Good : v < bad ? CheckLevel.Fair : CheckLevel.Bad;

    /// <summary>Bessere Dichteeinstellung auf der Diskettenmitte bestimmen und einstellen.</summary>
    static void BestDensity(IFluxDevice dev, int cyl)
    {
        // Low density is tried first, then high. An unusable read scores -0.5, which still beats
        // the start value, and the strict comparison keeps low density on a tie. The winning
        // setting is left on pin 2.
        double best = -1;
        bool high = false;
        foreach (bool h in new[] { false, true })
        {
            dev.SetPin(2, h);
            dev.SeekTo(cyl, 0);
            var q = Measure(dev.ReadTrack(3), cyl, 0);
            // Read quality dominates, and jitter only breaks near-ties: ReadOk 0.9 with Jitter 40
            // scores 0.86.
            double score = q.Usable ? q.ReadOk - q.Jitter / 1000 : -0.5;
            if (score > best) { best = score; high = h; }
        }
        dev.SetPin(2, high);
    }

    static Quality Measure(FluxTrack t, int cyl, int head)
    {
        var x = DiskXray.Analyze(t, cyl, head);
        // Only data segments that were seen count, and segments flagged SameBad are left out. The
        // good count is clamped to the seen count, so ReadOk never exceeds 1.
        var segs = x.Segments.Where(s => s.IsData && s.Seen > 0 && !s.SameBad).ToList();
        int seen = segs.Sum(s => s.Seen);
        int good = segs.Sum(s => Math.Min(s.Good, s.Seen));
        // A track is usable only if it is formatted, has a bit cell width, has seen segments and
        // has at least one good sector.
        bool usable = !x.Unformatted && x.CellUs > 0 && seen > 0 && x.SectorsOk > 0;
        return new Quality(cyl, head, x,
            x.Unformatted || x.CellUs <= 0 ? 100 : Jitter(t, x),
            seen == 0 ? 0 : (double)good / seen,
            usable,
            usable ? Profile(t, x.CellUs) : System.Array.Empty<double[]>());
    }

    /// <summary>Unschärfe der Zeitbasis. Die Bitzelle wird wie im Lesekanal
    /// nachgeführt (1 % der Abweichung je Schritt, zurückgesetzt außerhalb ±10 %).
    /// Wert: quadratisches Mittel der Abweichung zur nächsten Schrittweite in Prozent
    /// der halben Bitzelle; 0 bei weniger als 1000 Messwerten.</summary>
    static double Jitter(FluxTrack t, XrayTrack x)
    {
        // Nominal cell in samples, for example 2 µs at a 24 MHz sample rate gives 48 samples.
        double cell = x.CellUs * 1e-6 * t.SampleFreq, sumSq = 0;
        double clock = cell;
        long n = 0;
        foreach (int f in t.Flux)
        {
            // Intervals that round to zero or to more than five cells are ignored and do not
            // adjust the clock.
            int steps = (int)Math.Round(f / clock);
            if (steps is < 1 or > 5) continue;
            double err = f - steps * clock;
            sumSq += err * err;
            n++;
            // The clock follows 1 % of the error per cell: with clock 48 and f = 100, steps is 2,
            // err is 4, and the clock becomes 48.02. Leaving the 43.2 to 52.8 band resets it to
            // 48.
            clock += 0.01 * err / steps;
            if (clock < cell * 0.9 || clock > cell * 1.1) clock = cell;
        }
        // An RMS error of 6 samples against a 48-sample cell gives 6 / 24 × 100 = 25 %.
        return n < 1000 ? 0 : 100 * Math.Sqrt(sumSq / n) / (cell / 2);
    }

    /// <summary>Je Umdrehung das Verhältnis der gemessenen zur nominellen Bitzelle
    /// in jedem der <see cref="Parts"/> Abschnitte.</summary>
    static double[][] Profile(FluxTrack t, double cellUs)
    {
        double cell = cellUs * 1e-6 * t.SampleFreq;
        var rows = new List<double[]>();
        // start is the absolute sample position of the current flux interval, and revEnd is the
        // start of the current revolution, beginning at the first index pulse.
        long start = 0;
        long revEnd = t.Index[0];
        int i = 0;
        for (int r = 1; r < t.Index.Count; r++)
        {
            long diff = t.Index[r], end = revEnd + diff;
            var time = new double[Parts];
            var steps = new double[Parts];
            // An interval that would cross the next index stays for the following revolution, so
            // flux before the first index is consumed here but never binned.
            while (i < t.Flux.Count && start + t.Flux[i] <= end)
            {
                if (start >= revEnd)
                {
                    int s = (int)Math.Round(t.Flux[i] / cell);
                    if (s is >= 1 and <= 5)
                    {
                        // Section index from the position within the revolution, clamped to 23: an
                        // offset of 1,000,000 in a 4,800,000-sample revolution falls into section
                        // 5.
                        int k = (int)Math.Min(Parts - 1, (start - revEnd) * Parts / diff);
                        time[k] += t.Flux[i];
                        steps[k] += s;
                    }
                }
                start += t.Flux[i++];
            }
            // A revolution becomes a row only when every section collected more than 50 cells.
            // Each value is the measured time per cell divided by the nominal cell, so 1.01 means
            // 1 % slow.
            if (steps.All(n => n > 50))
                rows.Add(time.Zip(steps, (tm, n) => tm / n / cell).ToArray());
            revEnd = end;
        }
        return rows.ToArray();
    }

    /// <summary>Gleichlauf innerhalb der Umdrehung: Streuung der Abschnitte zwischen
    /// den Umdrehungen und das gleichbleibende Muster über die Umdrehung.</summary>
    static void Evenness(DriveCheckResult r, List<Quality> q)
    {
        // At least three revolutions per track are needed so that the spread between revolutions
        // has enough samples.
        var rows = q.Where(x => x.Usable && x.Profile.Length >= 3).ToList();
        if (rows.Count == 0)
        {
            r.Lines.Add(new CheckLine("flutter", Loc.Tr("Gleichlauf"), "–", CheckLevel.None,
                Loc.Tr("Auf der Diskette ist keine lesbare Spur für die Messung.")));
            return;
        }
        // Per track, the squared deviations from each section's mean are pooled over all 24
        // sections and divided by the pooled degrees of freedom (revolutions minus one per
        // section). The result is given as a percentage, and the median over the tracks is
        // reported.
        double dev = Median(rows.Select(x =>
        {
            double s = 0; int n = 0;
            for (int k = 0; k < Parts; k++)
            {
                var row = x.Profile.Select(p => p[k]).ToArray();
                double mean = row.Average();
                s += row.Sum(y => (y - mean) * (y - mean));
                n += row.Length - 1;
            }
            return 100 * Math.Sqrt(s / n);
        }));
        // Per track, each section is averaged over the revolutions, and the span between the
        // highest and lowest mean gives the fixed pattern; the median over the tracks is reported.
        double wave = Median(rows.Select(x =>
        {
            var m = Enumerable.Range(0, Parts)
                .Select(b => x.Profile.Average(p => p[b])).ToArray();
            return 100 * (m.Max() - m.Min());
        }));
        r.Lines.Add(new CheckLine("flutter", Loc.Tr("Gleichlauf"),
            Loc.TrF($"± {dev:0.00} %"),
            Level(dev, 0.6, 1.5),
            Loc.TrF($"Schwankung der Drehzahl innerhalb der Umdrehung. Dazu kommt ein gleichbleibendes Muster von {wave:0.0} % – es kann auch von dem Laufwerk stammen, das die Diskette beschrieben hat.")));
    }

    /// <summary>
    /// For an even count this returns the upper of the two middle values; an empty input gives 0.
    /// </summary>
    static double Median(IEnumerable<double> v)
    { var a = v.OrderBy(x => x).ToList(); return a.Count == 0 ? 0 : a[a.Count / 2]; }

    /// <summary>Sauberes Signal ohne erkannte Sektoren, etwa ein eigenes Format
    /// oder Kopierschutz.</summary>
    static bool Own(Quality x)
        => !x.Usable && !x.X.Unformatted && x.Jitter < 30;

    /// <summary>Eine Seite der Diskette: Lesequalität an den drei Spuren und Signalkontrast.</summary>
    static void Head(DriveCheckResult r, List<Quality> q, int head, int[] cyls)
    {
        string name = Loc.TrF($"Lesequalität Kopf {head}");
        if (!q.Any(x => x.Usable))
        {
            // Unbeschriebene Seite: gleichmäßig rauschendes Signal ohne Sektoren
            bool blank = q.All(x => x.X.Unformatted) && r.Disk != "AmigaDOS";
            // A side counts as blank only when every track is unformatted and the disk is not
            // AmigaDOS. It counts as own format when at least one track is clean but unreadable
            // and every other track is unformatted or also clean.
            bool own = !blank && q.Any(Own) && q.All(x => x.X.Unformatted || Own(x));
            r.Lines.Add(new CheckLine("head" + head, name,
                blank ? Loc.Tr("Seite leer") : own ? Loc.Tr("kein Standardformat") : Loc.Tr("nichts lesbar"),
                blank || own ? CheckLevel.None : CheckLevel.Bad,
                blank ? Loc.Tr("Diese Seite der Diskette ist nicht beschrieben – der Kopf lässt sich damit nicht prüfen.") :
                own ? Loc.Tr("Das Signal ist sauber, aber ohne bekannte Sektoren, z. B. Kopierschutz oder die Rückseite einer Wendediskette. Für ein Urteil über diesen Kopf eine andere Diskette einlegen.") :
                Loc.Tr("Auf dieser Seite wurde kein Sektor erkannt. Mit einer zweiten Diskette prüfen und den Kopf reinigen.")));
            return;
        }
        string[] pos = { Loc.Tr("außen"), Loc.Tr("Mitte"), Loc.Tr("innen") };
        var parts = new List<string>();
        CheckLevel lv = CheckLevel.None;
        foreach (var x in q)
        {
            // Each measured cylinder comes from cyls, so the index selects the outer, middle or
            // inner label.
            int p = Array.IndexOf(cyls, x.Cyl);
            if (x.X.Unformatted || Own(x)) { parts.Add(pos[p] + " –"); continue; }
            parts.Add($"{pos[p]} {100 * x.ReadOk:0} %");
            // A track with signal that is neither usable nor clean is Bad. Otherwise 98.5 % and
            // above is Good and 85 % and above is Fair, so 90 % is Fair.
            var l = !x.Usable ? CheckLevel.Bad
                  : x.ReadOk >= 0.985 ? CheckLevel.Good
                  : x.ReadOk >= 0.85 ? CheckLevel.Fair : CheckLevel.Bad;
            // A jitter above 38 % demotes a Good track to Fair.
            if (x.Usable && x.Jitter > 38 && l == CheckLevel.Good) l = CheckLevel.Fair;
            // The side keeps the highest level value over its tracks; higher values stand for
            // worse results, as in the Fair-or-worse checks in Advice.
            if (l > lv) lv = l;
        }
        // At least one track is usable at this point, so Max has input.
        double jitter = q.Where(x => x.Usable).Max(x => x.Jitter);
        r.Lines.Add(new CheckLine("head" + head, name,
            string.Join(" · ", parts), lv,
            Loc.TrF($"Anteil der Sektoren, die in jeder einzelnen Umdrehung fehlerfrei gelesen wurden. Zeitliche Unschärfe der Signale: {jitter:0} % des Spielraums. Schlechte Werte an einem Kopf: zuerst den Kopf reinigen.")));
    }

    /// <summary>Kopfpositionierung: Geprüft wird, ob die Spurnummer auf der
    /// Diskette zur Kopfposition passt und ob der Kopf die Messspur von innen
    /// und von außen angefahren gleich gut trifft.</summary>
    static void Seeks(DriveCheckResult r, IFluxDevice dev, List<Quality> q, int[] cyls, Func<bool> cancel)
    {
        // Gemessen wird mit Kopf 0, wenn dort Spurnummern lesbar sind, sonst mit Kopf 1.
        int head = q.Any(x => x.Head == 0 && x.Usable && x.X.HeaderCyl.HasValue) ? 0 : 1;
        // Only tracks whose sector headers carried a cylinder number can show whether the head
        // lands where it should.
        var rows = q.Where(x => x.Head == head && x.Usable && x.X.HeaderCyl.HasValue).ToList();
        if (rows.Count == 0)
        {
            r.Lines.Add(new CheckLine("seek", Loc.Tr("Kopfpositionierung"), "–", CheckLevel.None,
                Loc.Tr("Auf der Diskette ist keine lesbare Spur für die Messung.")));
            return;
        }
        // CBM-GCR zählt die Spuren ab 1
        int off = r.Disk == "CBM-GCR" ? 1 : 0;
        int matchTrack = rows.Count(x => x.X.HeaderCyl == x.Cyl + off);
        // Half matching covers a disk whose headers hold half the head position, for example
        // cylinder 68 reading header 34.
        int matchHalf = rows.Count(x => x.X.HeaderCyl == x.Cyl / 2 + off);
        // Passen die Spurnummern zur halben Kopfposition, wird im Doppelschritt gemessen
        int seek = matchHalf > matchTrack ? 2 : 1;
        // The probe is the measured track closest to the middle cylinder.
        var probe = rows.OrderBy(x => Math.Abs(x.Cyl - cyls[1])).First();
        // Die Messspur wird abwechselnd von außen und von innen angefahren; die
        // Unschärfe wird je Anfahrtsrichtung aufsummiert.
        int n = 0, ok = 0;
        double fromIn = 0, fromOut = 0;
        int nIn = 0, nOut = 0;
        // With probe 34 and single stepping the sequence is 0, 68, 32, 36, 0, 68. The start points
        // are clamped to between 0 and the inner cylinder plus 4.
        int[] seq = { 0, cyls[2], probe.Cyl - 2 * seek, probe.Cyl + 2 * seek, 0, cyls[2] };
        foreach (int c in seq)
        {
            if (cancel()) return;
            dev.SeekTo(Math.Clamp(c, 0, cyls[2] + 4), head);
            dev.SeekTo(probe.Cyl, head);
            var m = Measure(dev.ReadTrack(2), probe.Cyl, head);
            n++;
            // A hit needs a usable read whose header equals the probe position divided by the step
            // plus the numbering offset.
            if (m.Usable && m.X.HeaderCyl == probe.Cyl / seek + off) ok++;
            if (m.Usable)
                if (c > probe.Cyl) { fromIn += m.Jitter; nIn++; } else { fromOut += m.Jitter; nOut++; }
        }
        // tracked requires every measured track to fit one numbering scheme.
        bool tracked = Math.Max(matchTrack, matchHalf) == rows.Count;
        // This is the difference between the mean jitter of the approaches from each side.
        double diff = nIn == 0 || nOut == 0 ? 0 : Math.Abs(fromIn / nIn - fromOut / nOut);
        // Bad when the numbering is off or more than one approach missed; Fair for a single miss
        // or a side difference above 8. Five of six hits gives Fair.
        r.Lines.Add(new CheckLine("seek", Loc.Tr("Kopfpositionierung"), Loc.TrF($"{ok} von {n} Anfahrten getroffen"),
            !tracked || ok < n - 1 ? CheckLevel.Bad : ok < n || diff > 8 ? CheckLevel.Fair : CheckLevel.Good,
            !tracked ? Loc.Tr("Die Spurnummern auf der Diskette passen nicht zur Kopfposition: Laufwerkstyp im Hauptfenster prüfen, sonst ist Spur 0 verstellt.")
                     : diff > 8 ? Loc.Tr("Von innen und von außen angefahren liest der Kopf verschieden gut – die Mechanik hat Spiel oder ist verschmutzt.")
                                : Loc.Tr("Der Kopf fährt eine Spur mehrmals von innen und von außen an; geprüft werden Spurnummer und Lesequalität.")));
    }

    /// <summary>Schlusssatz der Auswertung: beim Nachmessen mit einer zweiten
    /// Diskette schärft ein gleichbleibender Befund das Urteil über die erste –
    /// liegt es am Laufwerk oder an der Diskette.</summary>
    public static (CheckLevel Level, string Headline, string Text) Advice(IReadOnlyList<DriveCheckResult> runs)
    {
        if (runs.Count == 0)
            return (CheckLevel.None, Loc.Tr("Noch keine Messung"),
                    Loc.Tr("Eine beschriebene, möglichst fehlerfreie Diskette einlegen und die Messung starten. Die Diskette wird nur gelesen."));

        // Only the last run's lines are judged; the earlier runs serve as comparison.
        var last = runs[^1];
        // Je Diskette zählt nur die letzte Messung.
        var runs2 = runs.Where((x, i) =>
            i == runs.Count - 1 || !runs.Skip(i + 1).Any(x.SameDisk)).ToList();
        var lines = last.Lines.Where(l => l.Level >= CheckLevel.Fair).ToList();
        // Dem Laufwerk angelastet wird die Drehzahl sowie, was auf mehreren
        // Disketten auffällt.
        var bad = lines.Where(l => l.Id == "speed" ||
            runs2.Count > 1 && runs2.All(x => x.Line(l.Id) is null or { Level: >= CheckLevel.Fair or CheckLevel.None })
            && runs2.Count(x => x.Line(l.Id) is { Level: >= CheckLevel.Fair }) > 1).ToList();
        var sides = last.Lines.Where(l => l.Id.StartsWith("head") && l.Level == CheckLevel.None).Select(l => l.Id).ToList();
        // Sides that were unchecked now but were Good with another disk need no note. The note is
        // only added when exactly one side remains, and [4..] takes the head number after "head".
        sides.RemoveAll(id => runs2.Any(x => x.Line(id)?.Level == CheckLevel.Good));
        string note = sides.Count == 1
            ? Loc.TrF($" Kopf {sides[0][4..]} ließ sich mit dieser Diskette nicht prüfen.") : "";
        // This is also true when the last run has no head lines at all.
        bool headsUnchecked = last.Lines.Where(l => l.Id.StartsWith("head")).All(l => l.Level == CheckLevel.None);
        if (lines.Count == 0)
            return headsUnchecked
                ? (CheckLevel.None, Loc.Tr("Drehzahl in Ordnung"), Loc.Tr("Für die Lesequalität wird eine beschriebene Diskette gebraucht. Bitte eine andere einlegen und noch einmal messen."))
                : !runs2.Any(x => x.Level >= CheckLevel.Fair)
                ? (CheckLevel.Good, Loc.Tr("Laufwerk in Ordnung"), Loc.Tr("Alle Messwerte sind gut.") + note)
                : (CheckLevel.Good, Loc.Tr("Laufwerk in Ordnung"), Loc.Tr("Mit der letzten Diskette sind alle Werte gut. Die Auffälligkeiten der anderen Messung kommen also von der Diskette, nicht vom Laufwerk.") + note);

        if (bad.Count > 0)
        {
            var worst = bad.Max(x => x.Level);
            return (worst, worst == CheckLevel.Bad ? Loc.Tr("Laufwerk braucht Pflege") : Loc.Tr("Laufwerk mit Schwächen"),
                    string.Join(" ", bad.Select(x => Remedy(x.Id)).Distinct()));
        }
        var level = lines.Max(x => x.Level);
        // Without an earlier disk that measured all Good, the finding could come from either the
        // drive or the disk.
        if (runs2.Count <= 1 || !runs2.SkipLast(1).Any(x => x.Level == CheckLevel.Good))
            return (level, Loc.Tr("Auffällig – Laufwerk oder Diskette?"),
                    Loc.TrF($"Auffällig: {string.Join(", ", lines.Select(x => x.Name))}. Bitte mit einer zweiten Diskette messen. Zeigt sie dasselbe, liegt es am Laufwerk."));
        return (CheckLevel.Good, Loc.Tr("Laufwerk in Ordnung"),
                Loc.Tr("Mit einer anderen Diskette waren alle Werte gut. Die Auffälligkeiten kommen von der eingelegten Diskette, nicht vom Laufwerk."));
    }

    /// <summary>
    /// Head lines fall to the default case and get the cleaning advice.
    /// </summary>
    static string Remedy(string id) => id switch
    {
        "speed" => Loc.Tr("Die Drehzahl weicht ab: Bei vielen Laufwerken lässt sie sich an einem Trimmpoti einstellen; Riemenlaufwerke brauchen oft einen neuen Riemen."),
        "wobble" or "flutter" => Loc.Tr("Das Laufwerk läuft ungleichmäßig: Riemen, Motorlager und Andruck der Diskette prüfen."),
        "seek" => Loc.Tr("Der Kopf trifft die Spur nicht zuverlässig: Führungsstangen reinigen und leicht fetten, Spur-0-Sensor prüfen."),
        _ => Loc.Tr("Der Kopf liest mit mehreren Disketten schlecht: mit „Laufwerk reinigen“ und einer Reinigungsdiskette säubern, dann noch einmal messen."),
    };
}
