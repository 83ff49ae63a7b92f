/*
 * Collects disk image files that are picked, dropped or found in whole folder trees, and shows
 * only those that fit the chosen target format. It then converts them one after another on
 * background threads. `_all` holds every collected file with the folder it was found under. `Fill`
 * rebuilds the visible `_rows` from `_all` through `ImageConverter.Fits`. `RunAsync` walks a
 * snapshot of `_rows`, works out each output folder with `FolderFor`, and sends progress from
 * `ImageConverter.Convert` back to the dispatcher. While `_run` is set, adding, removing and
 * refilling are blocked; closing cancels both token sources and writes the options back to the
 * settings.
 */
using RetroFluxer.Controls;
using RetroFluxer.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RetroFluxer;

/// <summary>
/// Umwandeln: ein oder mehrere Abbilder, oder alle in einem Ordner (auch in
/// den Unterordnern), in ein anderes Abbildformat.
/// </summary>
public partial class ConvertWindow : Window
{
    /// <summary>
    /// Settings read in the constructor and written back and saved in the Closing handler.
    /// </summary>
    private readonly AppSettings _s;
    /// <summary>
    /// Callback that `View_Click` passes a result path to.
    /// </summary>
    private readonly Action<string> _view;
    /// <summary>
    /// Non-null only while `RunAsync` is between its start and its end; drop, delete, add, `Fill`
    /// and a second start all check it.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// Token source of the most recent `AddAsync`; Closing cancels it so that a scan still in
    /// progress adds nothing.
    /// </summary>
    private CancellationTokenSource? _collect;
    /// <summary>
    /// Set in the Closing handler so that a pending `FillAsync` or `RunAsync` no longer touches the
    /// controls.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Generation counter: each `FillAsync` takes the next number, and only the call still holding
    /// the latest number writes the rows.
    /// </summary>
    private int _fill;

    /// <summary>
    /// An expression-bodied property, so each access builds a new array with freshly translated
    /// texts. The order sets the combo box order, and the first entry is the fallback when the
    /// saved target is not found.
    /// </summary>
    private static (ConvTarget Target, string Name, string Tip)[] Targets =>
    [
        (ConvTarget.Sector, Loc.Tr("Sektorabbild passend zum System"),
            Loc.Tr("ADF, D64, D71, D81, ST, IMG, ATR oder DO/PO – aus Flux- und Spurabbildern. Ein Kopierschutz geht dabei verloren.")),
        (ConvTarget.Protected, Loc.Tr("Mit Kopierschutz (G64, STX, WOZ)"),
            Loc.Tr("C64 als G64, Atari ST als STX, Apple II als WOZ – aus Flux-Abbildern (SCP, KryoFlux, A2R) sowie NIB und NBZ.")),
        (ConvTarget.G64, "C64: G64", Loc.Tr("Aus Flux-Abbildern, NIB, NBZ und D64.")),
        (ConvTarget.Nib, "C64: NIB", Loc.Tr("Aus Flux-Abbildern, G64, NBZ und D64.")),
        (ConvTarget.Nbz, "C64: NBZ", Loc.Tr("Aus Flux-Abbildern, G64, NIB und D64.")),
        (ConvTarget.St, "Atari ST: ST", Loc.Tr("Sektorabbild ohne Kopierschutz – aus MSA, STX, IPF, HFE und Flux-Abbildern.")),
        (ConvTarget.Stx, "Atari ST: STX", Loc.Tr("Spurabbild mit Kopierschutz – aus Flux-Abbildern (SCP, KryoFlux, A2R).")),
        (ConvTarget.Msa, "Atari ST: MSA", Loc.Tr("Gepacktes Sektorabbild – aus ST, STX, IPF, HFE und Flux-Abbildern.")),
        (ConvTarget.Woz, "Apple II: WOZ", Loc.Tr("Aus Flux-Abbildern, DO, PO und DSK.")),
        (ConvTarget.Do, "Apple II: DO", Loc.Tr("Sektoren in der Reihenfolge von DOS 3.3 – aus PO, DSK, WOZ und Flux-Abbildern.")),
        (ConvTarget.Po, "Apple II: PO", Loc.Tr("Sektoren in der Reihenfolge von ProDOS – aus DO, DSK, WOZ und Flux-Abbildern.")),
        (ConvTarget.Hfe, "Gotek: HFE", Loc.Tr("Für Laufwerks-Emulatoren mit HxC oder FlashFloppy – aus ADF, ST, MSA, IMG, D81, IPF, STX und Flux-Abbildern von Amiga, Atari ST und PC.")),
    ];

