/*
 * Implements the boot-block write and clear flow, the seasonal Christmas overlay, the
 * single-instance helper windows, and the IDriveHost side that lets those helpers borrow the
 * selected drive. BootOnlyAsync reads the disk off the UI thread and shows the current boot code
 * in a confirmation. Custom or unreadable content is saved to a file first, then the write runs,
 * and the finally block always restores the busy state, LED, map and log. Helper windows must call
 * BeginTool and get true before using the drive, then EndTool afterwards; both share the _busy and
 * _cancelRequested state with the main window's own operations.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using RetroFluxer.Controls;
using RetroFluxer.Services;
using Size = System.Windows.Size;

namespace RetroFluxer;

public partial class MainWindow : Window, IDriveHost
{
    /// <summary>
    /// BootTag is passed through unchanged; the value "file" makes BootOnlyAsync load custom bytes
    /// first.
    /// </summary>
    private async void BootWrite_Click(object sender, RoutedEventArgs e) => await BootOnlyAsync(BootTag);

    /// <summary>
    /// The tag "none" selects the clear path throughout BootOnlyAsync.
    /// </summary>
    private async void BootClear_Click(object sender, RoutedEventArgs e) => await BootOnlyAsync("none");

    private async Task BootOnlyAsync(string what)
    {
        // Returns silently while another operation runs or when neither Amiga nor Atari boot mode
        // is active.
        if (_busy || (!BootAmiga && !BootAtari)) return;

        var amiga = BootAmiga;
        var clear = what == "none";
        var title = clear
            ? (amiga ? Loc.Tr("Bootblock löschen") : Loc.Tr("Bootsektor löschen"))
            : (amiga ? Loc.Tr("Bootblock schreiben") : Loc.Tr("Bootsektor schreiben"));

        byte[]? custom = null;
        try
        {
            // The file is read before any busy state, LED or map change, so an unreadable file
            // only shows a warning and leaves the window untouched.
            if (what == "file")
            {
                custom = BootFileBytes();
            }
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, MessageBoxImage.Warning);
            return;
        }

        // Port und Laufwerk für den gesamten Vorgang einfrieren
        var port = FluxPort;
        var drive = CurrentDrive;
        var density = DensityMode;
        // An empty port is accepted only when BootDevice is set.
        if (port == "" && BootDevice == null)
        {
            ShowMessage(Loc.Tr("Der Anschluss des Greaseweazle ist unbekannt. Bitte links „Anschluss“ wählen oder das Gerät neu suchen."), MessageBoxImage.Warning);
            return;
        }

        var writing = false;
        _cancelRequested = false;
        SetBusy(true);
        SetDriveLed(DriveLed.Active);
        // The map is reset to 80 cylinders and 2 heads, counted from zero, so SettleBusy can mark
        // the whole grid at the end.
        Map.OneBased = false;
        Map.Reset(80, 2);
        MapSubtitle.Text = title;
        MapSummary.Text = "";
        Prog.IsIndeterminate = true;

        StatusLine.Text = title + " …";
        Log("> RetroFluxer: " + title + " · " + Loc.TrF($"Laufwerk {drive}"), true, false);

        // This default is what the finally block reports on every early return: a declined
        // question, a cancelled save dialog or an OperationCanceledException.
        var status = Loc.Tr("Abgebrochen – es wurde nichts geschrieben.");
        var failed = false;
        try
        {
            // Diskette lesen und den Bootblock prüfen, bevor etwas geändert wird
            var disk = await Task.Run(BootOnlyRead);
            // Clearing a disk that has a readable file system and no boot code ends here. The
            // finally block still runs, logs this message and sets the LED to Ok.
            if (clear && disk.HasFileSystem && disk.Current == BootDisk.Kind.None)
            {
                status = amiga
                    ? Loc.Tr("Die Diskette hat keinen Startcode im Bootblock – nichts zu löschen.")
                    : Loc.Tr("Die Diskette hat keinen startfähigen Bootsektor – nichts zu löschen.");
                ShowMessage(status, MessageBoxImage.Information);
                return;
            }
            // Without a readable file system, only writing from a file may continue, and the
            // question below warns about it. Every other tag throws and is reported as a failure.
            if (!disk.HasFileSystem && what != "file")
            {
                throw new InvalidDataException(BootDisk.NoFileSystem);
            }

            var now = disk.Current switch
            {
                BootDisk.Kind.None => Loc.Tr("kein Startcode"),
                BootDisk.Kind.Standard => Loc.Tr("Standard-Bootblock"),
                BootDisk.Kind.RetroFluxer => Loc.Tr("RetroFluxer-Startbild"),
                _ => Loc.Tr("eigener Startcode (z. B. Spiel, Virenschutz oder Virus)")
            };

            var question = (clear
                    ? (amiga
                        ? Loc.TrF($"Bootblock der Diskette in Laufwerk {drive} löschen?")
                        : Loc.TrF($"Bootsektor der Diskette in Laufwerk {drive} löschen?"))
                    : (amiga
                        ? Loc.TrF($"Bootblock der Diskette in Laufwerk {drive} überschreiben?")
                        : Loc.TrF($"Bootsektor der Diskette in Laufwerk {drive} überschreiben?")))
                + "\n\n" + Loc.TrF($"Jetzt auf der Diskette: {now}")
                + "\n" + (disk.HasFileSystem
                    ? Loc.Tr("Dateien und Diskettenname bleiben erhalten.")
                    : Loc.Tr("Die Diskette hat kein lesbares Dateisystem. Nur fortfahren, wenn die Datei genau zu dieser Diskette gehört."));
            // A backup is offered only when the old content is custom code or the file system
            // cannot be read.
            var backup = disk.Current == BootDisk.Kind.Custom || !disk.HasFileSystem;
            if (backup)
            {
                question += "\n\n" + Loc.Tr("Braucht ein Spiel seinen eigenen Startcode, startet es danach nicht mehr. Der alte Inhalt wird deshalb vorher als Datei gesichert; über „Aus Datei …“ lässt er sich zurückschreiben.");
            }

            // The default button is No, so pressing Enter never overwrites the disk.
            if (MessageBox.Show(this, question, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            if (backup)
            {
                var dlg = new SaveFileDialog
                {
                    Title = amiga ? Loc.Tr("Alten Bootblock sichern") : Loc.Tr("Alten Bootsektor sichern"),
                    Filter = amiga ? Loc.Tr("Bootblock|*.bb") : Loc.Tr("Bootsektor|*.bin"),
                    DefaultExt = amiga ? ".bb" : ".bin",
                    AddExtension = true,
                    FileName = (amiga ? "Bootblock" : "Bootsektor") + $"-{DateTime.Now:yyyy-MM-dd-HHmmss}"
                };
                // Cancelling the save dialog aborts before anything is written, keeping the
                // "nothing written" status.
                if (dlg.ShowDialog(this) != true)
                {
                    return;
                }
                File.WriteAllBytes(dlg.FileName, disk.Boot);
                Log(Loc.TrF($"Alter Inhalt gesichert: {Path.GetFileName(dlg.FileName)}"), true, false);
            }

            // An empty result means the disk already held exactly this content, so no track was
            // written.
            var wrote = await Task.Run(BootOnlyWrite);
            status = wrote.Count == 0
                ? Loc.Tr("Auf der Diskette steht schon genau dieser Inhalt – es wurde nichts geschrieben.")
                : clear
                    ? (amiga
                        ? Loc.Tr("Bootblock gelöscht und geprüft. Die Diskette startet nicht mehr, die Dateien sind unverändert.")
                        : Loc.Tr("Bootsektor gelöscht und geprüft. Er enthält keinen Startcode mehr, die Dateien sind unverändert."))
                    : (amiga
                        ? Loc.Tr("Bootblock geschrieben und geprüft. Die Dateien sind unverändert.")
                        : Loc.Tr("Bootsektor geschrieben und geprüft. Die Dateien sind unverändert."));

            if (wrote.Count > 0)
            {
                // _bootRepair is cleared only after an actual write.
                _bootRepair = null;
            }
            ShowMessage(status, MessageBoxImage.Information);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            failed = true;
            // The exception text goes through Loc.TrText so the message is shown in the current
            // language.
            status = Loc.TrText(ex.Message);
            SetDriveLed(DriveLed.Error);
            ShowMessage(status, MessageBoxImage.Warning);
        }
        finally
        {
            // Awaiting an empty Background-priority dispatch lets queued UI updates from the
            // worker finish before the map is settled.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            // Cells still marked busy become Error on failure and Good otherwise, including after
            // a cancel.
            Map.SettleBusy(failed ? TrackState.Error : TrackState.Good, failed ? Loc.Tr("Fehler") : Loc.Tr("Abgebrochen."));
            SetBusy(false);
            SetDriveLed(failed ? DriveLed.Error : DriveLed.Ok);
            StatusLine.Text = MapSummary.Text = status;
            Log(status, true, failed);
        }
    }

    // <summary>Weihnachtszeit: Dezember bis einschließlich 6. Januar.</summary>
    private static bool IsChristmasSeason(DateTime d) => d.Month == 12 || (d.Month == 1 && d.Day <= 6);

    private void ApplyChristmas()
    {
        // The effect is active only if the setting is on and the shifted clock falls inside the
        // season.
        var on = _s.ChristmasLook && IsChristmasSeason(XmasNow);
        XmasHat.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        XmasGreeting.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on)
        {
            // When switched off, the timers stop and the layer is only hidden, so a later
            // switch-on reuses it.
            _greetTimer?.Stop();
            _snow?.Stop();
            if (_xmasLayer != null) _xmasLayer.Visibility = Visibility.Collapsed;
            return;
        }
        // The layer is built once, lazily. BuildChristmasLayer sets _snow, so Start below has an
        // instance.
        if (_xmasLayer == null) BuildChristmasLayer();
        _xmasLayer!.Visibility = Visibility.Visible;
        _snow.Start();
        StartGreeting();
    }

    // <summary>Legt eine nicht klickbare Ebene mit Lichterkette und Schneefall über den Fensterinhalt.</summary>
    private void BuildChristmasLayer()
    {
        // The window content is moved into a new Grid with the overlay as a second child, so the
        // overlay draws on top. IsHitTestVisible false lets clicks pass through to the controls
        // below.
        var content = (UIElement)Content!;
        Content = null;
        var host = new Grid();
        host.Children.Add(content);
        _xmasLayer = new Grid { IsHitTestVisible = false };
        _snow = new SnowLayer(SystemParameters.ClientAreaAnimation);
        _lights = new Canvas { Height = 24, VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true };
        _xmasLayer.Children.Add(_lights);
        _xmasLayer.Children.Add(_snow);
        host.Children.Add(_xmasLayer);
        Content = host;
        // The menu is found only when the content is a DockPanel. Its height sets the top edge of
        // the snow, with 20 as the fallback while it has no height.
        var menu = (content as DockPanel)?.Children.OfType<Menu>().FirstOrDefault();
        // Bounds and lights follow size changes and the first load. The direct call covers a host
        // that is already loaded, and window state changes update only the snow bounds.
        host.SizeChanged += (_, _) => { _snow.SetBounds(menu is { ActualHeight: > 0 } mh ? mh.ActualHeight : 20, host.ActualWidth); BuildLights(host.ActualWidth); };
        host.Loaded += (_, _) => { _snow.SetBounds(menu is { ActualHeight: > 0 } mh ? mh.ActualHeight : 20, host.ActualWidth); BuildLights(host.ActualWidth); };
        if (host.IsLoaded) { _snow.SetBounds(menu is { ActualHeight: > 0 } mh ? mh.ActualHeight : 20, host.ActualWidth); BuildLights(host.ActualWidth); }
        StateChanged += (_, _) => _snow.SetBounds(menu is { ActualHeight: > 0 } mh ? mh.ActualHeight : 20, host.ActualWidth);
    }

    private void BuildLights(double width)
    {
        // Zero or negative widths occur before layout and are skipped. Clearing first keeps
        // repeated rebuilds from stacking lamps.
        if (_lights == null || width <= 0) return;
        _lights.Children.Clear();
        var fig = new System.Windows.Media.PathFigure { StartPoint = new Point(78, 4) };
        // Each 46-wide arc sags from y 4 to 12 and back, starting at x 78. The loop runs past the
        // right edge and ClipToBounds hides the overhang. For width 200, arcs start at 78, 124,
        // 170 and 216 and end at 262.
        for (double x = 78; x < width + 46; x += 46) fig.Segments.Add(new System.Windows.Media.QuadraticBezierSegment(new Point(x + 23, 12), new Point(x + 46, 4), true));
        _lights.Children.Add(new System.Windows.Shapes.Path
        {
            Data = new System.Windows.Media.PathGeometry(new[] { fig }),
            Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3A, 0x40, 0x55)),
            StrokeThickness = 1.6
        });
        var colors = new[] { System.Windows.Media.Color.FromRgb(0xE2, 0x3B, 0x4E), System.Windows.Media.Color.FromRgb(0x1F, 0xAE, 0x6B), System.Windows.Media.Color.FromRgb(0xF6, 0xC4, 0x53), System.Windows.Media.Color.FromRgb(0x5A, 0xA9, 0xFF) };
        // The fixed seed gives the same blink offsets on every rebuild.
        var rng = new Random(7);
        var animOk = SystemParameters.ClientAreaAnimation;
        var n = 0;
        // Lamps start at 101, the low point of the first arc (78+23), and step 46 so each hangs at
        // an arc's lowest point. Colours cycle through the four entries by lamp index.
        for (double x = 80 + 21; x < width; x += 46, n++)
        {
            var c = colors[n % colors.Length];
            var lamp = new Canvas { Width = 20, Height = 20 };
            lamp.Children.Add(new System.Windows.Shapes.Ellipse { Width = 20, Height = 20, Fill = new System.Windows.Media.RadialGradientBrush(System.Windows.Media.Color.FromArgb(0x90, c.R, c.G, c.B), System.Windows.Media.Color.FromArgb(0x00, c.R, c.G, c.B)) });
            var socket = new System.Windows.Shapes.Rectangle { Width = 4, Height = 4, Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4A, 0x50, 0x66)) };
            Canvas.SetLeft(socket, 8); Canvas.SetTop(socket, 2);
            lamp.Children.Add(socket);
            var bulb = new System.Windows.Shapes.Ellipse { Width = 8, Height = 12, Fill = new System.Windows.Media.SolidColorBrush(c) };
            Canvas.SetLeft(bulb, 6); Canvas.SetTop(bulb, 5);
            lamp.Children.Add(bulb);
            // Offsetting by 10 centres the 20-wide lamp on x.
            Canvas.SetLeft(lamp, x - 10); Canvas.SetTop(lamp, 3);
            _lights.Children.Add(lamp);
            if (animOk)
            {
                // Opacity fades from 1 to 0.35 over 0.8 s and back, forever, with a random start
                // delay of 0 to 1.6 s so the lamps blink out of step. The frame rate is capped at
                // 20.
                var anim = new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.35, TimeSpan.FromSeconds(0.8)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever, BeginTime = TimeSpan.FromSeconds(rng.NextDouble() * 1.6) };
                System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(anim, 20);
                lamp.BeginAnimation(OpacityProperty, anim);
            }
        }
    }

    /// <summary>
    /// All season and greeting checks use this clock, shifted by XmasOffset.
    /// </summary>
    private static DateTime XmasNow => DateTime.Now + XmasOffset;

    /// <summary>
    /// Each branch returns a one-element array. January yields a New Year text with the current
    /// year; December days 24, 25–26, 27–30 and 31 get their own texts, and all other December days
    /// get the Advent greeting.
    /// </summary>
    private static string[] GreetingsFor(DateTime d)
    {
        if (d.Month == 1) return new[] { Loc.TrF($"★ Frohes neues Jahr {d.Year}!") };
        var withdrawn = Loc.Tr("❄ Eine schöne Vorweihnachtszeit!");
        return d.Day switch
        {
            24 => new[] { Loc.Tr("❄ RetroFluxer wünscht euch einen schönen Heiligabend!") },
            25 or 26 => new[] { Loc.Tr("❄ Frohe Weihnachten – das wünscht euch RetroFluxer!") },
            >= 27 and <= 30 => new[] { Loc.Tr("❄ Schöne Tage zwischen den Jahren!") },
            31 => new[] { Loc.Tr("★ RetroFluxer wünscht euch einen guten Rutsch!") },
            _ => new[] { withdrawn }
        };
    }

    private void StartGreeting()
    {
        // The first text is shown at once, and the timer then rechecks every 6 seconds.
        var texts = GreetingsFor(XmasNow);
        var i = 0;
        XmasGreeting.Text = texts[0];
        // Stopping the old timer keeps repeated ApplyChristmas calls from leaving several timers
        // running.
        _greetTimer?.Stop();
        _greetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _greetTimer.Tick += (_, _) =>
        {
            var now = XmasNow;
            // Leaving the season calls ApplyChristmas, which stops this timer and hides the
            // overlay.
            if (!IsChristmasSeason(now)) { ApplyChristmas(); return; }
            var t = GreetingsFor(now);
            // A new day's texts restart at index 0; otherwise the index cycles through the current
            // set.
            if (!t.SequenceEqual(texts)) { texts = t; i = 0; }
            else i = (i + 1) % texts.Length;
            XmasGreeting.Text = texts[i];
        };
        _greetTimer.Start();
    }

    private void Series_Click(object sender, RoutedEventArgs e)
    {
        // Only one series window exists at a time. Closing it clears the field and saves the
        // settings it may have changed.
        if (_seriesWin == null)
        {
            _seriesWin = new SeriesWindow(this, _s, FolderBox.Text.Trim(), null) { Owner = this };
            _seriesWin.Closed += (_, _) =>
            {
                _seriesWin = null;
                _s.Save();
            };
            _seriesWin.Show();
        }
        Front(_seriesWin);
    }

    private void DriveCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_checkWin == null)
        {
            // Single instance, like the series window; the field is cleared on close so the next
            // click creates a new one.
            _checkWin = new DriveCheckWindow(this, null) { Owner = this };
            _checkWin.Closed += (_, _) => _checkWin = null;
            _checkWin.Show();
        }
        Front(_checkWin);
    }

    private void Collection_Click(object sender, RoutedEventArgs e)
    {
        if (_collWin == null)
        {
            // The collection window gets the image viewer and a callback that starts a "write"
            // command for a chosen path.
            _collWin = new CollectionWindow(_s, ((IDriveHost)this).ShowImage, p => HandleCommand(new StartCommand("write", p)), ArchiveSessionFolder, null) { Owner = this };
            _collWin.Closed += (_, _) => _collWin = null;
            _collWin.Show();
        }
        Front(_collWin);
    }

    // <summary>Holt ein Hilfsfenster nach vorn, auch wenn es minimiert ist.</summary>
    private static void Front(Window w)
    {
        if (w.WindowState == WindowState.Minimized)
        {
            w.WindowState = WindowState.Normal;
        }
        w.Activate();
    }

    // Hosting für die Hilfsfenster: sie arbeiten mit dem im Hauptfenster gewählten
    // Laufwerk, zeigen ihren Ablauf im Protokoll und sperren währenddessen die Knöpfe.

    // <summary>Aktuell gewählter Anschluss, Laufwerk, Diskettentyp und Dichte.</summary>
    (string port, string drive, string type, string density, string? identity) IDriveHost.DriveInfo() => (FluxPort, CurrentDrive, DriveType, DensityMode,
        FluxPort == "" ? Loc.Tr("Kein Greaseweazle gefunden.") : Loc.TrF($"Laufwerk {CurrentDrive} · {DriveTypeText(DriveType)} · {FluxPort}"));

    // <summary>Fenstereigene Abbruchmarke für ein laufendes Hilfsprogramm.</summary>
    bool IDriveHost.ToolCancelled => _cancelRequested;

    // <summary>Belegt das Laufwerk; liefert false, wenn gerade etwas läuft oder der Anschluss fehlt.</summary>
    bool IDriveHost.BeginTool(string title)
    {
        // A tool cannot start while the main window is busy or no port is known. The refusal is
        // shown under the tool's own title.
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
        // Resetting the flag keeps an earlier cancel from aborting the new tool at once.
        _cancelRequested = false;
        SetBusy(true);
        Prog.IsIndeterminate = true;
        StatusLine.Text = title + " …";
        Log("> RetroFluxer: " + title + " · Laufwerk " + CurrentDrive, true, false);
        SetDriveLed(DriveLed.Active);
        return true;
    }

    /// <summary>
    /// This undoes BeginTool: it clears the busy state and sets the LED and log error flag from ok.
    /// </summary>
    void IDriveHost.EndTool(string status, bool ok)
    {
        Prog.IsIndeterminate = false;
        SetBusy(false);
        SetDriveLed(ok ? DriveLed.Ok : DriveLed.Error);
        StatusLine.Text = status;
        Log(status, true, !ok);
    }

    /// <summary>
    /// The call only reaches the X-ray window when that window is open.
    /// </summary>
    void IDriveHost.NewDisk(string title) => _xrayWin?.BeginJob(title);

    // <summary>Eintrag aus dem Hilfsprogramm ins Protokoll.</summary>
    void IDriveHost.ToolLog(string line) => Log(line, false, false);

    /// <summary>
    /// Each call opens a new, non-modal viewer centred on this window.
    /// </summary>
    void IDriveHost.ShowImage(string path)
    {
        new ViewerWindow(path) { WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this }.Show();
    }

    // <summary>Zwei oder mehr Greaseweazle angeschlossen.</summary>
    private bool MultiplePhysicalDevices => _gwFound.Count >= 2;

    // <summary>Prüft ein Laufwerk und erkennt ein 5,25-Zoll-Laufwerk mit 360 U/min an der Umdrehungszeit.</summary>
    internal static ProbedDrive? ProbeCopyDrive(IFluxDevice device, string port, string drive)
    {
        // Selecting, seeking to cylinder 0 head 0 and releasing in finally leave the device free
        // for the next probe.
        try
        {
            device.SelectDrive(drive);
            device.SeekTo(0, 0);
            string? type = null;
            try
            {
                var track = device.ReadTrack(1);
                // A rotation time needs more than one index pulse.
                if (track.Index.Count > 1)
                {
                    var rev = track.RevolutionSeconds;
                    // 360 rpm is 60/360 ≈ 0.1667 s per turn, so 0.162–0.172 s is taken as a
                    // 5.25-inch 80-track drive. Other speeds leave the type unknown.
                    if (rev is >= 0.162 and <= 0.172) type = "525_80";
                }
            }
            catch (Exception ex) when (ex is GreaseweazleException or IOException or TimeoutException) { }
            // A failed read still returns the drive with an unknown type. Only select or seek
            // failures, caught below, return null.
            return new ProbedDrive(port, drive, type);
        }
        catch (Exception ex) when (ex is GreaseweazleException or IOException or TimeoutException) { return null; }
        finally { device.Release(); }
    }

    // <summary>Das andere Laufwerk als Vorauswahl (wenn vorhanden).</summary>
    internal static ProbedDrive? DefaultCopyDrive(IEnumerable<ProbedDrive> drives, string sourcePort, string sourceType)
    {
        // Drives on the source port are excluded. A drive of the same type is preferred, then one
        // of unknown type, and otherwise the result is null.
        var others = drives.Where(d => !SamePort(d.Port, sourcePort)).ToList();
        return others.FirstOrDefault(d => d.Type == sourceType) ?? others.FirstOrDefault(d => d.Type == null);
    }

    // <summary>Ein virtuelles Laufwerk (Testlaufwerk) ist eingetragen.</summary>
    private bool VirtualOn => _s.VirtualDrivePath.Length > 0;

    // <summary>Mindestens zwei Geräte in der Liste.</summary>
    private bool MultiDevice => _devices.Count >= 2;

    // <summary>Anschlüsse vergleichen (Groß/Kleinschreibung egal).</summary>
    private static bool SamePort(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    // <summary>Die Liste der Geräte aufbauen — physische zuerst, das virtuelle zuletzt.</summary>
    private void UpdateDevices()
    {
        // Labels follow discovery order, so the second device found becomes "GW 2". The virtual
        // drive is appended last with port "VIRTUAL".
        var devices = _gwFound.Select((g, i) => g with { Label = $"GW {i + 1}" }).ToList();
        if (VirtualOn)
        {
            devices.Add(new FluxDeviceInfo("VIRTUAL", Loc.Tr("virtuell"), Loc.TrF($"Testlaufwerk · {Path.GetFileName(_s.VirtualDrivePath)}")));
        }
        _devices = devices;

        // The controls may still be null, so each is checked before use.
        if (DevicesText != null)
        {
            DevicesText.Text = string.Join("\n", _devices.Select(d => d.Label + " · " + d.Info));
            DevicesText.Visibility = MultiDevice ? Visibility.Visible : Visibility.Collapsed;
        }
        if (VirtualDriveMenu != null)
        {
            VirtualDriveMenu.IsChecked = VirtualOn;
        }
        // Copy targets depend on the device list and are rebuilt every time it changes.
        FillCopyTargets();
    }

    // <summary>„GW 2 · …" oder leer, wenn nur ein Gerät in der Liste steht.</summary>
    private string DevPrefix(string port)
    {
        // With one device, no prefix is added. An empty port means the current FluxPort, and an
        // unknown port falls back to its raw text.
        if (!MultiDevice) return "";
        if (port == "") port = FluxPort;
        var dev = _devices.FirstOrDefault(x => SamePort(x.Port, port));
        return (dev?.Label ?? port) + " · ";
    }

    // <summary>Anschluss, Laufwerk und Typ aus einem zusammengesetzten Listeneintrag.</summary>
    private static (string port, string drive, string type)? ParseDrive(string tag)
    {
        // Tags look like "port|drive|type" or "drive|type", and the drive part must not be empty.
        // "COM3|A|525_80" gives ("COM3", "A", "525_80"), "B|" gives ("", "B", ""), and "x" gives
        // null.
        var p = tag.Split('|');
        return p.Length is 2 or 3 && p[^2].Length > 0 ? (p.Length == 3 ? p[0] : "", p[^2], p[^1]) : null;
    }

    // <summary>Aus dem Testlaufwerk lesen?</summary>
    internal bool CopySourceVirtual => VirtualOn && (MultiplePhysicalDevices ? _selectedCopySource : ParseDrive(_copySourceTag))?.port == "VIRTUAL";
}
