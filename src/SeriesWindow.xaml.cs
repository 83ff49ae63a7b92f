/*
 * Runs a series backup of several floppy disks from one WPF window and shows each disk's result.
 * The window collects the folder, prefix, start number and SCP choice, and builds SeriesOptions
 * from the host's current drive. It runs SeriesBackup on a worker thread and brings its phase,
 * format, progress and result events back to the UI thread with Dispatcher.BeginInvoke. The host
 * brackets each run with BeginTool and EndTool. A close requested during a run is postponed until
 * the run has wound down. Results gather in _done, which feeds the list, the summary line, the
 * HTML report and the labelling callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

/// <summary>Sichert eine Serie von Disketten am Stueck (siehe SeriesBackup): Diskette rein, RetroFluxer liest sie, prueft das Ergebnis, Diskette raus — fuer die naechste. Jede Diskette bekommt ein eigenes Abbild mit eigener Protokolldatei.</summary>
public partial class SeriesWindow : Window
{
    private readonly IDriveHost _host;
    private readonly AppSettings _s;
    private readonly Func<IFluxDevice>? _open;   // null: der Stick an Port/Drive
    /// <summary>
    /// Set from the worker thread once the run is wired up and cleared on the UI thread afterwards;
    /// non-null means a series is running, which Running, Activated, Closing and Now_Click rely on.
    /// </summary>
    private SeriesBackup? _run;
    /// <summary>
    /// Volatile because Stop_Click writes it on the UI thread while the worker's cancel callback
    /// reads it.
    /// </summary>
    private volatile bool _stop;
    /// <summary>
    /// Marks a close that was refused during a run, so Start_Click closes the window once cleanup
    /// is done.
    /// </summary>
    private bool _closing;

    public SeriesWindow(IDriveHost host, AppSettings settings, string folder, Func<IFluxDevice>? open = null)
    {
        _host = host; _s = settings; _open = open;
        InitializeComponent();
        HelpViewer.Register(this, "ref-series");
        // A remembered non-empty folder wins over the folder passed in.
        FolderBox.Text = _s.SeriesFolder.Length > 0 ? _s.SeriesFolder : folder;
        PrefixBox.Text = _s.SeriesPrefix;
        // Any stored value other than "always" or "never" falls back to the "needed" option.
        switch (_s.SeriesScp) { case "always": ScpAlways.IsChecked = true; break; case "never": ScpNever.IsChecked = true; break; default: ScpNeeded.IsChecked = true; break; }
        Map.Reset(80, 2);                       // die Flaeche faengt als 80-Spur-Amiga-Ebene an — sie passt sich an das erste Format an
        NextNumber();
        Idle(Loc.Tr("Bereit"), Loc.Tr("Erste Diskette einlegen und „Serie starten“ klicken."));
        UpdateSum();
        // During a run the drive line is left alone, so activating the window does not overwrite
        // it.
        Activated += (_, _) => { if (_run == null) DriveText.Text = _host.DriveInfo().Info; };
        Loc.Changed += Relabel;
        Closing += (_, e) =>
        {
            // Cancels this close and requests a stop; Start_Click calls Close again after the run
            // ends, when _run is null and the close goes through.
            if (_run != null) { e.Cancel = true; _closing = true; Stop_Click(this, new RoutedEventArgs()); }
        };
        // Copies the field values into the settings on every close, even if no series was started.
        Closed += (_, _) => { Loc.Changed -= Relabel; Save(); };
        DriveText.Text = _host.DriveInfo().Info;
    }

    /// <summary>Die Serie laeuft gerade — das Hauptfenster haelt den Laufwerk-Auswahl fest.</summary>
    public bool Running => _run != null;

    /// <summary>Spracheinstellung geaendert — die Beschreibungen der letzten Disketten in der neuen Sprache, oder eine frische Leerlaufanzeige, wenn noch nichts saß.</summary>
    private void Relabel()
    {
        UpdateSum();
        Sample();
        DriveText.Text = _host.DriveInfo().Info;   // eingelegte Diskette steht in der Spracheinstellung (leer / unformatiert …)
        Fill();
        if (_run == null) Idle(Loc.Tr("Bereit"), "");
    }

    private void Save()
    {
        _s.SeriesFolder = FolderBox.Text.Trim();
        _s.SeriesPrefix = PrefixBox.Text;
        // Mirrors the constructor: anything not Always or Never is stored as "needed".
        _s.SeriesScp = ScpAlways.IsChecked == true ? "always" : ScpNever.IsChecked == true ? "never" : "needed";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.Tr("Ordner für die Abbilder"), InitialDirectory = FolderBox.Text };
        // A different folder may already hold files of a series, so the start number is
        // recomputed.
        if (dlg.ShowDialog(this) == true) { FolderBox.Text = dlg.FolderName; NextNumber(); }
    }

    private void Names_Changed(object sender, RoutedEventArgs e) => NextNumber();
    private void Number_Changed(object sender, TextChangedEventArgs e) => Sample();

    /// <summary>Im Zielordner gibt es zu diesem Namen oft schon welche (eine frueher begonnene Reihe) — nahtlos weiter statt bei 001.</summary>
    private void NextNumber()
    {
        NumberBox.Text = SeriesBackup.NextNumber(FolderBox.Text.Trim(), PrefixBox.Text).ToString();
        Sample();
    }

    /// <summary>
    /// Text that does not parse or falls outside 0–99999 yields 1; "abc" gives 1, "100000" gives 1,
    /// "42" gives 42.
    /// </summary>
    private int Number => int.TryParse(NumberBox.Text, out var n) && n is >= 0 and <= 99999 ? n : 1;

    private void Sample()
    {
        // The check skips the update while SampleText is not yet assigned; with number 7 the
        // format 000 gives "007".
        if (SampleText != null) SampleText.Text = Loc.TrF($"Beispiel: {SeriesBackup.Clean(PrefixBox.Text, true)}{Number:000} - Workbench.adf");
    }

    // ----------------------------------------------------------------------
    // Lauf

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a second start while a run is active.
        if (_run != null) return;
        var dir = FolderBox.Text.Trim();
        try
        {
            // An empty or relative path is rejected through the same catch as a failing
            // CreateDirectory, so the message is shown and nothing starts.
            if (!Path.IsPathRooted(dir)) throw new IOException(Loc.Tr("Bitte einen Ordner für die Abbilder wählen."));
            Directory.CreateDirectory(dir);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Stores the choices before the run.
        Save();
        var d = _host.DriveInfo();
        // If the host refuses the tool, the method returns before any control is changed.
        if (!_host.BeginTool(Loc.Tr("Serien-Sicherung"))) return;
        var o = new SeriesOptions
        {
            Port = d.Port, Drive = d.Drive, FortyTrack = d.Type == "525_40", Drive525 = d.Type != "35", Density = d.Density,
            Folder = dir, Prefix = PrefixBox.Text, Start = Number, Retries = Math.Max(3, _s.Retries),
            Scp = ScpAlways.IsChecked == true ? SeriesScp.Always : ScpNever.IsChecked == true ? SeriesScp.Never : SeriesScp.Needed
        };
        _stop = false;
        Options.IsEnabled = false;
        StartBtn.Visibility = Visibility.Collapsed;
        StopBtn.Visibility = Visibility.Visible; StopBtn.IsEnabled = true;
        string? error = null;
        try
        {
            await Task.Run(() =>
            {
                // The device is opened and disposed on the worker thread, and the using disposes
                // it even when the run throws.
                using var device = _open is null ? new Greaseweazle(d.Port) : _open();
                var run = new SeriesBackup(device, o);
                // Events arrive on the worker thread; BeginInvoke queues them for the UI without
                // holding up the reader.
                run.PhaseChanged += (p, n) => Dispatcher.BeginInvoke(() => ShowPhase(p, n));
                // The map is reshaped to the detected cylinders and heads and numbering base
                // before progress events start painting it.
                run.FormatFound += (f, c, h, one) => Dispatcher.BeginInvoke(() => { Map.OneBased = one; Map.Reset(c, h); SubText.Text = f; });
                run.Progress += (ev, pct) => Dispatcher.BeginInvoke(() => { Map.Apply(ev); Prog.Value = pct; });
                run.Done += r => Dispatcher.BeginInvoke(() => AddResult(r));
                // Published only after all handlers are attached.
                _run = run;
                // The run polls this callback; it turns true on Stop or when the host cancels its
                // tool.
                run.Run(() => _stop || _host.ToolCancelled);
            });
        }
        catch (Exception ex) { error = ex.Message; }
        // Waits until the callbacks queued earlier by BeginInvoke have run, so the last AddResult
        // has filled _done before it is read below.
        await Dispatcher.InvokeAsync(() => { });
        _run = null;
        Options.IsEnabled = true;
        // The Now button is hidden too, since a waiting phase may have left it visible.
        StopBtn.Visibility = NowBtn.Visibility = Visibility.Collapsed;
        StartBtn.Visibility = Visibility.Visible;
        Prog.Value = 0;
        NextNumber();                                        // fuer die naechste Serie steht die naechste Nummer bereit
        // Reuses the summary that UpdateSum already wrote into SumText.
        var sum = _done.Count == 0 ? Loc.Tr("Keine Diskette gesichert") : SumText.Text;
        if (error != null)
        {
            Idle(Loc.Tr("Serie unterbrochen"), Loc.TrText(error));
            // Overrides the accent dot and glyph that Idle just set.
            StateDot.Background = TrackMap.BrushFor(TrackState.Bad); StateGlyph.Text = "\uE783";
        }
        else Idle(Loc.Tr("Serie beendet"), sum);
        _host.EndTool(Loc.Tr("Serien-Sicherung: ") + (error != null ? Loc.TrText(error) : sum), error == null);
        // Finishes a close postponed by the Closing handler; _run is null now, so it is not
        // cancelled again.
        if (_closing) Close();
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled so the stop is requested once; the worker sees the flag at its
        // next poll.
        _stop = true; StopBtn.IsEnabled = false;
        SubText.Text = Loc.Tr("Breche ab …");
    }

    /// <summary>
    /// The button is hidden at once so it cannot be pressed twice.
    /// </summary>
    private void Now_Click(object sender, RoutedEventArgs e) { NowBtn.Visibility = Visibility.Collapsed; _run?.ReadNow(); }

    private void ShowPhase(SeriesBackup.Phase p, int n)
    {
        // The button is offered only while the run waits for a disk to be inserted or removed.
        NowBtn.Visibility = p is SeriesBackup.Phase.WaitInsert or SeriesBackup.Phase.WaitRemove ? Visibility.Visible : Visibility.Collapsed;
        switch (p)
        {
            case SeriesBackup.Phase.WaitInsert:
                // The first disk gets its own wording; later prompts include the next number.
                State("\uE896", "Accent", _done.Count == 0 ? Loc.TrF($"Diskette {n} einlegen") : Loc.TrF($"Nächste Diskette einlegen (Nr. {n})"), Loc.Tr("RetroFluxer wartet auf die Diskette."));
                Prog.Value = 0; break;
            case SeriesBackup.Phase.Detect:
                // Each disk starts a new log file on the host.
                _host.NewDisk(Loc.TrF($"Serien-Sicherung · Diskette {n}"));   // die Protokolldatei je Diskette neu
                Map.Reset(80, 2);                                             // das Format meldet sich waehrend der Erkennung selbst (FormatFound)
                State("\uE721", "Accent", Loc.TrF($"Diskette {n}: Format wird erkannt …"), ""); break;
            case SeriesBackup.Phase.Read:
                State("\uE768", "Accent", Loc.TrF($"Diskette {n} wird gelesen …")); break;
            case SeriesBackup.Phase.Save:
                State("\uE74E", "Accent", Loc.TrF($"Diskette {n} wird geprüft und gespeichert …")); break;
            case SeriesBackup.Phase.WaitRemove:
                if (_done.Count > 0)                  // gerufen, ohne dass eine Diskette fertig war (Serie ohne Diskette beendet)
                {
                    var last = _done[^1];
                    // Good, Failed and every other verdict each get their own glyph.
                    var glyph = last.Verdict == SeriesVerdict.Good ? "\uE73E" : last.Verdict == SeriesVerdict.Failed ? "\uE783" : "\uE7BA";
                    // Empty name, format or note parts are dropped before joining.
                    State(glyph, null, Loc.TrF($"Diskette {last.VerdictText} – bitte herausnehmen"), string.Join(" · ", new[] { last.Name, last.Format, last.Note }.Where(x => x.Length > 0)));
                    // State was called with a null brush, so the dot keeps this verdict colour
                    // instead of the accent.
                    StateDot.Background = BrushFor(last.Verdict);
                    Prog.Value = 100;
                }
                break;
        }
    }

    private void State(string glyph, string? brush, string text, string? sub = null)
    {
        StateGlyph.Text = glyph;
        // A resource reference follows theme changes; a null brush keeps the current dot colour.
        if (brush != null) StateDot.SetResourceReference(Border.BackgroundProperty, brush);
        StateText.Text = text;
        // A null sub leaves the existing subtitle.
        if (sub != null) SubText.Text = sub;
    }

    private void Idle(string text, string sub) => State("\uE768", "Accent", text, sub);

    // ----------------------------------------------------------------------
    // Ergebnisse

    private readonly List<SeriesResult> _done = new();

    private void AddResult(SeriesResult r)
    {
        _done.Add(r);
        // Rebuilds every row, so the list always matches _done in order.
        Fill();
        List.ScrollIntoView(List.Items[^1]);
        UpdateSum();
        // Good verdicts play the asterisk sound; every other verdict plays the exclamation sound.
        if (_s.PlaySound) (r.Verdict == SeriesVerdict.Good ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Exclamation).Play();
        _host.ToolLog(Loc.TrF($"Diskette {r.Number}: {r.VerdictText} · {r.Format} {r.Name} {r.Found}/{r.Total} · {r.Note} → {string.Join(", ", r.Files.Select(Path.GetFileName))}"));
    }

    /// <summary>
    /// A fresh list of rows replaces ItemsSource, and each row reads its texts anew, which is what
    /// Relabel depends on.
    /// </summary>
    private void Fill() => List.ItemsSource = _done.Select(r => new Row(r)).ToList();

    private sealed record Row(SeriesResult R)
    {
        public Brush Brush => BrushFor(R.Verdict);
        /// <summary>
        /// A dash marks a disk for which no image file was written.
        /// </summary>
        public string No => R.Files.Count > 0 ? $"{R.Number:000}" : "–";
        public string Name => R.Name;
        public string Format => R.Format;
        public string Verdict => R.VerdictText;
        public string Sectors => R.Total > 0 ? $"{R.Found} / {R.Total}" : "";
        public string Note => R.Note;
        /// <summary>
        /// The tooltip lists file names, note and duration with empty entries removed; 125 seconds
        /// shows as "2:05".
        /// </summary>
        public string Tip => string.Join("\n", R.Files.Select(Path.GetFileName).Append(R.Note).Append(Loc.TrF($"Dauer: {(int)R.Duration.TotalMinutes}:{R.Duration.Seconds:00} Minuten")).Where(x => !string.IsNullOrEmpty(x)));
    }

    /// <summary>
    /// Faulty disks reuse the busy track colour; any verdict not listed falls back to the erased
    /// colour.
    /// </summary>
    private static Brush BrushFor(SeriesVerdict v) => TrackMap.BrushFor(v switch
    {
        SeriesVerdict.Good => TrackState.Good,
        SeriesVerdict.Protected => TrackState.Protected,
        SeriesVerdict.Faulty => TrackState.Busy,
        SeriesVerdict.Failed => TrackState.Bad,
        _ => TrackState.Erased
    });

    private void UpdateSum()
    {
        ReportBtn.IsEnabled = _done.Count > 0;
        LabelBtn.IsEnabled = Labels != null && _done.Any(r => r.Files.Count > 0);
        // Groups are ordered by the verdict's enum value, giving for example "3 Disketten: 2 … · 1
        // …".
        SumText.Text = _done.Count == 0 ? Loc.Tr("Noch keine Diskette gesichert")
            : (_done.Count == 1 ? Loc.Tr("1 Diskette") : Loc.TrF($"{_done.Count} Disketten")) + ": "
              + string.Join(" · ", _done.GroupBy(r => r.Verdict).OrderBy(g => g.Key).Select(g => $"{g.Count()} {g.First().VerdictText}"));
    }

    private void Report_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Writes beside the last saved image, or into the folder box when no result has files.
            var dir = _done.SelectMany(r => r.Files).Select(Path.GetDirectoryName).LastOrDefault() ?? FolderBox.Text.Trim();
            // The name uses the start time of the first result; the button is enabled only when
            // _done is non-empty.
            var path = Path.Combine(dir, Loc.TrF($"Serien-Sicherung {_done[0].Started:yyyy-MM-dd HH-mm}.html"));
            // The version is written as three parts, or as an empty string when the assembly has
            // none.
            File.WriteAllText(path, SeriesBackup.Html(_done, typeof(SeriesWindow).Assembly.GetName().Version?.ToString(3) ?? ""));
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        var d = FolderBox.Text.Trim();
        // Does nothing when the folder does not exist.
        if (Directory.Exists(d)) Process.Start(new ProcessStartInfo(d) { UseShellExecute = true });
    }

    /// <summary>Bekommt die Pfade der gesicherten Abbilder; ohne sie bleibt „Auszeichnen“ aus.</summary>
    public Action<string[]>? Labels;

    /// <summary>
    /// Passes only the first file of each result, and only files that still exist.
    /// </summary>
    private void Labels_Click(object sender, RoutedEventArgs e) =>
        Labels?.Invoke(_done.Where(r => r.Files.Count > 0 && File.Exists(r.Files[0])).Select(r => r.Files[0]).ToArray());

    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Rows without files, or whose first file has disappeared, are ignored.
        if (List.SelectedItem is Row { R.Files.Count: > 0 } r && File.Exists(r.R.Files[0])) _host.ShowImage(r.R.Files[0]);
    }
}
