using RetroFluxer.Services;

namespace RetroFluxer.Tests;

/// <summary>
/// The disk jobs of the main window, each through the program's own services against the flux
/// device stand-in: whole disks read and written, erase, the boot block.
/// </summary>
public class DeviceJobsTests
{
    /// <summary>The read options of the main window outside expert mode (NativeOptions).</summary>
    internal static MfmDisk.Options ReadOptions(int step = 1) => new(2, 3, 0, step, false, 0, 0, "auto", 0.05, 0.6, 0, false, false);

    /// <summary>
    /// The fixed seed gives the same bytes on every run for the same length, so an image that was
    /// written and one built again for comparison agree.
    /// </summary>
    internal static byte[] Pattern(int length, int seed = 7)
    {
        var img = new byte[length];
        new Random(seed).NextBytes(img);
        return img;
    }

    /// <summary>
    /// Only the selected tracks are written, so the rest of a read-back image says nothing and
    /// images are compared one track at a time.
    /// </summary>
    internal static byte[] Track(MfmFormat f, byte[] img, int cyl, int head) =>
        img.AsSpan(MfmDisk.ImageOffset(f, cyl, head), f.TrackBytes).ToArray();

    [Theory]
    [InlineData("ibm.1440")]
    [InlineData("atarist.880")]
    [InlineData("amiga.amigados")]
    public void MfmDiskWrittenReadsBack(string id)
    {
        using var standIn = new DeviceStandIn();
        var f = MfmDisk.Get(id)!;
        var img = Pattern(f.ImageBytes);
        // The main window's track selection: the first and the last cylinder.
        var only = new HashSet<(int, int)> { (0, 0), (0, 1), (79, 0), (79, 1) };
        var lines = new List<string>();

        // The cancel callback always answers false, so the job never stops early.
        var written = MfmWriter.Write(standIn.Port, "A", f, img, new MfmWriter.Options(Only: only),
            (_, _, _, _, line) => lines.Add(line), () => false);
        var (back, reads) = MfmDisk.Read(standIn.Port, "A", f, ReadOptions(), (_, _, _, _, _) => { }, () => false, only);

        // Four results are expected, one for each entry of the selection.
        Assert.Equal(4, written.Count(w => w.Ok));
        Assert.StartsWith("Laufwerk: 300", lines[0]);
        Assert.All(reads, r => Assert.True(r.Complete));
        // The read returns an image of full size even when it reads only some tracks.
        Assert.Equal(f.ImageBytes, back.Length);
        foreach (var (c, h) in only) Assert.Equal(Track(f, img, c, h), Track(f, back, c, h));
    }

    [Fact]
    public void MfmReadOfAnEmptyDriveFailsAndAWrongImageSizeIsRefused()
    {
        // Without a disk the read throws a GreaseweazleException rather than returning empty
        // tracks.
        using var standIn = new DeviceStandIn(disk: false);
        var f = MfmDisk.Get("ibm.720")!;
        var e = Assert.Throws<GreaseweazleException>(() =>
            MfmDisk.Read(standIn.Port, "A", f, ReadOptions(), (_, _, _, _, _) => { }, () => false, new HashSet<(int, int)> { (0, 0) }));
        Assert.StartsWith("Kein Indexsignal", e.Message);
        // An image of another format is refused before the drive is touched.
        Assert.Throws<InvalidOperationException>(() => MfmWriter.Write(standIn.Port, "A", f, new byte[1000],
            new MfmWriter.Options(), (_, _, _, _, _) => { }, () => false));
    }

    [Fact]
    public void C64DiskWrittenReadsBack()
    {
        using var standIn = new DeviceStandIn();
        var d64 = BlankImage.D64("JOBS", "J1");
        // 17 tracks of 21 sectors of 256 bytes are 91392 bytes. The fill stops before track 18, so
        // the directory that BlankImage made stays as it is. Adding i / 256 makes each sector
        // differ from the one before.
        for (int i = 0; i < 91392; i++) d64[i] = (byte)(i * 7 + i / 256);   // tracks 1-17
        var g = G64.Parse(D64Gcr.ToG64(d64))!;

        // The issues go into the failure message of the assertion below.
        var (ok, issues) = C64Disk.Write(standIn.Port, "A", false, g, null, CopyProtections.None, true, _ => { }, () => false);
        var res = C64Disk.Read(standIn.Port, "A", false, CopyProtections.None, _ => { }, () => false);

        Assert.True(ok, string.Join("; ", issues));
        Assert.False(res.Cancelled);
        // The whole image is compared, so an extra track or a missing one fails as well.
        Assert.Equal(d64, G64.Parse(res.G64)!.ToD64(out int missing));
        Assert.Equal(0, missing);
    }

