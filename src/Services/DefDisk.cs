/*
 * Reads and writes floppy disks through a Greaseweazle device, following a disk definition that
 * gives each track either an IBM sector layout, a sector-scan codec, a full bit-cell model or a
 * ported track codec. PlanAll fixes the order of tracks in the image and each track's offset and
 * size, and both Read and Write start from that plan. Read handles each planned track by kind and
 * returns the image plus per-track results, optionally filling master cells and raw revolutions.
 * Write and WriteTracks turn tracks into Job records whose Encode, Tail and Bad functions
 * WriteJobs drives through encode, flux conversion, erase, write and verify.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// Das Disk-Definitionsformat von Greaseweazle (<c>diskdefs.cfg</c>): ein Datenträger als Liste von
/// Spuren, jede mit einem Flux-<i>Codec</i> und seinen Formatparametern. <c>ibm.mfm</c>/<c>ibm.fm</c>
/// nutzt RetroFluxers eigenen IBM-Codec, <c>ibm.scan</c> die Sektorsuche (beide in
/// <see cref="IbmLayout.From"/>), alle anderen die portierten Codecs (<see cref="TrackCodec"/>).
/// </summary>
public static class DefDisk
{
    /// Kann RetroFluxer diesen Typ lesen UND schreiben? Nur IBM-MFM/FM-Spuren oder Spuren, für die
    /// es einen portierten Codec gibt.
    public static bool Supports(string format) => DiskDefs.Get(format) is { Tracks.Count: > 0 } def
        && def.Tracks.All(t => t.Format is "ibm.mfm" or "ibm.fm" || TrackCodec.Supported(t.Format));

    /// Verwendet der Typ ausschließlich IBM-Codecs (einschließlich Sektorsuche)?
    public static bool AllIbm(string format) => DiskDefs.Get(format) is { Tracks.Count: > 0 } def
        && def.Tracks.All(t => t.Format is "ibm.mfm" or "ibm.fm" or "ibm.scan");

    /// Oder enthält er mindestens eine Sektorsuche?
    public static bool HasScan(string format) => DiskDefs.Get(format) is { } def
        && def.Tracks.Any(t => t.Format == "ibm.scan");

    /// Gibt es für jede Spur des Typs einen Lesepfad (eigener IBM-Decoder oder ein portierter
    /// Codec)?
    public static bool Readable(string format) => DiskDefs.Get(format) is { Tracks.Count: > 0 } def
        && def.Tracks.All(t => t.Format is "ibm.mfm" or "ibm.fm" or "ibm.scan" || TrackCodec.Supported(t.Format));

    /// Ähnlich wie <see cref="Readable"/>, aber für HFE: <c>bitcell</c>-Spuren zählen mit, die
    /// Sektorsuche nicht.
    public static bool HfeReadable(string format) => DiskDefs.Get(format) is { Tracks.Count: > 0 } def
        && def.Tracks.All(t => t.Format is "ibm.mfm" or "ibm.fm" or "bitcell" || TrackCodec.Supported(t.Format));

    /// <summary>Eine Spur mit ihrem Platz in den Zielformaten.</summary>
    /// <param name="Bytes">Größe der Spur im Abbild.</param>
    public sealed record PlanTrack(int Cyl, int Head, IbmLayout? Layout, TrackDef? Def,
                                   int Offset, int Bytes)
    {
        /// Ein frischer Codec je Aufruf; null für IBM-Spuren und Spuren ohne Definition.
        public TrackCodec? NewCodec() => Layout is null && Def is not null ? TrackCodec.Create(Def, Cyl, Head) : null;

        /// <summary>
        /// True only for tracks without an IBM layout whose definition names the scan codec; such
        /// tracks take no fixed room in the plan's offsets but are read by sector search.
        /// </summary>
        public bool Scan => Layout is null && Def?.Format == "ibm.scan";
        /// <summary>Vollständiges Zellmodell in der Definition (Format "bitcell"): kein Codec, keine
        /// Sektoren – die Zellen sind die Spur.</summary>
        public bool Bitcell => Layout is null && Def?.Format == "bitcell";
        /// <summary>
        /// Tracks with no definition and no codec get 0 bytes in PlanAll, so this stays false for
        /// them and Read and Write skip them; scan and bitcell tracks are handled even at 0 bytes.
        /// </summary>
        public bool Used => Bytes > 0 || Scan || Bitcell;
    }

    /// <summary>
    /// Defaults used when a caller passes no options: 2 revolutions per read, 3 retries after the
    /// first attempt, no recalibration between retries, step 1, verify on. Density "low" or "high"
    /// drives pin 2, and any other value leaves the pin alone.
    /// </summary>
    public sealed record Options(
        int Revs = 2, int Retries = 3, int SeekRetries = 0, int Step = 1, bool HeadSwap = false,
        int Head0Offset = 0, int Head1Offset = 0, string Density = "auto", bool Sequential = false,
        bool Verify = true, bool Erase = false, bool EraseHighFreq = true,
        double PllPeriod = 0.05, double PllPhase = 0.6, double PllLowpassUs = 0,
        IReadOnlySet<(int Cyl, int Head)>? Only = null, bool Tg43 = false,
        DriveParams.Precomp? Precomp = null, bool Reverse = false, bool HardSectors = false,
        bool Side1Reversed = false);

    /// <summary>Die Spuren in der Reihenfolge des Abbilds: normalerweise Zylinder außen, Kopf innen;
    /// mit <c>sequential</c> Kopf für Kopf; mit <c>side1Reversed</c> Kopf für Kopf, wobei Seite 1
    /// rückwärts läuft. Jede Spur bekommt ihren Offset und ihre Größe im Abbild.</summary>
    public static List<PlanTrack> PlanAll(DiskDef def, bool sequential = false,
        bool side1Reversed = false)
    {
        // Each entry is a (cylinder, head) address; the order of this list is the order of tracks
        // in the image.
        var order = new List<(int Cyl, int Head)>();
        // Example with 80 cylinders and 2 heads: side1Reversed gives (0,0)…(79,0) then
        // (79,1)…(0,1); sequential gives (0,1)…(79,1) after side 0; the default interleaves
        // (0,0),(0,1),(1,0),(1,1)….
        if (side1Reversed)
            for (int h = 0; h < def.Heads; h++)
                for (int a = 0; a < def.Cyls; a++)
                    order.Add(((h & 1) == 1 ? def.Cyls - 1 - a : a, h));
        else if (sequential)
            for (int h = 0; h < def.Heads; h++)
                for (int c = 0; c < def.Cyls; c++)
                    order.Add((c, h));
        else
            for (int c = 0; c < def.Cyls; c++)
                for (int h = 0; h < def.Heads; h++)
                    order.Add((c, h));

        var plan = new List<PlanTrack>();
        // Running sum of track sizes, so each track's offset is the total size of all tracks
        // before it in this order.
        int offset = 0;
        foreach (var (cyl, head) in order)
        {
            // The definition may have no entry for this address; such a track then gets a null
            // layout, a null definition and 0 bytes.
            var t = def.TrackFor(cyl, head);
            var l = t is null ? null : IbmLayout.From(t, cyl, head);
            // An IBM layout gives the size directly; otherwise a codec is created only to ask its
            // image size, and a null codec counts as 0 bytes.
            int bytes = l?.ImageBytes
                ?? (t is null ? 0 : TrackCodec.Create(t, cyl, head)?.ImageBytes ?? 0);
            plan.Add(new PlanTrack(cyl, head, l, t, offset, bytes));
            offset += bytes;
        }
        return plan;
    }

    /// IbmLayout-gestützte Sicht für Aufrufer, die nur IBM-Spuren brauchen (Decoder-Aufrufpfad).
    public static List<(int Cyl, int Head, IbmLayout Layout, int Offset)> Plan(DiskDef def,
        bool sequential = false, bool side1Reversed = false)
        => PlanAll(def, sequential, side1Reversed)
            .Select(p => (p.Cyl, p.Head, p.Layout!, p.Offset)).ToList();

    /// <summary>Die Abbildgröße eines Datenträgers: die Summe der Spurgrößen im Plan.</summary>
    public static int ImageBytes(DiskDef def) => PlanAll(def).Sum(p => p.Bytes);

    /// Mindestens eine Spur mit hartem Sektor-Index.
    private static bool AnyHard(IEnumerable<PlanTrack> plan) => plan.Any(p => p.NewCodec()?.HardSectored == true);

    /// Physische Spur und Seite für eine Adresse: <c>HeadSwap</c> tauscht Seite 0 und 1, dazu
    /// Schrittweite und Versatz je Seite.
    private static (int Trk, int Side) Phys(Options o, int cyl, int head)
    {
        // Example: HeadSwap off, Step 2, Head1Offset 1: cylinder 5, head 1 becomes physical track
        // 5*2+1 = 11 on side 1. With HeadSwap on, head 0 maps to side 1 and uses Head1Offset.
        int side = o.HeadSwap ? 1 - head : head;
        return (cyl * o.Step + (side == 0 ? o.Head0Offset : o.Head1Offset), side);
    }

    /// <summary>Lesen: Flusswechsel → Bitzellen per <see cref="MfmDisk.Pll"/> → Dekodierung.
    /// Die PLL-Auflösung wird mit der gemessenen Drehzahl skaliert, wenn diese plausibel ist.</summary>
    public static Dictionary<int, byte[]> DecodeTrack(FluxTrack t, IbmLayout l, int cyl, Options? o = null)
    {
        o ??= new Options();
        // Nominal cell length in sample ticks, e.g. a 1 µs cell at a 72 MHz sample rate gives 72
        // ticks.
        double cellTicks = l.CellSeconds * t.SampleFreq;
        double tpr = t.RevolutionSeconds;
        // Only a measured revolution between 0.1 and 0.4 s is trusted; e.g. 0.202 s against a
        // layout time of 0.2 s stretches 72 ticks to 72.72, so a slightly slow drive still lines
        // up with the cells.
        if (tpr is > 0.1 and < 0.4) cellTicks *= tpr / l.TimePerRev;
        // The optional low-pass filter runs before the PLL, and the layout decodes the resulting
        // cells into a map from sector number to data.
        var cells = MfmDisk.Pll(MfmDisk.Filtered(t, o.PllLowpassUs), cellTicks, o.PllPeriod, o.PllPhase);
        return l.Decode(cells, cyl);
    }

    /// <summary>
    /// Reads every used track of the plan, or only those in Options.Only, and returns the image
    /// together with one result per handled track. The optional collections are filled as side
    /// outputs: scanned gets scan containers, masters gets re-encodable cells per address, raw gets
    /// the best raw revolution with weak bits marked.
    /// </summary>
    public static (byte[] Image, List<MfmTrackResult> Tracks) Read(string port, string drive, DiskDef def,
        Options o,
        Action<MfmTrackResult?, int, int, double, string?> progress, Func<bool> cancel,
        List<(int Cyl, int Head, IbmLayout Layout, Dictionary<int, byte[]> Data)>? scanned = null,
        Dictionary<(int Cyl, int Head), (byte[] Cells, double TimePerRev, bool Fm)>? masters = null,
        Dictionary<(int Cyl, int Head), byte[]>? raw = null)
    {
        var plan = PlanAll(def, o.Sequential, o.Side1Reversed);
        // Image sized from the plan; tracks that are skipped, cancelled or fail keep their zero
        // bytes.
        var image = new byte[plan.Sum(p => p.Bytes)];
        var results = new List<MfmTrackResult>();
        // Per-address byte images of scan tracks, spliced into the returned image at the end.
        var scans = new Dictionary<(int, int), byte[]>();
        // One IbmScan per track definition, so all tracks that share a scan definition reuse one
        // instance.
        var scanners = new Dictionary<TrackDef, IbmScan>();
        // Hard-sector mode is enabled either by option or because some planned codec reports hard
        // sectors; AnyHard creates a throwaway codec per track to ask.
        var gw = new Greaseweazle(port) { ReverseRead = o.Reverse,
                                          HardSectored = o.HardSectors || AnyHard(plan) };
        using (gw)
        {
            try
            {
                gw.SelectDrive(drive);
                if (o.Density is "low" or "high") gw.SetPin(2, o.Density == "high");
                gw.SeekTo(0, 0);
                // Progress percentages are relative to this filtered list, e.g. with 4 selected
                // tracks each finished track adds 25 %.
                var todo = plan.Where(p => p.Used && (o.Only is null || o.Only.Contains((p.Cyl, p.Head)))).ToList();
                int done = 0;
                foreach (var pc in todo)
                {
                    int cyl = pc.Cyl, head = pc.Head;
                    var l = pc.Layout;
                    int offset = pc.Offset;
                    // Cancellation is checked only between tracks; breaking still runs the finally
                    // block and the partial image is returned.
                    if (cancel()) break;
                    progress(null, cyl, head, done * 100.0 / todo.Count, null);
                    var found = new Dictionary<int, byte[]>();
                    int attempts = 0;
                    // Physical position is computed once per track and used for every seek of its
                    // attempts.
                    var (trk, side) = Phys(o, cyl, head);
                    if (pc.Bitcell)
                    {
                        // vollständiges Zellmodell in der Definition: der erste volle Umlauf ist die
                        // Spur, eine Dekodierung ist hier nicht die Aufgabe (kein Codec).
                        gw.SeekTo(trk, side);
                        // The read starts at the index hole, and at least one revolution is
                        // requested even if Revs is 0.
                        var ft = FluxImages.CueAtIndex(gw.ReadTrack(Math.Max(1, o.Revs)));
                        // The clock parameter is taken in microseconds; without it a 2 µs cell is
                        // assumed.
                        var clock = pc.Def!.Params.TryGetValue("clock", out var cs)
                            ? TrackCodec.ParseDouble(cs) * 1e-6 : 2e-6;
                        // Revolution time comes from an rpm parameter (e.g. 300 rpm gives 0.2 s),
                        // else from the first measured revolution, else 0.2 s.
                        var tpr = pc.Def!.Params.TryGetValue("rpm", out var rs) ? 60 / TrackCodec.ParseDouble(rs)
                            : ft.Index.Count > 1 ? ft.Index[1] / ft.SampleFreq : 0.2;
                        var f = new List<int>();
                        // Without a second index pulse, first is long.MaxValue, so every flux
                        // value of the read is kept.
                        long sampledAt = 0, first = ft.Index.Count > 1 ? ft.Index[1] : long.MaxValue;
                        foreach (var v in MfmDisk.Filtered(ft, o.PllLowpassUs))
                        {
                            // The interval that crosses the end of the first revolution is not
                            // added, so only flux inside that revolution reaches the PLL.
                            sampledAt += v; if (sampledAt > first) break; f.Add(v);
                        }
                        // PLL in die Auflösung der Definition – auf die Sekunden je Zelle über die gemessene
                        // Drehzahl bezogen.
                        var cells = MfmDisk.Pll(f, clock * ft.SampleFreq
                            * (ft.Index.Count > 1 ? ft.Index[1] / ft.SampleFreq / tpr : 1), o.PllPeriod, o.PllPhase);
                        // Bitcell masters always carry the FM flag as false.
                        if (masters is not null) masters[(cyl, head)] = (cells, tpr, false);
                        // A bitcell track reports 0 of 0 sectors after a single attempt, since
                        // there are no sectors to count.
                        var bitTr = new MfmTrackResult(cyl, head, 0, 0, 1, []);
                        results.Add(bitTr); done++;
                        progress(bitTr, cyl, head, done * 100.0 / todo.Count,
                            $"T{cyl}.{head}: Bitzellen ({cells.Length} je Umdrehung, {clock * 1e6:0.##} µs)");
                        continue;
                    }
                    if (pc.Scan)
                    {
                        // Ein ibm.scan-Codec pro Scan-Typ einmal anlegen.
                        if (!scanners.TryGetValue(pc.Def!, out var sc))
                            scanners[pc.Def!] = sc = new IbmScan(pc.Def!);
                        // Stays null until the first read; later reads are merged into it with
                        // Add.
                        IbmScan.Result? merged = null;
                        for (int attempt = 0; attempt <= o.Retries; attempt++)
                        {
                            attempts++;
                            // Example with Retries 3 and SeekRetries 1: only attempt 1
                            // recalibrates to track 0 before seeking; attempts 2 and 3 seek
                            // directly.
                            if (attempt > 0 && attempt <= o.SeekRetries) gw.SeekTo(0, 0);
                            gw.SeekTo(trk, side);
                            // Retries read one revolution more than the first attempt.
                            var ft = gw.ReadTrack(attempt == 0 ? o.Revs : o.Revs + 1);
                            if (merged is null) merged = sc.Decode(ft, o.PllPeriod, o.PllPhase, o.PllLowpassUs);
                            else sc.Add(merged, ft, o.PllPeriod, o.PllPhase, o.PllLowpassUs);
                            // A null first decode ends the retries at once, as does a read with no
                            // missing sectors.
                            if (merged is null || merged.Missing == 0) break;
                        }
                        // Sector numbers of sectors not marked Ok; empty when nothing was found.
                        var scanMissing = merged is null ? [] : merged.Sectors.Where(s => !s.Ok).Select(s => s.R).ToList();
                        var scanTr = new MfmTrackResult(cyl, head, merged?.Good ?? 0, merged?.Sectors.Count ?? 0,
                            attempts, scanMissing);
                        if (merged is not null)
                        {
                            // Scan tracks contribute bytes only through this map, not through the
                            // planned image slot.
                            scans[(cyl, head)] = merged.Image();
                            if (scanned is not null)
                            {
                                var (scanLayout, scanData) = merged.Container(cyl, head);
                                scanned.Add((cyl, head, scanLayout, scanData));
                            }
                        }
                        results.Add(scanTr); done++;
                        progress(scanTr, cyl, head, done * 100.0 / todo.Count,
                            merged is not null
                            ? $"T{cyl}.{head}: {merged.Name} {merged.Rate} kbit/s {merged.Rpm} U/min · {scanTr.Found}/{scanTr.Expected} Sektoren"
                              + (attempts > 1 ? $" nach {attempts} Versuchen" : "")
                              + (scanMissing.Count > 0 ? " · fehlerhaft: " + string.Join(", ", scanMissing) : "")
                            : $"T{cyl}.{head}: keine Sektoren gefunden");
                        continue;
                    }
                    // No IBM layout and neither scan nor bitcell: the track belongs to a ported
                    // codec, which PlanAll only leaves null when creation fails.
                    if (l is null)
                    {
                        // Portierter Codec: eigene PLL und eigenes Sektorformat.
                        var codec = pc.NewCodec()!;
                        // Mit Rohspur-Ausgabe: jede ganze Umdrehung einzeln dekodieren und die
                        // Zellfassung mit den meisten Sektoren behalten.
                        byte[]? bestCells = null; int bestGood = -1, bestTotal = -1;
                        // Every accepted revolution of all attempts is kept so that weak bits can
                        // be found later against the best one.
                        var variants = new List<byte[]>();
                        string verTxt = "";
                        for (int attempt = 0; attempt <= o.Retries; attempt++)
                        {
                            attempts++;
                            if (attempt > 0 && attempt <= o.SeekRetries) gw.SeekTo(0, 0);
                            gw.SeekTo(trk, side);
                            // With raw output requested, every attempt reads at least 4
                            // revolutions so several separate revolutions are available.
                            FluxTrack ft = gw.ReadTrack(raw is not null
                                ? Math.Max(4, o.Revs + 1) : attempt == 0 ? o.Revs : o.Revs + 1);
                            codec.DecodeFlux(ft, o.PllPeriod, o.PllPhase, o.PllLowpassUs);
                            if (raw is not null)
                            {
                                // The raw path uses a 2.5 µs low-pass filter unless the options
                                // set one.
                                double g = o.PllLowpassUs > 0 ? o.PllLowpassUs : 2.5;
                                // Fixed 4 µs clock and 0.2 s nominal revolution, only scaled by
                                // each revolution's measured length inside RevolutionsBits.
                                foreach (var rev in RevolutionsBits(ft, 4e-6, 0.2, o, g))
                                {
                                    variants.Add(rev);
                                    var probe = pc.NewCodec()!;
                                    // The revolution is decoded twice in a row, so a sector that
                                    // runs across the index is still seen whole by a fresh probe
                                    // codec.
                                    probe.DecodeBits([.. rev, .. rev]);
                                    int good = probe.Sectors - probe.Missing;
                                    bestTotal = probe.Sectors;
                                    // Strictly greater, so among revolutions with equal good
                                    // counts the first one is kept.
                                    if (good > bestGood) { bestCells = rev; bestGood = good; }
                                }
                            }
                            // Stop when the codec misses nothing (and, with raw output, the best
                            // single revolution has all sectors), or with raw output after a
                            // second attempt in which the codec still has no good sector at all.
                            if (codec.Missing == 0 && (raw is null || bestGood >= bestTotal)
                                || raw is not null && codec.Sectors - codec.Missing == 0 && attempt >= 1)
                                break;
                        }
                        // Weak Bits: Stellen, an denen sich die übrigen Umdrehungen von der besten
                        // Fassung unterscheiden.
                        if (raw is not null && bestCells is not null)
                        {
                            // A copy, so marking weak bits leaves the array stored in variants
                            // unchanged.
                            var buf = bestCells.ToArray();
                            // The best revolution is excluded by reference; all others are
                            // compared against it.
                            int w = WozImage.MarkWeak(buf, variants.Where(x => x != bestCells).ToList());
                            raw[(cyl, head)] = buf;
                            if (w > 0) verTxt = $" · Weak Bits ({w} Bit)";
                        }
                        // The same codec received every attempt's flux, so its image is the result
                        // after all reads.
                        var data = codec.GetImage();
                        // The copy is cut to the planned slot size so a longer codec image cannot
                        // spill into the next track.
                        Array.Copy(data, 0, image, offset, Math.Min(data.Length, pc.Bytes));
                        // The third element is true only when the codec is Apple2Gcr.
                        if (masters is not null)
                            masters[(cyl, head)] = (codec.MasterBits(), codec.TimePerRev, codec is Apple2Gcr);
                        var codecMissing = codec.MissingIds.ToList();
                        var codecTr = new MfmTrackResult(cyl, head, codec.Sectors - codecMissing.Count, codec.Sectors,
                            attempts, codecMissing);
                        results.Add(codecTr); done++;
                        progress(codecTr, cyl, head, done * 100.0 / todo.Count,
                            $"T{cyl}.{head}: {codec.Name} {codecTr.Found}/{codecTr.Expected} Sektoren"
                            + (attempts > 1 ? $" nach {attempts} Versuchen" : "")
                            + (codecMissing.Count > 0 ? " · fehlt: " + string.Join(", ", codecMissing) : "")
                            + verTxt);
                        continue;
                    }
                    // IBM path: each attempt adds only sectors not yet found, so a good copy from
                    // an earlier read is never replaced.
                    for (int attempt = 0; attempt <= o.Retries; attempt++)
                    {
                        attempts++;
                        if (attempt > 0 && attempt <= o.SeekRetries) gw.SeekTo(0, 0);
                        gw.SeekTo(trk, side);
                        foreach (var (r, data) in DecodeTrack(gw.ReadTrack(attempt == 0 ? o.Revs : o.Revs + 1), l, cyl, o))
                            found.TryAdd(r, data);
                        // Stops as soon as as many sectors were collected as the layout expects.
                        if (found.Count >= l.Sectors.Count) break;
                    }
                    // ToImage writes the found sectors into the image slot and returns the numbers
                    // it could not fill.
                    var missing = l.ToImage(found, image, offset);
                    // Missing sectors are passed as null to Encode, so the master track is rebuilt
                    // from what was actually read.
                    if (masters is not null)
                        masters[(cyl, head)] = (l.Encode(
                            s => found.TryGetValue(s.R, out var d) ? d : null), l.TimePerRev, l.Fm);
                    var tr = new MfmTrackResult(cyl, head, l.Sectors.Count - missing.Count, l.Sectors.Count,
                        attempts, missing);
                    results.Add(tr); done++;
                    progress(tr, cyl, head, done * 100.0 / todo.Count,
                        $"T{cyl}.{head}: {(l.Fm ? "IBM FM" : "IBM MFM")} {tr.Found}/{tr.Expected} Sektoren"
                        + (attempts > 1 ? $" nach {attempts} Versuchen" : "")
                        + (missing.Count > 0 ? " · fehlt: " + string.Join(", ", missing) : ""));
                }
            }
            finally
            {
                // Returning the head to track 0 may fail after a device error; that failure is
                // ignored so Release still runs.
                try { gw.SeekTo(0, 0); } catch { }
                gw.Release();
            }
        }
        // Without scan tracks the planned image is already complete.
        if (!plan.Any(p => p.Scan)) return (image, results);
        // Bei Sektorsuche: Scan-Spuren mit ihren gefundenen Bytes, alle anderen Spuren aus dem Abbild
        var padded = new List<byte>(image.Length + scans.Values.Sum(x => x.Length));
        // Scan tracks take the length of their found bytes (or nothing when no result), so the
        // returned image length can differ from the planned sum.
        foreach (var pt in plan)
        {
            if (pt.Scan)
            {
                if (scans.TryGetValue((pt.Cyl, pt.Head), out var scan)) padded.AddRange(scan);
            }
            else padded.AddRange(image.AsSpan(pt.Offset, pt.Bytes).ToArray());
        }
        return (padded.ToArray(), results);
    }

    /// <summary>Ganze Umdrehungen einer Flussspur: ab dem Indexloch je Umlauf durch dieselbe PLL
    /// geschickt. Die PLL-Auflösung wird mit der gemessenen Umlaufzeit skaliert; Umläufe mit
    /// unplausibler Dauer oder zu wenigen Flusswechseln fallen weg.</summary>
    public static List<byte[]> RevolutionsBits(FluxTrack ft, double clock, double tpr, Options o, double lowpassUs)
    {
        // Flux is cut to start at an index, so Index[i] for i ≥ 1 is the length in ticks of
        // revolution i.
        var ftCut = FluxImages.CueAtIndex(ft);
        var vals = MfmDisk.Filtered(ftCut, lowpassUs);
        var revs = new List<byte[]>();
        long total = 0, revStart = 0;
        int idx = 0;
        // A read with n index entries yields at most n−1 revolutions.
        for (int i = 1; i < ftCut.Index.Count; i++)
        {
            // revStart and total run on across revolutions, so a flux value crossing an index
            // boundary is counted in the next revolution.
            long revEnd = revStart + ftCut.Index[i];
            var rev = new List<int>();
            while (idx < vals.Count && total + vals[idx] <= revEnd) { total += vals[idx]; rev.Add(vals[idx]); idx++; }
            // Example: clock 4e-6, tpr 0.2 and a revolution of 0.19 s scale the cell length by
            // 0.95, so a slow or fast drive still fits the same cell count.
            double secs = ftCut.Index[i] / ftCut.SampleFreq;
            // vollständige Umdrehungen nehmen (plausible Drehzahl, genug Flusswechsel); PLL mit der
            // gemessenen Drehzahl eingeordnet
            if (rev.Count > 100 && secs is > 0.1 and < 0.4)
                revs.Add(MfmDisk.Pll(rev, clock * ftCut.SampleFreq * secs / tpr, o.PllPeriod, o.PllPhase));
            revStart = revEnd;
        }
        return revs;
    }

    /// <summary>Schreibt ein Abbild nach der Definition auf den Datenträger: IBM-Spuren über ihr
    /// Layout, alle anderen über den portierten Codec.</summary>
    public static List<MfmWriteResult> Write(string port, string drive, DiskDef def, byte[] img, Options o,
        Action<MfmWriteResult?, int, int, double, string?> progress, Func<bool> cancel,
        Action<int, int, MfmWriter.Phase>? phase = null)
    {
        // The plan order must match the order used when the image was read.
        var plan = PlanAll(def, o.Sequential, o.Side1Reversed);
        int total = plan.Sum(p => p.Bytes);
        // Smaller images are rejected before any device access; larger ones are accepted and the
        // excess is ignored.
        if (img.Length < total)
            throw new InvalidOperationException(
                $"Das Abbild passt nicht zu {def.Name}: {img.Length:N0} Byte statt {total:N0}.");
        var todo = new List<Job>();
        // Unused tracks (no bytes, no scan, no bitcell) produce no job.
        foreach (var pt in plan.Where(p => p.Used))
        {
            var l = pt.Layout;
            if (l is not null)
            {
                var data = new Dictionary<IbmSector, byte[]>();
                int off = pt.Offset;
                // Sectors are taken in ByR order from consecutive image positions.
                foreach (var s in l.ByR)
                {
                    data[s] = img.AsSpan(off, s.Size).ToArray();
                    // With ImgBps set, every sector advances by that fixed stride, e.g. 256, even
                    // when its actual size is smaller.
                    off += l.ImgBps ?? s.Size;
                }
                todo.Add(IbmJob(new(pt.Cyl, pt.Head, l, data), o));
            }
            else
            {
                // Tracks without a layout take their slot of the image through SetImage.
                var codec = pt.NewCodec()!;
                codec.SetImage(img.AsSpan(pt.Offset, pt.Bytes));
                todo.Add(CodecJob(pt, codec, o));
            }
        }
        return WriteJobs(port, drive, todo, o, progress, cancel, phase);
    }

    /// <summary>Eine IBM-Spur in einen Schreibauftrag: Encode ergibt Zellen und Zellzeit, Tail füllt
    /// mit Gap-Bytes auf, Verify dekodiert die Spur und meldet abweichende oder fehlende Sektoren.</summary>
    private static Job IbmJob(ContainerTrack t, Options o)
    {
        var (_, _, l, data) = t;
        // Label, nominal revolution time and the hard-sector flag (always false for IBM) go into
        // the job.
        return new(t.Cyl, t.Head, l.Fm ? "IBM FM" : "IBM MFM", l.TimePerRev, false, () =>
        {
            // Sectors absent from the data map are passed as null to Encode.
            var cells = l.Encode(s => data.TryGetValue(s, out var d) ? d : null);
            return (cells, l.CellSeconds);
        }, (cells, n) => Gap(l, n, cells[^1]), ft =>
        {
            // Verification decodes the read-back flux with the same layout and options as a normal
            // read.
            var got = DecodeTrack(ft, l, t.Cyl, o);
            var bad = new List<int>();
            // A sector counts as bad when it is missing from the decode or its bytes differ;
            // sectors with no source data are never reported.
            foreach (var s in l.ByR)
                if (data.TryGetValue(s, out var d) && (!got.TryGetValue(s.R, out var g)
                    || !g.AsSpan().SequenceEqual(d)))
                    bad.Add(s.R);
            return bad;
        });
    }

    /// <summary>Ein portierter Codec in einen Schreibauftrag: Master-Zellen und Zellzeit, Tail
    /// wiederholt die Zellen zyklisch, Verify dekodiert die Spur mit einem frischen Codec und
    /// vergleicht Sektor für Sektor.</summary>
    private static Job CodecJob(PlanTrack pt, TrackCodec codec, Options o)
        => new(pt.Cyl, pt.Head, codec.Name, codec.TimePerRev, codec.HardSectored, () =>
        {
            // Cell length is the revolution time spread over the master cells, e.g. 0.2 s over
            // 100,000 cells gives 2 µs.
            var cells = codec.MasterBits();
            return (cells, codec.TimePerRev / cells.Length);
        }, (cells, n) => Enumerable.Range(0, n).Select(i => cells[i % cells.Length]).ToArray(),
        ft =>
        {
            // A fresh codec, so the verify decode does not reuse the writing codec's state.
            var v = pt.NewCodec()!;
            v.DecodeFlux(ft, o.PllPeriod, o.PllPhase, o.PllLowpassUs);
            // Reports indexes of sectors that had data to write and are now absent or different in
            // the read-back.
            return Enumerable.Range(0, codec.Sectors).Where(i => codec.Sector[i] is { } d
                && (v.Sector[i] is not { } same || !same.AsSpan().SequenceEqual(d))).ToList();
        });

    /// <summary>Schreibt nur die angegebenen IBM-Spuren.</summary>
    public static List<MfmWriteResult> WriteTracks(string port, string drive,
        List<ContainerTrack> todo, Options o,
        Action<MfmWriteResult?, int, int, double, string?> progress, Func<bool> cancel,
        Action<int, int, MfmWriter.Phase>? phase = null)
        => WriteJobs(port, drive, todo.Select(t => IbmJob(t, o)).ToList(), o, progress, cancel, phase);

    /// <summary>Der gemeinsame Schreibablauf: Drehzahl messen, je Spur kodieren, die Zellzeit auf
    /// die gemessene Drehzahl skalieren, optional löschen, schreiben und prüfen.</summary>
    private static List<MfmWriteResult> WriteJobs(string port, string drive, List<Job> todo, Options o,
        Action<MfmWriteResult?, int, int, double, string?> progress, Func<bool> cancel,
        Action<int, int, MfmWriter.Phase>? phase = null)
    {
        var results = new List<MfmWriteResult>();
        // The Only filter is applied to jobs here, so WriteTracks and Write are both restricted by
        // it.
        if (o.Only is not null)
            todo = todo.Where(t => o.Only.Contains((t.Cyl, t.Head))).ToList();
        // Hard-sector mode is on if requested or if any remaining job is hard-sectored.
        var gw = new Greaseweazle(port) { ReverseRead = o.Reverse,
                                          HardSectored = o.HardSectors || todo.Any(t => t.Hard) };
        using (gw)
        {
            try
            {
                gw.SelectDrive(drive);
                if (o.Density is "low" or "high") gw.SetPin(2, o.Density == "high");
                gw.SeekTo(0, 0);
                // One revolution is read once before writing to measure the drive's speed.
                double tpr = gw.ReadTrack(1).RevolutionSeconds;
                // Implausible speeds fall back to the first job's nominal revolution time, or 0.2
                // s when there are no jobs.
                if (tpr < 0.1 || tpr > 0.4) tpr = todo.FirstOrDefault()?.TimePerRev ?? 0.2;
                // Cylinder and head −1 mark a drive-level message rather than a track result.
                progress(null, -1, -1, 0, $"Laufwerk: {60 / tpr:0.0} U/min");
                int done = 0;
                foreach (var job in todo)
                {
                    int cyl = job.Cyl, head = job.Head;
                    if (cancel()) break;
                    var (cells, cellSeconds) = job.Encode();
                    // Cells are stretched to the measured speed, e.g. 2 µs at 72 MHz is 144 ticks,
                    // and with a 0.204 s drive against a 0.2 s nominal becomes 146.88 ticks.
                    double cellTicks = cellSeconds * gw.SampleFreq * tpr / job.TimePerRev;
                    // Tail covers 1.1 revolutions minus the encoded cells, at least 16; e.g. 0.2 s
                    // at 72 MHz with 144 ticks gives 110,000 cells, so 100,000 encoded cells get
                    // 10,000 fill cells.
                    var tail = job.Tail(cells, Math.Max(16, (int)(tpr * 1.1 * gw.SampleFreq / cellTicks) - cells.Length));
                    List<int> flux;
                    if (o.Reverse)
                    {
                        // Number of cells that fit one measured revolution, used to reverse
                        // exactly one revolution of cells.
                        int revCells = (int)(tpr * gw.SampleFreq / cellTicks);
                        flux = DriveParams.CellsToFlux(DriveParams.ReverseRevolution(cells.Concat(tail).ToArray(), revCells),
                            cellTicks, o.Precomp, cyl, gw.SampleFreq);
                    }
                    else
                        flux = o.Precomp is not null && o.Precomp.NsFor(cyl) > 0
                            ? DriveParams.CellsToFlux(cells.Concat(tail).ToArray(), cellTicks, o.Precomp, cyl, gw.SampleFreq)
                            : ToFlux(cells, tail, cellTicks);
                    // Flux is built once before the retry loop; every attempt writes the same
                    // flux.
                    var (trk, side) = Phys(o, cyl, head);
                    var bad = new List<int>();
                    int attempts = 0;
                    // Each attempt seeks and writes again; bad holds the verify result of the last
                    // attempt only.
                    for (int attempt = 0; attempt <= o.Retries; attempt++)
                    {
                        attempts++;
                        gw.SeekTo(trk, side);
                        // With Tg43, pin 2 is set high for cylinders below 43 and low from 43 on,
                        // before any erase or write.
                        if (o.Tg43) gw.SetPin(2, cyl < 43);
                        if (o.Erase)
                        {
                            phase?.Invoke(cyl, head, MfmWriter.Phase.Erase);
                            // Standard erase runs for 5 % longer than one measured revolution.
                            if (o.EraseHighFreq) gw.EraseTrackHighFreq(tpr);
                            else gw.EraseTrack(tpr * 1.05);
                        }
                        phase?.Invoke(cyl, head, MfmWriter.Phase.Write);
                        gw.WriteTrack(flux, true, false);
                        // With verify off, the loop ends after one write and the result has an
                        // empty bad list.
                        if (!o.Verify) break;
                        phase?.Invoke(cyl, head, MfmWriter.Phase.Verify);
                        // Two revolutions are read back for verification.
                        bad = job.Bad(gw.ReadTrack(2));
                        if (bad.Count == 0) break;
                    }
                    var wr = new MfmWriteResult(cyl, head, o.Verify, attempts, bad);
                    results.Add(wr); done++;
                    progress(wr, cyl, head, done * 100.0 / todo.Count,
                        $"T{cyl}.{head}: {job.Label} geschrieben"
                        + (!o.Verify ? "" : wr.Ok ? " · geprüft" : " · Prüfung fehlgeschlagen (Sektor " + string.Join(", ", bad) + ")")
                        + (attempts > 1 ? $" · {attempts} Versuche" : ""));
                }
            }
            finally
            {
                try { gw.SeekTo(0, 0); } catch { }
                gw.Release();
            }
        }
        return results;
    }

    /// Füllzellen aus dem Gap-Byte des Layouts, mindestens <paramref name="ncells"/> Zellen; bei MFM
    /// schließt das Taktbit an die letzte Zelle an.
    private static byte[] Gap(IbmLayout l, int ncells, byte lastCell)
    {
        var cells = new List<byte>(ncells + 16);
        // Low bit of the last encoded cell is taken as the previous data bit for the MFM clock
        // rule.
        int prev = lastCell & 1;
        // Whole gap bytes are added, so the result can exceed ncells by up to 15 cells, which the
        // capacity above allows for.
        while (cells.Count < ncells)
            for (int i = 7; i >= 0; i--)
            {
                int bit = (l.GapByte >> i) & 1;
                // Each data bit becomes a clock and a data cell; FM clock is always 1, MFM clock
                // is 1 only between two 0 data bits, e.g. prev 0 and bit 0 give clock 1, prev 1
                // gives clock 0.
                cells.Add((byte)(l.Fm ? 1 : prev == 0 && bit == 0 ? 1 : 0));
                cells.Add((byte)bit);
                prev = bit;
            }
        return cells.ToArray();
    }

    /// Zellen und Füllzellen in Flusswechsel-Abstände (Ticks) umrechnen.
    private static List<int> ToFlux(byte[] cells, byte[] tail, double cellTicks)
    {
        // Cell count over two is only an initial capacity estimate.
        var flux = new List<int>(cells.Length / 2);
        long last = 0;
        int k = 0;
        // Cell index k runs on from cells into tail, so the fill continues the same time line.
        void Add(byte[] bits)
        {
            foreach (var bit in bits)
            {
                k++;
                if (bit != 0)
                {
                    // Positions are rounded from the absolute cell index, so rounding errors do
                    // not accumulate; e.g. 2.4 ticks with 1-cells at k=2 and k=4 gives 5 and 10,
                    // intervals 5 and 5.
                    long at = (long)Math.Round(k * cellTicks);
                    // Leading 0 cells before the first 1 are folded into the first interval.
                    flux.Add((int)(at - last));
                    last = at;
                }
            }
        }
        Add(cells);
        Add(tail);
        return flux;
    }

    /// <summary>
    /// A write job: Encode returns cells and seconds per cell, Tail(cells, n) returns n fill cells,
    /// Bad(flux) returns the sector ids that failed verification, and Hard requests hard-sector
    /// mode.
    /// </summary>
    private sealed record Job(int Cyl, int Head, string Label, double TimePerRev, bool Hard,
        Func<(byte[], double)> Encode, Func<byte[], int, byte[]> Tail,
        Func<FluxTrack, List<int>> Bad);
}
