namespace RetroFluxer.Services;

using System.Diagnostics;
using System.Text.RegularExpressions;

/// <summary>
/// Reading (Greaseweazle -> flux -> GCR -> G64) and writing (G64 -> GCR -> flux -> Greaseweazle)
/// of 1541 disks: half tracks, both sides, flippy disks, an artificial index where the drive
/// gives none, and writing verified track by track.
/// </summary>
public static class C64Disk
{
    /// <summary>
    /// Lives for the whole process and is keyed by port and drive, so one verdict, including the
    /// Low fallback for an unformatted disk, is reused until restart; forced low/high never lands
    /// here.
    /// </summary>
    static readonly Dictionary<string, bool> DensityCache = new();

    /// <summary>
    /// A 40-track drive steps a whole track per cylinder, so two half steps share a cylinder: half
    /// index 34 (track 18) gives cylinder 17 there and 34 otherwise, and half index 35 also gives
    /// 17.
    /// </summary>
    public static int Cylinder(int halfIndex, bool fortyTrack) => fortyTrack ? halfIndex / 2 : halfIndex;

    /// <summary>Determines the density line (pin 2) by trying it out: a formatted track is read
    /// at Low and at High, and the level that decodes more sectors wins. The result is kept
    /// per port and drive. Only a formatted disk gives a verdict; otherwise Low is used.
    /// low/high: forced. note is called with the way of telling.</summary>
    public static bool ApplyDensity(IFluxDevice dev, string port, string drive, bool fortyTrack, string mode,
        Action<string>? note = null)
    {
        // A forced level skips both the probe and the cache.
        if (mode == "low" || mode == "high") { dev.SetPin(2, mode == "high"); return mode == "high"; }
        var key = port + "|" + drive;
        if (DensityCache.TryGetValue(key, out var cached)) { dev.SetPin(2, cached); return cached; }

        var usedHigh = -1;
        var high = false;
        foreach (var probe in new[] { 31, 18 }) // directory, then BAM
        {
            var cnt = new Dictionary<bool, int>();
            foreach (var lvl in new[] { false, true })
            {
                dev.SetPin(2, lvl);
                dev.SeekTo(Cylinder((probe - 1) * 2, fortyTrack), 0);
                // Three revolutions per level give the decoder enough to count sectors.
                var ft = C64Flux.Analyze(dev.ReadTrack(3), (probe - 1) * 2);
                cnt[lvl] = ft.HasData ? ft.Info!.SectorsOk : 0;
            }
            if (cnt.Values.Max() == 0) continue; // track unformatted – try the next one
            // Only a strictly higher count picks High, so a tie such as Low 21, High 21 stays Low.
            high = cnt[true] > cnt[false];
            // Once a probe track decodes, the winning count is above zero, which marks that a
            // verdict was found.
            usedHigh = cnt[high ? true : false];
            note?.Invoke($"Dichte-Leitung: {(high ? "High" : "Low")} (Spur {probe}: Low {cnt[false]}, High {cnt[true]} Sektoren)");
            break;
        }
        if (usedHigh < 0)
        {
            high = false;
            note?.Invoke("Dichte-Leitung: Low (keine DOS-Spur zum Testen gefunden)");
        }
        // The Low fallback is cached as well, so a later formatted disk in the same drive keeps
        // Low until restart.
        DensityCache[key] = high;
        dev.SetPin(2, high);
        return high;
    }

