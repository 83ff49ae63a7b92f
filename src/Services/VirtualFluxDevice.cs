/*
 * Emulates a floppy drive in memory, backed by a flux image file. The constructor loads each track
 * from the file, rescaled to a fixed 0.2-second revolution, into a dictionary keyed by cylinder
 * and head. SeekTo sets the position that ReadTrack, WriteTrack and EraseTrack act on. Writes and
 * erases mark the device dirty, and Save, which Dispose also runs, writes the tracks back as SCP
 * revolutions or deletes the file when none remain.
 */
using System.IO;

namespace RetroFluxer.Services;

/// <summary>
/// Ein virtuelles Diskettenlaufwerk, getragen von einem Disk-Abzug. Für Tests am Stand ohne Gerät.
/// </summary>
public sealed class VirtualFluxDevice : IFluxDevice, IDisposable
{
    public const string Port = "VIRTUAL";

    public double SampleFreq => 72_000_000.0;

    private const double Rev = 0.2;              // Sekunden je Umlauf
    private readonly string _path;
    private int _cyl;
    private int _head;
    private bool _dirty;

    /// <summary>Je Spur ein Umlauf als Zeitabstände in Sekunden und die Restzeit bis zum Ende des Umlaufs.</summary>
    private readonly Dictionary<(int, int), (double[] Flux, double Gap)> _tracks = new();
    private readonly Random _rnd = new(1);

    public VirtualFluxDevice(string path)
    {
        _path = path;
        if (!File.Exists(path)) return;
        foreach (var (side, tr) in FluxImages.Read(path))
        {
            var img = TrackImage.FromRevolution(side / 2, side % 2, tr);
            if (img.Empty) continue;
            // For example, an image revolution of 0.25 s gives k = 0.8, so a 5 µs interval becomes
            // 4 µs and the track fills exactly Rev.
            var k = Rev / img.RevSeconds;      // auf einen Umlauf von Rev Sekunden umrechnen
            _tracks[(side / 2, side % 2)] = (img.Flux.Select(x => x * k).ToArray(), img.TailSeconds * k);
        }
    }

    /// <summary>Auf diesem Laufwerk gibt es nichts zu wählen oder anzuschalten.</summary>
    public void SelectDrive(string drive) { }
    public void SeekTo(int cyl, int head = 0) { _cyl = cyl; _head = head; }
    public void SetPin(int pin, bool high) { }
    public void MotorOff(string drive) { }
    public void Release() { }

    public FluxTrack ReadTrack(int revs)
    {
        revs = Math.Max(1, revs);
        // 0.2 s × 72 MHz = 14,400,000 samples; every index entry after the leading zero is this
        // fixed distance.
        var per = (long)Math.Round(Rev * SampleFreq);
        var flux = new List<int>();
        if (_tracks.TryGetValue((_cyl, _head), out var t) && t.Flux.Length > 0)
        {
            // t0 holds absolute time in samples as a double, and each value is a difference of
            // rounded absolute positions, so rounding errors do not build up across revolutions.
            var t0 = 0.0;
            long prev = 0;
            for (int r = 0; r < revs; r++)
            {
                // The stored gap after the last edge is added, so each further revolution starts
                // exactly one revolution later.
                if (r > 0) t0 += t.Gap * SampleFreq;
                foreach (var dt in t.Flux)
                {
                    t0 += dt * SampleFreq;
                    var abs = (long)Math.Round(t0);
                    flux.Add((int)(abs - prev));
                    prev = abs;
                }
            }
        }
        else for (long i = 0; i < per * revs;)
            {
                // 3 to 40 µs at 72 samples per µs gives 216 to 2880 samples, repeated until at
                // least per × revs samples are filled.
                int f = (int)(SampleFreq * (3 + _rnd.NextDouble() * 37) * 1e-6); // leere Spur: Rauschen
                flux.Add(f); i += f;
            }
        var idx = new List<long> { 0 };
        for (int r = 0; r < revs; r++) idx.Add(per);
        return FluxMonitor.Report(_cyl, _head, new FluxTrack { Flux = flux, Index = idx, SampleFreq = SampleFreq });
    }

