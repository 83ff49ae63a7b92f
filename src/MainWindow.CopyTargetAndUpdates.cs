/*
 * Handles picking the copy source and the virtual test drive, copying directly from one drive to
 * another, and checking for updates. Before a copy, ConfirmCopyTarget runs CopyTargetProblem,
 * which either blocks the copy or adds a warning to the confirmation dialog. DirectCopyAsync
 * builds a source unit and a destination unit. It takes the write options from the target by
 * briefly changing shared drive state through OnTargetAsync or CopyOptionsForPhysicalTarget, then
 * runs DriveCopy on a worker thread and sends progress back to the dispatcher. DirectCopyLoopAsync
 * and WizDirectCopyAsync wrap it for repeated copies and for the wizard. The automatic and manual
 * update checks share _updateCheckRunning, so only one of them runs at a time, and both end in
 * ShowUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    /// <summary>
    /// Stores the chosen source tag and refreshes the window; programmatic selection changes and
    /// items without a ComboBoxItem are ignored.
    /// </summary>
    private void CopySource_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingTargets)
            return; // die Auswahlen werden neu aufgebaut, nicht von Hand geaendert
        if (CopySourceBox.SelectedItem is not ComboBoxItem it)
            return;
        // A missing or non-string Tag becomes "", so _copySourceTag is never null.
        _copySourceTag = it.Tag as string ?? "";
        if (MultiplePhysicalDevices)
            _copyTargetTag = ""; // das Zielgeraet folgt der Quellwahl
        // UpdateAll is called so that everything shown from the source and target tags matches the
        // new choice.
        UpdateAll();
    }

    /// <summary>
    /// Turns the virtual test drive off by clearing its path, or on by letting the user pick or
    /// name an SCP file.
    /// </summary>
    private void VirtualDrive_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            // Sets the check mark back to the current state so the menu does not show a change
            // that was refused.
            VirtualDriveMenu.IsChecked = VirtualOn; // waehrend eines Auftrags gibt es nichts umzuschalten
            return;
        }
        if (VirtualOn)
        {
            // An empty path is what this handler sets to switch the virtual drive off.
            _s.VirtualDrivePath = "";
            Log(Loc.Tr("Virtuelles Testlaufwerk ausgeschaltet."));
        }
        else
        {
            // OverwritePrompt is off because picking an existing file means reading its tracks,
            // not replacing it at once. The start folder is the folder box when it names an
            // existing directory, otherwise Documents.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = Loc.Tr("Virtuelles Testlaufwerk – SCP-Datei wählen oder neu anlegen"),
                Filter = Loc.Tr("Flux-Abbild (SCP)") + "|*.scp",
                DefaultExt = ".scp",
                OverwritePrompt = false, // vorhandene Datei waehlen heisst oeffnen
                FileName = "Testlaufwerk.scp",
                InitialDirectory = System.IO.Directory.Exists(FolderBox.Text.Trim())
                    ? FolderBox.Text.Trim()
                    : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            // If the dialog is cancelled the path stays unchanged, but the settings are still
            // saved and the view refreshed below.
            if (dlg.ShowDialog(this) == true)
            {
                _s.VirtualDrivePath = dlg.FileName;
                // The log line differs by whether the file already exists: existing tracks are
                // read, while a new file is only created on the first write.
                Log(Loc.TrF($"Virtuelles Testlaufwerk: {dlg.FileName} – ") +
                    (System.IO.File.Exists(dlg.FileName)
                        ? Loc.Tr("Spuren der Datei werden gelesen; Geschriebenes ersetzt sie.")
                        : Loc.Tr("noch leer; die Datei entsteht beim ersten Schreiben.")));
            }
        }
        // Saves first, then UpdateDevices runs before UpdateAll so the device list already
        // reflects the new path when the rest of the window refreshes.
        _s.Save();
        UpdateDevices();
        UpdateAll();
    }

    /// <summary>
    /// Passt der Ziel-Laufwerkstyp zum Format? Liefert den Grund (und ob es eine Sperre ist)
    /// oder null.
    /// </summary>
    private (string Reason, bool Blocking)? CopyTargetProblem(string fmt, DiskDef? def, (string Drive, string DriveType) t)
    {
        // The format check applies only to a physical target drive.
        if (CopyVirtual)
            return null; // die Datei nimmt jede Spurzahl an

        // Welche Diskettenart/Spurzahl das Format hat (wie beim Lesen).
        string tgt = TargetLabel;
        // The track count comes from the DiskDef, else from the MFM format, else defaults to 80.
        // For example, a format unknown to both gives 80, which a 40-track target then blocks.
        int cyls = def?.Cyls ?? MfmDisk.Get(fmt) switch { MfmFormat yf => yf.Cyls, _ => 80 };
        // A format counts as HD if its name contains "_hd", if it is one of the listed IBM names,
        // or if its data rate is 500 kb/s or more. An unknown rate defaults to 250 and so counts
        // as DD.
        bool hd = fmt.Contains("_hd") || fmt is "ibm.1200" or "ibm.1440" or "ibm.1680" or "ibm.2880" or "ibm.dmf"
                  || (MfmDisk.Get(fmt)?.RateKbps ?? 250) >= 500; // 500/1000 kb/s ist HD-Datenrate

        // 1) 40-Spur-Disketten brauchen ein 40-Spur-Laufwerk.
        if (cyls > 42 && t.DriveType == "525_40")
            return (Loc.TrF($"Dieses Format hat {cyls} Spuren – {tgt} ist ein 40-Spur-Laufwerk."), true);

        // 2) Ein HD-Format kann ein 40-Spur-Laufwerk nicht schreiben.
        if (hd && t.DriveType == "525_40")
            return (Loc.TrF($"Dieses Format braucht ein HD-Laufwerk – {tgt} ist ein 40-Spur-Laufwerk (nur DD)."), true);

        // Only the type "35" counts as 3.5 inch. Both 5.25 inch types count as the same form
        // factor, so 525_40 to 525_80 does not reach this branch.
        string fromDrive = CopySource.Type;
        bool fromWide = fromDrive == "35"; // 3,5 Zoll
        bool toWide = t.DriveType == "35";
        if (fromWide != toWide)
        {
            // Amiga DD across form factors gets its own non-blocking note; any other form-factor
            // mismatch gets the general warning.
            if (IsAmigaDd(fmt))
                return (Loc.Tr("Amiga DD von 3,5 auf 5,25 Zoll (oder umgekehrt): gleiches Format, nur andere " +
                    "Diskette – am Amiga liest sie ein Laufwerk derselben Bauart (z. B. A1020)."), false);
            return (Loc.TrF($"Quelle und Ziel haben verschiedene Bauform ({DriveTypeText(fromDrive)} → {DriveTypeText(t.DriveType)}). Die Kopie liest nur ein Laufwerk derselben Bauart wie das Ziel."), false);
        }

        // Warns when a 40-track source is written in an 80-track 5.25 inch drive. The copy still
        // runs; only the advice to use a fresh or fully erased disk is added.
        if (cyls <= 42 && fromDrive == "525_40" && t.DriveType == "525_80")
            return (Loc.Tr("40-Spur-Diskette im 80-Spur-Laufwerk: Der schmalere Kopf schreibt schmalere Spuren. " +
                "Für eine Kopie, die ein 40-Spur-Laufwerk sicher liest, eine neue oder gründlich gelöschte " +
                "Zieldiskette nehmen."), false);
        return null;
    }

    /// <summary>
    /// Fuehrt <paramref name="work"/> auf dem gewaehlten Kopierziel aus: Bei mehreren physischen
    /// Geraeten gilt fuer die Dauer des Auftrags das gewaehlte Ziellaufwerk, sonst werden Anschluss
    /// und Laufwerk auf das Ziel umgestellt. Danach wird alles wiederhergestellt.
    /// </summary>
    internal async Task<T> OnTargetAsync<T>(Func<Task<T>> work, bool quiet = false)
    {
        // With no target or a virtual target, the work runs unchanged on the current drive state.
        var ct = CopyTargetFull;
        if (ct == null || CopyVirtual)
            return await work(); // nichts auszutauschen: der Auftrag laeuft auf dem Standardpfad

        // With several physical devices only _copyDriveOverride is swapped, and _usingCopyTarget
        // marks the job as running on the target. The finally block restores both even if the work
        // throws.
        if (MultiplePhysicalDevices)
        {
            var savedDrive = _copyDriveOverride;
            _copyDriveOverride = _selectedCopyTarget;
            _usingCopyTarget = true;
            // The log line is skipped when quiet, as when DirectCopyAsync only reads options
            // through this method.
            if (!quiet) Log(Loc.TrF($"> Ziellaufwerk {ct.Value.Drive} · {DriveTypeText(ct.Value.Type)}") +
                        (ct.Value.Port != "" ? $" · {ct.Value.Port}" : ""), true, false);
            try { return await work(); } finally { _usingCopyTarget = false; _copyDriveOverride = savedDrive; }
        }

        // With a single device the current drive, type, target tag and port override are saved so
        // that the finally block can restore them after switching to the target.
        var saved = (CurrentDrive, DriveType);
        var savedTag = _copyTargetTag;
        var savedOverride = _portOverride;
        // Ein Ziel an seinem eigenen Anschluss: dorthin wechseln. Ohne eigenen Anschluss
        // bleibt der offene Geraeteanschluss.
        if (ct.Value.Port != "")
            _portOverride = ct.Value.Port;
        // SetDrive runs after the port override is set, so the drive switch happens on the
        // target's port when it has one.
        SetDrive(ct.Value.Drive, ct.Value.Type);
        if (!quiet) Log(Loc.TrF($"> Ziellaufwerk {ct.Value.Drive} · {DriveTypeText(ct.Value.Type)}") +
                        (ct.Value.Port != "" ? $" · {ct.Value.Port}" : ""), true, false);
        try { return await work(); }
        finally
        {
            // Restores in reverse order: port first, then drive. The tag is restored before
            // FillCopyTargets so the rebuilt list sees the saved tag.
            _portOverride = savedOverride;
            SetDrive(saved.CurrentDrive, saved.DriveType);
            _copyTargetTag = savedTag; FillCopyTargets();
        }
    }

    /// <summary>Kann die Kopie direkt (nativer Pfad) laufen?</summary>
    private bool DirectCopyPossible(bool raw, string fmt)
    {
        // Direct copying requires the native MFM setting.
        if (!_s.NativeMfm)
            return false;
        // A raw copy works for any format except commodore.1541. A normal copy needs a format
        // known to MfmDisk and no NativeBlocker.
        return raw ? fmt != "commodore.1541" : MfmDisk.Get(fmt) != null && NativeBlocker == null;
    }

    /// <summary>
    /// Kopiert die Quelle direkt auf eine Zieldiskette und bietet danach weitere Kopien auf neue
    /// Zieldisketten an, bis abgelehnt wird. Bei einem virtuellen Ziel wird einmal kopiert.
    /// </summary>
    private async Task DirectCopyLoopAsync(bool raw, string fmt, string kind)
    {
        // Counts only copies that finished without error or cancel; it is used in the follow-up
        // question.
        int copies = 0;
        do
        {
            // The first pass writes at once; each later pass first asks for a new target disk,
            // except on a virtual target.
            if (copies > 0 && !CopyTargetVirtual)
            {
                var next = MessageBox.Show(this,
                    Loc.TrF($"Bitte die nächste ZIELDISKETTE in {TargetLabel} einlegen.\n\n") +
                    Loc.Tr("ACHTUNG: Ihr gesamter Inhalt wird gelöscht und überschrieben."),
                    kind + Loc.Tr(" – Ziel"), MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (next != MessageBoxResult.OK) break;
            }
            // A failed copy ends the loop without asking for another copy.
            if (!(await DirectCopyAsync(raw, fmt, kind)).Ok) break;
            if (_cancelRequested) break;
            copies++;
        }
        // A virtual target is copied once. Otherwise the user is asked after each copy, so after
        // two good copies the question names copy 2.
        while (!CopyTargetVirtual && MessageBox.Show(this,
            Loc.TrF($"Kopie {copies} ist fertig.\n\nNoch eine Kopie derselben Quelle auf eine weitere Zieldiskette schreiben?"),
            kind, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
    }

    /// <summary>
    /// Eine direkte Kopie: die Diskette in der gewaehlten Quelle lesen und Spur fuer Spur auf die
    /// gewaehlte Zieldiskette schreiben – jede ueber ihren eigenen Anschluss und Laufwerkstyp.
    /// </summary>
    private async Task<(bool Ok, int Errors, string Info)> DirectCopyAsync(bool raw, string fmt, string kind)
    {
        // Without a resolved target, nothing starts and the caller gets a failure with no message.
        if (CopyTargetFull is not { } t)
            return (false, 0, "");
        var f = MfmDisk.Get(fmt); // null = kein bekanntes Flux-Format
        var srcVirtual = CopySourceVirtual;
        var dstVirtual = CopyTargetVirtual;
        string port = FluxPort;
        string vpath = _s.VirtualDrivePath;
        // A virtual side uses the pseudo port "VIRTUAL", drive "A" and the file path; a physical
        // source uses the open device port and current drive.
        var src = new DriveCopy.Unit(srcVirtual ? "VIRTUAL" : port, srcVirtual ? "A" : CurrentDrive, DensityMode,
                                     srcVirtual ? vpath : null, SourceLabel);
        // Read options exist only for a known MFM format. The non-raw path uses them with "!", so
        // a non-raw copy needs f to be non-null, as DirectCopyPossible checks.
        var ro = f != null ? NativeOptions(f) : null;
        List<ScpDisk.TrackSel>? plan = null;
        if (raw)
        {
            // A track selection that cannot be parsed is reported here and returns before any busy
            // state or UI reset.
            try { plan = ScpDisk.Plan(Tspec(fmt, RawTrackRange(fmt) ?? "", false), 81, 2); }
            catch (Exception ex) { MessageBox.Show(this, Loc.Tr("Spurauswahl nicht verständlich: ") + ex.Message, kind); return (false, 0, ""); }
        }
        // Das Zielgeraet bestimmt allein den Schreibmodus – auch bei gleichem Anschluss wie
        // die Quelle; nur fuer diesen Auftrag (die freie Wahl im Geraetereiter bleibt).
        bool rev = ReverseOn, hard = HardSectorsOn;
        // Reverse and hard-sector settings and all labels are read here on the UI thread because
        // the copy itself later runs on a worker thread.
        MfmWriter.Options wo;
        string drive;
        // A virtual source with several physical devices takes options from the selected physical
        // target through a temporary override.
        if (srcVirtual && MultiplePhysicalDevices && _selectedCopyTarget is { } physicalTarget)
            (wo, drive) = CopyOptionsForPhysicalTarget(physicalTarget, raw, f);
        else
        {
            (wo, drive) = srcVirtual || dstVirtual
                ? (raw ? NativeTrackOptions() : NativeWriteOptions(f!), DensityMode)
                : await OnTargetAsync(() => Task.FromResult((raw ? NativeTrackOptions() : NativeWriteOptions(f!), DensityMode)), quiet: true);
        }
        // Every write erases the track first, whatever the target's normal options say.
        wo = wo with { Erase = true, EraseHighFreq = true };
        // The destination uses the target's own port when it has one, otherwise the open device
        // port.
        var dst = new DriveCopy.Unit(dstVirtual ? "VIRTUAL" : (t.Port != "" ? t.Port : port),
                                    dstVirtual ? "A" : t.Drive, drive,
                                    dstVirtual ? vpath : null, TargetLabel);
        // A raw copy sizes the map from the plan but to at least 80 tracks: a highest cylinder of
        // 83 gives 84, and one of 39 still gives 80.
        int cyls = raw ? Math.Max(80, plan!.Max(x => x.Cyl) + 1) : f!.Cyls;
        int heads = raw ? (plan!.Max(x => x.Head) + 1) : f!.Heads;
        string sl = SourceLabel, tl = TargetLabel;
        bool two = TwoDevices;

        // Resets the busy state, timer, map and progress before the job so that no values from a
        // previous job remain.
        SetBusy(true);
        SetDriveLed(DriveLed.Active);
        _cancelRequested = false;
        _jobLog.Clear();
        _jobStart = DateTime.Now;
        ElapsedText.Text = "0:00";
        MapSummary.Text = "";
        _timer.Start();
        Map.OneBased = false;
        Map.Reset(cyls, heads);
        Prog.Value = 0;
        Prog.IsIndeterminate = false;
        MapSubtitle.Text = Loc.TrF($"{kind} · {sl} → {tl} · ") + (two ? Loc.Tr("gleichzeitig") : Loc.Tr("Spur für Spur"));
        string start = Loc.TrF($"— {kind} direkt: {sl} ({DriveTypeText(DriveType)}) → {tl} ({DriveTypeText(t.Type)}) · ") +
            (raw ? Loc.TrF($"Flux, {plan!.Count} Spuren") : Loc.TrText(Services.Profiles.TextOf(fmt))) +
            Loc.Tr(" · je Spur: lesen, löschen, schreiben") + (wo.Verify ? Loc.Tr(", prüfen") : "");
        Log(start);
        _jobLog.AppendLine(start);
        // These counters are changed inside the worker-thread callback and read only after the
        // task has ended.
        int bad = 0, srcBad = 0, done = 0;
        string? error = null;
        try
        {
            // A physical side with an empty port means no device was found; the copy fails before
            // anything is read.
            if ((!srcVirtual && src.Port == "") || (!dstVirtual && dst.Port == ""))
                throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
            // Die Kopie laeuft im Hintergrund; das Fenster zeigt nur den Fortschritt.
            await Task.Run(() =>
            {
                void On(DriveCopy.Progress p)
                {
                    // Only Done steps count as finished tracks; a Done step that is not Ok also
                    // counts as bad.
                    if (p.Step == DriveCopy.Step.Done) { done++; if (!p.Ok) bad++; }
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Prog.Value = p.Pct;
                        // Steps before Done show the track as busy; a finished track shows as
                        // empty, good or bad.
                        Map.Apply(new TrackEvent(p.Cyl, p.Head, p.Step != DriveCopy.Step.Done ? TrackState.Busy
                            : p.Empty ? TrackState.Empty : p.Ok ? TrackState.Good : TrackState.Bad, Loc.TrText(p.Detail ?? "")));
                        // _jobLog is locked here and in the summary because it is appended to from
                        // queued dispatcher callbacks.
                        if (p.Line != null) { Log(Loc.TrText(p.Line)); lock (_jobLog) _jobLog.AppendLine(p.Line); }
                    }));
                }
                void Line(string line) => Dispatcher.BeginInvoke(() => Log(Loc.TrText(line)));
                // Only the MFM path gives per-track read results; incomplete reads count as tracks
                // already unreadable in the source.
                if (raw) DriveCopy.Raw(src, dst, plan!, ReadScpRevs, wo, rev, hard, On, Line, () => _cancelRequested);
                else srcBad = DriveCopy.Mfm(src, dst, f!, ro!, wo, On, Line, () => _cancelRequested).Reads.Count(r => !r.Complete);
            });
        }
        catch (DriveCopy.DeviceError de)
        {
            // A device error names the side, the drive, the device message and any hint.
            error = (de.IsSource ? Loc.Tr("Quelle") : Loc.Tr("Ziel")) + " " + de.Drive + ": " +
                    Loc.TrText(de.DeviceMessage) + (de.Hint.Length > 0 ? " – " + Loc.Tr(de.Hint) : "");
        }
        catch (Exception ex) { error = ex.Message; }
        // Waiting for a Background-priority dispatcher operation lets the progress updates queued
        // by BeginInvoke run before the summary overwrites the map and status.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        bool ok = error == null && !_cancelRequested && bad == 0;
        // Cancel wins over error, and error over the track result. Example: 160 tracks done, 3
        // bad, 1 bad in the source gives "3 von 160 … (1 …)".
        string msg = _cancelRequested ? Loc.Tr("Abgebrochen.")
            : error != null ? Loc.TrF($"{kind} fehlgeschlagen: {error}")
            : bad == 0 ? Loc.TrF($"{kind} fertig – {done} Spuren von {sl} nach {tl} kopiert") + (wo.Verify ? Loc.Tr(" und geprüft.") : ".")
            : Loc.TrF($"{kind} fertig – {bad} von {done} Spuren fehlerhaft") +
              (srcBad > 0 ? Loc.TrF($" ({srcBad} schon in der Quelle unlesbar)") : "") + ".";
        // Tracks still shown as busy are settled only after a cancel or error; after a normal end
        // every track has had its Done step.
        if (_cancelRequested) Map.SettleBusy(TrackState.Unknown, "abgebrochen");
        else if (error != null) Map.SettleBusy(TrackState.Bad, "fehlgeschlagen");
        _timer.Stop();
        SetBusy(false);
        // The LED shows an error only when the job neither succeeded nor was cancelled.
        SetDriveLed(_cancelRequested ? DriveLed.Off : ok ? DriveLed.Off : DriveLed.Error);
        string dur = (DateTime.Now - _jobStart).ToString(@"m\:ss");
        StatusLine.Text = Loc.TrF($"{msg}  ({dur} min)");
        MapSummary.Text = msg;
        Log(msg, true, !ok);
        if (dstVirtual && error == null && !_cancelRequested)
            Log(Loc.TrF($"Virtuelles Testlaufwerk gespeichert: {vpath}"));
        lock (_jobLog) _jobLog.AppendLine(msg);
        // An error gets a dialog; otherwise, when sounds are on, a success or failure sound plays.
        if (error != null && !_cancelRequested)
            MessageBox.Show(this, Loc.TrText(error), kind, MessageBoxButton.OK, MessageBoxImage.Warning);
        else if (_s.PlaySound)
            (ok ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Hand).Play();
        // Bad tracks do not make the result fail; only an error or a cancel does, and the bad
        // count is returned for the caller.
        return (error == null && !_cancelRequested, bad, msg);
    }

    /// <summary>
    /// Sets _copyDriveOverride to the target only while NativeTrackOptions or NativeWriteOptions
    /// and DensityMode are read, so they describe the target; finally restores the previous value.
    /// </summary>
    private (MfmWriter.Options Options, string Drive) CopyOptionsForPhysicalTarget(
        (string Port, string DriveNumber, string DriveType) target,
        bool raw,
        MfmFormat? format)
    {
        var previousOverride = _copyDriveOverride;
        _copyDriveOverride = target;
        try
        {
            return (raw ? NativeTrackOptions() : NativeWriteOptions(format!), DensityMode);
        }
        finally
        {
            _copyDriveOverride = previousOverride;
        }
    }

    /// <summary>
    /// Kann der Assistent direkt kopieren? Eine RAW-Kopie fuer C64, Atari 8-Bit und Apple II
    /// bleibt dem Kopier-Reiter.
    /// </summary>
    internal bool WizDirect(bool raw)
        => CopyTargetDrive.HasValue && DirectCopyPossible(raw, CopyFmt)
           && !(raw && (_system == "c64" || WizKind is "atari8" or "apple2"));

    /// <summary>
    /// Runs a single direct copy for the wizard and fills the wizard's result only when the copy
    /// succeeded.
    /// </summary>
    private async Task WizDirectCopyAsync(bool raw, WizardCopy wiz)
    {
        if (!CopyTargetDrive.HasValue) return;
        string fmt = CopyFmt;
        // The kind text is used as the dialog title and in every log and status message of the
        // job.
        string kind = raw ? Loc.Tr("RAW Kopie") : Loc.Tr("Normale Kopie");
        // A blocking target problem or a cancelled confirmation stops the copy before _copyFormat
        // is set.
        if (!ConfirmCopyTarget(kind, fmt, DiskDefs.Get(fmt)))
            return;
        // Das Format gilt fuer die Dauer des Auftrags.
        _copyFormat = fmt;
        UpdateAll();
        try
        {
            string sl = SourceLabel, tl = TargetLabel;
            // The labels are read before the copy so the summary names the same drives as the
            // confirmation.
            var (ok, errors, info) = await DirectCopyAsync(raw, fmt, kind);
            if (!ok) return;
            wiz.Copies = 1;
            // Counts as fully verified only when no track failed; wiz.Checked records whether
            // verification was switched on.
            wiz.AllVerified = errors == 0;
            wiz.Checked = WriteVerify;
            wiz.Info = (wiz.Checked ? Loc.TrF($"Spur für Spur von {sl} nach {tl} kopiert (lesen, löschen, schreiben, prüfen). ") :
                Loc.TrF($"Spur für Spur von {sl} nach {tl} kopiert (lesen, löschen, schreiben). ")) + info;
        }
        finally { _copyFormat = null; UpdateAll(); }
    }

    /// <summary>
    /// With no target drive there is nothing to ask, so the answer is yes.
    /// </summary>
    private bool ConfirmCopyTarget(string kind, string fmt, DiskDef? def)
    {
        if (CopyTargetDrive is not { } t)
            return true;
        var problem = CopyTargetProblem(fmt, def, t);
        // A blocking problem ends with a message and no copy; a non-blocking one is added to the
        // confirmation text below.
        if (problem is { Blocking: true })
        {
            MessageBox.Show(this, problem.Value.Reason + Loc.Tr("\n\nBitte ein anderes Ziel wählen."), kind,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Die Rueckfrage nennt Quelle und Ziel; ein virtuelles Laufwerk wird mit seiner Datei genannt.
        string sl = SourceLabel, tl = TargetLabel;
        // Only OK confirms the copy; Cancel or closing the dialog refuses it.
        return MessageBox.Show(this,
            Loc.TrF($"{kind} von {sl} nach {tl}\n\n") +
            (CopySourceVirtual
                ? Loc.TrF($"Quelle: virtuelles Testlaufwerk ({System.IO.Path.GetFileName(_s.VirtualDrivePath)}).\n")
                : Loc.TrF($"Quelldiskette in {sl} ({DriveTypeText(CopySource.Type)}) – sie wird nur gelesen (Schreibschutz aktivieren).\n")) +
            (CopyTargetVirtual
                ? Loc.TrF($"Ziel: virtuelles Testlaufwerk ({System.IO.Path.GetFileName(_s.VirtualDrivePath)}) – sein Inhalt wird ersetzt.")
                : Loc.TrF($"Zieldiskette in {tl} ({DriveTypeText(t.Type)}) – ihr gesamter Inhalt wird gelöscht und überschrieben.")) +
            (TwoDevices ? Loc.Tr("\n\nZwei Geräte: Lesen und Schreiben laufen gleichzeitig.") : "") +
            (problem == null ? "" : "\n\n" + problem.Value.Reason),
            kind, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
    }

    /// <summary>
    /// Nach dem Start im Hintergrund: meldet das Ergebnis eines vorigen Updates, raeumt Reste auf und
    /// sucht – falls eingeschaltet – nach einer neuen Version. Die wird erst gezeigt, wenn kein Auftrag
    /// laeuft und kein anderes Fenster offen ist.
    /// </summary>
    private async Task AutoUpdateCheckAsync()
    {
        // Nach einem Update: melden, ob es installiert wurde.
        if (_s.PendingUpdate.Length > 0)
        {
            // A pending version equal to the running one means the update was installed; any other
            // value means it was not.
            StatusLine.Text = _s.PendingUpdate == AppVersion
                ? Loc.TrF($"RetroFluxer wurde auf {AppVersion} aktualisiert.")
                : Loc.TrF($"Das Update auf {_s.PendingUpdate} wurde nicht installiert.");
            Log(StatusLine.Text, false, false);
            // Clearing and saving the pending version makes this message appear only once.
            _s.PendingUpdate = "";
            _s.Save();
        }

        // The five-second delay keeps the startup check from running while the window is still
        // loading.
        await Task.Delay(TimeSpan.FromSeconds(5));

        // Reste einer erfolgten Aktualisierung wegraeumen, im Hintergrund und auch dann,
        // wenn die automatische Pruefung ausgeschaltet ist.
        if (!_updateCheckRunning)
            await Task.Run(UpdateInstaller.CleanUp);

        // When automatic checks are off, cleanup still happens above but no check is made.
        if (!_s.AutoUpdateCheck || _updateCheckRunning) return;
        _updateCheckRunning = true;
        try
        {
            UpdateCheck.Info? info;
            // Errors are ignored, and LastUpdateCheck is then not updated.
            try { info = await UpdateCheck.CheckAsync(AppVersion, AboutWindow.Beta); }
            catch { return; } // kein Netz: still bleiben
            _s.LastUpdateCheck = DateTime.UtcNow;
            _s.Save();
            // Versions are compared as three-part strings, so a skipped "2.1.0" also hides a build
            // that differs only in its fourth part.
            if (info == null || info.Version.ToString(3) == _s.SkippedUpdateVersion) // uebersprungene Version
                return;

            // Warten, bis kein Auftrag laeuft und kein anderes Fenster offen ist.
            while (_busy || !IsLoaded || OwnedWindows.Cast<Window>().Any(w => w.IsVisible))
                await Task.Delay(TimeSpan.FromSeconds(3));
            // Runs only once no job is running, the window is loaded and no owned window is
            // visible.
            ShowUpdate(info);
        }
        finally { _updateCheckRunning = false; }
    }

    /// <summary>Zeigt die RetroFluxer-Webseite im Standardbrowser.</summary>
    private void Website_Click(object sender, RoutedEventArgs e) => UpdateCheck.Open("https://www.product-site.example");

    /// <summary>Öffnet eine PayPal-Seite im Standardbrowser.</summary>
    private void Donate_Click(object sender, RoutedEventArgs e) => UpdateCheck.Open("https://paypal.me/SampleDeveloper");

    /// <summary>
    /// "Nach Aktualisierungen suchen…" im Hilfe-Menü: meldet auch, wenn die Version aktuell ist
    /// oder die Pruefung scheitert.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await ManualUpdateCheckAsync(this);
    /// <summary>
    /// Unlike the automatic check, this reports errors and an up-to-date result, and shows the
    /// dialog over the given owner.
    /// </summary>
    internal async Task ManualUpdateCheckAsync(Window owner)
    {
        // Automatik und Knopf zusammen kann es nicht geben: zwei Fenster, zwei Downloads.
        if (_updateCheckRunning)
            return;
        // Setting the flag here blocks a parallel automatic check until the finally block clears
        // it.
        _updateCheckRunning = true;
        StatusLine.Text = Loc.Tr("Suche nach Updates …");
        try
        {
            UpdateCheck.Info? info;
            try { info = await UpdateCheck.CheckAsync(AppVersion, AboutWindow.Beta); }
            catch (Exception ex)
            {
                // The exception message is added to the dialog text so that the cause can be seen.
                StatusLine.Text = Loc.Tr("Update-Prüfung fehlgeschlagen.");
                MessageBox.Show(owner, Loc.Tr("Die Update-Prüfung ist fehlgeschlagen. Bitte die Internetverbindung prüfen oder später erneut versuchen.") +
                    "\n\n" + ex.Message, "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Auch die von Hand angestossene Prüfung zählt.
            _s.LastUpdateCheck = DateTime.UtcNow;
            _s.Save();
            // A null result from the check means no newer version exists.
            if (info == null)
            {
                StatusLine.Text = Loc.TrF($"RetroFluxer {AppLabel} ist aktuell.");
                MessageBox.Show(owner, Loc.TrF($"RetroFluxer {AppLabel} ist die aktuelle Version."), "RetroFluxer",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ShowUpdate(info, owner);
        }
        finally { _updateCheckRunning = false; }
    }

    /// <summary>Zeigt das Update-Fenster; merkt eine übersprungene Version und schließt für die Installation.</summary>
    private void ShowUpdate(UpdateCheck.Info info, Window? owner = null)
    {
        // The three-part version is used both for display and as the key for a skipped version.
        string newVer = info.Version.ToString(3);
        StatusLine.Text = Loc.TrF($"Neue Version {newVer} verfügbar.");
        // Without an owner the dialog belongs to the main window.
        var dlg = new UpdateWindow(info, AppLabel, _s) { Owner = owner ?? this };
        dlg.ShowDialog();
        // The skip is saved only when it changes, and a failed save is reported to the user.
        if (dlg.Skipped && _s.SkippedUpdateVersion != newVer)
        {
            _s.SkippedUpdateVersion = newVer;
            if (!_s.Save()) ShowSaveError();
        }
        // Choosing install hands the installer and version to CloseForUpdate, which closes the
        // window.
        if (dlg.Install != null)
            CloseForUpdate(dlg.Install, newVer);
    }
}
