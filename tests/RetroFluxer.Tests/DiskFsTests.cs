using RetroFluxer.Services;

namespace RetroFluxer.Tests;

/// <summary>Blank images from BlankImage, opened with DiskFs as the viewer opens them: add, list,
/// read, rename and delete a file, and the mistakes the file systems refuse.</summary>
public class DiskFsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rf-fs").FullName;

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own directory, and it is
    /// deleted here.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    public static TheoryData<string> Kinds => new() { ".adf", ".d64", ".d71", ".d81", ".st", ".img" };

    private string Blank(string ext)
    {
        var image = ext switch
        {
            ".adf" => BlankImage.Adf("TEST", true, true, false),
            ".d64" => BlankImage.D64("TEST", "01"),
            ".d71" => BlankImage.D71("TEST", "01"),
            ".d81" => BlankImage.D81("TEST", "01"),
            ".st" => BlankImage.AtariSt("TEST", true),
            _ => BlankImage.PcFat("TEST", 1440),
        };
        var path = Path.Combine(_dir, "blank" + ext);
        File.WriteAllBytes(path, image);
        return path;
    }

    [Theory, MemberData(nameof(Kinds))]
    public void AddRenameDeleteAndReadBack(string ext)
    {
        var path = Blank(ext);
        var fs = DiskFs.Open(path, out var saveExt, out _);
        var data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        fs.Add(fs.Root, "GAME", data);
        fs.Rename(fs.Root, fs.Find(fs.Root, "GAME"), "DEMO");
        fs.Add(fs.Root, "OTHER", [1, 2, 3]);
        fs.Delete(fs.Root, fs.Find(fs.Root, "OTHER"));
        // The file is saved and opened again, so the checks see what is on disk and not what is in
        // memory.
        fs.Save(path);

        var again = DiskFs.Open(path, out _, out _);
        var names = again.List(again.Root).Select(e => e.Name).ToList();
        // The file systems may change the case of names, so the comparison ignores case.
        Assert.Contains(names, n => n.Equals("DEMO", StringComparison.OrdinalIgnoreCase));
        Assert.DoesNotContain(names, n => n.Equals("OTHER", StringComparison.OrdinalIgnoreCase) || n.Equals("GAME", StringComparison.OrdinalIgnoreCase));
        Assert.Equal(data, again.Read(again.Find(again.Root, "DEMO")));
        Assert.Equal(ext, saveExt);
    }

    [Theory, MemberData(nameof(Kinds))]
    public void RefusesTooLongNamesAndAFullDisk(string ext)
    {
        var fs = DiskFs.Open(Blank(ext), out _, out _);
        Assert.Throws<DiskFsException>(() => fs.Add(fs.Root, new string('A', fs.MaxName + 5), [1]));
        var free = fs.Space.Free;
        // 4096 bytes more than is free cannot fit on any of these kinds.
        Assert.Throws<DiskFsException>(() => fs.Add(fs.Root, "BIG", new byte[free + 4096]));
        // The refused change leaves the image as it was.
        Assert.Equal(free, fs.Space.Free);
        Assert.DoesNotContain(fs.List(fs.Root), e => e.Name.StartsWith("BIG", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void RefusesAnImageWithoutFileSystem()
    {
        var path = Path.Combine(_dir, "noise.st");
        // 737280 bytes, or 80 × 2 × 9 × 512, is the right size for the extension, but the bytes
        // are all zero. The size alone must not make it a file system.
        File.WriteAllBytes(path, new byte[737280]);
        Assert.Throws<DiskFsException>(() => DiskFs.Open(path, out _, out _));
    }
}
