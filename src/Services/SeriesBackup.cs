/*
 * Runs an unattended disk series: each pass waits for a disk to be inserted, detects its format,
 * reads it, saves an image and optionally SCP flux, then waits for removal and moves on to the
 * next number. Run alternates Wait and ReadDisk. ReadDisk passes through Read to one of three
 * readers: sector formats, C64 via C64Disk, or a raw capture when no format is detected. Each
 * reader sets the verdict and detail and saves through SaveImage and SaveScp. Events report the
 * phase, the detected format, per-track progress and each finished result. FreePath, Clean and
 * NextNumber build numbered file names, and Html renders the collected results as a report.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RetroFluxer.Services;

/// <summary>Serien-Workflow: Diskette einlegen → lesen → auswerfen → nächste. Speichert Bilder samt SCP-Rohdaten; erzeugt einen HTML-Bericht.</summary>
public sealed class SeriesBackup
{
	public enum Phase { WaitInsert, Detect, Read, Save, WaitRemove }

	public event Action<Phase, int>? PhaseChanged;
	public event Action<string, int, int, bool>? FormatFound;
	public event Action<TrackEvent, double>? Progress;
	public event Action<SeriesResult>? Done;

	readonly IFluxDevice dev;
	readonly SeriesOptions o;
	/// <summary>
	/// Revolutions requested for a normal track read and stored per track in SCP; retries in
	/// ReadSectors ask for Revs + 2.
	/// </summary>
	const int Revs = 3;
	/// <summary>
	/// Written by ReadNow from another thread and polled by Wait; volatile so the polling loop sees
	/// the change.
	/// </summary>
	volatile bool _now;

	/// <summary>Beendet den laufenden Wartezustand sofort.</summary>
	public void ReadNow() => _now = true;

	public SeriesBackup(IFluxDevice dev, SeriesOptions o) { this.dev = dev; this.o = o; }

	/// <summary>
	/// Loops until cancel, or until a wait or ReadDisk reports a cancel. If the device is not an
	/// IDiskSensor, both sensor tests return false, so only ReadNow or cancel ends a wait.
	/// </summary>
	public void Run(Func<bool> cancel)
	{
		var sensor = dev as IDiskSensor;
		int n = o.Start;
		while (!cancel())
		{
			// 1. einlegen
			if (!Wait(Phase.WaitInsert, n, () => sensor?.DiskInserted(o.Drive) ?? false, 900, cancel))
				return;
			var res = ReadDisk(n, cancel);
			if (res == null)
				return;
			Done?.Invoke(res);

			// 3. nächste Diskette
			if (!Wait(Phase.WaitRemove, n, () => sensor?.DiskRemoved(o.Drive) ?? false, 700, cancel))
				return;
			// An Empty verdict saves no files, so the next disk is given the same number again.
			n = res.Files.Count > 0 ? n + 1 : n; // Leerlauf: dieselbe Nummer erneut vergeben
		}
	}

	/// <summary>
	/// Raises the phase once, then tests the condition, sleeps pauseMs in 50 ms slices, and tests
	/// again. With pauseMs 900 that is up to 18 slices, each cut short by cancel or _now. Returns
	/// false only on cancel.
	/// </summary>
	bool Wait(Phase p, int n, Func<bool> test, int pauseMs, Func<bool> cancel)
	{
		PhaseChanged?.Invoke(p, n);
		while (!cancel())
		{
			// The flag is consumed only in the insert wait. A ReadNow during the removal wait
			// therefore also ends the following insert wait, which then clears it.
			if (_now) { if (p == Phase.WaitInsert) _now = false; return true; }
			if (test()) return true;
			for (int i = 0; i < pauseMs / 50 && !cancel() && !_now; i++)
				Thread.Sleep(50);
		}
		return false;
	}

	/// <summary>Liest eine Diskette; null, wenn abgebrochen wurde.</summary>
	public SeriesResult? ReadDisk(int number, Func<bool> cancel)
	{
		// A read without findings keeps Good; the checks below set any other verdict.
		var r = new SeriesResult { Number = number, Verdict = SeriesVerdict.Good };
		var sw = Stopwatch.StartNew();
		// An exception becomes a Failed verdict with its message. The finally block runs on every
		// path, including cancel. The seek's own failure is swallowed so that Release still runs.
		try
		{
			if (!Read(r, cancel)) return null;
		}
		catch (Exception ex)
		{
			r.Verdict = SeriesVerdict.Failed;
			r.Detail = ex.Message;
		}
		finally
		{
			try { dev.SeekTo(0, 0); } catch { }
			dev.Release();
		}
		// Covers detection, reading and saving. It is not set when the read was cancelled, because
		// null was returned earlier.
		r.Duration = sw.Elapsed;
		return r;
	}

	bool Read(SeriesResult r, Func<bool> cancel)
	{
		// Selects the drive and homes the head before probing. Detect's probe reads depend on this
		// drive selection.
		PhaseChanged?.Invoke(Phase.Detect, r.Number);
		dev.SelectDrive(o.Drive);
		dev.SeekTo(0, 0);
		var (f, probes) = Detect(cancel);
		if (cancel()) return false;
		if (f == null)
		{
			// kein bekanntes Format: unformatiert? sonst roh
			if (probes.All(p => DiskXray.Analyze(p.Value, p.Key.Ch, p.Key.H).Unformatted))
			{
				r.Verdict = SeriesVerdict.Empty;
				r.Detail = Loc.Tr("unformatiert oder gelöscht – nichts gespeichert");
				return true;
			}
			return ReadRaw(r, probes, cancel);
		}

		r.Format = FormatName(f);
		FormatFound?.Invoke(r.Format, f.Cyls, f.Heads, f.C64);
		PhaseChanged?.Invoke(Phase.Read, r.Number);
		return f.C64 ? ReadC64(r, f, cancel) : ReadSectors(r, f, probes, cancel);
	}

	(SectorFormat?, Dictionary<(int Ch, int H), FluxTrack>) Detect(Func<bool> cancel)
	{
		var best = (f: (SectorFormat?)null, flux: new Dictionary<(int Ch, int H), FluxTrack>());
		double bestPart = -1;
		// Dichte: fest vorgegeben, bei 5,25 Zoll beide probieren, sonst unverändert
		bool?[] wantHd = o.Density is "low" or "high" ? new bool?[] { o.Density == "high" } :
			o.Drive525 && !o.FortyTrack ? new bool?[] { false, true } : new bool?[1];
		bool? currentHd = null;
		foreach (var want in wantHd)
		{
			if (want is { } w)
			{
				dev.SetPin(2, w);
			}
			var flux = new Dictionary<(int Ch, int H), FluxTrack>();
			var f = SectorFormat.Detect((ch, h) =>
			{
				// Returning null stops probing; Read checks cancel right after Detect returns.
				if (cancel()) return null!;
				dev.SeekTo(ch, h);
				return flux[(ch, h)] = dev.ReadTrack(Revs);
			}, o.FortyTrack, o.Drive525);
			// Anteil der erwarteten Sektoren, die in den Proben gefunden wurden
			double part = 0;
			if (f != null)
			{
				int sum = 0, tot = 0;
				// nur Spuren zählen, die das Format haben kann
				foreach (var (k, v) in flux)
				{
					// Skips probes the format cannot contain. With Step 2, channel 3 is skipped
					// and channel 4 counts as cylinder 2.
					if (k.Ch % f.Step != 0 || k.H >= f.Heads || k.Ch / f.Step >= f.Cyls)
						continue;
					var trial = f.NewTrack(k.Ch / f.Step, k.H);
					trial.Add(v);
					sum += trial.Found;
					tot += trial.Expected;
				}
				// For example, 18 of 20 expected sectors gives 0.9.
				part = tot == 0 ? 0 : (double)sum / tot;
			}
			// A null format scores 0, which still beats the initial -1, so the first pass is
			// always recorded. On a tie the earlier density wins.
			if (part > bestPart)
			{
				bestPart = part;
				best = (f, flux);
				currentHd = want;
			}
			if (part >= 1 || cancel())
				break;
		}
		// das Loch der gewählten Dichte gilt für den Hauptlauf
		if (currentHd is bool cw)
			dev.SetPin(2, cw);
		return best;
	}

	/// <summary>
	/// For each track, the probe is reused as the first attempt. Reading repeats until the track is
	/// complete or Retries is used up. The best flux goes to SCP and to a background DiskXray
	/// analysis. After all tracks, the analyses are awaited and the verdict, image and SCP are
	/// derived.
	/// </summary>
	bool ReadSectors(SeriesResult r, SectorFormat f, Dictionary<(int Ch, int H), FluxTrack> probes, Func<bool> cancel)
	{
		var tracks = new Dictionary<(int Ch, int H), SectorTrack>();
		// für den SCP-Export: Umdrehungen je Spurseite
		var scp = new SortedDictionary<int, List<(uint Pulses, ushort[] Words)>>();
		var disk = new XrayDisk();
		var look = new List<Task<XrayTrack>>();
		int done = 0, total = f.Cyls * f.Heads;
		void Remember(int cyl, int head, FluxTrack t)
		{
			if (o.Scp != SeriesScp.Never)
				scp[cyl * 2 + head] = ScpDisk.Revolutions(t, Revs);
			// Analysis overlaps with later reads; the results are collected by Task.WhenAll before
			// the verdict is set.
			look.Add(Task.Run(() => DiskXray.Analyze(t, f.Physical(cyl), head)));
		}

		foreach (var (cyl, head) in f.Tracks())
		{
			if (cancel())
				return false;
			Progress?.Invoke(new TrackEvent(cyl, head, TrackState.Busy), 100.0 * done / total);
			var tk = tracks[(cyl, head)] = f.NewTrack(cyl, head);
			FluxTrack? best = null;
			int bestS = -1, attempt = 0;
			// der erste Lauf liest die Vorschau mit: bei fehlerfreiem Bild kein
			// zweiter Umdrehungsdurchlauf nötig
			if (probes.Remove((f.Physical(cyl), head), out var probe))
			{
				bestS = tk.Add(probe).Count;
				best = probe;
				attempt++;
			}
			while (!tk.Complete && attempt <= o.Retries && !cancel())
			{
				if (attempt >= 2)
					dev.SeekTo(attempt % 2 == 0 ? Math.Max(0, f.Physical(cyl) - 6) : f.Physical(cyl) + (o.FortyTrack ? 1 : 2), 0);
				dev.SeekTo(f.Physical(cyl), head);
				var flux = dev.ReadTrack(attempt == 0 ? Revs : Revs + 2);
				int s = tk.Add(flux, attempt > 0).Count;
				// The left test is always true on the first read (s > -1), so best is set before
				// the right side ever dereferences it. After that, a read with more index pulses
				// replaces best while the track is still incomplete.
				if (s > bestS || (!tk.Complete && best!.Index.Count < flux.Index.Count))
				{
					bestS = s;
					best = flux;
				}
				attempt++;
			}
			done++;
			// Counts only tracks that needed more than one attempt and still ended complete.
			if (attempt > 1 && tk.Complete)
				r.Retried++;
			Remember(cyl, head, best!);
			Progress?.Invoke(new TrackEvent(cyl, head,
				!tk.Complete ? TrackState.Bad :
				attempt > 1 ? TrackState.Retried : TrackState.Ok,
				tk.Complete ? Loc.TrF($"{tk.Found} Sektoren gelesen") :
				Loc.TrF($"{tk.Found} von {tk.Expected} Sektoren – es fehlt: {string.Join(", ", tk.Missing)}"),
				tk.Found, tk.Expected, attempt),
				100.0 * done / total);
		}

		// Spuren über das Format hinaus für die Analyse mitlesen
		if (f.Cyls is >= 80 and < 82 && f.Ext is ".adf" or ".st")
			for (int cyl = f.Cyls; cyl < 82 && !cancel(); cyl++)
				for (int h = 0; h < f.Heads; h++)
				{
					dev.SeekTo(cyl, h);
					Remember(cyl, h, dev.ReadTrack(Revs));
				}

		if (cancel())
			return false;
		PhaseChanged?.Invoke(Phase.Save, r.Number);
		disk.PutAll(Task.WhenAll(look).GetAwaiter().GetResult());

		// unformatierte Spuren jenseits des Formats nicht ins SCP übernehmen
		foreach (var lt in disk.Tracks.Where(t => t.Unformatted && t.Cyl / f.Step >= f.Cyls))
			scp.Remove(lt.Cyl / f.Step * 2 + lt.Head);

		r.Found = tracks.Values.Sum(t => t.Found);
		r.Total = tracks.Values.Sum(t => t.Expected);
		var bad = tracks.Values.Where(t => !t.Complete).ToList();
		// Kopierschutz aus der Fluxanalyse
		string? protection = DiskXray.MfmProtection(disk);
		// formatierte Spuren ohne Sektoren und fast ohne schwache Bereiche:
		// eigenes Format statt Lesefehler
		var alien = bad.Where(t => t.Found == 0 && disk.Tracks.FirstOrDefault(
				x => x.Cyl == f.Physical(t.Cyl) && x.Head == t.Head) is { } lt
			&& !lt.Unformatted && lt.SectorsTotal == 0
			&& lt.Weak.Sum(w => w.Item2 - w.Item1) < .05).ToList();
		// Order of precedence: protection found by flux analysis, then all bad tracks being of
		// their own format, then any bad track. Otherwise the verdict stays Good.
		if (protection != null)
		{
			r.Verdict = SeriesVerdict.Protected;
			r.Detail = Loc.TrText(protection);
		}
		else if (alien.Count > 0 && alien.Count == bad.Count)
		{
			r.Verdict = SeriesVerdict.Protected;
			r.Detail = Loc.TrF($"Spuren in eigenem Format: {Names(alien.Select(t => (t.Cyl, t.Head)), f)}");
		}
		else if (bad.Count > 0)
		{
			r.Verdict = SeriesVerdict.Faulty;
			r.Detail = Loc.TrF($"Lesefehler auf Spur {Names(bad.Select(t => (t.Cyl, t.Head)), f)}");
		}

		var data = f.Image(tracks);
		if (f.Ext == ".atr")
			data = AtrImage.Wrap(data);
		// Duplicate detection (SameAs) runs only for Good images.
		SaveImage(r, f.Ext, data, r.Verdict == SeriesVerdict.Good);
		SaveScp(r, scp);
		return true;
	}

	/// <summary>
	/// Lists at most eight tracks, as "cyl" on one head or "cyl.head" on two. Ten tracks show the
	/// first eight followed by " …".
	/// </summary>
	static string Names(IEnumerable<(int Cyl, int Head)> l, SectorFormat f)
	{
		var s = l.Select(x => f.Heads == 1 ? $"{x.Cyl}" : $"{x.Cyl}.{x.Head}").ToList();
		return string.Join(", ", s.Take(8)) + (s.Count > 8 ? " …" : "");
	}

	/// <summary>
	/// Hooks FluxMonitor.TrackRead while C64Disk.Read runs, to capture flux for SCP. The finally
	/// block detaches the handler even on exceptions. Progress is forwarded only for even
	/// half-track indices, halved to the track number.
	/// </summary>
	bool ReadC64(SeriesResult r, SectorFormat f, Func<bool> cancel)
	{
		// Rohdaten der gelesenen Spuren fürs SCP mitschneiden
		var scp = new SortedDictionary<int, List<(uint, ushort[])>>();
		int step = f.Step;
		Action<int, int, FluxTrack> grab = (cyl, head, t) =>
		{
			// Keeps only the first capture per full track with more than Revs index pulses. With
			// step 2, cylinder 6 head 0 maps to key 6 and odd cylinders are skipped.
			if (cyl % step == 0 && !scp.ContainsKey(cyl / step * 2 + head) && t.Index.Count > Revs)
				scp[cyl / step * 2 + head] = ScpDisk.Revolutions(t, Revs);
		};
		if (o.Scp != SeriesScp.Never)
			FluxMonitor.TrackRead += grab;
		C64ReadResult[] res;
		try
		{
			res = C64Disk.Read(dev, o.Port, o.Drive, o.FortyTrack, CopyProtections.Auto,
				p =>
				{
					if (p.HalfIndex % 2 == 0)
						Progress?.Invoke(new TrackEvent(p.HalfIndex / 2, Math.Max(0, p.Head), p.State, Loc.TrText(p.Detail)), p.Percent);
				}, cancel, o.Density, f.Heads == 2);
		}
		finally
		{
			FluxMonitor.TrackRead -= grab;
		}
		if (res[0].Cancelled || cancel())
			return false;
		PhaseChanged?.Invoke(Phase.Save, r.Number);
		if (f.Heads == 2)
		{
			// 2 x 683 Sektoren: ein D71
			var d71 = D64Gcr.D71FromReads(res[0], res[1], out int missing);
			r.Total = 1366;
			r.Found = r.Total - missing;
			if (missing > 0)
			{
				r.Verdict = SeriesVerdict.Faulty;
				r.Detail = Loc.TrF($"{missing} Sektoren fehlen");
			}
			SaveImage(r, ".d71", d71, missing == 0);
			SaveScp(r, scp);
			return true;
		}

		var g = G64.Parse(res[0].G64);
		byte[] d64 = g.ToD64(out int gone);
		// Caps the missing count so that Found never drops below 0.
		gone = Math.Min(683, gone);
		r.Total = 683;
		r.Found = 683 - gone;
		// Kopierschutz: zuerst aus dem G64, sonst aus dem D64
		CopyProtection? protection = CopyProtections.DetectG64(g)?.Protection ?? C64ProtectionScan.Scan(d64)?.Protection;
		// G64 tracks are considered only at even indices up to number 35. Raw tracks have sync
		// marks but no good sector. Defect tracks have some but not all expected sectors. A defect
		// track is a read error unless its read result, at key t * 2 - 2 (track 18 is 34), is
		// marked FixedDefect.
		var rawTracks = g.Tracks.Where(t => t.Index % 2 == 0 && t.Number <= 35 && (t.Syncs > 0 || t.RawSyncs >= 2) && t.SectorsOk == 0).Select(t => (int)t.Number).ToList();
		var defectTracks = g.Tracks.Where(t => t.Index % 2 == 0 && t.Number <= 35 && t.SectorsOk > 0 && t.SectorsOk < t.Expected).Select(t => (int)t.Number).ToList();
		var badSectors = defectTracks.Where(t => !res[0].Tracks.TryGetValue(t * 2 - 2, out var m) || !m.FixedDefect).ToList();
		if (protection != null)
		{
			r.Verdict = SeriesVerdict.Protected;
			r.Detail = Loc.TrText(protection.Name);
		}
		else if (badSectors.Count > 0)
		{
			// Lesefehler vor strukturellen Abweichungen
			r.Verdict = SeriesVerdict.Faulty;
			r.Detail = Loc.TrF($"Lesefehler auf Spur {G64.Ranges(badSectors)}");
		}
		else if (rawTracks.Count > 0)
		{
			r.Verdict = SeriesVerdict.Protected;
			r.Detail = Loc.TrF($"Spuren in eigenem Format: {G64.Ranges(rawTracks)}");
		}
		else if (defectTracks.Count > 0)
		{
			r.Verdict = SeriesVerdict.Protected;
			r.Detail = Loc.TrF($"Feste Abweichungen auf Spur {G64.Ranges(defectTracks)}");
		}
		else if (gone > 0)
		{
			r.Verdict = SeriesVerdict.Faulty;
			r.Detail = Loc.TrF($"{gone} Sektoren fehlen");
		}

		// nur fehlerfreie Standarddisketten als D64, alles andere als G64
		if (r.Verdict == SeriesVerdict.Good && !g.Tracks.Any(t => t.Index >= 70 && t.Index % 2 == 0 && t.SectorsOk > 0))
			SaveImage(r, ".d64", d64, true);
		else
		{
			// The G64 takes its name from the D64 directory. Files[0] is this G64, since nothing
			// was added to r before it.
			SaveImage(r, ".g64", res[0].G64, false, ImageInspector.DiskName(d64));
			// Analyse-Merkmale zum Bild ablegen
			new ImageInfo { Protection = protection?.Id ?? "auto", Source = protection != null ? "Analyse" : "",
				Detections = g.Findings(), IndexOffsets = res[0].IndexOffsets, DamagedTracks = res[0].DamagedTracks }.Save(r.Files[0]);
		}
		SaveScp(r, scp);
		return true;
	}

	/// <summary>
	/// Captures every cylinder on both heads as flux, reusing probes. The SCP is saved whatever
	/// o.Scp says, and the verdict is always Protected.
	/// </summary>
	bool ReadRaw(SeriesResult r, Dictionary<(int Ch, int H), FluxTrack> probes, Func<bool> cancel)
	{
		// kein bekanntes Sektorformat: zweiseitig roh sichern
		r.Format = Loc.Tr("eigenes Format");
		int cyls = o.FortyTrack ? 41 : 82;
		FormatFound?.Invoke(r.Format, cyls, 2, false);
		PhaseChanged?.Invoke(Phase.Read, r.Number);
		var scp = new SortedDictionary<int, List<(uint, ushort[])>>();
		var look = new List<Task<XrayTrack>>();
		for (int cyl = 0; cyl < cyls; cyl++)
			for (int head = 0; head < 2; head++)
			{
				if (cancel())
					return false;
				// With 82 cylinders, cylinder 0 head 1 reports 1/164 while busy and 2/164 when
				// done.
				Progress?.Invoke(new TrackEvent(cyl, head, TrackState.Busy), 100.0 * (cyl * 2 + head) / (cyls * 2));
				if (!probes.TryGetValue((cyl, head), out var t))
				{
					dev.SeekTo(cyl, head);
					t = dev.ReadTrack(Revs);
				}
				scp[cyl * 2 + head] = ScpDisk.Revolutions(t, Revs);
				// for-loop variables are shared across iterations, so copies are taken for the
				// task lambda.
				int c = cyl, hh = head;
				look.Add(Task.Run(() => DiskXray.Analyze(t, c, hh)));
				Progress?.Invoke(new TrackEvent(cyl, head, TrackState.Raw), 100.0 * (cyl * 2 + head + 1) / (cyls * 2));
			}
		PhaseChanged?.Invoke(Phase.Save, r.Number);
		var disk = new XrayDisk();
		disk.PutAll(Task.WhenAll(look).GetAwaiter().GetResult());
		r.Verdict = SeriesVerdict.Protected;
		r.Detail = (disk.C64 ? DiskXray.C64Protection(disk.C64Tracks()) : DiskXray.MfmProtection(disk)) is { } name
			? Loc.TrText(name)
			: Loc.Tr("kein Standardformat – roh als SCP gesichert");
		var path = FreePath(r.Number, null, ".scp");
		ScpDisk.Save(path, scp, Revs);
		r.Files.Add(path);
		return true;
	}

	/// <summary>
	/// Writes a temporary "~&lt;guid&gt;" file, reads the disk name from it unless one is given,
	/// then moves it to a free numbered path. A failed inspection leaves the name empty.
	/// </summary>
	void SaveImage(SeriesResult r, string ext, byte[] img, bool compare, string? name = null)
	{
		Directory.CreateDirectory(o.Folder);
		if (compare)
			r.SameAs = Twin(ext, img);
		// erst Temp-Datei, dann den Inhalt lesen und diesen Namen, zuletzt verschieben
		var tmp = Path.Combine(o.Folder, "~" + Guid.NewGuid().ToString("N") + ext);
		File.WriteAllBytes(tmp, img);
		try
		{
			r.Name = (name ?? ImageInspector.Inspect(tmp)?.DiskName ?? "").Trim();
		}
		catch { }
		var path = FreePath(r.Number, r.Name, ext);
		File.Move(tmp, path);
		r.Files.Add(path);
	}

	/// <summary>
	/// No SCP is written when nothing was captured, when o.Scp is Never, or when o.Scp is Issues
	/// and the verdict is Good.
	/// </summary>
	void SaveScp(SeriesResult r, SortedDictionary<int, List<(uint, ushort[])>> scp)
	{
		// Rohdaten nur bei Auffälligkeit – bzw. immer, wenn es so gewünscht ist
		if (scp.Count == 0 || o.Scp == SeriesScp.Never || (o.Scp == SeriesScp.Issues && r.Verdict == SeriesVerdict.Good))
			return;
		var path = FreePath(r.Number, r.Name, ".scp");
		ScpDisk.Save(path, scp, Revs);
		r.Files.Add(path);
	}

	/// <summary>
	/// Hashes only files of the same extension and length and returns the first match. Unreadable
	/// files are skipped.
	/// </summary>
	string? Twin(string ext, byte[] img)
	{
		byte[] h = SHA256.HashData(img);
		foreach (var f in new DirectoryInfo(o.Folder).EnumerateFiles("*" + ext).Where(f => f.Length == img.Length))
		{
			try
			{
				if (SHA256.HashData(File.ReadAllBytes(f.FullName)).AsSpan().SequenceEqual(h))
					return f.Name;
			}
			catch { }
		}
		return null;
	}

	/// <summary>
	/// Builds "&lt;prefix&gt;&lt;number:000&gt; - &lt;name&gt;&lt;ext&gt;" and adds " (2)", " (3)"
	/// … while the name is taken. Prefix "Disk", number 7 and name "GAMES" give "Disk007 -
	/// GAMES.adf".
	/// </summary>
	string FreePath(int number, string? name, string ext)
	{
		Directory.CreateDirectory(o.Folder);
		string n = Clean(name);
		string b = Clean(o.Prefix, true) + $"{number:000}" + (n.Length > 0 ? " - " + n : "");
		string path = Path.Combine(o.Folder, b + ext);
		for (int i = 2; File.Exists(path); i++)
			path = Path.Combine(o.Folder, $"{b} ({i}){ext}");
		return path;
	}

	/// <summary>
	/// Path separators become '-'. Invalid, control and U+2000-or-higher characters become spaces.
	/// Runs of spaces collapse and the result is cut to 60 characters. keepEnd keeps trailing
	/// spaces and dots, as a prefix needs. "A/B:  C." becomes "A-B- C".
	/// </summary>
	internal static string Clean(string? s, bool keepEnd = false)
	{
		if (string.IsNullOrEmpty(s))
			return "";
		var bad = Path.GetInvalidFileNameChars();
		// Pfadtrenner werden zu Strichen, ungültige Zeichen zu Leerzeichen
		string t = new string(s.Select(c => c is '/' or ':' or '\\' or '|' ? '-'
			: bad.Contains(c) || c >= 0x2000 || char.IsControl(c) ? ' ' : c).ToArray());
		t = Regex.Replace(t, " {2,}", " ").TrimStart();
		t = keepEnd ? t : t.TrimEnd(' ', '.');
		return t.Length <= 60 ? t : t[..60].TrimEnd(' ', '.');
	}

	/// <summary>
	/// Returns the largest 3-to-6-digit number following the cleaned prefix, plus one, matched
	/// case-insensitively. "Disk012 - X.d64" and "Disk007.scp" give 13. An empty folder gives 1, as
	/// does any error.
	/// </summary>
	public static int NextNumber(string folder, string prefix)
	{
		try
		{
			var rx = new Regex("^" + Regex.Escape(Clean(prefix, true)) + @"(\d{3,})(\D|$)", RegexOptions.IgnoreCase);
			return Directory.EnumerateFiles(folder)
				.Select(f => rx.Match(Path.GetFileName(f)))
				.Where(m => m.Success && m.Groups[1].Length <= 6)
				.Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(0).Max() + 1;
		}
		catch
		{
			return 1;
		}
	}

	/// <summary>
	/// Atari ST and PC ids take their size from the id suffix. "atarist.720" becomes "Atari ST 720
	/// KB", with the cylinder count added above 80.
	/// </summary>
	internal static string FormatName(SectorFormat f) => f.Id switch
	{
		"amiga.amigados" => "Amiga DD",
		"amiga.amigados_hd" => "Amiga HD",
		"amiga.amigados_525" => Loc.Tr("Amiga 5,25 Zoll"),
		"commodore.1541" => "C64 1541",
		"commodore.1571" => "C128 1571",
		"commodore.1581" => "C64 1581",
		"atari.90" => "Atari XL 90 KB",
		"atari.130" => "Atari XL 130 KB",
		"apple2.appledos.140" => "Apple II DOS 3.3",
		"apple2.prodos.140" => "Apple II ProDOS",
		"mac.400" => "Macintosh 400 KB",
		"mac.800" => "Macintosh 800 KB",
		var id when id.StartsWith("atarist.") => $"Atari ST {id[8..]} KB" + (f.Cyls > 80 ? Loc.TrF($" ({f.Cyls} Spuren)") : ""),
		var id when id.StartsWith("ibm.") => $"PC {id[4..]} KB",
		_ => f.Id,
	};

	/// <summary>
	/// Builds a standalone page. Summary badges are grouped by verdict in enum order and each
	/// result gets one row. All text passes through H. Links are bare file names, so they resolve
	/// relative to the report's own location.
	/// </summary>
	public static string Html(IReadOnlyList<SeriesResult> l, string version)
	{
		string Cls(SeriesVerdict v) => v switch
		{
			SeriesVerdict.Good => "ok",
			SeriesVerdict.Protected => "prot",
			SeriesVerdict.Faulty => "warn",
			SeriesVerdict.Failed => "bad",
			_ => "none",
		};
		var sb = new StringBuilder();
		sb.Append("<!doctype html><html lang=\"" + Loc.Tr("de") + "\"><head><meta charset=\"utf-8\"><title>").Append(H(Loc.Tr("Serien-Sicherung"))).Append("</title><style>");
		sb.Append("body{font-family:Segoe UI,Arial,sans-serif;max-width:1100px;margin:24px auto;padding:0 16px;color:#1d2330;background:#fff;line-height:1.45}");
		sb.Append("h1{margin:0 0 4px;font-size:26px}.sub{color:#5b6475}table{border-collapse:collapse;width:100%;margin:16px 0}td,th{border:1px solid #dde1e8;padding:5px 8px;text-align:left;vertical-align:top;font-size:14px}");
		sb.Append("th{background:#f3f5f8}.badge{display:inline-block;padding:1px 9px;border-radius:10px;font-size:13px;font-weight:600;color:#fff;white-space:nowrap}");
		sb.Append(".ok{background:#2e9e5b}.warn{background:#d08a17}.prot{background:#8a4fd3}.bad{background:#cc3b3b}.none{background:#8a8f98}.sum span{margin-right:10px}small{color:#5b6475}</style></head><body>");
		sb.Append("<h1>").Append(H(Loc.Tr("Serien-Sicherung"))).Append("</h1><div class=\"sub\">").Append(H(l.Count > 0 ? l[0].Started.ToString("dd.MM.yyyy HH:mm") : ""))
			.Append(" · ").Append(H(l.Count == 1 ? Loc.Tr("1 Diskette") : Loc.TrF($"{l.Count} Disketten"))).Append(" · RetroFluxer ").Append(H(version)).Append("</div><p class=\"sum\">");
		foreach (var g in l.GroupBy(x => x.Verdict).OrderBy(g => g.Key))
			sb.Append("<span class=\"badge ").Append(Cls(g.Key)).Append("\">").Append(g.Count()).Append(' ').Append(H(g.First().VerdictText)).Append("</span>");
		sb.Append("</p><table><tr>");
		foreach (var th in new[] { Loc.Tr("Nr."), Loc.Tr("Diskettenname"), Loc.Tr("Format"), Loc.Tr("Ergebnis"), Loc.Tr("Sektoren"), Loc.Tr("Hinweise"), Loc.Tr("Dateien") })
			sb.Append("<th>").Append(H(th)).Append("</th>");
		sb.Append("</tr>");
		// The number is shown only when files were saved; otherwise a dash is shown.
		foreach (var x in l)
			sb.Append("<tr><td>").Append(x.Files.Count > 0 ? $"{x.Number:000}" : "–").Append("</td><td>").Append(H(x.Name)).Append("</td><td>")
				.Append(H(x.Format)).Append("</td><td><span class=\"badge ").Append(Cls(x.Verdict)).Append("\">").Append(H(x.VerdictText)).Append("</span></td><td>")
				.Append(x.Total > 0 ? $"{x.Found} / {x.Total}" : "").Append("</td><td>").Append(H(x.Note)).Append("</td><td>")
				.Append(string.Join("<br>", x.Files.Select(f => $"<a href=\"{H(Uri.EscapeDataString(Path.GetFileName(f)))}\">{H(Path.GetFileName(f))}</a>"))).Append("</td></tr>");
		return sb.Append("</table></body></html>").ToString();
	}

	/// <summary>
	/// Null becomes an empty string before encoding.
	/// </summary>
	internal static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
}
