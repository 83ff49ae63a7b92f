/*
 * Runs the disk series and the helper windows around the main window, and lets those windows share
 * its device and busy state. RunEraseSeriesAsync drives a DiskSeries loop that erases or formats
 * every inserted disk, counting good and bad disks until the stop flag of the current
 * SeriesWriteJob is set. While _seriesWrite holds a job, WriteFailed reports into that job instead
 * of a message box, and AskBeforeWrite skips the confirmation. BeginSeries and EndSeries must come
 * as a pair: the first takes a snapshot of the per-system write fields and the second puts them
 * back. Tool windows are each created once and raised with Front, and tools claim the window
 * through BeginTool and EndTool.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RetroFluxer.Controls;
using RetroFluxer.Services;
using Microsoft.Win32;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    /// <summary>
    /// Returns true only on Yes; No is the default button, so pressing Enter or closing the box
    /// cancels the series. The flag chooses the format wording over the erase wording.
    /// </summary>
    private bool ConfirmEraseSeries(bool fmt)
    {
        /* Was auf dem Spiel steht, sagt das Laufwerk, an dem die Serie arbeitet. */
        var drive = CurrentDrive;
        return MessageBox.Show(this,
            (fmt ? Loc.TrF($"Ab jetzt wird jede Diskette in Laufwerk {drive} sofort nach dem Einlegen formatiert – ohne weitere Rückfrage.")
                  : Loc.TrF($"Ab jetzt wird jede Diskette in Laufwerk {drive} sofort nach dem Einlegen gelöscht – ohne weitere Rückfrage.")) +
            Loc.Tr("\n\nAlle Daten darauf gehen verloren. Das gilt auch für eine Diskette, die schon im Laufwerk liegt.\n\nDie Serie läuft bis zum Klick auf „Serie beenden“. Jetzt starten?"),
            fmt ? Loc.Tr("Serie formatieren") : Loc.Tr("Serie löschen"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    private async Task RunEraseSeriesAsync(bool fmt)
    {
        /* Eine fehlende Verbindung ist kein Fehlschlag in der Liste, sondern ein
           Hinweis vorneweg – das Verfahren bleibt stehen. */
        if (FluxPort == "")
        {
            // _seriesWrite is not set yet at this point, so WriteFailed shows a message box rather
            // than recording into a job.
            WriteFailed(Loc.Tr("Der Anschluss des Greaseweazle ist unbekannt. Bitte links „Anschluss“ wählen oder das Gerät neu suchen."));
            return;
        }
        // Port and drive are captured once, so the whole series keeps the values it started with
        // even if the selection changes.
        var port = FluxPort;
        var drive = CurrentDrive;
        var title = fmt ? Loc.Tr("Serie formatieren") : Loc.Tr("Serie löschen");
        var lines = new List<string>();
        var good = 0;
        var bad = 0;
        string? error = null;
        // Setting the job before the loop makes SeriesStopped read this job's Stop flag, which the
        // series uses as its end condition.
        var job = _seriesWrite = new SeriesWriteJob();
        _cancelRequested = false;
        SetBusy(true);
        _eraseSeries = true;
        // The button's previous content is kept so that the finally block can restore it whatever
        // the outcome.
        var stopText = StopBtn.Content;
        StopBtn.Content = Loc.Tr("Serie beenden");
        Log("> RetroFluxer: " + title + " · Laufwerk " + drive, meta: true);
        /// Altanzeige weg.
        SetDisk(null, null, null);
        try
        {
            // DiskSeries gets a factory bound to the captured port rather than a ready device.
            var series = new DiskSeries(() => new Greaseweazle(port), drive);
            await series.RunAsync(
                phase =>
                {
                    // The disk in progress is shown as the number of finished disks + 1.
                    var head = new List<string> { Loc.Tr("Diskette") + " " + (good + bad + 1) };
                    // Any phase other than Work counts as waiting for a new disk, so the test
                    // image is cleared and the status shows only the title.
                    if (phase != DiskSeries.Phase.Work)
                    {
                        head.Add(Loc.Tr("Bitte eine neue Diskette einlegen."));
                        StatusLine.Text = title;
                        SetTestImage(null);
                    }
                    else
                    {
                        // Example: with good = 2 and bad = 1, done is 3, the status reads "3
                        // Disketten bearbeitet." and the header reads "Diskette 4". Only exactly 1
                        // takes the singular; 0 takes the plural.
                        int done = good + bad;
                        var text = done == 1 ? Loc.TrF($"{done} Diskette bearbeitet.") : Loc.TrF($"{done} Disketten bearbeitet.");
                        head.Add(Loc.Tr("Serie läuft …"));
                        StatusLine.Text = title + " · " + text;
                    }
                    // Prepend puts the title first, followed by the header lines and then one line
                    // per finished disk.
                    ShowDirMessage(string.Join("\n", head.Concat(lines).Prepend(title)), false, false);
                },
                // Each disk is erased or formatted by SeriesDiskAsync, which counts it and adds its line.
                async () => (good, bad) = await SeriesDiskAsync(job, fmt, lines, good, bad),
                () => SeriesStopped);
        }
        catch (Exception ex)
        {
            // The exception does not escape; its text marks the summary as interrupted and turns
            // the LED to error.
            error = Loc.TrText(ex.Message);
        }
        finally
        {
            // The flags are cleared before SetBusy(false) on every path, so no later write
            // mistakes itself for part of this series.
            _eraseSeries = false;
            _seriesWrite = null;
            StopBtn.Content = stopText;
            SetBusy(false);
        }
        SetDriveLed(error != null ? DriveLed.Error : DriveLed.Off);
        // Example: 5 good, 1 bad and no error gives "Serie beendet. 5 gut · 1 fehlerhaft."; with
        // an error it gives "Serie unterbrochen: <text> · 5 gut · 1 fehlerhaft.".
        var summary = (error != null ? Loc.TrF($"Serie unterbrochen: {error}") + " ·" : Loc.Tr("Serie beendet.")) + " " + Good() + ".";
        StatusLine.Text = summary;
        Log(summary, meta: true, err: error != null);
        ShowDirMessage(title + " · " + summary + (lines.Count > 0 ? "\n\n" + string.Join("\n", lines) : ""));
        // The device refresh is started without being awaited.
        RefreshDeviceAsync();

        // Reads good and bad at call time, after the series has finished updating them.
        string Good() => Loc.TrF($"{good} gut · {bad} fehlerhaft");
    }

    /// <summary>
    /// False whenever no job is running.
    /// </summary>
    private bool SeriesStopped => _seriesWrite?.Stop ?? false;

    /// <summary>Jeden Schreibvorgang zu bestätigen, würde eine Serie unmöglich
    /// machen – dort ersetzt die Schaltfläche „Serie starten“ die Rückfrage.</summary>
    private bool AskBeforeWrite => _s.ConfirmDestructive && _seriesWrite == null;

    private void WriteFailed(string? text)
    {
        // A failure inside a series becomes the job's result; a null text is stored as empty,
        // which lets WriteAsync pick a fallback message.
        if (_seriesWrite != null) _seriesWrite.Set(false, text ?? "");
        else MessageBox.Show(text, "RetroFluxer");
    }

    void ISeriesWriteHost.BeginSeries()
    {
        // A snapshot that already exists is kept, so a repeated call cannot overwrite the state
        // from before the series.
        if (_beforeSeries != null) return;
        _seriesAccepted.Clear();
        // Takes the stored write file, folder, tab and protection of every system, then overwrites
        // the current system's entry with the live field values.
        var each = _s.Systems.ToDictionary(x => x.Key, x => (x.Value.WriteFile, x.Value.WriteFolder, x.Value.Tab, x.Value.WriteProtection));
        each[_system] = (WriteFileBox.Text.Trim(), _lastWriteFolder, Mode, WriteProt.Id);
        _beforeSeries = (_system, WriteFileBox.Text.Trim(), WriteFile2Box.Text, each);
    }

    void ISeriesWriteHost.EndSeries()
    {
        // Does nothing without a snapshot or while busy; the snapshot then stays so a later call
        // can still restore it.
        if (_beforeSeries is not { } before || _busy) return;
        _beforeSeries = null;
        // The current system is stored first so that its other settings survive; only the four
        // snapshot fields are reset afterwards.
        _s.Systems[_system] = CaptureSystem();
        foreach (var (id, _) in _s.Systems)
        {
            var (_, sy) = (id, _s.Systems[id]);
            // Systems that had no snapshot entry get an empty write file and folder and the read
            // tab, but keep their write protection.
            if (before.Item4.TryGetValue(id, out var was))
            {
                (sy.WriteFile, sy.WriteFolder, sy.Tab, sy.WriteProtection) = was;
            }
            else
            {
                var wp = sy.WriteProtection;
                sy.WriteFile = "";
                sy.WriteFolder = "";
                sy.Tab = "read";
                sy.WriteProtection = wp;
            }
        }
        // The system is switched back before the text boxes are filled, so the restored values
        // land in that system's fields.
        _system = before.Item1;
        ApplySystem(_s.GetSystem(_system));
        if (WriteFileBox.Text.Trim() != before.Item2) WriteFileBox.Text = before.Item2;
        WriteFile2Box.Text = before.Item3;
    }

    bool ISeriesWriteHost.Busy => _busy;
    /// <summary>
    /// Maps straight onto the saved setting, so the choice persists beyond the series.
    /// </summary>
    bool ISeriesWriteHost.Verify { get => _s.SeriesWriteVerify; set => _s.SeriesWriteVerify = value; }
    FrameworkElement ISeriesWriteHost.MapView => Map;
    ProgressBar ISeriesWriteHost.ProgressView => Prog;
    TextBlock ISeriesWriteHost.StatusView => StatusLine;

    void ISeriesWriteHost.Select(string path)
    {
        // Ignored while busy; otherwise the write tab is opened even when the path is already
        // selected.
        if (_busy) return;
        if (Mode != "write") TabWrite.IsChecked = true;
        if (WriteFileBox.Text.Trim() == path) return;
        /// Beim Umschalten auf das andere System zieht das Fenster mit – sonst
        /// schreibt diese Serie die alten Felder und die Einstellungen fort.
        bool opt = Profiles.GuessFormat(path) != null;
        bool cur = Profiles.GuessFormat(WriteFileBox.Text.Trim()) != null;
        // A path with no guessable format, while the current one has a format, belongs to the
        // system from the snapshot; if that differs from the active one, the window switches back
        // to it together with the path.
        if (!opt && cur && _beforeSeries is { } b && b.Item1 != _system) SwitchSystem(b.Item1, path);
        else WriteFileBox.Text = path;
        if (!opt && cur) { SelectByTag(WriteFormatBox, _format, 0); UpdateAll(); }
    }

    async Task<SeriesWriteResult> ISeriesWriteHost.WriteAsync(string path)
    {
        // Every early failure returns Ok = false and Stop = false with a message, and nothing is
        // written.
        if (_busy) return new SeriesWriteResult(false, false, Loc.Tr("Im Hauptfenster läuft noch ein Vorgang. Bitte warten, bis er fertig ist."));
        if (!File.Exists(path)) return new SeriesWriteResult(false, false, Loc.Tr("Die Datei gibt es nicht mehr."));
        ((ISeriesWriteHost)this).Select(path);
        var x = TspecError;
        if (x != null) return new SeriesWriteResult(false, false, Loc.Tr("Expert-Angabe nicht verständlich: ") + x);
        // A fresh job per file lets WriteFailed and the stop handling report into this write only.
        var job = _seriesWrite = new SeriesWriteJob();
        try
        {
            await this.WithVerifyAsync(_s.SeriesWriteVerify, async () => { await WriteSelectedAsync(); return 0; });
        }
        catch (Exception ex)
        {
            job.Set(false, ex.Message);
            // If the exception left the window busy, the timer, busy state and LED are reset here
            // so the next file can start.
            if (_busy) { _timer.Stop(); SetBusy(false); SetDriveLed(DriveLed.Error); }
        }
        finally
        {
            _seriesWrite = null;
        }
        // The job's own text wins when the write succeeded or the text is not empty; otherwise the
        // message depends on whether a stop was requested.
        return new SeriesWriteResult(job.Ok, job.Stop, job.Ok || job.Text.Length > 0 ? job.Text : job.Stop ? Loc.Tr("Schreiben abgebrochen.") : Loc.Tr("Nicht geschrieben."));
    }

    void ISeriesWriteHost.CancelWrite()
    {
        // Routed through the normal stop handler, and only while a series job exists.
        if (_seriesWrite != null) Stop_Click(this, new RoutedEventArgs());
    }

    private void SeriesWrite_Click(object sender, RoutedEventArgs e)
    {
        if (_seriesWriteWin == null)
        {
            // This window passes true as the second label argument, while the series reading
            // window passes false.
            _seriesWriteWin = new SeriesWriteWindow(this, this) { Owner = this, Labels = fs => OpenLabels().AddAsync(fs, true) };
            _seriesWriteWin.Closed += (_, _) => _seriesWriteWin = null;
            _seriesWriteWin.Show();
        }
        Front(_seriesWriteWin);
    }

    /// <summary>
    /// All four conditions must hold: read mode, the NativeMfm setting on, an .stx target, and an
    /// Atari ST format.
    /// </summary>
    private bool UseStxRead => Mode == "read" && _s.NativeMfm && CurrentImageType == ".stx" && _format.StartsWith("atarist.");

    private string StxPreview() => Loc.TrF($"RetroFluxer · eigener STX-Leser: {Loc.TrText(Profiles.TextOf(_format))} · je Spur mindestens 3 Umdrehungen – Sektorlage, CRC-Fehler, Weak Bits und Bitrate → {Path.GetFileName(ReadTarget())}");

    private async void FluxToStx_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var src = new OpenFileDialog { Filter = Loc.Tr("Flux-Abbild (*.scp, *.raw, *.a2r)|*.scp;*.raw;*.a2r"), Title = Loc.Tr("Flux-Abbild einer Atari-ST-Diskette wählen") };
        if (src.ShowDialog(this) != true) return;
        var save = new SaveFileDialog
        {
            Filter = Loc.Tr("Atari-ST-Abbild mit Kopierschutz (*.stx)|*.stx"), Title = Loc.Tr("Als STX speichern"), DefaultExt = ".stx",
            FileName = Path.GetFileNameWithoutExtension(src.FileName) + ".stx", InitialDirectory = Path.GetDirectoryName(src.FileName)
        };
        if (save.ShowDialog(this) != true) return;
        // When the conversion reports failure, the last image, content view and test image stay as
        // they were.
        if (!await RunStxAsync(save.FileName, src.FileName)) return;
        _lastImage = save.FileName;
        ShowContent(save.FileName);
        SetTestImage(save.FileName);
    }

    private void Series_Click(object sender, RoutedEventArgs e)
    {
        if (_seriesWin == null)
        {
            _seriesWin = new SeriesWindow(this, _s, FolderBox.Text.Trim()) { Owner = this, Labels = fs => OpenLabels().AddAsync(fs, false) };
            // Closing the series window also saves the settings.
            _seriesWin.Closed += (_, _) => { _seriesWin = null; _s.Save(); };
            _seriesWin.Show();
        }
        Front(_seriesWin);
    }

    /// <summary>Formatieren (W1.8): je einmal angelegt, dann das vorhandene
    /// ein Mal nach vorn holen.</summary>
    private void Format_Click(object sender, RoutedEventArgs e)
    {
        if (_formatWin == null)
        {
            _formatWin = new FormatWindow(this, _s) { Owner = this };
            _formatWin.Closed += (_, _) => _formatWin = null;
            _formatWin.Show();
        }
        else _formatWin.Choose();
        Front(_formatWin);
    }

    private void DriveCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_checkWin == null)
        {
            _checkWin = new DriveCheckWindow(this) { Owner = this };
            _checkWin.Closed += (_, _) => _checkWin = null;
            _checkWin.Show();
        }
        Front(_checkWin);
    }

    private void Collection_Click(object sender, RoutedEventArgs e)
    {
        if (_collWin == null)
        {
            _collWin = new CollectionWindow(_s, ((IDriveHost)this).ShowImage, p => HandleCommand(new StartCommand("write", p)), ArchiveSessionFolder) { Owner = this, Labels = d => OpenLabels().Add(d) };
            _collWin.Closed += (_, _) => _collWin = null;
            _collWin.Show();
        }
        Front(_collWin);
    }

    private void Convert_Click(object sender, RoutedEventArgs e)
    {
        if (_convWin == null)
        {
            _convWin = new ConvertWindow(_s, ((IDriveHost)this).ShowImage) { Owner = this };
            _convWin.Closed += (_, _) => _convWin = null;
            _convWin.Show();
        }
        Front(_convWin);
    }
    /// <summary>„Etiketten drucken" (2.10-3-2-1).</summary>
    private void Labels_Click(object sender, RoutedEventArgs e) => OpenLabels();

    /// <summary>Bringt das einzige Etikett-Fenster nach vorn – den Bogen kann
    /// auch schon die Archivübertragung füllen (2.10-3-2-2).</summary>
    private LabelWindow OpenLabels()
    {
        if (_labelWin == null)
        {
            _labelWin = new LabelWindow(_s) { Owner = this };
            _labelWin.Closed += (_, _) => _labelWin = null;
            _labelWin.Show();
        }
        Front(_labelWin);
        return _labelWin;
    }

    private void Report_Click(object sender, RoutedEventArgs e)
    {
        if (_reportWin == null)
        {
            _reportWin = new ReportWindow(this, ReportInfo) { Owner = this };
            _reportWin.Closed += (_, _) => _reportWin = null;
            _reportWin.Show();
        }
        Front(_reportWin);
    }

    private ReportSource ReportInfo()
    {
        // Example: a non-c64 system with an 80-cylinder format on a drive other than 525_80 gives
        // heads = 1 and physical = 81; a 40-cylinder format on 525_80 gives heads = 2 and physical
        // = 41; c64 always gives 42. An unknown format counts as 80 cylinders.
        bool gcr = _system == "c64";
        var def = DiskDefs.Get(_format);
        var cyls = gcr ? 42 : def?.Cyls ?? 80;
        int heads = DriveType == "525_80" && cyls <= 43 ? 2 : 1;
        var physical = gcr ? 42 : heads == 2 ? 41 : Math.Max(cyls, 82) - 1;
        return new ReportSource(
            _gwInfo ?? Loc.Tr("Kein Greaseweazle gefunden."),
            _system + " · " + Loc.TrText(Profiles.TextOf(_format)),
            Mode + " · " + CurrentImageType, LogBox.Text, CaptureSystem(),
            gcr ? 1 : 0, physical, _format == "commodore.1541" ? 1 : def?.Heads ?? 2, heads);
    }

    private static void Front(Window w)
    {
        // A minimized window is restored first, so Activate brings it into view.
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
    }

    (string Port, string Drive, string Type, string Density, string Info) IDriveHost.DriveInfo() => (FluxPort, CurrentDrive, DriveType, DensityMode,
        FluxPort == "" ? Loc.Tr("Kein Greaseweazle gefunden.") : Loc.TrF($"Laufwerk {CurrentDrive} · {DriveTypeText(DriveType)} · {FluxPort}"));

    bool IDriveHost.ToolCancelled => _cancelRequested;

    IReadOnlyList<ToolDrive> IDriveHost.Drives()
    {
        // No port means no drives at all.
        if (FluxPort == "") return Array.Empty<ToolDrive>();
        // The other systems contribute their stored drive; the current system contributes its live
        // values, plus _d81Saved when it is set. Entries without a drive name are dropped.
        var configured = _s.Systems.Where(x => x.Key != _system).Select(x => (x.Value.Drive, x.Value.DriveType)).Append((CurrentDrive, DriveType));
        if (_d81Saved is { } drive)
            configured = configured.Append(drive);
        var known = configured.Where(d => d.Item1.Length > 0).ToList();
        List<FluxDeviceInfo> attached = _devices.Where(d => d.Port != "VIRTUAL").ToList();
        // With two or more non-virtual devices, every distinct pair is offered on every device.
        // Otherwise UsualDrives reduces the list, and everything goes to FluxPort with an empty
        // label.
        IEnumerable<(string, string)> order = attached.Count >= 2 ? known.Distinct() : UsualDrives(known);
        var drives = order.OrderBy(d => d.Item1).ThenBy(d => d.Item2).ToList();
        return attached.Count >= 2
            ? attached.SelectMany(d => drives.Select(x => new ToolDrive(d.Port, x.Item1, x.Item2, d.Label))).ToList()
            : drives.Select(x => new ToolDrive(FluxPort, x.Item1, x.Item2, "")).ToList();
    }

    /// <summary>Was ein Gerät an Laufwerken hat, weiß es nicht selbst (2.9-1).</summary>
    internal static IEnumerable<(string Drive, string Type)> UsualDrives(IEnumerable<(string Drive, string Type)> configured) =>
        configured.GroupBy(d => d.Drive)
            .SelectMany(d => { var most = d.GroupBy(t => t.Type).ToList(); var n = most.Max(t => t.Count()); return most.Where(t => t.Count() == n).Select(t => (d.Key, t.Key)); });

    bool IDriveHost.BeginTool(string title, string? drive)
    {
        // Refuses, with a message, while busy or without a port; a true return must be followed by
        // EndTool, which clears the busy state again.
        if (_busy)
        {
            MessageBox.Show(Loc.Tr("Im Hauptfenster läuft noch ein Vorgang. Bitte warten, bis er fertig ist."), title, MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        if (FluxPort == "")
        {
            MessageBox.Show(Loc.Tr("Der Anschluss des Greaseweazle ist unbekannt. Bitte links „Anschluss“ wählen oder das Gerät neu suchen."), title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // The cancel flag is reset so that ToolCancelled reports only stops made during this tool.
        _cancelRequested = false;
        SetBusy(true);
        Prog.IsIndeterminate = true;
        StatusLine.Text = title + " …";
        Log("> RetroFluxer: " + title + " · Laufwerk " + (drive ?? CurrentDrive), meta: true);
        SetDriveLed(DriveLed.Active);
        return true;
    }

    void IDriveHost.EndTool(string status, bool ok)
    {
        Prog.IsIndeterminate = false;
        SetBusy(false);
        SetDriveLed(ok ? DriveLed.Off : DriveLed.Error);
        StatusLine.Text = status;
        Log(status, meta: true, err: !ok);
    }

    /// <summary>
    /// Has no effect unless the x-ray window is open.
    /// </summary>
    void IDriveHost.NewDisk(string title) => _xrayWin?.BeginJob(title);

    void IDriveHost.ToolLog(string line) => Log(line);

    /// <summary>
    /// Each call opens a new non-modal viewer.
    /// </summary>
    void IDriveHost.ShowImage(string path) => new ViewerWindow(path) { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this }.Show();

    /// <summary>
    /// Counts _gwFound, not the _devices list that Drives filters.
    /// </summary>
    private bool MultiplePhysicalDevices => _gwFound.Count >= 2;
}
