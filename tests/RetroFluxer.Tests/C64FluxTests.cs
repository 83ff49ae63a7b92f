using RetroFluxer.Services;
using Xunit;

namespace RetroFluxer.Tests;

public class C64FluxTests
{
    const double Freq = 72e6;

    /// <summary>A blank D64 with a pattern in the sectors outside the directory track, and its
    /// G64 tracks made by D64Gcr.</summary>
    static readonly byte[] D64 = MakeD64();
    static readonly G64 Disk = G64.Parse(D64Gcr.ToG64(D64))!;

    static byte[] MakeD64()
    {
        var d = BlankImage.D64("FLUX TEST", "FT");
        for (int i = 0; i < 91392; i++) d[i] = (byte)(i * 7 + i / 256);   // tracks 1-17
        return d;
    }

    static byte[] Sector(int track, int sector)
    {
        int off = 0;
        for (int t = 1; t < track; t++) off += G64.StandardSectors(t) * 256;
        return D64.AsSpan(off + sector * 256, 256).ToArray();
    }

    /// <summary>A read from the index of one revolution per GCR track, as TrackToFlux writes it
    /// on a drive turning once in rev seconds.</summary>
    static FluxTrack Read(int zone, double rev, int offset, params byte[][] revs)
    {
        long per = (long)Math.Round(rev * Freq), rest = 0;
        var flux = new List<int>();
        var index = new List<long> { 0 };
        foreach (var gcr in revs)
        {
            var one = C64Flux.TrackToFlux(gcr, zone, rev, Freq, offset, false, false);
            long sum = one.Sum(x => (long)x);
            one[0] += (int)rest;
            rest = per - sum;
            flux.AddRange(one);
            index.Add(per);
        }
        return new FluxTrack { Flux = flux, Index = index, SampleFreq = Freq };
    }

    static byte[] Track(int track) => Disk.RawTracks[(track - 1) * 2].Data;

    /// <summary>Three bytes of a sector's data block without flux, as a dropout reads.</summary>
    static byte[] Damaged(byte[] gcr, int sector)
    {
        var d = (byte[])gcr.Clone();
        for (int i = 0; i < 3; i++) d[sector * 363 + 29 + 100 + i] = 0;   // zone 3: 363 bytes per sector
        return d;
    }

    [Fact]
    public void TracksOfEachZoneReadBackWithTheirSectors()
    {
        // Tracks 1, 18, 25 and 31 are in zones 3 to 0; the drive turns at 0.21 s.
        foreach (int track in new[] { 1, 18, 25, 31 })
        {
            int h = (track - 1) * 2, zone = G64.StandardSpeed(track);
            var r = C64Flux.Analyze(Read(zone, 0.21, 0, Track(track), Track(track), Track(track)), h);
            Assert.True(r.HasData);
            Assert.Equal(zone, r.Zone);
            Assert.Equal(3, r.Revs);
            Assert.Equal(285.7, r.Rpm, 1);
            Assert.Equal(0, r.WeakBytes);
            Assert.Equal(TrackState.Good, C64Disk.StateOf(r));
            var sectors = G64.AnalyzeTrack(h, r.Data, r.Zone).headers;
            Assert.Equal(G64.StandardSectors(track), sectors.Count);
            foreach (var (s, data) in sectors) Assert.Equal(Sector(track, s), data);
        }
    }

    [Fact]
    public void ASyncOverTheEndOfTheTrackStillLeadsToItsSector()
    {
        // The track is turned so that the first sync runs over the end and its last byte starts
        // the track.
        var t = Track(1);
        int end = Array.FindIndex(t, b => b != 0xFF);
        var turned = t[(end - 1)..].Concat(t[..(end - 1)]).ToArray();
        Assert.Equal(G64.StandardSectors(1), G64.AnalyzeTrack(0, turned, 3).headers.Count);
    }

    [Fact]
    public void TheIndexPositionOfAReadIsWrittenBackWithItsOffset()
    {
        // Written with bit 1000 of the track at the index, and two filler bits to fill the
        // revolution in front of its start.
        var r = C64Flux.Analyze(Read(3, 0.2, 1000, Track(1), Track(1)), 0);
        Assert.Equal(1000, r.IndexOffset);
        Assert.Equal(21, r.Info.SectorsOk);
        // The read starts at the sync of the first sector again and leaves out the filler.
        Assert.Equal(Track(1), r.Data);
    }

