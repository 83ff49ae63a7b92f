// Kept out of the build (Compile Remove in RetroFluxer.csproj): the first-commit lines of MainWindow.10.xaml.cs, MainWindow.xaml.cs and MainWindow.9.2.xaml.cs (now MainWindow.NativeOptions.cs, MainWindow.xaml.cs and MainWindow.DiskJobs.cs) that the built files replaced, word for word.
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RetroFluxer.Bridge;
using RetroFluxer.Commodore;
using RetroFluxer.Containers;
using RetroFluxer.Controls;
using RetroFluxer.Services;
using Microsoft.Win32;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    // ---------------------------------------------------------------- MainWindow.10.xaml.cs: the build forwards to NativeEraseAsync/NativeReadAsync (MainWindow.NativeEraseRead.cs)
    /// <summary>Löscht die Disk mit dem eigenen Treiber, wahlweise Spur für Spur.</summary>
    private async Task<bool> RunNativeEraseAsync(bool forFormat)
    {
        string spec = NativeEraseTspec(EraseHeads), port = FluxPort;
        // A track step of 0 from the field counts as unset here, so the format's own step (or 1)
        // is used.
        MfmWriter.Options o = new(0, false, NativeTrackStep != 0 ? NativeTrackStep : (RetroFluxer.Services.DiskDefs.Get(EffectiveFormat)?.Step ?? 1), false, 0, 0, DensityMode, false);
        // Warm-up applies only in expert mode and is clamped to 0–100.
        int warm = Expert ? Math.Max(0, Math.Min(100, EraseWarmupVal)) : 0;
        // The high-frequency mask is only passed for a whole-disk erase; the per-track path does
        // not get it.
        ulong hz = (!PerTrackErase && HfreqOn) ? 2000000UL : 0UL;
        // Counted on the worker through onMissing and reported in finally, so a partial count is
        // logged even after an exception.
        int failed = 0;
        NativeProgressOn();
        try
        {
            if (PerTrackErase)
                return await ErasePerTrackAsync(port, spec, o, warm);
            await Task.Run(() =>
            {
                using var gw = new Greaseweazle(port);
                MfmDisk.Erase(gw, spec, 1, SurfaceCount(), o, hfreqMask: hz, onMissing: n => failed += n);
            });
            return true;
        }
        catch (GwException ex) { Failed(ErrorWithHint(ex)); Log(ex.Message, true, true); return false; }
        catch (Exception ex) { Failed(ErrorWithHint(ex)); return false; }
        finally { NativeProgressOff(); if (failed > 0) Log($"Löschen: {failed} Spur(en)/Seite(n) nicht beschrieben.", true, true); }
    }

    private async Task<bool> RunNativeReadAsync(MfmFormat f, string target, ISet<(int, int)>? only = null, DiskDef? def = null)
    {
        string port = FluxPort, vfoName = VfoImage(port);
        StartMap(only);
        NativeProgressOn();
        try
        {
            var ms = await Task.Run(() =>
            {
                VfoMap? vfo = null;
                byte[]? anchor = null;
                // A held buffer longer than 16 bytes is reused as the anchor instead of reading
                // the track again. Either way, anchor ends up holding the last buffer returned.
                byte[]? Af(Greaseweazle gw, int track, int head, byte[]? held)
                {
                    if (held is { Length: > 16 }) { anchor = held; Log(Loc.TrF($"VFO keep (held over): cyl {track} head {head} → {held.Length} B")); return held; }
                    anchor = gw.AcquireTrack(track, head);
                    Log(Loc.TrF($"VFO anchor: cyl {track} head {head} → {anchor.Length} B"));
                    return anchor;
                }
                // Each call tries the next sampler variant for the given retry kind. Returning
                // false means this kind has nothing left to try.
                bool RetryVfo(MfmDisk.SamplerRetry step)
                {
                    switch (step)
                    {
                        // Vfol widens an existing sampler. With no sampler yet, only a 35_DD drive
                        // gets a new free-running one; any other drive stops here.
                        case MfmDisk.SamplerRetry.Vfol:
                            if (vfo is not null)
                            {
                                vfo.WideWindow = true;
                                Log(Loc.Tr("VFOL ein"));
                                return true;
                            }
                            if (DriveType == "35_DD")
                            {
                                vfo = new VfoMap(vfoName, false, false) { Mode = MfmDisk.VfoMode.Free };
                                Log(Loc.Tr("an der Deckelmarke verankerter Sampler ohne Klemme"));
                                return true;
                            }
                            return false;
                        case MfmDisk.SamplerRetry.Time:
                            if (vfo is not null) { vfo.SamplewiseRetry = true; Log(Loc.Tr("Sampler: Samplewise")); return true; }
                            return false;
                        case MfmDisk.SamplerRetry.Hole:
                            if (vfo is null)
                            {
                                vfo = new VfoMap(vfoName, DriveType == "35_DD");
                                Log(Loc.Tr("Sampler: 600 kHz"));
                            }
                            else vfo.HoleBased = !vfo.HoleBased;
                            return true;
                        // Style first creates a sampler, then cycles Smart → Normal → Edges →
                        // Smart on each further call.
                        case MfmDisk.SamplerRetry.Style:
                            if (vfo is null) { vfo = new VfoMap(vfoName, false); Log(Loc.Tr("Sampler: FCU")); return true; }
                            vfo.SmartStyle = vfo.SmartStyle is VfoMap.Piecewise.Smart ? VfoMap.Piecewise.Normal
                                : vfo.SmartStyle is VfoMap.Piecewise.Normal ? VfoMap.Piecewise.Edges : VfoMap.Piecewise.Smart;
                            return true;
                        default:
                            if (vfo is null)
                            {
                                vfo = new VfoMap(vfoName, DriveType == "35_DD") { Mode = MfmDisk.VfoMode.Follow };
                                Log(Loc.Tr("an der Deckelmarke verankerter Sampler"));
                                return true;
                            }
                            // A free-running sampler (set up by Vfol) is never switched. Otherwise
                            // each call alternates between Follow and Smart.
                            if (vfo.Mode == MfmDisk.VfoMode.Free) return false;
                            vfo.Mode = vfo.Mode == MfmDisk.VfoMode.Follow ? MfmDisk.VfoMode.Smart : MfmDisk.VfoMode.Follow;
                            Log(vfo.Mode == MfmDisk.VfoMode.Follow ? Loc.Tr("Folge-PLL (VFO) statt Tiefpass")
                                                                  : Loc.Tr("an der Deckelmarke verankerter Sampler"));
                            return true;
                    }
                }
                VfoMap.Flux? VfoFile() { string p; return vfo is not null && File.Exists(p = vfo.Save()) ? VfoMap.FromFile(p, -1) : null; }
                // The accept byte is read only when the setting is on and the booster probe
                // returns nonzero.
                byte[]? Acc(Greaseweazle gw) => _s.CMarkAccept && GwBooster.Probe(port) != 0 ? gw.AcceptByte() : null;
                // Sends 2 MHz for mac.720_400 or when DefaultNativeXaxNext holds; otherwise 0.
                ulong freq = f.Id == "mac.720_400" || DefaultNativeXaxNext() ? 2000000UL : 0UL;
                LesDiag($"run {f.Id}: hfreq={freq}");
                var result = MfmDisk.ReadImage(port, f, NativeOptions(f), target, only, def, Af, acc: Acc, hfreqList: Greaseweazle.Quirk(OlivettiPair.EffectiveIdentity(Ident), SpindlePermille)?.HfreqList, marker: _s.CMarkHiFreq, samplerRetry: RetryVfo, vfoFile: VfoFile);
                try { System.IO.File.Delete(vfoName); } catch { /* gelegentlich nicht freigegeben */ }
                return result;
            });
            FinishMap(port);
            var tracks = ms.Tracks;
            int worn = AnchorDirty(port);
            // Worn anchors are marked on the result, which is built from the flux first if none
            // exists yet.
            if (worn > 0) { _result ??= HealthMapBuilder.FromFlux(port); _result?.MarkWorn(worn); }
            if (def != null && RetroFluxer.Services.DefDisk.Translates(def.Name))
                _map = RetroFluxer.Services.MapProbe.View(HealthMaps.DiskAligned(_map, def, d88: DefExt == ".d88"));
            // At most 20 sectors are listed, most failures first; " …" marks that there are more.
            if (ms.Missing.Count > 0) Log(Loc.TrF($"{ms.Missing.Count} Sektor(en) nicht lesbar: ") + string.Join(", ", ms.Missing.OrderByDescending(m => m.Failures).Take(20).Select(m => Loc.TrF($"Spur {m.Cyl} S{m.Head} Sektor {m.Sector} ({m.Failures}× fehlerhafte Prüfsumme)"))) + (ms.Missing.Count > 20 ? Loc.Tr(" …") : "") + ".", true, true);
            string data = def == null ? Loc.Tr("IBM-Sektoren") : DefFormatNote(def, NameFormat);
            string reason = DriveVerdict(port, vfo: true);
            Prog.Value = Prog.Maximum = 1; ProgressText.Text = Loc.TrF($"{tracks.Count} Spuren eingelesen — gescheitert: {ms.Missing.Count} Sektor(en) (Prüfsume, Flux-Wertebereich)");
            await PostReadHealthAsync();
            StatusLine.Text = Loc.Tr("Disk eingelesen.");
            StampVerdict(reason);
            Log(Loc.TrF($"Disk eingelesen: {Profiles.TextOf(f.Id)}, {tracks.Count} Spuren, {data}.") + (ms.Missing.Count > 0 ? " " + Loc.TrF($"{ms.Missing.Count} Sektor(en) scheiterten (Prüfsumme).") : "") + (reason.Length > 0 ? " " + reason : ""));
            // Success needs at least one track, even if sectors are missing.
            return tracks.Count > 0;
        }
        catch (GwException ex) { Failed(ErrorWithHint(ex)); Log(ex.Message, true, true); return false; }
        catch (Exception ex) { Failed(ErrorWithHint(ex)); return false; }
        finally { StopMap(); NativeProgressOff(); }
    }

    // ---------------------------------------------------------------- MainWindow.xaml.cs: the build runs the series on DiskSeries through SeriesDiskAsync
    private async Task RunEraseSeriesAsync(bool fmt)
    {
        /* Eine fehlende Verbindung ist kein Fehlschlag in der Liste, sondern ein
           Hinweis vorneweg – das Verfahren bleibt stehen. */
        if (FluxPort == "")
        {
            WriteFailed(Loc.Tr("Der Anschluss des Greaseweazle ist unbekannt. Bitte links „Anschluss“ wählen oder das Gerät neu suchen."));
            return;
        }
        // Port and drive are fixed for the whole run, even if the selection changes meanwhile.
        var port = FluxPort;
        var drive = CurrentDrive;
        var title = fmt ? Loc.Tr("Serie formatieren") : Loc.Tr("Serie löschen");
        var lines = new List<string>();
        var good = 0;
        var bad = 0;
        string? error = null;
        // This job makes AskBeforeWrite false, so disks are processed without asking each time.
        var job = _seriesWrite = new SeriesWriteJob();
        _cancelRequested = false;
        SetBusy(true);
        _eraseSeries = true;
        // The original button text is put back in the finally block, even when the run throws.
        var stopText = StopBtn.Content;
        StopBtn.Content = Loc.Tr("Serie beenden");
        Log("> RetroFluxer: " + title + " · Laufwerk " + drive, timestamp: true);
        /// Altanzeige weg.
        SetDisk(null, null, null);
        try
        {
            var series = new DiskSeries(_seriesDevice ?? (() => new GreaseweazleDevice(port)), drive);
            series.Removed += () => HandleCommand(new StartCommand("eject"));
            await series.RunAsync(
                phase =>
                {
                    // Done counts finished disks, so the disk in progress is shown as Done + 1.
                    var head = new List<string> { Loc.Tr("Diskette") + " " + (series.Done + 1) };
                    if (phase == DiskSeries.Phase.Waiting)
                    {
                        DriveHint(null, null, -1, false, null, "", DiskSeries.Procedure(_s));
                        head.Add(Loc.Tr("Bitte eine neue Diskette einlegen."));
                        StatusLine.Text = title;
                        SetTestImage(null);
                    }
                    else
                    {
                        // The counts are copied out so the summary after the run still has them.
                        good = series.Good;
                        bad = series.Bad;
                        var text = Loc.TrNum(series.Done, 1, "{0} Diskette bearbeitet.", "{0} Disketten bearbeitet.");
                        DriveHint(null, null, -1, false, null, "", DiskSeries.Procedure(_s) + " · " + text);
                        head.Add(Loc.Tr("Serie läuft …"));
                        StatusLine.Text = title + " · " + text;
                        SetDisk(_flux, _decoded, _namer);
                    }
                    ShowDirMessage(head.Concat(lines).Concat(Outcome(_flux, _decoded, _namer)).Prepend(title).JoinLines(), center: false, wide: true);
                    SetStep(job.Ok ? "ok" : "bug");
                },
                async () =>
                {
                    await _seriesDevice()!.Write(
                        new DiskInfo { Format = "commodore.1541", Bytes = Blanks(fmt).SelectMany(d => d).ToArray() },
                        new WriteOptions { AllTracks = true, Erase = true, ProgressRatio = ProgShare(-1, _runRuns) });
                    lines.Add(Loc.Tr("Formatiert") + $" · {_runRuns}×");
                },
                () =>
                {
                    ShowDirMessage(lines.Isolate(-1).Prepend(Loc.Tr("Der Vorgang wurde abgebrochen.")).JoinLines());
                    // The series ends once the job's Stop flag is set.
                    return SeriesStopped;
                });
        }
        catch (Exception ex)
        {
            error = Loc.TrText(ex.Message);
        }
        finally
        {
            // These steps run even on failure, so the window never stays busy or in series mode.
            _eraseSeries = false;
            _seriesWrite = null;
            StopBtn.Content = stopText;
            SetBusy(false);
        }
        // The LED is set only after busy is cleared, showing an error only if the run threw.
        SetDriveLed(error != null ? DriveLed.Error : DriveLed.Off);
        var summary = (error != null ? Loc.TrF($"Serie unterbrochen: {error}") + " ·" : Loc.Tr("Serie beendet.")) + " " + Good() + ".";
        StatusLine.Text = summary;
        Log(summary, timestamp: true, error: error != null);
        ShowDirMessage(title + " · " + summary + (lines.Count > 0 ? "\n\n" + string.Join("\n", lines) : ""), center: false, wide: true);
        RefreshDeviceAsync();

        string Good() => Loc.TrF($"{good} gut · {bad} fehlerhaft");
    }

    // ---------------------------------------------------------------- MainWindow.xaml.cs: first-commit forms of what was mended in place there
    private ReportSource ReportInfo()
    {
        bool gcr = _system == "c64";
        var def = DiskDefs.Get(_format);
        var cyls = gcr ? C64Gcr.Cells : def?.Cyls ?? 80;
        // This is 2 only on a "525_80" drive with a format of at most 43 cylinders. Every other
        // case gives 1.
        int heads = DriveType == "525_80" && cyls <= 43 ? 2 : 1;
        // With no GCR format, a 2 in heads gives 41, and otherwise the value never falls below 81:
        // 80 cylinders give 81, 84 give 83. GCR always gives 42.
        var physical = gcr ? 42 : heads == 2 ? 41 : Math.Max(cyls, 82) - 1;
        return new ReportSource(
            _gwInfo ?? Loc.Tr("Kein Greaseweazle gefunden."),
            _system + " · " + Loc.TrText(Profiles.TextOf(_format)),
            Mode + " · " + CurrentImageType, LogBox.Text, CaptureSystem(),
            gcr ? C64Gcr.Cells : def?.Cyls ?? 0, physical, _format == "commodore.1541" ? 1 : def?.Heads ?? 2, heads);
    }

    ToolEnv IDriveHost.DriveInfo() => new(FluxPort, CurrentDrive, DriveType, DensityMode,
        FluxPort == "" ? Loc.Tr("Kein Greaseweazle gefunden.") : Loc.TrF($"Laufwerk {CurrentDrive} · {DriveTypeText(DriveType)} · {FluxPort}"));

    // IDriveHost.BeginTool
        Log("> RetroFluxer: " + title + " · Laufwerk " + (drive ?? CurrentDrive), timestamp: true);
    // IDriveHost.EndTool
        Log(status, timestamp: true, error: !ok);

    // ---------------------------------------------------------------- MainWindow.9.2.xaml.cs: the build uses these members of MainWindow.NativeOptions.cs
    /// <summary>Löschen bzw. Formatieren mit dem eigenen Treiber möglich? Im Expert-Modus muß sich die
    /// Spurauswahl planen lassen.</summary>
    private bool UseNativeErase
    {
        get
        {
            if (!_s.NativeMfm) return false;
            bool fmt = FormatRadio.IsChecked == true;
            if (fmt && EffectiveFormat is not "commodore.1541" and not "commodore.1571" &&
                MfmDisk.Get(EffectiveFormat) == null && !DefDisk.Supports(EffectiveFormat)) return false;
            if (!Expert) return true;
            // In Expert mode, a track selection that cannot be planned turns off the native
            // erase instead of failing during the run.
            try { ScpDisk.Plan(NativeEraseTspec(2), 81, 2); }
            catch { return false; }
            return true;
        }
    }

    /// <summary>Spurauswahl für das native Löschen.</summary>
    private string NativeEraseTspec(int heads)
    {
        string over = EraseSpec(heads);
        // An explicit erase spec replaces the whole default range. Example: EraseCyls 80 with
        // 2 heads gives "c=0-79:h=0-1" plus the head offsets.
        var ranges = over.Length > 0 ? new List<string> { over } : new List<string> { $"c=0-{EraseCyls - 1}", $"h=0-{heads - 1}" };
        AddHeadOffsets(ranges, "");
        return string.Join(":", ranges);
    }

    /// <summary>Meldung für eine nicht mögliche Operation; gibt immer false.</summary>
    private bool Unsupported(string what)
    {
        string msg = Loc.Tr("Nicht möglich: ") + what + ".";
        Log(msg, true, true);
        StatusLine.Text = msg;
        MessageBox.Show(this, msg, "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>Greaseweazle-Reset ohne Meldung; Fehler werden übergangen.</summary>
    private async Task ResetQuietAsync()
    {
        if (FluxPort == "") return;
        string port = FluxPort;
        // A failed reset is ignored on purpose, so it never interrupts the caller.
        try { await Task.Run(() => { using var gw = new Greaseweazle(port); gw.PowerOnReset(); }); }
        catch { }
    }

    // ---------------------------------------------------------------- MainWindow.9.2.xaml.cs: first-commit forms of what was mended in place there
    // EnsureIndexAsync
        (bool, bool) r;
    // DoReadAsync
            bool ok = UseAtxRead ? await RunNativeAtxReadAsync(target)
                : UseNativeHfeRead ? await RunNativeHfeReadAsync(MfmDisk.Get(_format)!, target)
                : UseNativeRead ? await RunNativeReadAsync(NativeMfm, target)
                : UseDefRead ? await RunNativeReadAsync(null, target, defFormat: DefReadFormat)
                : UseNativeScpRead ? await RunNativeScpReadAsync(ipf ? scp! : target, ReadScpTspec, ReadScpRevs, Loc.Tr("Diskette roh lesen (SCP)"))
                : Unsupported(Loc.TrF($"{Loc.TrText(Profiles.TextOf(_format))} als {CurrentImageType.TrimStart('.').ToUpperInvariant()} lesen")
                    + (RawScpRead && NativeScpBlocker is { } b ? " (" + b + ")" : ""));
    // DoWriteAsync
        if (_s.ConfirmDestructive && MessageBox.Show(Loc.TrF(
            $"{Path.GetFileName(file)} auf die Diskette in Laufwerk {CurrentDrive} schreiben?\n\nDer bisherige Inhalt der Diskette geht verloren."),
            Loc.Tr("Diskette überschreiben"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        bool ok;
        if (UseNativeTrackWrite)
    // DoEraseAsync
        if (_s.ConfirmDestructive && MessageBox.Show(Loc.TrF(
            $"Diskette in Laufwerk {CurrentDrive} {(fmt ? "formatieren" : "löschen")}?\n\nAlle Daten darauf gehen verloren."),
            "Diskette " + (fmt ? "formatieren" : "löschen"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            else if (fmt && targetFormat is "commodore.1541" or "commodore.1571")
                ok = await WriteC64ImageAsync(BlankPath, extended: targetFormat == "commodore.1571");
}
