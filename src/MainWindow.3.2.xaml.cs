/*
 * Verifies a freshly read copy against the analysed original for G64, ATX and WOZ images, and
 * exposes helpers the copy wizard calls: the VICE boot probe, log slices, a map snapshot, device
 * labels and the save folder. Each verifier marks every track on the track map and returns a pass
 * flag with a localized summary. It returns null when the copy could not be read, so "not checked"
 * stays distinct from "failed". Temporary files are recorded in the analysis' file list. The rest
 * holds the window's state fields, constructor event wiring and window placement.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only even keys with data are compared; key / 2 is the cylinder, so key 36 reports as
    /// cylinder 18. Only fully matching sector tracks count in Good; special tracks that match are
    /// marked Odd and are not counted.
    /// </summary>
    static (List<(int Track, TrackState State, string Text)> Tracks, int Good) CompareC64(G64 orig, G64 copy)
    {
        var list = new List<(int, TrackState, string)>(); int good = 0;
        foreach (var (key, (data, sc)) in orig.RawTracks.Where(t => t.Key % 2 == 0 && t.Value.Data.Length > 0).OrderBy(t => t.Key))
        {
            int cyl = key / 2;
            // A track missing or empty on the copy is Bad without analysis.
            if (!copy.RawTracks.TryGetValue(key, out var cop) || cop.Data.Length == 0)
            { list.Add((cyl, TrackState.Bad, "auf der Kopie leer")); continue; }
            // Each side is decoded with its own density zone, so a copy written in another zone
            // can still yield equal sectors here.
            var (track, sectors) = G64.AnalyzeTrack(key, data, sc);
            var (_, csectors) = G64.AnalyzeTrack(key, cop.Data, cop.Speed);
            if (sectors.Count > 0)
            {
                // A sector counts only if the copy has the same key with byte-equal content. Extra
                // sectors present only on the copy are ignored.
                int same = sectors.Count(kv => csectors.TryGetValue(kv.Key, out var c) && c.AsSpan().SequenceEqual(kv.Value));
                if (same == sectors.Count) { good++; list.Add((cyl, TrackState.Good, $"{same} Sektoren gleich")); }
                else list.Add((cyl, TrackState.Bad, $"{sectors.Count - same} von {sectors.Count} Sektoren abweichend"));
            }
            else
            {
                // Sonderspur: stimmig, wenn Länge (±1 %) und Dichtezone wie beim Original
                double diff = (double)Math.Abs(cop.Data.Length - data.Length) / Math.Max(1, data.Length);
                // The difference is relative to the original length. For an original of 7000
                // bytes, a copy of 7060 gives 0.0086, which passes if the zone matches. A copy of
                // 7080 gives 0.0114, which is Bad.
                bool sameSpur = diff <= 0.01 && cop.Speed == sc;
                list.Add((cyl, sameSpur ? TrackState.Odd : TrackState.Bad,
                    sameSpur ? $"Sonderspur: Länge und Dichte wie das Original ({track.Syncs} Syncs)"
                             : $"Sonderspur: Länge {diff * 100:0.0} % anders bzw. andere Dichtezone"));
            }
        }
        return (list, good);
    }
    /// <summary>ATX-Kopie gegen das ATX-Original: jeder Sektor muss vorhanden sein, Lage (±300), Kontrollsummen-
    /// Status und bei Datensektoren die Sektordaten (bis zum schwachen Bereich, sonst 128 Bytes) gleich.</summary>
    async Task<(bool Ok, string Summary)?> WizVerifyAtxAsync(WizardAnalysis a)
    {
        // The temp path is recorded before reading, so it is listed even when the read fails and
        // null is returned.
        string copyPath = WizTemp(".atx"); a.Files.Add(copyPath);
        if (!await RunNativeAtxReadAsync(copyPath)) return null;
        var copy = AtxImage.Parse(File.ReadAllBytes(copyPath));
        int good = 0, bad = 0;
        foreach (var track in a.Atx!.Tracks.Values)
        {
            // If the copy lacks this track, other is null, every match below is null, and all its
            // sectors count as bad.
            copy.Tracks.TryGetValue(track.Number, out var other);
            int trackBad = 0;
            foreach (var sector in track.Sectors)
            {
                // The first copy sector with the same number is taken when it lies within 300 of
                // the original position, has equal status bits under the 0x38 mask, and has data
                // exactly when the original does.
                var match = other?.Sectors.FirstOrDefault(x =>
                    x.Number == sector.Number && Math.Abs(x.Position - sector.Position) < 300 &&
                    (x.Status & 0x38) == (sector.Status & 0x38) && (x.Data == null) == (sector.Data == null));
                // Data sectors compare only up to WeakOffset when it is set, otherwise 128 bytes.
                // WeakOffset 40 compares bytes 0–39. WeakOffset 0 compares nothing and always
                // passes.
                if (match == null || (sector.Data != null &&
                    !sector.Data.AsSpan(0, sector.WeakOffset >= 0 ? sector.WeakOffset : 128)
                               .SequenceEqual(match.Data!.AsSpan(0, sector.WeakOffset >= 0 ? sector.WeakOffset : 128))))
                    trackBad++;
            }
            // Tracks are counted per original track; tracks present only on the copy are never
            // examined.
            if (trackBad == 0) good++; else bad++;
            Map.Apply(new TrackEvent(track.Number, 0, trackBad == 0 ? TrackState.Good : TrackState.Bad,
                trackBad == 0 ? Loc.TrF($"{track.Sectors.Count} Sektoren wie das Original")
                              : Loc.TrF($"{trackBad} von {track.Sectors.Count} Sektoren anders als das Original")));
        }
        // With no tracks at all, bad stays 0 and the result is ok.
        bool ok = bad == 0;
        string summary = ok ? Loc.TrF($"Alle {good} Spuren entsprechen dem Original – Sektoren, Lage, Status und Daten.")
                            : Loc.TrF($"{bad} von {good + bad} Spuren weichen vom Original ab.");
        StatusLine.Text = MapSummary.Text = Loc.Tr("Kopie prüfen: ") + summary;
        Log(Loc.Tr("Kopie prüfen: ") + summary);
        return (ok, summary);
    }

    /// <summary>WOZ-Kopie gegen das WOZ-Original: Spuren mit 16 Sektoren müssen dieselben Daten liefern,
    /// eigene Formate dieselbe Sektorzahl und Länge (±1 %).</summary>
    async Task<(bool Ok, string Summary)?> WizVerifyWozAsync(WizardAnalysis a)
    {
        var def = DiskDefs.Get(CopyFmt);
        // An unknown copy format gives null, i.e. no verification, not a failure.
        if (def == null) return null;
        string copyPath = WizTemp(".woz"); a.Files.Add(copyPath);
        if (!await RunNativeReadAsync(device: null, copyPath, cyl: null, def) || !File.Exists(copyPath)) return null;
        var copyTracks = WozImage.Read(File.ReadAllBytes(copyPath)).Tracks;
        // Sectors yields a flat buffer with 4096 bytes per track key and a per-key sector count. A
        // 16-sector track therefore fills its whole slot, 256 bytes per sector.
        var (origSec, origIdx) = WozImage.Sectors(a.Woz!);
        var (copySec, copyIdx) = WozImage.Sectors(copyTracks);
        int good = 0, bad = 0;
        foreach (var (key, _) in a.Woz!)
        {
            // A key missing from either count dictionary reads as 0 sectors.
            int o = origIdx.GetValueOrDefault(key), c = copyIdx.GetValueOrDefault(key);
            bool spurOk;
            string text;
            if (o == 16)
            {
                // A 16-sector track passes only if the copy also decodes 16 sectors and the whole
                // 4096-byte slot is identical.
                spurOk = c == 16 && origSec.AsSpan(key * 4096, 4096).SequenceEqual(copySec.AsSpan(key * 4096, 4096));
                text = spurOk ? Loc.Tr("16 Sektoren wie das Original") : Loc.TrF($"{c}/16 Sektoren, Daten anders als das Original");
            }
            else
            {
                // A track missing on the copy gets diff 1, i.e. 100 %, and fails. With 50000 bits
                // against 50400, diff is 0.008 and passes if the sector counts match.
                double diff = copyTracks.TryGetValue(key, out var oc)
                    ? (double)Math.Abs(oc.Length - a.Woz[key].Length) / a.Woz[key].Length : 1;
                spurOk = c == o && diff <= 0.01;
                text = spurOk ? Loc.TrF($"eigenes Format: Länge und Sektorzahl wie das Original ({a.Woz[key].Length:N0} Bit)")
                              : Loc.TrF($"eigenes Format: {c} statt {o} Sektoren bzw. Länge {diff * 100:0.0} % anders");
            }
            if (spurOk) good++; else bad++;
            // Passing standard tracks show Good, passing custom-format tracks Odd.
            Map.Apply(new TrackEvent(key, 0, spurOk ? (o == 16 ? TrackState.Good : TrackState.Odd) : TrackState.Bad, text));
        }
        bool ok = bad == 0;
        string summary = ok ? Loc.TrF($"Alle {good} Spuren entsprechen dem Original.")
                            : Loc.TrF($"{bad} von {good + bad} Spuren weichen vom Original ab.");
        StatusLine.Text = MapSummary.Text = Loc.Tr("Kopie prüfen: ") + summary;
        Log(Loc.Tr("Kopie prüfen: ") + summary);
        return (ok, summary);
    }

    /// <summary>
    /// An empty string from Resolve means VICE was not found, so no probe is offered.
    /// </summary>
    internal bool WizCanProbe(WizardAnalysis a) =>
        a?.G64 != null && Emulators.Resolve(Emulators.Vice, _s.EmulatorPath("vice")) != "";

    internal async Task<BootProbe.Result?> WizBootProbeAsync(WizardAnalysis a)
    {
        // Without a copy image, verification runs first; a null result from it aborts. The next
        // check still aborts if no copy image exists afterwards.
        if (a.CopyG64 == null && await WizVerifyAsync(a) == null) return null;
        if (a.C64 == null || a.CopyG64 == null) return null;
        string vice = Emulators.Resolve(Emulators.Vice, _s.EmulatorPath("vice"));
        if (vice == "") return null;
        // Both images are written from memory to separate temp files, so VICE reads the exact
        // analysed bytes.
        string orig = WizTemp(".g64"), copy = WizTemp(".g64");
        File.WriteAllBytes(orig, a.C64.G64); File.WriteAllBytes(copy, a.CopyG64);
        a.Files.Add(orig); a.Files.Add(copy);
        string dir = Path.Combine(Path.GetTempPath(), "RetroFluxer");
        // The cycle budget depends on the detected protection. The log shows it in whole millions
        // by integer division.
        long cycles = BootProbe.CyclesFor(a.Report.ProtectionId);
        // The cancel flag is reset so an earlier cancel does not stop this run. The probe polls it
        // through the last callback.
        SetBusy(true); Prog.IsIndeterminate = true; _cancelRequested = false;
        Log(Loc.TrF($"> Startprobe in VICE: Original und Kopie je {cycles / 1_000_000} Mio. Takte (Warp, echte 1541) – {vice}"));
        BootProbe.Result? r = null; string? err = null;
        try
        {
            // The probe runs on the thread pool, so status text is marshalled back with
            // BeginInvoke.
            r = await Task.Run(() => BootProbe.Run(vice, orig, copy, cycles, dir,
                s => Dispatcher.BeginInvoke(() => StatusLine.Text = Loc.TrText(s)), () => _cancelRequested));
        }
        catch (Exception e) { err = e.Message; }
        // Busy state is cleared whether the probe returned, failed or threw.
        Prog.IsIndeterminate = false; SetBusy(false);
        // Priority: the probe's verdict, then cancellation, then the exception message, then the
        // generic no-image text.
        string summary = r != null ? Loc.TrText(r.Verdict)
                       : _cancelRequested ? Loc.Tr("Startprobe abgebrochen.")
                       : Loc.Tr("Startprobe fehlgeschlagen: ") + (err ?? Loc.Tr("VICE lieferte kein Bild."));
        StatusLine.Text = MapSummary.Text = summary;
        Log(Loc.Tr("Startprobe: ") + summary);
        // Both screenshots are recorded with the other files only when a result exists.
        if (r != null) { a.Files.Add(r.OrigPng); a.Files.Add(r.CopyPng); }
        return r;
    }

    /// <summary>
    /// Null when the image is absent or no emulator handles it for the current system.
    /// </summary>
    internal string? WizEmulatorName(string? image) =>
        image != null && File.Exists(image) && Emulators.ForFile(image, _system) is { } e ? Loc.TrText(e.Name) : null;
    internal bool WizRunEmulator(string? image) => RunEmulator(image);

    /// <summary>
    /// The mark is the current log length; pass it to WizLogSince later to get what was logged
    /// since.
    /// </summary>
    internal int WizLogMark => LogBox.Text.Length;
    internal string WizLogSince(int mark)
    {
        string all = LogBox.Text;
        // With mark 120 and a 200-character log, characters 120–199 come back without surrounding
        // newlines. If the log has shrunk below the mark, the whole log is returned.
        return (mark > all.Length ? all : all[mark..]).Trim('\n');
    }

    internal (string? Png, string Summary, string Counts) WizMapSnapshot()
    {
        string summary = MapSubtitle.Text + (MapSummary.Text.Length > 0 ? " – " + MapSummary.Text : "");
        // Only states with a non-zero count appear, joined with " · ".
        string counts = string.Join(" · ", Map.Count().Where(kv => kv.Value > 0)
            .Select(kv => $"{Loc.TrText(TrackMap.TextFor(kv.Key))}: {kv.Value}"));
        try
        {
            int w = (int)Math.Ceiling(Map.ActualWidth), h = (int)Math.Ceiling(Map.ActualHeight);
            // A map smaller than 20 pixels in either direction is treated as not laid out, and no
            // image is made.
            if (w < 20 || h < 20) return (null, summary, counts);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // The card background is drawn first so transparent parts of the map get an opaque
                // backdrop. A fixed dark colour is used when the resource is missing.
                dc.DrawRectangle(TryFindResource("Card") as Brush ?? new SolidColorBrush(Color.FromRgb(30, 32, 38)),
                    null, new Rect(0, 0, w, h));
                dc.DrawRectangle(new VisualBrush(Map), null, new Rect(0, 0, w, h));
            }
            const int ss = 3;                                  // 1,5-fache Auflösung für scharfe Kreise und Schrift
            // For an 801×400 map, the bitmap is 1201×600 at 144 dpi; integer division rounds down.
            var bmp = new RenderTargetBitmap(w * ss / 2, h * ss / 2, 96 * ss / 2, 96 * ss / 2, PixelFormats.Pbgra32);
            bmp.Render(dv);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return (Convert.ToBase64String(ms.ToArray()), summary, counts);
        }
        catch { return (null, summary, counts); }
    }

    /// <summary>
    /// Without a separate target drive, the target is the source label with a note that the disk
    /// was swapped.
    /// </summary>
    internal (string Drive, string Source, string Target) WizDevices()
    {
        string source = MultiDevice ? SourceLabel + " · " + DriveTypeText(CopySource.Item3)
                      : Loc.TrF($"Laufwerk {CurrentDrive} · {DriveTypeText(DriveType)}");
        string target = (CopyTargetDrive is { } c)
            ? (MultiDevice ? TargetLabel + " · " + DriveTypeText(c.Type) : Loc.TrF($"Laufwerk {c.Drive} · {DriveTypeText(c.Type)}"))
            : source + Loc.Tr(" (dasselbe Laufwerk, Diskette gewechselt)");
        // An empty device info falls back to the generic device name.
        string drive = _gwInfo.Length > 0 ? _gwInfo : Loc.Tr("Greaseweazle");
        return (drive, source, target);
    }

    /// <summary>
    /// Uses the folder box only when it is non-blank and exists, otherwise the user's documents
    /// folder.
    /// </summary>
    internal string WizSaveDir => FolderBox.Text.Trim() is { Length: > 0 } f && Directory.Exists(f) ? f
        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    internal void WizFinished(WizardOutcome o) => Log(Loc.TrText(CopyAdvisor.Describe(o)));
    internal void WizLog(string line) => Log(line);
    internal string WizVersion => AppVersion;

    string _copyTargetTag = "";
    string _copySourceTag = "";
    List<ProbedDrive> _probedDrives = new();
    List<FluxDeviceInfo> _devices = new();
    List<FluxDeviceInfo> _gwFound = new();
    string _gwInfo = "";
    /// <summary>
    /// Settings load in a field initializer, so they are ready before the constructor sets the
    /// language.
    /// </summary>
    readonly AppSettings _s = AppSettings.Load();
    /// <summary>
    /// Ticks once a second to show the elapsed job time as m:ss.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly StringBuilder _jobLog = new();
    string _system = "amiga", _format = "amiga.amigados";
    readonly DriveSound _sound = new();
    int _soundCyl = -1;
    (string Sys, string Sub) _da = ("", "");
    string _detectedPort = "";
    double _fluxPctScale = 1;
    string _lastWriteFolder = "";
    string _analysisSystem = "amiga";
    string _analysisTitle = "", _analysisSub = "";
    readonly Dictionary<TrackState, (TextBlock Name, TextBlock Count)> _legendRows = new();
    bool _legendSide = true;

    public MainWindow()
    {
        Loc.SetLanguage(_s.Language);
        InitializeComponent();
        HelpViewer.Register(this, () => HelpTopic);
        FitToWorkArea();
        RestoreWindowPlacement();
        VersionText.Text = "Version " + (typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0");
        Title = Loc.TrF($"RetroFluxer v{AppVersion} - Disketten bitgenau sichern");
        // A language change rebuilds the title and legend on the UI thread. Errors from UpdateAll
        // are swallowed so the switch itself cannot fail.
        Loc.Changed += () => Dispatcher.Invoke(() =>
        {
            Title = Loc.TrF($"RetroFluxer v{AppVersion} - Disketten bitgenau sichern");
            BuildLegend(); try { UpdateAll(); } catch { }
        });
        Map.HoverText += t => HoverText.Text = t ?? Loc.Tr("Maus über eine Spur halten – hier stehen die Einzelheiten.");
        Map.Changed += UpdateLegendCounts;
        Map.TrackClicked += Map_TrackClicked;
        _timer.Tick += (_, _) => ElapsedText.Text = (DateTime.Now - _jobStart).ToString(@"m\:ss");

        Theme.Apply(_s.DarkMode);
        ThemeToggle.IsChecked = _s.DarkMode;
        BuildLegend();
        Loaded += async (_, _) => await InitAsync();
        // While a job runs, closing needs confirmation; declining cancels the close. Otherwise the
        // job is told to stop, the sound is released and settings are saved unless a configuration
        // was imported.
        Closing += (_, e) =>
        {
            if (_busy && MessageBox.Show(Loc.Tr("Ein Vorgang läuft noch. Abbrechen und beenden?"), "RetroFluxer",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) { e.Cancel = true; return; }
            _cancelRequested = true; _sound.Dispose();
            if (!_configurationImported) SaveSettings();
        };
        Closed += (_, _) => { _xrayWin?.Close(); CleanArchiveImages(); };
        Drop += Window_Drop;
        // Only file drops show the copy cursor; everything else is refused.
        DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
    }

    /// <summary>
    /// Clamps minimum and start size to the work area and centres the window on it. Compact mode is
    /// chosen when the work area is under 860 units tall.
    /// </summary>
    void FitToWorkArea()
    {
        var wa = SystemParameters.WorkArea;
        MinWidth = Math.Min(MinWidth, wa.Width);             // kleine Displays: MinWidth nie größer als die Arbeitsfläche
        MinHeight = Math.Min(MinHeight, wa.Height);
        Width = Math.Min(Width, wa.Width);                   // Startgröße der Arbeitsfläche anpassen
        Height = Math.Min(Height, wa.Height);
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = wa.Left + (wa.Width - Width) / 2;
        Top = wa.Top + (wa.Height - Height) / 2;
        _compact = wa.Height < 860;
    }
    void RestoreWindowPlacement()
    {
        // Bounds are restored only with four values and at least 200×150, the same limits
        // SaveWindowPlacement enforces.
        if (_s.WindowBounds is { Length: 4 } b && b[2] >= 200 && b[3] >= 150)
        {
            var virt = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            // A title-bar strip 30 high, inset 40 on each side, must start on screen. For bounds
            // 100, 50, 1200, 800, the strip is 140, 50, 1120, 30.
            var grab = new Rect(b[0] + 40, b[1], Math.Max(100, b[2] - 80), 30);    // genug Titelleiste zum Anfassen
            if (virt.Contains(grab.TopLeft) && virt.IntersectsWith(grab))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;              // Größe und Position wiederherstellen
                Width = Math.Max(MinWidth, Math.Min(b[2], virt.Width));
                Height = Math.Max(MinHeight, Math.Min(b[3], virt.Height));
                Left = b[0]; Top = b[1];
            }
            // Maximized state is restored even when the saved position was rejected.
            if (_s.WindowMaximized) WindowState = WindowState.Maximized;
        }
        else WindowState = WindowState.Maximized;                                  // Erststart: ganzer Bildschirm
    }
    void SaveWindowPlacement()
    {
        // When maximized or minimized, RestoreBounds is used so the normal size is saved.
        var r = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        if (r.IsEmpty || r.Width < 200 || r.Height < 150) return;
        _s.WindowBounds = [Math.Round(r.Left), Math.Round(r.Top), Math.Round(r.Width), Math.Round(r.Height)];
        _s.WindowMaximized = WindowState == WindowState.Maximized;
    }
}
