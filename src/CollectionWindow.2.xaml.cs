/*
 * A window that keeps a list of folders with disk images, reads them into an index stored in a
 * file, and searches that index for files, disks and duplicate images. On the first Loaded event,
 * LoadAsync reads the index on a worker thread, passes the configured folders to Keep, computes
 * duplicate groups and starts the first search. Adding folders saves the settings and starts
 * ScanAsync, which refreshes the index in the background, recomputes duplicates, saves the index
 * and searches again. SearchAsync filters a snapshot off the UI thread and drops stale results
 * with a counter. ShowTab, the selection text and CSV export all work on whichever tab is current.
 */
using Microsoft.Win32;
using RetroFluxer.Services;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace RetroFluxer;

public partial class CollectionWindow : Window
{
    /// <summary>
    /// Cap on the rows bound to each list; CSV export and the row count in the path line use the
    /// full result lists instead.
    /// </summary>
    private const int MaxRows = 5000;

    private readonly AppSettings _s;
    private readonly string _file;
    private readonly Action<string> _view, _write;
    private readonly Func<string> _temp;
    /// <summary>
    /// Debounce timer: each change restarts it, so a search runs only 250 ms after the last
    /// keystroke or filter change.
    /// </summary>
    private readonly DispatcherTimer _delay = new() { Interval = TimeSpan.FromMilliseconds(250) };

    private ImageCollection _coll = new();
    private List<DuplicateGroup> _dupes = [];
    private List<FileHit> _files = [];
    private List<CollectedImage> _disks = [];
    private List<DuplicateGroup> _groups = [];
    /// <summary>
    /// Generation counter; each search takes the next number, and only the newest one may publish
    /// its results.
    /// </summary>
    private int _search;
    /// <summary>
    /// _scanning blocks a second scan, _closing remembers a close attempt made during a scan, and
    /// _loaded keeps LoadAsync to one run and holds back searches until it has finished.
    /// </summary>
    private bool _scanning, _closing, _loaded;
    /// <summary>
    /// Set on the UI thread and read by the scan worker through the cancel callback, so it is
    /// volatile.
    /// </summary>
    private volatile bool _stop;

    public CollectionWindow(AppSettings settings, Action<string> view, Action<string> write, Func<string> temp,
                            string? file = null)
    {
        _s = settings; _view = view; _write = write; _temp = temp;
        _file = file ?? ImageCollection.DefaultPath;
        InitializeComponent();
        HelpViewer.Register(this, "ref-collection");

        // The empty tag stands for all systems; the other tags are compared with
        // CollectedImage.System when filtering.
        foreach (var f in new[] { "", "amiga", "c64", "atari", "pc", "atari8", "apple2" })
            SystemBox.Items.Add(new ComboBoxItem
            { Content = f == "" ? Loc.Tr("alle Systeme") : SystemName(f), Tag = f });
        SystemBox.SelectedIndex = 0;
        // The timer stops itself on its first tick, so a pause in typing starts exactly one
        // search.
        _delay.Tick += (_, _) => { _delay.Stop(); SearchAsync(); };

        Folders.ItemsSource = _s.CollectionFolders.ToList();
        ScanText.Text = Loc.Tr("Sammlung wird geladen …");
        // These stay disabled until LoadAsync has built the index; ShowState enables Scan again.
        ScanBtn.IsEnabled = FolderButtons.IsEnabled = false;

        // The flag keeps loading to the first Loaded event, while focus goes to the search box
        // every time.
        Loaded += async (_, _) => { if (!_loaded) { _loaded = true; await LoadAsync(); } SearchBox.Focus(); };
        // A close during a scan is refused and a stop is requested; ScanAsync closes the window
        // once the worker has returned.
        Closing += (_, e) =>
        { if (_scanning) { e.Cancel = true; _closing = _stop = true; } };
    }

    private async Task LoadAsync()
    {
        // The folder list is copied on the UI thread so the worker never touches the settings
        // list.
        var roots = _s.CollectionFolders.ToList();
        (_coll, _dupes) = await Task.Run(() =>
        {
            var c = ImageCollection.Load(_file);
            c.Keep(roots);
            return (c, ImageCollection.Duplicates(c.Images));
        });
        FolderButtons.IsEnabled = true;
        ShowState(); await SearchAsync();
    }

