/*
 * Handlers for the main window's menus and tools, plus settings capture and the track-map legend.
 * Every drive tool goes through RunNativeToolAsync: it refuses to start while busy, marks the
 * window busy, and opens a Greaseweazle on the port on a worker thread. It then selects the drive,
 * runs the tool's delegate and releases the drive, and logs either the returned text or the error.
 * CaptureSettings copies UI state into _s and must run before _s.Save. BuildLegend creates one row
 * per track state in _legendRows. UpdateLegendCounts later fills those rows from Map.Count and
 * hides empty rows when the legend sits below the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RetroFluxer.Controls;
using RetroFluxer.Services;
using Microsoft.Win32;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    private void OpenImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.Tr("Abbild ansehen"),
            Filter = ViewerWindow.FileFilter,
            InitialDirectory = FolderBox.Text
        };
        if (dlg.ShowDialog(this) != true) return;
        string file = dlg.FileName;
        string ext = Path.GetExtension(file).ToLowerInvariant();
        string? fmt = Profiles.GuessFormat(file);
        // A recognised format decides the system. Otherwise only an .ipf file forces "amiga", and
        // only when the current system is neither amiga nor atari. For example, opening an .ipf
        // while on "c64" gives "amiga", while on "atari" it gives null and the system stays.
        string? sys = fmt != null ? Profiles.SystemOf(fmt)
            : ext == ".ipf" && _system is not ("amiga" or "atari") ? "amiga" : null;
        // The system is never switched during a running operation, but the file is shown either
        // way.
        if (sys != null && sys != _system && !_busy) SwitchSystem(sys);
        ShowContent(file);
    }

    /// <summary>Allgemeine Laufwerksaktion: Gerät öffnen, Aufgabe im Hintergrund erledigen,
    /// alles protokollieren – wie die Lese-/Schreibvorgänge auch.</summary>
    private async Task RunNativeToolAsync(string title, Func<Greaseweazle, string> action, bool driveOp = true)
    {
        // Only one operation runs at a time; a second click while busy does nothing.
        if (_busy) return;
        SetBusy(true);
        // Reset so that a cancel from an earlier operation does not stop this one; the cleaning
        // loop polls this flag.
        _cancelRequested = false;
        Prog.IsIndeterminate = true;
        StatusLine.Text = title + " …";
        Log("> RetroFluxer: " + title + " · Laufwerk " + CurrentDrive, true, false);
        if (driveOp) SetDriveLed(DriveLed.Active);
        bool ok = false;
        // Port and drive are read on the UI thread before Task.Run, so the worker uses the values
        // current at start.
        string port = FluxPort, drive = CurrentDrive;
        try
        {
            // An empty port goes through the same catch path as any device error, so it is logged
            // and the LED turns to Error.
            if (port == "") throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
            string result = await Task.Run(() =>
            {
                using var dev = new Greaseweazle(port);
                // Release sits in finally, so the drive is released even when the action throws,
                // before the using disposes the device.
                try { if (driveOp) dev.SelectDrive(drive); return action(dev); }
                finally { if (driveOp) dev.Release(); }
            });
            // Reached only when the worker finished without an exception; this decides between LED
            // Off and Error below.
            ok = true;
            Log(result, false, false);
            StatusLine.Text = title + ": " + result;
        }
        catch (Exception ex)
        {
            StatusLine.Text = title + Loc.Tr(" fehlgeschlagen: ") + ex.Message;
            Log(StatusLine.Text, true, true);
        }
        finally
        {
            // Busy state and the progress bar are always reset, whether the tool succeeded or
            // failed.
            Prog.IsIndeterminate = false;
            SetBusy(false);
            if (driveOp) SetDriveLed(ok ? DriveLed.Off : DriveLed.Error);
        }
    }

    /// <summary>Misst die Drehzahl an Spur 0 (3 Umdrehungen ausmitteln) und vergleicht mit
    /// dem Standard: 300 U/min bei 3,5"/5,25"-DD und 360 U/min bei Hochdichte.</summary>
    private async void Rpm_Click(object sender, RoutedEventArgs e)
    {
        // Written by the worker through the closure and read after the await; it stays 0 on
        // failure, which suppresses the message box.
        double rpm = 0;
        await RunNativeToolAsync(Loc.Tr("Drehzahl messen"), dev =>
        {
            dev.SeekTo(0, 0);
            var t = dev.ReadTrack(3);                          // drei Umdrehungen
            // One revolution of 0.2 s gives 60 / 0.2 = 300 rpm; 0.1667 s gives about 360 rpm.
            rpm = 60.0 / t.RevolutionSeconds;
            return Loc.TrF($"{rpm:0.00} U/min (Umdrehung {t.RevolutionSeconds * 1000:0.000} ms, Mittel über 3)");
        });
        if (rpm > 0)
        {
            // Both bands are exclusive: 298.4 gets the DD note, 360.5 the HD note, and 330 or
            // exactly 305 gets the deviation warning.
            string note = rpm is > 295 and < 305 ? Loc.Tr("passt für DD-Disketten (300 U/min).")
                : rpm is > 355 and < 365 ? Loc.Tr("360 U/min – typisch für 5,25\"-HD-Laufwerke.")
                : Loc.Tr("weicht vom Sollwert ab – Laufwerk prüfen.");
            MessageBox.Show(Loc.TrF($"Gemessene Drehzahl: {rpm:0.0} U/min\n\nDas {note}"),
                "Drehzahl", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>Reinigt die Köpfe mit einer angefeuchteten Reinigungsdiskette: der Spurarm
    /// fährt mehrfach im Zickzack über die gesamte Spurbreite.</summary>
    private async void Clean_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Loc.Tr("Bitte eine angefeuchtete Reinigungsdiskette einlegen.\n\nDer Kopf fährt dann dreimal im Zickzack über die Diskette. Starten?"),
                Loc.Tr("Laufwerk reinigen"), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
            return;
        // Read on the UI thread before the worker starts.
        int cyls = EraseCyls;
        await RunNativeToolAsync(Loc.Tr("Laufwerk reinigen"), dev =>
        {
            int pass = 0;
            // pass is declared outside the loop so the result can report how many passes ran.
            // Cancel is checked only between passes, so a started pass always completes.
            for (; pass < 3 && !_cancelRequested; pass++)
            {
                // Forward over the even cylinders, back over the others from cyls − 1. With 80
                // cylinders the head goes 0, 2, …, 78, then 79, 77, …, 1.
                for (int c = 0; c < cyls; c += 2) { dev.SeekTo(c, 0); Thread.Sleep(60); }
                for (int c = cyls - 1; c >= 0; c -= 2) { dev.SeekTo(c, 0); Thread.Sleep(60); }
            }
            // The head is parked on track 0 even after a cancelled run.
            dev.SeekTo(0, 0);
            return Loc.TrF($"fertig ({pass} von 3 Durchgängen)");
        });
    }

    private async void Seek0_Click(object sender, RoutedEventArgs e) =>
        await RunNativeToolAsync(Loc.Tr("Kopf auf Spur 0"), dev => { dev.SeekTo(0, 0); return Loc.Tr("Kopf steht auf Spur 0."); });

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        // driveOp false skips drive select, release and LED changes. The device state is refreshed
        // only after the reset has finished.
        await RunNativeToolAsync(Loc.Tr("Gerät zurücksetzen"), dev => { dev.PowerOnReset(); return Loc.Tr("zurückgesetzt."); }, driveOp: false);
        await RefreshDeviceAsync();
    }

    // ---- Gemeinsame Aktionen -------------------------------------------

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = Loc.Tr("Ordner für neue Abbilder"),
            InitialDirectory = FolderBox.Text
        };
        if (dlg.ShowDialog(this) == true) FolderBox.Text = dlg.FolderName;
    }

    private void CopyCmd_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard failures are swallowed, and the status text changes only on success.
            Clipboard.SetText(CmdPreview.Text);
            StatusLine.Text = Loc.Tr("Befehl kopiert.");
        }
        catch { }
    }

    private void CopyLog_Click(object sender, RoutedEventArgs e)
    {
        try { Clipboard.SetText(LogBox.Text); } catch { }
    }

    private void ClearLog_Click(object sender, RoutedEventArgs e) => LogBox.Clear();

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Ignored until the window is ready and while an operation runs.
        if (!_ready || _busy) return;
        // Captures first so the dialog and any save start from the current UI state.
        CaptureSettings();
        var win = new SettingsWindow(_s) { Owner = this };
        if (win.ShowDialog() != true) return;
        // After an import the window closes without saving _s, and only sets
        // _configurationImported.
        if (win.ConfigurationImported)
        {
            _configurationImported = true;
            Close();
            return;
        }
        if (!_s.Save()) ShowSaveError();
        ProfileList.Tag = null;            // Anzeige neu aufbauen lassen
        ImageTypeBox.Tag = null;
        UpdateAll();
        ApplyChristmas();
        _ = RefreshDeviceAsync();
    }

    /// <summary>Anwendungsversion – aus der Assemblyversion.</summary>
    public static string AppVersion =>
        typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    /// <summary>
    /// Appends " beta" when AboutWindow.Beta is set, e.g. "2.1.0 beta".
    /// </summary>
    public static string AppLabel => AppVersion + (AboutWindow.Beta ? " beta" : "");

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void OpenViewer_Click(object sender, RoutedEventArgs e)
    {
        // The viewer is shown only if a file was picked; otherwise it is closed unseen.
        var win = new ViewerWindow { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
        if (win.PickFile()) win.Show();
        else win.Close();
    }

    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow { Owner = this }.ShowDialog();

    private void Manual_Click(object sender, RoutedEventArgs e) =>
        HelpViewer.Show(this, "intro");

    /// <summary>Hilfethema zur aktuellen Ansicht.</summary>
    private string HelpTopic => VirusTabActive ? "tools" : Mode switch
    {
        "write" => "ref-write",
        "erase" => "ref-erase",
        _ => "ref-read"
    };

    /// <summary>Legende mit Farbflächen – Unbekannt zuerst, Reihenfolge spiegelt den Ablauf.</summary>
    private void BuildLegend()
    {
        // Both are cleared so a rebuild does not duplicate rows or keep stale references.
        Legend.Children.Clear();
        _legendRows.Clear();
        // This array fixes the display order of the legend rows.
        foreach (var state in new[] { TrackState.Unknown, TrackState.Good, TrackState.Retried,
                     TrackState.Bad, TrackState.Busy,
                     TrackState.Written, TrackState.Erased, TrackState.Raw, TrackState.Skipped,
                     TrackState.Custom, TrackState.Protected, TrackState.Unused })
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 16, 3), Width = 214 };
            var count = new TextBlock
            {
                FontSize = 11.5, FontWeight = FontWeights.SemiBold, MinWidth = 28,
                TextAlignment = TextAlignment.Right
            };
            count.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            // The count is docked right before the other children are added, so the label takes
            // the remaining width.
            DockPanel.SetDock(count, Dock.Right);
            row.Children.Add(count);
            row.Children.Add(new Border
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(3),
                Background = TrackMap.BrushFor(state), Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            var label = new TextBlock
            {
                Text = TrackMap.TextFor(state), FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "MutedInk");
            row.Children.Add(label);
            Legend.Children.Add(row);
            // Keeps label and count per state; UpdateLegendCounts reaches the row itself through
            // label.Parent.
            _legendRows[state] = (label, count);
        }
        UpdateLegendCounts();
    }

    private void MapDock_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // A width of 960 or more puts the legend beside the map; anything narrower puts it below.
        bool side = MapDock.ActualWidth >= 960;           // breit → seitliche Legende
        var dock = side ? Dock.Right : Dock.Bottom;
        // Returns early when the side is unchanged, so ordinary resizes do not relayout the
        // legend.
        if (DockPanel.GetDock(MapSide) == dock) return;
        DockPanel.SetDock(MapSide, dock);
        MapSide.Width = side ? 240 : double.NaN;
        MapSide.Margin = side ? new Thickness(18, 0, 0, 0) : new Thickness(0, 8, 0, 0);
        HoverText.MinHeight = side ? 48 : 16;  // seitlich mehrere Zeilen, unten eine
        // This flag decides in UpdateLegendCounts whether empty rows stay visible.
        _legendSide = side;
        UpdateLegendCounts();
    }

    private void UpdateLegendCounts()
    {
        // Nothing to update before BuildLegend has created the rows.
        if (_legendRows.Count == 0) return;
        var counts = Map.Count();
        foreach (var (state, (label, count)) in _legendRows)
        {
            // States missing from the counts give 0, shown as "–" and dimmed to 0.55.
            int n = counts.GetValueOrDefault(state);
            count.Text = n > 0 ? n.ToString() : "–";
            label.Opacity = count.Opacity = n > 0 ? 1 : 0.55;
            // Unter der Karte nur gezählte Zustände, seitlich alle.
            if (label.Parent is FrameworkElement row) row.Visibility = _legendSide || n > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A new array on each access, always in this fixed order.
    /// </summary>
    private Expander[] ToolGroups => new[] { ToolsDisk, ToolsDrive, ToolsImages, ToolsCollection };

    private void CaptureSettings()
    {
        _s.Port = CurrentPort;
        _s.LastSystem = _system;
        // In compact mode a collapsed log does not overwrite the saved choice; ShowLog true stays
        // true.
        if (!_compact || LogExpander.IsExpanded) _s.ShowLog = LogExpander.IsExpanded;
        // Stores the Name of each expanded group.
        _s.OpenToolGroups = ToolGroups.Where(g => g.IsExpanded).Select(g => g.Name).ToList();
        // Only the current system's entry is refreshed; other systems keep their stored values.
        _s.Systems[_system] = CaptureSystem();
        SaveWindowPlacement();
    }

    private void SaveSettings()
    {
        CaptureSettings();
        if (!_s.Save()) ShowSaveError();
    }

    private void ShowSaveError()
    {
        Log(Loc.Tr("Einstellungen nicht gespeichert: ") + _s.SaveError, true, true);
        // The log gets every failure, but the message box appears only once per window.
        if (_saveErrorShown) return;
        _saveErrorShown = true;
        MessageBox.Show(this, Loc.TrF($"Die Einstellungen konnten nicht gespeichert werden:\n\n{AppSettings.FilePath}\n\n{_s.SaveError}\n\n") +
            Loc.Tr("Der Programmordner ist nicht beschreibbar. Bei einer Installation über den RetroFluxer-Installer ist das ") +
            Loc.Tr("Schreibrecht für diese Datei eingerichtet – bitte RetroFluxer neu installieren oder den Ordner freigeben."),
            Loc.Tr("RetroFluxer – Einstellungen"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
