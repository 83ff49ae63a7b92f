using System.Buffers.Binary;
using RetroFluxer.Services;
using Xunit;

namespace RetroFluxer.Tests;

/// <summary>The program's own Amiga boot block as BootDisk reads it back from a drive.</summary>
public class BootDiskResourceTests
{
    [Fact]
    public void AmigaAdfWithOwnBootBlockIsRecognisedByBootDisk()
    {
        var adf = BlankImage.Adf("Test", false, false, false);
        BlankImage.InstallAmigaBoot(adf, BlankImage.RetroFluxerBoot(true));
        Assert.Equal(BinaryPrimitives.ReadUInt32BigEndian(adf.AsSpan(4)), BlankImage.AmigaBootSum(adf));

        // The image goes onto the program's virtual drive through its own MFM writer: the boot
        // track and the root block's track, which BootDisk reads.
        var path = Path.Combine(Path.GetTempPath(), $"rf-boot-{Guid.NewGuid():N}.scp");
        // Not disposed, so the drive's image is not saved.
        var dev = new VirtualFluxDevice(path);
        var f = MfmDisk.Get("amiga.amigados")!;
        foreach (var cyl in new[] { 0, 40 })
            MfmWriter.WriteTrack(dev, f, adf, new MfmWriter.Options(Verify: false), cyl, 0, 0.2, _ => { });

        var disk = BootDisk.Read(dev, true, () => false);
        Assert.True(disk.HasFileSystem);
        Assert.Equal(BootDisk.Kind.RetroFluxer, disk.Current);
    }
}
