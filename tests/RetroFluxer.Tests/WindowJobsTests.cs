using System.IO;
using System.IO.Compression;
using RetroFluxer.Services;
using Xunit;

namespace RetroFluxer.Tests;

/// <summary>What the windows hand to their services, called as the windows call them (no window is
/// opened: WPF does not run here).</summary>
public class WindowJobsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rf-win").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private string Put(string relative, byte[] data)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return path;
    }

    // ConvertWindow.AddAsync: Collect on a chosen folder takes the images of its subfolders, each
    // with the folder as the root that the target folder mirrors, and leaves other files.
    [Fact]
    public void ConvertWindowCollectsTheImagesOfAFolder()
    {
        var st = Put("in/games/disk.st", BlankImage.AtariSt("WINDOWS", true));
        Put("in/readme.txt", [1, 2, 3]);

        var found = ImageConverter.Collect([Path.Combine(_dir, "in")]);

        Assert.Equal((st, Path.Combine(_dir, "in")), Assert.Single(found));
    }

    // CollectionWindow: Scan of the collection folders, loose images and images inside archives.
    [Fact]
    public void CollectionWindowScanFindsImagesInFoldersAndArchives()
    {
        Put("coll/Work.adf", BlankImage.Adf("WORK", false, false, false));
        using (var zip = ZipFile.Open(Path.Combine(_dir, "coll", "c64.zip"), ZipArchiveMode.Create))
        using (var s = zip.CreateEntry("games/side1.d64").Open())
            s.Write(BlankImage.D64("SIDE ONE", "01"));
        var c = new ImageCollection();

        // No lists of known images are loaded, so the window asks for no checksums.
        var r = c.Scan([Path.Combine(_dir, "coll")], (_, _, _) => { }, () => false, sums: false);

        Assert.Equal(2, r.New);
        Assert.Empty(r.Unreadable);
        var adf = Assert.Single(c.Images, i => i.Inner == "");
        var d64 = Assert.Single(c.Images, i => i.Inner == "games/side1.d64");
        Assert.Equal(("amiga", "WORK"), (adf.System, adf.DiskName));
        Assert.Equal(("c64", "SIDE ONE"), (d64.System, d64.DiskName));
        Assert.Null(adf.Sums);
    }

    // DiskXrayWindow: Load of an opened or dropped image; every track of the disk in its place.
    [Fact]
    public void DiskXrayWindowLoadsASectorImageAsADisk()
    {
        var path = Put("Work.adf", BlankImage.Adf("WORK", false, false, false));
        double last = 0;

        var d = DiskXray.Load(path, p => last = p);

        Assert.Equal((80, 2, 160), (d.Cyls, d.Sides, d.Count));
        Assert.Equal(XraySource.SectorImage, d.Source);
        Assert.Equal(1760, d.SectorsOk);
        Assert.Equal(d.SectorsTotal, d.SectorsOk);
        Assert.NotNull(d.Get(79, 1));
        Assert.Equal(100, last);
    }

    // LabelWindow.AddAsync: a label from each image, titled by the file or by the disk's name.
    [Fact]
    public void LabelWindowMakesALabelFromAnImage()
    {
        var path = Put("Game_X (1989)(Disk 2)[a].adf", BlankImage.Adf("GAMEX", false, false, false));

        var byFile = DiskLabel.From(path, false);
        var byDisk = DiskLabel.From(path, true);

        Assert.Equal(("Game X (Disk 2)", "GAMEX", "amiga"), (byFile.Title, byFile.Note, byFile.Kind));
        Assert.Equal(("GAMEX", "Game X (Disk 2)"), (byDisk.Title, byDisk.Note));
        Assert.Equal(File.GetLastWriteTime(path).ToString("d", Loc.Culture), byFile.Date);
    }

    // The main window's "Im Emulator testen" (RunEmulator): the emulator for the image, started from
    // the path set for it with the image and the chosen preset; every path holds spaces.
    [Fact]
    public void EmulatorIsStartedWithTheImageAndThePreset()
    {
        if (OperatingSystem.IsWindows()) return;
        var image = Put("My Disks/Game X.adf", []);
        var preset = Put("Win UAE/Configurations/A500 Basic.uae", []);
        // Writes its arguments, one a line, into the folder it is started in.
        var exe = Put("Win UAE/winuae64.exe", "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.tmp && mv args.tmp args.txt\n"u8.ToArray());
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var s = new AppSettings { WinUaePath = exe, WinUaeConfig = preset };

        var emu = Emulators.ForFile(image, "amiga")!;
        var shown = Emulators.Start(Emulators.Resolve(emu, s.EmulatorPath(emu.Id))!, Emulators.Arguments(emu, image, s.WinUaeConfig));

        var args = Path.Combine(_dir, "Win UAE", "args.txt");
        for (int i = 0; i < 100 && !File.Exists(args); i++) Thread.Sleep(100);
        Assert.Equal(["-config=" + preset, "-s", "use_gui=no", "-s", "floppy0=" + image], File.ReadAllLines(args));
        Assert.Equal($"\"{exe}\" \"-config={preset}\" -s use_gui=no -s \"floppy0={image}\"", shown);
    }
}
