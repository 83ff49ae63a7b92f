namespace RetroFluxer.Services;

/// <summary>
/// Rescues missing sectors. Open tracks are read again and again, each time with different head
/// positioning, density or more revolutions. Every good sector found is collected until all are
/// present.
/// </summary>
public sealed class DiskRescue {
    public SectorFormat Format { get; }
    public IReadOnlyDictionary<(int c, int h), SectorTrack> Tracks => _tracks;

    private readonly Dictionary<(int c, int h), SectorTrack> _tracks = new();
    /// <summary>
    /// Tracks in this set are left out of Open. Run takes a track out again as soon as a read
    /// yields a sector from it.
    /// </summary>
    private readonly HashSet<(int c, int h)> _own = new(); // loader's own signature - leave alone

    private DiskRescue(SectorFormat f) { Format = f; }

    public int Missing => _tracks.Values.Sum(t => t.Missing.Count);
    public int Rescued => _tracks.Values.Sum(t => t.Rescued.Count);
    public int Total => _tracks.Values.Sum(t => t.Expected);
    /// <summary>
    /// Indexes every key from Format.Tracks(). From fills the dictionary from the same list, so the
    /// lookup cannot miss.
    /// </summary>
    public List<SectorTrack> Open => Format.Tracks().Select(k => _tracks[k])
        .Where(t => !t.Complete && !_own.Contains((t.Cyl, t.Head))).ToList();

    /// <summary>The complete disk as a sector image.</summary>
    public byte[] Image() { var img = Format.Image(_tracks); return Format.Ext == ".atr" ? AtrImage.Wrap(img, 128) : img; }

    /// <summary>
    /// Builds a rescue object from the flux of a read. It detects the layout and then decodes all
    /// tracks in parallel. Returns null if no layout is recognised.
    /// </summary>
    public static DiskRescue? From(IReadOnlyDictionary<(int c, int h), List<PackedFlux>> flux, XrayDisk? look,
        bool fortyTrack, bool drive525, Func<int, int, FluxTrack> readMissing) {
        // Detection uses the first stored revolution of a track. It calls readMissing only when no
        // flux was captured for that track.
        var layout = SectorFormat.Detect(
            (c, h) => flux.TryGetValue((c, h), out var tr) && tr.Count > 0 ? tr[0].Unpack() : readMissing(c, h),
            fortyTrack, drive525);
        if (layout is null) return null;

        var d = new DiskRescue(layout);
        foreach (var k in layout.Tracks()) d._tracks[k] = layout.NewTrack(k.c, k.h);
        // Decoding runs in parallel.
        Parallel.ForEach(d._tracks.Values, new ParallelOptions
                     { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) },
                 t => {
                     // Flux is keyed by physical cylinder and tracks by logical cylinder, so the
                     // lookup goes through Physical. A track with no captured flux stays empty.
                     if (!flux.TryGetValue((layout.Physical(t.Cyl), t.Head), out var trs)) return;
                     // Stops adding revolutions once the track is complete. record: false is used
                     // for the initial decode from stored flux.
                     foreach (var tr in trs) { if (t.Complete) break; t.Add(tr.Unpack(), record: false); }
                 });

