/*
 * Handles commands forwarded from the Explorer context menu, runs the startup sequence and keeps
 * the port list, the Greaseweazle device search and the system and drive selection in step with
 * the stored settings. InitAsync fills the lists and sets _ready before it applies the last system
 * and any startup command, then fills the ports and awaits the device search. The flags _ready,
 * _busy, _refreshing and _fillingPorts are shared by these methods and their event handlers, so
 * commands and selection changes are ignored or deferred while the window is not ready or is
 * working. The drive choice can be temporarily replaced by _copyDriveOverride or by the saved pair
 * in _d81Saved, and the drive sound follows LED and cylinder changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SharpCompress.Archives;
using SharpCompress.Common;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer
{
    public partial class MainWindow : Window, IDriveHost
    {
        /// <summary>Aus dem Kontextmenü gestarteter Befehl – die laufende Instanz schiebt ihn hier durch.</summary>
        public void HandleCommand(StartCommand cmd)
        {
            // The command can arrive on a non-UI thread, so it is re-run synchronously on the
            // dispatcher and this call returns without doing anything else.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => HandleCommand(cmd));
                return;
            }
            // The window comes to the front even when the command is then dropped because it is
            // null, the window is not ready yet, or a job is running.
            BringToFront();
            if (cmd == null || !_ready) return;
            if (_busy)
            {
                MessageBox.Show(this, Loc.Tr("RetroFluxer arbeitet gerade. Der Befehl aus dem Kontextmenü wurde nicht ausgeführt."),
                    "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A blank or whitespace path is treated as no path at all.
            var target = string.IsNullOrWhiteSpace(cmd.Path) ? null : cmd.Path;
            // An unknown action changes nothing in the switch, but UpdateAll still runs
            // afterwards.
            switch (cmd.Action)
            {
                case "write":
                    // A write command is only acted on if the path names an existing file; a
                    // folder or a missing path leaves the write tab untouched.
                    if (target != null && File.Exists(target))
                    {
                        TabWrite.IsChecked = true;
                        SelectWriteImage(WriteFileBox, target, false);
                        // The status line is set here only for files that WriteImageArchive does
                        // not support; for supported archives it is left unchanged here.
                        if (!WriteImageArchive.Supports(target))
                            StatusLine.Text = Loc.TrF($"Bereit: {Path.GetFileName(target)} auf Diskette schreiben – Laufwerk prüfen und „Schreiben“ drücken.");
                    }
                    break;
                case "read":
                {
                    // A folder path is used as it is, and a file path gives its folder, so
                    // C:\Disks\game.adf yields C:\Disks.
                    var folder = target == null
                        ? null
                        : Directory.Exists(target)
                            ? target
                            // Datei: Image in deren Ordner erstellen.
                            : Path.GetDirectoryName(target);
                    // The folder only becomes the target folder if it exists; the status text
                    // below still names it whenever it is not null.
                    if (folder != null && Directory.Exists(folder))
                    {
                        _contextFolder = folder;
                        FolderBox.Text = folder;
                    }
                    TabRead.IsChecked = true;
                    StatusLine.Text = Loc.TrF($"Bereit: Image erstellen{(folder != null ? " in " + folder : "")} – System und Format wählen, dann „Lesen“ drücken.");
                    break;
                }
                case "format":
                    // Format and erase both use the erase tab and differ only in which radio
                    // button is checked.
                    TabErase.IsChecked = true;
                    FormatRadio.IsChecked = true;
                    StatusLine.Text = Loc.Tr("Bereit: Diskette formatieren – Dateisystem und Namen prüfen, dann „Formatieren“ drücken.");
                    break;
                case "erase":
                    TabErase.IsChecked = true;
                    EraseOnlyRadio.IsChecked = true;
                    StatusLine.Text = Loc.Tr("Bereit: Diskette löschen – Laufwerk prüfen, dann „Löschen“ drücken.");
                    break;
            }
            // Runs after every command that reaches the switch, so the controls reflect the new
            // tab and selections.
            UpdateAll();
        }

        /// <summary>Hauptfenster in den Vordergrund holen – vor allem beim Eintreffen eines Kontextmenü-Befehls.</summary>
        private void BringToFront()
        {
            // A minimized window is restored first, because Show and Activate alone would leave it
            // minimized.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
            // Setting Topmost and clearing it again raises the window above others without leaving
            // it permanently on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>Füllt die Auswahllisten, stellt das zuletzt genutzte System ein und sucht das Gerät.</summary>
        private async Task InitAsync()
        {
            // The log starts expanded only if the setting asks for it and the window is not in
            // compact mode.
            LogExpander.IsExpanded = _s.ShowLog && !_compact;
            ModeToggle.IsChecked = _s.ExpertMode;
            // A note from loading the settings is logged together with the settings file path.
            if (_s.LoadNote != null) Log(_s.LoadNote + " → " + AppSettings.FilePath, true, false);
            if (_s.SaveError != null) ShowSaveError();
            FillFormatList("");
            // Every copy protection goes into the read list; all but "none" also go into the write
            // list, and entries whose support is only "erkannt" get a suffix.
            foreach (var c in CopyProtections.All)
            {
                ProtectionBox.Items.Add(new ComboBoxItem
                {
                    Content = Loc.TrText(c.Name) + (c.Support == "erkannt" ? Loc.Tr("  · nur Erkennung") : ""),
                    Tag = c.Id,
                    ToolTip = Loc.TrText(c.Description)
                });
                if (c.Id != "none") WriteProtectionBox.Items.Add(new ComboBoxItem
                {
                    Content = Loc.TrText(c.Name) + (c.Support == "erkannt" ? Loc.Tr("  · ohne Gewähr") : ""),
                    Tag = c.Id,
                    ToolTip = Loc.TrText(c.Description)
                });
            }
            // Reading starts with no protection selected, writing with "auto".
            SelectProtection(ProtectionBox, "none");
            SelectProtection(WriteProtectionBox, "auto");
            _da = AppSettings.ResolveDiskAnalyse();
            FillIpfFormats();

            // Only the five known system ids are accepted from the settings; anything else,
            // including null, falls back to "amiga".
            _system = _s.LastSystem is "amiga" or "c64" or "atari" or "apple2" or "other" ? _s.LastSystem : "amiga";
            // Must be true before HandleCommand below, which otherwise returns early; handlers
            // such as System_Checked and DensityBox_SelectionChanged also ignore changes until
            // then.
            _ready = true;
            ApplySystem(_s.GetSystem(_system), null);
            ApplyDiskdefs();
            // Kommandozeilen-Start (Verknüpfung/Kontextmenü) hat Vorrang vor dem Startdialog.
            if (App.StartupCommand != null) HandleCommand(App.StartupCommand);
            else if (_s.ShowSplash) new SplashWindow(_s, true, 0) { Owner = this }.Show();
            // Ports are filled after the system is applied and any startup command is handled.
            FillPorts();
            UpdateAll();
            ApplyChristmas();
            // The update check is started without being awaited, so it does not delay the device
            // search.
            AutoUpdateCheckAsync();
            // The device search comes last and is the only step awaited here.
            await RefreshDeviceAsync();
        }

        /// <summary>Füllt die Port-Auswahl neu und stellt den gespeicherten Port ein.</summary>
        private void FillPorts()
        {
            _fillingPorts = true;                       // kein Ports-Gewechsel- oder Laufwerksprüfungs-Start mehr in diesem Lauf
            // The flag is cleared in finally so a failure while filling cannot leave port changes
            // blocked.
            try { FillPortsCore(); } finally { _fillingPorts = false; }
        }

        // Baut die Port-Auswahl: vorhandene COM-Ports (numerisch sortiert) mit „Automatisch erkennen" voran
        // und – falls der gespeicherte Port gerade nicht existiert – seinem Namen als Eintrag,
        // damit die Auswahl nicht still auf Auto zurückfällt.
        private void FillPortsCore()
        {
            PortBox.Items.Clear();
            // Die Auswahl löst eine neue Laufwerksprüfung aus – darum wird erst
            // zum Schluss ausgewählt, wenn alle Einträge da sind.
            PortBox.Items.Add(new ComboBoxItem { Content = Loc.Tr("Automatisch erkennen"), Tag = "" });
            // Any failure reading the registry is swallowed, leaving only the automatic entry.
            try
            {
                // The SERIALCOMM key lists serial devices, and its values hold the COM port names.
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
                // Ports are ordered by the first number in their name, so COM3 comes before COM10;
                // a name without digits gets 999 and goes last.
                if (key != null)
                    foreach (var port in key.GetValueNames().Select(n => key.GetValue(n) as string)
                                 .Where(v => v != null)
                                 .OrderBy(v => int.TryParse(Regex.Match(v!, @"\d+").Value, out var i) ? i : 999))
                        PortBox.Items.Add(new ComboBoxItem { Content = port, Tag = port });
            }
            catch { /* Geräteliste nicht lesbar – nur Auto-Erkennung */ }
            // An empty stored port matches the automatic entry's empty Tag, so index 0 stays
            // selected; if several items match, the last one wins.
            var configured = _s.Port;
            PortBox.SelectedIndex = 0;
            foreach (ComboBoxItem item in PortBox.Items)
                if ((string?)item.Tag == configured) PortBox.SelectedItem = item;
            // A stored port that is not present is added as an extra entry and selected, e.g.
            // "COM7 (nicht vorhanden)" at the end of the list.
            if (configured != "" && PortBox.SelectedIndex == 0)
            {
                PortBox.Items.Add(new ComboBoxItem { Content = configured + Loc.Tr(" (nicht vorhanden)"), Tag = configured });
                PortBox.SelectedIndex = PortBox.Items.Count - 1;
            }
        }

        private async Task RefreshDeviceAsync()
        {
            // Returns at once while a job is running, a search is already in progress, or a copy
            // drive override is active.
            if (_busy || _refreshing || _copyDriveOverride is not null) return; // während Copy(User-Select) nicht per COM-Ports zappeln
            _refreshing = true;
            SetStatus(null, Loc.Tr("Suche Gerät …"), "");
            RefreshBtn.IsEnabled = false;
            try
            {
                // The port and drive choices are read here on the UI thread because the work below
                // runs on a worker thread and must not touch controls.
                string want = CurrentPort;
                // Collects the numbered drives 0–3 used by any system plus the current one,
                // without duplicates and sorted; A and B are always probed anyway.
                var configuredDrives = _s.Systems.Values.Select(s => s.Drive)
                    .Append(CurrentDrive)
                    .Where(d => d is "0" or "1" or "2" or "3")
                    .Distinct()
                    .OrderBy(d => d)
                    .ToArray();

                // All hardware access runs off the UI thread and returns the chosen port with
                // model, firmware and error, the list of adapters, and the probed drives.
                var ((schreibPort, model, fw, portError), portList, driveInfos) = await Task.Run(() =>
                {
                    // mehrere Adapter: alle ansehen, damit man zwischen ihnen auswählen kann
                    var list = new List<(string Port, string Model, string Fw)>();
                    // Each found port is opened briefly to read model and firmware; ports that
                    // fail to answer are left out of the list.
                    foreach (string p in Greaseweazle.FindPorts())
                        try { using var probe = new Greaseweazle(p); list.Add((p, probe.Model, $"{probe.FwMajor}.{probe.FwMinor}")); }
                        catch { /* nicht abfragbar → nicht aufführen */ }
                    // With automatic detection the first adapter is used; otherwise the one whose
                    // port matches the chosen one.
                    var detected = want == ""
                        ? list.FirstOrDefault()
                        : list.FirstOrDefault(x => SamePort(x.Port, want));
                    string? err = null;
                    // Manueller Port, den die automatische Suche nicht findet: direkt prüfen und in die Liste nehmen.
                    if (want != "" && detected.Port == null)
                        try
                        {
                            using var manual = new Greaseweazle(want);
                            detected = (want, manual.Model, $"{manual.FwMajor}.{manual.FwMinor}");
                            list.Add(detected);
                        }
                        catch (Exception ex) { err = ex.Message; }

                    var infos = new List<ProbedDrive>();
                    // Drives are only probed when at least two adapters are listed; the chosen
                    // adapter probes A, B and the configured drives, e.g. A, B and 0, the others
                    // only A and B.
                    if (list.Count >= 2)
                        foreach (var p in list)
                            try
                            {
                                using var gw = new Greaseweazle(p.Port);
                                // Laufwerke A/B prüfen, am gewählten Adapter auch die eingestellten Laufwerke 0–3.
                                IEnumerable<string> drives = SamePort(p.Port, detected.Port ?? "") ? new[] { "A", "B" }.Concat(configuredDrives) : new[] { "A", "B" };
                                foreach (string drive in drives)
                                {
                                    var pd = ProbeCopyDrive(gw, p.Port, drive);
                                    if (pd != null) infos.Add(pd);
                                }
                            }
                            catch { /* dieses Gerät nicht aufführen */ }
                    // Without a detected adapter the port falls back to the chosen one, and an
                    // empty model marks the device as not found.
                    return ((detected.Port ?? want, detected.Model ?? "", detected.Fw ?? "", err), list, infos);
                });

                // Back on the UI thread, the adapter list and probed drives replace the previous
                // results.
                _gwFound = portList.Select(x => new FluxDeviceInfo(x.Port, "", $"{x.Model} · {x.Port} · Firmware {x.Fw}")).ToList();
                _probedDrives = driveInfos;
                // The detected port is only updated when a model was found, and is set before
                // UpdateDevices runs.
                if (model != "") _detectedPort = schreibPort;
                UpdateDevices();
                if (model != "")
                {
                    _detectedPort = schreibPort;
                    _gwInfo = $"Greaseweazle {model} · {schreibPort} · Firmware {fw}";
                    SetStatus(true, "Greaseweazle " + model,
                        Loc.TrF($"{schreibPort} · Firmware {fw} · Treiber RetroFluxer"));
                }
                else
                    SetStatus(false, Loc.Tr("Nicht verbunden"), portError ?? Loc.Tr("Kein Greaseweazle gefunden."));
            }
            catch (Exception e)
            {
                SetStatus(false, "Fehler", e.Message);
            }
            finally
            {
                // Re-enabled in finally so the button and the _refreshing flag recover even after
                // an exception.
                RefreshBtn.IsEnabled = true;
                _refreshing = false;
            }
        }

        private void SetStatus(bool? ok, string title, string info)
        {
            // Each of null, true and false gets its own colour; null is what RefreshDeviceAsync
            // passes while searching.
            StatusDot.Fill = ok == null ? new SolidColorBrush(Color.FromRgb(0xf5, 0x9e, 0x0b))
                     : ok == true ? new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e))
                                  : new SolidColorBrush(Color.FromRgb(0xef, 0x44, 0x44));
            StatusText.Text = title;
            DeviceInfo.Text = info;
        }

        /// <summary>
        /// Yields the selected item's Tag; the automatic entry and no selection both give "".
        /// </summary>
        private string CurrentPort => (PortBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

        /// <summary>Wählt einen vorhandenen Port in der Auswahl aus und sucht das Gerät neu.</summary>
        private void SelectAreaPort(string port)
        {
            // Nothing happens for an empty port, an empty list, or a port that is already
            // selected.
            if (string.IsNullOrEmpty(port) || PortBox.Items.Count == 0 || SamePort(port, CurrentPort)) return;
            var item = PortBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => SamePort((string?)i.Tag, port));
            if (item == null) return;   // gespeicherter Port gerade nicht vorhanden
            // The flag stops the selection change from starting its own port change handling, and
            // the search is queued on the dispatcher to run after this handler.
            _fillingPorts = true;
            try { PortBox.SelectedItem = item; } finally { _fillingPorts = false; }
            Dispatcher.BeginInvoke(new Func<Task>(RefreshDeviceAsync));
        }

        /// <summary>
        /// Falls back to drive "A" when no drive button is checked, and the type below to "35" when
        /// nothing is selected.
        /// </summary>
        private string ConfiguredDrive => DriveButtons.Children.OfType<RadioButton>()
            .FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "A";
        private string ConfiguredDriveType => (DriveTypeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "35";
        /// <summary>
        /// A copy drive override takes precedence over the configured drive and type.
        /// </summary>
        private string CurrentDrive => _copyDriveOverride?.Drive ?? ConfiguredDrive;
        private string DriveType => _copyDriveOverride?.Type ?? ConfiguredDriveType;
        private string DensityMode => (DensityBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";

        private void DensityBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes during initialization are ignored.
            if (!_ready) return;
            UpdateAll();
        }

        /// <summary>
        /// The virus tab only counts while the Amiga system is selected.
        /// </summary>
        private bool VirusTabActive => _system == "amiga" && TabVirus.IsChecked == true;
        /// <summary>
        /// The write tab wins over the erase tab; with neither checked the mode is read.
        /// </summary>
        private string Mode => TabWrite.IsChecked == true ? "write" : TabErase.IsChecked == true ? "erase" : "read";

        private void System_Checked(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            // Any sender other than the four named buttons is taken as the Amiga button.
            var sys = sender == SysC64 ? "c64" : sender == SysAtari ? "atari" : sender == SysApple2 ? "apple2" : sender == SysOther ? "other" : "amiga";
            // Re-checking the current system does nothing.
            if (sys == _system) return;
            SwitchSystem(sys);
        }

        /// <summary>Merkt die Einstellungen des bisherigen Systems, wechselt das System und wendet dessen Einstellungen an.</summary>
        private void SwitchSystem(string sys, string? keepWriteFile = null)
        {
            // The current controls are saved into the old system's settings before the new
            // system's settings are applied.
            var snap = CaptureSystem();
            // When a write file is carried over, the old system keeps its own stored write file
            // instead of the one being passed on.
            if (keepWriteFile != null) snap.WriteFile = _s.GetSystem(_system).WriteFile;   // keine fremden Dateien mitschreiben
            _s.Systems[_system] = snap;
            _system = sys;
            ApplySystem(_s.GetSystem(sys), keepWriteFile);
        }

        /// <summary>Stellt das Laufwerk für 1581-, Atari- und 5,25-Zoll-Amiga-Disketten passend ein und merkt die normale Einstellung zum Zurückschalten.</summary>
        private void ApplyD81Drive()
        {
            // Three cases need a special drive: C64 with the 1581 format, any Atari 8-bit format,
            // and the Amiga 5.25-inch format.
            bool cbm = _system == "c64" && EffectiveFormat == "commodore.1581";
            bool a8 = _system == "atari" && EffectiveFormat.StartsWith("atari.");
            // Amiga-DD auf 5,25-Zoll-Laufwerk
            bool ad = _system == "amiga" && IsAmiga525(EffectiveFormat);
            bool want = cbm || a8 || ad;
            // The normal drive is saved only when entering a special case, so moving between two
            // special formats does not overwrite it.
            if (want && _d81Saved == null)
            {
                _d81Saved = (CurrentDrive, DriveType);
                // 1581 uses the Amiga drive as 3.5-inch; Amiga 5.25 uses the C64 drive if that is
                // a 525 type, else A, as 525_80; Atari uses the C64 drive with its 525 type or
                // 525_80.
                if (cbm) SetDrive(AmigaDrive, "35");
                else if (ad) { var sc = _s.GetSystem("c64"); SetDrive(sc.DriveType.StartsWith("525") ? sc.Drive : "A", "525_80"); }
                else { var sc = _s.GetSystem("c64"); SetDrive(sc.Drive, sc.DriveType.StartsWith("525") ? sc.DriveType : "525_80"); }
            }
            else if (!want && _d81Saved is { } s)
            {
                // Leaving all special cases restores the saved drive and type once and clears the
                // saved pair.
                _d81Saved = null;
                SetDrive(s.Drive, s.Type);
            }
        }

        /// <summary>Amiga-Format für 5,25-Zoll-Laufwerke.</summary>
        private static bool IsAmiga525(string f) => f == "amiga.amigados_525";
        /// <summary>
        /// Covers both the standard and the 5.25-inch Amiga DD format.
        /// </summary>
        private static bool IsAmigaDd(string f) => f is "amiga.amigados" or "amiga.amigados_525";

        /// <summary>Atari-8-Bit-Format gewählt.</summary>
        private bool IsAtari8 => _system == "atari" && EffectiveFormat.StartsWith("atari.");

        /// <summary>Umkehren gibt es nur bei „Sonstige“, nicht auf 3½-Zoll-Laufwerken und nicht beim Löschen.</summary>
        private bool ReverseAvailable => _system == "other" && DriveType != "35" && Mode != "erase";
        /// <summary>
        /// Each of these expert options counts only in expert mode, whatever its check box shows.
        /// </summary>
        private bool ReverseOn => Expert && ReverseAvailable && ReverseCheck.IsChecked == true;
        private bool HardSectorsOn => Expert && _system == "other" && HardSectorsCheck.IsChecked == true;
        /// <summary>Seitentausch gilt nur für zweiseitige Formate.</summary>
        private bool HswapOn => Expert && HswapCheck.IsChecked == true && ReadRangeDefault.Heads == 2;
        /// <summary>„TG43 ignorieren“ gibt es nur im Expertenmodus bei „Sonstige“.</summary>
        private bool Tg43On => Expert && _system == "other" && Tg43Check.IsChecked == true;
        private string AmigaDrive => _s.GetSystem("amiga").Drive;

        /// <summary>Laufwerksgeräusche nach den aktuellen Einstellungen.</summary>
        private void ApplyDriveSound()
        {
            _sound.Machine = _system;
            // The sound panel is shown only for systems other than "other" that have sounds; sound
            // is disabled and silenced otherwise.
            bool show = _system != "other" && _sound.Available(_system);
            DriveSoundPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            _sound.Enabled = show && DriveSoundCheck.IsChecked == true;
            // The slider value is divided by 100, so 75 gives a volume of 0.75.
            _sound.Volume = (float)(DriveSoundSlider.Value / 100.0);
            DriveSoundVolText.Text = $"{DriveSoundSlider.Value:0} %";
            if (!_sound.Enabled) _sound.Silence();
        }

        private void DriveSound_Changed(object sender, RoutedEventArgs e)
        {
            ApplyDriveSound();
            // One step sound plays as a sample when the sound is switched on, but not during
            // initialization or a running job.
            if (_ready && _sound.Enabled && !_busy) _sound.Step(20);  // Kostprobe: wenigstens einmal tacken
        }

        private void DriveSoundVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
            => ApplyDriveSound();

        private void DriveSoundVolume_Preview(object sender, MouseButtonEventArgs e)
        {
            // Probehören beim Verstellen der Lautstärke
            if (_sound.Enabled && !_busy) _sound.Step(20);
        }

        /// <summary>LED-Zustand des Laufwerksbilds; schaltet zugleich das Motorgeräusch.</summary>
        private void SetDriveLed(DriveLed led)
        {
            DriveImg.Led = led;
            // Resetting the remembered cylinder makes the next SoundTrack call always step, even
            // on the same cylinder as before.
            if (led == DriveLed.Active) { _soundCyl = -1; _sound.MotorOn(); }
            else _sound.MotorOff();
        }

        /// <summary>Spurschritt-Geräusch, sobald sich der Zylinder ändert.</summary>
        private void SoundTrack(int cyl)
        {
            // Repeated reports of the same cylinder make no sound.
            if (cyl == _soundCyl) return;
            _soundCyl = cyl;
            _sound.Step(cyl);
        }

        /// <summary>Laufwerksauswahl (Taste + Typ) setzen.</summary>
        private void SetDrive(string drive, string type)
        {
            // Only the button whose Tag equals the drive is checked; all others are unchecked.
            foreach (RadioButton r in DriveButtons.Children)
                r.IsChecked = (string?)r.Tag == drive;
            SelectByTag(DriveTypeBox, type, 0);
        }
    }
}
