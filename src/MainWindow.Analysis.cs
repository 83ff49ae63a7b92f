/*
 * Runs three disk jobs from the main window: a read-only copy-protection check, a write-and-read
 * test of a target disk that erases it, and a re-read of a copy compared against reference track
 * reports. The protection check takes one of three paths: Atari 8-bit and Apple II go through the
 * wizard analysis into an ATX or WOZ image, other non-C64 systems use the five-revolution track
 * analysis, and C64 reads flux into a G64. Each hardware job runs inside Task.Run, posts progress
 * back through Dispatcher.BeginInvoke, and polls _cancelRequested to stop. ReadAnalysisAsync is
 * shared by the protection check and VerifyAgainstAsync, and both write the shared map, status and
 * log fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow
{
    /// <summary>
    /// Does nothing while _busy is set. Otherwise it picks the path from WizKind first and from
    /// AnalysisSystem only after that, so an Atari 8-bit or Apple II kind always takes the wizard
    /// path.
    /// </summary>
    private async void CheckProtection_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        string sys = AnalysisSystem;
        string what = Loc.Tr("Auf Kopierschutz prüfen");
        string kind = WizKind;

        if (kind == "atari8" || kind == "apple2")
        {
            // "atari8" gives "ATX" and the only other kind reaching here, "apple2", gives "WOZ".
            // The name is reused for the dialog text, the save filter and the default file name.
            string img = WizKind == "atari8" ? "ATX" : "WOZ";
            if (MessageBox.Show(this,
                    Loc.TrF($"{what} · {WizSystemName}\n\nDie Diskette in Laufwerk {CurrentDrive} wird nur gelesen – bitgenau als {img} (etwa eine Minute).\nTipp: Schreibschutz aktivieren."),
                    what, MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
                return;

            // A null analysis ends the handler without any log entry or window.
            WizardAnalysis wa = WizKind == "atari8" ? await WizAnalyzeAtxAsync() : await WizAnalyzeWozAsync();
            if (wa == null)
                return;

            ProtectionReport report = wa.Report;
            Log(what + ": " + Loc.TrText(report.Headline) + (report.Reason != null ? " – " + Loc.TrText(report.Reason) : ""), true, false);
            StatusLine.Text = what + ": " + Loc.TrText(report.Headline);

            // The callback passed to ProtectionWindow saves the image. It returns the chosen path
            // on success, and null when the dialog is cancelled or the copy throws, in which case
            // the error has already been shown.
            var window = new ProtectionWindow(report, Loc.TrF($"{WizSystemName} · Laufwerk {CurrentDrive} · nur gelesen ({img})"), "", () =>
            {
                var dialog = new SaveFileDialog
                {
                    Filter = Loc.TrF($"{img}-Abbild (*.{img.ToLowerInvariant()})|*.{img.ToLowerInvariant()}"),
                    FileName = "Diskette." + img.ToLowerInvariant(),
                    InitialDirectory = System.IO.Directory.Exists(FolderBox.Text.Trim()) ? FolderBox.Text.Trim() : ""
                };
                if (!dialog.ShowDialog(this).GetValueOrDefault())
                    return null;
                try
                {
                    // The third argument is true, so an existing file at the chosen path is
                    // overwritten.
                    System.IO.File.Copy(wa.Image, dialog.FileName, true);
                    Log(Loc.TrF($"{what}: als {dialog.FileName} gespeichert"), true, false);
                    return dialog.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, what);
                    return null;
                }
            })
            { Owner = this };
            // Every path in wa.Files is deleted once the window closes. Each delete failure is
            // swallowed on its own, so one locked file does not keep the rest from being removed.
            window.Closed += (_, _) =>
            {
                foreach (string file in wa.Files)
                {
                    try
                    {
                        System.IO.File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            };
            // Show is modeless, so the handler returns while the report window stays open.
            window.Show();
            return;
        }

        if (sys != "c64")
        {
            if (MessageBox.Show(this,
                    Loc.TrF($"{what} · {SystemName(sys)}\n\nDie Diskette in Laufwerk {CurrentDrive} wird nur gelesen – ")
                    + Loc.Tr("mit fünf Umdrehungen je Spur (etwa drei Minuten).\nTipp: Schreibschutz aktivieren."),
                    what, MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
                return;

            // A null result means the read was refused, failed or was cancelled, and
            // ReadAnalysisAsync has already reported it.
            List<TrackReport> reports = await ReadAnalysisAsync(sys, what);
            if (reports == null)
                return;

            ProtectionReport analysisReport = ProtectionCheck.FromAnalysis(reports, sys);
            // These fields keep the reports and titles for the track map. Setting _mapIsAnalysis
            // makes a click on a track show its details, as the summary text tells the user, until
            // VerifyAgainstAsync clears the flag.
            _analysis = reports;
            _analysisSystem = sys;
            _analysisTitle = Loc.Tr("Spuranalyse (Kopierschutz prüfen)");
            _analysisSub = Loc.TrF($"{SystemName(sys)} · Laufwerk {CurrentDrive} · nur gelesen");
            _mapIsAnalysis = true;
            MapSummary.Text = analysisReport.Headline + Loc.Tr(" – Klick auf eine Spur zeigt die Details");
            StatusLine.Text = what + ": " + Loc.TrText(analysisReport.Headline);
            Log(what + ": " + Loc.TrText(analysisReport.Headline) + (analysisReport.Reason != null ? " – " + analysisReport.Reason : ""), true, false);
            // The elapsed time counts from _jobStart, which ReadAnalysisAsync set, and prints as
            // m:ss. For example, 2 minutes 7 seconds shows as "2:07".
            new ProtectionWindow(analysisReport, Loc.TrF($"{SystemName(sys)} · Laufwerk {CurrentDrive} · {DateTime.Now - _jobStart:m\\:ss} min · nur gelesen"), "", null) { Owner = this }.Show();
            return;
        }

        // The C64 path runs only when PrepareFlux returns true.
        if (!PrepareFlux())
            return;

        if (MessageBox.Show(this,
                Loc.TrF($"{what} · C64 1541 · {BruteFluxReader.Title}\n\nDie Diskette in Laufwerk {CurrentDrive} wird nur gelesen – ")
                + Loc.Tr("bitgenau mit mehreren Umdrehungen je Spur (einige Minuten).\nTipp: Schreibschutz aktivieren."),
                what, MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            return;

        // The UI values are read into locals on the UI thread so that the Task.Run lambda does not
        // read controls from a worker thread. forty is true only for the "525_40" drive type.
        string port = FluxPort;
        string drive = CurrentDrive;
        string density = DensityMode;
        bool forty = DriveType == "525_40";
        BeginFluxJob(Loc.TrF($"C64 1541 · {what} (nur lesen)"), 1, false);
        Log(Loc.TrF($"> {BruteFluxReader.Title} · {what}: Laufwerk {drive} · {port} – die Diskette wird nur gelesen"), true, false);

        C64ReadResult res = null;
        string error = null;
        try
        {
            // The read uses automatic protection handling. Progress goes out through BeginInvoke
            // so the worker does not wait on the UI, and cancellation is seen only when the lambda
            // reads _cancelRequested.
            res = await Task.Run(() => C64Disk.Read(port, drive, forty, CopyProtections.Auto,
                pr => Dispatcher.BeginInvoke(new Action(() => OnFluxProgress(pr))),
                () => _cancelRequested, density, 0));
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        // A null result comes from an exception, and error then holds its message. A cancelled
        // result is reported as cancelled instead of failed.
        if (res == null || res.Cancelled)
        {
            EndFluxJob(res?.Cancelled == true ? what + " abgebrochen." : what + " fehlgeschlagen: " + error, false);
            return;
        }

        G64 g64 = G64.Parse(res.G64);
        ProtectionReport r = ProtectionCheck.FromC64(g64, res);
        EndFluxJob(what + ": " + Loc.TrText(r.Headline) + (r.Reason != null ? " – " + r.Reason : ""), true);
        // The protection is preselected in ProtectionBox only for a level-2 report that names a
        // protection id.
        if (r.Level == 2 && r.ProtectionId != null)
            AutoSelect(ProtectionBox, CopyProtections.ById(r.ProtectionId), Loc.TrF($"Automatisch erkannt: {Loc.TrText(r.Headline)}"));

        string title = "";
        try
        {
            // The disk name comes from converting the G64 to D64. Any exception leaves the title
            // empty, and the window and the default file name still work with it.
            title = ImageInspector.DiskName(g64.ToD64(out _)) ?? "";
        }
        catch
        {
        }

        // The local read keeps the result that the save callback below captures.
        C64ReadResult read = res;
        new ProtectionWindow(r, Loc.TrF($"C64 1541 · Laufwerk {drive} · {res.Duration:m\\:ss} min · nur gelesen · {BruteFluxReader.Title}"), title, () =>
        {
            var dialog = new SaveFileDialog
            {
                Filter = Loc.Tr("G64-Abbild (*.g64)|*.g64|NBZ-Abbild, nibtools (*.nbz)|*.nbz|NIB-Abbild, nibtools (*.nib)|*.nib"),
                InitialDirectory = System.IO.Directory.Exists(FolderBox.Text.Trim()) ? FolderBox.Text.Trim() : "",
                FileName = (title.Length > 0 ? string.Concat(title.Split(System.IO.Path.GetInvalidFileNameChars())) : "Diskette") + ".g64"
            };
            if (!dialog.ShowDialog(this).GetValueOrDefault())
                return null;
            try
            {
                string ext = System.IO.Path.GetExtension(dialog.FileName).ToLowerInvariant();
                bool nib = ext == ".nbz" || ext == ".nib";
                // ".nbz" and ".nib" re-parse the G64 and convert it with Nib.FromG64, passing true
                // only for ".nbz". Any other extension, including an unlisted one, gets the raw
                // G64 bytes.
                System.IO.File.WriteAllBytes(dialog.FileName, nib ? Nib.FromG64(G64.Parse(read.G64), ext == ".nbz") : read.G64);
                // The detection data is saved next to the image. Protection falls back to "auto",
                // and Source is "Analyse" only when an id was detected.
                new ImageInfo
                {
                    Protection = r.ProtectionId ?? "auto",
                    Source = r.ProtectionId != null ? "Analyse" : "",
                    Detections = r.Features,
                    IndexOffsets = read.IndexOffsets,
                    DamagedTracks = read.DamagedTracks
                }.Save(dialog.FileName);
                Log(Loc.TrF($"{what}: als {dialog.FileName} gespeichert"), true, false);
                return dialog.FileName;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, what);
                return null;
            }
        })
        { Owner = this }.Show();
    }

    /// <summary>
    /// Checks the port and, for C64, a 3.5-inch drive setting. It then asks which sides to test, or
    /// simply confirms, before the destructive test, which runs with HF erase and the final message
    /// box.
    /// </summary>
    private async void DiskTest_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;

        string sys = AnalysisSystem;
        if (FluxPort == "")
        {
            MessageBox.Show(this, Loc.Tr("Der Anschluss des Greaseweazle ist unbekannt. Bitte links „Anschluss“ wählen oder das Gerät neu suchen."), "RetroFluxer");
            return;
        }
        if (sys == "c64" && DriveType == "35"
            && MessageBox.Show(this, Loc.Tr("Als Laufwerkstyp ist 3,5 Zoll eingestellt. C64-Disketten brauchen ein 5,25-Zoll-Laufwerk.\n\nTrotzdem fortfahren?"), "RetroFluxer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        bool flippy = sys == "c64" && FlippyMod;
        // A new one-element int array holds 0, so side 0 is the default when the Flippy question
        // is not asked.
        int[] sides = new int[1];
        if (flippy)
        {
            string choice = AskFlippySides(Loc.Tr("Zieldiskette testen"),
                Loc.TrF($"Zieldiskette in Laufwerk {CurrentDrive} testen – welche Seite?\n\nAuf die Spuren 1–35 der gewählten Seite(n) wird ein Prüfmuster ")
                + Loc.Tr("geschrieben und zurückgelesen (vorher Hochfrequenz-Löschung je Spur). Seite 2 testet RetroFluxer mit dem unteren Kopf (Flippy-Mod) – ohne Umdrehen.\n")
                + Loc.Tr("Alle Daten auf den getesteten Seiten gehen dabei verloren – nur eine leere oder nicht mehr benötigte Diskette einlegen!"));
            if (choice == null)
                return;
            // "2" tests only side index 1 and "both" tests indexes 0 and 1. Any other answer falls
            // back to side 0.
            sides = choice switch
            {
                "2" => new[] { 1 },
                "both" => new[] { 0, 1 },
                _ => new int[1]
            };
        }
        else
        {
            string range = sys == "c64" ? Loc.Tr("Spuren 1–35 (Seite 0)") : Loc.Tr("Zylinder 0–79, beide Seiten");
            if (MessageBox.Show(this,
                    Loc.TrF($"Zieldiskette in Laufwerk {CurrentDrive} testen?\n\nAuf {range} wird ein Prüfmuster geschrieben und zurückgelesen")
                    + Loc.Tr(" (vorher Hochfrequenz-Löschung je Spur)")
                    + Loc.Tr(".\nAlle Daten auf der Diskette gehen dabei verloren – nur eine leere oder ")
                    + Loc.Tr("nicht mehr benötigte Diskette einlegen!"),
                    Loc.Tr("Zieldiskette testen"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
        }

        await RunDiskTestCoreAsync(sys, sides, flippy, true, true, null);
    }

    /// <summary>
    /// Returns null when the test was cancelled, threw or tested no track, and otherwise returns
    /// the verdict level and text. label replaces the system name in messages, and finalBox
    /// controls whether the closing message box is shown.
    /// </summary>
    private async Task<(int, string)?> RunDiskTestCoreAsync(string sys, int[] sides, bool flippy, bool hfreq, bool finalBox = true, string label = null)
    {
        string name = label ?? SystemName(sys);
        string port = FluxPort;
        string drive = CurrentDrive;
        string density = DensityMode;
        bool forty = DriveType == "525_40";
        int flOff = FlippyOffset;

        SetBusy(true);
        SetDriveLed(DriveLed.Active);
        _cancelRequested = false;
        _jobStart = DateTime.Now;
        ElapsedText.Text = "0:00";
        _timer.Start();
        MapSummary.Text = "";
        Map.OneBased = sys == "c64";
        // C64 gets 35 tracks with one map row per tested side, while other systems get 80
        // cylinders on 2 heads.
        Map.Reset(sys == "c64" ? 35 : 80, sys == "c64" ? sides.Length : 2);
        if (flippy)
            Map.SideTitles = sides.Select(FlippySideTitle).ToArray();
        MapSubtitle.Text = Loc.TrF($"{name} · Zieldiskette testen (Prüfmuster schreiben und lesen)");
        Prog.IsIndeterminate = false;
        Prog.Value = 0d;

        Log(Loc.TrF($"> {BruteFluxReader.Title} · Zieldiskette testen: {name} · Laufwerk {drive} · {port}")
            + (hfreq ? Loc.Tr(" · vorher Hochfrequenz-Löschung") : "")
            + (flippy ? (sides.Length == 2 ? Loc.Tr(" · Seite 1 und 2") : sides[0] == 1 ? Loc.Tr(" · Seite 2") : Loc.Tr(" · Seite 1")) : "")
            + (flippy && sides.Contains(1) ? Loc.TrF($" · Seite 2 mit dem unteren Kopf (Flippy-Mod, Versatz {flOff} Zylinder)") : ""), true, false);

        List<DiskTestTrack> res = null;
        string error = null;
        try
        {
            // The callback gets a null track when a track starts and the finished track result
            // when it ends. Both cases are applied on the UI thread.
            res = await Task.Run(() => DiskTest.Run(port, drive, sys, forty, density, hfreq,
                (t, c, h, pct) => Dispatcher.BeginInvoke(new Action(() =>
                {
                    Prog.Value = Math.Clamp(pct, 0d, 100d);
                    if (t == null)
                    {
                        Map.Apply(new TrackEvent(c, h, TrackState.Busy, Loc.Tr("Prüfmuster wird geschrieben und gelesen …"), -1, -1, 0));
                        // For the Flippy text, h is used as an index into sides. With sides {1}
                        // and h 0, for example, the status reads "Seite 2".
                        StatusLine.Text = !Map.OneBased
                            ? Loc.TrF($"Zylinder {c}, Seite {h}: Prüfmuster …")
                            : flippy && (sides.Length == 2 || sides[0] == 1)
                                ? Loc.TrF($"Seite {sides[h] + 1}, Spur {c + 1}: Prüfmuster …")
                                : Loc.TrF($"Spur {c + 1}: Prüfmuster …");
                        // The C64 track index is doubled before it is passed to SoundTrack, while
                        // other systems pass the cylinder unchanged.
                        SoundTrack(sys == "c64" ? c * 2 : c);
                        return;
                    }
                    Map.Apply(new TrackEvent(t.Cyl, t.Head, t.State, t.Detail, -1, -1, 0));
                    // Only tracks that are not Good are written to the log.
                    if (t.State != TrackState.Good)
                        Log(Loc.TrText(t.Name) + ": " + Loc.TrText(t.Detail), false, false);
                })),
                () => _cancelRequested, sides, flOff));
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        // The timer stops and the busy state is cleared before the outcome is checked, so both
        // happen after an exception as well.
        _timer.Stop();
        SetBusy(false);

        // A set cancel flag wins even when some tracks were tested, and the partial run is
        // reported as cancelled. If there is no exception message, the text says no track was
        // tested.
        if (res == null || res.Count == 0 || _cancelRequested)
        {
            SetDriveLed(_cancelRequested ? DriveLed.Off : DriveLed.Error);
            string message = _cancelRequested
                ? Loc.Tr("Test der Zieldiskette abgebrochen.")
                : Loc.Tr("Test der Zieldiskette fehlgeschlagen: ") + (error ?? Loc.Tr("keine Spur getestet"));
            StatusLine.Text = MapSummary.Text = message;
            Log(message, true, false);
            return null;
        }

        var (level, verdict) = DiskTest.Verdict(res);
        verdict = Loc.TrText(verdict);
        SetDriveLed(level == 2 ? DriveLed.Error : DriveLed.Off);
        // Level 0 and level 1 have their own headlines, and any other level falls through to "do
        // not use". The LED shows an error only for level 2.
        string headline = level switch
        {
            0 => Loc.Tr("Zieldiskette geeignet"),
            1 => Loc.Tr("Zieldiskette nur bedingt geeignet"),
            _ => Loc.Tr("Zieldiskette nicht verwenden")
        };
        // Counts the Good tracks against all tested tracks, for example "33 von 35".
        MapSummary.Text = headline + Loc.TrF($" – {res.Count(r => r.State == TrackState.Good)} von {res.Count} Spuren fehlerfrei");
        StatusLine.Text = verdict + Loc.TrF($"  ({DateTime.Now - _jobStart:m\\:ss} min)");
        Log(Loc.Tr("Zieldiskette testen: ") + verdict, true, false);
        if (_s.PlaySound)
            (level == 0 ? SystemSounds.Asterisk : SystemSounds.Hand).Play();
        // RefreshDeviceAsync is not awaited, so the result is returned without waiting for it.
        RefreshDeviceAsync();

        if (finalBox)
        {
            MessageBox.Show(this,
                verdict + Loc.Tr("\n\nDie Diskette enthält jetzt nur das Prüfmuster; beim Schreiben einer Kopie wird sie ohnehin gelöscht."),
                Loc.Tr("Zieldiskette testen"), MessageBoxButton.OK,
                level == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        return (level, verdict);
    }

    /// <summary>
    /// Returns the track reports, or null after reporting a missing port, a refused drive-type
    /// warning, a failure, an empty result or a cancel. The shared busy state, timer and map are
    /// reset before the read.
    /// </summary>
    private async Task<List<TrackReport>> ReadAnalysisAsync(string sys, string what)
    {
        if (FluxPort == "")
        {
            MessageBox.Show(this, Loc.Tr("Der Anschluss des Greaseweazle ist unbekannt. Bitte links „Anschluss“ wählen oder das Gerät neu suchen."), "RetroFluxer");
            return null;
        }
        if (sys == "c64" && DriveType == "35"
            && MessageBox.Show(this, Loc.Tr("Als Laufwerkstyp ist 3,5 Zoll eingestellt. C64-Disketten brauchen ein 5,25-Zoll-Laufwerk.\n\nTrotzdem fortfahren?"), "RetroFluxer", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return null;

        string port = FluxPort;
        string drive = CurrentDrive;
        string density = DensityMode;
        bool forty = DriveType == "525_40";

        SetBusy(true);
        SetDriveLed(DriveLed.Active);
        _cancelRequested = false;
        _jobStart = DateTime.Now;
        ElapsedText.Text = "0:00";
        _timer.Start();
        MapSummary.Text = "";
        Map.OneBased = sys == "c64";
        // The map is sized at 42 tracks on one side for C64, or 82 cylinders on two heads, which
        // is larger than the grid of the disk test.
        Map.Reset(sys == "c64" ? 42 : 82, sys == "c64" ? 1 : 2);
        MapSubtitle.Text = Loc.TrF($"{SystemName(sys)} · {what} (nur lesen, 5 Umdrehungen)");
        Prog.IsIndeterminate = false;
        Prog.Value = 0d;
        Log(Loc.TrF($"> {what}: {SystemName(sys)} · Laufwerk {drive} · {port} – die Diskette wird nur gelesen"), true, false);

        List<TrackReport> reps = null;
        string error = null;
        try
        {
            // The 5 passed here is the number of revolutions read per track, which the subtitle
            // also shows.
            reps = await Task.Run(() => TrackAnalysis.ReadAndAnalyze(port, drive, sys, forty, density, 5,
                (rep, c, h, pct) => Dispatcher.BeginInvoke(new Action(() => OnAnalysisProgress(rep, c, h, pct))),
                () => _cancelRequested));
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        _timer.Stop();
        SetBusy(false);

        if (reps == null || reps.Count == 0 || _cancelRequested)
        {
            SetDriveLed(_cancelRequested ? DriveLed.Off : DriveLed.Error);
            string message = _cancelRequested
                ? what + " abgebrochen."
                : what + " fehlgeschlagen: " + (error ?? Loc.Tr("keine Spuren gelesen"));
            StatusLine.Text = MapSummary.Text = message;
            Log(message, true, false);
            return null;
        }

        // The success path turns the LED off and plays the asterisk sound, which the failure path
        // does not.
        SetDriveLed(DriveLed.Off);
        if (_s.PlaySound)
            SystemSounds.Asterisk.Play();
        RefreshDeviceAsync();
        return reps;
    }

    /// <summary>
    /// Reads the inserted disk with ReadAnalysisAsync and compares it track by track with
    /// reference. Returns null if that read did not complete, and otherwise returns whether the
    /// copy is identical and the verdict text.
    /// </summary>
    private async Task<(bool, string)?> VerifyAgainstAsync(List<TrackReport> reference, string sys, string refName)
    {
        List<TrackReport> copy = await ReadAnalysisAsync(sys, Loc.Tr("Kopie prüfen"));
        if (copy == null)
            return null;

        List<TrackAnalysis.CompareRow> rows = TrackAnalysis.Compare(reference, copy);
        // Rows whose name starts with "Halbspur" are left off the map, but they stay in rows for
        // the verdict and the window.
        foreach (TrackAnalysis.CompareRow row in rows.Where(r => !r.Name.StartsWith("Halbspur")))
            Map.Apply(new TrackEvent(row.Cyl, row.Head, row.State, row.Text, -1, -1, 0));

        var (identical, verdict) = TrackAnalysis.Verdict(rows);
        MapSummary.Text = (identical ? Loc.Tr("Kopie geprüft: entspricht dem Original") : Loc.Tr("Kopie geprüft: Abweichungen"))
            + Loc.Tr(" – Details im Fenster „Kopie prüfen“");
        StatusLine.Text = verdict;
        Log(Loc.Tr("Kopie prüfen: ") + verdict, true, false);
        // Clearing the flag stops map clicks from showing the stored analysis details, because the
        // map now shows comparison states.
        _mapIsAnalysis = false;
        new CompareWindow(Loc.Tr("Kopie prüfen"),
            Loc.TrF($"Original: {refName} · Kopie: eingelegte Diskette in Laufwerk {CurrentDrive} · {SystemName(sys)}"), rows)
        { Owner = this }.Show();
        return (identical, verdict);
    }
}