        // A track is formatted but no sector is found, and it has hardly any weak area: it is the
        // loader's own track, so leave it alone.
        if (look is not null)
            foreach (var t in d._tracks.Values.Where(t => t.Found == 0)) {
                // The weak spans are (from, to) pairs. A track counts as the loader's own only if
                // their summed length is below 0.05.
                XrayTrack? x = look.Tracks.FirstOrDefault(p => p.Cyl == layout.Physical(t.Cyl) && p.Head == t.Head);
                if (x is not null && !x.Unformatted && x.SectorsTotal == 0
                    && x.Weak.Sum(w => w.to - w.from) < 0.05)
                    d._own.Add((t.Cyl, t.Head));
            }
        return d;
    }

    /// <summary>
    /// Is the same disk still in the drive? It reads the two complete tracks with the most varied
    /// content again. Both must match what was read before, byte for byte.
    /// </summary>
    public bool SameDisk(IFluxDevice dev) {
        // Ranks complete tracks by the number of distinct byte values and keeps the top two. With
        // no complete track the loop is skipped and the method returns true.
        var candidates = _tracks.Values.Where(t => t.Complete).Select(t => (t, b: t.Bytes()))
            .OrderByDescending(x => x.b.Distinct().Count()).Take(2).ToList();
        foreach (var (t, bytes) in candidates) {
            var aga = Format.NewTrack(t.Cyl, t.Head);
            // Up to three reads of three revolutions each. A track that is still incomplete after
            // that counts as a different disk.
            for (int k = 0; k < 3 && !aga.Complete; k++) {
                dev.SeekTo(Format.Physical(t.Cyl), t.Head);
                aga.Add(dev.ReadTrack(revolutions: 3), record: false);
            }
            if (!aga.Complete || !aga.Bytes().AsSpan().SequenceEqual(bytes)) return false;
        }
        return true;
    }

    /// <summary>
    /// One rescue run: re-read the open tracks, vary the head position, the density line and the
    /// number of revolutions, and fold in everything found. Returns whether the disk (or the single
    /// requested track) is complete.
    /// </summary>
    public bool Run(IFluxDevice dev, bool fortyTrack, bool densityLine, bool? density,
                    (int c, int h)? only, Action<RescueStep> step, Func<bool> cancel) {
        // Round n uses strategy (n - 1) % 6, so the 12 rounds run each of the six strategies
        // twice.
        for (int n = 1; n <= Rounds; n++) {
            // When a single track is requested, only that track is read, and the hopeless filter
            // below does not apply.
            var opens = only is { } ex ? new List<SectorTrack> { _tracks[ex] }.Where(t => !t.Complete).ToList() : Open;
            // From round 5 on, tracks that have yielded no sector at all are dropped.
            opens.RemoveAll(t => only is null && n > HopelessRounds && t.Found == 0); // still no sector after several rounds ⇒ skip
            if (opens.Count == 0) break;
            foreach (var t in opens) {
                if (cancel()) return false;
                int p = Format.Physical(t.Cyl);
                int maxCyl = fortyTrack ? 41 : 82;
                // center is the track's own cylinder. Only the half-track strategy moves it.
                int center = p, r = (n - 1) % 6;
                string how; // only for the log line in the rescue window
                switch (r) {
                    // The positioning seeks all use head 0. The seek to center afterwards selects
                    // the track's real head.
                    case 0:  dev.SeekTo(Math.Max(0, p - 4), 0); how = Loc.Tr("Kopf von außen angefahren"); break;
                    case 1:  dev.SeekTo(Math.Min(maxCyl, p + 4), 0); how = Loc.Tr("Kopf von innen angefahren"); break;
                    case 2:  dev.SeekTo(0, 0); how = Loc.Tr("Kopf neu ausgerichtet (Spur 0)"); break;   // recalibrate
                    case 3:
                        // move the head back and forth over the spot a few times
                        for (int k = 0; k < 3; k++) { dev.SeekTo(Math.Max(0, p - 8), 0); dev.SeekTo(Math.Min(maxCyl, p + 8), 0); }
                        how = Loc.Tr("Kopf über die Stelle bewegt"); break;
                    // The density pin is inverted only for this read and is set back right after
                    // ReadTrack.
                    case 4:  if (densityLine) { dev.SetPin(2, !density.GetValueOrDefault()); how = Loc.Tr("andere Stellung der Dichte-Leitung"); }
                             else { dev.SeekTo(Math.Max(0, p - 1), 0); how = Loc.Tr("mehr Umdrehungen"); }
                             break;
                    // With step 2 this reads the odd half-track: above centre in rounds 1 to 6,
                    // below it in rounds 7 to 12, but always above at cylinder 0. Example: p = 20
                    // reads 21 in round 6 and 19 in round 12.
                    default: if (Format.Step == 2) { center = p + (n > 6 && p > 0 ? -1 : 1); how = Loc.Tr("Kopf neben der Spurmitte"); } // the half track next to the centre
                             else { dev.SeekTo(Math.Min(maxCyl, p + 1), 0); how = Loc.Tr("mehr Umdrehungen"); }
                             break;
                }
                dev.SeekTo(center, t.Head);
                // Strategies 3, 4 and 5 read 8 revolutions and the others read 5.
                var tr = dev.ReadTrack(r is 3 or 4 or 5 ? 8 : 5);
                if (r == 4 && densityLine) dev.SetPin(2, density.GetValueOrDefault());
                var got = t.Add(tr);
                if (got.Count > 0) _own.Remove((t.Cyl, t.Head)); // a record got found ⇒ from now on read it normally
                step(new(n, t, p, got, Missing, how));
            }
        }
        return only is { } ex2 ? _tracks[ex2].Complete : Missing == 0;
    }
    public const int Rounds = 12;
    private const int HopelessRounds = 4;
}