    [Fact]
    public void C64ReadCancelledAfterTheFirstTrackKeepsIt()
    {
        using var standIn = new DeviceStandIn();
        int asked = 0;
        // The callback answers false the first time and true after that, so the read stops once
        // the first track is done.
        var res = C64Disk.Read(standIn.Port, "A", false, CopyProtections.None with { StartTrack = 17, EndTrack = 20 },
            _ => { }, () => asked++ > 0, "low");
        Assert.True(res.Cancelled);
        // Only track 17 is left, and it is kept under key 32.
        Assert.Equal([32], res.Tracks.Keys);
    }

    [Fact]
    public void DiskDefsDiskWrittenReadsBack()
    {
        using var standIn = new DeviceStandIn();
        var def = DiskDefs.Get("atari.90")!;
        var img = Pattern(DefDisk.ImageBytes(def));
        // A 40-track format in an 80-track drive is double-stepped (NativeOptions).
        var o = new DefDisk.Options(Step: 2, Only: new HashSet<(int, int)> { (0, 0), (1, 0), (39, 0) });

        var written = DefDisk.Write(standIn.Port, "A", def, img, o, (_, _, _, _, _) => { }, () => false);
        var (back, reads) = DefDisk.Read(standIn.Port, "A", def, o, (_, _, _, _, _) => { }, () => false);

        Assert.Equal(3, written.Count(w => w.Ok));
        Assert.All(reads, r => Assert.True(r.Complete));
        // PlanAll gives each track's offset and length in the image, and only the tracks in the
        // selection are compared.
        foreach (var p in DefDisk.PlanAll(def).Where(p => o.Only!.Contains((p.Cyl, p.Head))))
            Assert.Equal(img.AsSpan(p.Offset, p.Bytes).ToArray(), back.AsSpan(p.Offset, p.Bytes).ToArray());
    }

    [Fact]
    public void DiskDefsWriteOfAShortImageIsRefused()
    {
        var def = DiskDefs.Get("atari.90")!;
        // No device answers at this port, so the refusal has to come before the port is opened.
        // The atari.90 image is 92160 bytes, and 100 bytes does not match.
        var e = Assert.Throws<InvalidOperationException>(() => DefDisk.Write("/dev/null", "A", def, new byte[100],
            new DefDisk.Options(), (_, _, _, _, _) => { }, () => false));
        Assert.Contains("passt nicht", e.Message);
    }

    // The main window's erase job (MainWindow.NativeEraseJob.Run) through the Greaseweazle calls it makes: the
    // revolution timed at track 0, then the high-frequency erase (expert mode) or the normal one.
    [Fact]
    public void ErasedTracksHaveNoSectorsLeft()
    {
        using var standIn = new DeviceStandIn();
        var f = MfmDisk.Get("ibm.720")!;
        var only = new HashSet<(int, int)> { (0, 0), (1, 0) };
        // Verify is off, and the erase below checks the result instead.
        MfmWriter.Write(standIn.Port, "A", f, Pattern(f.ImageBytes), new MfmWriter.Options(Verify: false, Only: only),
            (_, _, _, _, _) => { }, () => false);

        using (var dev = new Greaseweazle(standIn.Port))
        {
            dev.SelectDrive("A");
            dev.SeekTo(0, 0);
            // Measuring the turn gives the erase length for both tracks.
            double rev = dev.ReadTrack(1).RevolutionSeconds;
            dev.EraseTrackHighFreq(rev);
            dev.SeekTo(1, 0);
            // The erase runs 5% past one measured turn, so a 0.2 s turn becomes 0.21 s.
            dev.EraseTrack(rev * 1.05);
        }
        // No retries are made, because an erased track is expected to give no sector.
        var (_, erased) = MfmDisk.Read(standIn.Port, "A", f, ReadOptions() with { Retries = 0 }, (_, _, _, _, _) => { }, () => false, only);
        Assert.All(erased, r => Assert.Equal(0, r.Found));
    }

