using RetroFluxer.Services;
using static RetroFluxer.Tests.DeviceJobsTests;

namespace RetroFluxer.Tests;

/// <summary>
/// The device jobs that move flux: the drive-to-drive copy of the copy card, reading to HFE, SCP
/// and ATX and writing those back, and the problem report's capture.
/// </summary>
public class DeviceFluxJobsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fluxjobs").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    static void Write(string port, MfmFormat f, byte[] img, HashSet<(int, int)> only, int step = 1) =>
        MfmWriter.Write(port, "A", f, img, new MfmWriter.Options(Step: step, Only: only), (_, _, _, _, _) => { }, () => false);

    /// <summary>
    /// Each listed track is compared through Track, so pattern bytes of unwritten tracks never
    /// count.
    /// </summary>
    static void AssertTracks(string port, MfmFormat f, byte[] img, HashSet<(int, int)> only, int step = 1, string drive = "A")
    {
        var (back, reads) = MfmDisk.Read(port, drive, f, ReadOptions(step), (_, _, _, _, _) => { }, () => false, only);
        Assert.All(reads, r => Assert.True(r.Complete));
        foreach (var (c, h) in only) Assert.Equal(Track(f, img, c, h), Track(f, back, c, h));
    }

    // The copy card (DirectCopyAsync): each track read, erased, written and verified.
    static MfmWriter.Options CopyOptions(HashSet<(int, int)>? only) => new(Erase: true, EraseHighFreq: true, Only: only);

    [Theory]
    [InlineData(true)]   // drives A and B of one device: reading and writing take turns
    [InlineData(false)]  // two devices: the next track is read while one is written
    public void MfmCopyToAnotherDrive(bool oneDevice)
    {
        using var source = new DeviceStandIn(driveB: oneDevice);
        // In the one-device case this is null; a using declaration accepts null and disposes
        // nothing.
        using var other = oneDevice ? null : new DeviceStandIn();
        var (port, drive) = oneDevice ? (source.Port, "B") : (other!.Port, "A");
        var f = MfmDisk.Get("atarist.720")!;
        var img = Pattern(f.ImageBytes);
        var only = new HashSet<(int, int)> { (0, 0), (0, 1), (1, 0), (1, 1) };
        Write(source.Port, f, img, only);
        var log = new List<string>();
        var done = new List<DriveCopy.Progress>();

        var (reads, writes) = DriveCopy.Mfm(new(source.Port, "A", "auto"), new(port, drive, "auto"), f, ReadOptions(),
            CopyOptions(only), p => { if (p.Step == DriveCopy.Step.Done) lock (done) done.Add(p); }, log.Add, () => false);

        // The first log line tells the two-device mode from the one-device one.
        Assert.Equal(!oneDevice, log[0].Contains("zwei Geräte"));
        Assert.All(reads, r => Assert.True(r.Complete));
        Assert.All(writes, w => Assert.True(w.Ok));
        Assert.Equal(4, done.Count(p => p.Ok));
        AssertTracks(port, f, img, only, drive: drive);
        // The source disk is left as it was.
        AssertTracks(source.Port, f, img, only);
    }

    [Fact]
    public void RawCopyToTheVirtualDrive()
    {
        using var source = new DeviceStandIn();
        var f = MfmDisk.Get("amiga.amigados")!;
        var img = Pattern(f.ImageBytes);
        var only = new HashSet<(int, int)> { (0, 0), (0, 1), (1, 0) };
        Write(source.Port, f, img, only);
        var path = Path.Combine(_dir, "virtual.scp");
        // Cylinders 0–1 on heads 0–1 make four tracks, within 81 cylinders and 2 heads.
        var plan = ScpDisk.Plan("c=0-1:h=0-1", 81, 2);

        var writes = DriveCopy.Raw(new(source.Port, "A", "auto"), new("VIRTUAL", "A", "auto", path), plan, 3,
            CopyOptions(null), false, false, _ => { }, _ => { }, () => false);

        // The unwritten track 1.1 is copied as an empty one.
        Assert.Equal(4, writes.Count);
        // The source holds only three written tracks, so only those three copy as Ok.
        Assert.Equal(3, writes.Count(w => w.Ok));
        using var copy = new VirtualFluxDevice(path);
        var back = new byte[f.ImageBytes];
        foreach (var (c, h) in only)
            Assert.True(MfmDisk.ReadTrack(copy, f, ReadOptions(), c, h, back).Complete);
        foreach (var (c, h) in only) Assert.Equal(Track(f, img, c, h), Track(f, back, c, h));
    }

    [Fact]
    public void CopyFromAnEmptyDriveNamesTheSource()
    {
        using var source = new DeviceStandIn(disk: false);
        // The label names the source in the error, and IsSource tells which side failed.
        var e = Assert.Throws<DriveCopy.DeviceError>(() => DriveCopy.Raw(new(source.Port, "A", "auto", Label: "Quelle A"),
            new("VIRTUAL", "A", "auto", Path.Combine(_dir, "none.scp")), ScpDisk.Plan("c=0:h=0", 81, 2), 3,
            CopyOptions(null), false, false, _ => { }, _ => { }, () => false));
        Assert.True(e.IsSource);
        Assert.Equal("Ist dort eine Diskette eingelegt?", e.Hint);
    }

    // The main window's track-image write (DoWriteAsync): the image loaded by TrackImage, then
    // written by TrackImageWriter.
    static List<MfmWriteResult> WriteBack(string port, string file, MfmWriter.Options o, int maxCyl = 81)
    {
        var tracks = TrackImage.Load(file, null, maxCyl);
        return TrackImageWriter.Write(port, "A", tracks, o, (_, _, _, _, _) => { }, () => false);
    }

    [Fact]
    public void HfeReadAndWrittenBack()
    {
        using var source = new DeviceStandIn();
        using var target = new DeviceStandIn();
        // A 40-track format, double-stepped in the 80-track drive.
        var f = MfmDisk.Get("ibm.160")!;
        var img = Pattern(f.ImageBytes);
        var all = Enumerable.Range(0, 40).Select(c => (c, 0)).ToHashSet();
        // Step 2 double-steps the 40 cylinders of the format in the 80-track drive.
        Write(source.Port, f, img, all, 2);
        var path = Path.Combine(_dir, "disk.hfe");
        var lines = new List<string>();

        HfeDisk.Read(source.Port, "A", f, ReadOptions(2), path, (_, _, _, line) => { if (line != null) lines.Add(line); }, () => false);
        var only = new HashSet<(int, int)> { (0, 0), (39, 0) };
        // Step 2 again, so image cylinder 39 lands where it was read. A maxCyl of 41 lets the
        // whole 40-cylinder image load.
        var written = WriteBack(target.Port, path, new MfmWriter.Options(Step: 2, Only: only), 41);

        // One line per track with all 8 sectors, 40 in total.
        Assert.Equal(40, lines.Count(l => l.Contains(" 8/8 ")));
        Assert.All(written, w => Assert.True(w.Ok));
        AssertTracks(target.Port, f, img, only, 2);
    }

    [Fact]
    public void HfeReadCancelledWritesNoFile()
    {
        using var source = new DeviceStandIn();
        var path = Path.Combine(_dir, "cancelled.hfe");
        // Cancelled from the start, so nothing is read and no file appears.
        HfeDisk.Read(source.Port, "A", MfmDisk.Get("ibm.160")!, ReadOptions(2), path, (_, _, _, _) => { }, () => true);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void ScpReadAndWrittenBack()
    {
        using var source = new DeviceStandIn();
        using var target = new DeviceStandIn();
        var f = MfmDisk.Get("ibm.720")!;
        var img = Pattern(f.ImageBytes);
        var only = new HashSet<(int, int)> { (0, 0), (0, 1), (1, 0), (1, 1) };
        Write(source.Port, f, img, only);
        var path = Path.Combine(_dir, "disk.scp");

        ScpDisk.Read(source.Port, "A", ScpDisk.Plan("c=0-1:h=0-1", 81, 2), 3, "auto", path, (_, _, _) => { }, () => false);
        var written = WriteBack(target.Port, path, new MfmWriter.Options());

        Assert.Equal(4, written.Count);
        Assert.All(written, w => Assert.True(w.Ok));
        AssertTracks(target.Port, f, img, only);
    }

    [Fact]
    public void ScpReadOfNoTrackIsRefused()
    {
        using var source = new DeviceStandIn();
        var path = Path.Combine(_dir, "none.scp");
        var e = Assert.Throws<InvalidOperationException>(() =>
            ScpDisk.Read(source.Port, "A", ScpDisk.Plan("c=0:h=0", 81, 2), 3, "auto", path, (_, _, _) => { }, () => true));
        Assert.Equal("Keine Spur gelesen.", e.Message);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void AtxReadAndWrittenBack()
    {
        using var source = new DeviceStandIn();
        using var target = new DeviceStandIn();
        var def = DiskDefs.Get("atari.90")!;
        var img = Pattern(DefDisk.ImageBytes(def));
        var o = new DefDisk.Options(Step: 2, Only: new HashSet<(int, int)> { (0, 0), (1, 0), (2, 0) });
        DefDisk.Write(source.Port, "A", def, img, o, (_, _, _, _, _) => { }, () => false);
        var path = Path.Combine(_dir, "disk.atx");

        // RunNativeAtxReadAsync: the chosen cylinders, at least three revolutions.
        var disk = AtxImage.ReadDisk(source.Port, "A", false, def.Cyls, 2, 3, "auto", (_, _, _, _) => { }, () => false, new HashSet<int> { 0, 1, 2 });
        File.WriteAllBytes(path, AtxImage.Build(disk));
        var written = WriteBack(target.Port, path, new MfmWriter.Options(Step: 2), 41);
        var (back, reads) = DefDisk.Read(target.Port, "A", def, o, (_, _, _, _, _) => { }, () => false);

        // One copy of each sector, where the track has it (no phantom from the next turn).
        Assert.All(disk.Tracks.Values, t => Assert.True(AtxImage.Describe(t, 18).clean));
        Assert.Equal(3, written.Count(w => w.Ok));
        Assert.All(reads, r => Assert.True(r.Complete));
        // Only the first three tracks were written and read: 3 × 18 sectors × 128 bytes = 6,912
        // bytes compared.
        Assert.Equal(img.AsSpan(0, 3 * 18 * 128).ToArray(), back.AsSpan(0, 3 * 18 * 128).ToArray());
    }

    [Fact]
    public void ProblemReportRecordsTheChosenTracks()
    {
        using var standIn = new DeviceStandIn();
        var f = MfmDisk.Get("ibm.720")!;
        Write(standIn.Port, f, Pattern(f.ImageBytes), new HashSet<(int, int)> { (0, 0), (0, 1) });
        var scp = Path.Combine(_dir, "report.scp");

        List<string> info;
        using (IFluxDevice dev = new Greaseweazle(standIn.Port))
            info = ProblemReport.Record(dev, "A", "auto", [(0, 0), (0, 1)], scp, (_, _) => { }, () => false);

        Assert.Equal("Indexsignal: ja", info[0]);
        // The capture holds both sides as the drive gave them.
        var capture = new VirtualFluxDevice(scp);
        var back = new byte[f.ImageBytes];
        Assert.True(MfmDisk.ReadTrack(capture, f, ReadOptions(), 0, 0, back).Complete);
        Assert.True(MfmDisk.ReadTrack(capture, f, ReadOptions(), 0, 1, back).Complete);
    }

    [Fact]
    public void ProblemReportOfAnEmptyDriveSavesNoFlux()
    {
        using var standIn = new DeviceStandIn(disk: false);
        var scp = Path.Combine(_dir, "empty.scp");
        List<string> info;
        using (IFluxDevice dev = new Greaseweazle(standIn.Port))
            info = ProblemReport.Record(dev, "A", "auto", [(0, 0)], scp, (_, _) => { }, () => false);
        // Without an index no revolution can be cut out, so there is no flux to save and no file.
        Assert.Equal(["Indexsignal: nein", "T0.0: ohne Indexsignal keine Umdrehung erkennbar"], info);
        Assert.False(File.Exists(scp));
    }
}
