using Xunit;
using RetroFluxer.Services;

namespace RetroFluxer.Tests;

/// <summary>The device link of every disk job: Greaseweazle on the flux device stand-in.</summary>
public class DeviceStandInTests
{
    [Fact]
    public void WrittenTrackReadsBackAndErasedTrackReadsNoise()
    {
        using var standIn = new DeviceStandIn();
        using var gw = new Greaseweazle(standIn.Port);
        gw.SelectDrive("A");
        gw.SeekTo(40, 1);
        // Most of a revolution of HD MFM intervals (2, 3 and 4 µs at 72 MHz) after a long gap: each
        // form of the flux stream.
        var rnd = new Random(1);
        var flux = new List<int> { 100_000 };
        for (long t = 0; t < 14_000_000; t += flux[^1]) flux.Add(144 * (1 + rnd.Next(3)));
        gw.WriteTrack(flux);

        var back = gw.ReadTrack(1);
        Assert.Equal(2, back.Index.Count);
        Assert.True(back.Flux.Count >= flux.Count);
        Assert.All(flux.Zip(back.Flux), p => Assert.InRange(p.Second - p.First, -1, 1));

        gw.EraseTrack();
        var noise = gw.ReadTrack(1);
        Assert.Equal(2, noise.Index.Count);
        Assert.NotEqual(flux.Take(100), noise.Flux.Take(100));
    }

    [Fact]
    public void EmptyDriveHasNoIndexAndSeekBeyondCylinder127Throws()
    {
        using var standIn = new DeviceStandIn(disk: false);
        using var gw = new Greaseweazle(standIn.Port);
        gw.SelectDrive("A");
        Assert.False(gw.HasIndexSignal());
        Assert.Throws<GreaseweazleException>(() => gw.SeekTo(128));
    }

    [Fact]
    public void InsertedAndRemovedDiskIsSeen()
    {
        using var standIn = new DeviceStandIn(disk: false);
        using var gw = new Greaseweazle(standIn.Port);
        Assert.False(gw.DiskInserted("A"));
        standIn.Insert(standIn.Image);
        Assert.True(gw.DiskInserted("A"));
        Assert.False(gw.DiskRemoved("A"));
        standIn.Eject();
        Assert.True(gw.DiskRemoved("A"));
    }
}