    [Fact]
    public void SeekBeyondCylinder127IsRefused()
    {
        using var standIn = new DeviceStandIn(disk: false);
        using var gw = new Greaseweazle(standIn.Port);
        // Cylinder 127 is the highest the seek accepts.
        Assert.Throws<GreaseweazleException>(() => gw.SeekTo(128));
    }

    // MainWindow.Boot: the boot area read through one connection, written through the next.
    static BootDisk ReadBoot(string port)
    {
        // The connection is closed on return, so the next helper can open the port again.
        using var dev = new Greaseweazle(port);
        dev.SelectDrive("A");
        return BootDisk.Read(dev, true, () => false);
    }

    static List<(int, int)> WriteBoot(string port, BootDisk disk, string what)
    {
        using var dev = new Greaseweazle(port);
        dev.SelectDrive("A");
        return disk.Write(dev, what, null!, () => false);
    }

    [Fact]
    public void AmigaBootBlockRepairedWrittenAndCleared()
    {
        using var standIn = new DeviceStandIn();
        var f = MfmDisk.Get("amiga.amigados")!;
        var adf = BlankImage.Adf("Boot", false, false, false);
        // Start code of its own, as a boot-block virus brings it.
        BlankImage.InstallAmigaBoot(adf, Pattern(1024));
        // The boot track and the root block's track.
        var only = new HashSet<(int, int)> { (0, 0), (40, 0) };
        // Only the boot track and the root block's track are written.
        MfmWriter.Write(standIn.Port, "A", f, adf, new MfmWriter.Options(Only: only), (_, _, _, _, _) => { }, () => false);

        // MainWindow.Virus: the scan classifies the boot block, the repair writes the standard one.
        var disk = ReadBoot(standIn.Port);
        Assert.True(disk.HasFileSystem);
        Assert.Equal(BootDisk.Kind.Custom, disk.Current);
        // The repair writes back the boot track only.
        Assert.Equal([(0, 0)], WriteBoot(standIn.Port, disk, "std"));
        var (back, _) = MfmDisk.Read(standIn.Port, "A", f, ReadOptions(), (_, _, _, _, _) => { }, () => false, only);
        // With null the local image gets the standard boot block, which is what the repair should
        // have written.
        BlankImage.InstallAmigaBoot(adf, null);
        foreach (var (c, h) in only) Assert.Equal(Track(f, adf, c, h), Track(f, back, c, h));

        // MainWindow.Boot: the boot-block buttons.
        disk = ReadBoot(standIn.Port);
        Assert.Equal(BootDisk.Kind.Standard, disk.Current);
        Assert.Equal([(0, 0)], WriteBoot(standIn.Port, disk, "rf"));

        disk = ReadBoot(standIn.Port);
        Assert.Equal(BootDisk.Kind.RetroFluxer, disk.Current);
        Assert.Equal([(0, 0)], WriteBoot(standIn.Port, disk, "none"));
        // The value "none" clears the boot block.
        Assert.Equal(BootDisk.Kind.None, ReadBoot(standIn.Port).Current);
    }

    [Fact]
    public void BootBlockOfADiskWithoutFileSystemIsNotWritten()
    {
        using var standIn = new DeviceStandIn();
        var f = MfmDisk.Get("amiga.amigados")!;
        // A boot track without a root block: a game with its own loader.
        MfmWriter.Write(standIn.Port, "A", f, Pattern(f.ImageBytes), new MfmWriter.Options(Only: new HashSet<(int, int)> { (0, 0) }),
            (_, _, _, _, _) => { }, () => false);

        // Random bytes on track 0 and nothing on cylinder 40 leave the disk with no root block.
        var disk = ReadBoot(standIn.Port);
        Assert.False(disk.HasFileSystem);
        var e = Assert.Throws<InvalidDataException>(() => WriteBoot(standIn.Port, disk, "rf"));
        Assert.Equal(BootDisk.NoFileSystem, e.Message);
    }
}