    /// <summary>Finds out where the head actually is. A misaligned drive reads the wrong track without any hints.</summary>
    public static string? CheckTrackPositions(string port, string drive, bool fortyTrack, string density)
    {
        using var g = new Greaseweazle(port);
        try
        {
            g.SelectDrive(drive);
            ApplyDensity(g, port, drive, fortyTrack, density);
            var bad = new List<string>();
            // Start, middle and end of the DOS range show both a constant offset and a drift.
            foreach (var t in new[] { 1, 18, 35 })
            {
                g.SeekTo(Cylinder((t - 1) * 2, fortyTrack), 0);
                var ft = C64Flux.Analyze(g.ReadTrack(2), (t - 1) * 2);
                // A header track of 0 means no header was decoded; such a track is not counted as
                // misplaced.
                var actual = ft.Info?.HeaderTrack ?? 0;
                if (actual != 0 && actual != t)
                    bad.Add($"an der Stelle von Spur {t} meldet die Diskette Spur {actual}");
            }
            return bad.Count == 0 ? null : "Spurlage passt nicht: " + string.Join(", ", bad) + ".";
        }
        finally
        {
            // Parking is best effort: a failed seek must not replace the result or an earlier
            // exception, and Release still runs.
            try { g.SeekTo(0, 0); } catch { }
            g.Release();
        }
    }

    /// <summary>Checks index signal and rotation before a read. If the disk spins but no index
    /// is seen, an artificial index is started and its measured value is returned; otherwise 0.</summary>
    public static (bool indexSeen, bool spinning, double revSeconds) ProbeIndex(string port, string drive, bool fortyTrack)
    {
        using var g = new Greaseweazle(port);
        try
        {
            g.SelectDrive(drive);
            // Half index 34 is track 18, which is normally formatted.
            g.SeekTo(Cylinder(34, fortyTrack), 0);
            var (index, spinning) = g.ProbeIndex();
            // Only a spinning disk without index tries the artificial one; 0 means an index was
            // seen or nothing could be measured.
            var revSeconds = !index && spinning ? StartFakeIndex(g, g, fortyTrack) ?? 0.0 : 0.0;
            return (index, spinning, revSeconds);
        }
        finally
        {
            try { g.SeekTo(0, 0); } catch { }
            g.Release();
        }
    }

    /// <summary>Tries a few usually formatted tracks until the device can start an artificial
    /// index there; returns what it measured, or null.</summary>
    static double? StartFakeIndex(IFluxDevice dev, IFakeIndexDevice fake, bool fortyTrack)
    {
        // Track 18 first, then its neighbour and tracks across the disk; the first track where the
        // device succeeds ends the search.
        foreach (var t in new[] { 18, 17, 1, 25, 35 })
        {
            dev.SeekTo(Cylinder((t - 1) * 2, fortyTrack), 0);
            var r = fake.StartFakeIndex();
            if (r is { } revSeconds) return revSeconds;
        }
        return null;
    }

    /// <summary>Reads a floppy: every track from the protection's start to its end track (at most
    /// 40 or 42), each with at least two revolutions; tracks with missing sectors are read again.
    /// noIndex: a missing index signal is replaced by an artificial one timed from the disk.</summary>
    public static C64ReadResult Read(string port, string drive, bool fortyTrack,
        CopyProtection p, Action<C64Progress> progress, Func<bool> cancel,
        string density = "auto", int head = 0, bool noIndex = false)
    {
        using var g = new Greaseweazle(port);
        return ReadHeads(g, port, drive, fortyTrack, p, progress, cancel, density, new[] { head }, false, 0, noIndex)[0];
    }

    /// <summary>Both sides of a double-sided drive are read from one connection.</summary>
    internal static C64ReadResult[] Read(IFluxDevice dev, string port, string drive, bool fortyTrack,
        CopyProtection p, Action<C64Progress> progress, Func<bool> cancel, string density, bool both)
        => ReadHeads(dev, port, drive, fortyTrack, p, progress, cancel, density, both ? new[] { 0, 1 } : new[] { 0 });

    /// <summary>Reads side 1 of a flippy disk: it was inserted upside down, so its flux runs
    /// the other way round and its tracks start at cylOffset.</summary>
    public static C64ReadResult ReadFlippySide(string port, string drive, bool fortyTrack,
        CopyProtection p, Action<C64Progress> progress, Func<bool> cancel,
        string density, int cylOffset)
        => ReadHeads(port, drive, fortyTrack, p, progress, cancel, density, new[] { 1 }, true, cylOffset)[0];

