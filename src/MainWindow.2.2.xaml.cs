/*
 * Runs direct drive-to-drive disk copies and the update checks for the main window. A copy starts
 * from the wizard or the repeat loop and reaches DirectCopyAsync. That method builds the source
 * and target units and reads the write options while the target drive is briefly selected. It then
 * runs DriveCopy.Run on a worker thread, posting each progress event back to the dispatcher to
 * update the track map and progress bar. OnTargetAsync and CopyOptionsForPhysicalTarget change
 * shared selection fields (_copyDriveOverride, _portOverride, the current drive) and put them back
 * in finally blocks, so option getters see the target only for the duration of the call. Automatic
 * and manual update checks share _updateCheckRunning so they never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow : IDriveHost
{
    /// <summary>Führt eine Arbeit am gewählten Ziellaufwerk aus und stellt danach das Quelllaufwerk wieder her.
    /// Runs work on the chosen target drive and restores the source drive afterwards.</summary>
    internal async Task<T> OnTargetAsync<T>(Func<Task<T>> work, bool quiet = false)
    {
        // With no target, or a virtual target, the work runs against the current selection with
        // nothing switched or logged.
        if (CopyTargetFull is not { } target || CopyVirtual)
            return await work();
        var (targetPort, targetDrive, targetType) = target;
        // With several physical devices the target is selected through _copyDriveOverride instead
        // of switching the current drive; the previous override is kept so a nested call restores
        // what its caller had set.
        if (MultiplePhysicalDevices)
        {
            var previousOverride = _copyDriveOverride;
            _copyDriveOverride = _selectedCopyTarget;
            _usingCopyTarget = true;
            if (!quiet)
                Log(Loc.TrF($"> Ziellaufwerk {targetDrive} · {DriveTypeText(targetType)}") + (targetPort != "" ? " · " + targetPort : ""), true, false);
            // The finally block resets the flags even when the work throws, so a failed copy never
            // leaves later calls pointed at the target.
            try { return await work(); }
            finally
            {
                _usingCopyTarget = false;
                _copyDriveOverride = previousOverride;
            }
        }
        // Single-device path: the current drive, type, target tag and port override are saved so
        // the finally block can switch everything back.
        var (savedDrive, savedType) = (CurrentDrive, DriveType);
        string? savedTag = _copyTargetTag, savedOverride = _portOverride;
        // An empty target port means the target shares the current port, so the override is left
        // as it is.
        if (targetPort != "") _portOverride = targetPort;
        SetDrive(targetDrive, targetType);
        if (!quiet)
            Log(Loc.TrF($"> Ziellaufwerk {targetDrive} · {DriveTypeText(targetType)}") + (targetPort != "" ? " · " + targetPort : ""), true, false);
        // The restore order is port override first, then SetDrive back to the saved drive, then
        // the saved tag, and finally the target list is refilled.
        try { return await work(); }
        finally
        {
            _portOverride = savedOverride;
            SetDrive(savedDrive, savedType);
            _copyTargetTag = savedTag;
            FillCopyTargets();
        }
    }

    /// <summary>Direkte Kopie geht nur nativ; RAW-Kopie nicht für 1541-Formate.
    /// Direct copy works natively only; RAW copy not for 1541 formats.</summary>
    bool DirectCopyPossible(bool raw, string fmt)
        => _s.NativeMfm && (raw ? fmt != "commodore.1541" : MfmDisk.Get(fmt) is not null && NativeBlocker is null);

    /// <summary>Wiederholt direkte Kopien derselben Quelle, bis der Nutzer aufhört. Repeats direct copies of the same source until the user stops.</summary>
    async Task DirectCopyLoopAsync(bool raw, string fmt, string kind)
    {
        // copies counts finished copies; the prompt for a fresh target disk appears only from the
        // second round on, and only for a physical target.
        int copies = 0;
        do
        {
            if (copies > 0 && !CopyTargetVirtual)
            {
                var go = MessageBox.Show(this,
                    Loc.TrF($"Bitte die nächste ZIELDISKETTE in {TargetLabel} einlegen.\n\n")
                    + Loc.Tr("ACHTUNG: Ihr gesamter Inhalt wird gelöscht und überschrieben."),
                    kind + Loc.Tr(" – Ziel"), MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                // Cancelling the prompt ends the loop before another copy starts.
                if (go != MessageBoxResult.OK) break;
            }

            var (ok, _, _) = await DirectCopyAsync(raw, fmt, kind);
            // A failed or cancelled copy ends the loop without offering another one.
            if (!ok || _cancelRequested) break;
            copies++;
        }
        // For a virtual target the condition is false at once, so exactly one copy is made.
        while (!CopyTargetVirtual && MessageBox.Show(this,
            Loc.TrF($"Kopie {copies} ist fertig.\n\nNoch eine Kopie derselben Quelle auf eine weitere Zieldiskette schreiben?"),
            kind, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);
    }

    /// <summary>Spur für Spur, alles direkt am Greaseweazle: lesen → löschen → schreiben → prüfen.
    /// Mit zwei Geräten laufen Lesen und Schreiben gleichzeitig.
    /// Track by track, all directly on the Greaseweazle: read → erase → write → verify.
    /// With two devices reading and writing run at the same time.</summary>
    async Task<(bool finished, int bad, string outcome)> DirectCopyAsync(bool raw, string fmt, string kind)
    {
        // Without a target the tuple (false, 0, "") is returned, which callers treat as not
        // finished.
        if (CopyTargetFull is not { } target)
            return (false, 0, "");
        var (targetPort, targetDrive, targetType) = target;
        // The result may be null for a raw-only format; the non-raw uses of f below rely on
        // DirectCopyPossible having required a known format.
        var f = MfmDisk.Get(fmt)!;
        bool srcV = CopySourceVirtual, dstV = CopyTargetVirtual;
        string port = FluxPort, vpath = _s.VirtualDrivePath;
        // A virtual source is addressed as port "VIRTUAL", drive "A" and the virtual drive file; a
        // physical source uses the flux port and current drive.
        var src = new DriveCopy.Unit(srcV ? "VIRTUAL" : port, srcV ? "A" : CurrentDrive, DensityMode,
                                     srcV ? vpath : null, SourceLabel);
        var ro = f is not null ? NativeOptions(f) : null;
        IReadOnlyList<ScpDisk.TrackSel>? plan = null;
        if (raw)
        {
            // A track spec that cannot be parsed is reported to the user and the copy ends before
            // any UI state changes.
            try { plan = ScpDisk.Plan(Tspec(fmt, RawTrackRange(fmt) ?? "", false), 81, 2); }
            catch (Exception ex) { MessageBox.Show(this, Loc.Tr("Spurauswahl nicht verständlich: ") + ex.Message, kind); return (false, 0, ""); }
        }
        // Settings are copied into locals before the worker thread starts, so the copy uses the
        // values from this moment.
        bool rev = ReverseOn, hard = HardSectorsOn;
        // Virtual source with several devices: options are read under a temporary override of the
        // chosen target. Either side virtual: they come from the current selection. Both physical:
        // they are read inside OnTargetAsync so the target drive's settings apply.
        var (wo, dspec) = srcV && MultiplePhysicalDevices && _selectedCopyTarget is { } selected
            ? CopyOptionsForPhysicalTarget(selected, raw, f)
            : srcV || dstV
                ? (raw ? NativeTrackOptions() : NativeWriteOptions(f), DensityMode)
                : await OnTargetAsync(() => Task.FromResult((raw ? NativeTrackOptions() : NativeWriteOptions(f),
                                                             DensityMode)), quiet: true);
        // Whatever the settings say, the target is always fully erased before writing.
        wo = wo with { Erase = true, EraseHighFreq = true };   // Ziel wird komplett gelöscht
        // The target falls back to the flux port when it has no port of its own.
        var dst = new DriveCopy.Unit(dstV ? "VIRTUAL" : targetPort != "" ? targetPort : port, dstV ? "A" : targetDrive, dspec,
                                     dstV ? vpath : null, TargetLabel);
        // Raw copies size the map to at least 80 cylinders: a plan whose highest cylinder is 81
        // gives 82, one whose highest is 39 gives 80. Heads are the highest planned head plus one.
        int cyls = raw ? Math.Max(80, plan!.Max(x => x.Cyl) + 1) : f.Cyls;
        int heads = raw ? plan!.Max(x => x.Head) + 1 : f.Heads;
        string sl = SourceLabel, tl = TargetLabel;
        bool two = TwoDevices;

        // UI reset for a new job: busy state, LED, cancel flag, job log, timer, zero-based track
        // map and progress bar.
        SetBusy(true);
        SetDriveLed(DriveLed.Active);
        _cancelRequested = false;
        _jobLog.Clear(); _jobStart = DateTime.Now;
        ElapsedText.Text = "0:00"; MapSummary.Text = "";
        _timer.Start();
        Map.OneBased = false; Map.Reset(cyls, heads);
        Prog.Value = 0; Prog.IsIndeterminate = false;
        MapSubtitle.Text = Loc.TrF($"{kind} · {sl} → {tl} · ") + (two ? Loc.Tr("gleichzeitig") : Loc.Tr("Spur für Spur"));
        string head = Loc.TrF($"— {kind} direkt: {sl} ({DriveTypeText(DriveType)}) → {tl} ({DriveTypeText(targetType)}) · ")
            + (raw ? Loc.TrF($"Flux, {plan!.Count} Spuren") : Loc.TrText(Profiles.TextOf(fmt)))
            + Loc.Tr(" · je Spur: lesen, löschen, schreiben") + (wo.Verify ? Loc.Tr(", prüfen") : "");
        Log(head, true, false);
        _jobLog.AppendLine(head);
        int bad = 0, srcBad = 0, done = 0;
        string? error = null;
        try
        {
            // An empty port means no device was found; throwing inside the try sends it through
            // the common error handling below.
            if ((!srcV && src.Port == "") || (!dstV && dst.Port == "")) throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
            // DriveCopy.Run blocks, so it runs on the thread pool; its callback arrives on that
            // worker, and BeginInvoke moves every UI and counter update to the dispatcher thread.
            await Task.Run(() =>
            {
                DriveCopy.Run(new DriveCopy.Request(src, dst, f, wo, _s.ResultRetries, _s.ReadRetries,
                    Quality: 0, RawStep: 1, RawRev: _s.RawTrackRevs,
                    ReverseKind: rev ? "REVERSE" : "NORMAL", HardSectors: hard, RawPlan: plan), (e, p) =>
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        switch (e.Kind)
                        {
                            case DriveCopy.Kind.Plan:
                                Prog.IsIndeterminate = false; Prog.Value = 0;
                                break;
                            case DriveCopy.Kind.Reading:
                            case DriveCopy.Kind.Erasing:
                            case DriveCopy.Kind.Writing:
                                Prog.Value = p.Percent;   // Balken läuft über das ganze Band
                                Map.Apply(new TrackEvent(e.Cyl, e.Head, TrackState.Busy,
                                    e.Kind == DriveCopy.Kind.Reading ? Loc.Tr("Quelle wird gelesen …")
                                    : e.Kind == DriveCopy.Kind.Erasing ? Loc.Tr("Zieltrack wird gelöscht …") : Loc.Tr("Ziel wird geschrieben …"), -1, -1, 0));
                                break;
                            case DriveCopy.Kind.Verified:
                            case DriveCopy.Kind.Bad:
                                // Verified and Bad are the final events for a track, so only they
                                // count toward done; Reading, Erasing and Writing just mark the
                                // track busy.
                                done++;
                                if (e.Kind == DriveCopy.Kind.Bad) bad++;
                                if (e.SourceBad) srcBad++;
                                // Bad wins; a verified track whose source was unreadable shows as
                                // Damaged, one that needed retries as VerifiedAfterRetry,
                                // otherwise Verified.
                                TrackState s = e.Kind != DriveCopy.Kind.Verified ? TrackState.Bad
                                              : e.SourceBad ? TrackState.Damaged
                                              : e.Retries > 0 ? TrackState.VerifiedAfterRetry : TrackState.Verified;
                                Prog.Value = p.Percent;
                                // Tooltip text prefers the unreadable-source note, then the
                                // event's status text, then a description of the result.
                                Map.Apply(new TrackEvent(e.Cyl, e.Head, s,
                                    e.SourceBad ? Loc.Tr("Quelle unlesbar") : e.Statustext != "" ? Loc.TrText(e.Statustext) : DriveCopy.Describe(e.Result!),
                                    e.Sectors, e.Expected, e.Retries));
                                break;
                        }
                    });
                });
            });
        }
        catch (DriveCopy.DeviceError de)
        {
            // Device errors name the side (source or target) and drive, and append the hint when
            // there is one.
            error = (de.IsSource ? Loc.Tr("Quelle") : Loc.Tr("Ziel")) + " " + de.Drive + ": " + Loc.TrText(de.DeviceMessage)
                    + (de.Hint.Length > 0 ? " – " + Loc.Tr(de.Hint) : "");
        }
        catch (Exception ex) { error = ex.Message; }
        // Awaiting an empty item at Background priority lets the queued progress updates run
        // first, so done, bad and srcBad are final before the outcome is built.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        string outcome;
        // finished also requires zero bad tracks, while the returned first value only requires no
        // error and no cancel.
        bool finished = error is null && !_cancelRequested && bad == 0;
        outcome = _cancelRequested ? Loc.Tr("Abgebrochen.")
               : error is not null ? Loc.TrF($"{kind} fehlgeschlagen: {error}")
               : bad == 0
               ? Loc.TrF($"{kind} fertig – {done} Spuren von {sl} nach {tl} kopiert") + (wo.Verify ? Loc.Tr(" und geprüft.") : ".")
               : Loc.TrF($"{kind} fertig – {bad} von {done} Spuren fehlerhaft")
                 + (srcBad > 0 ? Loc.TrF($" ({srcBad} schon in der Quelle unlesbar)") : "") + ".";
        // Tracks still marked busy are settled as unknown after a cancel or as bad after an error.
        if (_cancelRequested) Map.SettleBusy(TrackState.Unknown, "abgebrochen");
        else if (error is not null) Map.SettleBusy(TrackState.Bad, "fehlgeschlagen");
        _timer.Stop(); SetBusy(false);
        // The LED goes idle on cancel or full success and shows failure otherwise, including when
        // some tracks were bad.
        SetDriveLed(_cancelRequested || finished ? DriveLed.Idle : DriveLed.Failed);
        string elapsed = (DateTime.Now - _jobStart).ToString(@"m\:ss");
        StatusLine.Text = Loc.TrF($"{outcome}  ({elapsed} min)");
        MapSummary.Text = outcome;
        Log(outcome, true, !finished);
        if (dstV && error is null && !_cancelRequested)
            Log(Loc.TrF($"Virtuelles Testlaufwerk gespeichert: {vpath}"), true, false);
        // The lock guards _jobLog, which other code may append to at the same time.
        lock (_jobLog) _jobLog.AppendLine(outcome);
        // After a cancel no dialog is shown even if an error was caught; without an error the
        // sound reflects whether the copy finished cleanly.
        if (error is not null && !_cancelRequested)
            MessageBox.Show(this, Loc.TrText(error), kind, MessageBoxButton.OK, MessageBoxImage.Warning);
        else if (_s.PlaySound) (finished ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Hand).Play();
        return (error is null && !_cancelRequested, bad, outcome);
    }

    (RetroFluxer.Services.MfmWriter.Options Options, string DensityProfile)
        CopyOptionsForPhysicalTarget(ValueTuple<string, string, string> target, bool raw, MfmFormat format)
    {
        // The override lasts only while the option getters run, and the previous value returns
        // even if a getter throws.
        var previousOverride = _copyDriveOverride;
        _copyDriveOverride = target;
        try { return (raw ? NativeTrackOptions() : NativeWriteOptions(format), DensityMode); }
        finally { _copyDriveOverride = previousOverride; }
    }

    /// <summary>Im Wizard: ist am Ende die direkte Kopie statt der Kompat-Brücke dran?
    /// RAW-Kopien für C64, Atari 8-Bit und Apple II bleiben bei der Brücke.</summary>
    internal bool WizDirect(bool raw)
        => CopyTargetDrive is not null && DirectCopyPossible(raw, CopyFmt)
           && !(raw && (_system == "c64" || WizKind is "atari8" or "apple2"));

    /// <summary>Wizard: direkte Kopie statt der Brücke; bestätigt das Ziel und füllt die Erfolgsmeldung des Wizards.
    /// Wizard: direct copy instead of the bridge; confirms the target and fills the wizard's success message.</summary>
    async Task WizDirectCopyAsync(bool raw, WizardCopy wiz)
    {
        if (CopyTargetDrive is null) return;
        string fmt = CopyFmt;
        string kind = raw ? Loc.Tr("RAW Kopie") : Loc.Tr("Normale Kopie");
        if (!ConfirmCopyTarget(kind, fmt, DiskDefs.Get(fmt))) return;
        // _copyFormat is set only for the copy so the map matches the bridge path; the finally
        // block clears it and refreshes the UI again.
        _copyFormat = fmt; UpdateAll();                              // Map passt zum Brückenpfad
        try
        {
            string sl = SourceLabel, tl = TargetLabel;
            var (finished, bad, outcome) = await DirectCopyAsync(raw, fmt, kind);
            // The wizard's copies, verification flag and message are filled only on full success;
            // any other outcome leaves them as they were.
            if (!finished) return;
            wiz.Copies = 1;
            wiz.AllVerified = bad == 0;
            wiz.Info = Loc.TrF($"Spur für Spur von {sl} nach {tl} kopiert (lesen, löschen, schreiben, prüfen). ") + outcome;
        }
        finally { _copyFormat = null; UpdateAll(); }
    }

    bool ConfirmCopyTarget(string kind, string fmt, DiskDef def)
    {
        // With no target drive chosen the method confirms without showing a dialog.
        if (CopyTargetDrive is not { } target) return true;
        var problem = CopyTargetProblem(fmt, def, target);
        // A problem flagged with Item2 true blocks the copy; a non-blocking problem is only
        // appended to the confirmation text.
        if (problem is { Item2: true } blocking) { MessageBox.Show(this, blocking.Item1 + Loc.Tr("\n\nBitte ein anderes Ziel wählen."), kind, MessageBoxButton.OK, MessageBoxImage.Warning); return false; }
        string a = SourceLabel, b = TargetLabel;
        return MessageBox.Show(this,
            Loc.TrF($"{kind} von {a} nach {b}\n\n")
            + (CopySourceVirtual
               ? Loc.TrF($"Quelle: virtuelles Testlaufwerk ({Path.GetFileName(_s.VirtualDrivePath)}).\n")
               : Loc.TrF($"Quelldiskette in {a} ({DriveTypeText(CopySource.Item3)}) – sie wird nur gelesen (Schreibschutz aktivieren).\n"))
            + (CopyTargetVirtual
               ? Loc.TrF($"Ziel: virtuelles Testlaufwerk ({Path.GetFileName(_s.VirtualDrivePath)}) – sein Inhalt wird ersetzt.")
               : Loc.TrF($"Zieldiskette in {b} ({DriveTypeText(CopyTargetFull is { } full ? full.Item3 : "")}) – ihr gesamter Inhalt wird gelöscht und überschrieben."))
            + (TwoDevices ? Loc.Tr("\n\nZwei Geräte: Lesen und Schreiben laufen gleichzeitig.") : "")
            + (problem is { } p ? "\n\n" + p.Item1 : ""),
            kind, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
    }

    /// <summary>Automatische Update-Prüfung kurz nach dem Start; der Hinweis wartet, bis nichts mehr läuft.
    /// Automatic update check shortly after start; the notice waits until nothing else is running.</summary>
    async Task AutoUpdateCheckAsync()
    {
        if (!_s.AutoUpdateCheck) return;
        // The setting is checked again after the five-second delay because the user may switch it
        // off in between.
        await Task.Delay(TimeSpan.FromSeconds(5));
        if (!_s.AutoUpdateCheck || _updateCheckRunning) return;
        _updateCheckRunning = true;
        try
        {
            UpdateCheck.Info? info;
            // Any failure silently ends the automatic check without recording a check time.
            try { info = await UpdateCheck.CheckAsync(AppVersion, default); }
            catch { return; }
            _s.LastUpdateCheck = DateTime.UtcNow;
            _s.Save();
            // Versions are compared as three-part strings, so a skipped version suppresses only
            // that exact release.
            if (info is null || info.Version.ToString(3) == _s.SkippedUpdateVersion) return;
            // Polls every three seconds until no job runs, the window is loaded and no owned
            // window is visible.
            while (_busy || !IsLoaded || OwnedWindows.Cast<Window>().Any(w => w.IsVisible))
                await Task.Delay(TimeSpan.FromSeconds(3));
            ShowUpdate(info);
        }
        finally { _updateCheckRunning = false; }
    }

    void Website_Click(object sender, RoutedEventArgs e)
        => UpdateCheck.Open("https://www.retrofluxer.example");

    void Donate_Click(object sender, RoutedEventArgs e)
        => UpdateCheck.Open("https://paypal.me/ExampleDonations");

    async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        => await ManualUpdateCheckAsync(this);

    internal async Task ManualUpdateCheckAsync(Window owner)
    {
        // A manual check while another check runs returns without any message.
        if (_updateCheckRunning) return;
        _updateCheckRunning = true;
        StatusLine.Text = Loc.Tr("Suche nach Updates …");
        try
        {
            UpdateCheck.Info? info;
            try { info = await UpdateCheck.CheckAsync(AppVersion, default); }
            catch (Exception ex)
            {
                StatusLine.Text = Loc.Tr("Update-Prüfung fehlgeschlagen.");
                MessageBox.Show(owner, Loc.Tr("Die Update-Prüfung ist fehlgeschlagen. Bitte die Internetverbindung prüfen oder später erneut versuchen.") + "\n\n" + ex.Message,
                    "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _s.LastUpdateCheck = DateTime.UtcNow;
            _s.Save();
            if (info is null)
            {
                StatusLine.Text = Loc.TrF($"RetroFluxer {AppVersion} ist aktuell.");
                MessageBox.Show(owner, Loc.TrF($"RetroFluxer {AppVersion} ist die aktuelle Version."),
                    "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            ShowUpdate(info, owner);
        }
        finally { _updateCheckRunning = false; }
    }

    void ShowUpdate(UpdateCheck.Info info, Window? owner = null)
    {
        string version = info.Version.ToString(3);
        StatusLine.Text = Loc.TrF($"Neue Version {version} verfügbar.");
        var dialog = new UpdateWindow(info, AppVersion) { Owner = owner ?? this };
        dialog.ShowDialog();
        // The skipped version is saved only when it changed, and a failed save is reported to the
        // user.
        if (dialog.Skipped && _s.SkippedUpdateVersion != version)
        {
            _s.SkippedUpdateVersion = version;
            if (!_s.Save()) ShowSaveError();
        }
    }
}
