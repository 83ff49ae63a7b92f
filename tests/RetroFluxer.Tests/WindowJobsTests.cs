using System.IO;
using System.IO.Compression;
using RetroFluxer.Services;
using Xunit;

namespace RetroFluxer.Tests;

/// <summary>What the windows hand to their services, called as the windows call them (no window is
/// opened: WPF does not run here). Not run beside other tests: the protection database is one file
/// next to the program.</summary>
[CollectionDefinition(nameof(WindowJobsTests), DisableParallelization = true)]
public class WindowJobsCollection { }

[Collection(nameof(WindowJobsTests))]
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

    // ConvertWindow: Collect on the chosen folder, then Convert each file into the target folder
    // with the subfolders below the collected root mirrored (ConvertWindow.FolderFor).
    [Fact]
    public void ConvertWindowConvertsWhatItCollectsIntoTheMirroredFolder()
    {
        var st = BlankImage.AtariSt("WINDOWS", true);
        Put("in/games/disk.st", st);
        Put("in/readme.txt", [1, 2, 3]);
        var found = ImageConverter.Collect([Path.Combine(_dir, "in")]);
        var (file, root) = Assert.Single(found);
        var to = Path.Combine(_dir, "out", Path.GetRelativePath(root, Path.GetDirectoryName(file)!));

        var r = ImageConverter.Convert(file, ConvTarget.Msa, to, false);

        Assert.Equal(Path.Combine(_dir, "in"), root);
        Assert.Equal(ConvState.Ok, r.State);
        Assert.Equal(Path.Combine(_dir, "out", "games", "disk.msa"), r.File);
        Assert.Equal(st, MsaImage.ToSt(File.ReadAllBytes(r.File)));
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

    // ProtectionDbWindow: the database as ProtectionDb.Load gives it, the entry to preselect found
    // by its id or by its title as the database compares titles.
    [Fact]
    public void ProtectionDbWindowFindsTheEntryByIdOrTitle()
    {
        var file = ProtectionDb.FilePath;
        var before = File.Exists(file) ? File.ReadAllBytes(file) : null;
        try
        {
            var ninja = new ProtectionEntry { Title = "The Last Ninja", System = "c64", Protection = "Vorspann-Spur" };
            ProtectionDb.Save([new ProtectionEntry { Title = "Elite", System = "c64" }, ninja]);
            var all = ProtectionDb.Load();
            ProtectionEntry? Pick(string key) => all.FirstOrDefault(e => e.Id == key)
                ?? all.FirstOrDefault(e => ProtectionDb.Norm(e.Title) == ProtectionDb.Norm(key));

            Assert.Equal("Vorspann-Spur", Pick(ninja.Id)?.Protection);
            Assert.Equal(ninja.Id, Pick("Last Ninja (Disk 1)")?.Id);
            Assert.Null(Pick("Last Ninja 2"));
        }
        finally
        {
            if (before != null) File.WriteAllBytes(file, before);
            else File.Delete(file);
        }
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
}