    /// <summary>Runs the inserted disk the other way: the flux of one revolution backwards.</summary>
    public static FluxTrack Reverse(FluxTrack ft)
    {
        // The reversed copy is new, so the caller's track stays unchanged.
        var flux = new List<int>(ft.Flux);
        flux.Reverse();
        long total = 0;
        foreach (var f in ft.Flux) total += f;
        var idx = new List<long>();
        long a = 0;
        // Index deltas become absolute times, are mirrored against the total flux time and turned
        // back into deltas. Example: flux sum 1000, index deltas 200, 500 → absolute 200, 700 →
        // mirrored 800, 300 → sorted 300, 800 → deltas 300, 500.
        foreach (var x in ft.Index) { a += x; idx.Add(a); }
        // A pulse after the last flux transition would mirror to a negative time and is dropped.
        var rev = idx.Select(x => total - x).Where(x => x >= 0).OrderBy(x => x).ToList();
        var deltas = new List<long>();
        long b = 0;
        foreach (var x in rev) { deltas.Add(x - b); b = x; }
        return new FluxTrack { Flux = flux, Index = deltas, SampleFreq = ft.SampleFreq };
    }

    public static (C64ReadResult side0, C64ReadResult side1) ReadBothSides(string port, string drive, bool fortyTrack,
        CopyProtection p, Action<C64Progress> progress, Func<bool> cancel, string density = "auto")
    {
        var r = ReadHeads(port, drive, fortyTrack, p, progress, cancel, density, new[] { 0, 1 });
        return (r[0], r[1]);
    }

    static C64ReadResult[] ReadHeads(string port, string drive, bool fortyTrack,
        CopyProtection p, Action<C64Progress> progress, Func<bool> cancel, string density,
        int[] heads, bool flippy = false, int cylOffset = 0)
    {
        using var g = new Greaseweazle(port);
        return ReadHeads(g, port, drive, fortyTrack, p, progress, cancel, density, heads, flippy, cylOffset);
    }

