/*
 * Turns a disk file into a per-track map of what is recorded where. Load picks a reader by file
 * type and builds one deferred job per cylinder and head that yields a FluxTrack. Flux recordings
 * are used as they are, while C64 track images, sector images and other track images are first
 * rendered into synthetic flux at the fixed Freq sample rate. The jobs run in parallel through
 * Analyze, which estimates the cell width, runs a software PLL and tries the Amiga, IBM MFM, CBM
 * GCR, Apple GCR and FM decoders in turn. It then groups finds across revolutions, marks weak
 * zones and fills the Kinds and Level arrays over Bins slices. Afterwards a protection name is
 * derived, and MarkFound can later fold in the sectors a real read recovered and repaint the
 * track.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace RetroFluxer.Services;

/// <summary>
/// Disketten-Röntgen: durchsucht die Flux-Rohdaten einer Diskette auf allen Lagen nach bekannten Mustern.
/// Sync-Marken, Vorsatzdaten und aufgezeichnete Daten werden markiert –
/// so sieht man auf einen Blick, ob eine Diskette ganz unformatiert ist, nur bestimmte Spuren nutzt,
/// ein nicht standardgemäßes Format verwendet oder Spuren mit schwachen Zonen aufgezeichnet hat.
/// </summary>
public static class DiskXray
{
	/// <summary>
	/// Number of equal slices one revolution is divided into for Kinds and Level; a fraction f of
	/// the revolution maps to bin (int)(f * Bins).
	/// </summary>
	private const int Bins = 7200;
	/// <summary>
	/// Sample rate of all flux synthesized from images: 0.2 s of revolution becomes 8,000,000
	/// ticks.
	/// </summary>
	private const double Freq = 40e6;
	/// <summary>
	/// Lower-case extensions accepted by Supported and offered in Pattern; Load still picks the
	/// reader itself and throws NotSupportedException when none fits.
	/// </summary>
	private static readonly string[] Exts = [".scp", ".raw", ".a2r", ".ipf", ".hfe", ".woz", ".atx", ".dmk",
		".edsk", ".dsk", ".g64", ".nib", ".nbz", ".d64", ".adf", ".st", ".msa", ".img", ".ima", ".d81"];
	/// <summary>
	/// File-dialog filter of the form "*.scp;*.raw;…", built from Exts in order.
	/// </summary>
	public static string Pattern => string.Join(";", Exts.Select(e => "*" + e));
	/// <summary>
	/// Compares only the lower-cased extension, so "DISK.ADF" matches ".adf".
	/// </summary>
	public static bool Supported(string path) => Exts.Contains(Path.GetExtension(path).ToLowerInvariant());

	// FNV-1a über den Inhalt eines Sektors
	private const ulong Seed = 0xCBF29CE484222325;
	/// <summary>
	/// One FNV-1a step that mixes the 32-bit pattern of v into h; negative values enter through
	/// their unsigned bit pattern.
	/// </summary>
	private static ulong Fnv(ulong h, int v) => (h ^ (uint)v) * 0x100000001B3UL;

	/// <summary>
	/// Lädt eine Flux-Aufnahme oder ein Abbild und wertet alle Lagen aus.
	/// </summary>
	/// <param name="progress">0..100: Sichten und Auswerten aller Lagen (die lange Phase).</param>
	public static XrayDisk Load(string path, Action<double>? progress = null, CancellationToken ct = default)
	{
		var ext = Path.GetExtension(path).ToLowerInvariant();
		var d = new XrayDisk { Title = Path.GetFileName(path) };
		// Each job produces its flux only when invoked, so reading, synthesis and decoding all
		// happen inside the parallel loop below.
		var jobs = new List<(int cyl, int head, Func<FluxTrack> read)>();
		// Set only for C64 track images; a non-null value sends protection detection to DetectG64
		// instead of the flux-based checks.
		G64? g64 = null;

		if (FluxImages.IsFluxFile(path))
		{
			d.Source = XraySource.Flux;
			foreach (var (key, t) in FluxImages.Read(path))
			{
				// Flux keys interleave the heads: key 5 becomes cylinder 2, head 1.
				int cyl = key / 2, head = key % 2;
				// The foreach variable is fresh in each iteration, so every lambda returns its own
				// track.
				jobs.Add((cyl, head, () => t));
			}
		}
		else if (ext is ".g64" or ".nib" or ".nbz" or ".d64")
		{
			// A .d64 is a sector image that is converted to GCR tracks here, while .g64, .nib and
			// .nbz are already track-level.
			d.Source = ext == ".d64" ? XraySource.Image : XraySource.TrackImage;
			var raw = File.ReadAllBytes(path);
			// A .d64 whose length matches no known track count is rejected before conversion.
			if (ext == ".d64" && D64Gcr.TracksOf(raw.Length) is null)
				throw new InvalidDataException("Die Größe des Abbilds passt zu keinem bekannten Format.");
			// .g64 bytes are used directly, .d64 goes through D64Gcr.ToG64 and .nib/.nbz go
			// through Nib.ToG64; a null result is rejected just below.
			var bytes = ext == ".g64" ? raw : ext == ".d64" ? D64Gcr.ToG64(raw) : Nib.ToG64(raw);
			g64 = bytes == null ? null : G64.Parse(bytes);
			if (g64 == null) throw new InvalidDataException("Das Abbild ist beschädigt oder kein gültiges C64-Spurabbild.");
			// Odd keys are skipped and even keys are halved, so key 34 becomes cylinder 17 on head
			// 0.
			foreach (var (key, (tb, speed)) in g64.RawTracks.Where(k => k.Key % 2 == 0))
			{
				int cyl = key / 2;
				// Copies the tuple into locals so that each lambda keeps its own track bytes and
				// speed.
				var (b, s) = (tb, speed);
				// Renders one 0.2 s revolution of flux, which Repeat turns into four index-aligned
				// revolutions.
				jobs.Add((cyl, 0, () => Repeat(C64Flux.TrackToFlux(b, s, 0.2, Freq, 0, false, false), 0.2)));
			}
		}
		else if (TrackImage.Supported(path))
		{
			d.Source = XraySource.TrackImage;
			// Tracks flagged Empty produce no job, so they are left out of the result instead of
			// being shown as unformatted.
			foreach (var t in TrackImage.Load(path, null, 83))
				if (!t.Empty) jobs.Add((t.Cyl, t.Head, () => FromImage(t)));
		}
		else if (MfmDisk.SupportsImage(ext))
		{
			d.Source = XraySource.SectorImage;
			var img = MfmDisk.LoadImage(path);
			// The extension selects the family of format ids to search: .adf uses amiga., .st and
			// .msa use atarist., .d81 uses commodore., and every other extension uses ibm.
			var pre = ext == ".adf" ? "amiga." : ext is ".st" or ".msa" ? "atarist." : ext == ".d81" ? "commodore." : "ibm.";
			// The first format of that family whose geometry accounts for the image length wins,
			// so list order decides between formats of equal size.
			var f = MfmDisk.Formats.FirstOrDefault(x => x.Id.StartsWith(pre)
				&& MfmWriter.CylsOf(x, img.Length) != null)
				?? throw new InvalidDataException("Die Größe des Abbilds passt zu keinem bekannten Format.");
			int cyls = MfmWriter.CylsOf(f, img.Length)!.Value;
			// Revolution time in seconds: 300 rpm gives 0.2 s.
			double rev = 60.0 / f.Rpm;
			for (int cyl = 0; cyl < cyls; cyl++)
				for (int head = 0; head < f.Heads; head++)
				{
					// The for-loop variables are shared across iterations, so without these copies
					// every job would encode the final cylinder and head.
					int cc = cyl, hh = head;
					jobs.Add((cyl, head, () =>
					{
						var bits = MfmWriter.EncodeTrack(f, img, cc, hh).ToList();
						// Cells per revolution: 0.2 s with 2 µs cells gives 100,000.
						int total = (int)Math.Round(rev / (f.CellUs * 1e-6));
						while (bits.Count < total) bits.Add((byte)(bits[^1] == 0 ? 1 : 0));
						return FromImage(ImageTrack.FromBits(cc, hh, [.. bits], rev));
					}));
				}
		}
		else throw new NotSupportedException("Dieses Dateiformat kann das Disketten-Röntgen nicht anzeigen.");

		if (jobs.Count == 0) throw new InvalidDataException("Keine Spuren in der Datei.");

		// Results are stored by job index, so the track order matches the job order no matter
		// which thread finishes first.
		var res = new XrayTrack[jobs.Count];
		// Shared progress counter that the worker threads advance atomically.
		int done = 0;
		// One core is left free; cancelling ct stops new iterations and surfaces as
		// OperationCanceledException.
		Parallel.For(0, jobs.Count, new ParallelOptions { CancellationToken = ct,
			MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) },
			i => { res[i] = Analyze(jobs[i].read(), jobs[i].cyl, jobs[i].head); progress?.Invoke(100.0 * Interlocked.Increment(ref done) / jobs.Count); });
		d.PutAll(res);
		// Without a G64, C64 disks go through C64Protection and all other disks through
		// MfmProtection. With a G64, only track images are checked by DetectG64, so a .d64 gets
		// null.
		d.Protection = g64 == null ? d.C64 ? C64Protection(d.C64Tracks())
			: MfmProtection(d)
			: d.Source == XraySource.TrackImage ? CopyProtections.DetectG64(g64)?.Protection.Name : null;
		return d;
	}

	// GCR-Rückübersetzung: 5-Bit-Code → Nibble, -1 = ungültig
	private static readonly int[] CbmInv = BuildCbm();
	private static int[] BuildCbm()
	{
		// Index n holds the code for nibble n; the loop below inverts it.
		int[] gcr = [10, 11, 18, 19, 14, 15, 22, 23, 9, 25, 26, 27, 13, 29, 30, 21];
		var inv = Enumerable.Repeat(-1, 32).ToArray();
		for (int n = 0; n < 16; n++) inv[gcr[n]] = n;
		return inv;
	}

	/// <summary>
	/// Rebuilds a G64 from decoded flux tracks and runs G64 protection detection on it. Tracks are
	/// analysed in parallel on half the cores, and odd keys are kept only when IsCrosstalk does not
	/// flag them. With fewer than 18 decoded tracks the result is null.
	/// </summary>
	public static string C64Protection(IReadOnlyList<(int Key, FluxTrack Track)> tracks)
	{
		// Concurrent because the parallel body writes to it from several threads.
		var data = new System.Collections.Concurrent.ConcurrentDictionary<int, (byte[], int)>();
		Parallel.ForEach(tracks, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) },
			x => { var r = C64Flux.Analyze(x.Track, x.Key); if (r.HasData && (x.Key % 2 == 0 || !TrackAnalysis.IsCrosstalk(x.Key, r.Info))) data[x.Key] = (r.Data, r.Zone); });
		if (data.Count < 18) return null;
		// SortedDictionary hands the tracks to G64.Build in key order.
		var g = G64.Parse(G64.Build(new SortedDictionary<int, (byte[], int)>(data)));
		return g == null ? null : CopyProtections.DetectG64(g)?.Protection.Name;
	}

	/// <summary>
	/// Gives a headline only for MFM-style flux disks. C64 disks, sector images and Apple,
	/// Macintosh or FM encodings are skipped, and at least half of all tracks must be non-GCR with
	/// a cell between 1.4 and 2.6 µs. Only ProtectionCheck level 2 yields a result.
	/// </summary>
	public static string? MfmProtection(XrayDisk d)
	{
		if (d.C64 || d.Source == XraySource.SectorImage || d.Encoding is "Apple-GCR" or "Macintosh-GCR" or "IBM-FM")
			return null;
		var reports = d.Tracks.Where(t => !t.Gcr && t.CellUs is > 1.4 and < 2.6).Select(t => t.Report).ToList();
		// For example, 160 tracks need at least 80 qualifying reports.
		if (reports.Count == 0 || reports.Count < d.Tracks.Count() / 2) return null;
		var pr = ProtectionCheck.FromAnalysis(reports, d.AnalysisSystem);
		return pr.Level == 2 ? pr.Headline : null;
	}

	/// <summary>
	/// Turns an image track into four revolutions of flux; a revolution time of zero or less falls
	/// back to 0.2 s.
	/// </summary>
	internal static FluxTrack FromImage(ImageTrack t)
	{
		long n = (long)Math.Round((t.RevSeconds > 0 ? t.RevSeconds : 0.2) * Freq);
		// Index lists the first position followed by step lengths, which Analyze sums to 0, n, 2n
		// and 3n.
		return new() { Flux = t.RepeatedTicks(4, Freq), Index = [0, n, n, n], SampleFreq = Freq };
	}

	/// <summary>Eine Umdrehung aus einer: wiederholen, gleiche Summe beibehalten.</summary>
	static FluxTrack Repeat(List<int> one, double rev)
	{
		// Ticks per revolution: 0.2 s at 40 MHz is 8,000,000.
		long total = (long)Math.Round(rev * Freq);
		long s = 0;
		var seg = new List<int>(one.Count);
		// Keeps whole intervals only while they fit; the interval that would cross the revolution
		// end is dropped rather than split.
		foreach (int f in one) { if (s + f > total) break; s += f; seg.Add(f); }
		// Ticks left between the last kept interval and the revolution end.
		int rest = (int)(total - s);
		var flux = new List<int>(seg.Count * 4);
		for (int r = 0; r < 4; r++)
			for (int i = 0; i < seg.Count; i++)
				flux.Add(seg[i] + (i == 0 && r > 0 ? rest : 0));
		return new() { Flux = flux, Index = [0, total, total, total], SampleFreq = Freq };
	}

	// ---------- eine Spur ----------

	private sealed class Found
	{
		/// <summary>
		/// One decoded item: P0..P1 are bit positions in the PLL stream, Sector and HCyl stay -1
		/// when unknown, and Ok means the checksum or marker test passed.
		/// </summary>
		public XrayKind Kind;
		public int P0, P1, Sector = -1, HCyl = -1, Size;
		/// <summary>
		/// NoData stays set on a header until a nearby data mark turns up; Deleted marks a block
		/// found behind a deleted-data mark.
		/// </summary>
		public bool Ok, Deleted, NoData;
		public ulong Hash;     // Inhaltsprüfsumme
	}
	private sealed class BitStream
	{
		/// <summary>
		/// B holds one bit per cell and T the flux time of each bit; only the first N entries are
		/// filled.
		/// </summary>
		public byte[] B = [];
		public double[] T = [];
		/// <summary>
		/// Valid counts headers that passed their check; a decoder that finds none clears Found and
		/// leaves Encoding empty.
		/// </summary>
		public int N, Valid;
		public List<Found> Found = [];
		public string Encoding = "";
		/// <summary>
		/// Reads n bits from p as a big-endian word and pads with zeros past N; n must not exceed
		/// 32.
		/// </summary>
		public uint Word(int p, int n) { uint v = 0; for (int i = 0; i < n; i++) v = v << 1 | (uint)(p + i < N ? B[p + i] : 0); return v; }
		/// <summary>
		/// Takes the data bits of an MFM byte at p+1, p+3, …, p+15 and skips the clock bits; there
		/// is no bounds check against N.
		/// </summary>
		public int Byte(int p) { int v = 0; for (int i = 0; i < 8; i++) v = v << 1 | B[p + 2 * i + 1]; return v; }
		/// <summary>
		/// Eight consecutive bits as one byte, for layouts in which every cell is a data bit.
		/// </summary>
		public int Raw8(int p) { int v = 0; for (int i = 0; i < 8; i++) v = v << 1 | B[p + i]; return v; }
	}

	/// <summary>
	/// Wertet eine Spur aus: Zellbreite schätzen, Format erkennen, Funde aller Umdrehungen
	/// zu Segmenten zusammenfassen, schwache Zonen und Füllstufen bestimmen.
	/// </summary>
	public static XrayTrack Analyze(FluxTrack ft, int cyl, int head)
	{
		// Starts out unformatted, so every early return below reports an unformatted track.
		var t = new XrayTrack { Cyl = cyl, Head = head, RevSeconds = ft.RevolutionSeconds, Unformatted = true };
		// Blank report, which is also reused when the track is finally judged unformatted.
		TrackReport Empty() => new() { Cyl = cyl, Head = head, Name = $"{cyl}.{head}", Rpm = 60 / t.RevSeconds, Unformatted = true };
		t.Report = Empty();
		// Needs at least two index entries and 1000 intervals.
		if (ft.Index.Count < 2 || ft.Flux.Count < 1000) return t;

		var flux = ft.Flux;
		// Index entries after the first are step lengths; this turns them into absolute tick
		// positions.
		var idx = new List<long> { ft.Index[0] };
		foreach (long step in ft.Index.Skip(1)) idx.Add(idx[^1] + step);
		long sum = 0;
		foreach (int f in flux) sum += f;
		while (idx.Count > 2 && idx[^1] > sum + (idx[1] - idx[0]) / 50) idx.RemoveAt(idx.Count - 1);
		t.Revs = idx.Count - 1;

		// nur eine Umdrehung: auf die Indexstrecke zuschneiden und einmal umlaufend anhängen
		if (t.Revs == 1)
		{
			// With a single revolution, the stream is cut to the index span and appended after
			// itself, so that analysis can wrap around.
			long from = idx[0], to = idx[1], pos = 0;
			var one = new List<int>(flux.Count);
			foreach (int f in flux)
			{
				long a = pos; pos += f;
				if (pos <= from) continue;
				if (pos > to) break;
				// The first kept interval is shortened so it begins at the index.
				one.Add((int)(pos - Math.Max(a, from)));
			}
			if (one.Count < 1000) return t;
			long len = to - from, used = 0;
			foreach (int f in one) used += f;
			// The wrap interval carries the unused tail plus the first interval. With len
			// 8,000,000, used 7,999,700 and one[0] 160 it is 460 ticks, so the copy's first
			// transition lands exactly one revolution after the original.
			flux = new List<int>(one) { (int)(len - used) + one[0] };
			flux.AddRange(one.Skip(1));
			// The index now spans only the first copy, so Revs stays 1.
			idx = [0, len];
		}

		// kürzestes übliches Intervall = eine Zelle bei GCR, zwei Zellen bei MFM
		double freq = ft.SampleFreq;
		// Skips up to 2000 leading intervals (5 % of short tracks) and samples at most 30,000.
		int[] sample = flux.Skip(Math.Min(flux.Count / 20, 2000)).Take(30000).ToArray();
		Array.Sort(sample);
		// The 10th percentile stands in for the shortest common interval. The cell is the mean of
		// the intervals within 0.88 to 1.2 times that value: with a shortest interval of 160
		// ticks, intervals from 141 to 191 are averaged.
		double shortest = sample[sample.Length / 10], acc = 0;
		int cnt = 0;
		foreach (int f in sample)
			if (f > shortest * 0.88 && f < shortest * 1.2) { acc += f; cnt++; }
		double cell = cnt > 0 ? acc / cnt : shortest;
		double us = cell / freq * 1e6;
		// A cell outside 0.8 to 12 µs means no usable recording; for example, 160 ticks at 40 MHz
		// is 4 µs.
		if (us < 0.8 || us > 12) return t;

		// The MFM decoders run on a stream clocked at half the estimate. The GCR and FM decoders
		// only get the full-cell stream if neither MFM decoder found a valid header.
		var st = Pll(flux, cell / 2);
		DecodeAmiga(st);
		if (st.Valid == 0) DecodeIbm(st);
		bool gcr = false;
		if (st.Valid == 0)
		{
			var full = Pll(flux, cell);
			DecodeCbm(full);
			if (full.Valid == 0) DecodeApple(full);
			if (full.Valid == 0) DecodeFm(full);
			// If the full-cell stream fails as well, GCR and FM are retried at half cell, and a
			// hit there halves the cell estimate.
			if (full.Valid == 0)
			{
				DecodeCbm(st);
				if (st.Valid == 0) DecodeApple(st);
				if (st.Valid == 0) DecodeFm(st);
				if (st.Valid > 0) { cell /= 2; full = st; }
			}
			// feste Zellbreite 2 µs bzw. 1 µs nachlesen
			if (full.Valid == 0)
				foreach (double fixUs in new[] { 2.0, 1.0 })
				{
					double revSec = t.RevSeconds;
					// Between 0.1 and 0.18 s per revolution the fixed cell is scaled, so at 0.1667
					// s 2 µs becomes about 1.667 µs; at 40 MHz, 2 µs is 80 ticks.
					double fixCell = fixUs * 1e-6 * freq * (revSec is > 0.1 and < 0.18 ? t.RevSeconds / 0.2 : 1);
					// Skipped when the half-cell stream already ran within 10 % of this cell, or
					// when the estimate is below 1.7 fixed cells.
					if (Math.Abs(cell / 2 / fixCell - 1) < 0.1 || cell < fixCell * 1.7) continue;
					var fixSt = Pll(flux, fixCell);
					DecodeAmiga(fixSt);
					if (fixSt.Valid == 0) DecodeIbm(fixSt);
					// On success, cell becomes twice the fixed cell, which keeps the MFM
					// convention that cell spans two bit cells.
					if (fixSt.Valid > 0) { st = fixSt; cell = 2 * fixCell; break; }
				}
			// A GCR or FM hit replaces the MFM stream; FM is not flagged as GCR.
			if (full.Valid > 0) { st = full; gcr = full.Encoding != "IBM-FM"; }
			else if (st.Valid == 0)
			{
				// Nothing decoded: interval fit decides between MFM (2 to 4 half cells) and GCR (1
				// to 3 cells). If both scores are below 78 %, only raw levels are drawn and the
				// track stays unformatted.
				double mfmFit = Fit(sample, cell / 2, 2, 4), gcrFit = Fit(sample, cell, 1, 3);
				if (Math.Max(mfmFit, gcrFit) < 0.78) { Levels(t, flux, idx, cell, 1); return t; }
				gcr = gcrFit > mfmFit;
				if (gcr) st = full;
				// Marks just the sync runs, so the track still shows some structure.
				RawSyncs(st, gcr);
			}
		}

		t.Unformatted = false;
		t.Gcr = gcr;
		t.Encoding = st.Encoding;
		// Keeps the source flux for head-0 tracks that are CBM-GCR or GCR without a recognised
		// encoding.
		if (gcr && head == 0 && t.Encoding is "" or "CBM-GCR") t.GcrFlux = ft;

		// Bitposition jedes Indexlochs
		var cut = new int[idx.Count];
		// cut[r] is the first bit at or after index r, so cut[1] - cut[0] is the bit count of the
		// first revolution.
		for (int r = 0, p = 0; r < idx.Count; r++)
		{
			while (p < st.N && st.T[p] < idx[r]) p++;
			cut[r] = p;
		}
		int bits = Math.Max(1, cut[1] - cut[0]);
		// Effective cell from the bit count: 0.2 s over 100,000 bits gives 2 µs.
		t.CellUs = t.RevSeconds / bits * 1e6;

		// Funde aller Umdrehungen an derselben Stelle zusammenfassen
		var groups = new List<(XrayKind Kind, double A, double B, List<Found> List)>();
		int lap = 0;
		// Finds are taken in bit order, so lap only moves forward while each start is converted to
		// a fraction 0..1 of its own revolution.
		foreach (var f in st.Found.Where(x => x.P0 >= 0 && x.P0 < st.N).OrderBy(x => x.P0))
		{
			double at = st.T[f.P0];
			if (at < idx[0] || at >= idx[^1]) continue;
			while (at >= idx[lap + 1]) lap++;
			double len = idx[lap + 1] - idx[lap];
			double start = (at - idx[lap]) / len;
			double end = start + (st.T[Math.Min(f.P1, st.N - 1)] - at) / len;
			// A find joins an earlier group of the same kind whose start lies within 0.25 % of a
			// revolution. The window widens to 2 % when that group already holds the same sector,
			// so starts at 0.300 and 0.315 merge only for a matching sector.
			int g = groups.FindIndex(x => x.Kind == f.Kind
				&& Near(x.A, start) < (f.Sector >= 0 && x.List.Any(y => y.Sector == f.Sector) ? 0.02 : 0.0025));
			if (g >= 0) groups[g].List.Add(f);
			else groups.Add((f.Kind, start, end, [f]));
		}

		foreach (var (kind, start, end, list) in groups)
		{
			// Sync groups seen in fewer than half the revolutions are dropped: with 5 revolutions,
			// a sync seen twice is hidden because 2·2 < 5.
			if (kind == XrayKind.Sync && list.Count * 2 < t.Revs) continue;
			// Sorting by Ok descending puts a passing copy first whenever one exists.
			var best = list.OrderByDescending(x => x.Ok).First();
			int good = list.Count(x => x.Ok);
			// Headers that never passed and were seen in fewer than half the revolutions are
			// dropped as noise.
			if (kind == XrayKind.Header && good == 0 && list.Count * 2 < t.Revs) continue;
			// Data shows as Error when no copy passed; otherwise it alternates between Odd and
			// Even by sector number. A header with no passing copy also shows as Error.
			var shown = kind == XrayKind.DataEven
				? good == 0 ? XrayKind.Error : (best.Sector & 1) == 1 ? XrayKind.DataOdd : XrayKind.DataEven
				: kind == XrayKind.Header && good == 0 ? XrayKind.Error : kind;
			// Sector falls back to the highest number in the group when the best copy has none.
			// SameBad flags a sector that failed identically on every read, and NoData requires
			// that all copies of a passing header lacked data.
			t.Segments.Add(new XraySegment(shown, start, end)
			{
				Sector = best.Sector >= 0 ? best.Sector : list.Max(x => x.Sector),
				Size = best.Size,
				HeaderCyl = kind == XrayKind.Header && best.Ok ? best.HCyl : -1,
				Good = good,
				Seen = list.Count,
				SameBad = good == 0 && list.Count > 1 && list.All(x => x.Hash == list[0].Hash),
				Deleted = best.Deleted,
				NoData = kind == XrayKind.Header && good > 0 && list.All(x => x.NoData),
				Bits = best.P1 - best.P0,
			});
		}
		t.Segments.Sort((x, y) => x.Start.CompareTo(y.Start));
		// Sectors are counted only when data segments exist; headers without data add to the
		// total, so missing data shows as SectorsOk below SectorsTotal.
		t.SectorsTotal = t.Segments.Any(s => s.IsData) ? t.Segments.Count(s => s.IsData || s.NoData) : 0;
		t.SectorsOk = t.Segments.Count(s => s.IsData && s.Good > 0);
		// AmigaDOS tracks are expected to hold at least 11 sectors, or 22 when a revolution has
		// more than 150,000 bits.
		if (st.Encoding == "AmigaDOS") t.SectorsTotal = Math.Max(t.SectorsTotal, bits > 150000 ? 22 : 11);

		// GCR and FM tracks are reported and levelled at the full cell, MFM tracks at half.
		bool plain = gcr || st.Encoding == "IBM-FM";
		MakeReport(t, ft, st, bits, !plain);
		FindWeak(t, st, cut, flux, idx, cell);
		// fast nur schwache Zonen und keine Sektoren: unformatiert
		if (t.SectorsTotal == 0 && t.Weak.Sum(w => w.End - w.Start) > 0.85)
		{
			// When there are no sectors and weak zones cover more than 85 % of the revolution, all
			// decoding results are discarded and the track is shown as unformatted.
			t.Unformatted = true;
			t.GcrFlux = null;
			t.Gcr = false;
			t.Encoding = "";
			t.CellUs = 0;
			t.Segments.Clear();
			t.Weak.Clear();
			t.Report = Empty();
			Levels(t, flux, idx, cell, 1);
			return t;
		}
		// lo is the shortest expected interval in units of cell: 1 cell for GCR and FM, 2 half
		// cells for MFM.
		Levels(t, flux, idx, plain ? cell : cell / 2, plain ? 1 : 2);
		Paint(t);
		return t;
	}

	/// <summary>Übernimmt Sektoren, die das Einlesen tatsächlich entpackt hat.</summary>
	public static void MarkFound(XrayTrack t, SectorTrack found)
	{
		// Segments whose sectors the read recovered, and which were not already good, become
		// rescued headers or data. Nothing changes when the read found nothing or the track is
		// unformatted.
		if (found.Found == 0 || t.Unformatted) return;
		var missing = found.Missing.ToHashSet();
		bool any = false;
		for (int i = 0; i < t.Segments.Count; i++)
		{
			var s = t.Segments[i];
			// Skips segments without a sector number, sectors still missing, already-good data,
			// and anything that is neither data, header nor error.
			if (s.Sector < 0 || missing.Contains(s.Sector) || (s.Good > 0 && !s.NoData)
				|| !(s.IsData || s.Kind is XrayKind.Header or XrayKind.Error))
				continue;
			// Non-data segments become plain headers; data takes Odd or Even by sector number.
			t.Segments[i] = s with { Kind = !s.IsData ? XrayKind.Header : (s.Sector & 1) == 1 ? XrayKind.DataOdd : XrayKind.DataEven,
				Good = Math.Max(1, s.Good), NoData = false, Rescued = true };
			any = true;
		}

		// A complete read sets both counts to Expected; otherwise the counts only grow, so 9/11 on
		// the track with 10 found becomes 10/11.
		int ok = found.Complete ? found.Expected : Math.Max(t.SectorsOk, found.Found);
		int total = found.Complete ? ok : Math.Max(t.SectorsTotal, found.Expected);
		// Nothing changed, so there is nothing to repaint.
		if (!any && ok == t.SectorsOk && total == t.SectorsTotal) return;
		t.SectorsOk = ok;
		t.SectorsTotal = total;
		// vollständig: keine schwachen Zonen und Fehlersegmente mehr; sonst nur die in geretteten Sektoren entfernen
		if (found.Complete) { t.Weak.Clear();
			for (int i = t.Segments.Count - 1; i >= 0; i--) if (t.Segments[i] is not null && t.Segments[i].Kind == XrayKind.Error) t.Segments.RemoveAt(i); }
		else t.Weak.RemoveAll(w => t.Segments.Any(s => s.Rescued && s.Contains((w.Start + w.End) / 2)));
		Paint(t);
	}

	private static void Paint(XrayTrack t)
	{
		// A report note starting with "lange Spur" paints the whole background as Long.
		bool longTrack = t.Report.Notes.Any(n => n.StartsWith("lange Spur"));
		void Mark(double a, double b, XrayKind k)
		{
			// Converts fractions to bins and paints at least one bin and at most one revolution,
			// wrapping by modulo: 0.98 to 1.03 covers bins 7056 to 7415 mod 7200.
			int p = (int)(a * Bins), q = (int)(b * Bins);
			for (int i = p; i < Math.Min(p + Bins, Math.Max(p + 1, q)); i++)
				t.Kinds[i % Bins] = k;
		}
		// Later layers overwrite earlier ones: background, then data, density zones, headers and
		// syncs, and weak zones on top.
		Array.Fill(t.Kinds, longTrack ? XrayKind.Long : t.SectorsTotal > 0 ? XrayKind.Gap : XrayKind.Raw);
		foreach (var s in t.Segments.Where(s => s.IsData)) Mark(s.Start, s.End, s.Kind);
		// Report zones are given in percent, hence the division by 100.
		foreach (var (a, b, _) in t.Report.Zones) Mark(a / 100.0, b / 100.0, XrayKind.Density);
		foreach (var s in t.Segments.Where(s => !s.IsData)) Mark(s.Start, s.End, s.Kind);
		foreach (var (a, b) in t.Weak) Mark(a, b, XrayKind.Weak);
	}

	/// <summary>Zyklische Zeitdifferenz zweier Lagen, auf den Bruchteil der Umdrehung bezogen.</summary>
	private static double Near(double a, double b) { double r = Math.Abs(a - b); return Math.Min(r, Math.Abs(1 - r)); }

	/// <summary>Wie gut jedes Intervall ein ganzes Vielfaches von <paramref name="cell"/> ist (lo..hi) — für die
	/// Entscheidung, welche von zwei Kurven derselben Umdrehung die richtige ist.</summary>
	private static double Fit(int[] flux, double cell, int lo, int hi)
	{
		// Counts intervals within 0.2 of a whole multiple lo..hi of cell; with cell 80, an
		// interval of 165 ticks is 2.06 cells and fits.
		int fit = 0, threes = 0;
		foreach (int f in flux)
		{
			double x = f / cell, r = Math.Round(x);
			if (r >= lo && r <= hi && Math.Abs(x - r) < 0.2) fit++;
			// Intervals of about three units are tallied separately for the MFM plausibility rule.
			if (r == 3) threes++;
		}
		// MFM ohne nennenswert viele Dreier-Intervalle zählt nicht.
		return lo == 2 && threes < flux.Length * 0.04 ? 0 : (double)fit / flux.Length;
	}

	/// <summary>
	/// Software PLL that emits one bit per cell with a 1 at each transition and records an
	/// interpolated time for every bit.
	/// </summary>
	private static BitStream Pll(List<int> flux, double cell)
	{
		double total = 0; foreach (int f in flux) total += f;
		// The output buffer has 15 % headroom plus 64 bits, since the tracked period can shrink to
		// 0.88 of a cell; once it is full, decoding stops.
		int n = (int)(total / cell * 1.15) + 64;
		var bits = new byte[n]; var times = new double[n]; int o = 0;
		double period = cell;          // nachgeführte Zellenbreite
		double acc = 0, now = 0, prev = 0;
		foreach (int f in flux)
		{
			acc += f; now += f;
			// Intervals shorter than half a period are added to the next interval and emit no bit.
			if (acc < period / 2) continue;
			int cells = 0;
			// Rounds acc to whole cells: with period 80 and acc 250, the loop runs 250→170→90→10,
			// giving 3 cells and the bits 0,0,1.
			do { acc -= period; cells++; } while (acc >= period / 2);
			// Stops at the buffer end instead of writing a partial run.
			if (o + cells > n) break;
			for (int i = 1; i <= cells; i++)
			{
				// Cell times are spread evenly between the previous and the current transition.
				times[o] = prev + (now - prev) * i / cells;
				bits[o++] = (byte)(i == cells ? 1 : 0);
			}
			prev = now;
			// For short runs the period follows the leftover error; after more than four empty
			// cells it drifts back toward the nominal cell. The period is held within ±12 %.
			period += cells <= 4 ? acc * 0.05 : (cell - period) * 0.05;
			period = Math.Clamp(period, cell * 0.88, cell * 1.12);
			// Only 40 % of the remaining phase error is carried into the next interval.
			acc *= 0.4;
		}
		return new BitStream { B = bits, T = times, N = o };
	}

	// ---------- Muster ----------

	// Amiga-Format: Sync-Wort 4489 4489, Kopf mit 448 Bits, dann 512 Bytes Daten in Odd/Even-Aufteilung.
	static void DecodeAmiga(BitStream s)
	{
		uint w = 0;
		for (int i = 0; i < s.N; i++)
		{
			w = w << 1 | s.B[i];
			// Matches the doubled sync word in the last 32 bits. If a third sync word follows
			// directly, the search moves on, so the last sync word of a run is the one used.
			if (w != 0x44894489) continue;
			int p0 = i - 31, h = i + 1;
			// Stops when a full sector would run past the end of the stream.
			if (h + 448 + 8192 > s.N) break;
			if (s.Word(h, 16) == 0x4489) continue;
			// Odd and even halves are masked to their data bits and interleaved back into one
			// value.
			uint odd = s.Word(h, 32) & 0x55555555, even = s.Word(h + 32, 32) & 0x55555555;
			uint fmt = odd << 1 | even, sum = 0;
			// The header checksum is the XOR of ten header longs, data bits only, compared with
			// the stored odd/even pair.
			for (int k = 0; k < 10; k++) sum ^= s.Word(h + 32 * k, 32);
			bool hdr = (sum & 0x55555555) == ((s.Word(h + 320, 32) & 0x55555555) << 1 | s.Word(h + 352, 32) & 0x55555555)
				&& fmt >> 24 == 0xFF && (fmt >> 8 & 0xFF) < 22;
			uint dsum = 0;
			ulong hash = Seed;
			for (int k = 0; k < 256; k++)
			{
				uint x = s.Word(h + 448 + 32 * k, 32);
				dsum ^= x;
				// The hash covers only data bits, so differing clock bits leave it unchanged.
				hash = Fnv(hash, (int)(x & 0x55555555));
			}
			bool dok = hdr && (dsum & 0x55555555) == ((s.Word(h + 384, 32) & 0x55555555) << 1 | s.Word(h + 416, 32) & 0x55555555);
			int sec = hdr ? (int)(fmt >> 8 & 0xFF) : -1;
			int cyl = (int)(fmt >> 16 & 0xFF);
			s.Found.Add(new() { Kind = XrayKind.Sync, P0 = p0, P1 = h, Ok = true });
			// The header's track value is halved, so 37 gives 18.
			s.Found.Add(new() { Kind = XrayKind.Header, P0 = h, P1 = h + 448, Ok = hdr, Sector = sec, HCyl = cyl / 2 });
			s.Found.Add(new() { Kind = XrayKind.DataEven, P0 = h + 448, P1 = h + 448 + 8192, Ok = dok, Sector = sec, Size = 512, Hash = hash });
			// After a valid header, the scan jumps into the data block and resets the shift
			// register, so patterns inside the data are not taken for syncs.
			if (hdr) { s.Valid++; i = h + 448 + 8000; w = 0; }
		}
		// Without any valid header, every find including the syncs is discarded, so the next
		// decoder starts from an empty list.
		if (s.Valid == 0) { s.Found.Clear(); return; }
		s.Encoding = "AmigaDOS";
	}

	static void DecodeIbm(BitStream s)
	{
		ulong w = 0;
		Found? hdr = null;
		int size = 512, after = 0;
		for (int i = 0; i < s.N; i++)
		{
			// Keeps the last 48 bits, enough for three sync words.
			w = ((w << 1) | s.B[i]) & 0xFFFFFFFFFFFF;
			if (w != 0x448944894489) continue;
			// h is the first bit after the syncs, where the mark byte begins.
			int p0 = i - 47, h = i + 1;
			if (h + 16 * 7 > s.N) break;
			int mark = s.Byte(h);
			if (mark == 0xFE)
			{
				// The CRC over the mark plus the six bytes after it, the stored CRC included, must
				// come out zero.
				ushort crc = 0xCDB4;
				for (int k = 0; k < 7; k++) crc = MfmDisk.Crc16(crc, (byte)s.Byte(h + 16 * k));
				bool ok = crc == 0;
				hdr = new() { Kind = XrayKind.Header, P0 = h, P1 = h + 16 * 7, Ok = ok,
					Sector = ok ? s.Byte(h + 16 * 3) : -1, HCyl = ok ? s.Byte(h + 16) : -1, NoData = true };
				// Size code n gives 128 << n bytes, so 2 gives 512; the size stays in effect for
				// later data blocks until the next good header.
				if (ok) { size = 128 << (s.Byte(h + 16 * 4) & 7); s.Valid++; }
				after = h + 16 * 7;
				s.Found.Add(new() { Kind = XrayKind.Sync, P0 = p0, P1 = h, Ok = true });
				s.Found.Add(hdr);
			}
			else if (mark is 0xF8 or 0xFB)
			{
				bool near = hdr != null && h - after < 70 * 16;   // Datenmarke höchstens 70 Bytes hinter dem Vorsatz
				int n = h + 16 * (size + 3);                     // bis zum CRC
				// A data mark close enough clears the header's NoData even if the block then turns
				// out to be cut off.
				if (near) hdr!.NoData = false;
				if (n > s.N) { hdr = null; break; }             // Datenblock von der Suchspur abgeschnitten
				ushort crc = 0xCDB4;
				ulong hash = Seed;
				// Covers the mark, the data bytes and two CRC bytes; the hash includes all of
				// them.
				for (int k = 0; k < size + 3; k++) { int b = s.Byte(h + 16 * k); crc = MfmDisk.Crc16(crc, (byte)b); hash = Fnv(hash, b); }
				s.Found.Add(new() { Kind = XrayKind.Sync, P0 = p0, P1 = h, Ok = true });
				// Deleted is set for the 0xF8 mark; the sector number is taken only from a header
				// close enough.
				s.Found.Add(new() { Kind = XrayKind.DataEven, P0 = h,
					P1 = n, Ok = crc == 0, Sector = near ? hdr!.Sector : -1, Size = size, Deleted = mark == 0xF8, Hash = hash });
				hdr = null;
			}
		}
		// Vorsatz am Ende der Suchspur: der Datenblock ist abgeschnitten, nicht fehlend.
		if (hdr != null && after + 70 * 16 > s.N) hdr.NoData = false;
		if (s.Valid == 0) { s.Found.Clear(); return; }
		s.Encoding = "IBM-MFM";
	}
	static void DecodeFm(BitStream s)
	{
		uint w = 0;
		Found? hdr = null;
		int size = 128, after = 0;
		for (int i = 0; i < s.N; i++)
		{
			w = (w << 1) | s.B[i];
			uint mark = w & 0xFFFF;
			// A mark is accepted only when the eight bits before it in the shift register are
			// 0xAA.
			if (mark is not (0xF57E or 0xF56F or 0xF56A) || (w >> 16 & 0xFF) != 0xAA) continue;
			// h points 15 bits back, at the first bit of the 16-bit mark.
			int h = i - 15;
			if (h + 16 * 7 > s.N) break;
			if (mark == 0xF57E)   // Kopfmarke
			{
				// Same zero-CRC rule as in DecodeIbm, with a different preset.
				ushort crc = 0xFFFF;
				for (int k = 0; k < 7; k++) crc = MfmDisk.Crc16(crc, (byte)s.Byte(h + 16 * k));
				bool ok = crc == 0;
				hdr = new() { Kind = XrayKind.Header, P0 = h, P1 = h + 16 * 7, Ok = ok,
					Sector = ok ? s.Byte(h + 16 * 3) : -1, HCyl = ok ? s.Byte(h + 16) : -1, NoData = true };
				// FM uses only two size bits, so a block holds at most 1024 bytes.
				if (ok) { size = 128 << (s.Byte(h + 16 * 4) & 3); s.Valid++; }
				after = h + 16 * 7;
				s.Found.Add(hdr);
			}
			else
			{
				bool near = hdr != null && h - after < 50 * 16;   // 50 Bytes
				int n = h + 16 * (size + 3);
				if (near) hdr!.NoData = false;
				if (n > s.N) { hdr = null; break; }
				ushort crc = 0xFFFF;
				ulong hash = Seed;
				for (int k = 0; k < size + 3; k++) { int b = s.Byte(h + 16 * k); crc = MfmDisk.Crc16(crc, (byte)b); hash = Fnv(hash, b); }
				s.Found.Add(new() { Kind = XrayKind.DataEven, P0 = h,
					P1 = n, Ok = crc == 0, Sector = near ? hdr!.Sector : -1, Size = size, Deleted = mark == 0xF56A, Hash = hash });
				hdr = null;
			}
		}
		if (hdr != null && after + 50 * 16 > s.N) hdr.NoData = false;   // s. DecodeIbm
		if (s.Valid == 0) { s.Found.Clear(); return; }
		s.Encoding = "IBM-FM";
	}

	// CBM: ein Byte sind zwei GCR-Gruppen zu je fünf Bit; -1 bei ungültigem Code.
	private static int CbmByte(BitStream s, int p)
	{
		// If the first group decodes to 3 and the second to 10, the byte is 0x3A.
		int a = CbmInv[(int)s.Word(p, 5)], b = CbmInv[(int)s.Word(p + 5, 5)];
		return a >= 0 && b >= 0 ? a << 4 | b : -1;
	}

	// Commodore: mindestens zehn Eins-Bits als Sync, danach Kopfblock (08) oder Datenblock (07) in GCR.
	static void DecodeCbm(BitStream s)
	{
		int syncs = 0;
		Found? hdr = null;
		int after = 0;
		for (int i = 0; i < s.N; i++)
		{
			// Counts consecutive 1 bits; the first 0 ends the run.
			if (s.B[i] == 1) { syncs++; continue; }
			int len = syncs, end = i;
			syncs = 0;
			if (len < 10) continue;
			// Every sync is recorded, even when no valid block follows it.
			s.Found.Add(new() { Kind = XrayKind.Sync, P0 = end - len, P1 = end, Ok = true });
			// A header needs 80 bits after its sync.
			if (end + 5 * 16 > s.N) break;
			int id = CbmByte(s, end);
			if (id == 0x08)
			{
				int chk = CbmByte(s, end + 10), sec = CbmByte(s, end + 20), trk = CbmByte(s, end + 30),
					idf = CbmByte(s, end + 40), idb = CbmByte(s, end + 50);
				// Valid when every field decodes, the checksum equals the XOR of sector, track and
				// both id bytes, the sector is below 32 and the track lies between 1 and 42.
				bool ok = chk >= 0 && sec >= 0 && trk >= 0 && idf >= 0 && idb >= 0
					&& chk == (sec ^ trk ^ idf ^ idb) && sec < 32 && trk is > 0 and < 43;
				hdr = new() { Kind = XrayKind.Header, P0 = end, P1 = end + 5 * 16, Ok = ok,
					Sector = ok ? sec : -1, HCyl = ok ? trk : -1, NoData = true };
				s.Found.Add(hdr);
				after = end + 5 * 16;
				if (ok) s.Valid++;
			}
			else if (id == 0x07 && hdr != null && end - after < 600)
			{
				// A data block is only taken when its sync starts less than 600 bits after the end
				// of the last header.
				hdr.NoData = false;
				if (end + 260 * 10 > s.N) { hdr = null; break; }
				int sum = 0; bool ok = true; ulong hash = Seed;
				// The XOR of 256 data bytes and the checksum byte must be zero. Any undecodable
				// byte fails the block, and the hash is taken over the raw 10-bit groups.
				for (int k = 1; k <= 257; k++) { int b = CbmByte(s, end + 10 * k); if (b < 0) ok = false; sum ^= b; hash = Fnv(hash, (int)s.Word(end + 10 * k, 10)); }
				s.Found.Add(new() { Kind = XrayKind.DataEven, P0 = end,
					P1 = end + 260 * 10, Ok = ok && sum == 0, Sector = hdr.Sector, Size = 256, Hash = hash });
				hdr = null;
			}
		}
		// A header near the end of the stream keeps its data counted as present, because the block
		// may simply be cut off.
		if (hdr != null && after + 600 > s.N) hdr.NoData = false;
		if (s.Valid == 0) { s.Found.Clear(); return; }
		s.Encoding = "CBM-GCR";
	}

	// Apple II / Macintosh: Kopfmarke D5 AA 96, Datenmarke D5 AA AD; Kopf 4&4 (Apple II) oder 6&2 (Macintosh) kodiert.
	static void DecodeApple(BitStream s)
	{
		uint w = 0;
		Found? hdr = null;
		int after = 0, apple2 = 0, mac = 0;
		int Raw(int p) { int v = 0; for (int i = 0; i < 8; i++) v = v << 1 | s.B[p + i]; return v; }
		// Rebuilds one 4&4 value from two raw bytes as (first << 1 | 1) & second.
		int Pair(int p, int k) => ((Raw(p + 16 * k) << 1 | 1) & Raw(p + 16 * k + 8)) & 0xFF;
		for (int i = 0; i < s.N; i++)
		{
			w = (w << 1 | s.B[i]) & 0xFFFFFF;
			bool mark = w is 0xD5AA96 or 0xD5AAAD;
			if (!mark) continue;
			// p0 includes the mark; p is the first bit after it.
			int p0 = i - 23, p = i + 1;
			if (p + 8 * 8 > s.N) break;   // kurzer Rest
			if (w == 0xD5AA96)
			{
				// 4&4-Kopf: jedes Byte hat die Bits 10101010 gesetzt; sonst 6&2-Kopf.
				bool pair4 = Enumerable.Range(0, 8).All(k => (Raw(p + 8 * k) & 0xAA) == 0xAA);
				int len = 64, track = -1, sector = -1;
				bool ok = false;
				// The fourth pair must equal the XOR of the first three; pair 1 is taken as the
				// track and pair 2 as the sector.
				if (pair4 && Pair(p, 3) == (Pair(p, 0) ^ Pair(p, 1) ^ Pair(p, 2)))
				{
					ok = true; track = Pair(p, 1); sector = Pair(p, 2); apple2++;
				}
				else
				{
					byte[] six = Enumerable.Range(0, 5).Select(k => (byte)Raw(p + 8 * k)).ToArray();
					var dec = AppleGcr.Decode(six);
					if (dec.All(x => x < 64) && (dec[0] ^ dec[1] ^ dec[2] ^ dec[3]) == dec[4])
					{
						ok = true;
						// The track gets a seventh bit from the low bit of dec[2], so dec[0] = 5
						// with an odd dec[2] gives 69.
						track = dec[0] | (dec[2] & 1) << 6;
						sector = dec[1];
						len = 40; mac++;
					}
				}
				hdr = new() { Kind = XrayKind.Header, P0 = p0, P1 = p + len, Ok = ok, Sector = sector, HCyl = track, NoData = true };
				after = p + len;
				s.Found.Add(hdr);
				if (ok) s.Valid++;
			}
			else if (hdr != null && p0 - after < 900)
			{
				// Data counts only when its mark starts less than 900 bits after the end of the
				// last header.
				hdr.NoData = false;
				// The data layout follows whichever header type has been seen more often on this
				// track so far.
				bool six = mac > apple2;
				// Raw bytes read for the data field: 704 for the 6&2 layout and 343 otherwise.
				int sh = six ? 704 : 343;
				if (p + 8 * sh > s.N) { hdr = null; break; }
				var b = new byte[sh];
				ulong hash = Seed;
				for (int k = 0; k < sh; k++) { b[k] = (byte)s.Raw8(p + 8 * k); hash = Fnv(hash, b[k]); }
				// The Macintosh path drops the first raw byte before decoding.
				bool dok = six ? MacGcr.DecodeSector(AppleGcr.Decode(b.Skip(1).ToArray())).Ok : Apple2Gcr.DecodeSector(b).Ok;
				s.Found.Add(new() { Kind = XrayKind.DataEven, P0 = p0,
					P1 = p + 8 * sh, Ok = dok, Sector = hdr.Sector, Size = six ? 512 : 256, Hash = hash });
				hdr = null;
			}
		}
		if (hdr != null && after + 900 > s.N) hdr.NoData = false;
		if (s.Valid == 0) { s.Found.Clear(); return; }
		// The encoding name follows the majority of valid header types.
		s.Encoding = mac > apple2 ? "Macintosh-GCR" : "Apple-GCR";
	}

	// Kein Format erkannt: nur die Sync-Marken (GCR: Eins-Folgen, MFM: 4489) markieren.
	static void RawSyncs(BitStream s, bool gcr)
	{
		// Any earlier finds are discarded first.
		s.Found.Clear();
		if (gcr)
		{
			int k = 0;
			for (int i = 0; i < s.N; i++)
			{
				if (s.B[i] == 1) { k++; continue; }
				// Same rule of at least ten 1 bits as in DecodeCbm, without reading what follows.
				if (k >= 10) s.Found.Add(new() { Kind = XrayKind.Sync, P0 = i - k, P1 = i, Ok = true });
				k = 0;
			}
			return;
		}
		uint w = 0;
		for (int i = 0; i < s.N; i++)
		{
			w = (w << 1 | s.B[i]) & 0xFFFF;
			if (w == 0x4489)
			{
				// Back-to-back sync words extend the previous mark instead of adding new ones, so
				// three in a row become a single 48-bit mark.
				if (s.Found.Count > 0 && s.Found[^1].P1 == i - 15)
					s.Found[^1].P1 = i + 1;    // fortlaufend
				else s.Found.Add(new() { Kind = XrayKind.Sync, P0 = i - 15, P1 = i + 1, Ok = true });
			}
		}
	}

	private static void MakeReport(XrayTrack t, FluxTrack ft, BitStream st, int bits, bool mfm)
	{
		// scale normalises to 0.2 s revolutions: 0.1667 s gives 0.833, so a 1.667 µs cell counts
		// as 2 µs.
		double rev = t.RevSeconds; double scale = rev is > .1 and < .3 ? t.RevSeconds / .2 : 1;
		if (mfm)
		{
			double cell = t.CellUs / scale;
			// Only cells near 2 µs get the detailed MFM analysis, and its report is used unless it
			// calls the track unformatted.
			if (cell is > 1.6 and < 2.3)
			{
				var r = TrackAnalysis.Mfm(ft, t.Cyl, t.Head, st.Encoding == "IBM-MFM" ? "atari" : "amiga");
				if (st.Encoding == "AmigaDOS" && t.SectorsOk >= 11)
				{
					// A fully read AmigaDOS track loses its "nur " notes and is marked standard.
					r.Notes.RemoveAll(n => n.StartsWith("nur ")); r.Standard = true; r.Format = "AmigaDOS";
				}
				if (!r.Unformatted) { t.Report = r; return; }
			}
		}
		var rep = new TrackReport { Cyl = t.Cyl, Head = t.Head, Name = $"{t.Cyl}.{t.Head}", Rpm = 60 / t.RevSeconds, Revs = t.Revs };
		if (st.Encoding == "CBM-GCR")
		{
			// Speed zone of the 1-based track number.
			var speed = G64.StandardSpeed(t.Cyl + 1);
			// Spurlänge gegenüber der Standardlänge der Geschwindigkeitszone, 0 % = Standardlänge.
			double cellSec = C64Flux.CellSeconds(speed), revSec = 0.2;
			// A track with 2 % more bits than the zone's nominal count gives a LengthPct of 2.
			rep.LengthPct = (bits / (revSec / cellSec) - 1) * 100.0;
		}
		rep.Standard = t.SectorsTotal > 0 && t.SectorsOk == t.SectorsTotal;
		rep.Format = st.Encoding switch { "" => "eigenes Format", "CBM-GCR" => "CBM-DOS", var x => x };
		if (t.SectorsOk < t.SectorsTotal) rep.Notes.Add($"nur {t.SectorsOk}/{t.SectorsTotal} Sektoren fehlerfrei");
		t.Report = rep;
	}

	private static void FindWeak(XrayTrack t, BitStream st, int[] cut, List<int> flux, List<long> idx, double shortest)
	{
		// Auf einer vollständig gelesenen Spur ist da nichts, das sich zusätzlich verpixeln lohnte.
		if (t.SectorsTotal > 0 && t.SectorsOk == t.SectorsTotal) return;
		// All zone fractions refer to the first revolution.
		long len = idx[1] - idx[0];
		long pos = 0;
		foreach (int f in flux)
		{
			// Walks the first revolution; intervals longer than 16 times the passed cell become
			// weak zones, clipped at the index.
			long a = pos; pos += f;
			if (pos < idx[0]) continue;
			if (a >= idx[1]) break;
			// Überlange Intervalle: dort ist nichts aufgezeichnet.
			if (f > shortest * 16) t.Weak.Add((Math.Max(0, a - idx[0]) / (double)len, (pos - idx[0]) / (double)len));
		}
		// Ab drei Umdrehungen: Abschnitte, deren Bits sich in den übrigen Umdrehungen nicht wiederfinden, gelten als schwach.
		if (t.Revs >= 3)
		{
			// st0[i] holds the 64 bits ending at bit i, so a 64-bit anchor can be compared with a
			// single integer test.
			var st0 = new ulong[st.N];
			ulong sw = 0;
			for (int i = 0; i < st.N; i++) { sw = sw << 1 | st.B[i]; st0[i] = sw; }
			var bad = new List<(double, double)>();
			int len0 = cut[1] - cut[0];
			// Steps in 256-bit blocks and skips the first 2 % and the last 3 % of the first
			// revolution.
			for (int o = len0 / 50; o + 256 <= len0 - len0 / 33; o += 256)
			{
				double a = (st.T[cut[0] + o] - idx[0]) / len, b = (st.T[cut[0] + o + 256] - idx[0]) / len;
				var de = t.Segments.FirstOrDefault(s => s.IsData && s.Contains((a + b) / 2));
				// Blocks inside good data are not checked.
				if (de != null && de.Good > 0) continue;
				if (de is null && t.SectorsTotal > 0) continue;    // passt zu keinem Sektor
				int same = 0;
				for (int r = 1; r < t.Revs; r++)
				{
					// The matching position in revolution r is estimated by scaling the offset to
					// that revolution's bit count.
					int q = cut[r] + (int)((long)o * (cut[r + 1] - cut[r]) / len0);
					int h = 0;
					// vier 64-Bit-Anker je Abschnitt, in der anderen Umdrehung im Umkreis von 400 Bits gesucht
					for (int v = 0; v < 256; v += 64)
					{
						ulong anc = st0[cut[0] + o + v + 63];
						int end = q + v + 63;
						int from = Math.Max(63, end - 400);
						for (int e = Math.Min(st.N - 1, end + 400); e >= from; e--)
							if (st0[e] == anc) { h++; break; }
					}
					// A block matches a revolution when at least three of its four anchors are
					// found.
					if (h >= 3) same++;
				}
				// A block is weak when it matches fewer than half of the other revolutions: with 5
				// revolutions, 1 match out of 4 is weak, but 2 out of 4 is not.
				if (same * 2 < t.Revs - 1) bad.Add((a, b));
			}
			// On tracks without sectors, fewer than three bad blocks are ignored.
			if (bad.Count >= 3 || t.SectorsTotal > 0) t.Weak.AddRange(bad);
		}
		// benachbarte Zonen zusammenfassen
		t.Weak.Sort();
		// Zones less than 0.0005 of a revolution apart are merged; walking backwards keeps
		// removals from shifting entries not yet visited.
		for (int i = t.Weak.Count - 1; i > 0; i--)
			if (t.Weak[i].Start - t.Weak[i - 1].End < 500.0 / 1_000_000)
			{ t.Weak[i - 1] = (t.Weak[i - 1].Start, Math.Max(t.Weak[i].End, t.Weak[i - 1].End)); t.Weak.RemoveAt(i); }
	}

	/// <summary>Mittlere Intervalllänge je Abschnitt der ersten Umdrehung als Füllstufe 0..255.</summary>
	private static void Levels(XrayTrack t, List<int> flux, List<long> idx, double cell, double lo)
	{
		// Averages each bin's intervals in units of cell; empty bins repeat the previous value,
		// which starts at lo + 0.5.
		double[] sum = new double[Bins]; int[] cnt = new int[Bins];
		long pos = 0, start = idx[0], len = idx[1] - idx[0];
		foreach (int f in flux)
		{
			long a = pos; pos += f;
			if (a < start) continue;
			if (a >= start + len) break;
			// An interval starting halfway through the revolution falls into bin 3600.
			int i = (int)((a - start) * Bins / len);
			sum[i] += f / cell; cnt[i]++;
		}
		double last = lo + 0.5;
		for (int i = 0; i < Bins; i++)
		{
			if (cnt[i] > 0) last = sum[i] / cnt[i];
			// Maps lo to lo + 1.3 cells onto 0 to 255: with an MFM lo of 2, an average of 2.65
			// gives 127.
			t.Level[i] = (byte)(255 * Math.Clamp((last - lo) / 1.3, 0, 1));
		}
	}
}
