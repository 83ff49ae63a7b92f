/*
 * Runs the window's own disk jobs: MFM writing, plus HFE, ATX and raw-flux reading. It also
 * provides the properties that decide which of these paths a read or write takes. The write job
 * and the three read jobs share one shape: reset the track map, progress bar, timer and the shared
 * _cancelRequested flag, then run the hardware call inside Task.Run. Their callbacks are
 * marshalled back through Dispatcher, and after the call the job waits for the dispatcher, settles
 * busy map cells, stops the timer and reports the outcome. Stop_Click only raises the flag, and
 * the workers poll it through the lambda they are given. The properties combine Mode, the chosen
 * image type and the NativeMfm setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using RetroFluxer.Controls;
using RetroFluxer.Services;


namespace RetroFluxer;

public partial class MainWindow
{
	/// <summary>Vorschautext für das Schreiben mit dem eigenen MFM-Schreiber.</summary>
	string NativeWritePreview(MfmFormat f)
	{
		// Uses the same option builder as RunNativeWriteAsync, so the preview shows the verify,
		// erase and step settings the write will use.
		MfmWriter.Options o = NativeWriteOptions(f);
		string s = Loc.TrF($"RetroFluxer · eigener MFM-Schreiber: {Loc.TrText(Profiles.TextOf(f.Id))} · {f.Cyls} Zylinder · {f.Heads} Seite(n) · {f.Secs} × {f.Bps} Byte");
		s += "\n" + (o.Verify ? Loc.TrF($"jede Spur geprüft · {o.Retries} Wiederholungen") : Loc.Tr("ohne Prüfung"));
		s += WholeErasePreview;
		if (o.Erase) s += o.EraseHighFreq ? Loc.Tr(" · jede Spur vorher löschen (Hochfrequenz)") : Loc.Tr(" · jede Spur vorher löschen");
		if (o.Step == 2) s += Loc.Tr(" · Doppelschritt");
		// Only the file name of the trimmed path in WriteFileBox is shown, not its directory.
		return s + " ← " + System.IO.Path.GetFileName(WriteFileBox.Text.Trim());
	}

	/// <summary>Schreibt die Spuren per eigenem MFM-Schreiber auf die Diskette, mit Übersicht, Fortschritt und Abbruch.</summary>
	async Task<bool> RunNativeWriteAsync(MfmFormat f, string file, List<ImageTrack>? imageTracks = null, DiskDef? def = null, List<ContainerTrack>? ctracks = null)
	{
		SetBusy(true);
		SetDriveLed(DriveLed.Active);
		_cancelRequested = false;
		_jobLog.Clear();
		_jobStart = DateTime.Now;
		ElapsedText.Text = "0:00";
		MapSummary.Text = "";
		_timer.Start();
		Map.OneBased = false;
		// With a disk definition the map gets the larger cylinder count of the format and the
		// definition, capped at 255: 80 and 84 give 84 rows. The same maxCyl later bounds the
		// container track lookup.
		int maxCyl = def != null ? Math.Min(255, Math.Max(f.Cyls, def.Cyls)) : f.Cyls;
		Map.Reset(maxCyl, f.Heads);
		Prog.Value = 0;
		Prog.IsIndeterminate = false;
		MapSubtitle.Text = Loc.TrText(Profiles.TextOf(f.Id)) + Loc.Tr(" · eigener MFM-Schreiber");

		// A .raw file counts as a KryoFlux stream only when FirstFile finds a stream file for it.
		string ext = System.IO.Path.GetExtension(file).ToLowerInvariant();
		bool kryofluxRaw = ext == ".raw" && global::RetroFluxer.Services.FluxImages.Kryoflux.FirstFile(file) != null;
		// This check runs before the try block, so neither catch handles it; the busy state,
		// timer, write arming and LED are undone by hand before the exception reaches the caller.
		foreach (string s in new[] { ".msa", ".d64", ".d71", ".nib", ".nbz", ".g64", ".nsf", ".atr", ".a2r", ".atx", ".hfe", ".woz", ".dmk", ".edsk", ".ctr" })
			if (kryofluxRaw || ext == s)
			{
				_timer.Stop();
				SetBusy(false);
				ArmWrite();
				SetDriveLed(DriveLed.Off);
				throw new InvalidOperationException(Loc.TrF($"{Loc.TrText(Profiles.TextOf(f.Id))} ist kein {s}-Bild. Rohe Flux-Bilder werden nicht beschrieben."));
			}

		// Options, port and drive are read here on the UI thread, so the background closure works
		// with fixed values.
		MfmWriter.Options options = NativeWriteOptions(f);
		string port = FluxPort;
		string drive = CurrentDrive;
		string msg = $"RetroFluxer MFM-Schreiber: {f.Id} · {f.Cyls} Zylinder × {f.Heads} Seite(n) × {f.Secs} × {f.Bps} Byte · Laufwerk {drive} · {(options.Verify ? $"Prüfung, {options.Retries} Wiederholungen" : "ohne Prüfung")}{(options.Step != 1 ? $" · step={options.Step}" : "")} ← {file}";
		Log(msg, true);
		try
		{
			// These throws land in the general catch below, which marks busy map cells as failed.
			if (port == "") throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
			if (WriteProtectedSoft) throw new InvalidOperationException(Loc.Tr("Schreibschutz-Kerbe setzen oder „Hardware“ wählen."));

			// Without ContinueOnError the write gets only log and progress callbacks: no per-track
			// map updates and no image or container track source.
			if (!options.ContinueOnError)
				await Task.Run(() => MfmDisk.Write(port, drive, f, options, new Progress<string>(line =>
					Dispatcher.Invoke(() => Log(line))), new Progress<double>(p => Dispatcher.Invoke(() => Prog.Value = p)), () => _cancelRequested));
			else
			{
				if (imageTracks != null)
					VisStart(imageTracks, $"{Path.GetFileName(file)}: " + Loc.TrF($"{f.Cyls} Zylinder × {f.Heads} Seite(n) · {f.Id} · eigener Schreiber"), 0, f.Cyls);
				if (ctracks != null)
					VisStart(ctracks, Path.GetFileName(file), 0, def?.Cyls ?? f.Cyls);
				// Parameter labels are fetched once and reused by every per-track callback.
				Dictionary<string, string?>? labels = def?.ParamoutLabels("Track");
				// Abstand senken nur für Formate, deren Bildcontainer Flux berechnet
				// (SCP, A2R). HFE und IPF machen das selbst; dort hilft es nicht.
				int setup = (imageTracks != null || ctracks != null) ? _s.WriteSetupMs : 0;
				// Count lines are logged as they are, other lines are translated. With a
				// definition, each track start marks its map cell Busy with the definition's text.
				// The last argument supplies the data per cylinder and head: for image tracks, a
				// cylinder beyond the list gives null (80 tracks, cylinder 82 → null).
				await Task.Run(() => MfmDisk.Write(port, drive, f, options, new Progress<string>(line =>
					Dispatcher.Invoke(() => Log(MfmDisk.IsCountLine(line) ? line : Loc.TrText(line)))), new Progress<double>(p => Dispatcher.Invoke(() => Prog.Value = p)), () => _cancelRequested,
					def != null ? (c, h, pct) => Dispatcher.Invoke(() => Map.Apply(new TrackEvent(c, h, TrackState.Busy, def.ParamoutText(c, h, labels), -1, -1, 0))) : null,
					setup,
					imageTracks != null
						? (c, h) => { if (c >= imageTracks.Count) return null; return imageTracks[c].Side[h]; }
						: ctracks != null ? (c, h) => ContainerSource.Side(ctracks, maxCyl, c, h) : null));
			}
			// Waiting for an empty delegate at ApplicationIdle lets map and progress updates
			// already queued by the worker run before the result is drawn.
			await Dispatcher.InvokeAsync(delegate {}, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
			if (imageTracks != null)
			{
				VisTruncate();
				VisShowVerified(_cancelRequested ? $"{Path.GetFileName(file)}: " + Loc.Tr("Abgebrochen.") : null);
			}
			VisClosePath("/greaseweazle/flux/");

			// Only cancellation makes the result false here; write errors leave through the catch
			// blocks.
			bool ok = !_cancelRequested;
			string result = _cancelRequested ? Loc.Tr("Abgebrochen.") : Loc.TrF($"{Path.GetFileName(file)} geschrieben.");
			// On cancellation the cells left busy are settled as Unknown with the text
			// "abgebrochen".
			if (_cancelRequested)
				Map.SettleBusy(TrackState.Unknown, "abgebrochen");
			_timer.Stop();
			SetBusy(false);
			SetDriveLed(_cancelRequested ? DriveLed.Off : DriveLed.Done);
			StatusLine.Text = Loc.TrF($"{result}  ({(DateTime.Now - _jobStart).ToString(@"m\:ss")} min)");
			MapSummary.Text = result;
			Log(result, true);
			if (_s.PlaySound) (ok ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Hand).Play();
			return ok;
		}
		catch (FormatException ex)
		{
			// Ungültige Eingabe beim Schreiben auch als solche zurückmelden, nicht als „fehlgeschlagen“.
			SetBusy(false);
			// A format error is reported as unclear input rather than as a failed write. The write
			// is re-armed here just as in the general catch.
			ArmWrite();
			VisTruncate();
			// The track-to-cylinder mappings are cleared under VisLock, the lock guarding the
			// visualisation state.
			lock (VisLock) { _visTrackToCyl = null; _visPathToCyl = null; }
			// This closes the whole "/greaseweazle/" path, not only its flux branch as the success
			// path does.
			VisClosePath("/greaseweazle/");
			_timer.Stop();
			Map.SettleBusy(TrackState.Unknown, "nicht geschrieben");
			SetDriveLed(DriveLed.Off);
			string r = Loc.TrF($"Angaben unklar: {ex.Message} Es wurde nichts geschrieben.");
			StatusLine.Text = Loc.TrF($"{r}  ({(DateTime.Now - _jobStart).ToString(@"m\:ss")} min)");
			MapSummary.Text = r;
			Log(r);
			return false;
		}
		catch (Exception ex)
		{
			// Cancellation and failure are told apart by the flag. A cancel clears the flux view
			// entirely, while a failure keeps what was drawn and tells VisClosePath whether the
			// error was an IOException or a TimeoutException.
			bool abort = _cancelRequested;
			if (abort)
			{
				ClearFluxVis();
			}
			else
			{
				VisTruncate();
				VisClosePath("/greaseweazle/flux/", ex is System.IO.IOException or TimeoutException);
			}
			if (abort)
				Map.SettleBusy(TrackState.Unknown, "abgebrochen");
			else
				Map.SettleBusy(TrackState.Bad, "fehlgeschlagen");
			_timer.Stop();
			SetBusy(false);
			// Wieder scharf schalten, sonst starten weitere Schreibläufe nicht.
			ArmWrite();
			SetDriveLed(DriveLed.Off);
			string senv = abort ? Loc.Tr("Abgebrochen.") : Loc.TrF($"Schreiben fehlgeschlagen: {Loc.TrText(ex.Message)}");
			StatusLine.Text = Loc.TrF($"{senv}  ({(DateTime.Now - _jobStart).ToString(@"m\:ss")} min)");
			MapSummary.Text = senv;
			Log(senv);
			if (_s.PlaySound) System.Media.SystemSounds.Hand.Play();
			return false;
		}

	}

	void Stop_Click(object sender, RoutedEventArgs e)
	{
		// Only raises the flag; each running job sees it through the cancel lambda it passed to
		// its worker, and _virusCancellation is cancelled too if set.
		_cancelRequested = true;
		_virusCancellation?.Cancel();
		StatusLine.Text = Loc.Tr("Breche ab …");
	}

	void Log(string line, bool meta = false, bool err = false)
	{
		// Begrenzen, sonst frisst ein langer Vorgang irgendwann den ganzen Speicher.
		if (LogBox.Text.Length > 400_000) LogBox.Text = LogBox.Text[^200_000..];
		// Meta lines start flush left; all other lines are indented by two spaces.
		LogBox.AppendText((meta ? "" : "  ") + Loc.TrText(line) + "\n");
		LogBox.ScrollToEnd();
	}

	/// <summary>Der Kopierschutz aus der Auswahl für das Lesen.</summary>
	CopyProtection ReadProt => CopyProtections.ById((ProtectionBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "none");

	/// <summary>Der Kopierschutz aus der Auswahl für das Schreiben.</summary>
	CopyProtection WriteProt => CopyProtections.ById((WriteProtectionBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto");

	/// <summary>Ist die Datei ein Track-Image, das der Greaseweazle schreiben kann?</summary>
	static bool IsTrackImage(string path)
	{
		// A .dsk file counts only when EdskImage.IsEdsk recognises its contents; every other
		// listed extension is accepted by name alone.
		string ext = Path.GetExtension(path).ToLowerInvariant();
		return ext is ".ipf" or ".scp" or ".hfe" or ".raw" or ".a2r" or ".atx" or ".ctr" or ".dmk" or ".woz" or ".edsk"
			|| (Path.GetExtension(path).ToLowerInvariant() == ".dsk" && EdskImage.IsEdsk(path));
	}

	/// <summary>Schreibmodus, aber die Quelle ist ein fertiges Rohdaten-Bild statt einer Diskette.</summary>
	bool WriteRawImage => Mode == "write" && IsTrackImage(WriteFileBox.Text.Trim());

	/// <summary>Lesemodus mit Roh-Flux-Auswahl und einem Roh-Flux-Ziel (.scp/.raw/.a2r).</summary>
	bool ReadRawFlux => Mode == "read" && RawCheck.IsChecked == true && CurrentImageType is ".scp" or ".raw" or ".a2r";

	/// <summary>Umdrehungen für das eigene Roh-Flux-Lesen.</summary>
	int ReadScpRevs => Expert && int.TryParse(RevsBox.Text.Trim(), out int v) ? Math.Clamp(v, 1, 20) : 3;
	/// <summary>
	/// With an empty spec and neither IPF nor raw reading, the whole disk from the definition is
	/// used: 80 cylinders and 2 heads give "c=0-79:h=0-1", and 0 heads count as 1. A spec still
	/// empty then falls back to RawTrackRange, and Tspec applies the head swap.
	/// </summary>
	string ReadScpTspec
	{
		get
		{
			string spec = ReadSpec;
			if (spec.Trim().Length == 0 && !ReadIpf && RawCheck.IsChecked != true)
			{
				DiskDef? d = DiskDefs.Get(_format);
				if (d != null) spec = $"c=0-{d.Cyls - 1}:h=0-{Math.Max(1, d.Heads) - 1}";
			}
			if (spec.Trim().Length == 0) spec = RawTrackRange(_format) ?? "";
			return Tspec(_format, spec, HswapOn);
		}
	}
	/// <summary>
	/// Names the input that rules out the native raw read, or null when expert mode is off or all
	/// inputs are valid. The trial Plan uses the same limits of 81 cylinders and 2 heads as
	/// RunNativeScpReadAsync.
	/// </summary>
	string? NativeScpBlocker
	{
		get
		{
			// Outside expert mode the speed and TSPEC fields are not checked at all.
			if (!Expert) return null;
			if (AdjustSpeedBox.Text.Trim().Length > 0 && AdjustRev <= 0.0) return Loc.Tr("diese Drehzahl-Angabe");
			try { ScpDisk.Plan(ReadScpTspec, 81, 2); }
			catch { return Loc.Tr("diese Spurauswahl (TSPEC)"); }
			return null;
		}
	}
	/// <summary>
	/// The native raw reader is used only when a raw read applies, native mode is on and nothing
	/// blocks it.
	/// </summary>
	bool UseNativeScpRead => RawScpRead && _s.NativeMfm && NativeScpBlocker == null;
	/// <summary>
	/// An IPF read counts as a raw read regardless of the image type. .scp and .raw count when raw
	/// flux is selected or native mode is on.
	/// </summary>
	bool RawScpRead => Mode == "read" && (ReadIpf || ((CurrentImageType is ".scp" or ".raw") && (ReadRawFlux || _s.NativeMfm)));
	/// <summary>
	/// The HFE reader also needs an MFM profile for the format and no NativeBlocker.
	/// </summary>
	bool UseNativeHfeRead => Mode == "read" && _s.NativeMfm && CurrentImageType == ".hfe"
		&& MfmDisk.Get(_format) != null && NativeBlocker == null;
	/// <summary>
	/// ATX reading applies only to formats whose id starts with "atari.".
	/// </summary>
	bool UseAtxRead => Mode == "read" && _s.NativeMfm && CurrentImageType == ".atx"
		&& _format.StartsWith("atari.", StringComparison.Ordinal);

	/// <summary>Liest die Diskette mit dem eigenen Leser in ein HFE-Bild, mit Übersicht, Fortschritt und Abbruch.</summary>
	async Task<bool> RunNativeHfeReadAsync(MfmFormat f, string path)
	{
		SetBusy(true);
		SetDriveLed(DriveLed.Active);
		_cancelRequested = false;
		_jobLog.Clear();
		_jobStart = DateTime.Now;
		ElapsedText.Text = "0:00";
		MapSummary.Text = "";
		_timer.Start();
		Map.OneBased = false;
		// The map gets one row per cylinder and head of the format.
		Map.Reset(f.Cyls, f.Heads);
		Prog.Value = 0;
		Prog.IsIndeterminate = false;
		MapSubtitle.Text = Loc.TrText(Profiles.TextOf(f.Id)) + Loc.Tr(" · eigener HFE-Leser");
		MfmDisk.Options o = NativeOptions(f);
		string port = FluxPort;
		string drive = CurrentDrive;
		string msg = "RetroFluxer HFE-Leser: " + f.Id + " · Laufwerk " + drive + (o.Step != 1 ? $" · step={o.Step}" : "") + " → " + path;
		Log(msg, true);
		string? error = null;
		try
		{
			if (port == "") throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
			// The callback gets a null line when a track starts and the result line when it is
			// done; both are posted to the UI thread without waiting.
			await Task.Run(() => HfeDisk.Read(port, drive, f, o, path, (c, h, pct, line) =>
				Dispatcher.BeginInvoke(new Action(() =>
				{
					if (line == null)
					{
						Map.Apply(new TrackEvent(c, h, TrackState.Busy, Loc.Tr("wird gelesen …"), -1, -1, 0));
						SoundTrack(c);
						StatusLine.Text = Loc.TrF($"Diskette lesen – Zylinder {c}, Seite {h} …");
					}
					else
					{
						// A track is Good only when its line contains the full sector count twice
						// around a slash, " 9/9 " for a 9-sector format; otherwise it is Raw.
						bool full = line.Contains($" {f.Secs}/{f.Secs} ");
						Map.Apply(new TrackEvent(c, h, full ? TrackState.Good : TrackState.Raw, full ? Loc.Tr("gelesen") : Loc.Tr("Bitzellen gelesen (nicht alle Sektoren erkannt)"), -1, -1, 0));
						Log(line);
					}
					Prog.Value = pct;
				})), () => _cancelRequested));
		}
		catch (Exception ex)
		{
			error = ex.Message;
		}
		// Waiting at Background priority lets the posted track updates run before counting the
		// map.
		await Dispatcher.InvokeAsync(delegate {}, System.Windows.Threading.DispatcherPriority.Background);
		// Success also requires the HFE file to exist on disk.
		bool ok = error == null && !_cancelRequested && File.Exists(path);
		Dictionary<TrackState, int> counts = Map.Count();
		string result = _cancelRequested ? Loc.Tr("Abgebrochen.")
			: error != null ? Loc.Tr("Lesen fehlgeschlagen: ") + Loc.TrText(error)
			: Loc.TrF($"HFE gelesen: {counts.GetValueOrDefault(TrackState.Good)} Spuren mit allen Sektoren · {counts.GetValueOrDefault(TrackState.Raw)} weitere als Bitzellen → {Path.GetFileName(path)}");
		if (!ok)
			Map.SettleBusy(_cancelRequested ? TrackState.Unknown : TrackState.Bad, _cancelRequested ? "abgebrochen" : "fehlgeschlagen");
		_timer.Stop();
		SetBusy(false);
		// The LED shows Error only for a failure; a cancel or a success turns it off.
		SetDriveLed(!_cancelRequested && !ok ? DriveLed.Error : DriveLed.Off);
		StatusLine.Text = Loc.TrF($"{result}  ({DateTime.Now - _jobStart:m\\:ss} min)");
		MapSummary.Text = result;
		Log(result, true, !ok);
		if (_s.PlaySound) (ok ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Hand).Play();
		return ok;
	}

	/// <summary>Liest eine Atari-Diskette in ein ATX-Bild mit Sektorlage und Kopierschutz.</summary>
	async Task<bool> RunNativeAtxReadAsync(string path)
	{
		DiskDef def = DiskDefs.Get(_format)!;
		// Only "atari.130" is read as MFM with 26 sectors per track; other Atari formats use 18,
		// the count Describe compares against.
		bool mfm = _format == "atari.130";
		int spt = mfm ? 26 : 18;
		MfmDisk.Options o = NativeOptions(def);
		// The track selection is reduced to cylinder numbers; null means every cylinder.
		HashSet<(int, int)>? sel = TrackSelection(false, 84, 2);
		HashSet<int>? only = sel?.Select(t => t.Item1).ToHashSet();
		SetBusy(true);
		SetDriveLed(DriveLed.Active);
		_cancelRequested = false;
		_jobLog.Clear();
		_jobStart = DateTime.Now;
		ElapsedText.Text = "0:00";
		MapSummary.Text = "";
		_timer.Start();
		Map.OneBased = false;
		// ATX tracks are single-sided, so the map has one row per cylinder.
		Map.Reset(def.Cyls, 1);
		Prog.Value = 0;
		Prog.IsIndeterminate = false;
		MapSubtitle.Text = Loc.TrText(Profiles.TextOf(_format)) + Loc.Tr(" · ATX mit Sektorlage und Kopierschutz");
		string port = FluxPort;
		string drive = CurrentDrive;
		string density = DensityMode;
		// At least three revolutions are read, whatever the options say.
		int revs = Math.Max(3, o.Revs);
		string msg = $"RetroFluxer ATX-Leser: {_format} · Laufwerk {drive} · {revs} Umdrehungen" + (o.Step != 1 ? $" · step={o.Step}" : "") + " → " + path;
		Log(msg, true);
		_jobLog.AppendLine(msg);
		string? error = null;
		try
		{
			if (port == "") throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
			AtxImage.Disk disk = await Task.Run(() => AtxImage.ReadDisk(port, drive, mfm, def.Cyls, o.Step, revs, density, (c, t, pct, line) =>
				Dispatcher.BeginInvoke(new Action(() =>
				{
					if (t == null)
					{
						Map.Apply(new TrackEvent(c, 0, TrackState.Busy, Loc.Tr("wird gelesen …"), -1, -1, 0));
						SoundTrack(c);
						StatusLine.Text = Loc.TrF($"Diskette lesen – Spur {c} …");
					}
					else
					{
						(bool standard, string text) = AtxImage.Describe(t, spt);
						// A track without sectors is Bad, a standard one Good, anything else
						// Protected.
						TrackState state = t.Sectors.Count == 0 ? TrackState.Bad : standard ? TrackState.Good : TrackState.Protected;
						Map.Apply(new TrackEvent(c, 0, state, Loc.TrText(text), -1, -1, 0));
						if (line != null)
						{
							Log(Loc.TrText(line));
							lock (_jobLog) _jobLog.AppendLine(line);
						}
					}
					Prog.Value = pct;
				})), () => _cancelRequested, only, o.Retries));
			// The image is built and written only when the read was not cancelled, so a cancel
			// leaves no file.
			if (!_cancelRequested)
				File.WriteAllBytes(path, AtxImage.Build(disk));
		}
		catch (Exception ex)
		{
			error = ex.Message;
		}
		await Dispatcher.InvokeAsync(delegate {}, System.Windows.Threading.DispatcherPriority.Background);
		bool ok = error == null && !_cancelRequested && File.Exists(path);
		Dictionary<TrackState, int> counts = Map.Count();
		string result = _cancelRequested ? Loc.Tr("Abgebrochen.")
			: error != null ? Loc.Tr("Lesen fehlgeschlagen: ") + Loc.TrText(error)
			: Loc.TrF($"ATX gelesen: {counts.GetValueOrDefault(TrackState.Good)} Standardspuren · {counts.GetValueOrDefault(TrackState.Protected)} mit Besonderheiten · {counts.GetValueOrDefault(TrackState.Bad)} ohne Sektoren → {Path.GetFileName(path)}");
		if (!ok)
			Map.SettleBusy(_cancelRequested ? TrackState.Unknown : TrackState.Bad, _cancelRequested ? "abgebrochen" : "fehlgeschlagen");
		_timer.Stop();
		SetBusy(false);
		SetDriveLed(!_cancelRequested && !ok ? DriveLed.Error : DriveLed.Off);
		StatusLine.Text = Loc.TrF($"{result}  ({DateTime.Now - _jobStart:m\\:ss} min)");
		MapSummary.Text = result;
		Log(result, true, !ok);
		lock (_jobLog) _jobLog.AppendLine(result);
		// The job log is saved next to the image only on success; errors while saving are ignored.
		if (_s.SaveLog && ok)
		{
			try { File.WriteAllText(path + ".log", _jobLog.ToString()); }
			catch { }
		}
		if (_s.PlaySound) (ok ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Hand).Play();
		return ok;
	}

	/// <summary>Liest die gewählten Spuren mit dem eigenen Leser roh (SCP oder KryoFlux-Stream).</summary>
	async Task<bool> RunNativeScpReadAsync(string path, string tspec, int revs, string title)
	{
		List<ScpDisk.TrackSel> plan;
		try
		{
			// An unreadable track selection is shown in a message box before any UI state changes,
			// so nothing needs undoing.
			plan = ScpDisk.Plan(tspec, 81, 2);
		}
		catch (Exception ex)
		{
			MessageBox.Show(Loc.Tr("Spurauswahl nicht verständlich: ") + ex.Message, "RetroFluxer");
			return false;
		}
		SetBusy(true);
		SetDriveLed(DriveLed.Active);
		_cancelRequested = false;
		_jobLog.Clear();
		_jobStart = DateTime.Now;
		ElapsedText.Text = "0:00";
		MapSummary.Text = "";
		_timer.Start();
		Map.OneBased = false;
		// The map has at least 80 cylinders: a plan ending at cylinder 40 gives 80 rows, one
		// ending at 81 gives 82. The head count comes only from the plan.
		int cyls = Math.Max(80, plan.Max(t => t.Cyl) + 1);
		int heads = plan.Max(t => t.Head) + 1;
		Map.Reset(cyls, heads);
		Prog.Value = 0;
		Prog.IsIndeterminate = false;
		// A .raw target is read as a KryoFlux stream, any other as SCP.
		bool kf = path.EndsWith(".raw", StringComparison.OrdinalIgnoreCase);
		MapSubtitle.Text = kf ? Loc.Tr("Roh-Flux (KryoFlux-Stream) · eigener Leser") : Loc.Tr("Roh-Flux (SCP) · eigener SCP-Leser");
		StatusLine.Text = title + " …";
		string port = FluxPort;
		string drive = CurrentDrive;
		string density = DensityMode;
		bool rev = ReverseOn;
		bool hard = HardSectorsOn;
		double adj = AdjustRev;
		string msg = $"RetroFluxer SCP-Leser: Laufwerk {drive} · {revs} Umdrehungen"
			+ (tspec.Length > 0 ? " · " + tspec : "")
			+ (rev ? " · umgekehrt" : "")
			+ (hard ? " · hartsektoriert" : "")
			+ (adj > 0 ? $" · Drehzahl {60d / adj:0.#} U/min" : "")
			+ " → " + path;
		Log(msg, true);
		_jobLog.AppendLine(msg);
		string? error = null;
		try
		{
			if (port == "") throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
			// The target directory is created first, so a new folder in the path does not fail the
			// read.
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			await Task.Run(() => ScpDisk.Read(port, drive, plan, revs, density, path, (t, pct, line) =>
				Dispatcher.BeginInvoke(new Action(() =>
				{
					if (line == null)
					{
						Map.Apply(new TrackEvent(t.Cyl, t.Head, TrackState.Busy, Loc.Tr("wird gelesen …"), -1, -1, 0));
						SoundTrack(t.Cyl);
						StatusLine.Text = Loc.TrF($"Diskette roh lesen – Zylinder {t.Cyl}, Seite {t.Head} …");
					}
					else
					{
						Map.Apply(new TrackEvent(t.Cyl, t.Head, TrackState.Raw, Loc.Tr("Flux gelesen"), -1, -1, 0));
						Log(line);
						lock (_jobLog) _jobLog.AppendLine(line);
					}
					Prog.Value = pct;
				})), () => _cancelRequested, rev, hard, adj));
		}
		catch (Exception ex)
		{
			error = ex.Message;
		}
		await Dispatcher.InvokeAsync(delegate {}, System.Windows.Threading.DispatcherPriority.Background);
		// For a KryoFlux stream the written file is found through FirstFile instead of checking
		// the path itself.
		string? written = kf ? FluxImages.Kryoflux.FirstFile(path) : path;
		bool ok = error == null && !_cancelRequested && written != null && File.Exists(written);
		string result = _cancelRequested ? Loc.Tr("Abgebrochen.")
			: error != null ? Loc.Tr("Lesen fehlgeschlagen: ") + Loc.TrText(error)
			: Loc.TrF($"{plan.Count} Spuren roh gelesen → {Path.GetFileName(written ?? path)}");
		// A cancel settles busy cells as Unknown and a failure as Bad; on success the cells
		// already hold their Raw state.
		if (_cancelRequested)
			Map.SettleBusy(TrackState.Unknown, "abgebrochen");
		else if (!ok)
			Map.SettleBusy(TrackState.Bad, "fehlgeschlagen");
		_timer.Stop();
		SetBusy(false);
		SetDriveLed(!_cancelRequested && !ok ? DriveLed.Error : DriveLed.Off);
		string took = (DateTime.Now - _jobStart).ToString(@"m\:ss");
		StatusLine.Text = Loc.TrF($"{result}  ({took} min)");
		MapSummary.Text = result;
		Log(result, true, !ok);
		if (_s.PlaySound) (ok ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Hand).Play();
		return ok;
	}

	/// <summary>Spurspanne für einen Roh-Flux-Leseauftrag, <c>null</c> für die ganze Diskette.</summary>
	string? RawTrackRange(string format)
	{
		// Only for double-step formats is the range limited: cylinders 0 to the smaller of Cyls
		// and 40, so 40 cylinders and 2 heads give "c=0-40:h=0-1". Other formats read the whole
		// disk.
		DiskDef? d = DiskDefs.Get(format);
		return d != null && NeedsDoubleStep(d) ? $"c=0-{Math.Min(d.Cyls, 40)}:h=0-{Math.Max(1, d.Heads) - 1}" : null;
	}

	/// <summary>
	/// Gives the loaded sector data length for .msa and .atr, the file size otherwise, and -1 when
	/// anything throws.
	/// </summary>
	static long ImageLength(string file)
	{
		try
		{
			// Bei .msa und .atr zählt die Größe der geladenen Sektordaten.
			return file.EndsWith(".msa", StringComparison.OrdinalIgnoreCase) ? MfmDisk.LoadImage(file).Length
				: file.EndsWith(".atr", StringComparison.OrdinalIgnoreCase) ? MfmDisk.LoadImage(file).Length
				: new FileInfo(file).Length;
		}
		catch
		{
			return -1;
		}
	}

	/// <summary>Liest die Commodore-1541-Diskette über den Flux-Pfad (.g64/.nib/.nbz/.d64)?</summary>
	bool UseFluxRead => Mode == "read" && _system == "c64" && _format == "commodore.1541"
		&& (ReadProt.UseFlux || (_s.NativeMfm && CurrentImageType == ".d64"));

	/// <summary>Will der Nutzer ein Ziel-Image, das der Controller bitgenau überträgt (G64)?</summary>
	bool UseFluxWrite => Mode == "write" && (EffectiveFormat == "c64.g64" || NativeD64Write);

	/// <summary>Eigener GCR-Schreiber für eine 1541-Diskette aus <c>.d64</c>.</summary>
	bool NativeD64Write
	{
		get
		{
			// Needs write mode, native mode, the C64 system and the 1541 format before the file is
			// looked at.
			if (Mode != "write" || !_s.NativeMfm || _system != "c64" || EffectiveFormat != "commodore.1541") return false;
			string file = WriteFileBox.Text.Trim();
			if (!file.EndsWith(".d64", StringComparison.OrdinalIgnoreCase) || !File.Exists(file)) return false;
			// The .d64 qualifies only when D64Gcr.TracksOf maps its exact length to a track count.
			return D64Gcr.TracksOf(new FileInfo(file).Length) != null;
		}
	}

	/// <summary>Wählt den Eintrag einer Kopierschutz-Liste nach Kennung; ist nichts gewählt, den ersten.</summary>
	static void SelectProtection(System.Windows.Controls.ComboBox box, string id)
	{
		// A matching tag selects that item. Without a match, the first item is chosen only when
		// nothing is selected, so an existing choice is kept.
		foreach (ComboBoxItem item in box.Items)
			if ((string?)item.Tag == id) { box.SelectedItem = item; return; }
		if (box.Items.Count > 0 && box.SelectedItem == null) box.SelectedIndex = 0;
	}
}
