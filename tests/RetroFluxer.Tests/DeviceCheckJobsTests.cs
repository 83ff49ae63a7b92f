using RetroFluxer.Services;
using static RetroFluxer.Tests.DeviceJobsTests;

namespace RetroFluxer.Tests;

/// <summary>
/// The checking jobs of the tool windows and the main window against the flux device stand-in:
/// drive check, format check, surface test, rescue of weak tracks, protection check and the
/// series with disks changed in the drive.
/// </summary>
public class DeviceCheckJobsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and disposes it afterwards, so every test gets its
    /// own folder and leaves nothing behind.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("checkjobs").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static readonly MfmFormat Amiga = MfmDisk.Get("amiga.amigados")!;

    /// <summary>
    /// Writes only the listed tracks and ignores progress. It is never cancelled, and it verifies
    /// unless told otherwise.
    /// </summary>
    static void Write(string port, MfmFormat f, byte[] img, IEnumerable<(int, int)> only, bool verify = true) =>
        MfmWriter.Write(port, "A", f, img, new MfmWriter.Options(Verify: verify, Only: only.ToHashSet()), (_, _, _, _, _) => { }, () => false);

    /// <summary>
    /// BothSides(0, 34) gives (0,0), (0,1), (34,0), (34,1).
    /// </summary>
    static IEnumerable<(int, int)> BothSides(params int[] cyls) => cyls.SelectMany(c => new[] { (c, 0), (c, 1) });

    [Fact]
    public void DriveCheckRatesTheDriveGood()
    {
        using var standIn = new DeviceStandIn();
        // The three measuring tracks: outer, middle and inner.
        Write(standIn.Port, Amiga, Pattern(Amiga.ImageBytes), BothSides(0, 34, 68));

        DriveCheckResult r;
        using (IFluxDevice dev = new Greaseweazle(standIn.Port))
            r = DriveCheck.Run(dev, "A", false, false, "auto", (_, _) => { }, () => false);
        var (level, headline, _) = DriveCheck.Advice([r]);

        Assert.Equal("AmigaDOS", r.Disk);
        Assert.Equal(CheckLevel.Good, r.Line("speed")!.Level);
        Assert.Equal("6 von 6 Anfahrten getroffen", r.Line("seek")!.Value);
        Assert.Equal(6, r.Print.Count);
        Assert.Equal((CheckLevel.Good, "Laufwerk in Ordnung"), (level, headline));
    }

    [Fact]
    public void DriveCheckWithoutDiskFailsAndLeavesNoAdvice()
    {
        // With no disk there is no index signal, so Run throws. Advice of an empty list still
        // gives a headline.
        using var standIn = new DeviceStandIn(disk: false);
        using (IFluxDevice dev = new Greaseweazle(standIn.Port))
            Assert.StartsWith("Kein Indexsignal", Assert.Throws<GreaseweazleException>(() =>
                DriveCheck.Run(dev, "A", false, false, "auto", (_, _) => { }, () => false)).Message);
        Assert.Equal("Noch keine Messung", DriveCheck.Advice([]).Headline);
    }

    [Fact]
    public void FormatCheckWaitsForTheDiskAndNamesItsFormat()
    {
        using var standIn = new DeviceStandIn(disk: false);
        var disk = Path.Combine(_dir, "format.scp");
        standIn.Insert(disk);
        // Boot track, the middle track that the quick probe reads, and the root block.
        Write(standIn.Port, Amiga, BlankImage.Adf("FORMAT", true, false, false), [(0, 0), (0, 1), (34, 0), (34, 1), (40, 0)]);
        // The drive is empty again when the check starts, so it must report WaitInsert before it
        // can detect anything.
        standIn.Eject();

        var phases = new List<FormatCheck.Phase>();
        var results = new List<FormatResult>();
        // Set by the handler at the second WaitInsert; Run polls it and ends there, which closes
        // the phase list below.
        bool stop = false;
        using (IFluxDevice dev = new Greaseweazle(standIn.Port))
        {
            var run = new FormatCheck(dev, new ProbeDrive("A", false, false, "auto"));
            run.PhaseChanged += p =>
            {
                phases.Add(p);
                // The user puts the disk in, takes it out after the check, and closes the window.
                if (p == FormatCheck.Phase.WaitInsert) { if (results.Count == 0) standIn.Insert(disk); else stop = true; }
                if (p == FormatCheck.Phase.WaitRemove) standIn.Eject();
            };
            run.Done += results.Add;
            run.Run(() => stop);
        }

        Assert.Equal([FormatCheck.Phase.WaitInsert, FormatCheck.Phase.Detect, FormatCheck.Phase.WaitRemove, FormatCheck.Phase.WaitInsert], phases);
        var r = Assert.Single(results);
        Assert.Equal((FormatVerdict.Known, "Amiga", "FFS", "FORMAT"), (r.Verdict, r.System, r.FileSystem, r.Name));
        Assert.Equal(r.Total, r.Found);
    }

    [Fact]
    public void FormatCheckNowOfAnEmptyDriveIsNotReadable()
    {
        using var standIn = new DeviceStandIn(disk: false);
        using IFluxDevice dev = new Greaseweazle(standIn.Port);
        // Check can return null, but an empty drive must still give a result that says why it
        // failed.
        var r = new FormatCheck(dev, new ProbeDrive("A", false, false, "auto")).Check(() => false)!;
        Assert.Equal(FormatVerdict.Failed, r.Verdict);
        Assert.StartsWith("Kein Indexsignal", r.Note);
    }

    [Fact]
    public void SurfaceTestOfAC64DiskFindsItSuitable()
    {
        using var standIn = new DeviceStandIn();
        var seen = new List<DiskTestTrack>();
        // The callback may pass a null track, so only real tracks are collected. They must match
        // the result list in order.
        var res = DiskTest.Run(standIn.Port, "A", "c64", false, "auto", false, (t, _, _, _) => { if (t != null) seen.Add(t); }, () => false);

        Assert.Equal(35, res.Count);
        Assert.Equal(res, seen);
        Assert.All(res, t => Assert.Equal(TrackState.Good, t.State));
        Assert.Equal(0, DiskTest.Verdict(res).Level);
    }

    [Fact]
    public void SurfaceTestCancelledHasNoTracks()
    {
        using var standIn = new DeviceStandIn();
        // The cancel check is true from the start, so the run returns an empty list and does not
        // throw.
        Assert.Empty(DiskTest.Run(standIn.Port, "A", "amiga", false, "auto", false, (_, _, _, _) => { }, () => true));
    }

    /// <summary>A read with a dropout in each turn: around a third into the revolution every two
    /// flux intervals become one, as where the coating is worn.</summary>
    static FluxTrack Weak(FluxTrack t)
    {
        var flux = new List<int>();
        // Without a second index the turn is taken as 14,400,000 ticks. Then the merge window runs
        // from 4,320,000 (0.30 × turn) to 4,752,000 (0.33 × turn) ticks after the index.
        long at = 0, turn = t.Index.Count > 1 ? t.Index[1] : 14_400_000;
        for (int i = 0; i < t.Flux.Count; i++)
        {
            at += t.Flux[i];
            // The position is taken as a fraction of one turn after the first index. Flux before
            // that index gives a negative remainder in C#, so it never lands in the window.
            double p = (at - t.Index[0]) % turn / (double)turn;
            // ++i takes the next interval into the sum, and `at` moves past it so later positions
            // stay right. The i + 1 guard keeps the last interval from reading past the end.
            if (p is > 0.30 and < 0.33 && i + 1 < t.Flux.Count) { flux.Add(t.Flux[i] + t.Flux[++i]); at += t.Flux[i]; }
            else flux.Add(t.Flux[i]);
        }
        // Index stays as it was and merged intervals keep their sum, so each turn keeps its length
        // and only the bit cells change.
        return new FluxTrack { Flux = flux, Index = t.Index, SampleFreq = t.SampleFreq };
    }

    [Fact]
    public void RescueReadsTheWeakTrackAgain()
    {
        using var standIn = new DeviceStandIn();
        var img = Pattern(Amiga.ImageBytes);
        var probes = BothSides(SectorFormat.ProbeCyls80).ToList();
        Write(standIn.Port, Amiga, img, probes);

        using IFluxDevice dev = new Greaseweazle(standIn.Port);
        dev.SelectDrive("A");
        // The X-ray's reads of the disk, one of them with a dropout.
        var flux = new Dictionary<(int Cyl, int Head), List<PackedFlux>>();
        foreach (var (c, h) in probes)
        {
            dev.SeekTo(c, h);
            var t = dev.ReadTrack(3);
            // Only (10, 0) gets the dropout, so it is the one track that Run is told to rescue
            // below.
            flux[(c, h)] = [new PackedFlux((c, h) == (10, 0) ? Weak(t) : t)];
        }
        var r = DiskRescue.From(flux, null, false, false, (_, _) => null!)!;
        var weak = r.Tracks[(10, 0)];
        Assert.NotEmpty(weak.Missing);

        var steps = new List<RescueStep>();
        // Run repairs tracks of this disk only, so the device must still hold the disk the reads
        // came from.
        Assert.True(r.SameDisk(dev));
        Assert.True(r.Run(dev, false, false, null, (10, 0), steps.Add, () => false));

        Assert.Equal("amiga.amigados", r.Format.Id);
        Assert.True(weak.Complete);
        // Each rescued sector is reported in exactly one step.
        Assert.Equal(weak.Rescued.Count, steps.Sum(s => s.New.Count));
        Assert.Equal(Track(Amiga, img, 10, 0), Track(Amiga, r.Image(), 10, 0));
    }

    [Fact]
    public void RescueOfAnUnformattedDiskFindsNoFormat()
    {
        using var standIn = new DeviceStandIn();
        using IFluxDevice dev = new Greaseweazle(standIn.Port);
        dev.SelectDrive("A");
        // No reads are given, so From must read through the callback. An unwritten disk yields no
        // format and so null.
        Assert.Null(DiskRescue.From(new Dictionary<(int Cyl, int Head), List<PackedFlux>>(), null, false, false,
            (c, h) => { dev.SeekTo(c, h); return dev.ReadTrack(3); }));
    }

    [Fact]
    public void ProtectionCheckFindsDataOnAnExtraTrack()
    {
        using var standIn = new DeviceStandIn();
        var g = G64.Parse(D64Gcr.ToG64(BlankImage.D64("PROT", "P1")))!;
        // Track 36 (half track 70) carries a copy of track 35.
        g.RawTracks[70] = g.RawTracks[68];
        C64Disk.Write(standIn.Port, "A", false, g, null, CopyProtections.None, false, _ => { }, () => false);

        // Auto protection handling is needed for the extra track to be read back at all.
        var res = C64Disk.Read(standIn.Port, "A", false, CopyProtections.Auto, _ => { }, () => false);
        var report = ProtectionCheck.FromC64(G64.Parse(res.G64)!, res);

        Assert.Equal(1, report.Level);
        Assert.Contains("Daten auf Zusatzspur(en) 36", report.Features);
        Assert.Contains(report.Tracks, t => t.Item1 == "Spur 36");
        // The copy wizard advises the raw copy for it.
        Assert.True(CopyAdvisor.Advise("c64", report).Raw);
    }

    [Fact]
    public void SeriesBackupSkipsTheBlankDiskAndSavesTheNext()
    {
        using var standIn = new DeviceStandIn(disk: false);
        // A single-sided 40-track PC disk for a 40-track drive.
        var f = MfmDisk.Get("ibm.180")!;
        var img = Pattern(f.ImageBytes);
        var written = Path.Combine(_dir, "written.scp");
        standIn.Insert(written);
        Write(standIn.Port, f, img, Enumerable.Range(0, 40).Select(c => (c, 0)), verify: false);
        standIn.Eject();
        // Taken in order: the blank disk first, then the written one. Once the queue is empty the
        // next WaitInsert stops the run.
        var disks = new Queue<string>([Path.Combine(_dir, "blank.scp"), written]);
        var folder = Path.Combine(_dir, "series");
        var results = new List<SeriesResult>();
        bool stop = false;

        using (IFluxDevice dev = new Greaseweazle(standIn.Port))
        {
            var run = new SeriesBackup(dev, new SeriesOptions { Port = standIn.Port, Drive = "A", FortyTrack = true, Drive525 = true,
                Folder = folder, Prefix = "Serie ", Retries = 3, Scp = SeriesScp.Needed });
            run.PhaseChanged += (p, _) =>
            {
                if (p == SeriesBackup.Phase.WaitInsert) { if (disks.TryDequeue(out var d)) standIn.Insert(d); else stop = true; }
                if (p == SeriesBackup.Phase.WaitRemove) standIn.Eject();
            };
            run.Done += results.Add;
            run.Run(() => stop);
        }

        Assert.Equal([SeriesVerdict.Empty, SeriesVerdict.Good], results.Select(r => r.Verdict));
        Assert.Empty(results[0].Files);
        // The blank disk gave no file, so the next one keeps its number.
        Assert.Equal([1, 1], results.Select(r => r.Number));
        var file = Assert.Single(results[1].Files);
        Assert.Equal("Serie 001.img", Path.GetFileName(file));
        Assert.Equal(img, File.ReadAllBytes(file));
    }

    [Fact]
    public void DiskSeriesFormatsEachDiskPutIn()
    {
        using var standIn = new DeviceStandIn(disk: false);
        var f = MfmDisk.Get("ibm.720")!;
        var blank = BlankImage.PcFat("LEER", 720);
        var disks = new Queue<string>([Path.Combine(_dir, "one.scp"), Path.Combine(_dir, "two.scp")]);
        var phases = new List<DiskSeries.Phase>();
        int formatted = 0;
        bool stop = false;

        // The main window's series (RunSeriesAsync): each disk put in is formatted, then the next one is asked for.
        var series = new DiskSeries(() => new Greaseweazle(standIn.Port), "A");
        // Removed fires after each eject and puts in the next disk, or stops the series when none
        // is left.
        series.Removed += () => { if (disks.TryDequeue(out var d)) standIn.Insert(d); else stop = true; };
        standIn.Insert(disks.Dequeue());
        series.RunAsync(p => { phases.Add(p); if (p == DiskSeries.Phase.WaitRemove) standIn.Eject(); },
            () => Task.Run(() => { Write(standIn.Port, f, blank, [(0, 0)]); formatted++; }), () => stop).GetAwaiter().GetResult();

        Assert.Equal(2, formatted);
        Assert.Equal([DiskSeries.Phase.WaitInsert, DiskSeries.Phase.Work, DiskSeries.Phase.WaitRemove, DiskSeries.Phase.Work, DiskSeries.Phase.WaitRemove], phases);
        foreach (var disk in new[] { "one.scp", "two.scp" })
        {
            var back = new byte[f.ImageBytes];
            Assert.True(MfmDisk.ReadTrack(new VirtualFluxDevice(Path.Combine(_dir, disk)), f, ReadOptions(), 0, 0, back).Complete);
            Assert.Equal(Track(f, blank, 0, 0), Track(f, back, 0, 0));
        }
    }

    [Fact]
    public void DiskSeriesRefusesADeviceWithoutDiskSensor()
    {
        // VirtualFluxDevice reports no disk change, so RunAsync throws before any work starts.
        var series = new DiskSeries(() => new VirtualFluxDevice(Path.Combine(_dir, "v.scp")), "A");
        var e = Assert.Throws<InvalidOperationException>(() =>
            series.RunAsync(_ => { }, () => Task.CompletedTask, () => false).GetAwaiter().GetResult());
        Assert.Equal("Dieses Gerät meldet keinen Diskettenwechsel.", e.Message);
    }
}
