using System.IO;
using RetroFluxer.Services;
using Xunit;

namespace RetroFluxer.Tests;

public class TrackAnalysisTests
{
    const double Freq = 40e6;

    // One revolution of a sector image as the program makes it: MfmWriter's cells, filled up to the
    // standard length of the format (as DiskXray does for sector images).
    static ImageTrack Rev(MfmFormat f, byte[] img, int cyl, int head, Action<byte[]>? change = null, Func<int, double>? perMille = null)
    {
        var bits = MfmWriter.EncodeTrack(f, img, cyl, head).ToList();
        int total = (int)Math.Round(60.0 / f.Rpm / (f.CellUs * 1e-6));
        while (bits.Count < total) bits.Add((byte)(bits[^1] == 0 ? 1 : 0));
        var cells = bits.ToArray();
        change?.Invoke(cells);
        return ImageTrack.FromBits(cyl, head, cells, 60.0 / f.Rpm, perMille);
    }

    // The revolutions one after the other at 40 MHz, each starting at its index.
    static FluxTrack Flux(params ImageTrack[] revs)
    {
        var flux = new List<int>();
        double acc = 0, tail = 0;
        long last = 0;
        foreach (var r in revs)
            for (int i = 0; i < r.Flux.Length; i++)
            {
                acc += (r.Flux[i] + (i == 0 ? tail : 0)) * Freq;
                flux.Add((int)(Math.Round(acc) - last));
                last = (long)Math.Round(acc);
                if (i == r.Flux.Length - 1) tail = r.TailSeconds;
            }
        long n = (long)Math.Round(revs[0].RevSeconds * Freq);
        return new FluxTrack { Flux = flux, Index = [0, .. revs.Select(_ => n)], SampleFreq = Freq };
    }

    static (MfmFormat, byte[]) Image(string id)
    {
        var f = MfmDisk.Get(id)!;
        var img = new byte[f.ImageBytes];
        new Random(1).NextBytes(img);
        return (f, img);
    }

    // Clears the first data bit that is set from cell 4000 on, inside the first sector's data
    // (data cells are the odd ones on both formats).
    static void Damage(byte[] c) { int i = 4001; while (c[i] == 0) i += 2; c[i] = 0; }

    // No flux over the last 600 cells: a track whose writing stops before the index (the surface
    // test writes 98.5 % of a revolution).
    static void StopsBeforeIndex(byte[] c) => Array.Clear(c, c.Length - 600, 600);

    // Other cells over 512 cells of the first sector's data, a different pattern for each period.
    static Action<byte[]> Fuzz(int period) => c => { for (int i = 4000; i < 4512; i++) c[i] = (byte)(i % period == 0 ? 1 : 0); };

    static string Scp(params (int Key, FluxTrack Track)[] tracks)
    {
        var path = Path.Combine(Path.GetTempPath(), $"ta-{Guid.NewGuid():N}.scp");
        int revs = tracks[0].Track.Index.Count - 1;
        ScpDisk.Save(path, new SortedDictionary<int, List<(uint, ushort[])>>(
            tracks.ToDictionary(t => t.Key, t => ScpDisk.Revolutions(t.Track, revs))), revs);
        return path;
    }

    [Fact]
    public void ScpWrittenByScpDiskReadsBackWithTheSameFlux()
    {
        // One gap longer than 16 bits, written as an overflow word; the index falls inside an interval.
        var flux = Enumerable.Range(0, 3000).Select(i => 80 + i % 7 * 40).ToList();
        flux[1234] = 70000;
        long first = flux.Take(1500).Sum(x => (long)x) + 10;
        var t = new FluxTrack { Flux = flux, Index = [0, first, flux.Sum(x => (long)x) - first], SampleFreq = Freq };
        var path = Scp((0, t), (3, t));
        try
        {
            var back = TrackAnalysis.ReadScp(path);
            Assert.Equal([0, 3], back.Select(x => x.Item1));
            Assert.Equal(flux, back[1].Item2.Flux);
            Assert.Equal(t.Index, back[1].Item2.Index);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AFileThatIsNoScpIsRefused()
    {
        var path = Path.Combine(Path.GetTempPath(), $"ta-{Guid.NewGuid():N}.scp");
        File.WriteAllText(path, "kein Flux");
        try { Assert.Throws<InvalidDataException>(() => TrackAnalysis.AnalyzeScp(path, "amiga", null)); }
        finally { File.Delete(path); }
    }

    [Theory]
    [InlineData("amiga", "amiga.amigados")]
    [InlineData("atari", "atarist.720")]
    public void WrittenTrackIsStandardAndOneWithADamagedSectorIsNot(string system, string id)
    {
        var (f, img) = Image(id);
        var good = Rev(f, img, 3, 1, StopsBeforeIndex);
        var r = TrackAnalysis.Mfm(Flux(good, good, good), 3, 1, system);
        Assert.True(r.Standard, r.Detail);
        Assert.Equal(TrackState.Good, r.State);
        Assert.InRange(r.LengthPct, -1, 1);

        var bad = Rev(f, img, 3, 1, Damage);
        r = TrackAnalysis.Mfm(Flux(bad, bad, bad), 3, 1, system);
        Assert.False(r.Standard);
        Assert.Contains(r.Notes, n => n.StartsWith("Sektor 0") || n.StartsWith("Sektor 1"));
    }

    [Fact]
    public void ChangingSectorAndDenseStretchAreNotedForTheProtectionCheck()
    {
        var (f, img) = Image("atarist.720");
        var good = Rev(f, img, 0, 1);
        var weak = TrackAnalysis.Mfm(Flux(good, Rev(f, img, 0, 1, Fuzz(3)), good, Rev(f, img, 0, 1, Fuzz(4))), 0, 1, "atari");
        Assert.Contains(weak.Notes, n => n.StartsWith("Weak"));
        Assert.True(weak.WeakBytes > 0);

        // Cells 6 % longer over a fifth of the revolution (Copylock on cylinder 0, head 1)
        var dense = Rev(f, img, 0, 1, perMille: i => i is > 40000 and < 60000 ? 1060 : 1000);
        var r = TrackAnalysis.Mfm(Flux(dense, dense, dense), 0, 1, "atari");
        var zone = Assert.Single(r.Zones);
        Assert.InRange(zone.Dev, 4, 8);
        Assert.Contains("Copylock", ProtectionCheck.FromAnalysis([r], "atari").Headline);
    }

    [Fact]
    public void CopyComparedWithItsOriginalNamesTheTrackThatDiffers()
    {
        var (f, img) = Image("amiga.amigados");
        FluxTrack T(int cyl, int head, Action<byte[]>? change = null) { var r = Rev(f, img, cyl, head, change); return Flux(r, r, r); }
        var orig = Scp((0, T(0, 0)), (3, T(1, 1)));
        var copy = Scp((0, T(0, 0)), (3, T(1, 1, Damage)));
        try
        {
            var src = TrackAnalysis.AnalyzeScp(orig, "amiga", null);
            var (ok, text) = TrackAnalysis.Verdict(TrackAnalysis.Compare(src, src));
            Assert.True(ok, text);
            Assert.Contains("identisch", text);

            var rows = TrackAnalysis.Compare(src, TrackAnalysis.AnalyzeScp(copy, "amiga", null));
            (ok, text) = TrackAnalysis.Verdict(rows);
            Assert.False(ok);
            Assert.Contains("1.1", text);
            Assert.DoesNotContain("0.0", text);
        }
        finally { File.Delete(orig); File.Delete(copy); }
    }
}
