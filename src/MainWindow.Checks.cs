/*
 * Runs three disk checks for the main window: a read-only copy-protection check, a destructive
 * disk-condition test, and a comparison of a copy against a reference track analysis. Each handler
 * first asks the user to confirm. It then captures port, drive, density and drive type on the UI
 * thread and runs the blocking device work inside Task.Run, and progress returns through
 * Dispatcher.BeginInvoke. The handlers share the fields _busy, _cancelRequested, _jobStart and
 * _timer, the Map control and the stored analysis. The worker polls cancellation through a lambda
 * that reads _cancelRequested. ReadAnalysisAsync serves both the non-C64 protection check and
 * VerifyAgainstAsync.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow : ISeriesWriteHost, IDriveHost
{
    // ── Kopierschutzprüfung (Spezialmethode nur lesen + Analyse) ──
    private async void CheckProtection_Click(object sender, RoutedEventArgs e)
    {
        // Returns at once while another job holds the window, so two drive jobs cannot start
        // together.
        if (_busy) return;
        var sys = AnalysisSystem;
        var what = Loc.Tr("Auf Kopierschutz prüfen");   // deutscher Kern
        // Atari 8-bit and Apple II branch: the Wiz analysis helpers do the read and return the
        // image path, the temporary files and the report used below.
        if (WizKind is "atari8" or "apple2")
        {
            var img = WizKind == "atari8" ? "ATX" : "WOZ";
            if (MessageBox.Show(this, Loc.TrF($"{what} · {WizSystemName}\n\nDie Diskette in Laufwerk {CurrentDrive} wird nur gelesen – bitgenau als {img} (etwa eine Minute).\nTipp: Schreibschutz aktivieren."),
                    what, MessageBoxButton.OKCancel, MessageBoxImage.Information)
                != MessageBoxResult.OK) return;
            // A null result ends the check here without opening a window.
            var wa = WizKind == "atari8" ? await WizAnalyzeAtxAsync() : await WizAnalyzeWozAsync();
            if (wa is null) return;
            var rep = wa.Report;
            Log(what + ": " + Loc.TrText(rep.Headline) + (rep.Reason != null ? " – " + Loc.TrText(rep.Reason) : ""));
            StatusLine.Text = what + ": " + Loc.TrText(rep.Headline);
            // The callback is the window's save action: it returns the chosen path, or null when
            // the dialog is cancelled or the copy throws.
            var w = new ProtectionWindow(rep, Loc.TrF($"{WizSystemName} · Laufwerk {CurrentDrive} · nur gelesen ({img})"), "", () =>
            {
                var dlg = new SaveFileDialog
                {
                    Filter = Loc.TrF($"{img}-Abbild (*.{img.ToLowerInvariant()})|*.{img.ToLowerInvariant()}"),
                    FileName = "Diskette." + img.ToLowerInvariant(),
                    InitialDirectory = Directory.Exists(FolderBox.Text.Trim()) ? FolderBox.Text.Trim() : ""
                };
                if (dlg.ShowDialog(this) != true)
                    return null;
                try
                {
                    // Copies the already-read image file, so saving never touches the drive again;
                    // an existing target file is overwritten.
                    File.Copy(wa.Image, dlg.FileName, true);
                    Log(Loc.TrF($"{what}: als {dlg.FileName} gespeichert"));
                    return dlg.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, what);
                    return null;
                }
            }) { Owner = this };
            // The temporary files must live as long as the window, because the save callback
            // copies wa.Image. They are deleted only on close, and delete errors are swallowed.
            w.Closed += (_, _) => { foreach (var f in wa.Files) { try { File.Delete(f); } catch { } } };
            w.Show();
            return;
        }
        // Every other non-C64 system gets the generic five-revolution track analysis instead of a
        // bit-exact image.
        if (sys != "c64")
        {
            if (MessageBox.Show(this, Loc.TrF($"{what} · {SystemName(sys)}\n\nDie Diskette in Laufwerk {CurrentDrive} wird nur gelesen – ")
                                      + Loc.Tr("mit fünf Umdrehungen je Spur (etwa drei Minuten).\nTipp: Schreibschutz aktivieren."),
                    what, MessageBoxButton.OKCancel, MessageBoxImage.Information)
                != MessageBoxResult.OK) return;
            var tracks = await ReadAnalysisAsync(sys, what);
            if (tracks == null) return;
            var rep = ProtectionCheck.FromAnalysis(tracks, sys);
            // Stores the tracks as the current analysis and flags the map as an analysis view,
            // which lets a click on a track show its details as the summary text promises.
            _analysis = tracks;
            _analysisSystem = sys;
            _analysisTitle = Loc.Tr("Spuranalyse (Kopierschutz prüfen)");
            _analysisSub = Loc.TrF($"{SystemName(sys)} · Laufwerk {CurrentDrive} · nur gelesen");
            _mapIsAnalysis = true;
            MapSummary.Text = rep.Headline + Loc.Tr(" – Klick auf eine Spur zeigt die Details");
            StatusLine.Text = what + ": " + Loc.TrText(rep.Headline);
            Log(what + ": " + Loc.TrText(rep.Headline) + (rep.Reason != null ? " – " + rep.Reason : ""));
            // The elapsed time uses _jobStart, which ReadAnalysisAsync set when the read began.
            var winA = new ProtectionWindow(rep, Loc.TrF($"{SystemName(sys)} · Laufwerk {CurrentDrive} · {DateTime.Now - _jobStart:m\\:ss} min · nur gelesen"),
                "", null) { Owner = this };
            winA.Show();
            return;
        }
        // C64 path: the flux setup must succeed before the user is even asked to confirm.
        if (!PrepareFlux()) return;
        if (MessageBox.Show(this, Loc.TrF($"{what} · C64 1541 · {BruteFluxReader.Title}\n\nDie Diskette in Laufwerk {CurrentDrive} wird nur gelesen – ")
                                  + Loc.Tr("bitgenau mit mehreren Umdrehungen je Spur (einige Minuten).\nTipp: Schreibschutz aktivieren."),
                what, MessageBoxButton.OKCancel, MessageBoxImage.Information)
            != MessageBoxResult.OK) return;
        // Copied into locals so the worker lambda never reads window properties from the pool
        // thread.
        var port = FluxPort;
        var drive = CurrentDrive;
        var density = DensityMode;
        bool forty = DriveType == "525_40";
        // This job is bracketed by BeginFluxJob and EndFluxJob; both exits below call EndFluxJob,
        // the failure one with false.
        BeginFluxJob(Loc.TrF($"C64 1541 · {what} (nur lesen)"), 1);
        Log(Loc.TrF($"> {BruteFluxReader.Title} · {what}: Laufwerk {drive} · {port} – die Diskette wird nur gelesen"));
        C64ReadResult? res = null;
        string? err = null;
        try
        {
            // The reader gets CopyProtections.Auto and posts progress with BeginInvoke, so the
            // worker does not wait for the UI; an exception ends up only as its message in err.
            res = await Task.Run(() => C64Disk.Read(port, drive, forty, CopyProtections.Auto, pr =>
                Dispatcher.BeginInvoke(() => OnFluxProgress(pr)), () => _cancelRequested, density));
        }
        catch (Exception ex) { err = ex.Message; }
        // A null result (after an exception) and a cancelled result both end the job; only a
        // completed read goes on to parsing.
        if (res == null || res.Cancelled)
        {
            EndFluxJob(res?.Cancelled == true ? what + " abgebrochen." : what + " fehlgeschlagen: " + err, false);
            return;
        }
        var image = G64.Parse(res.G64);
        var report = ProtectionCheck.FromC64(image, res);
        EndFluxJob(what + ": " + Loc.TrText(report.Headline) + (report.Reason != null ? " – " + report.Reason : ""), true);
        // Only a level-2 report that names a protection preselects it in ProtectionBox; lower
        // levels leave the user's choice alone.
        if (report.Level == 2 && report.ProtectionId != null)
            AutoSelect(ProtectionBox, CopyProtections.ById(report.ProtectionId),
                Loc.TrF($"Automatisch erkannt: {Loc.TrText(report.Headline)}"));
        string title = "";
        // The disk title is best-effort: if the D64 conversion or name lookup throws, the title
        // stays empty and the window still opens.
        try { title = ImageInspector.DiskName(image.ToD64(out _)) ?? ""; } catch { }
        var win = new ProtectionWindow(report,
            Loc.TrF($"C64 1541 · Laufwerk {drive} · {res.Duration:m\\:ss} min · nur gelesen · {BruteFluxReader.Title}"),
            title, () =>
            {
                var dlg = new SaveFileDialog
                {
                    Filter = Loc.Tr("G64-Abbild (*.g64)|*.g64|NBZ-Abbild, nibtools (*.nbz)|*.nbz|NIB-Abbild, nibtools (*.nib)|*.nib"),
                    InitialDirectory = Directory.Exists(FolderBox.Text.Trim()) ? FolderBox.Text.Trim() : "",
                    FileName = (title.Length > 0 ? string.Concat(title.Split(Path.GetInvalidFileNameChars())) : "Diskette") + ".g64"
                };
                if (dlg.ShowDialog(this) != true)
                    return null;
                try
                {
                    // The format follows the typed extension, not the filter index; anything other
                    // than .nbz or .nib writes the raw G64 bytes, and .nbz passes true to
                    // Nib.FromG64.
                    var ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
                    var data = ext is ".nbz" or ".nib"
                        ? Nib.FromG64(G64.Parse(res.G64), ext == ".nbz")
                        : res.G64;
                    File.WriteAllBytes(dlg.FileName, data);
                    // Saves the metadata beside the image; without a detected protection id it
                    // records "auto" with an empty source.
                    new ImageInfo { Protection = report.ProtectionId ?? "auto", Source = report.ProtectionId != null ? "Analyse" : "",
                        Detections = report.Features,
                        IndexOffsets = res.IndexOffsets,
                        DamagedTracks = res.DamagedTracks
                    }.Save(dlg.FileName);
                    Log(Loc.TrF($"{what}: als {dlg.FileName} gespeichert"));
                    return dlg.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, what);
                    return null;
                }
            }) { Owner = this };
        win.Show();
    }
    // ── Diskettenzustand prüfen: Muster schreiben, zurücklesen ──
    private async void DiskTest_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var sys = AnalysisSystem;
        // An empty port stops before any confirmation, so nothing is written without a known
        // device.
        if (FluxPort == "")
        {
            MessageBox.Show(this, Loc.Tr("Der Anschluss des Greaseweazle ist unbekannt. Bitte links „Anschluss“ wählen oder das Gerät neu suchen."), "RetroFluxer");
            return;
        }
        // A 3.5-inch drive setting with a C64 disk only warns; answering Yes continues anyway.
        if (sys == "c64" && DriveType == "35")
        {
            if (MessageBox.Show(this, Loc.Tr("Als Laufwerkstyp ist 3,5 Zoll eingestellt. C64-Disketten brauchen ein 5,25-Zoll-Laufwerk.\n\nTrotzdem fortfahren?"),
                    "RetroFluxer", MessageBoxButton.YesNo,
                    MessageBoxImage.Question)
                != MessageBoxResult.Yes)
                return;
        }
        // Flippy handling applies only to C64. Side index 0 is the normal head and 1 the lower
        // head.
        var flip = sys == "c64" && FlippyMod;
        var sides = new[] { 0 };
        if (flip)
        {
            var ans = AskFlippySides(Loc.Tr("Diskettenzustand prüfen"),
                Loc.TrF($"Zustand der Diskette in Laufwerk {CurrentDrive} prüfen – welche Seite?\n\nAuf die Spuren 1–35 der gewählten Seite(n) wird ein Prüfmuster ")
                + Loc.Tr("geschrieben und zurückgelesen (vorher Hochfrequenz-Löschung je Spur). Seite 2 testet "
                + "RetroFluxer mit dem unteren Kopf (Flippy-Mod) – ohne Umdrehen.\n")
                + Loc.Tr("Alle Daten auf den getesteten Seiten gehen dabei verloren – nur eine leere oder nicht mehr benötigte Diskette einlegen!"));
            if (ans is null) return;
            // A null answer means the dialog was dismissed. "2" maps to side 1 only, "both" to
            // sides 0 and 1, and any other answer to side 0.
            sides = ans switch { "2" => new[] { 1 }, "both" => new[] { 0, 1 }, _ => new[] { 0 } };
        }
        else
        {
            var area = sys == "c64" ? Loc.Tr("Spuren 1–35 (Seite 0)") : Loc.Tr("Zylinder 0–79, beide Seiten");
            if (MessageBox.Show(this, Loc.TrF($"Zustand der Diskette in Laufwerk {CurrentDrive} prüfen?\n\nAuf {area} wird ein Prüfmuster geschrieben und zurückgelesen")
                                      + Loc.Tr(" (vorher Hochfrequenz-Löschung je Spur)")
                                      + Loc.Tr(".\nAlle Daten auf der Diskette gehen dabei verloren – nur eine leere oder ")
                                      + Loc.Tr("nicht mehr benötigte Diskette einlegen!"),
                    Loc.Tr("Diskettenzustand prüfen"), MessageBoxButton.YesNo, MessageBoxImage.Warning)
                != MessageBoxResult.Yes)
                return;
        }
        // The interactive test always erases each track first (hfreq true) and shows the closing
        // message box.
        await RunDiskTestCoreAsync(sys, sides, flip, hfreq: true);
    }
    /// <summary>
    /// Returns the verdict level and translated headline, or null when the test was cancelled,
    /// failed or tested no track; finalBox and label let other callers suppress the closing box and
    /// rename the log prefix.
    /// </summary>
    private async Task<(int level, string headline)?> RunDiskTestCoreAsync(string sys, int[] sides, bool flippy, bool hfreq, bool finalBox = true, string? label = null)
    {
        var what = label ?? SystemName(sys);
        var port = FluxPort;
        var drive = CurrentDrive;
        var density = DensityMode;
        bool forty = DriveType == "525_40";
        // The Flippy cylinder offset goes to DiskTest.Run and appears in the log only when side 2
        // is among the sides.
        int flOff = FlippyOffset;
        // Busy state, LED, cancel flag and timer are set before the map is reset; after the worker
        // returns, the timer is stopped and busy is cleared on every path.
        SetBusy(true);
        SetDriveLed(Controls.DriveLed.Active);
        _cancelRequested = false;
        _jobStart = DateTime.Now;
        ElapsedText.Text = "0:00";
        _timer.Start();
        MapSummary.Text = "";
        Map.OneBased = sys == "c64";
        // C64 shows 35 one-based tracks with one row per chosen side, e.g. both Flippy sides give
        // 35×2; other systems show 80 cylinders × 2 heads.
        Map.Reset(sys == "c64" ? 35 : 80, sys == "c64" ? sides.Length : 2);
        if (flippy) Map.SideTitles = sides.Select(FlippySideTitle).ToArray();
        MapSubtitle.Text = Loc.TrF($"{what} · Diskettenzustand prüfen (Prüfmuster schreiben und lesen)");
        Prog.IsIndeterminate = false;
        Prog.Value = 0;
        Log(Loc.TrF($"> {BruteFluxReader.Title} · Diskettenzustand prüfen: {what} · Laufwerk {drive} · {port}")
            + (hfreq ? Loc.Tr(" · vorher Hochfrequenz-Löschung") : "")
            + (flippy ? (sides.Length == 2 ? Loc.Tr(" · Seite 1 und 2")
               : sides[0] == 1 ? Loc.Tr(" · Seite 2") : Loc.Tr(" · Seite 1")) : "")
            + (flippy && sides.Contains(1) ? Loc.TrF($" · Seite 2 mit dem unteren Kopf (Flippy-Mod, Versatz {flOff} Zylinder)") : ""));
        List<DiskTestTrack>? res = null;
        string? err = null;
        try
        {
            // A callback with a null track announces the track about to be tested; a non-null one
            // carries that track's result.
            res = await Task.Run(() => DiskTest.Run(port, drive, sys, forty, density, hfreq, (t, c, h, pct) =>
                Dispatcher.BeginInvoke(() =>
                {
                    Prog.Value = Math.Clamp(pct, 0, 100);
                    if (t == null)
                    {
                        Map.Apply(new TrackEvent(c, h, TrackState.Busy, Loc.Tr("Prüfmuster wird geschrieben und gelesen …"), -1, -1, 0));
                        // With Flippy and side 2 involved, h indexes the chosen sides: for sides
                        // [1] and h 0 the text reads "Seite 2", and cylinder 0 is shown as "Spur
                        // 1".
                        StatusLine.Text = !Map.OneBased ? Loc.TrF($"Zylinder {c}, Seite {h}: Prüfmuster …")
                            : (flippy && (sides.Length == 2 || sides[0] == 1)) ? Loc.TrF($"Seite {sides[h] + 1}, Spur {c + 1}: Prüfmuster …")
                            : Loc.TrF($"Spur {c + 1}: Prüfmuster …");
                        SoundTrack(sys == "c64" ? c * 2 : c);
                    }
                    else
                    {
                        Map.Apply(new TrackEvent(t.Cyl, t.Head, t.State, t.Detail, -1, -1, 0));
                        // Only tracks that are not Good reach the log, so a healthy disk leaves no
                        // per-track lines.
                        if (t.State != TrackState.Good)
                            Log(Loc.TrText(t.Name) + ": " + Loc.TrText(t.Detail), false);
                    }
                }), () => _cancelRequested, sides, flOff));
        }
        catch (Exception e) { err = e.Message; }
        _timer.Stop();
        SetBusy(false);
        // Cancellation wins even when partial results exist, and those results are discarded. The
        // LED goes off on cancel and shows an error otherwise; a null err falls back to "keine
        // Spur getestet".
        if (res == null || res.Count == 0 || _cancelRequested)
        {
            SetDriveLed(_cancelRequested ? Controls.DriveLed.Off : Controls.DriveLed.Error);
            var msg = _cancelRequested ? Loc.Tr("Prüfung der Diskette abgebrochen.") : Loc.Tr("Prüfung der Diskette fehlgeschlagen: ") + (err ?? Loc.Tr("keine Spur getestet"));
            StatusLine.Text = MapSummary.Text = msg;
            Log(msg);
            return null;
        }
        // Verdict level 0, 1 or 2 picks the summary, e.g. 33 good of 35 tested gives "– 33 von 35
        // Spuren fehlerfrei".
        var (level, headline) = DiskTest.Verdict(res);
        headline = Loc.TrText(headline);
        // The LED shows an error only for level 2; level 1 still turns it off.
        SetDriveLed(level == 2 ? Controls.DriveLed.Error : Controls.DriveLed.Off);
        MapSummary.Text = (level == 0 ? Loc.Tr("Diskette in gutem Zustand")
            : level == 1 ? Loc.Tr("Diskette nur bedingt geeignet") : Loc.Tr("Diskette nicht mehr verwenden"))
            + Loc.TrF($" – {res.Count(r => r.State == TrackState.Good)} von {res.Count} Spuren fehlerfrei");
        StatusLine.Text = headline + Loc.TrF($"  ({DateTime.Now - _jobStart:m\\:ss} min)");
        Log(Loc.Tr("Diskettenzustand prüfen: ") + headline);
        if (_s.PlaySound)
            (level == 0 ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Hand).Play();
        // The device refresh is started without awaiting it, so the verdict appears without
        // waiting for it.
        RefreshDeviceAsync();
        if (finalBox)
            MessageBox.Show(this, headline + Loc.Tr("\n\nDie Diskette enthält jetzt nur das Prüfmuster; beim Schreiben einer Kopie wird sie ohnehin gelöscht."),
                Loc.Tr("Diskettenzustand prüfen"), MessageBoxButton.OK, level == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        return (level, headline);
    }
    /// <summary>
    /// Shared read-only five-revolution analysis; returns null after reporting the reason when the
    /// port is unknown, the user declines, the read fails or is cancelled, or no tracks came back.
    /// </summary>
    private async Task<List<TrackReport>?> ReadAnalysisAsync(string sys, string what)
    {
        if (FluxPort == "")
        {
            MessageBox.Show(this, Loc.Tr("Der Anschluss des Greaseweazle ist unbekannt. Bitte links „Anschluss“ wählen oder das Gerät neu suchen."), "RetroFluxer");
            return null;
        }
        if (sys == "c64" && DriveType == "35")
            if (MessageBox.Show(this, Loc.Tr("Als Laufwerkstyp ist 3,5 Zoll eingestellt. C64-Disketten brauchen ein 5,25-Zoll-Laufwerk.\n\nTrotzdem fortfahren?"),
                    "RetroFluxer", MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return null;
        var port = FluxPort;
        var drive = CurrentDrive;
        var density = DensityMode;
        bool forty = DriveType == "525_40";
        SetBusy(true);
        SetDriveLed(Controls.DriveLed.Active);
        _cancelRequested = false;
        _jobStart = DateTime.Now;
        ElapsedText.Text = "0:00";
        _timer.Start();
        MapSummary.Text = "";

        Map.OneBased = sys == "c64";
        // This map is sized 42 tracks × 1 side for C64 and 82 cylinders × 2 heads otherwise,
        // larger than the disk test's 35 and 80.
        Map.Reset(sys == "c64" ? 42 : 82, sys == "c64" ? 1 : 2);
        MapSubtitle.Text = Loc.TrF($"{SystemName(sys)} · {what} (nur lesen, 5 Umdrehungen)");
        Prog.IsIndeterminate = false;
        Prog.Value = 0;
        Log(Loc.TrF($"> {what}: {SystemName(sys)} · Laufwerk {drive} · {port} – die Diskette wird nur gelesen"));
        List<TrackReport>? reps = null;
        string? err = null;
        try
        {
            // The revolution count 5 matches the subtitle; each progress report goes to
            // OnAnalysisProgress on the UI thread.
            reps = await Task.Run(() => TrackAnalysis.ReadAndAnalyze(port, drive, sys, forty, density, 5, (rep, c, h, pct) =>
                Dispatcher.BeginInvoke(() => OnAnalysisProgress(rep, c, h, pct)), () => _cancelRequested));
        }
        catch (Exception e) { err = e.Message; }
        _timer.Stop();
        SetBusy(false);
        // The same exit rule as the disk test applies: a cancel discards any tracks already read.
        if (reps == null || reps.Count == 0 || _cancelRequested)
        {
            SetDriveLed(_cancelRequested ? Controls.DriveLed.Off : Controls.DriveLed.Error);
            var msg = _cancelRequested ? what + " abgebrochen." : what + " fehlgeschlagen: " + (err ?? Loc.Tr("keine Spuren gelesen"));
            StatusLine.Text = MapSummary.Text = msg;
            Log(msg);
            return null;
        }
        // Success turns the LED off and plays the sound only when sounds are enabled.
        SetDriveLed(Controls.DriveLed.Off);
        if (_s.PlaySound)
            System.Media.SystemSounds.Asterisk.Play();
        RefreshDeviceAsync();
        return reps;
    }
    /// <summary>
    /// Reads the inserted disk, or analyses the SCP file <paramref name="scp"/> of the virtual
    /// test drive, and compares it with the reference analysis. Returns null if that read was
    /// cancelled or failed.
    /// </summary>
    private async Task<(bool ok, string summary)?> VerifyAgainstAsync(List<TrackReport> reference, string sys, string refName, string? scp = null)
    {
        List<TrackReport>? compare = null;
        // A physical read goes through ReadAnalysisAsync with its checks and busy handling. An SCP
        // file is analysed on the pool thread without them, and a failure there is only logged and
        // shown in the status line.
        if (scp == null) compare = await ReadAnalysisAsync(sys, Loc.Tr("Kopie prüfen"));
        else
        {
            // The copy on the test drive is analysed as "SCP-Datei analysieren" does.
            try { compare = await Task.Run(() => TrackAnalysis.AnalyzeScp(scp, sys, null)); }
            catch (Exception ex) { Log(StatusLine.Text = Loc.Tr("Analyse fehlgeschlagen: ") + ex.Message); }
        }
        // Null from either source returns null, so callers can tell no result apart from a failed
        // comparison.
        if (compare == null) return null;
        var rows = TrackAnalysis.Compare(reference, compare);
        // Rows named "Halbspur…" are kept out of the map and appear only in the comparison window.
        foreach (var r in rows.Where(r => !r.Name.StartsWith("Halbspur")))
            Map.Apply(new TrackEvent(r.Cyl, r.Head, r.State, r.Text, -1, -1, 0));
        var (ok, summary) = TrackAnalysis.Verdict(rows);
        MapSummary.Text = (ok ? Loc.Tr("Kopie geprüft: entspricht dem Original")
            : Loc.Tr("Kopie geprüft: Abweichungen")) + Loc.Tr(" – Details im Fenster „Kopie prüfen“");
        StatusLine.Text = summary;
        Log(Loc.Tr("Kopie prüfen: ") + summary);
        // Clears the analysis flag because the map now shows comparison states, not the stored
        // analysis.
        _mapIsAnalysis = false;
        new CompareWindow(Loc.Tr("Kopie prüfen"), scp != null ? Loc.TrF($"Original: {refName} · Kopie: virtuelles Testlaufwerk ({Path.GetFileName(scp)}) · {SystemName(sys)}")
            : Loc.TrF($"Original: {refName} · Kopie: eingelegte Diskette in Laufwerk {CurrentDrive} · {SystemName(sys)}"),
            rows) { Owner = this }.Show();
        return (ok, summary);
    }

}
