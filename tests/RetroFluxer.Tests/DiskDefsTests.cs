using System.Runtime.CompilerServices;
using RetroFluxer.Services;
using Xunit;

namespace RetroFluxer.Tests;

/// <summary>SetUserFile reloads the formats that every other test reads, so these tests run alone.</summary>
[CollectionDefinition(nameof(DiskDefsTests), DisableParallelization = true)]
public class DiskDefsCollection
{
    /// <summary>DiskDefs loads its formats on first use without a lock, so they are loaded once
    /// here, before the tests that run in parallel read them.</summary>
    [ModuleInitializer]
    internal static void LoadFormats() => _ = DiskDefs.All;
}

/// <summary>
/// The tests in this class run in the collection that has parallel runs turned off.
/// </summary>
[Collection(nameof(DiskDefsTests))]
public class DiskDefsTests
{
    /// <summary>Formats the program reads with MfmDisk or its own Commodore code, not by definition.</summary>
    private static bool OwnReader(string id) =>
        id.StartsWith("amiga.") || id.StartsWith("atarist.") || id.StartsWith("ibm.") && id != "ibm.scan"
        || id is "commodore.1541" or "commodore.1571" or "commodore.1581" or Profiles.G64Format;

    [Fact]
    public void EveryOfferedFormatIsDefinedAndFitsItsTracks()
    {
        // These are the formats offered in the profiles, less the ones read by the program's own
        // code.
        var ids = Profiles.All.Select(p => p.Format).Where(f => !OwnReader(f)).ToList();
        Assert.Empty(ids.Where(f => DiskDefs.Get(f) is null));
        foreach (var id in ids)
        {
            var plan = DefDisk.PlanAll(DiskDefs.Get(id)!);
            Assert.True(DefDisk.Readable(id) || plan.All(p => p.Bitcell), id);
            // Every IBM track fits one turn at its rate.
            Assert.DoesNotContain(plan, p => p.Layout is { Oversized: true });
        }
        // Image sizes the program recognises files by.
        Assert.Equal(92160, DefDisk.ImageBytes(DiskDefs.Get("atari.90")!));
        // These sizes are pinned, so a changed definition shows up here as a changed size.
        Assert.Equal(133120, DefDisk.ImageBytes(DiskDefs.Get("atari.130")!));
        Assert.Equal(143360, DefDisk.ImageBytes(DiskDefs.Get("apple2.nofs.140")!));
        Assert.Equal(409600, DefDisk.ImageBytes(DiskDefs.Get("mac.400")!));
        Assert.Equal(819200, DefDisk.ImageBytes(DiskDefs.Get("mac.800")!));
        Assert.Equal(89600, DefDisk.ImageBytes(DiskDefs.Get("northstar.fm.ss")!));
        Assert.Equal(358400, DefDisk.ImageBytes(DiskDefs.Get("northstar.mfm.ds")!));
    }

    [Theory]
    [InlineData("mac.800", 0, 1)]
    [InlineData("mac.400", 79, 0)]
    [InlineData("micropolis.100tpi.ds", 76, 1)]
    [InlineData("northstar.fm.ss", 3, 0)]
    [InlineData("northstar.mfm.ds", 34, 1)]
    [InlineData("hp.mmfm.9895", 5, 1)]
    [InlineData("datageneral.2f", 40, 1)]
    [InlineData("dec.rx02", 10, 0)]
    public void CodecTrackDecodesBackToItsImage(string id, int cyl, int head)
    {
        var td = DiskDefs.Get(id)!.TrackFor(cyl, head);
        var src = TrackCodec.Create(td, cyl, head)!;
        var img = new byte[src.ImageBytes];
        // The seed is the cylinder, so each case has its own data and that data repeats from run
        // to run.
        new Random(cyl).NextBytes(img);
        src.SetImage(img);
        var bits = src.MasterBits();
        // The track fits one turn.
        Assert.True(bits.Length < src.TimePerRev / src.Clock + 32, $"{bits.Length} cells");
        var dst = TrackCodec.Create(td, cyl, head)!;
        dst.DecodeBits(bits);
        Assert.Equal(0, dst.Missing);
        Assert.Equal(img, dst.GetImage());
        // Another track's cells give nothing (the headers name the track, or nothing is found).
        if (!id.StartsWith("northstar"))
        {
            // The cylinder with its lowest bit flipped is a neighbour, for example 79 becomes 78
            // and 0 becomes 1.
            var other = TrackCodec.Create(td, cyl ^ 1, head)!;
            other.DecodeBits(bits);
            // Every sector has to be missing, not just some of them.
            Assert.Equal(other.Sectors, other.Missing);
        }
    }