    /// <summary>Eine Zeile der Liste: ein Abbild und, sobald es umgewandelt ist, das Ergebnis.</summary>
    private sealed class Row(string file, string root) : INotifyPropertyChanged
    {
        /// <summary>
        /// `Root` is the folder the file was collected under; `FolderFor` uses it to mirror
        /// subfolders below an output folder.
        /// </summary>
        public string File { get; } = file;
        public string Root { get; } = root;
        public ConvResult? Result { get; private set; }
        public bool Busy { get; private set; }
        public int Percent { get; private set; }
        /// <summary>
        /// `.raw` files are shown by the name `ImageConverter.NameOf` gives, plus " (KryoFlux)";
        /// all other files are shown by their file name.
        /// </summary>
        public string Name { get; } = Path.GetExtension(file).Equals(".raw", StringComparison.OrdinalIgnoreCase)
            ? ImageConverter.NameOf(file) + " (KryoFlux)"
            : Path.GetFileName(file);
        public string System => Result?.System ?? "";
        /// <summary>
        /// While busy this shows the percentage, for example "37 %". For Ok or Warn it shows the
        /// output extension, so an output ending in ".g64" shows "G64" followed by the translated
        /// word.
        /// </summary>
        public string Verdict => Busy ? $"{Percent} %"
            : Result is null ? ""
            : Result.State switch
            {
                ConvState.Ok or ConvState.Warn =>
                    Path.GetExtension(Result.File).TrimStart('.').ToUpperInvariant() + " " + Loc.Tr("gespeichert"),
                ConvState.Skipped => Loc.Tr("übersprungen"),
                ConvState.Cancelled => Loc.Tr("abgebrochen"),
                _ => Loc.Tr("nicht möglich"),
            };
        /// <summary>
        /// For a cancelled row the detail text is hidden, so the status column already says enough.
        /// </summary>
        public string Note => Result?.State == ConvState.Cancelled ? "" : (Result?.Detail ?? "");
        public string Tip => File + (Result?.File is { } o ? "\n→ " + o : "") + (Note.Length > 0 ? "\n" + Note : "");
        public Brush Brush => Busy ? TrackMap.BrushFor(TrackState.Busy) : Result?.State switch
        {
            ConvState.Ok => ToolBrushes.Good,
            ConvState.Warn => ToolBrushes.Warn,
            ConvState.Failed => ToolBrushes.Bad,
            _ => ToolBrushes.None,
        };
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// All three values change together; raising PropertyChanged with a null name makes WPF
        /// refresh every binding, including the derived `Verdict`, `Brush`, `Tip` and `Note`.
        /// </summary>
        public void Set(bool busy, int percent, ConvResult? r)
        { Busy = busy; Percent = percent; Result = r; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null)); }
    }

    /// <summary>
    /// `_rows` is the subset of `_all` that fits the current target; `_all` keeps every file so
    /// that switching the target can bring rows back.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = [];
    private readonly List<(string File, string Root)> _all = [];

    public ConvertWindow(AppSettings settings, Action<string> view)
    {
        _s = settings;
        _view = view;
        InitializeComponent();
        HelpViewer.Register(this, "ref-convert");
        List.ItemsSource = _rows;
        foreach (var t in Targets)
            TargetBox.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = t.Name, Tag = t.Target });
        // The Tag's string is the enum name, as written in the Closing handler; when no name
        // matches, the first entry is selected.
        TargetBox.SelectedItem = TargetBox.Items.Cast<System.Windows.Controls.ComboBoxItem>()
            .FirstOrDefault(i => i.Tag.ToString() == _s.ConvertTarget)
            ?? TargetBox.Items[0];
        FolderBox.Text = _s.ConvertFolder;
        IncompleteCheck.IsChecked = _s.ConvertIncomplete;
        (_s.ConvertFolder.Length > 0 && _s.ConvertToFolder ? FolderRadio : BesideRadio).IsChecked = true;
        Closing += (_, _) =>
        {
            _closing = true;
            _run?.Cancel();
            _collect?.Cancel();
            // Read through `Target`, so a missing selection is saved as `Sector`.
            _s.ConvertTarget = Target.ToString();
            _s.ConvertFolder = FolderBox.Text.Trim();
            _s.ConvertIncomplete = IncompleteCheck.IsChecked == true;
            _s.ConvertToFolder = FolderRadio.IsChecked == true;
            _s.Save();
        };
        // `_all` is still empty here, so this only sets up the empty state and the button states.
        Fill();
    }

    /// <summary>
    /// Falls back to `Sector` when nothing is selected or the Tag is not a `ConvTarget`.
    /// </summary>
    private ConvTarget Target => (TargetBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is ConvTarget t ? t : ConvTarget.Sector;

    // ─── Aufnahme ────────────────────────────────────────────────

    private void Files_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Title = Loc.Tr("Abbilder wählen"),
            Filter = Loc.Tr("Disketten-Abbilder") + "|" + ImageConverter.Pattern + "|" + Loc.Tr("Alle Dateien") + "|*.*",
        };
        // Started without awaiting; `AddAsync` itself drops its result if a run has begun or the
        // window is closing.
        if (dlg.ShowDialog(this) == true) _ = AddAsync(dlg.FileNames);
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.Tr("Ordner mit Abbildern wählen") };
        if (dlg.ShowDialog(this) == true) _ = AddAsync([dlg.FolderName]);
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Drops are refused while a run is active, matching the check in `Window_Drop`.
        e.Effects = _run == null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (_run != null) return;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) _ = AddAsync(paths);
    }

    /// <summary>Nimmt Ordner samt Unterordnern mit.</summary>
    public async Task AddAsync(string[] paths)
    {
        // Each call makes a new token source, and only the newest one is reachable for Closing.
        var ct = (_collect = new CancellationTokenSource()).Token;
        var found = await Task.Run(() => ImageConverter.Collect(paths, ct), ct);
        // Scan results are discarded if the window closed or a run started during the scan, since
        // `_all` must not change under a run.
        if (ct.IsCancellationRequested || _run != null) return;
        // `HashSet.Add` returns false for a path already present. This skips files that are
        // already listed and also repeats within `found`, for example when a folder and a file
        // inside it are dropped together.
        var known = _all.Select(x => x.File).ToHashSet();
        _all.AddRange(found.Where(x => known.Add(x.Path)));
        Fill();
    }

    private void Clear_Click(object sender, RoutedEventArgs e) { _all.Clear(); Fill(); }

    /// <summary>Löscht die markierte Zeile aus der Liste.</summary>
    private void List_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete || _run != null) return;
        if (List.SelectedItem is not Row r) return;
        // The file is removed from `_all` as well, or the next `Fill` would bring the row back.
        _all.RemoveAll(x => x.File == r.File);
        _rows.Remove(r);
        Summary();
    }

    private void Target_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        TargetText.Text = Targets.First(t => t.Target == Target).Tip;
        // The incomplete option applies only to sector-type targets; `RunAsync` ignores the box
        // when it is disabled.
        IncompleteCheck.IsEnabled = Target is ConvTarget.Sector or ConvTarget.St or ConvTarget.Msa or ConvTarget.Do or ConvTarget.Po;
        Fill();   // nicht jedes Abbild passt zu jedem Ziel
    }

    /// <summary>
    /// Unter so vielen Abbildern wird sofort geprüft, sonst im Hintergrund.
    /// </summary>
    private const int FillNow = 50;

    private void Fill()
    {
        // Started without awaiting; overlapping calls are resolved by the `_fill` counter in
        // `FillAsync`.
        _ = FillAsync();
    }

    private async Task FillAsync()
    {
        int no = ++_fill;
        var t = Target;
        // A copy is taken so that the background filter never sees `_all` change while it runs.
        var src = _all.ToList();
        // With fewer than 50 files the check runs on the UI thread; otherwise it runs on a worker
        // thread.
        var list = src.Count < FillNow
            ? src.Where(x => ImageConverter.Fits(x.File, t)).ToList()
            : await Task.Run(() => src.Where(x => ImageConverter.Fits(x.File, t)).ToList());
        if (no != _fill || _run != null) return;      // ein neueres Fill kam dazwischen, oder ein Lauf ist aktiv
        if (_closing) return;   // Fenster wird geschlossen: nichts mehr ändern
        _rows.Clear();
        foreach (var (f, root) in list) _rows.Add(new Row(f, root));
        Summary();
    }

    private void Summary()
    {
        // `cut` counts collected files that do not fit: with 10 collected and 7 fitting, three are
        // reported as not fitting this target.
        int n = _rows.Count, cut = _all.Count - n;
        SumText.Text = n == 1 ? Loc.Tr("1 Abbild") : Loc.TrF($"{n} Abbilder");
        HintText.Text = cut == 1 ? Loc.Tr("1 weiteres Abbild passt nicht zu diesem Ziel.")
            : cut != 0 ? Loc.TrF($"{cut} weitere Abbilder passen nicht zu diesem Ziel.") : "";
        EmptyPanel.Visibility = n == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty panel distinguishes "nothing collected" from "nothing fits this target".
        EmptyText.Text = cut > 0
            ? Loc.Tr("Keines der gewählten Abbilder passt zu diesem Ziel. Bitte links ein anderes wählen.")
            : Loc.Tr("Abbilder oder Ordner hierher ziehen oder oben auswählen.");
        // Starting needs at least one row and no active run.
        StartBtn.IsEnabled = n > 0 && _run == null;
        ClearBtn.IsEnabled = _all.Count > 0;
    }

    /// <summary>
    /// Returns the output folder for a row. A null target means beside the source file; otherwise
    /// the folder is mirrored below `target`, relative to the row's `Root`.
    /// </summary>
    private static string? FolderFor(Row r, string? target)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(r.File))!;
        // Ein ausgepacktes KryoFlux-Abbild liegt in einem Ordner mit gleichem
        // Namen: das Ergebnis gehört neben diesen Ordner.
        bool pick = r.File.EndsWith(".raw", StringComparison.OrdinalIgnoreCase)
            && Path.GetFileName(dir) == ImageConverter.NameOf(r.File);
        // Beside the source: a KryoFlux set goes into the parent of its own folder, others into
        // their own folder.
        if (target == null) return pick ? Path.GetDirectoryName(dir) ?? dir : dir;
        // Example: root `C:\in`, source folder `C:\in\games\disk1`, target `D:\out` gives
        // `D:\out\games\disk1`. If `disk1` is the KryoFlux folder of the file, the result is
        // `D:\out\games`.
        var rel = Path.GetRelativePath(r.Root, dir);
        if (pick && rel != ".") rel = Path.GetDirectoryName(rel) ?? "";
        // If the relative path is empty, points upward, or is rooted (for example on another
        // drive), the result goes straight into `target` instead of leaving it.
        return rel is "." or "" || rel.StartsWith("..") || Path.IsPathRooted(rel) ? target : Path.Combine(target, rel);
    }

    private void Where_Changed(object sender, RoutedEventArgs e)
    {
        // The null check covers the handler running before `FolderRow` is set.
        if (FolderRow is not null) FolderRow.IsEnabled = FolderRadio.IsChecked == true;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.Tr("Ordner für die neuen Abbilder wählen") };
        // The dialog opens at the typed folder only when that folder exists.
        if (Directory.Exists(FolderBox.Text.Trim())) dlg.InitialDirectory = FolderBox.Text.Trim();
        if (dlg.ShowDialog(this) == true) FolderBox.Text = dlg.FolderName;
    }

    // ─── Lauf ────────────────────────────────────────────────────

    private async void Start_Click(object sender, RoutedEventArgs e) => await RunAsync();
    /// <summary>
    /// Only signals the token; the loop in `RunAsync` ends after the current file returns.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e) => _run?.Cancel();

    /// <summary>
    /// Zeigt zur markierten Zeile den Pfad des Ergebnisses oder, solange es
    /// keines gibt, den des Abbilds.
    /// </summary>
    private void List_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var r = List.SelectedItem as Row;
        // View needs a result file, while Explorer also works with the source file alone.
        ViewBtn.IsEnabled = r?.Result?.File != null;
        ExplorerBtn.IsEnabled = r != null;
        if (r != null) HintText.Text = r.Result?.File ?? r.File;
    }

    /// <summary>Öffnet das Ergebnis in der Ansicht.</summary>
    private void View_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is Row { Result.File: { } src }) _view(src);
    }

    private void List_DoubleClick(object sender, MouseButtonEventArgs e) => View_Click(sender, e);

    /// <summary>Markiert das Ergebnis im Explorer; noch nicht Umgewandeltes das Original.</summary>
    private void Explorer_Click(object sender, RoutedEventArgs e)
    {
        // Explorer's `/select,` argument opens the folder with the given file marked; the path is
        // quoted because it may contain spaces or commas.
        if (List.SelectedItem is Row r)
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{r.Result?.File ?? r.File}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Schreibt jedes Abbild in das Ziel, mit sichtbarem Fortschritt. Jede
    /// Datei kann für sich scheitern.
    /// </summary>
    public async Task RunAsync()
    {
        // Does nothing during a run or with nothing to convert.
        if (_run != null || _rows.Count == 0) return;
        var folder = FolderRadio.IsChecked == true ? FolderBox.Text.Trim() : null;
        // An empty or relative folder text is rejected here, before any state changes.
        if (folder != null && !Path.IsPathFullyQualified(folder))
        { HintText.Text = Loc.Tr("Bitte einen Ordner für die neuen Abbilder wählen."); return; }
        var ct = (_run = new CancellationTokenSource()).Token;
        var target = Target;
        // The checked box counts only while it is enabled, that is, for the sector-type targets.
        var incomplete = IncompleteCheck.IsEnabled && IncompleteCheck.IsChecked == true;
        Options.IsEnabled = SourceButtons.IsEnabled = false;
        StartBtn.Visibility = Visibility.Collapsed;
        StopBtn.Visibility = Prog.Visibility = Visibility.Visible;
        HintText.Text = "";
        // Works on a snapshot with every row reset, so old results never mix with the new run.
        var rows = _rows.ToList();
        foreach (var r in rows) r.Set(false, 0, null);

        for (int i = 0; i < rows.Count && !ct.IsCancellationRequested; i++)
        {
            var r = rows[i];
            int no = i;
            SumText.Text = Loc.TrF($"Abbild {i + 1} von {rows.Count}");
            r.Set(true, 0, null);
            // Follows progress only while the user has no row selected, so their selection is not
            // scrolled away.
            if (List.SelectedItem == null) List.ScrollIntoView(r);
            // Highest whole percent already reported for this file, shared with the worker thread.
            int last = -1;
            var to = FolderFor(r, folder);
            var res = await Task.Run(() => ImageConverter.Convert(r.File, target, to, incomplete, p =>
            {
                // Only rising whole percentages pass, so the dispatcher gets at most about 101
                // posts per file, not one per progress callback.
                int n = (int)p;
                if (n <= Volatile.Read(ref last)) return;
                Volatile.Write(ref last, n);
                Dispatcher.BeginInvoke(() =>
                {
                    // The `Busy` check drops late progress that arrives after the row is finished.
                    // Overall progress: with 4 rows, row index 1 at 50 % gives (1 + 0.5) × 100 / 4
                    // = 37.5.
                    if (r.Busy) { r.Set(true, n, null); Prog.Value = (no + n / 100.0) * 100.0 / rows.Count; }
                });
            }, ct));
            // Each file reports its own outcome in `res`, so one failure does not stop the loop.
            r.Set(false, 100, res);
            Prog.Value = (i + 1) * 100.0 / rows.Count;
        }
        // Read before `_run` is cleared, so a stop is reported even when the last file had already
        // finished.
        bool stopped = ct.IsCancellationRequested;
        _run = null;
        // During closing the controls are left alone.
        if (_closing) return;
        Options.IsEnabled = SourceButtons.IsEnabled = true;
        StartBtn.Visibility = Visibility.Visible;
        StopBtn.Visibility = Prog.Visibility = Visibility.Collapsed;
        // Ok and Warn both count as converted; Warn is also listed separately as "with note".
        int ok = rows.Count(r => r.Result?.State == ConvState.Ok), warn = rows.Count(r => r.Result?.State == ConvState.Warn);
        var parts = new List<string>
        {
            Loc.TrF($"{ok + warn} von {rows.Count} umgewandelt"),
        };
        if (warn > 0) parts.Add(Loc.TrF($"{warn} mit Hinweis"));
        if (rows.Count(r => r.Result?.State == ConvState.Skipped) > 0) parts.Add(Loc.TrF($"{rows.Count(r => r.Result?.State == ConvState.Skipped)} übersprungen"));
        if (rows.Count(r => r.Result?.State == ConvState.Failed) > 0) parts.Add(Loc.TrF($"{rows.Count(r => r.Result?.State == ConvState.Failed)} nicht möglich"));
        if (stopped) parts.Add(Loc.Tr("abgebrochen"));
        SumText.Text = string.Join(" · ", parts);
        // Refreshes the buttons and `HintText` for the current selection; the handler does not
        // read its event arguments.
        List_SelectionChanged(this, null);
    }
}
