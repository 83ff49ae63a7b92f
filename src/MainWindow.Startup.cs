/*
 * Startup and layout for the main window. The constructor sets the language and wires live
 * re-translation, track-map, timer, theme, close and drag-and-drop events, then fits and restores
 * the window geometry. InitAsync runs once the window has loaded: it fills the lists from the
 * saved settings, sets _ready, applies the saved system, handles a startup command or shows the
 * splash, fills the serial ports and finally searches for Greaseweazle devices on a worker thread.
 * Switching systems first stores the current UI state under the old system's key in the settings,
 * then applies the stored state of the new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    /// <summary>
    /// Compares ordinal and ignores case, so two strings that differ only in letter case count as
    /// one entry.
    /// </summary>
    private readonly HashSet<string> _seriesAccepted = new(StringComparer.OrdinalIgnoreCase);

    private string _copyTargetTag = "";
    private string _copySourceTag = "";
    private List<ProbedDrive> _probedDrives = new();
    private List<FluxDeviceInfo> _devices = new();
    private List<FluxDeviceInfo> _gwFound = new();
    private string _gwInfo = "";
    private readonly AppSettings _s = AppSettings.Load();
    /// <summary>
    /// Ticks once per second; the Tick handler wired in the constructor shows the time since
    /// _jobStart.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly StringBuilder _jobLog = new();
    private string _system = "amiga";
    private string _format = "amiga.amigados";
    private readonly DriveSound _sound = new();
    private int _soundCyl = -1;
    /// <summary>
    /// Stays as two empty strings until InitAsync fills it from AppSettings.ResolveDiskAnalyse.
    /// </summary>
    private (string Exe, string Db) _da = ("", "");
    private string _detectedPort = "";
    private double _fluxPctScale = 1;
    private string _lastWriteFolder = "";
    private string _analysisSystem = "amiga";
    private string _analysisTitle = "";
    private string _analysisSub = "";
    private readonly Dictionary<TrackState, (TextBlock, TextBlock)> _legendRows = new();
    private bool _legendSide = true;

    public MainWindow()
    {
        // The language is set before InitializeComponent and before any Loc.Tr call in the
        // constructor.
        Loc.SetLanguage(_s.Language);
        InitializeComponent();
        HelpViewer.Register(this, () => HelpTopic);
        // FitToWorkArea centres a clamped size first; RestoreWindowPlacement then replaces it with
        // the saved bounds only when they pass its checks.
        FitToWorkArea();
        RestoreWindowPlacement();
        VersionText.Text = $"Version {AppLabel}";
        Title = Loc.TrF($"RetroFluxer v{AppLabel} - Disketten bitgenau sichern");
        // every translated string follows the active language live
        Loc.Changed += () => Dispatcher.Invoke(() =>
        {
            Title = Loc.TrF($"RetroFluxer v{AppLabel} - Disketten bitgenau sichern");
            BuildLegend();
            // refresh the state-dependent texts now so the UI stays consistent
            try { UpdateAll(); } catch { }
        });
        // A null hover text means no track is under the mouse, so the default hint is shown again.
        Map.HoverText += t => HoverText.Text = t ?? Loc.Tr("Maus über eine Spur halten – hier stehen die Einzelheiten.");
        Map.Changed += UpdateLegendCounts;
        Map.TrackClicked += Map_TrackClicked;
        // The m\:ss format turns an elapsed time of 75 seconds into "1:15".
        _timer.Tick += (_, _) => ElapsedText.Text = (DateTime.Now - _jobStart).ToString(@"m\:ss");

        Theme.Apply(_s.DarkMode);
        ThemeToggle.IsChecked = _s.DarkMode;

        BuildLegend();

        // InitAsync waits for Loaded so that every named control and the settings-driven lists
        // exist before they are filled.
        Loaded += async (_, _) => await InitAsync();
        Closing += (_, e) =>
        {
            // During a job the user must confirm with Yes; any other answer cancels the close and
            // nothing below runs.
            if (_busy && MessageBox.Show(Loc.Tr("Ein Vorgang läuft noch. Abbrechen und beenden?"),
                    "RetroFluxer", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            { e.Cancel = true; return; }
            // Einen laufenden Vorgang abbrechen, bevor das Fenster aufräumt.
            _cancelRequested = true;
            _sound.Dispose();
            // Settings are written on close only when no configuration was imported during this
            // session.
            if (!_configurationImported)
                SaveSettings();
        };
        // Runs after Closing has let the window go, so the x-ray window and the extracted archive
        // images are cleaned up only on a real close.
        Closed += (_, _) =>
        {
            _xrayWin?.Close();
            CleanArchiveImages();
        };
        // Dateien per Drag & Drop aufs Fenster ziehen
        AllowDrop = true;
        Drop += Window_Drop;
        // Only file drops show the copy cursor; anything else is refused before it reaches
        // Window_Drop.
        DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
    }

    /// <summary>
    /// Clamps the window to the work area and centres it. Example: a work area of 1366×728 with
    /// Height 900 gives Height 728 and Top equal to the work area's top.
    /// </summary>
    private void FitToWorkArea()
    {
        var wa = SystemParameters.WorkArea;
        // The minimums are lowered first, because WPF lays a window out at MinWidth/MinHeight even
        // when Width/Height are smaller.
        MinWidth = Math.Min(MinWidth, wa.Width);
        MinHeight = Math.Min(MinHeight, wa.Height);
        Width = Math.Min(Width, wa.Width);
        Height = Math.Min(Height, wa.Height);
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = wa.Left + (wa.Width - Width) / 2;
        Top = wa.Top + (wa.Height - Height) / 2;
        // The compact flag is used later in InitAsync to keep the log collapsed on short screens.
        _compact = wa.Height < 860;
    }

    /// <summary>
    /// Saved bounds count only with four values, a width of at least 200 and a height of at least
    /// 150; otherwise the window opens maximized.
    /// </summary>
    private void RestoreWindowPlacement()
    {
        double[] bounds = _s.WindowBounds;
        if (bounds != null && bounds.Length == 4 && bounds[2] >= 200 && bounds[3] >= 150)
        {
            Rect screen = new(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            // At least a strip of the title bar must stay visible for dragging.
            Rect titleBar = new(bounds[0] + 40, bounds[1], Math.Max(100, bounds[2] - 80), 30);
            // The test strip starts 40 px inside the left edge, is 30 px high and at least 100 px
            // wide. Example: bounds starting at x = -3000 on a desktop whose virtual screen begins
            // at 0 fail the test, so the centred size from FitToWorkArea stays.
            if (screen.Contains(titleBar.TopLeft) && screen.IntersectsWith(titleBar))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                // Math.Max is applied last, so the minimum size wins over a screen smaller than
                // the minimum.
                Width = Math.Max(MinWidth, Math.Min(bounds[2], screen.Width));
                Height = Math.Max(MinHeight, Math.Min(bounds[3], screen.Height));
                Left = bounds[0];
                Top = bounds[1];
            }
            // The maximized flag is applied even when the saved position was rejected, so the
            // window then maximizes from the centred placement.
            if (_s.WindowMaximized) WindowState = WindowState.Maximized;
        }
        else
        {
            WindowState = WindowState.Maximized;
        }
    }

    private void SaveWindowPlacement()
    {
        // In the normal state the live position and actual size are taken; when maximized or
        // minimized, RestoreBounds supplies the normal-state rectangle instead.
        Rect rect = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        // WPF can briefly report empty bounds when an app window is minimized.
        if (rect.IsEmpty || rect.Width < 200 || rect.Height < 150) return;
        // Stored rounded to whole units; WindowMaximized is updated on the same path, so it
        // changes only when the bounds are saved too.
        _s.WindowBounds = new[] { Math.Round(rect.Left), Math.Round(rect.Top),
                                  Math.Round(rect.Width), Math.Round(rect.Height) };
        _s.WindowMaximized = WindowState == WindowState.Maximized;
    }

    /// <summary>Kontextmenü-Befehl des Explorers annehmen.</summary>
    public void HandleCommand(StartCommand? cmd)
    {
        // A command may arrive on another thread; Invoke reruns the method on the UI thread and
        // blocks the caller until it finishes.
        if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => HandleCommand(cmd)); return; }
        BringToFront();
        // Before InitAsync sets _ready a command is dropped here, since InitAsync replays
        // App.StartupCommand itself; the window is still brought to the front.
        if (cmd == null || !_ready) return;
        if (_busy)
        {
            MessageBox.Show(this, Loc.Tr("RetroFluxer arbeitet gerade. Der Befehl aus dem Kontextmenü wurde nicht ausgeführt."),
                "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // An empty or whitespace-only path is treated as no path.
        string? path = string.IsNullOrWhiteSpace(cmd.Path) ? null : cmd.Path;
        switch (cmd.Action)
        {
            case "write":
                // A write command acts only on an existing file; otherwise nothing is selected and
                // only UpdateAll runs.
                if (path != null && File.Exists(path))
                {
                    TabWrite.IsChecked = true;
                    SelectWriteImage(WriteFileBox, path);
                    if (!WriteImageArchive.Supports(path))
                        StatusLine.Text = Loc.TrF($"Bereit: {Path.GetFileName(path)} auf Diskette schreiben – Laufwerk prüfen und „Schreiben“ drücken.");
                }
                break;
            case "read":
                // A directory path is used as is and a file path yields its parent. Example:
                // C:\Disks\game.adf gives C:\Disks; the folder is taken over only if it exists.
                string? folder = path == null ? null : (Directory.Exists(path) ? path : Path.GetDirectoryName(path));
                if (folder != null && Directory.Exists(folder)) { _contextFolder = folder; FolderBox.Text = folder; }
                TabRead.IsChecked = true;
                StatusLine.Text = Loc.TrF($"Bereit: Image erstellen{(folder != null ? " in " + folder : "")} – System und Format wählen, dann „Lesen“ drücken.");
                break;
            case "format":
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
        // Also runs for an unknown action, which changes no tab.
        UpdateAll();
    }

    private void BringToFront()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // Setting Topmost on and straight off again raises the window above the others without
        // pinning it there.
        Topmost = true; Topmost = false;
        Focus();
    }

    private async Task InitAsync()
    {
        // The log starts expanded only if it was shown last time and the screen is not compact.
        LogExpander.IsExpanded = _s.ShowLog && !_compact;
        // Werkzeug-Gruppen so aufklappen, wie sie zuletzt offen waren.
        foreach (var g in ToolGroups)
        {
            g.IsExpanded = _s.OpenToolGroups?.Contains(g.Name) == true;
            // Deferred to Loaded priority so the group is scrolled into view after its expanded
            // content has been laid out.
            g.Expanded += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                new Action(() => g.BringIntoView()));
        }

        // Der Experten-Schalter startet im zuletzt verwendeten Zustand.
        ModeToggle.IsChecked = _s.ExpertMode;

        // Kopie prüfen
        CopyVerifyCheck.IsChecked = _s.CopyVerify;

        if (_s.LoadNote != null) Log($"{_s.LoadNote} → {AppSettings.FilePath}", meta: true);
        if (_s.SaveError != null) ShowSaveError();

        FillFormatList("");
        // Kopierschutz-Verfahren
        foreach (var p in CopyProtections.All)
        {
            ProtectionBox.Items.Add(new ComboBoxItem
            {
                Content = Loc.TrText(p.Name) + (p.Support == "erkannt" ? Loc.Tr("  · nur Erkennung") : ""),
                Tag = p.Id,
                ToolTip = Loc.TrText(p.Description)
            });
            if (p.Id != "none")
                WriteProtectionBox.Items.Add(new ComboBoxItem
                {
                    Content = Loc.TrText(p.Name) + (p.Support == "erkannt" ? Loc.Tr("  · ohne Gewähr") : ""),
                    Tag = p.Id,
                    ToolTip = Loc.TrText(p.Description)
                });
        }
        SelectProtection(ProtectionBox, "none");
        SelectProtection(WriteProtectionBox, "auto");

        _da = AppSettings.ResolveDiskAnalyse();

        FillIpfFormats();
        // An unknown stored system falls back to amiga. _system is set before ApplySystem, so if
        // that checks the matching system radio, System_Checked sees the same system and returns.
        _system = _s.LastSystem is "amiga" or "c64" or "atari" or "apple2" or "other" ? _s.LastSystem : "amiga";
        // From here on the _ready guards in the selection handlers let events through.
        _ready = true;

        ApplySystem(_s.GetSystem(_system));
        ApplyDiskdefs();

        // A startup command takes precedence; the splash opens only when none was passed.
        if (App.StartupCommand != null)
            HandleCommand(App.StartupCommand);
        else if (_s.ShowSplash)
            new SplashWindow(_s, true) { Owner = this }.Show();

        FillPorts();
        UpdateAll();
        ApplyChristmas();
        AutoUpdateCheckAsync();
        // The device search comes last and is awaited, so the window is already usable while it
        // runs.
        await RefreshDeviceAsync();
    }

    private void FillPorts()
    {
        _fillingPorts = true;
        // The flag is reset in finally, so a failure while filling cannot leave it set.
        try { FillPortsCore(); } finally { _fillingPorts = false; }
    }

    private void FillPortsCore()
    {
        PortBox.Items.Clear();
        PortBox.Items.Add(new ComboBoxItem { Content = Loc.Tr("Automatisch erkennen"), Tag = "" });
        try
        {
            // SERIALCOMM lists the present serial ports as value data; registry errors are
            // ignored, leaving only the automatic entry.
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
            if (key != null)
                foreach (var port in key.GetValueNames()
                             .Select(n => key.GetValue(n) as string)
                             .Where(v => v != null)
                             .OrderBy(v => int.TryParse(System.Text.RegularExpressions.Regex.Match(v!, @"\d+").Value, out var k) ? k : 999))
                    PortBox.Items.Add(new ComboBoxItem { Content = port!, Tag = port });
        }
        catch { }
        string wanted = _s.Port;
        // Item 0 carries the empty tag that means automatic detection.
        PortBox.SelectedIndex = 0;
        foreach (ComboBoxItem it in PortBox.Items)
            if ((string?)it.Tag == wanted) PortBox.SelectedItem = it;
        // A saved port that is no longer present is added with a marker and selected, so the
        // setting is kept.
        if (wanted != "" && PortBox.SelectedIndex == 0)
        {
            PortBox.Items.Add(new ComboBoxItem { Content = wanted + Loc.Tr(" (nicht vorhanden)"), Tag = wanted });
            PortBox.SelectedIndex = PortBox.Items.Count - 1;
        }
    }

    /// <summary>Findet alle Greaseweazle und zeigt sie.</summary>
    private async Task RefreshDeviceAsync()
    {
        // Skipped while a job runs, while another search is in progress, or while a copy overrides
        // the drive.
        if (_busy || _refreshing || _copyDriveOverride.HasValue) return;
        _refreshing = true;
        SetStatus(null, Loc.Tr("Suche Gerät …"), "");
        RefreshBtn.IsEnabled = false;
        try
        {
            string want = CurrentPort;
            // Collects the numeric drive numbers 0 to 3 from every system's settings plus the
            // current drive, deduplicated and sorted.
            string[] configuredDrives = _s.Systems.Values
                .Select(s => s.Drive)
                .Append(CurrentDrive)
                .Where(d => d is "0" or "1" or "2" or "3")
                .Distinct(StringComparer.Ordinal)
                .OrderBy(d => d, StringComparer.Ordinal)
                .ToArray();
            var (found, all, extraDrives) = await Task.Run(() =>
            {
                List<(string Port, string Model, string Fw)> infos = new();
                foreach (string p in Greaseweazle.FindPorts())
                {
                    // Each port is opened once to read model and firmware; ports that fail to open
                    // are skipped.
                    try { using var s = new Greaseweazle(p); infos.Add((p, s.Model, $"{s.FwMajor}.{s.FwMinor}")); }
                    catch { }
                }
                // With no wanted port the first device wins; if nothing matches, f is the default
                // tuple whose strings are null.
                var f = want == "" ? infos.FirstOrDefault() : infos.FirstOrDefault(x => SamePort(x.Port, want));
                string? err = null;
                // A wanted port the scan did not find is opened directly, and its error message is
                // kept for the status line.
                if (want != "" && f.Port == null)
                    try { using var s = new Greaseweazle(want); f = (want, s.Model, $"{s.FwMajor}.{s.FwMinor}"); infos.Add(f); }
                    catch (Exception ex) { err = ex.Message; }
                var drives = new List<ProbedDrive>();
                // Drives are probed only with two or more devices: A and B on each, plus the
                // configured numeric drives on the selected one; null probes and failing devices
                // are skipped.
                if (infos.Count >= 2)
                    foreach (var info in infos)
                        try
                        {
                            using var s = new Greaseweazle(info.Port);
                            IEnumerable<string> drivesToProbe = SamePort(info.Port, f.Port ?? "")
                                ? new[] { "A", "B" }.Concat(configuredDrives)
                                : new[] { "A", "B" };
                            foreach (string sourceDrive in drivesToProbe)
                            {
                                var probe = ProbeCopyDrive(s, info.Port, sourceDrive);
                                if (probe != null)
                                    drives.Add(probe);
                            }
                        }
                        catch (Exception)
                        {
                        }
                // The found port falls back to the wanted one; an empty model later means "not
                // connected".
                return (new { Port = f.Port ?? want, Model = f.Model ?? "", Fw = f.Fw ?? "", Err = err },
                        infos.Select(x => new FluxDeviceInfo(x.Port, "",
                            $"{x.Model} · {x.Port} · Firmware {x.Fw}")).ToList(),
                        drives);
            });
            _gwFound = all;
            _probedDrives = extraDrives;
            if (found.Model != "") _detectedPort = found.Port;
            UpdateDevices();
            if (found.Model != "")
            {
                _detectedPort = found.Port;
                _gwInfo = $"Greaseweazle {found.Model} · {found.Port} · Firmware {found.Fw}";
                SetStatus(true, "Greaseweazle " + found.Model,
                          Loc.TrF($"{found.Port} · Firmware {found.Fw} · Treiber RetroFluxer"));
            }
            else
            {
                SetStatus(false, Loc.Tr("Nicht verbunden"), found.Err ?? Loc.Tr("Kein Greaseweazle gefunden."));
            }
        }
        catch (Exception ex) { SetStatus(false, "Fehler", ex.Message); }
        finally { RefreshBtn.IsEnabled = true; _refreshing = false; }
    }

    private void SetStatus(bool? ok, string title, string info)
    {
        // Null shows amber for a search in progress, true green and false red.
        StatusDot.Fill = new SolidColorBrush(ok == null
            ? Color.FromRgb(0xF5, 0x9E, 0x0B)
            : ok.Value ? Color.FromRgb(0x22, 0xC5, 0x5E) : Color.FromRgb(0xEF, 0x44, 0x44));
        StatusText.Text = title;
        DeviceInfo.Text = info;
    }

    /// <summary>
    /// An empty tag stands for automatic detection.
    /// </summary>
    private string CurrentPort =>
        (PortBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    private void SelectAreaPort(string port)
    {
        // Does nothing for an empty port, an empty list, or a port that is already selected.
        if (string.IsNullOrEmpty(port) || PortBox.Items.Count == 0 || SamePort(port, CurrentPort)) return;
        var item = PortBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => SamePort((string)i.Tag, port));
        if (item == null) return;
        _fillingPorts = true;
        try { PortBox.SelectedItem = item; } finally { _fillingPorts = false; }
        // The refresh is queued behind the current handler instead of running inline; it still
        // returns early while a job runs.
        Dispatcher.BeginInvoke(new Func<Task>(() => RefreshDeviceAsync()));
    }

    /// <summary>Welches Laufwerk vom konfigurierten Flux-Gerät gilt.</summary>
    private string ConfiguredDrive =>
        DriveButtons.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "A";

    private string ConfiguredDriveType =>
        (DriveTypeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "35";

    /// <summary>
    /// While a copy sets _copyDriveOverride, its drive and drive type replace the configured ones.
    /// </summary>
    private string CurrentDrive =>
        _copyDriveOverride?.Item2 ?? ConfiguredDrive;

    private string DriveType =>
        _copyDriveOverride?.Item3 ?? ConfiguredDriveType;

    private string DensityMode =>
        (DensityBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";

    /// <summary>Wird die Dichte per Hand geändert, neu prüfen</summary>
    private void DensityBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        UpdateAll();
    }

    private bool VirusTabActive => _system == "amiga" && TabVirus.IsChecked == true;

    /// <summary>
    /// The write tab wins over erase; with neither checked the mode is read.
    /// </summary>
    private string Mode =>
        TabWrite.IsChecked == true ? "write" :
        TabErase.IsChecked == true ? "erase" : "read";

    // ---------------------------------------------------------- Systemwahl

    private void System_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Any sender not matched here maps to amiga.
        string sys = sender == SysC64 ? "c64" : sender == SysAtari ? "atari" : sender == SysApple2 ? "apple2" : sender == SysOther ? "other" : "amiga";
        if (sys == _system) return;
        SwitchSystem(sys);
    }

    private void SwitchSystem(string sys, string? keepWriteFile = null)
    {
        // The UI state is saved under the old system's key before _system changes, so switching
        // back restores it.
        var current = CaptureSystem();
        // With keepWriteFile given, the old system keeps its stored write file rather than the one
        // now shown, and the new file is handed to ApplySystem.
        if (keepWriteFile != null) current.WriteFile = _s.GetSystem(_system).WriteFile;
        _s.Systems[_system] = current;
        _system = sys;
        ApplySystem(_s.GetSystem(sys), keepWriteFile);
    }
}