    [Fact]
    public void UserFileWithoutDiskIsRefused()
    {
        string bad = Path.GetTempFileName(), good = Path.GetTempFileName();
        try
        {
            File.WriteAllText(bad, "# nur Spuren\ntracks * ibm.mfm\n    secs = 9\nend\n");
            // A refused file must leave the built-in formats in place.
            Assert.Equal("keine Formatdefinition („disk … end“) gefunden", DiskDefs.SetUserFile(bad));
            Assert.NotNull(DiskDefs.Get("mac.800"));
            File.WriteAllText(good, "disk my.fmt\n    cyls = 40\n    tracks * ibm.mfm\n        secs = 9\n        bps = 512\n    end\nend\n");
            Assert.Null(DiskDefs.SetUserFile(good));
            Assert.Equal(["my.fmt"], DiskDefs.UserFormats);
            // The expected size is 40 × 2 × 9 × 512 = 368640 bytes.
            Assert.Equal(40 * 2 * 9 * 512, DefDisk.ImageBytes(DiskDefs.Get("my.fmt")!));
            Assert.NotNull(DiskDefs.Get("mac.800"));
        }
        finally { DiskDefs.SetUserFile(null); File.Delete(bad); File.Delete(good); }
    }

    /// <summary>Cells to flux ticks at 72 MHz, two turns, as a drive would read them.</summary>
    private static FluxTrack Flux(byte[] cells, double cellSeconds)
    {
        var flux = new List<int>();
        long last = 0;
        // The loop covers two turns, with k wrapping over the cells, so a 1-cell turns into a flux
        // transition k cells in.
        for (int k = 1; k <= 2 * cells.Length; k++)
            if (cells[(k - 1) % cells.Length] != 0)
            {
                // Rounding the absolute time instead of each interval stops rounding errors from
                // adding up. A 2 µs cell is 144 ticks.
                long at = (long)Math.Round(k * cellSeconds * 72e6);
                flux.Add((int)(at - last)); last = at;
            }
        long rev = (long)Math.Round(cells.Length * cellSeconds * 72e6);
        return new FluxTrack { Flux = flux, Index = [0, rev, rev], SampleFreq = 72e6 };
    }

    [Fact]
    public void ScanFindsAnUnknownTrackAndMergesARetry()
    {
        var td = new TrackDef { Format = "ibm.mfm", Params = { ["secs"] = "9", ["bps"] = "512", ["rate"] = "250" } };
        var lay = IbmLayout.From(td, 2, 1)!;
        var data = lay.Sectors.ToDictionary(s => s, s => Enumerable.Range(0, 512).Select(i => (byte)(i * s.R)).ToArray());
        var cells = lay.Encode(s => data[s]);
        var bad = cells.ToArray();
        var s5 = lay.Sectors.Single(s => s.R == 5);
        // This flips one cell about 100 bytes into the data of sector 5, at 16 cells a byte, so
        // only that sector fails.
        bad[(s5.DamPos + 4 + 100) * 16 + 1] ^= 1;

        var scan = new IbmScan(new TrackDef { Format = "ibm.scan" });
        var r = scan.Decode(Flux(bad, lay.CellSeconds), 0.05, 0.6, 0)!;
        // With nine sectors and one of them damaged, eight are good.
        Assert.Equal(("IBM MFM", 250, 300, 8), (r.Name, r.Rate, r.Rpm, r.Good));
        Assert.Equal([5], r.Sectors.Where(s => !s.Ok).Select(s => s.R));
        // A second read from clean cells fills in the sector that failed.
        scan.Add(r, Flux(cells, lay.CellSeconds), 0.05, 0.6, 0);
        Assert.Equal(0, r.Missing);
        // The image comes out in the order of sector number R.
        Assert.Equal(lay.ByR.SelectMany(s => data[s]).ToArray(), r.Image());
        var (cl, cd) = r.Container(2, 1);
        Assert.Equal(lay.Sectors.Select(s => (s.C, s.H, s.R, s.N)), cl.Sectors.Select(s => (s.C, s.H, s.R, s.N)));
        Assert.Equal(9, cd.Count);
    }
}