    public void WriteTrack(IEnumerable<int> flux, bool terminateAtIndex = true, bool astableGaps = false)
    {
        _dirty = true;
        if (astableGaps) { _tracks.Remove((_cyl, _head)); return; }
        var rev = Rev * SampleFreq;
        var t = new List<double>();
        // t holds the cumulative sample position of each edge, and a ends as the total length.
        double a = 0; foreach (var f in flux) { a += f; t.Add(a); }
        var dur = a;
        var keep = new List<double>();
        if (terminateAtIndex || dur <= rev)
            keep = t.Where(x => x < rev).ToList();     // auf eine Umdrehung beschnitten, überzählige Flanken weg
        else
        {   // länger als ein Umlauf: das Ende wird um einen Umlauf zurückgefaltet und ersetzt den Anfang
            // For example, at dur = 1.25 revolutions, cut is 0.25 revolutions. Edges past rev
            // shift back into [0, cut) and replace the edges that were dropped there.
            var cut = dur - rev;
            keep.AddRange(t.Where(x => x >= cut && x < rev));
            keep.AddRange(t.Where(x => x >= rev).Select(x => x - rev));
            keep.Sort();
        }
        // With fewer than 100 edges the track is dropped, so later reads return noise.
        if (keep.Count < 100) { _tracks.Remove((_cyl, _head)); return; }
        var deltas = new double[keep.Count];
        double prev = 0;
        for (int i = 0; i < keep.Count; i++) { deltas[i] = (keep[i] - prev) / SampleFreq; prev = keep[i]; }
        // The remaining time after the last edge becomes the gap that ReadTrack inserts between
        // revolutions.
        _tracks[(_cyl, _head)] = (deltas, (rev - prev) / SampleFreq);
    }

    public void EraseTrack(double seconds = 0.25) { _dirty = true; _tracks.Remove((_cyl, _head)); }
    public void EraseTrackHighFreq(double revolutionSeconds) => EraseTrack(0.25);

    public void Save()
    {
        if (!_dirty) return;
        var tracks = new SortedDictionary<int, List<(uint, ushort[])>>();
        foreach (var ((c, h), (d, _)) in _tracks)
        {
            // Cylinder and head are merged as c × 2 + h.
            int trk = c * 2 + h;
            if (trk >= 168) continue;                     // mehr Spuren fasst das SCP-Format nicht
            var revs = new List<(uint, ushort[])>();
            var prev = 0L;
            // zwei Umläufe derselben Spur; der zweite beginnt nach einem Index
            for (int r = 0; r < 2; r++)
            {
                var vals = new List<ushort>(d.Length);
                // The second copy starts at Rev, and prev carries over, so its first delta
                // includes the end-of-revolution gap.
                double t = r * Rev;
                foreach (var dt in d)
                {
                    t += dt;
                    long abs = (long)Math.Round(t * 40e6);
                    long delta = abs - prev; prev = abs;
                    // Each delta of 65536 ticks or more is emitted as zero entries, each worth
                    // 65536 ticks, plus the remainder. A remainder of zero is written as 1.
                    while (delta >= 65536) { vals.Add(0); delta -= 65536; }
                    vals.Add((ushort)Math.Max(1, delta));
                }
                revs.Add(((uint)Math.Round(Rev * 40e6), vals.ToArray()));   // Umlaufdauer in Takten
            }
            tracks[trk] = revs;
        }
        // With no tracks left, the image file is removed.
        if (tracks.Count == 0) { try { File.Delete(_path); } catch { } }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            ScpDisk.Save(_path, tracks, 2);
        }
        _dirty = false;
    }

    public void Dispose() => Save();
}