    private void ShowState(string? extra = null)
    {
        ScanBtn.IsEnabled = _s.CollectionFolders.Count > 0;
        // Entries whose System is "-" are left out here, just as SearchAsync leaves them out of
        // every result.
        int n = _coll.Images.Count(i => i.System != "-");
        string count = _s.CollectionFolders.Count == 0 ? Loc.Tr("Noch kein Ordner gewählt.")
            : _coll.Scanned is { } date ? Loc.TrF($"{n:N0} Abbilder mit {_coll.Images.Sum(i => (long)i.Files.Length):N0} Dateien\nStand: {date:g}")
            : Loc.Tr("Noch nicht eingelesen.");
        ScanText.Text = extra is null ? count : count + "\n" + extra;
    }

    private void Folders_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        RemoveBtn.IsEnabled = Folders.SelectedItem is not null;

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        { Title = Loc.Tr("Ordner mit Diskettenabbildern"), Multiselect = true };
        if (dlg.ShowDialog(this) == true) AddFolders(dlg.FolderNames);
    }

    /// <summary>Nimmt neue Ordner in die Sammlung auf und liest sie ein.</summary>
    internal void AddFolders(IEnumerable<string> folders)
    {
        // Paths are made absolute and compared ignoring case, so a folder already in the list is
        // not added twice.
        foreach (string folder in folders.Select(Path.GetFullPath))
            if (!_s.CollectionFolders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                _s.CollectionFolders.Add(folder);
        // Binding a new list object makes the control show the changed folders.
        Folders.ItemsSource = _s.CollectionFolders.ToList();
        // If a scan is already running, ScanAsync returns at once and the new folder is read on
        // the next scan.
        _s.Save(); ScanAsync();
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Folders.SelectedItem is not string folder) return;
        _s.CollectionFolders.Remove(folder);
        Folders.ItemsSource = _s.CollectionFolders.ToList();
        _s.Save();
        // Removing a folder prunes the index in memory and rebuilds duplicates without rescanning;
        // a save error is shown in the status text.
        _coll.Keep(_s.CollectionFolders);
        _dupes = ImageCollection.Duplicates(_coll.Images);
        ShowState(SaveIndex()); await SearchAsync();
    }

    /// <summary>
    /// Returns null on success or a readable message for file and access errors; other exceptions
    /// reach the caller.
    /// </summary>
    private string? SaveIndex()
    {
        try { _coll.Save(_file); return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return Loc.Tr("Die Sammlung ließ sich nicht speichern: ") + ex.Message; }
    }

    private void Scan_Click(object sender, RoutedEventArgs e) => _ = ScanAsync();

    /// <summary>
    /// Only requests the stop; the worker sees the flag through the cancel callback, and pending
    /// progress updates are dropped from then on.
    /// </summary>
    private void Stop_Click(object sender, RoutedEventArgs e)
    { _stop = true; StopBtn.IsEnabled = false; ScanText.Text = Loc.Tr("Breche ab …"); }

    internal async Task ScanAsync()
    {
        // Returns without doing anything when a scan is running or no folder is configured.
        if (_scanning || _s.CollectionFolders.Count == 0) return;
        _scanning = true; _stop = false;
        FolderButtons.IsEnabled = false;
        ScanBtn.Visibility = Visibility.Collapsed;
        StopBtn.Visibility = Prog.Visibility = Visibility.Visible;
        StopBtn.IsEnabled = true;
        Prog.IsIndeterminate = true;
        ScanText.Text = Loc.Tr("Abbilder werden gesucht …");
        ShowTab();
        // Tick count of the last progress update, shared by all progress callbacks of this scan.
        long last = 0;

        string log;
        try
        {
            var roots = _s.CollectionFolders.ToList();
            var r = await Task.Run(() => _coll.Scan(roots, (done, total, name) =>
            {
                long now = Environment.TickCount64, was = Interlocked.Read(ref last);
                // Progress is throttled to one UI update per 100 ms, and CompareExchange lets only
                // one concurrent caller claim the slot. Example: last is 1000; a call at 1050 is
                // skipped, and a call at 1120 that wins the exchange sets last to 1120 and posts
                // an update.
                if (now - was < 100 || Interlocked.CompareExchange(ref last, now, was) != was) return;
                Dispatcher.BeginInvoke(() =>
                {
                    // Updates still queued after the scan ends or after Stop is pressed are
                    // ignored, so they cannot overwrite the final or "stopping" text.
                    if (!_scanning || _stop) return;
                    // A total of 0 means the number of files is not known yet, so the bar runs
                    // indeterminate and only the count found so far is shown.
                    Prog.IsIndeterminate = total == 0;
                    if (total > 0) { Prog.Maximum = total; Prog.Value = done; }
                    ScanText.Text = total == 0
                        ? Loc.TrF($"Abbilder werden gesucht … {done:N0}")
                        : Loc.TrF($"{done:N0} von {total:N0}\n{Path.GetFileName(name)}");
                });
            }, () => _stop));
            // Duplicates are rebuilt off the UI thread from the images the scan left behind.
            _dupes = await Task.Run(() => ImageCollection.Duplicates(_coll.Images));

            var lines = new List<string>();
            if (r.Cancelled) lines.Add(Loc.Tr("Abgebrochen – beim nächsten Einlesen geht es dort weiter."));
            if (r.New > 0) lines.Add(Loc.TrF($"{r.New:N0} neu"));
            if (r.Removed > 0) lines.Add(Loc.TrF($"{r.Removed:N0} nicht mehr vorhanden"));
            foreach (string folder in r.Missing)
                lines.Add(Loc.TrF($"Nicht erreichbar: {folder}"));
            if (r.Unreadable.Count > 0)
                lines.Add(r.Unreadable.Count == 1
                    ? Loc.TrF($"1 Datei nicht lesbar: {Path.GetFileName(r.Unreadable[0])}")
                    : Loc.TrF($"{r.Unreadable.Count:N0} Dateien nicht lesbar"));
            // The index is saved after a cancelled scan too; a save failure becomes one more
            // status line.
            if (SaveIndex() is { } fail) lines.Add(fail);
            log = string.Join("\n", lines);
            // The tooltip lists at most 30 unreadable paths.
            ScanText.ToolTip = r.Unreadable.Count > 0
                ? string.Join("\n", r.Unreadable.Take(30)) : null;
        }
        catch (Exception ex) { log = Loc.Tr("Einlesen fehlgeschlagen: ") + ex.Message; }

        // This cleanup comes after the catch, so it also runs when the scan threw.
        _scanning = false;
        FolderButtons.IsEnabled = true;
        ScanBtn.Visibility = Visibility.Visible;
        StopBtn.Visibility = Prog.Visibility = Visibility.Collapsed;
        ShowState(log.Length > 0 ? log : null);
        // A close refused during the scan is carried out now; the Closing handler lets it pass
        // because _scanning is false.
        if (_closing) { Close(); return; }
        await SearchAsync();
    }

    private void Search_Changed(object? sender, EventArgs? e)
    {
        if (!_loaded) return; // die Eingabe füllt die Suche schon vor dem Start
        _delay.Stop();
        _delay.Start();
    }

    internal async Task SearchAsync()
    {
        // This number is compared after the await; a newer search started in between makes this
        // one discard its results.
        int id = ++_search;
        // Query, filter, image list and groups are read on the UI thread before the worker starts.
        var q = new ImageCollection.Query(SearchBox.Text);
        string sys = (SystemBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        var images = _coll.Images;
        var dupes = _dupes;
        var (files, disks, groups) = await Task.Run(() =>
        {
            var use = images.Where(i => i.System != "-" && (sys == "" || i.System == sys)).ToList();
            // With no search text, no files are matched, and the Files tab shows no count.
            var fs = q.Empty ? new List<FileHit>()
                : use.SelectMany(i => q.Files(i).Select(f => new FileHit(i, f)))
                     .OrderBy(h => h.File.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            var ds = use.Where(q.Image).OrderBy(i => i.ImageName,
                                                StringComparer.CurrentCultureIgnoreCase).ToList();
            // A group passes the system filter by its first image and is kept when any of its
            // images matches the query.
            var gs = dupes.Where(x => (sys == "" || x.Images[0].System == sys) && x.Images.Any(q.Image)).ToList();
            return (fs, ds, gs);
        });
        if (id != _search) return;
        (_files, _disks, _groups) = (files, disks, groups);
        FilesTab.Content = q.Empty ? Loc.Tr("Dateien") : Loc.TrF($"Dateien ({files.Count:N0})");
        DisksTab.Content = Loc.TrF($"Disketten ({disks.Count:N0})");
        DupesTab.Content = Loc.TrF($"Doppelte ({groups.Count:N0})");
        // Only the first MaxRows entries become rows; _files, _disks and _groups keep everything.
        FileList.ItemsSource = files.Take(MaxRows).Select(h => new FileRow(h)).ToList();
        DiskList.ItemsSource = disks.Take(MaxRows).Select(i => new DiskRow(i)).ToList();
        DupeList.ItemsSource = DupeRows(groups).Take(MaxRows).ToList();
        ShowTab();
    }

    /// <summary>Gleiche Abbilder gehören zusammen. Darum hält eine Gruppe an einer Linie
    /// zusammen und ist in Farbe markiert.</summary>
    private static IEnumerable<DupeRow> DupeRows(List<DuplicateGroup> groups)
    {
        // One brush marks byte-identical groups and the other marks groups that only share a
        // directory.
        var exact = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x22, 0xA5, 0x59));
        var like = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE0, 0xA1, 0x00));
        // Only the first row of a group carries the match label. The bar margin is 2 at the outer
        // ends of a group and -4 inside it, so neighbouring bars overlap into one line; a group of
        // three gets top/bottom values of (2,-4), (-4,-4), (-4,2).
        foreach (var g in groups)
            for (int i = 0; i < g.Images.Count; i++)
                yield return new DupeRow(g.Images[i], i > 0 ? "" : g.Exact
                        ? Loc.TrF($"{g.Images.Count} × identisch")
                        : Loc.TrF($"{g.Images.Count} × gleiches Verzeichnis"),
                    g.Exact ? Loc.Tr("Der Inhalt der Abbilder ist Byte für Byte gleich.")
                            : Loc.Tr("Gleiche Dateinamen und Größen, aber nicht derselbe Inhalt – " +
                                     "z. B. eine andere Fassung, ein anderes Format oder eine Kopie " +
                                     "mit Spielständen."),
                    g.Exact ? exact : like,
                    new Thickness(0, i == 0 ? 2 : -4, 8, i == g.Images.Count - 1 ? 2 : -4));
    }

    /// <summary>
    /// Checked can be raised while the XAML is still loading, before EmptyText is assigned; the
    /// null check skips ShowTab then.
    /// </summary>
    private void Tab_Checked(object sender, RoutedEventArgs e)
    { if (EmptyText is not null) ShowTab(); }

    /// <summary>
    /// The file list is current whenever neither of the other two tabs is checked.
    /// </summary>
    private ListView Current =>
        DisksTab.IsChecked == true ? DiskList : DupesTab.IsChecked == true ? DupeList : FileList;

    private void ShowTab()
    {
        var current = Current;
        // Only the current list is shown, and only when it has rows; otherwise the empty panel
        // takes its place.
        foreach (var list in new[] { FileList, DiskList, DupeList })
            list.Visibility = list == current && list.Items.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
        EmptyPanel.Visibility = current.Items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // The message is picked in order: scan with an empty index, no folders, empty index, no
        // search text on the file tab, no duplicates, and finally no match.
        EmptyText.Text = _scanning && _coll.Images.Count == 0
            ? Loc.Tr("Die Abbilder werden eingelesen. Danach steht hier das Ergebnis.")
            : _s.CollectionFolders.Count == 0
                ? Loc.Tr("Links einen Ordner mit Diskettenabbildern hinzufügen. " +
                         "Danach findet die Suche jede Datei auf jeder Diskette.")
                : _coll.Images.Count == 0 ? Loc.Tr("In den Ordnern wurden noch keine Abbilder eingelesen.")
                : current == FileList && SearchBox.Text.Trim().Length == 0
                    ? Loc.Tr("Oben einen Dateinamen eingeben, z. B. format oder *.prg")
                : current == DupeList ? Loc.Tr("Keine doppelten Abbilder gefunden.")
                : Loc.Tr("Nichts gefunden.");
        CsvBtn.IsEnabled = current.Items.Count > 0;
        // Refreshes buttons and the path line for the new tab; the handler never reads its event
        // arguments.
        List_SelectionChanged(current, null!);
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var row = Current.SelectedItem as Row;
        WriteBtn.IsEnabled = ExplorerBtn.IsEnabled = ViewBtn.IsEnabled = row is not null;
        // Counts come from the full result lists, with duplicates counted per image. For example,
        // 7000 hits show "first 5,000 of 7,000".
        int total = Current == FileList ? _files.Count
            : Current == DiskList ? _disks.Count : _groups.Sum(g => g.Images.Count);
        PathText.Text = row is not null
            ? row.I.Path + (row.I.Inner.Length > 0 ? " › " + row.I.Inner : "")
            : total > MaxRows ? Loc.TrF($"Die ersten {MaxRows:N0} von {total:N0} Zeilen – bitte die Suche eingrenzen.") : "";
        PathText.ToolTip = row is null ? null : PathText.Text;
    }

    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Opens only when the double click landed on a list item, not on a header or empty space.
        if (ItemsControl.ContainerFromElement(Current, (DependencyObject)e.OriginalSource)
            is ListViewItem) Use(_view);
    }

    private void View_Click(object sender, RoutedEventArgs e) => Use(_view);
    private void Write_Click(object sender, RoutedEventArgs e) => Use(_write);

    /// <summary>
    /// Any failure from the check, extraction or action is shown in a message box, since nothing
    /// awaits this method.
    /// </summary>
    private async void Use(Action<string> action)
    {
        if (Current.SelectedItem is not Row { I: { } i }) return;
        try
        {
            if (!File.Exists(i.Path))
                throw new FileNotFoundException(Loc.Tr("Die Datei gibt es dort nicht mehr, oder das " +
                                                       "Laufwerk ist nicht erreichbar."));
            // Der ausgepackte Inhalt muss über den Start hinaus liegen bleiben.
            string folder = i.Inner.Length > 0 ? _temp() : "";
            string path = await Task.Run(() => ImageCollection.Extract(i, folder));
            action(path);
        }
        catch (Exception ex) { MessageBox.Show(this, Loc.TrText(ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void Explorer_Click(object sender, RoutedEventArgs e)
    {
        if (Current.SelectedItem is not Row { I: { } i }) return;
        if (!File.Exists(i.Path))
            MessageBox.Show(this, Loc.Tr("Die Datei gibt es dort nicht mehr, oder das " +
                                         "Laufwerk ist nicht erreichbar."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        else Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{i.Path}\"")
        { UseShellExecute = true });
    }

    private void Csv_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { Title = Loc.Tr("Liste speichern"),
            Filter = Loc.Tr("CSV-Datei (*.csv)|*.csv"), FileName = Loc.Tr("Sammlung") + ".csv" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The file is written as UTF-8 with a byte order mark.
            File.WriteAllText(dlg.FileName, Csv(), new UTF8Encoding(true));
            PathText.Text = Loc.TrF($"Gespeichert: {dlg.FileName}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Exports the full result list of the current tab, not just the rows bound to it, as
    /// semicolon-separated quoted cells.
    /// </summary>
    internal string Csv()
    {
        // Quotes are doubled, and a cell starting with =, +, -, @ or a tab gets a leading
        // apostrophe so spreadsheets read it as text; =1+1 is written as "'=1+1".
        static string Cell(string s) =>
            "\"" + (s.Length > 0 && "=+-@\t".Contains(s[0]) ? "'" : "") + s.Replace("\"", "\"\"") + "\"";
        static string At(CollectedImage q) => q.Path + (q.Inner.Length > 0 ? " > " + q.Inner : "");
        var sb = new StringBuilder();
        void Line(string[] l) => sb.AppendLine(string.Join(";", l.Select(Cell)));

        if (Current == FileList)
        {
            Line([Loc.Tr("Datei"), Loc.Tr("Ordner"), Loc.Tr("Größe"), Loc.Tr("Diskette"), Loc.Tr("System"), Loc.Tr("Abbild")]);
            foreach (var h in _files)
                Line([h.File.Name, h.File.Folder, SizeText(h), h.Image.DiskName,
                      SystemName(h.Image.System), At(h.Image)]);
        }
        else if (Current == DiskList)
        {
            Line([Loc.Tr("Diskette"), Loc.Tr("System"), Loc.Tr("Dateien"), Loc.Tr("Größe"), Loc.Tr("Abbild")]);
            foreach (var i in _disks)
                Line([i.DiskName, SystemName(i.System), i.Files.Length.ToString(),
                      Loc.FormatSize(i.Size), At(i)]);
        }
        else
        {
            Line([Loc.Tr("Gruppe"), Loc.Tr("Übereinstimmung"), Loc.Tr("Diskette"), Loc.Tr("System"), Loc.Tr("Abbild")]);
            // Groups are numbered from 1 in the order of _groups, and every image repeats its
            // group number.
            int g = 0;
            foreach (var x in _groups)
            { g++;
              foreach (var i in x.Images)
                  Line([g.ToString(), x.Exact ? Loc.Tr("identisch") : Loc.Tr("gleiches Verzeichnis"),
                        i.DiskName, SystemName(i.System), At(i)]); }
        }
        return sb.ToString();
    }

    /// <summary>Beim C64 ist die Größe in Blöcken angegeben.</summary>
    private static string SizeText(FileHit h) => h.Image.System == "c64"
        ? h.File.Size == 1 ? Loc.Tr("1 Block") : Loc.TrF($"{h.File.Size} Blöcke")
        : Loc.FormatSize(h.File.Size);

    /// <summary>
    /// Unknown system tags, including "-", are shown as a dash.
    /// </summary>
    private static string SystemName(string kind) => kind switch
    { "amiga" => "Amiga", "c64" => "Commodore 64", "atari" => "Atari ST",
      "atari8" => "Atari XL/XE", "apple2" => "Apple II", "pc" => "PC", _ => "–" };

    /// <summary>Ein Eintrag der Liste, alles, was ein Klick damit tun kann.</summary>
    private abstract record Row(CollectedImage I)
    {
        public string Disk => I.DiskName;
        public string System => SystemName(I.System);
        public string Image => I.ImageName;
    }
    private sealed record FileRow(FileHit H) : Row(H.Image)
    {
        public string Name => H.File.Name;
        public string Folder => H.File.Folder;
        public string Size => SizeText(H);
    }
    private sealed record DiskRow(CollectedImage I) : Row(I)
    {
        /// <summary>
        /// A dash replaces a file count of zero.
        /// </summary>
        public string Files => I.Files.Length == 0 ? "–" : I.Files.Length.ToString();
        public string Size => Loc.FormatSize(I.Size);
    }
    private sealed record DupeRow(CollectedImage I, string Match, string Tip, System.Windows.Media.Brush Brush,
                                  Thickness Bar) : Row(I)
    {
        /// <summary>
        /// An entry inside another file shows that file's path; a plain image file shows its
        /// folder.
        /// </summary>
        public string Where => I.Inner.Length > 0 ? I.Path : Path.GetDirectoryName(I.Path) ?? "";
    }

    /// <summary>
    /// Pairs a matched file with the image that holds it, so file rows can reach the image's
    /// actions.
    /// </summary>
    private readonly record struct FileHit(CollectedImage Image, CollectedFile File);
}