    static C64ReadResult[] ReadHeads(IFluxDevice dev, string port, string drive, bool fortyTrack,
        CopyProtection p, Action<C64Progress> progress, Func<bool> cancel, string density,
        int[] heads, bool flippy = false, int cylOffset = 0, bool noIndex = false)
    {
            // One result per entry of heads, in the same order; results[hi] belongs to heads[hi].
            var results = heads.Select(_ => new C64ReadResult()).ToArray();
            var sw = Stopwatch.StartNew();
            try
            {
                dev.SelectDrive(drive);
                // A missing index signal gets an artificial index instead of an abort,
                // taking its timing from the disk.
                if (noIndex && dev is IFakeIndexDevice fake)
                {
                    // The index check runs on track 18, which is usually formatted.
                    dev.SeekTo(Cylinder(34, fortyTrack), 0);
                    if (!fake.HasIndexSignal())
                    {
                        var revSeconds = StartFakeIndex(dev, fake, fortyTrack)
                            ?? throw new GreaseweazleException("Ohne Indexsignal ist keine Umdrehung erkennbar – leere Diskette, oder das Laufwerk liefert so keine Daten.");
                        foreach (var r in results) r.NoIndex = true;
                        progress(new C64Progress(34, TrackState.Unknown,
                            $"Kein Indexsignal – künstlicher Index, gemessen {60.0 / revSeconds:0.0} U/min", 0, heads[0]));
                    }
                }
                progress(new C64Progress(34, TrackState.Busy, "Dichte-Leitung wird geprüft …", 0, heads[0]));
                ApplyDensity(dev, port, drive, fortyTrack, density,
                    n => progress(new C64Progress(34, TrackState.Unknown, n, 0, heads[0])));
                // Half indexes of full tracks: StartTrack 1 and EndTrack 42 give 0..82 on an
                // 80-track drive; a 40-track drive caps at track 40, giving 0..78.
                var first = (p.StartTrack - 1) * 2;
                var last = (Math.Min(p.EndTrack, fortyTrack ? 40 : 42) - 1) * 2;
                var halves = new List<int>();
                for (int h = first; h <= last; h += 2) halves.Add(h);
                var done = 0;
                // Only full tracks count toward the percentage; half tracks read below reuse the
                // current value without advancing it.
                var total = halves.Count * heads.Length;
                var cancelled = false;
                foreach (var h in halves)
                {
                    // Both heads are read at each track before stepping on, so the head moves once
                    // per track.
                    for (int hi = 0; hi < heads.Length; hi++)
                    {
                        var head = heads[hi];
                        var r = results[hi];
                        // The break leaves only the head loop; the flag then ends the track loop.
                        if (cancel()) { foreach (var x in results) x.Cancelled = true; cancelled = true; break; }
                        var tr = ReadTrack(dev, h, fortyTrack, p, pr => progress(pr with { Head = head }),
                            done * 100.0 / total, head, flippy, cylOffset);
                        r.Tracks[h] = tr;
                        done++;
                        progress(new C64Progress(h, StateOf(tr), Describe(tr), done * 100.0 / total, head, Partial(tr)));
                        // The header names the track below: the head sits half a step off,
                        // so the half track in between is read as well.
                        var trackOffset = (head == 1 && !flippy) ? 35 : 0; // side 1 of a double-sided disk counts on from 35
                        // Track h is number h/2 + 1, so a header equal to h/2 names the track
                        // below; for example, at h = 20 (track 11) the header says 10.
                        var wrap = h >= 2 && tr.HasData && tr.Info.HeaderTrack == h / 2 + trackOffset
                            && tr.Info.HeaderTrack != h / 2 + 1 + trackOffset;
                        // A 40-track drive cannot stop between tracks, and the first track has no
                        // half track inside the range.
                        if (!fortyTrack && (p.HalfTracks || wrap)
                            && h > first && !cancel())
                        {
                            var prev = h - 1;
                            if (!r.Tracks.ContainsKey(prev))
                            {
                                var p2 = ReadTrack(dev, prev, fortyTrack, p, pr => progress(pr with { Head = head }),
                                    done * 100.0 / total, head, flippy, cylOffset);
                                // An empty half track or plain crosstalk from the neighbour is not
                                // stored, so it does not go into the image.
                                if (p2.HasData && !TrackAnalysis.IsCrosstalk(prev, p2.Info))
                                {
                                    r.Tracks[prev] = p2;
                                    progress(new C64Progress(prev, StateOf(p2), Describe(p2), done * 100.0 / total, head));
                                }
                            }
                        }
                    }
                    if (cancelled) break;
                }
                // Parking happens only on success; the finally block only releases the device.
                dev.SeekTo(0, 0);
            }
            finally
            {
                dev.Release();
            }
            // Result: a G64 image per side, with the index offset of each track.
            foreach (var r in results)
            {
                // Tracks without data are left out of the image.
                var halves = r.Tracks.Where(t => t.Value.HasData)
                    .ToDictionary(t => t.Key, t => (t.Value.Data, t.Value.Zone));
                r.G64 = G64.Build(halves);
                // With an artificial index, offsets would not refer to the disk's own index, so
                // none are kept.
                if (!r.NoIndex) r.IndexOffsets = r.Tracks.Where(t => t.Value.HasData)
                    .ToDictionary(t => t.Key, t => t.Value.IndexOffset);
                // Every side gets the time of the whole run, not its own share.
                r.Duration = sw.Elapsed;
            }
            return results;
    }

    /// <summary>How long a job may need before the Greaseweazle is noted as busy – under
    /// this, the extra lines only confused. Tests set it to zero.</summary>
    public static int SlowNoticeMs = 2000;

