/*
 * Handles the main window's menu and toolbar actions. A chosen image is opened for viewing, and
 * the system profile switches to match it. Greaseweazle tools run on a worker thread through
 * RunNativeToolAsync, which owns the busy flag, progress bar, status line and drive LED. The
 * settings dialog, clipboard helpers and the colour legend beside the track map are also handled
 * here. Settings are written in a fixed order: CaptureSettings copies window state into _s before
 * _s.Save persists it.
 */
using Microsoft.Win32;
using RetroFluxer.Controls;
using RetroFluxer.Services;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace RetroFluxer
{
    public partial class MainWindow : Window, IDriveHost
    {
        private void OpenImage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = Loc.Tr("Abbild ansehen"),
                Filter = ViewerWindow.FileFilter,
                InitialDirectory = FolderBox.Text,
            };
            if (dlg.ShowDialog(this) != true) return;

            string ext = Path.GetExtension(dlg.FileName).ToLowerInvariant();
            // A recognised format maps to its system. An .ipf file keeps the current system when
            // it is already amiga or atari, and otherwise selects amiga. Any other file gives
            // null, so no switch happens.
            string sys = Profiles.GuessFormat(dlg.FileName) is { } f ? Profiles.SystemOf(f)
                : ext == ".ipf" && (_system == "amiga" || _system == "atari") ? (string)null
                : ext == ".ipf" ? "amiga" : null;
            // The switch is skipped while an operation runs, so the file is then shown under the
            // current system.
            if (sys != null && sys != _system && !_busy) SwitchSystem(sys);

            ShowContent(dlg.FileName);
        }

        // --- Tools (native Greaseweazle) ------------------------------

        private async System.Threading.Tasks.Task RunNativeToolAsync(string title, System.Func<Greaseweazle, string> action, bool driveOp = true)
        {
            // Guards against reentry: a tool click while another operation is busy does nothing.
            if (_busy) return;
            SetBusy(true);
            Prog.IsIndeterminate = true;
            StatusLine.Text = title + " …";
            Log("> RetroFluxer: " + title + " · Laufwerk " + CurrentDrive, true, false);
            if (driveOp) SetDriveLed(DriveLed.Active);
            bool ok = false;
            // Port and drive are read here, before Task.Run, so the worker uses the values from
            // the moment of the click.
            string port = FluxPort, drive = CurrentDrive;
            try
            {
                // An empty port means no device was found. The throw lands in the catch below and
                // is reported like any other failure.
                if (port == "") throw new System.InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
                // Opening the device, selecting the drive and running the action all happen off
                // the UI thread. The drive is released even if the action throws, and the device
                // is disposed when the lambda ends.
                string result = await System.Threading.Tasks.Task.Run(() =>
                {
                    using var dev = new Greaseweazle(port);
                    try
                    {
                        if (driveOp) dev.SelectDrive(drive);
                        return action(dev);
                    }
                    finally { if (driveOp) dev.Release(); }
                });
                // ok becomes true only when the action returns without throwing. The finally block
                // uses it to pick the Ready or Error LED.
                ok = true;
                Log(result, false, false);
                StatusLine.Text = title + ": " + result;
            }
            catch (System.Exception ex) { StatusLine.Text = title + Loc.Tr(" fehlgeschlagen: ") + ex.Message; Log(StatusLine.Text, true, true); }
            finally
            {
                // Runs on every path, including the empty-port throw, so the progress bar and busy
                // state are always restored.
                Prog.IsIndeterminate = false;
                SetBusy(false);
                if (driveOp) SetDriveLed(ok ? DriveLed.Ready : DriveLed.Error);
            }
        }

        private async void Rpm_Click(object sender, RoutedEventArgs e)
        {
            // The lambda writes rpm on the worker thread. It stays 0 if the tool failed or was
            // skipped because of busy, and that suppresses the message box.
            double rpm = 0;
            await RunNativeToolAsync(Loc.Tr("Drehzahl messen"), dev =>
            {
                dev.SeekTo(0, 0);
                var track = dev.ReadTrack(3); // three revolutions, for a stable average
                // Seconds per revolution are turned into revolutions per minute: 0.2 s gives 60 /
                // 0.2 = 300.
                rpm = 60 / track.RevolutionSeconds;
                return Loc.TrF($"{rpm:0.00} U/min (Umdrehung {(track.RevolutionSeconds * 1000):0.000} ms, Mittel über 3)");
            });
            if (rpm > 0)
            {
                // Both bands are exclusive. For example, 299.8 gets the 300 rpm hint, while 330
                // falls through to the "check the drive" hint.
                string hint = rpm > 295 && rpm < 305 ? Loc.Tr("passt für DD-Disketten (300 U/min).")
                           : rpm > 355 && rpm < 365 ? Loc.Tr("360 U/min – typisch für 5,25\"-HD-Laufwerke.")
                           : Loc.Tr("weicht vom Sollwert ab – Laufwerk prüfen.");
                MessageBox.Show(Loc.TrF($"Gemessene Drehzahl: {rpm:0.0} U/min\n\nDas {hint}"), "Drehzahl", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void Clean_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(Loc.Tr("Bitte eine angefeuchtete Reinigungsdiskette einlegen.\n\nDer Kopf fährt dann dreimal im Zickzack über die Diskette. Starten?"),
                Loc.Tr("Laufwerk reinigen"), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
            // EraseCyls is read on the UI thread before the worker starts.
            int cyls = EraseCyls;
            await RunNativeToolAsync(Loc.Tr("Laufwerk reinigen"), dev =>
            {
                // _cancelRequested is only checked between passes, so a pass that has started
                // always finishes.
                for (int pass = 0; pass < 3 && !_cancelRequested; pass++)
                {
                    // Each pass visits every second cylinder going up, then the others coming
                    // down, with 60 ms per seek. With cyls = 80 that is 0, 2, …, 78 and then 79,
                    // 77, …, 1.
                    for (int c = 0; c < cyls; c += 2) { dev.SeekTo(c, 0); Thread.Sleep(60); }
                    for (int c = cyls - 1; c >= 0; c -= 2) { dev.SeekTo(c, 0); Thread.Sleep(60); }
                }
                // The head is parked on cylinder 0 after the passes, including when they were
                // cancelled.
                dev.SeekTo(0, 0);
                return Loc.Tr("fertig (3 Durchgänge)");
            });
        }

        private async void Seek0_Click(object sender, RoutedEventArgs e) =>
            await RunNativeToolAsync(Loc.Tr("Kopf auf Spur 0"), dev => { dev.SeekTo(0, 0); return Loc.Tr("Kopf steht auf Spur 0."); });

        private async void Reset_Click(object sender, RoutedEventArgs e)
        {
            // driveOp is false here, so no drive is selected or released and the LED is left
            // unchanged. The device state is reloaded only after the reset has completed.
            await RunNativeToolAsync(Loc.Tr("Gerät zurücksetzen"), dev => { dev.PowerOnReset(); return Loc.Tr("zurückgesetzt."); }, driveOp: false);
            await RefreshDeviceAsync();
        }

        // ------------------------------------------------------------ folder

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog
            {
                Title = Loc.Tr("Ordner für neue Abbilder"),
                InitialDirectory = FolderBox.Text,
            };
            // FolderBox changes only when the dialog is confirmed.
            if (dlg.ShowDialog(this) == true) FolderBox.Text = dlg.FolderName;
        }

        // ----------------------------------------------------- copy helpers

        private void CopyCmd_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard errors are swallowed. The status message appears only when SetText
            // succeeded, because a throw skips it.
            try { Clipboard.SetText(CmdPreview.Text); StatusLine.Text = Loc.Tr("Befehl kopiert."); } catch { }
        }

        private void CopyLog_Click(object sender, RoutedEventArgs e)
        {
            try { Clipboard.SetText(LogBox.Text); } catch { }
        }

        private void ClearLog_Click(object sender, RoutedEventArgs e) => LogBox.Clear();

        // -------------------------------------------------------- settings

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Settings can only be opened once the window is ready and while no operation runs.
            if (!_ready || _busy) return;
            // Current window state goes into _s first, so the dialog edits the latest values.
            CaptureSettings();
            var win = new SettingsWindow(_s) { Owner = this };
            if (win.ShowDialog() == true)
            {
                // After an import the window closes straight away without saving _s here.
                // _configurationImported records that this happened.
                if (win.ConfigurationImported)
                {
                    _configurationImported = true;
                    Close();
                    return;
                }
                if (!_s.Save()) ShowSaveError();
                ProfileList.Tag = ImageTypeBox.Tag = null;
                UpdateAll();
                ApplyChristmas();
                // The device refresh starts without being awaited, so the dialog flow returns
                // immediately.
                _ = RefreshDeviceAsync();
            }
        }

        /// <summary>Versionstext aus den Assembly-Metadaten.</summary>
        public static string AppVersion => typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

        private void Exit_Click(object sender, RoutedEventArgs e) => Close();

        private void OpenViewer_Click(object sender, RoutedEventArgs e)
        {
            // The viewer stays open as a non-modal window only when a file was picked; otherwise
            // it is closed at once.
            var win = new ViewerWindow { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this };
            if (win.PickFile()) win.Show();
            else win.Close();
        }

        private void About_Click(object sender, RoutedEventArgs e) =>
            new AboutWindow { Owner = this }.ShowDialog();

        private void Manual_Click(object sender, RoutedEventArgs e) =>
            HelpViewer.Show(this, "intro");

        /// <summary>Handbuch-Abschnitt zum aktuellen Eingabefenster.</summary>
        string HelpTopic => VirusTabActive ? "tools" : Mode switch

        {

            "write" => "ref-write",

            "erase" => "ref-erase",

            _ => "ref-read",

        };

        // ----------------------------------------------- map + legend

        /// <summary>Farbleiste – einmal gebaut, danach werden nur noch die Zahlen getauscht.</summary>
        private void BuildLegend()
        {
            // Clearing both collections makes a rebuild repeatable. _legendRows maps each of the
            // twelve states to its label and count for later updates.
            Legend.Children.Clear();
            _legendRows.Clear();
            foreach (var state in new[] { TrackState.Unknown, TrackState.Good, TrackState.Retried, TrackState.Bad,
                                          TrackState.Busy, TrackState.Written, TrackState.Erased, TrackState.Raw,
                                          TrackState.Skipped, TrackState.Custom, TrackState.Protected, TrackState.Unused })
            {
                // The count is added first and docked right, so it takes the right edge. The
                // swatch and label then fill the remaining space.
                var cell = new DockPanel { Margin = new Thickness(0, 0, 16, 3), Width = 214 };
                var count = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, MinWidth = 28,
                                            TextAlignment = TextAlignment.Right };
                // A resource reference rather than a fixed brush, so the colour follows changes to
                // the "Ink" resource.
                count.SetResourceReference(ForegroundProperty, "Ink");
                DockPanel.SetDock(count, Dock.Right);
                cell.Children.Add(count);
                cell.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(3),
                    Background = TrackMap.BrushFor(state), Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center });
                var label = new TextBlock { Text = TrackMap.TextFor(state), FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
                label.SetResourceReference(ForegroundProperty, "MutedInk");
                cell.Children.Add(label);
                Legend.Children.Add(cell);
                _legendRows[state] = (label, count);
            }
            // Fills in the initial numbers from the current map.
            UpdateLegendCounts();
        }

        /// <summary>Bei breitem Fenster rechts neben der Karte, sonst darunter – die Liste sagt dem Benutzer,
        /// was die Farben bedeuten.</summary>
        private void MapDock_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Windows 960 pixels wide or more put the legend on the right; narrower ones put it at
            // the bottom.
            bool side = MapDock.ActualWidth >= 960;
            var dock = side ? Dock.Right : Dock.Bottom;
            // Returns early when the placement is unchanged, so ordinary resizes do not reapply
            // the layout.
            if (DockPanel.GetDock(MapSide) == dock) return;
            DockPanel.SetDock(MapSide, dock);
            // NaN lets the width size automatically when the legend sits under the map.
            MapSide.Width = side ? 240 : double.NaN;
            MapSide.Margin = side ? new Thickness(18, 0, 0, 0) : new Thickness(0, 8, 0, 0);
            HoverText.MinHeight = side ? 48 : 16;
            _legendSide = side;
            UpdateLegendCounts();
        }

        private void UpdateLegendCounts()
        {
            // Does nothing until BuildLegend has run.
            if (_legendRows.Count == 0) return;
            var counts = Map.Count();
            foreach (var (state, (label, count)) in _legendRows)
            {
                int n = counts.GetValueOrDefault(state);
                count.Text = n > 0 ? n.ToString() : "–";
                // States with a count of zero show "–" and are dimmed to 0.55. In the bottom
                // placement they are collapsed entirely, while the side placement keeps all rows
                // visible.
                label.Opacity = count.Opacity = n > 0 ? 1 : 0.55;
                if (label.Parent is FrameworkElement cell)
                    cell.Visibility = _legendSide || n > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // -------------------------------------------------------- settings

        private void CaptureSettings()
        {
            _s.Port = CurrentPort;
            _s.LastSystem = _system;
            // In compact mode a collapsed log does not overwrite the stored preference, but an
            // expanded one is always saved.
            if (!_compact || LogExpander.IsExpanded) _s.ShowLog = LogExpander.IsExpanded;
            // Per-system values are stored under the current system key, replacing that entry.
            _s.Systems[_system] = CaptureSystem();
            SaveWindowPlacement();
        }

        private void SaveSettings()
        {
            CaptureSettings();
            if (!_s.Save()) ShowSaveError();
        }

        /// <summary>Meldet einen fehlgeschlagenen Speichervorgang jedes Mal im Protokoll;
        /// das Meldungsfenster erscheint nur beim ersten Mal.</summary>
        private void ShowSaveError()
        {
            // Every failed save is logged, each time it happens.
            Log(Loc.Tr("Einstellungen nicht gespeichert: ") + _s.SaveError, true, true);
            // _saveErrorShown limits the message box to the first failure while this window is
            // open.
            if (_saveErrorShown) return;
            _saveErrorShown = true;
            MessageBox.Show(this, Loc.TrF($"Die Einstellungen konnten nicht gespeichert werden:\n\n{AppSettings.FilePath}\n\n{_s.SaveError}\n\n") +
                Loc.Tr("Der Programmordner ist nicht beschreibbar. Bei einer Installation über den RetroFluxer-Installer ist das ") +
                Loc.Tr("Schreibrecht für diese Datei eingerichtet – bitte RetroFluxer neu installieren oder den Ordner freigeben."),
                Loc.Tr("RetroFluxer – Einstellungen"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
