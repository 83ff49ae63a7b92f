/*
 * Plans which cylinders and heads to read from a colon-separated track spec, drives the flux
 * reader through that plan, and splits each captured track into revolutions of 25 ns interval
 * values. Read either writes one raw file per track as it goes, or collects every track keyed by
 * cyl*2+head and passes them to Save, which builds a single image with a header, a 168-entry
 * offset table and a checksum. SectorTrack keeps sector results across repeated reads and retries
 * with the PllSetting rescue list while sectors are still missing.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace RetroFluxer.Services
{
    public static class ScpDisk
    {
        /// <summary>
        /// Cyl and Head are the logical track stored in the image, while PhysCyl and PhysHead are
        /// where the drive actually seeks.
        /// </summary>
        public sealed record TrackSel(int Cyl, int Head, int PhysCyl, int PhysHead);

        /// <summary>
        /// Each part is name or name=value, a later part overrides an earlier one, and an unknown
        /// name throws. Example: "c=0-1:h=0:step=2:h0.off=+1" maps cylinder 0 to physical 1 and
        /// cylinder 1 to physical 3, both on head 0.
        /// </summary>
        public static List<TrackSel> Plan(string tspec, int defaultLastCyl = 81, int defaultHeads = 2)
        {
            var cyls = Enumerable.Range(0, defaultLastCyl + 1).ToList();
            var heads = Enumerable.Range(0, defaultHeads).ToList();
            int step = 1, h0 = 0, h1 = 0;
            bool hswap = false;
            foreach (string part in (tspec ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var kv = part.Split('=', 2);
                string name = kv[0].ToLowerInvariant();
                string val = kv.Length > 1 ? kv[1] : "";
                switch (name)
                {
                    case "c": cyls = Set(val); break;
                    case "h": heads = Set(val); break;
                    case "step": step = int.Parse(val); break;
                    case "hswap": hswap = true; break;
                    case "h0.off": h0 = int.Parse(val.TrimStart('+')); break;
                    case "h1.off": h1 = int.Parse(val.TrimStart('+')); break;
                    default: throw new NotSupportedException($"TSPEC „{part}“");
                }
            }
            var list = new List<TrackSel>();
            foreach (int c in cyls)
                foreach (int h in heads)
                {
                    // hswap changes only the physical side, so the image keeps the requested head
                    // numbering, and the offset is chosen by the physical head.
                    int ph = hswap ? 1 - h : h;
                    list.Add(new TrackSel(c, h, c * step + (ph == 0 ? h0 : h1), ph));
                }
            return list;
        }

        /// <summary>
        /// "0-3,7" yields 0,1,2,3,7. A reversed range such as "5-2" adds nothing, and duplicates
        /// are kept.
        /// </summary>
        private static List<int> Set(string v)
        {
            var r = new List<int>();
            foreach (string t in v.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var p = t.Split('-');
                int a = int.Parse(p[0]), b = p.Length > 1 ? int.Parse(p[1]) : a;
                for (int x = a; x <= b; x++) r.Add(x);
            }
            return r;
        }

        /// <summary>
        /// Progress is reported twice per track: before the seek with a null message, and after the
        /// read with a summary. Cancelling stops before the next track, but tracks already read are
        /// still saved.
        /// </summary>
        public static void Read(string port, string drive, IReadOnlyList<TrackSel> plan, int revs, string density,
            string path, Action<TrackSel, double, string?> progress, Func<bool> cancel,
            bool reverse = false, bool hardSectors = false, double adjustRev = 0)
        {
            var tracks = new SortedDictionary<int, List<(uint len, ushort[] dat)>>();
            // A .raw path switches to writing one file per track instead of a single image.
            bool kf = path.EndsWith(".raw", StringComparison.OrdinalIgnoreCase);
            string kfBase = kf ? FluxImages.Kryoflux.BaseName(path) : "";
            using var gw = new Greaseweazle(port) { ReverseRead = reverse, HardSectored = hardSectors };
            try
            {
                gw.SelectDrive(drive);
                // Only "low" or "high" drives pin 2; any other value leaves it untouched.
                if (density is "low" or "high") gw.SetPin(2, density == "high");
                gw.SeekTo(0, 0);
                int done = 0;
                foreach (var t in plan)
                {
                    if (cancel()) break;
                    progress(t, done * 100.0 / plan.Count, null);
                    gw.SeekTo(t.PhysCyl, t.PhysHead);
                    var ft = gw.ReadTrack(revs);
                    if (adjustRev > 0) ft = DriveParams.AdjustSpeed(ft, adjustRev);
                    var revsData = Revolutions(ft, revs);
                    // Using cyl*2+head as the key means a repeated plan entry overwrites the
                    // earlier read.
                    tracks[t.Cyl * 2 + t.Head] = revsData;
                    if (kf)
                        File.WriteAllBytes(FluxImages.Kryoflux.TrackFile(kfBase, t.Cyl, t.Head), FluxImages.Kryoflux.Encode(ft, Version));
                    done++;
                    int flux = revsData.Sum(r => r.dat.Count(x => x != 0));
                    // Ticks times 25e-6 gives milliseconds. For example, an average of 8,000,000
                    // ticks is 200 ms, which reports 300 U/min.
                    double rot = revsData.Count > 0 ? revsData.Average(r => r.len) * 25e-6 : 0;
                    progress(t, done * 100.0 / plan.Count,
                        $"T{t.Cyl}.{t.Head}: Raw Flux ({flux} flux in {revsData.Sum(r => (double)r.len) * 25e-6:0.00}ms, {(rot > 0 ? 60000 / rot : 0):0.0} U/min)");
                }
            }
            finally
            {
                // A failing cleanup seek is swallowed so that Release always runs.
                try { gw.SeekTo(0, 0); } catch { }
                gw.Release();
            }
            if (tracks.Count == 0) throw new InvalidOperationException("Keine Spur gelesen.");
            if (!kf) Save(path, tracks, revs);
        }

        private static string Version => (typeof(ScpDisk).Assembly.GetName().Version?.ToString(3) ?? "1");

        /// <summary>Spur in Umdrehungen (1 Tick = 25 ns).</summary>
        internal static List<(uint len, ushort[] dat)> Revolutions(FluxTrack ft, int revs)
        {
            // scale converts sample ticks into 25 ns ticks. For example, a SampleFreq of
            // 80,000,000 gives 0.5.
            double scale = 40_000_000.0 / ft.SampleFreq;
            var bound = new List<long>();
            long s = 0;
            // Index values are intervals, so the running sum turns them into absolute positions. n
            // index marks give at most n-1 revolutions, also capped by revs.
            foreach (long i in ft.Index) { s += i; bound.Add(s); }
            var r = new List<(uint, ushort[])>();
            int idx = 0; long t = 0; long last = -1;
            for (int k = 0; k + 1 < bound.Count && k < revs; k++)
            {
                long rs = bound[k], re = bound[k + 1];
                while (idx < ft.Flux.Count && t + ft.Flux[idx] <= rs) t += ft.Flux[idx++];
                var d = new List<ushort>();
                // After the first revolution, timing continues from the previous revolution's last
                // flux, so no interval is lost at the boundary. The first revolution measures from
                // its index.
                long prev = (k > 0 && last >= 0) ? last : (long)Math.Round(rs * scale);
                while (idx < ft.Flux.Count && t + ft.Flux[idx] <= re)
                {
                    t += ft.Flux[idx++];
                    long cur = (long)Math.Round(t * scale);
                    long diff = cur - prev; prev = cur;
                    // Long intervals are split so that each 0 stands for 65536. For example, 70000
                    // becomes 0 then 4464, and a zero remainder is stored as 1.
                    while (diff >= 65536) { d.Add(0); diff -= 65536; }
                    d.Add((ushort)Math.Max(1, diff));
                }
                if (d.Count > 0) last = prev;
                // The revolution length is the index-to-index span in 25 ns ticks.
                r.Add(((uint)Math.Round((re - rs) * scale), d.ToArray()));
            }
            return r;
        }

        /// <summary>
        /// The header takes bytes 0–15, and the offset table follows at 16. Each track block holds
        /// per-revolution length, count and offset, and then big-endian 16-bit flux values.
        /// </summary>
        internal static void Save(string path, SortedDictionary<int, List<(uint len, ushort[] dat)>> tracks, int revs)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            // Requires at least one track, since First throws on an empty set; Read checks this
            // before calling.
            int min = tracks.Keys.First(), max = tracks.Keys.Last();
            w.Write("SCP"u8.ToArray()); w.Write((byte)0); w.Write((byte)0x80); w.Write((byte)revs);
            w.Write((byte)min); w.Write((byte)max); w.Write((byte)0x03); w.Write((byte)0);
            bool side0 = tracks.Keys.Any(k => k % 2 == 0), side1 = tracks.Keys.Any(k => k % 2 == 1);
            // The side byte is 0 when both even and odd keys occur, 1 for even keys only, and 2
            // for odd keys only.
            w.Write((byte)(side0 && side1 ? 0 : side0 ? 1 : 2)); w.Write((byte)0); w.Write(0u);
            long offsetsPos = m.Position;
            w.Write(new byte[168 * 4]);
            var offsets = new uint[168];
            foreach (var (c, revsData) in tracks)
            {
                // Keys of 168 and above get neither a block nor a table entry.
                if (c >= 168) continue;
                long start = m.Position; offsets[c] = (uint)start;
                w.Write("TRK"u8.ToArray()); w.Write((byte)c);
                // Data offsets are relative to the block start and begin after the 4-byte tag and
                // 12 bytes per revolution, so 3 revolutions start at 40.
                uint cur = (uint)(4 + revsData.Count * 12);
                foreach (var (len, dat) in revsData) { w.Write(len); w.Write((uint)dat.Length); w.Write(cur); cur += (uint)(dat.Length * 2); }
                foreach (var (_, dat) in revsData) foreach (ushort d in dat) { w.Write((byte)(d >> 8)); w.Write((byte)d); }
            }
            m.Position = offsetsPos;
            foreach (uint o in offsets) w.Write(o);
            var arr = m.ToArray();
            // The byte sum wraps at 32 bits and starts after byte 15, so the stored value at 12 is
            // not part of its own sum.
            uint sum = 0; for (int i = 16; i < arr.Length; i++) sum += arr[i];
            BitConverter.GetBytes(sum).CopyTo(arr, 12);
            File.WriteAllBytes(path, arr);
        }
    }

    /// <summary>Bit-Zelle und Phasenkorrektur der PLL.</summary>
    public readonly record struct PllSetting(double Period, double Phase, double LowpassUs = 0)
    {
        /// <summary>
        /// Used for every plain read and also first in the rescue list.
        /// </summary>
        public static readonly PllSetting Normal = new(0.05, 0.60, 0);

        /// <summary>Rettungsversuche: engere und weitere Fenster, schließlich die Tiefpass-Stufen.</summary>
        public static readonly PllSetting[] Rescue = { Normal, new(0.02, 0.40), new(0.01, 0.75), new(0.10, 0.80), new(0.05, 0.30), new(0.15, 0.50), new(0.05, 0.60, 1.2), new(0.02, 0.60, 2.4) };
    }

    /// <summary>Sektorweiser Fortschritt: Ergebnis je Sektor zwischen Laufwerksversuchen halten.</summary>
    public abstract class SectorTrack
    {
        public required int Cyl { get; init; }
        public required int Head { get; init; }
        public IReadOnlySet<int> Rescued { get; private set; } = new HashSet<int>();
        public int Reads;
        public abstract int Expected { get; }
        /// <summary>
        /// Caches FindMissing; Add refreshes it after each Decode so that Complete reflects the
        /// latest attempt.
        /// </summary>
        private IReadOnlyList<int>? _missing;
        public IReadOnlyList<int> Missing => _missing ??= FindMissing();
        protected abstract IReadOnlyList<int> FindMissing();
        protected abstract void Decode(FluxTrack t, PllSetting pll, bool rescue);
        public int Found => Expected - Missing.Count;
        public bool Complete => Missing.Count == 0;
        public abstract byte[] Bytes();

        /// <summary>Dekodieren. Rückgabe: die in diesem Lauf neu gewonnenen Sektoren.</summary>
        public List<int> Add(FluxTrack t, bool rescue = false)
        {
            // Reads counts every call, including rescue passes.
            Reads++;
            var before = Missing.ToList();
            // Settings are tried in order and stop at the first one that leaves nothing missing.
            foreach (var p in rescue ? PllSetting.Rescue : new[] { PllSetting.Normal })
            {
                Decode(t, p, rescue);
                _missing = FindMissing();
                if (Complete) break;
            }
            var now = Missing.ToHashSet();
            // Only sectors missing before this call and present now are returned.
            var got = before.Where(s => !now.Contains(s)).ToList();
            // Rescued accumulates across calls and is never reduced.
            if (rescue && got.Count > 0) Rescued = new HashSet<int>([.. Rescued, .. got]);
            return got;
        }
    }
}