    // Runs the work with the status line pulsing every second, so a long track analysis
    // doesn't look like a hang. The timer callback checks under a lock whether the work
    // has already finished, so a late tick cannot overwrite the final status.
    static T Working<T>(Func<T> work, int h, double pct, Action<C64Progress> progress, int head = -1)
    {
        var sw = Stopwatch.StartNew();
        var gate = new object();
        var done = false;
        // The first tick comes after SlowNoticeMs and then every second; short jobs finish before
        // any busy line appears.
        using var t = new Timer(_ =>
        {
            lock (gate)
            {
                if (done) return;
                var s = (int)Math.Round(sw.Elapsed.TotalSeconds);
                progress(new C64Progress(h, TrackState.Busy,
                    s < 8 ? $"wird ausgewertet … {s} s"
                          : $"wird ausgewertet … {s} s – das Laufwerk kann dabei ausgehen und läuft danach von selbst wieder an",
                    pct, head));
            }
        }, null, SlowNoticeMs, 1000);
        // done is set under the lock even when the work throws, so no tick reports after it.
        try { return work(); }
        finally { lock (gate) done = true; }
    }

    static C64TrackRead ReadTrack(IFluxDevice dev, int h, bool fortyTrack, CopyProtection p,
        Action<C64Progress> progress, double pct, int head = 0,
        bool flippy = false, int cylOffset = 0)
    {
            progress(new C64Progress(h, TrackState.Busy, "wird gelesen …", pct));
            // cylOffset is added after the half-index conversion, so it counts in cylinders.
            dev.SeekTo(Cylinder(h, fortyTrack) + cylOffset, head);
            var runStart = flippy ? 0 : head; // which head faces this data under the label
            // Several revolutions are kept to tell whether an error is the same in every turn.
            FluxTrack Fetch() { var f = dev.ReadTrack(Math.Max(2, p.Revs)); return flippy ? Reverse(f) : f; }
            C64TrackRead Analyze(List<FluxTrack> fl) => Working(() => C64Flux.Analyze(fl, h), h, pct, progress);

            var tracks = new List<FluxTrack> { Fetch() };
            var best = Analyze(tracks);
            best.Side = runStart;
            // A full track within the 35 DOS tracks that reads as empty is read up to twice
            // more before it counts as unformatted.
            for (int again = 1; again <= 2 && !best.HasData && h % 2 == 0 && h / 2 + 1 <= 35; again++)
            {
                progress(new C64Progress(h, TrackState.Busy, $"keine Daten erkannt – Leseversuch {again + 1}", pct));
                best = Analyze(new List<FluxTrack> { Fetch() });
                best.Side = runStart;
            }
            // Extra reads help only when sync was found and some expected sectors are missing.
            for (int again = 1; again <= p.ReadRetries && best.HasData && !best.NoSync
                && best.Info.Expected > 0 && best.Info.SectorsOk < best.Info.Expected; again++)
            {
                progress(new C64Progress(h, TrackState.Busy, $"{best.Info.SectorsOk}/{best.Info.Expected} Sektoren – Leseversuch {again + 1}", pct, -1, Partial(best)));
                tracks.Add(Fetch());
                var r = Analyze(tracks);
                r.Side = runStart;
                // An equal count also replaces best, so the newer combination wins ties.
                if (r.Info.SectorsOk >= best.Info.SectorsOk) best = r;
                // From the third retry on, the analysis sees the four newest reads and then the
                // oldest is dropped, keeping three.
                if (again >= 2 && tracks.Count > 3) tracks.RemoveAt(0);
            }
            best.FixedDefect = h < 70 && C64Flux.IsFixedDefect(tracks, best); // only for tracks up to 35
            return best;
    }

    /// <summary>How far a track's sectors were found – only then is there anything to show.
    /// With not a single sector found, "A of B" says nothing, so there is no line.</summary>
    static int Partial(C64TrackRead r)
        => r.HalfIndex < 70 && r.HasData && !r.NoSync && r.Info is { } t && t.SectorsOk > 0 && t.SectorsOk < t.Expected
            ? t.SectorsOk : -1;