    [Fact]
    public void DamagedSectorIsAnErrorAndTheSameInEveryRevolutionIsFixed()
    {
        var bad = Damaged(Track(1), 5);
        var reads = new List<FluxTrack> { Read(3, 0.2, 0, bad, bad, bad) };
        var r = C64Flux.Analyze(reads, 0);
        Assert.Equal(20, r.Info.SectorsOk);
        Assert.True(r.Info.Errors > 0);
        Assert.Equal(TrackState.Bad, C64Disk.StateOf(r));
        Assert.True(C64Flux.IsFixedDefect(reads, r));
    }

    [Fact]
    public void RevolutionsWithDifferentFaultsMergeToAWholeTrack()
    {
        // The last revolution of a read has no flux behind it and stays out.
        byte[] bad5 = Damaged(Track(1), 5), bad9 = Damaged(Track(1), 9);
        var reads = new List<FluxTrack> { Read(3, 0.2, 0, bad5, bad9, bad5, bad9) };
        var r = C64Flux.Analyze(reads, 0);
        Assert.Equal(21, r.Info.SectorsOk);
        Assert.Equal(0, r.WeakBytes);
        Assert.False(C64Flux.IsFixedDefect(reads, r));
        Assert.Equal(Sector(1, 5), G64.AnalyzeTrack(0, r.Data, 3).headers[5]);
    }

    [Fact]
    public void VerifyFailsWhenTheReadBackDiffers()
    {
        var gcr = Track(1);
        Assert.Equal((true, "21/21 Sektoren"), C64Flux.Verify(gcr, 0, 3, Read(3, 0.2, 0, gcr, gcr)));
        // A sector with other content but a good checksum.
        var other = (byte[])D64.Clone();
        other[3 * 256 + 17] ^= 0xFF;
        var changed = G64.Parse(D64Gcr.ToG64(other))!.RawTracks[0].Data;
        Assert.Equal((false, "20/21 Sektoren"), C64Flux.Verify(gcr, 0, 3, Read(3, 0.2, 0, changed, changed)));

        // A track of its own format: pieces of GCR behind syncs, three of them changed on the way.
        var rnd = new Random(64);
        string[] codes = ["01010", "10110", "10111", "11110"];
        string Piece() => new string('1', 40) + string.Concat(Enumerable.Range(0, 60).Select(_ => codes[rnd.Next(4)]));
        var pieces = Enumerable.Range(0, 20).Select(_ => Piece()).ToList();
        var own = Pack(string.Concat(pieces).PadRight(61536, '1'));
        Assert.Equal((true, "20/20 Stücke"), C64Flux.Verify(own, 0, 3, Read(3, 0.2, 0, own, own)));
        for (int i = 2; i < 5; i++) pieces[i] = pieces[i][..100] + "1101011010" + pieces[i][110..];
        var back = Pack(string.Concat(pieces).PadRight(61536, '1'));
        Assert.Equal((false, "17/20 Stücke"), C64Flux.Verify(own, 0, 3, Read(3, 0.2, 0, back, back)));
    }

    static byte[] Pack(string bits)
    {
        var o = new byte[bits.Length / 8];
        for (int i = 0; i < o.Length * 8; i++) if (bits[i] == '1') o[i / 8] |= (byte)(0x80 >> (i % 8));
        return o;
    }

    [Fact]
    public void UnformattedNoiseHasNoData()
    {
        var rnd = new Random(1);
        var flux = Enumerable.Range(0, 30000).Select(_ => (int)(Freq * (3 + rnd.NextDouble() * 37) * 1e-6)).ToList();
        var r = C64Flux.Analyze(new FluxTrack { Flux = flux, Index = [0, 14_400_000, 14_400_000], SampleFreq = Freq }, 34);
        Assert.False(r.HasData);
        Assert.Equal(TrackState.Bad, C64Disk.StateOf(r));
    }
}
