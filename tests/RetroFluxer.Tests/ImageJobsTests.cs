using System.IO.Compression;
using RetroFluxer.Services;

namespace RetroFluxer.Tests;

/// <summary>The image jobs that need no device: inspect, containers, archives, conversion,
/// deleted files, the collection and the lists of known images.</summary>
public class ImageJobsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rf-img").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// 5000 bytes takes more than one sector or block on every kind.
    /// </summary>
    private static readonly byte[] Payload = Enumerable.Range(0, 5000).Select(i => (byte)(i * 13 + 1)).ToArray();

    /// <summary>A blank image of the given kind with one file on it, saved under name.</summary>
    private string WithFile(string name, byte[] image, string file = "GAME")
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, image);
        var fs = DiskFs.Open(path, out _, out _);
        fs.Add(fs.Root, file, Payload);
        fs.Save(path);
        return path;
    }

    [Fact]
    public void InspectListsTheDirectoryAndRefusesNoise()
    {
        var c = ImageInspector.Inspect(WithFile("disk.adf", BlankImage.Adf("WORK", true, true, false)));
        Assert.NotNull(c);
        // The disk name can come back padded, so it is trimmed before the comparison.
        Assert.Equal("WORK", c!.DiskName?.Trim());
        Assert.Contains(c.Entries, e => e.Name == "GAME");

        var noise = Path.Combine(_dir, "noise.msa");
        File.WriteAllBytes(noise, new byte[1000]);
        // Noise gives the kind "none" rather than null.
        Assert.Equal("none", ImageInspector.Inspect(noise)!.Kind);
    }

    [Fact]
    public void ContainerSavesAndLoadsBack()
    {
        var rnd = new Random(5);
        var tracks = new List<(int, int, IbmLayout, Dictionary<int, byte[]>)>();
        for (int c = 0; c < 2; c++)
            for (int h = 0; h < 2; h++)
            {
                // N = 2 means 512-byte sectors, and 0xFB is the normal data mark. Sectors run from
                // R 1 to 9.
                var secs = Enumerable.Range(1, 9).Select(r => (c, h, r, 2, 0xFB)).ToList();
                var lay = IbmLayout.ForContainer(false, 250, 300, secs, c, h);
                var data = secs.ToDictionary(s => s.r, _ => { var b = new byte[512]; rnd.NextBytes(b); return b; });
                tracks.Add((c, h, lay, data));
            }
        foreach (var ext in new[] { ".imd", ".d88" })
        {
            var path = Path.Combine(_dir, "disk" + ext);
            File.WriteAllBytes(path, ContainerImage.Save(ext, tracks));
            var back = ContainerImage.Load(path);
            Assert.Equal(4, back.Count);
            foreach (var (c, h, _, data) in tracks)
            {
                var t = back.Single(x => x.Cyl == c && x.Head == h);
                foreach (var (r, bytes) in data)
                    Assert.Equal(bytes, t.Data.Single(kv => kv.Key.R == r).Value);
            }
        }
        // A D88 of 2DD media (media byte 0x10) turns at 300 rpm at the lower rate, like 2D.
        var d88 = Path.Combine(_dir, "disk.d88");
        var dd = File.ReadAllBytes(d88);
        dd[0x1B] = 0x10;
        File.WriteAllBytes(d88, dd);
        // 0.2 s a turn is 300 rpm, and the cells are 2 µs long.
        Assert.All(ContainerImage.Load(d88), t => Assert.Equal((0.2, 2e-6), (Math.Round(t.Layout.TimePerRev, 3), Math.Round(t.Layout.CellSeconds, 8))));
        // An unknown extension throws rather than writing anything.
        Assert.Throws<NotSupportedException>(() => ContainerImage.Save(".xyz", tracks));
    }

    [Fact]
    public void TakesAnImageOutOfAZip()
    {
        var image = WithFile("inner.st", BlankImage.AtariSt("ST", true));
        var zip = Path.Combine(_dir, "games.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            z.CreateEntryFromFile(image, "games/inner.st");
            // The readme is not an image and must not be listed.
            z.CreateEntry("readme.txt");
        }
        using var a = new WriteImageArchive(zip);
        var list = a.List(false);
        var one = Assert.Single(list);
        // The image is extracted into a directory of its own.
        var path = a.Extract(one, Path.Combine(_dir, "session"), () => false);
        Assert.Equal(File.ReadAllBytes(image), File.ReadAllBytes(path));
        // Side two takes C64 track images only.
        Assert.Empty(a.List(true));
    }

    [Fact]
    public void ConvertsAnStToMsaAndSkipsAnImageThatDoesNotFit()
    {
        var st = WithFile("disk.st", BlankImage.AtariSt("ST", true));
        var outDir = Path.Combine(_dir, "out");
        var r = ImageConverter.Convert(st, ConvTarget.Msa, outDir, false);
        Assert.Equal(ConvState.Ok, r.State);
        var msa = DiskFs.Open(r.File, out _, out _);
        Assert.Equal(Payload, msa.Read(msa.Find(msa.Root, "GAME")));
        // The same conversion again finds the file that is there.
        Assert.NotEqual(ConvState.Ok, ImageConverter.Convert(st, ConvTarget.Msa, outDir, false).State);

        var adf = WithFile("disk.adf", BlankImage.Adf("A", false, false, false));
        // An Amiga image does not fit the Atari format, so it is skipped and no error is raised.
        Assert.Equal(ConvState.Skipped, ImageConverter.Convert(adf, ConvTarget.Msa, outDir, false).State);
    }

    [Fact]
    public void XrayOfAnStImageFindsAllItsSectors()
    {
        var path = Path.Combine(_dir, "disk.st");
        File.WriteAllBytes(path, BlankImage.AtariSt("ST", true));
        var d = DiskXray.Load(path, _ => { });
        // All 1440 sectors of the blank image must decode.
        Assert.Equal((1440, 1440), (d.SectorsTotal, d.SectorsOk));
    }

    [Fact]
    public void FindsAndRestoresADeletedFile()
    {
        var path = WithFile("disk.d64", BlankImage.D64("TEST", "01"));
        var fs = DiskFs.Open(path, out _, out _);
        fs.Delete(fs.Root, fs.Find(fs.Root, "GAME"));
        fs.Save(path);

        var found = DeletedFiles.Find(path);
        // The name can come back padded.
        var f = Assert.Single(found, x => x.Name.Trim() == "GAME");
        Assert.Equal(DeletedState.Perfect, f.State);
        var target = Path.Combine(_dir, "rescued");
        Assert.Equal(1, DeletedFiles.Save([f], target));
        var saved = Directory.GetFiles(target, "*", SearchOption.AllDirectories).Single();
        // The rescued file can be longer than the payload, so only its first 5000 bytes are
        // compared.
        Assert.Equal(Payload, File.ReadAllBytes(saved)[..Payload.Length]);

        // An MSA that is none has nothing to find.
        var notMsa = Path.Combine(_dir, "broken.msa");
        File.WriteAllBytes(notMsa, new byte[100]);
        Assert.Empty(DeletedFiles.Find(notMsa));
    }

    [Fact]
    public void ScansSearchesAndFindsDuplicates()
    {
        var root = Path.Combine(_dir, "coll");
        Directory.CreateDirectory(Path.Combine(root, "sub"));
        // The file is made in the temp directory and then copied twice into the collection: once
        // at the top level and once in the subdirectory.
        var a = WithFile("a.adf", BlankImage.Adf("A", true, true, false), "SECRETFILE");
        File.Copy(a, Path.Combine(root, "a.adf"));
        File.Copy(a, Path.Combine(root, "sub", "copy.adf"));
        File.WriteAllBytes(Path.Combine(root, "sub", "other.st"), BlankImage.AtariSt("B", true));
        File.WriteAllText(Path.Combine(root, "notes.txt"), "no image");

        var coll = new ImageCollection();
        var r = coll.Scan([root], (_, _, _) => { }, () => false, sums: true);
        // The three new images are the two ADF copies and the ST. The text file does not count.
        Assert.Equal(3, r.New);
        var index = Path.Combine(_dir, "index.dat");
        coll.Save(index);
        var again = ImageCollection.Load(index);
        var q = new ImageCollection.Query("secretfile");
        // Both copies hold the file, and the search finds it in lower case.
        Assert.Equal(2, again.Images.Count(i => q.Files(i).Any()));
        Assert.Single(again.Images, new ImageCollection.Query("other").Image);
        // The checksums for the lists of known images are kept in the index.
        Assert.Equal(KnownImages.Sums("a.adf", File.ReadAllBytes(a)), again.Images.First(i => i.ImageName == "a.adf").Sums);
        var dup = Assert.Single(ImageCollection.Duplicates(again.Images));
        Assert.True(dup.Exact);
        Assert.Equal(2, dup.Images.Count);
    }

    [Fact]
    public void MatchesAnImageAgainstAChecksumList()
    {
        var image = BlankImage.D64("GAME", "01");
        var path = Path.Combine(_dir, "Game (1985).d64");
        File.WriteAllBytes(path, image);
        // The crc is written as eight hex digits, the form the list uses.
        var sum = KnownImages.Sums(path, image).First();
        var dat = Path.Combine(_dir, "list.dat");
        File.WriteAllText(dat, $"""
            <?xml version="1.0"?>
            <datafile><header><name>Test list</name><version>1</version></header>
            <game name="Game (1985)"><rom name="Game (1985).d64" size="{sum.Size}" crc="{sum.Crc:x8}" sha1="{sum.Sha1}"/></game>
            <game name="Other (1986)"><rom name="Other (1986).d64" size="174848" crc="12345678"/></game>
            </datafile>
            """);
        var junk = Path.Combine(_dir, "junk.dat");
        File.WriteAllText(junk, "not a list");
        // Junk is skipped by its file name and the error is not thrown, so only the one real list
        // is added.
        var k = new KnownImages().With([dat, junk], null, default, out int added, out var skipped);
        Assert.Equal(1, added);
        Assert.Equal(["junk.dat"], skipped);
        Assert.Equal(KnownState.Good, k.Match(Path.GetFileName(path), KnownImages.Sums(path, image)).State);
        var changed = (byte[])image.Clone();
        changed[1000] ^= 0xFF;
        // The name still matches but the sums do not, so the image counts as different rather than
        // unknown.
        Assert.Equal(KnownState.Different, k.Match("Game (1985).d64", KnownImages.Sums(path, changed)).State);
        Assert.Equal(KnownState.Unknown, k.Match("Nothing.d64", KnownImages.Sums(path, changed)).State);
    }
}