    public static TrackState StateOf(C64TrackRead r)
    {
        // An empty track up to 35 (half index up to 69) is an error; beyond that, empty is normal
        // and the track is skipped.
        if (!r.HasData) return r.HalfIndex / 2 + 1 <= 35 ? TrackState.Bad : TrackState.Skipped;
        var t = r.Info;
        var track = r.HalfIndex / 2 + 1;                       // where the head is
        // Headers on side 1 of a double-sided disk count on from 35, so track 1 there is expected
        // to say 36.
        var actual = track + (r.Side == 1 ? 35 : 0);
        // Protected: half track, beyond track 35, no DOS sectors, a foreign header,
        // weak bytes or a non-standard speed zone.
        if (r.HalfIndex % 2 == 1 || track > 35 || t.SectorsOk == 0
            || (t.HeaderTrack != 0 && t.HeaderTrack != actual) || r.WeakBytes > 0
            || r.Zone != G64.StandardSpeed(Math.Min(track, 40)))
            return TrackState.Protected;
        // Missing sectors that are the same in every revolution belong to the disk and count as
        // protection, not as a read error.
        if (t.SectorsOk < t.Expected) return r.FixedDefect ? TrackState.Protected : TrackState.Bad;
        return TrackState.Good;
    }

    public static string Describe(C64TrackRead r)
    {
        if (!r.HasData) return "keine Daten (unformatiert)";
        var t = r.Info;
        if (r.NoSync) return $"{r.Note} · Zone {r.Zone} · {r.Data.Length} Byte";
        var s = t.Expected > 0 && t.SectorsOk > 0 ? $"{t.SectorsOk}/{t.Expected} DOS-Sektoren"
                                                  : $"eigenes Format · {t.Syncs} Syncs";
        s += $" · Zone {r.Zone} · {r.Data.Length} Byte";
        if (r.FixedDefect) s += " · Abweichung in allen Umdrehungen gleich (gehört zur Diskette)";
        if (r.Note.Length > 0) s += " · " + r.Note;
        return s;
    }

    /// <summary>Writes a G64 image; indexOffsets place each track relative to the index.
    /// density "high" sets the density line high, anything else low.
    /// Returns ok, and the failed tracks with their reasons.</summary>
    public static (bool ok, List<string> issues) Write(string port, string drive, bool fortyTrack,
        G64 g, IDictionary<int, int>? indexOffsets, CopyProtection p, bool verify,
        Action<C64Progress> progress, Func<bool> cancel, string density = "auto",
        bool eraseFirst = true, bool highFreq = false, int head = 0)
        => WriteHeads(port, drive, fortyTrack, new[] { g }, new[] { head },
                      indexOffsets, p, verify, progress, cancel, density, eraseFirst, highFreq);

    public static (bool ok, List<string> issues) WriteBothSides(string port, string drive, bool fortyTrack,
        G64 side0, G64 side1, CopyProtection p, bool verify,
        Action<C64Progress> progress, Func<bool> cancel, string density = "auto",
        bool eraseFirst = true, bool highFreq = false)
        => WriteHeads(port, drive, fortyTrack, new[] { side0, side1 }, new[] { 0, 1 },
                      null, p, verify, progress, cancel, density, eraseFirst, highFreq);

    public static (bool ok, List<string> issues) WriteFlippySide(string port, string drive, bool fortyTrack,
        G64 g, CopyProtection p, bool verify,
        Action<C64Progress> progress, Func<bool> cancel, string density,
        bool eraseFirst, bool highFreq, int cylOffset)
        => WriteHeads(port, drive, fortyTrack, new[] { g }, new[] { 1 },
                      null, p, verify, progress, cancel, density, eraseFirst, highFreq,
                      flippy: true, cylOffset: cylOffset);

    /// <summary>True when a count "a/b" in the verify message is complete, or there is none.</summary>
    static bool AllFound(string info)
    {
        // Only the first "a/b" in the message is checked: "21/21" is complete, "17/21" is not, and
        // no count at all passes.
        var m = Regex.Match(info, @"(\d+)/(\d+)");
        return !m.Success || m.Groups[1].Value == m.Groups[2].Value;
    }

