using RetroFluxer.Services;
using Xunit;

namespace RetroFluxer.Tests;

public class MfmDiskTests
{
    private static byte[] RandomImage(MfmFormat f)
    {
        var img = new byte[f.ImageBytes];
        new Random(7).NextBytes(img);
        return img;
    }

    // A virtual drive with no file behind it; it is never disposed, so nothing is saved.
    private static VirtualFluxDevice NewDrive() => new(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".scp"));

    private static byte[] Sector(MfmFormat f, byte[] img, int cyl, int head, int slot) =>
        img.AsSpan(MfmDisk.ImageOffset(f, cyl, head) + slot * f.Bps, f.Bps).ToArray();

    [Fact]
    public void ReadTrackFindsA1581TrackWhereTheWriterPutIt()
    {
        // The 1581 has header H 1 on physical head 0, and its image puts that track second. The
        // track is written 2% fast (as by a drive at 306 rpm) on the swapped side of cylinder 6.
        var f = MfmDisk.Get("commodore.1581")!;
        var img = RandomImage(f);
        var dev = NewDrive();
        MfmWriter.WriteTrack(dev, f, img, new MfmWriter.Options(Verify: false, Step: 2, HeadSwap: true), 3, 0, 0.196, _ => { });

        var back = new byte[f.ImageBytes];
        var r = MfmDisk.ReadTrack(dev, f, new MfmDisk.Options(2, 3, 0, 2, true, 0, 0, "auto", 0.05, 0.6, 0, false, false), 3, 0, back);

        Assert.True(r.Complete);
        Assert.Equal(1, r.Attempts);
        Assert.Equal((3 * 2 + 1) * f.TrackBytes, MfmDisk.ImageOffset(f, 3, 0));
        Assert.Equal(img.AsSpan(MfmDisk.ImageOffset(f, 3, 0), f.TrackBytes).ToArray(),
            back.AsSpan(MfmDisk.ImageOffset(f, 3, 0), f.TrackBytes).ToArray());
        // Read as the other head, the headers do not match and nothing is taken.
        dev.SeekTo(6, 1);
        Assert.Empty(MfmDisk.DecodeTrack(dev.ReadTrack(2), f, 3, 1));
    }

    [Theory]
    [InlineData("ibm.720", "010001001000100101000100100010010100010010001001", 7, 16)]   // A1A1A1: ID, data, ID, data …
    [InlineData("amiga.amigados", "01000100100010010100010010001001", 3, 14 * 32)]        // 4489 4489 once per sector
    public void DamagedDataIsReportedMissingNotReturned(string id, string sync, int nth, int dataFrom)
    {
        var f = MfmDisk.Get(id)!;
        var img = RandomImage(f);
        var cells = MfmWriter.EncodeTrack(f, img, 2, 0);
        // One data cell of the fourth sector is flipped, 100 bytes into its data.
        string text = string.Concat(cells.Select(c => c == 1 ? '1' : '0'));
        int at = -1;
        for (int k = 0; k <= nth; k++) at = text.IndexOf(sync, at + 1, StringComparison.Ordinal);
        cells[at + sync.Length + dataFrom + 100 * 16 + 1] ^= 1;
        var dev = NewDrive();
        dev.SeekTo(2, 0);
        dev.WriteTrack(Flux(cells, f.CellUs * 72));

        var back = new byte[f.ImageBytes];
        var r = MfmDisk.ReadTrack(dev, f, new MfmDisk.Options(2, 3, 0, 1, false, 0, 0, "auto", 0.05, 0.6, 0, false, false), 2, 0, back);

        int bad = (f.Amiga ? 0 : f.FirstSector) + 3;
        Assert.Equal([bad], r.Missing);
        Assert.Equal(f.Secs - 1, r.Found);
        Assert.Equal(4, r.Attempts);
        Assert.All(Sector(f, back, 2, 0, 3), b => Assert.Equal(0, b));
        // The raw copies still reach the bit vote, but none passes the check.
        dev.SeekTo(2, 0);
        var raw = MfmDisk.RawSectors(dev.ReadTrack(2), f, 2, 0, new MfmDisk.Options(2, 3, 0, 1, false, 0, 0, "auto", 0.05, 0.6, 0, false, false));
        Assert.Contains(raw, x => x.Sector == bad);
        Assert.All(raw.Where(x => x.Sector == bad), x => Assert.Null(MfmDisk.CheckRaw(x.Raw, f)));
    }

    private static List<int> Flux(byte[] cells, double ticksPerCell)
    {
        var flux = new List<int>();
        long last = 0;
        for (int k = 0; k < cells.Length; k++)
        {
            if (cells[k] == 0) continue;
            long t = (long)Math.Round((k + 1) * ticksPerCell);
            flux.Add((int)(t - last));
            last = t;
        }
        return flux;
    }

    [Fact]
    public void BootCylsTakesExtraCylindersOnlyWithinTheFormat()
    {
        var st = MfmDisk.Get("atarist.720")!;
        byte[] Bpb(int total, int spt, int heads)
        {
            var b = new byte[32];
            b[11] = 0; b[12] = 2;                             // 512 bytes per sector
            b[19] = (byte)total; b[20] = (byte)(total >> 8);
            b[24] = (byte)spt; b[26] = (byte)heads;
            return b;
        }
        Assert.Equal(82, MfmDisk.BootCyls(Bpb(82 * 18, 9, 2), st));
        Assert.Null(MfmDisk.BootCyls(Bpb(90 * 18, 9, 2), st));    // past 84 cylinders
        Assert.Null(MfmDisk.BootCyls(Bpb(82 * 20, 10, 2), st));   // another geometry
    }
}
