/*
 * Runs two disk jobs and a seasonal decoration for the main window. The boot job reads the boot
 * area through a Greaseweazle (or the injected BootDevice factory), asks the user to confirm and
 * offers a backup, then writes or clears it on a second device session. The directory job reads a
 * PC disk's directory on a worker thread, writes the returned image to a temporary file and opens
 * it in the content view. Both jobs share _cancelRequested, the busy state, the drive LED and the
 * track map, and report progress to the UI through Dispatcher.BeginInvoke. The holiday layer wraps
 * the window content once, then is shown or hidden on each ApplyChristmas call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RetroFluxer.Controls;
using RetroFluxer.Services;
using Ellipse = System.Windows.Shapes.Ellipse;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace RetroFluxer;

public partial class MainWindow
{
    /// <summary>
    /// Refreshes the boot-only panel for the selected platform. Anything other than Atari gets the
    /// Amiga "boot block" wording.
    /// </summary>
    private void UpdateBootOnly()
    {
        bool atari = BootAtari;
        BootOnlyCaption.Text = Loc.Tr("Ohne Formatieren");
        BootOnlyHint.Text = atari
            ? Loc.Tr("Ändert nur den Bootsektor der eingelegten Diskette. Dateien und Diskettenname bleiben erhalten.")
            : Loc.Tr("Ändert nur den Bootblock der eingelegten Diskette. Dateien und Diskettenname bleiben erhalten.");
        BootWriteBtn.Content = atari ? Loc.Tr("Bootsektor schreiben …") : Loc.Tr("Bootblock schreiben …");
        BootClearBtn.Content = atari ? Loc.Tr("Bootsektor löschen …") : Loc.Tr("Bootblock löschen …");
        // The write button needs a chosen boot image, so the tag "none" disables it. The tooltip
        // explains why only while it is disabled.
        BootWriteBtn.IsEnabled = BootTag != "none";
        BootWriteBtn.ToolTip = BootTag != "none" ? null
            : atari ? Loc.Tr("Zuerst oben den gewünschten Bootsektor wählen.")
            : Loc.Tr("Zuerst oben den gewünschten Bootblock wählen.");
    }

    private async void BootWrite_Click(object sender, RoutedEventArgs e) => await BootOnlyAsync(BootTag);
    private async void BootClear_Click(object sender, RoutedEventArgs e) => await BootOnlyAsync("none");

    /// <summary>
    /// A "what" of "none" clears the boot code and "file" writes bytes loaded by BootFileBytes. Any
    /// other tag is passed to BootDisk.Write unchanged. The disk is read first, so the dialog can
    /// show what is on it, and the write is a separate device session after the user answers.
    /// </summary>
    private async Task BootOnlyAsync(string what)
    {
        // The && binds tighter than ||, so this returns when busy or when neither platform is
        // selected.
        if (_busy || !BootAmiga && !BootAtari) return;
        bool amiga = BootAmiga;
        bool clear = what == "none";
        string title = clear ? (amiga ? Loc.Tr("Bootblock löschen") : Loc.Tr("Bootsektor löschen"))
            : (amiga ? Loc.Tr("Bootblock schreiben") : Loc.Tr("Bootsektor schreiben"));

        void Warn(string text, MessageBoxImage icon) => MessageBox.Show(this, text, title,
            MessageBoxButton.OK, icon);

        byte[]? custom = null;
        // A bad file is reported before the window goes busy, so nothing has to be undone.
        try { if (what == "file") custom = BootFileBytes(); }
        catch (Exception ex) { Warn(ex.Message, MessageBoxImage.Warning); return; }

        string port = FluxPort, drive = CurrentDrive, density = DensityMode;
        // A port is only needed when no device factory is injected. BootDevice lets the job run
        // without a real port.
        if (port == "" && BootDevice is null)
        {
            Warn(Loc.Tr("Der Anschluss des Greaseweazle ist unbekannt. Bitte links „Anschluss“ wählen oder das Gerät neu suchen."), MessageBoxImage.Warning);
            return;
        }

        // Captured by OnTrack and set from the worker thread by the write callback. While it is
        // false (the read pass), tracks only update the map.
        bool writing = false;
        _cancelRequested = false;
        SetBusy(true);
        SetDriveLed(DriveLed.Active);
        Map.OneBased = false;
        Map.Reset(80, 2);
        MapSubtitle.Text = title;
        MapSummary.Text = "";
        Prog.IsIndeterminate = true;
        StatusLine.Text = title + " …";
        Log($"> RetroFluxer: {title} · {Loc.TrF($"Laufwerk {drive}")}");

        // Any return inside the try leaves this default, and the finally block shows it. So a
        // declined dialog reports that nothing was written.
        string status = Loc.Tr("Abgebrochen – es wurde nichts geschrieben.");
        bool failed = false;
        try
        {
            // Each track the boot disk reads or writes is shown on the map; a written track is
            // shown with the status line and the track sound.
            void OnTrack(int cyl, int head, bool done) => Dispatcher.BeginInvoke(() =>
            {
                Map.Apply(new TrackEvent(cyl, head, done ? TrackState.Good : TrackState.Busy));
                if (!writing || done) return;
                StatusLine.Text = Loc.TrF($"Schreibe Zylinder {cyl}, Seite {head} …");
                SoundTrack(cyl);
            });
            // The device is opened, used and disposed entirely on the worker thread. Density "low"
            // or "high" drives pin 2 (true for high), and any other mode leaves the pin untouched.
            BootDisk disk = await Task.Run(() =>
            {
                using var dev = BootDevice is not null ? BootDevice() : new Greaseweazle(port);
                dev.SelectDrive(drive);
                if (density is "low" or "high") dev.SetPin(2, density == "high");
                return BootDisk.Read(dev, amiga, () => _cancelRequested, OnTrack);
            });

            // Clearing a readable disk that already has no boot code ends here with an information
            // message. The finally block still runs and shows that message as the status.
            if (clear && disk.HasFileSystem && disk.Current == BootDisk.Kind.None)
            {
                status = amiga
                    ? Loc.Tr("Die Diskette hat keinen Startcode im Bootblock – nichts zu löschen.")
                    : Loc.Tr("Die Diskette hat keinen startfähigen Bootsektor – nichts zu löschen.");
                Warn(status, MessageBoxImage.Information);
                return;
            }

            // Without a readable file system only a boot image from a file may be written. The
            // exception is handled as a failure below.
            if (!disk.HasFileSystem && what != "file")
                throw new InvalidDataException(BootDisk.NoFileSystem);

            string current = disk.Current switch
            {
                BootDisk.Kind.None => Loc.Tr("kein Startcode"),
                BootDisk.Kind.Standard => Loc.Tr("Standard-Bootblock"),
                BootDisk.Kind.RetroFluxer => Loc.Tr("RetroFluxer-Startbild"),
                _ => Loc.Tr("eigener Startcode (z. B. Spiel, Virenschutz oder Virus)")
            };

            string question = (clear
                    ? amiga ? Loc.TrF($"Bootblock der Diskette in Laufwerk {drive} löschen?") : Loc.TrF($"Bootsektor der Diskette in Laufwerk {drive} löschen?")
                    : amiga ? Loc.TrF($"Bootblock der Diskette in Laufwerk {drive} überschreiben?") : Loc.TrF($"Bootsektor der Diskette in Laufwerk {drive} überschreiben?"))
                + "\n\n" + Loc.TrF($"Jetzt auf der Diskette: {current}") + "\n"
                + (disk.HasFileSystem
                    ? Loc.Tr("Dateien und Diskettenname bleiben erhalten.")
                    : Loc.Tr("Die Diskette hat kein lesbares Dateisystem. Nur fortfahren, wenn die Datei genau zu dieser Diskette gehört."));
            // Custom boot code, or a disk without a file system, gets a plain Yes/No with No as
            // the default and no backup offer.
            if (disk.Current == BootDisk.Kind.Custom || !disk.HasFileSystem)
            {
                if (MessageBox.Show(this, question, title, MessageBoxButton.YesNo,
                        MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;
            }
            else
            {
                question += "\n\n"
                    + Loc.Tr("Braucht ein Spiel seinen eigenen Startcode, startet es danach nicht mehr. Mit einer Sicherung lässt er sich über „Aus Datei …“ zurückschreiben.")
                    + "\n\n" + (amiga ? Loc.Tr("Alten Bootblock vorher als Datei sichern?") : Loc.Tr("Alten Bootsektor vorher als Datei sichern?"))
                    + "\n\n" + (clear
                        ? Loc.Tr("Ja = zuerst sichern, dann löschen\nNein = ohne Sicherung löschen\nAbbrechen = nichts ändern")
                        : Loc.Tr("Ja = zuerst sichern, dann schreiben\nNein = ohne Sicherung schreiben\nAbbrechen = nichts ändern"));

                // If the save dialog is cancelled, the loop asks the question again instead of
                // writing without a backup. Yes with a saved file or No leaves the loop, and
                // Cancel or closing the box returns.
                while (true)
                {
                    MessageBoxResult answer = MessageBox.Show(this, question, title, MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Warning, MessageBoxResult.Cancel);
                    if (answer == MessageBoxResult.No) break;
                    if (answer != MessageBoxResult.Yes) return;

                    var save = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = amiga ? Loc.Tr("Alten Bootblock sichern") : Loc.Tr("Alten Bootsektor sichern"),
                        Filter = amiga ? Loc.Tr("Bootblock|*.bb") : Loc.Tr("Bootsektor|*.bin"),
                        DefaultExt = amiga ? ".bb" : ".bin",
                        AddExtension = true,
                        FileName = (amiga ? "Bootblock" : "Bootsektor") + $"-{DateTime.Now:yyyy-MM-dd-HHmmss}"
                    };
                    if (save.ShowDialog(this) != true) continue;
                    // disk.Boot holds the boot bytes from the read pass, so the backup matches
                    // what was on the disk before this write.
                    File.WriteAllBytes(save.FileName, disk.Boot);
                    Log(Loc.TrF($"Alter Inhalt gesichert: {Path.GetFileName(save.FileName)}"));
                    break;
                }
            }

            // This opens a new device session with the same drive and density setup as the read.
            // Write returns the changed tracks, and an empty list means the disk already held this
            // content.
            List<(int, int)> changed = await Task.Run(() =>
            {
                using var dev = BootDevice is not null ? BootDevice() : new Greaseweazle(port);
                dev.SelectDrive(drive);
                if (density is "low" or "high") dev.SetPin(2, density == "high");
                // The first write is only recorded in the log; from then on each track shows its
                // status and sound.
                return disk.Write(dev, what, custom, () => _cancelRequested, () =>
                {
                    writing = true;
                    Dispatcher.BeginInvoke(() => Log(title + " …"));
                });
            });
            status = changed.Count == 0
                ? Loc.Tr("Auf der Diskette steht schon genau dieser Inhalt – es wurde nichts geschrieben.")
                : clear
                    ? (amiga ? Loc.Tr("Bootblock gelöscht und geprüft. Die Diskette startet nicht mehr, die Dateien sind unverändert.")
                        : Loc.Tr("Bootsektor gelöscht und geprüft. Er enthält keinen Startcode mehr, die Dateien sind unverändert."))
                    : (amiga ? Loc.Tr("Bootblock geschrieben und geprüft. Die Dateien sind unverändert.")
                        : Loc.Tr("Bootsektor geschrieben und geprüft. Die Dateien sind unverändert."));
            // _bootRepair is dropped only when the disk was actually changed.
            if (changed.Count > 0) _bootRepair = null;
            Warn(status, MessageBoxImage.Information);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            failed = true;
            status = Loc.TrText(ex.Message);
            SetDriveLed(DriveLed.Error);
            Warn(status, MessageBoxImage.Warning);
        }
        finally
        {
            // Awaiting an empty Background-priority callback lets the queued BeginInvoke track
            // updates run first, so SettleBusy sees the final map state.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            // Tracks still marked busy are settled: Error with a failure text when the job failed,
            // otherwise cleared with the cancelled text.
            Map.SettleBusy(failed ? TrackState.Error : TrackState.None, failed ? Loc.Tr("Fehler") : Loc.Tr("Abgebrochen."));
            SetBusy(false);
            SetDriveLed(failed ? DriveLed.Error : DriveLed.Idle);
            StatusLine.Text = MapSummary.Text = status;
            Log(status, true, failed);
        }
    }

    // ---------------- Weihnachts-Schmuck (Dezember bis 6. Januar) ----------------

    private static bool IsChristmasSeason(DateTime d) => d.Month == 12 || d.Month == 1 && d.Day <= 6;

    /// <summary>
    /// Feiertagsschmuck – Schnee, Lämpchen und ein Gruß. Außerhalb der Saison ist nichts davon zu sehen.
    /// </summary>
    private void ApplyChristmas()
    {
        // The decoration needs both the setting and the season. XmasNow is checked, not
        // DateTime.Now, so XmasOffset shifts the season test.
        bool on = _s.ChristmasLook && IsChristmasSeason(XmasNow);
        XmasHat.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        XmasGreeting.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on)
        {
            _greetTimer?.Stop();
            _snow?.Stop();
            // Off season, the snow and greeting timer are stopped and the layer is hidden but
            // kept, so a later call only shows it again.
            if (_xmasLayer != null) _xmasLayer.Visibility = Visibility.Collapsed;
            return;
        }

        // The layer is built once, and that call also creates _snow. This is why the
        // null-forgiving uses after it hold.
        if (_xmasLayer == null) BuildChristmasLayer();
        _xmasLayer!.Visibility = Visibility.Visible;
        _snow!.Start();
        StartGreeting();
    }

    /// <summary>
    /// Legt über den Fensterinhalt eine Schicht, die keine Klicks annimmt und über allem liegt.
    /// </summary>
    private void BuildChristmasLayer()
    {
        // The window content is detached before it is re-parented into a Grid, because an element
        // may have only one logical parent. The overlay is added after it and so draws on top.
        object content = Content;
        Content = null;
        var host = new Grid();
        host.Children.Add((UIElement)content);

        _xmasLayer = new Grid { IsHitTestVisible = false };
        _snow = new SnowLayer(SystemParameters.ClientAreaAnimation);
        _lights = new Canvas { Height = 24, VerticalAlignment = VerticalAlignment.Top, ClipToBounds = true };
        _xmasLayer.Children.Add(_lights);
        _xmasLayer.Children.Add(_snow);
        host.Children.Add(_xmasLayer);
        Content = host;

        // Only a Menu that is a direct child of a DockPanel root is found. Without one, the lights
        // end 150 px before the right edge.
        Menu? menu = (content as DockPanel)?.Children.OfType<Menu>().FirstOrDefault();
        // The lights run from x 78 to just past the menu, with a minimum span of 60. Example: menu
        // width 300 gives right 336 and a lights width of 258. Without a menu and a host width of
        // 1000, right is 850, the right margin is 150 and the width is 772.
        void place()
        {
            double width = host.ActualWidth;
            const double left = 78;
            double right = menu is null ? width - 150 : menu.ActualWidth + 36;
            _lights.Margin = new Thickness(left, 0, width - Math.Max(right, left + 60), 0);
            BuildLights(Math.Max(right, left + 60) - left);
        }
        host.SizeChanged += (_, e) => _snow!.Resize(e.NewSize.Width, e.NewSize.Height);
        // place runs on Loaded, or at once if the host is already loaded. It does not run again on
        // resize, unlike the snow.
        host.Loaded += (_, _) => place();
        if (host.IsLoaded) place();

        // Snow is paused while the window is minimized.
        StateChanged += (_, _) => _snow!.Enabled = WindowState != WindowState.Minimized;
    }

    private void BuildLights(double width)
    {
        // Rebuilding clears the old bulbs, so repeated calls replace the lights instead of adding
        // to them.
        if (_lights == null || width <= 0) return;
        _lights.Children.Clear();

        // Kabel mit Durchhang
        var path = new PathFigure { StartPoint = new Point(78, 4) };
        // Each 46 px segment sags from y 4 to a control point at y 12. The loop keeps adding
        // segments until x reaches width + 46, so the cable reaches past the right end of the
        // canvas, where ClipToBounds cuts it off.
        for (double x = 78; x < width + 46; x += 46)
            path.Segments.Add(new QuadraticBezierSegment(new Point(x + 23, 12), new Point(x + 46, 4), isStroked: true));
        _lights.Children.Add(new System.Windows.Shapes.Path
        {
            Data = new PathGeometry(new[] { path }),
            Stroke = new SolidColorBrush(Color.FromRgb(58, 64, 85)),
            StrokeThickness = 1.6
        });

        var palette = new[]
        {
            Color.FromRgb(226, 59, 78), Color.FromRgb(31, 174, 107),
            Color.FromRgb(246, 196, 83), Color.FromRgb(90, 169, 255)
        };
        // The fixed seed gives the same blink offsets on every rebuild.
        var rng = new Random(7);
        bool animate = SystemParameters.ClientAreaAnimation;
        int n = 0;
        // Bulbs start at 101, the midpoint of the first cable segment (78 + 23), and repeat every
        // 46 px, so each hangs at a sag. Colours cycle through the four palette entries by index.
        for (double x = 101; x < width; x += 46, n++)
        {
            Color c = palette[n % palette.Length];
            var bulb = new Canvas { Width = 20, Height = 20 };
            bulb.Children.Add(new Ellipse                                   // Leuchthof
            {
                Width = 20, Height = 20,
                Fill = new RadialGradientBrush(Color.FromArgb(144, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B))
            });
            var socket = new Rectangle { Width = 4, Height = 4, Fill = new SolidColorBrush(Color.FromRgb(74, 80, 102)) };
            Canvas.SetLeft(socket, 8);
            Canvas.SetTop(socket, 2);
            bulb.Children.Add(socket);
            var glass = new Ellipse                                         // Glühbirne
            {
                Width = 8, Height = 12, Fill = new SolidColorBrush(c)
            };
            Canvas.SetLeft(glass, 6);
            Canvas.SetTop(glass, 5);
            bulb.Children.Add(glass);
            // Each bulb is 20 px wide, so moving it left by 10 centres it on x.
            Canvas.SetLeft(bulb, x - 10);
            Canvas.SetTop(bulb, 3);
            _lights.Children.Add(bulb);

            if (animate)
            {
                // Each bulb fades between full and 0.35 opacity over 0.8 s, reverses and repeats
                // forever. It starts after a random delay of 0 to 1.6 s, so the bulbs are out of
                // step. The 20 fps cap limits rendering work.
                var blink = new DoubleAnimation(1, 0.35, TimeSpan.FromSeconds(0.8))
                {
                    AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromSeconds(rng.NextDouble() * 1.6)
                };
                Timeline.SetDesiredFrameRate(blink, 20);
                bulb.BeginAnimation(OpacityProperty, blink);
            }
        }
    }

    private static DateTime XmasNow => DateTime.Now + XmasOffset;

    /// <summary>
    /// Month 1 returns a single new-year line with the year. Any other month is matched only by
    /// day, since callers use it in season and so in month 12. For example, days 27 to 30 give the
    /// "between the years" line, and days not matched by a case give the advent line.
    /// </summary>
    private static string[] GreetingsFor(DateTime d)
    {
        if (d.Month == 1)
            return new[] { Loc.TrF($"★ Frohes neues Jahr {d.Year}!") };

        string advent = Loc.Tr("❄ Eine schöne Vorweihnachtszeit!");
        return d.Day switch
        {
            24 => new[] { Loc.Tr("❄ RetroFluxer wünscht euch einen schönen Heiligabend!") },
            25 or 26 => new[] { Loc.Tr("❄ Frohe Weihnachten – das wünscht euch RetroFluxer!") },
            >= 27 and <= 30 => new[] { Loc.Tr("❄ Schöne Tage zwischen den Jahren!") },
            31 => new[] { Loc.Tr("★ RetroFluxer wünscht euch einen guten Rutsch!") },
            _ => new[] { advent }
        };
    }

    private void StartGreeting()
    {
        string[] texts = GreetingsFor(XmasNow);
        int i = 0;
        XmasGreeting.Text = texts[0];
        // Stopping the previous timer keeps repeated ApplyChristmas calls from leaving several
        // timers running.
        _greetTimer?.Stop();
        _greetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        // Every 6 s the tick rechecks the season. Once it has passed, ApplyChristmas hides
        // everything and stops this timer. A changed greeting set restarts at its first text, and
        // an unchanged set advances cyclically.
        _greetTimer.Tick += (_, _) =>
        {
            DateTime now = XmasNow;
            if (!IsChristmasSeason(now))
            {
                ApplyChristmas();
                return;
            }
            string[] next = GreetingsFor(now);
            if (!next.SequenceEqual(texts))
            {
                texts = next;
                i = 0;
            }
            else
                i = (i + 1) % texts.Length;
            XmasGreeting.Text = texts[i];
        };
        _greetTimer.Start();
    }

    private async Task PcDirectoryAsync()
    {
        // Unlike the boot job, there is no injected-device path, so a port must be known.
        if (FluxPort == "") { WriteFailed(Loc.Tr("Der Anschluss des Greaseweazle ist unbekannt. Bitte links „Anschluss“ wählen oder das Gerät neu suchen.")); return; }
        string port = FluxPort;
        // The ProbeDrive flags come from the drive type: the first is true only for "525_40", the
        // second for every type except "35".
        var drive = new ProbeDrive(CurrentDrive, DriveType == "525_40", DriveType != "35", DensityMode);

        _cancelRequested = false;
        SetBusy(true);
        SetDriveLed(DriveLed.Active);
        _jobStart = DateTime.Now;
        ElapsedText.Text = "0:00";
        _timer.Start();
        Prog.IsIndeterminate = true;
        MapSummary.Text = "";
        Map.OneBased = false;
        Map.Reset(80, 2);
        MapSubtitle.Text = Loc.Tr("PC · Verzeichnis lesen");
        StatusLine.Text = Loc.Tr("Diskettenformat erkennen …");
        ShowDirMessage(Loc.Tr("Erkenne das Format der eingelegten Diskette und lese das Verzeichnis …"), true, true);
        Log(Loc.TrF($"> RetroFluxer: Directory · PC · Laufwerk {CurrentDrive} · {port}"));

        PcDirectory.Result? r = null;
        string? error = null;
        try
        {
            // Progress callbacks come from the worker thread and are sent to the UI with
            // BeginInvoke. Cancellation is polled through _cancelRequested.
            r = await Task.Run(() =>
            {
                using var flux = new Greaseweazle(port);
                return new PcDirectory(flux, drive).Read((f, cyl, head) =>
                    Dispatcher.BeginInvoke(() =>
                    {
                        StatusLine.Text = Loc.TrF($"Verzeichnis lesen – Zylinder {cyl}, Seite {head} …");
                        SoundTrack(cyl);
                    }), () => _cancelRequested);
            });
        }
        catch (Exception ex) { error = Loc.TrText(ex.Message); }

        // Lets pending progress callbacks run before the result replaces the status line.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        _timer.Stop();
        SetBusy(false);
        SetDriveLed(error != null ? DriveLed.Error : DriveLed.Idle);
        ShowPcDirectory(r, error);
    }

    /// <summary>
    /// A null result without an error counts as a cancellation, and with an error as an unreadable
    /// disk. A result without an image shows its Message. Otherwise the image is opened as the
    /// current disk.
    /// </summary>
    private void ShowPcDirectory(PcDirectory.Result? r, string? error)
    {
        Prog.Value = r?.Image == null ? 0 : 100;
        string suffix = Loc.TrF($"  ({DateTime.Now - _jobStart:m\\:ss} min)");
        if (r == null)
        {
            StatusLine.Text = error ?? Loc.Tr("Abgebrochen.");
            Log(StatusLine.Text, true, error != null);
            ShowDirMessage(error == null
                ? Loc.Tr("Abgebrochen – Inhalt der Diskette unbekannt.")
                : Loc.Tr("Die Diskette ist nicht lesbar – keine Diskette eingelegt, Laufwerk dreht nicht oder falsches Laufwerk gewählt. ") + error,
                false, true);
            return;
        }

        SectorFormat? fmt = r.Format;
        // The map is resized to the detected format and shows only the tracks read for the
        // directory. Example: 18 of 80 × 2 tracks read, 1 bad, gives "18 von 160 Spuren gelesen ·
        // 1 fehlerhaft".
        if (fmt != null)
        {
            Map.Reset(fmt.Cyls, fmt.Heads);
            foreach (var ((c, h), ok) in r.Tracks)
                Map.Apply(new TrackEvent(c, h, ok ? TrackState.Verify : TrackState.Error,
                    Loc.Tr("für das Verzeichnis gelesen")));
            MapSubtitle.Text = Loc.TrF($"{Loc.TrText(Profiles.TextOf(fmt.Id))} · Verzeichnis");
            if (r.Tracks.Count > 0)
                MapSummary.Text = Loc.TrF($"Verzeichnis: {r.Tracks.Count} von {fmt.Cyls * fmt.Heads} Spuren gelesen")
                    + (r.Bad > 0 ? Loc.TrF($" · {r.Bad} fehlerhaft") : "");
        }

        if (r.Image == null)
        {
            StatusLine.Text = Loc.Tr("Kein PC-Verzeichnis.") + suffix;
            Log(r.Message, true);
            ShowDirMessage(r.Message, false, true);
            return;
        }

        // The status line reuses the summary text. The summary is set only when a format was found
        // and tracks were read.
        StatusLine.Text = MapSummary.Text + suffix;
        Log(MapSubtitle.Text + " · " + MapSummary.Text, true);

        string dir = Path.Combine(Path.GetTempPath(), "RetroFluxer");
        // Format is dereferenced here on the assumption that a result with an image always has
        // one. The same fixed file name is overwritten on every read.
        string file = Path.Combine(dir, "directory" + r.Format!.Ext);
        try
        {
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(file, r.Image);
        }
        catch (Exception ex) { ShowDirMessage(ex.Message, false, true); return; }

        ShowContent(file, Loc.Tr("Eingelegte Diskette"));
        // ShowContent leaves _lastContent null when the image cannot be parsed. The disk is only
        // selected after that check.
        if (_lastContent == null) { ShowDirMessage(Loc.Tr("Das Verzeichnis ließ sich nicht auswerten."), false, true); return; }

        SetDisk(file, Loc.Tr("Eingelegte Diskette"));
        // The warning is only shown when some tracks were bad.
        if (r.Bad > 0)
        {
            ContentNote.Text = Loc.Tr("Achtung: Einige Spuren waren fehlerhaft – Einträge können fehlen oder unvollständig sein.");
            ContentNote.Visibility = Visibility.Visible;
        }
    }
}