    /// <summary>Every layout shares the same round: optionally erase the whole range first,
    /// then write each G64 track, verifying it by reading it back and retrying after a
    /// high-frequency erase.</summary>
    static (bool ok, List<string> issues) WriteHeads(string port, string drive, bool fortyTrack,
        G64[] gs, int[] heads, IDictionary<int, int>? indexOffsets,
        CopyProtection p, bool verify, Action<C64Progress> progress, Func<bool> cancel, string density,
        bool eraseFirst, bool highFreq, bool flippy = false, int cylOffset = 0)
    {
            var issues = new List<string>();
            // With two sides the issue text names the side.
            var two = heads.Length > 1;
            var cylBase = flippy ? cylOffset : 0;
            int HeadOf(int head) => flippy ? 0 : head; // the label on the output, not on the drive
            using var dev = new Greaseweazle(port);
            try
            {
            dev.SelectDrive(drive);
            // Here "auto" also means Low; no probing happens before a write.
            dev.SetPin(2, density == "high");  // density line for writing
            dev.SeekTo(Cylinder(34, fortyTrack), 0);
            // Rotation time of the disk, measured once before erasing and writing.
            double rev = dev.ReadTrack(1).RevolutionSeconds;
            // Erase: the whole range, padded beyond it, at the speed of the current diskette
            int erasePad = fortyTrack ? 41 : 83;
            // The loop counts cylinders; on an 80-track drive these are half steps, and 83 reaches
            // half index 83. Erasing for 1.1 revolutions overlaps the start so no old flux is left
            // at the seam.
            for (int l = 0; eraseFirst && l <= erasePad; l++)
            {
                var stop = false;
                foreach (var head in heads)
                {
                    if (cancel()) return (false, issues);
                    try
                    {
                        dev.SeekTo(l + cylBase, head);
                        if (highFreq) dev.EraseTrackHighFreq(rev);
                        dev.EraseTrack(rev * 1.1);
                    }
                    catch (GreaseweazleException) when (l > 70)
                    {
                        // The shrunken limit also skips image tracks beyond it when writing.
                        erasePad = l - 1; // drive can't go further
                        stop = true;
                        break;
                    }
                    // Reported in half-index units, every other step on an 80-track drive; erasing
                    // fills 0 to 25 %, writing 25 to 100 %.
                    if (l % 2 == 0 || fortyTrack)
                        progress(new C64Progress(fortyTrack ? l * 2 : l, TrackState.Erased,
                            highFreq ? "gelöscht (Hochfrequenz)" : "gelöscht", l * 25.0 / erasePad, HeadOf(head)));
                }
                if (stop) break;
            }

            // The union of all images' tracks; a 40-track drive cannot write half tracks, so those
            // are skipped.
            var halves = gs.SelectMany(g => g.RawTracks.Keys).Distinct()
                .Where(k => !fortyTrack || k % 2 == 0).OrderBy(k => k).ToList();
            // Counted per image, so a track on both sides counts twice.
            var total = gs.Sum(g => g.RawTracks.Keys.Count(k => !fortyTrack || k % 2 == 0));
            var done = 0;
            foreach (var h in halves)                     // half-track index in halftrack units
                for (int hi = 0; hi < heads.Length; hi++)
                {
                    if (!gs[hi].RawTracks.TryGetValue(h, out var entry)) continue;
                    var (data, zone) = entry;
                    var head = heads[hi];
                    if (cancel()) return (false, issues);
                    var cyl = Cylinder(h, fortyTrack);
                    // Tracks past the reachable end are counted as done but add no issue.
                    if (cyl > erasePad) { done++; continue; } // drive can't go further
                    var pct = 25 + done * 75.0 / Math.Max(1, total);
                    // An index offset from the read places the track; without one, the
                    // trackalign protection has the track aligned to the index.
                    var off = indexOffsets?.TryGetValue(h, out var o) == true ? o : 0;
                    // trackalign alignment applies only when the read gave no positive offset.
                    var align = off <= 0 && p.Id == "trackalign";

                    bool ok = false; string info = "";
                    int tries = 0;
                    // At least one attempt is made even when WriteRetries is 0.
                    for (int attempt = 1; attempt <= Math.Max(1, p.WriteRetries) && !ok; attempt++)
                    {
                        tries = attempt;
                        progress(new C64Progress(h, TrackState.Busy,
                            attempt == 1 ? "wird geschrieben …"
                                         : $"Schreibversuch {attempt} nach Hochfrequenz-Löschen ({info})",
                            pct, HeadOf(head)));
                        dev.SeekTo(cyl + cylBase, head);
                        // Use this track's own rotation time when the measurement is plausible.
                        try { var t1 = dev.ReadTrack(1).RevolutionSeconds; if (t1 > 0.1 && t1 < 0.3) rev = t1; }
                        catch (GreaseweazleException) { }
                        if (attempt >= 2) // previous write did not get through:
                        {
                            // high-frequency erase first, then one at natural speed
                            dev.EraseTrackHighFreq(rev);
                            dev.EraseTrack(rev * 1.1);
                        }
                        dev.WriteTrack(C64Flux.TrackToFlux(
                            data, zone, rev, dev.SampleFreq, off, flippy, align), true, false);
                        if (!verify) { ok = true; info = "ohne Prüfung"; break; }

                        // Five revolutions let the check see whether the written track reads the
                        // same in each turn.
                        var rt = ReadTrackBack(5); // check flux
                        (ok, info) = Working(() =>
                            C64Flux.Verify(data, h, zone, rt), h, pct, progress, HeadOf(head));
                        // Missing sectors may be a misdecode: read once more and accept
                        // a clean second verification.
                        if (!ok && info.Contains("Sektoren"))
                        {
                            var rt2 = ReadTrackBack(5);
                            var (ok2, info2) = Working(() =>
                                C64Flux.Verify(data, h, zone, rt2), h, pct, progress, HeadOf(head));
                            // A passing second check replaces the first message as well.
                            if (ok2) (ok, info) = (true, info2);
                        }
                        // V-Max: an incomplete piece count fails the attempt while retries remain.
                        if (ok && p.Id == "vmax" && info.Contains("Stücke") && attempt < Math.Max(1, p.WriteRetries) && !AllFound(info))
                            ok = false;
                    }
                    done++;
                    // For example, h = 35 gives 18.5; side 1 of a double-sided disk adds 35,
                    // giving 53.5; "0.#" prints 18 for whole tracks.
                    var trk = 1 + h / 2.0 + (head == 1 && !flippy ? 35 : 0);
                    if (!ok) issues.Add((two ? $"Seite {head}, " : "") + $"Spur {trk:0.#}: {info}");
                    // Added after the issue entry, so the attempt count shows only in the progress
                    // line.
                    if (tries > 1) info += $" · {tries} Versuche{(ok ? " (gelungen nach Hochfrequenz-Löschen)" : "")}";
                    progress(new C64Progress(h, ok ? TrackState.Verified : TrackState.Bad,
                        (ok ? "geschrieben · " : "Prüfung fehlgeschlagen · ") + info,
                        25 + done * 75.0 / Math.Max(1, total), HeadOf(head)));
                }
            dev.SeekTo(0, 0);
            return (issues.Count == 0, issues);
            }
            finally { dev.Release(); }

            // Reads back the track just written. A device error is retried after a short
            // pause with the drive selected again, up to three attempts in all.
            FluxTrack ReadTrackBack(int revs)
            {
                // The third failure is not caught and leaves the write with that exception.
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        var f = dev.ReadTrack(revs);
                        return flippy ? Reverse(f) : f; // the disk runs the other way: the label mirrored
                    }
                    catch (GreaseweazleException) when (attempt < 3)
                    {
                        System.Threading.Thread.Sleep(500);
                        dev.SelectDrive(drive);
                    }
                }
            }
    }
}
