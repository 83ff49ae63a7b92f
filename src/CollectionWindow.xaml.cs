/*
 * Window for browsing a collection of disk images: it loads the saved index in the background,
 * searches it by file name, disk, duplicate group or checksum-list result, and hands the selected
 * image to callbacks for viewing, writing or labelling. Folder roots live in the settings; adding
 * or removing one changes the index, saves it and reruns the search. Scanning, loading checksum
 * lists and searching run on worker threads, and their results are only applied on the UI thread
 * after the await. The scanning flag doubles as a reentry guard and as the reason closing is
 * deferred until a scan has stopped. Every list view is rebuilt from the cached result lists,
 * which also feed the CSV export.
 */
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using RetroFluxer.Services;
using static RetroFluxer.Services.Loc;

namespace RetroFluxer;

/// <summary>
/// Durchsucht und vergleicht alle gesammelten Abbilder (siehe ImageCollection). Die Liste lädt erst beim
/// Öffnen; Ordner kommen mit „Hinzufügen", der Rest erledigt der Hintergrund.
/// </summary>
public partial class CollectionWindow : Window
{
    /// <summary>
    /// Every list shows at most this many rows; the selection panel then reports the full count and
    /// asks for a narrower search.
    /// </summary>
    const int MaxRows = 5000; // Mehr zeigt die Liste nicht zuverlässig

    /// <summary>
    /// Shared settings; folder roots and disk names are read from here and folder changes are saved
    /// back through it.
    /// </summary>
    readonly AppSettings _s;
    readonly string _file;
    /// <summary>
    /// Callbacks that receive a file path: one for viewing, one for writing to disk.
    /// </summary>
    readonly Action<string> _view, _write;
    /// <summary>
    /// Returns a scratch folder, only requested when the image sits inside another file.
    /// </summary>
    readonly Func<string> _temp;
    /// <summary>
    /// Debounce timer: each keystroke restarts it, so a search runs 250 ms after the last change.
    /// </summary>
    readonly DispatcherTimer _delay = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>
    /// Replaced by the loaded index once LoadAsync completes; until then searches see an empty
    /// collection.
    /// </summary>
    ImageCollection _coll = new();
    /// <summary>
    /// Duplicate groups over the whole index, recomputed after every load, scan or folder removal;
    /// the search filters them into _groups.
    /// </summary>
    List<DuplicateGroup> _dupes = [];
    /// <summary>
    /// Unclipped results of the last applied search, kept so CSV export and row totals cover more
    /// than MaxRows.
    /// </summary>
    List<FileHit> _files = [];
    List<CollectedImage> _disks = [];
    List<DuplicateGroup> _groups = [];
    List<(CollectedImage I, KnownMatch M)> _known = [];
    KnownImages _lists = new();

    /// <summary>
    /// _scanning blocks a second scan and defers closing; _closing asks ScanAsync to close the
    /// window once it finishes; _loaded makes LoadAsync run once and keeps searches from starting
    /// before it.
    /// </summary>
    bool _scanning, _closing, _loaded;
    /// <summary>
    /// Volatile because the scan on a worker thread polls it through a lambda while the UI thread
    /// sets it.
    /// </summary>
    volatile bool _stop;
    int _search; // Nur das letzte Ergebnis der eingegebenen Suche kommt auf die Liste

    /// <summary>
    /// Wird über den Etiketten-Schalter aufgerufen, mit dem Etikett der gewählten Diskette.
    /// </summary>
    public Action<DiskLabel[]>? Labels;

    /// <summary>
    /// The list of systems and the result filter are filled here; the index itself is only loaded
    /// when the window's Loaded event fires, with the folder and scan buttons disabled until then.
    /// </summary>
    public CollectionWindow(AppSettings settings, Action<string> view, Action<string> write, Func<string> temp, string? file = null)
    {
        _s = settings;
        _view = view;
        _write = write;
        _temp = temp;
        _file = file ?? ImageCollection.DefaultPath;

        InitializeComponent();
        HelpViewer.Register(this, "ref-collection");

        // The empty tag means no system filter; SearchAsync compares the selected tag against each
        // image's System value.
        foreach (var kind in new[] { "", "amiga", "c64", "atari", "pc", "atari8", "apple2" })
            SystemBox.Items.Add(new ComboBoxItem { Content = kind == "" ? Tr("alle Systeme") : SystemName(kind), Tag = kind });
        SystemBox.SelectedIndex = 0;
        KnownBox.Items.Add(new ComboBoxItem { Content = Tr("alle Ergebnisse") });
        foreach (var st in new[] { KnownState.Good, KnownState.Faulty, KnownState.Different, KnownState.Unknown })
            KnownBox.Items.Add(new ComboBoxItem { Content = KnownMatch.StateText(st), Tag = st });
        KnownBox.SelectedIndex = 0;

        // Eigene Verzögerung statt Treffer-für-Treffer — gerade bei vielen Ergebnissen
        _delay.Tick += (_, _) => { _delay.Stop(); _ = SearchAsync(); };

        // A copy is assigned so that later changes to the settings list are shown by reassigning
        // ItemsSource.
        Folders.ItemsSource = _s.CollectionFolders.ToList();
        ScanText.Text = Tr("Sammlung wird geladen …");
        ScanBtn.IsEnabled = FolderButtons.IsEnabled = false;

        // Loaded can fire again when the window is reparented, so _loaded keeps the index from
        // being loaded twice.
        Loaded += async (_, _) =>
        {
            if (!_loaded) { _loaded = true; await LoadAsync(); }
            SearchBox.Focus();
        };
        // Closing during a scan is cancelled and the scan is told to stop; ScanAsync calls Close
        // itself after it has cleaned up, and by then _scanning is false so the close goes
        // through.
        Closing += (_, e) =>
        {
            if (_scanning) { e.Cancel = true; _closing = _stop = true; } // Erst Stopp, dann Abbau
        };
    }

    /// <summary>
    /// Loads the index, drops entries outside the configured roots, and computes duplicates and the
    /// shared checksum lists, all on a worker thread; the results are then stored and searched
    /// without rescanning.
    /// </summary>
    async Task LoadAsync()
    {
        var roots = _s.CollectionFolders.ToList();
        // The roots are copied first, because the worker thread must not read the settings list
        // while the UI might change it.
        var (coll, dupes, lists) = await Task.Run(() =>
        {
            var c = ImageCollection.Load(_file);
            c.Keep(roots); // Ordner, die aus den Einstellungen gelöscht wurden, fliegen auch aus dem Index
            return (c, ImageCollection.Duplicates(c.Images), KnownImages.Shared);
        });
        _coll = coll;
        _dupes = dupes;
        _lists = lists;
        FolderButtons.IsEnabled = true;
        ShowState();
        await SearchAsync(); // zeigt den Stand des letzten Einlesens, ohne einzulesen
    }

    /// <summary>
    /// Refreshes the summary text and enables scanning only when at least one folder exists; extra
    /// is appended on a new line, for example scan results or a save error.
    /// </summary>
    void ShowState(string? extra = null)
    {
        ScanBtn.IsEnabled = _s.CollectionFolders.Count > 0;
        // Images whose System is "-" were not recognised and are left out of the count, just as
        // the search hides them.
        var n = _coll.Images.Count(i => i.System != "-");
        var text = _s.CollectionFolders.Count == 0 ? Tr("Noch kein Ordner gewählt.")
            : _coll.Scanned is { } t ? TrF($"{n:N0} Abbilder mit {_coll.Images.Sum(i => (long)i.Files.Length):N0} Dateien\nStand: {t:g}")
            : Tr("Noch nicht eingelesen.");
        ScanText.Text = extra == null ? text : text + "\n" + extra;
    }

    void Folders_SelectionChanged(object sender, SelectionChangedEventArgs e) => RemoveBtn.IsEnabled = Folders.SelectedItem != null;

    /// <summary>
    /// Several folders can be picked in one go; the dialog result is passed on only on OK.
    /// </summary>
    void Add_Click(object sender, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = Tr("Ordner mit Diskettenabbildern"), Multiselect = true };
        if (d.ShowDialog(this) == true) AddFolders(d.FolderNames);
    }

    /// <summary>Erlaubt mehrere Ordner.</summary>
    internal void AddFolders(IEnumerable<string> folders)
    {
        // Paths are made absolute and compared case-insensitively, so picking the same folder
        // twice, or with different casing, adds it only once.
        foreach (var folder in folders.Select(Path.GetFullPath))
            if (!_s.CollectionFolders.Contains(folder, StringComparer.OrdinalIgnoreCase)) _s.CollectionFolders.Add(folder);
        Folders.ItemsSource = _s.CollectionFolders.ToList();
        _s.Save();
        _ = ScanAsync(); // Neue Ordner werden eingelesen, ohne dass noch einmal geklickt werden muss
    }

    /// <summary>
    /// Removing a folder prunes the index and the duplicates right away on the UI thread, with no
    /// rescan, then saves and searches again.
    /// </summary>
    async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Folders.SelectedItem is not string folder) return;
        _s.CollectionFolders.Remove(folder);
        Folders.ItemsSource = _s.CollectionFolders.ToList();
        _s.Save();
        // Keep removes the images under roots that are no longer listed, like the pruning done
        // while loading.
        _coll.Keep(_s.CollectionFolders);
        _dupes = ImageCollection.Duplicates(_coll.Images);
        ShowState(SaveIndex());
        await SearchAsync();
    }

    /// <returns>Hinweis auf den Fehler, wenn die Datei (z. B. am Netzlaufwerk) nicht beschrieben werden konnte.</returns>
    string? SaveIndex()
    {
        // Only IO and access errors become a message for the status text; any other exception
        // propagates to the caller.
        try
        {
            _coll.Save(_file);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Tr("Die Sammlung ließ sich nicht speichern: ") + ex.Message;
        }
    }

    /// <summary>
    /// The task is discarded; ScanAsync handles its own errors and reports them in the status text.
    /// </summary>
    void Scan_Click(object sender, RoutedEventArgs e) => _ = ScanAsync();

    /// <summary>
    /// The flag only requests a stop; the scan finishes its current step, and ScanAsync then resets
    /// the buttons and shows the result.
    /// </summary>
    void Stop_Click(object sender, RoutedEventArgs e) { _stop = true; StopBtn.IsEnabled = false; ScanText.Text = Tr("Breche ab …"); }

    /// <summary>
    /// Scans all roots on a worker thread, recomputes duplicates, saves the index and writes a
    /// summary; returns at once if a scan is already running or no folder is configured, so
    /// repeated calls are harmless.
    /// </summary>
    internal async Task ScanAsync()
    {
        // AddFolders and AddListsAsync call this too, so the guard also covers scans they start
        // while another is still running.
        if (_scanning || _s.CollectionFolders.Count == 0) return;
        _scanning = true;
        _stop = false;
        FolderButtons.IsEnabled = false;
        ScanBtn.Visibility = Visibility.Collapsed;
        StopBtn.Visibility = Visibility.Visible;
        StopBtn.IsEnabled = true;
        Prog.Visibility = Visibility.Visible; Prog.IsIndeterminate = true;
        ScanText.Text = Tr("Abbilder werden gesucht …");
        ShowTab(); // Statt der alten Liste steht nun, womit es gerade weitergeht

        // Der Fortschritt wird nicht für jede Datei an die Oberfläche gemeldet — viele Dateien in kurzer Folge
        // würden die Oberfläche hängen lassen
        var last = 0L;
        // Called from the scan's worker thread; reports are throttled to at most one per 100 ms,
        // and a report is dropped whenever another thread won the compare-exchange for the same
        // slot.
        void Progress(int done, int total, string name)
        {
            var t = Environment.TickCount64;
            var prev = Interlocked.Read(ref last);
            // Example: last is 1000 and a report comes at tick 1050, so the difference of 50 is
            // below 100 and it is dropped; one at 1120 wins the exchange, sets last to 1120 and is
            // shown.
            if (t - prev < 100 || Interlocked.CompareExchange(ref last, t, prev) != prev) return;

            // BeginInvoke queues the update, so the update can run after the scan has ended or
            // stop was pressed; the check inside keeps it from overwriting the final message or
            // the "stopping" text.
            Dispatcher.BeginInvoke(() =>
            {
                // While total is 0 the scan is still counting files, so the bar stays
                // indeterminate and only the number found so far is shown.
                if (!_scanning || _stop) return;
                Prog.IsIndeterminate = total == 0;
                if (total > 0) { Prog.Maximum = total; Prog.Value = done; }
                ScanText.Text = total == 0 ? TrF($"Abbilder werden gesucht … {done:N0}")
                    : TrF($"{done:N0} von {total:N0}\n{Path.GetFileName(name)}");
            });
        }

        string message;
        try
        {
            var roots = _s.CollectionFolders.ToList();
            // Checksums are computed only when at least one checksum list is loaded.
            var sums = _lists.Count > 0; // Ohne Liste entstehen auch keine Prüfsummen
            var result = await Task.Run(() => _coll.Scan(roots, Progress, () => _stop, sums));
            // Duplicates are recomputed from the updated image list even after a cancelled scan,
            // because that scan may still have added or removed entries.
            _dupes = await Task.Run(() => ImageCollection.Duplicates(_coll.Images));

            var lines = new List<string>();
            if (result.Cancelled) lines.Add(Tr("Abgebrochen – beim nächsten Einlesen geht es dort weiter."));
            if (result.New > 0) lines.Add(TrF($"{result.New:N0} neu"));
            if (result.Removed > 0) lines.Add(TrF($"{result.Removed:N0} nicht mehr vorhanden"));
            foreach (var folder in result.Missing) lines.Add(TrF($"Nicht erreichbar: {folder}"));
            if (result.Unreadable.Count > 0)
                lines.Add(result.Unreadable.Count == 1
                    ? TrF($"1 Datei nicht lesbar: {Path.GetFileName(result.Unreadable[0])}")
                    : TrF($"{result.Unreadable.Count:N0} Dateien nicht lesbar"));
            if (SaveIndex() is { } saveError) lines.Add(saveError);
            message = string.Join("\n", lines);
            // The tooltip lists at most 30 unreadable paths; it is cleared when none were
            // unreadable.
            ScanText.ToolTip = result.Unreadable.Count > 0 ? string.Join("\n", result.Unreadable.Take(30)) : null;
        }
        catch (Exception ex)
        {
            message = Tr("Einlesen fehlgeschlagen: ") + ex.Message;
        }

        // These resets run after both the success and the error branch, so the buttons always
        // return to their idle state.
        _scanning = false;
        FolderButtons.IsEnabled = true;
        ScanBtn.Visibility = Visibility.Visible; StopBtn.Visibility = Prog.Visibility = Visibility.Collapsed;
        ShowState(message.Length > 0 ? message : null);

        // A close that was deferred during the scan is carried out here, and no search follows.
        if (_closing) { Close(); return; }
        await SearchAsync();
    }

    /// <summary>
    /// Handles text and filter changes; before loading there is nothing to search, so input is
    /// ignored until then.
    /// </summary>
    void Search_Changed(object sender, EventArgs e)
    {
        if (!_loaded) return;
        _delay.Stop();
        _delay.Start();
    }

    /// <summary>
    /// Runs the query off the UI thread and applies the result only if no newer search started
    /// meanwhile; all inputs are captured into locals first so that the worker thread does not
    /// touch controls.
    /// </summary>
    internal async Task SearchAsync()
    {
        // Each call takes a new number; a slower, older run sees a different _search when it
        // returns and discards its result.
        var id = ++_search;
        var q = new ImageCollection.Query(SearchBox.Text);
        var sys = (SystemBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        var images = _coll.Images;
        var dupes = _dupes;
        var lists = _lists;
        // Null when the "all results" entry, which has no tag, is selected.
        var only = (KnownBox.SelectedItem as ComboBoxItem)?.Tag as KnownState?;

        // Abbilder ohne erkanntes System werden ausgeblendet.
        // Die Abfrage durchsucht alle Abbilder und ggf. deren Inhalt — darum nicht im Oberflächen-Thread
        var (files, disks, groups, known, unreadable) = await Task.Run(() =>
        {
            // Unrecognised images are dropped first, then the system filter is applied; an empty
            // sys keeps every system.
            var pool = images.Where(i => i.System != "-" && (sys == "" || i.System == sys)).ToList();

            // File hits are listed only when a query was typed; an empty query yields no rows, and
            // ShowTab then shows a prompt instead.
            var f = q.Empty ? new List<FileHit>() : pool.SelectMany(i => q.Files(i).Select(x => new FileHit(i, x))).OrderBy(h => h.File.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            var d = pool.Where(q.Image).OrderBy(i => i.ImageName, StringComparer.CurrentCultureIgnoreCase).ToList();
            // A duplicate group is kept if its first image has the chosen system and any member
            // matches the query; images without checksums or marked Blank are skipped in the
            // checksum comparison, and AsOrdered keeps the name order of d.
            var g = dupes.Where(x => (sys == "" || x.Images[0].System == sys) && x.Images.Any(q.Image)).ToList();

            // Die gefundenen Abbilder werden parallel mit den Prüfsummenlisten abgeglichen
            var k = lists.Count == 0 ? []
                : d.Where(i => i.Sums != null && !i.Blank)
                   .AsParallel().AsOrdered().Select(i => (I: i, M: lists.Match(i.ImageName, i.Sums!)))
                   .Where(x => !only.HasValue || x.M.State == only.Value).ToList();

            // The last value counts images that have a hash but no checksums; a nonzero value
            // means checksum comparison needs a rescan.
            return (f, d, g, k, d.Count(i => i.Sums == null && i.Hash != ""));
        });

        // A newer search has started; its result will fill the lists instead.
        if (id != _search) return; // Die Eingabe hat sich inzwischen geändert — das hier ist veraltet
        _files = files; _disks = disks; _groups = groups; _known = known;

        FilesTab.Content = q.Empty ? Tr("Dateien") : TrF($"Dateien ({files.Count:N0})");
        DisksTab.Content = TrF($"Disketten ({disks.Count:N0})");
        DupesTab.Content = TrF($"Doppelte ({groups.Count:N0})");
        KnownTab.Content = lists.Count == 0 ? Tr("Abgleich") : TrF($"Abgleich ({known.Count:N0})");
        // The summary orders result states by numeric value, but the state whose value is 0 goes
        // last, e.g. "3 …· 1 …" with that state at the end.
        KnownText.Text = lists.Count == 0 ? ""
            : unreadable > 0 ? Tr("Für den Abgleich bitte links „Ordner einlesen“ anklicken.")
            : string.Join(" · ", known.GroupBy(x => x.M.State).OrderBy(g => (int)g.Key == 0 ? 9 : (int)g.Key)
                .Select(g => $"{g.Count():N0} {KnownMatch.StateText(g.Key)}"));
        // Rows are clipped to MaxRows for display only; the fields set above keep the full
        // results.
        KnownList.ItemsSource = known.Take(MaxRows).Select(x => new KnownRow(x.I, x.M)).ToList();
        FileList.ItemsSource = files.Take(MaxRows).Select(h => new FileRow(h)).ToList();
        DiskList.ItemsSource = disks.Take(MaxRows).Select(i => new DiskRow(i)).ToList();
        DupeList.ItemsSource = DupeRows(groups).Take(MaxRows).ToList();
        ShowTab();
    }

    /// <summary>
    /// Turns each duplicate group into one row per image; only the first row carries the count, and
    /// all rows of a group share the colour and tooltip.
    /// </summary>
    static IEnumerable<DupeRow> DupeRows(List<DuplicateGroup> groups)
    {
        // Green marks byte-identical groups, amber groups with the same directory but differing
        // content.
        var exact = new SolidColorBrush(Color.FromRgb(0x22, 0xA5, 0x59));
        var like = new SolidColorBrush(Color.FromRgb(0xE0, 0xA1, 0x00));
        foreach (var g in groups)
            for (var i = 0; i < g.Images.Count; i++)
                yield return new DupeRow(g.Images[i],
                    i > 0 ? "" : g.Exact ? TrF($"{g.Images.Count} × identisch") : TrF($"{g.Images.Count} × gleiches Verzeichnis"),
                    g.Exact ? Tr("Der Inhalt der Abbilder ist Byte für Byte gleich.") : Tr("Gleiche Dateinamen und Größen, aber nicht derselbe Inhalt – z. B. eine andere Fassung, ein anderes Format oder eine Kopie mit Spielständen."),
                    g.Exact ? exact : like, new Thickness(0, i == 0 ? 2 : -4, 8, i == g.Images.Count - 1 ? 2 : -4));
    }

    /// <summary>
    /// Checked can fire while the XAML is still being built, before EmptyText exists; the null
    /// check skips those early calls.
    /// </summary>
    void Tab_Checked(object sender, RoutedEventArgs e) { if (EmptyText != null) ShowTab(); }

    /// <summary>
    /// The file list is the fallback when no other tab is checked.
    /// </summary>
    ListView Current => DisksTab.IsChecked == true ? DiskList : DupesTab.IsChecked == true ? DupeList : KnownTab.IsChecked == true ? KnownList : FileList;

    /// <summary>
    /// Shows the current list only if it has rows, otherwise the empty panel with the first
    /// matching reason in the chain below, checked in order.
    /// </summary>
    void ShowTab()
    {
        var list = Current;
        foreach (var l in new[] { FileList, DiskList, DupeList, KnownList })
            l.Visibility = l == list && l.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        KnownBar.Visibility = list == KnownList ? Visibility.Visible : Visibility.Collapsed;
        EmptyPanel.Visibility = list.Items.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // The first matching case wins; for example, with folders but an empty index the message
        // is "not read yet" even on the file tab.
        EmptyText.Text = _scanning && _coll.Images.Count == 0 ? Tr("Die Abbilder werden eingelesen. Danach steht hier das Ergebnis.")
            : list == KnownList && _lists.Count == 0 ? Tr("Über „Prüfsummenlisten …“ DAT-Dateien hinzufügen, z. B. von tosecdev.org. RetroFluxer zeigt dann, welche Abbilder bekannt und fehlerfrei sind, welche abweichen und welche in keiner Liste stehen.")
            : _s.CollectionFolders.Count == 0 ? Tr("Links einen Ordner mit Diskettenabbildern hinzufügen. Danach findet die Suche jede Datei auf jeder Diskette.")
            : _coll.Images.Count == 0 ? Tr("In den Ordnern wurden noch keine Abbilder eingelesen.")
            : list == FileList && SearchBox.Text.Trim().Length == 0 ? Tr("Oben einen Dateinamen eingeben, z. B. format oder *.prg")
            : list == DupeList ? Tr("Keine doppelten Abbilder gefunden.") : Tr("Nichts gefunden.");
        CsvBtn.IsEnabled = list.Items.Count > 0;
        // The handler ignores its event argument, so null is passed; this refreshes the buttons
        // and the path line for the newly shown list.
        List_SelectionChanged(list, null!);
    }

    /// <summary>
    /// Enables the row actions only when a row is selected, and shows its path, with the inner name
    /// after " › " for nested images; with nothing selected it reports clipping when the full
    /// result exceeds MaxRows.
    /// </summary>
    void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var row = Current.SelectedItem as Row;
        WriteBtn.IsEnabled = ExplorerBtn.IsEnabled = ViewBtn.IsEnabled = row != null;
        LabelBtn.IsEnabled = row != null && Labels != null;
        // For the duplicates tab the total is the number of images across all groups, matching one
        // row per image.
        var total = Current == FileList ? _files.Count : Current == DiskList ? _disks.Count : Current == KnownList ? _known.Count : _groups.Sum(g => g.Images.Count);
        PathText.Text = row != null ? row.I.Path + (row.I.Inner.Length > 0 ? " › " + row.I.Inner : "")
            : total > MaxRows ? TrF($"Die ersten {MaxRows:N0} von {total:N0} Zeilen – bitte die Suche eingrenzen.") : "";
        PathText.ToolTip = row != null ? PathText.Text : null;
    }

    // -- Prüfsummenlisten ---------------------------------------------------------------------------------

    void Lists_Click(object sender, RoutedEventArgs e)
    {
        // The menu is built fresh on every click, so it always reflects the lists currently
        // loaded.
        var m = new ContextMenu { PlacementTarget = ListsBtn, Placement = PlacementMode.Bottom };
        // Local helper that adds a plain menu entry running the given action.
        void Add(string text, Action a) { var mi = new MenuItem { Header = text }; mi.Click += (_, _) => a(); m.Items.Add(mi); }

        Add(Tr("Listen hinzufügen (DAT, XML, ZIP) …"), () =>
        {
            var d = new OpenFileDialog { Title = Tr("Prüfsummenlisten wählen"), Multiselect = true, Filter = Tr("Prüfsummenlisten (*.dat, *.xml, *.zip)|*.dat;*.xml;*.zip") };
            if (d.ShowDialog(this) == true) _ = AddListsAsync(d.FileNames);
        });
        Add(Tr("Ganzen Ordner hinzufügen …"), () =>
        {
            var d = new OpenFolderDialog { Title = Tr("Ordner mit Prüfsummenlisten wählen") };
            if (d.ShowDialog(this) == true) _ = AddListsAsync([d.FolderName]);
        });

        // Listed by name, with each list's removal in its own submenu; only the first 25 are
        // shown.
        if (_lists.Lists.Count > 0)
        {
            m.Items.Add(new Separator());
            foreach (var l in _lists.Lists.OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase).Take(25))
            {
                var menu = new MenuItem { Header = new TextBlock { Text = TrF($"{l.Name} ({l.Count:N0})") }, ToolTip = l.Version.Length > 0 ? TrF($"Stand: {l.Version}") : null };
                var del = new MenuItem { Header = Tr("Entfernen") };
                del.Click += async (_, _) => await SetListsAsync(() => _lists.Without([l.Name]));
                menu.Items.Add(del);
                m.Items.Add(menu);
            }
            // Example: with 30 lists, 25 are shown and a disabled entry says 5 more exist.
            if (_lists.Lists.Count > 25) m.Items.Add(new MenuItem { Header = TrF($"… und {_lists.Lists.Count - 25} weitere"), IsEnabled = false });
            m.Items.Add(new Separator());
            // An empty KnownImages replaces every list; SetListsAsync saves it and makes it the
            // shared instance.
            Add(Tr("Alle Listen entfernen"), () => _ = SetListsAsync(() => new KnownImages()));
        }

        m.IsOpen = true;
    }

    /// <summary>Liest Prüfsummenlisten ein und vergleicht den schon vorhandenen Index damit.</summary>
    internal async Task AddListsAsync(string[] paths)
    {
        // Filled through the out parameters of With, which runs inside the worker lambda; they are
        // read only after SetListsAsync has awaited it.
        var added = 0;
        var skipped = new List<string>();
        // Progress text from With is shown only while the lists button is disabled, meaning while
        // loading is still going on.
        if (!await SetListsAsync(() => _lists.With(paths, n => Dispatcher.BeginInvoke(() => { if (!ListsBtn.IsEnabled) KnownText.Text = n; }), default, out added, out skipped))) return;

        if (added == 0)
            MessageBox.Show(this, Tr("In den Dateien wurden keine Prüfsummen von Diskettenabbildern gefunden."), Title, MessageBoxButton.OK, MessageBoxImage.Information);
        else if (_coll.Images.Any(i => i.Sums == null && i.Hash != "")) // Der vorhandene Index stammt noch aus der Zeit ohne Prüfsummen
            await ScanAsync();
    }

    /// <summary>
    /// Builds a new set of lists on a worker thread, saves it and publishes it as the shared
    /// instance, then searches again; returns false if a load is already running or saving failed
    /// with an IO or access error.
    /// </summary>
    async Task<bool> SetListsAsync(Func<KnownImages> make)
    {
        // The disabled button serves as the busy flag, so overlapping loads are refused rather
        // than queued.
        if (!ListsBtn.IsEnabled) return false;
        ListsBtn.IsEnabled = false;
        KnownText.Text = Tr("Listen werden eingelesen …");
        try
        {
            // Große Listen dauern ein paar Sekunden
            _lists = await Task.Run(() =>
            {
                // make, the save and the shared assignment all run on the worker thread; if one of
                // them fails, _lists keeps its previous value.
                var lists = make();
                // Saving happens before publishing, so an IO error leaves the shared lists
                // unchanged.
                lists.Save(KnownImages.DefaultPath);
                KnownImages.Shared = lists;
                return lists;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally { ListsBtn.IsEnabled = true; }
        // Search runs only on success, so the comparison tab shows the new lists.
        await SearchAsync();
        return true;
    }

    /// <summary>
    /// Acts only when the double click landed on a list item, not on a header or empty space.
    /// </summary>
    void List_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ItemsControl.ContainerFromElement(Current, (DependencyObject)e.OriginalSource) is ListViewItem) Use(_view);
    }

    void View_Click(object sender, RoutedEventArgs e) => Use(_view);

    /// <summary>
    /// Passes one label, built from the selected image and the disk names in the settings, to the
    /// Labels callback; nothing happens without a selection or a callback.
    /// </summary>
    void Label_Click(object sender, RoutedEventArgs e)
    {
        if (Current.SelectedItem is not Row row || Labels == null) return;
        Labels(new[] { DiskLabel.From(row.I, _s.Labels.DiskNames) });
    }
    void Write_Click(object sender, RoutedEventArgs e) => Use(_write);

    /// <summary>
    /// Checks that the image file still exists, extracts it on a worker thread (nested images into
    /// the scratch folder) and passes the resulting path to the callback; every error becomes a
    /// warning dialog.
    /// </summary>
    async void Use(Action<string> action)
    {
        if (Current.SelectedItem is not Row row) return;
        try
        {
            if (!File.Exists(row.I.Path)) throw new FileNotFoundException(Tr("Die Datei gibt es dort nicht mehr, oder das Laufwerk ist nicht erreichbar."));
            // Only nested images need a scratch folder; a plain file gets an empty folder
            // argument.
            var folder = row.I.Inner.Length > 0 ? _temp() : "";
            var path = await Task.Run(() => ImageCollection.Extract(row.I, folder));
            action(path);
        }
        catch (Exception ex) { MessageBox.Show(this, TrText(ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Opens Explorer with the image file selected, or warns if the file is gone, for example on a
    /// disconnected drive.
    /// </summary>
    void Explorer_Click(object sender, RoutedEventArgs e)
    {
        if (Current.SelectedItem is not Row row) return;
        if (File.Exists(row.I.Path))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + row.I.Path + "\"") { UseShellExecute = true });
        else
            MessageBox.Show(this, Tr("Die Datei gibt es dort nicht mehr, oder das Laufwerk ist nicht erreichbar."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Exports the current tab's full result, not only the rows shown, as UTF-8 with a byte-order
    /// mark; the saved path is shown in the path line.
    /// </summary>
    void Csv_Click(object sender, RoutedEventArgs e)
    {
        var d = new SaveFileDialog { Title = Tr("Liste speichern"), Filter = Tr("CSV-Datei (*.csv)|*.csv"), FileName = Tr("Sammlung") + ".csv" };
        if (d.ShowDialog(this) != true) return;
        // Only IO and access errors are caught and shown; other exceptions propagate.
        try { File.WriteAllText(d.FileName, Csv(), new UTF8Encoding(true)); PathText.Text = TrF($"Gespeichert: {d.FileName}"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Builds semicolon-separated text with every value quoted, in columns that depend on the
    /// current tab; duplicate groups are numbered from 1.
    /// </summary>
    internal string Csv()
    {
        // Werte, die Excel als Formel auslegt, mit einem führenden Hochkomma entschärfen
        static string Cell(string s) => "\"" + (s.Length > 0 && "=+-@\t".Contains(s[0]) ? "'" : "") + s.Replace("\"", "\"\"") + "\"";
        // Nested images are written as container path, " > " and inner name.
        static string At(CollectedImage v) => v.Path + (v.Inner.Length > 0 ? " > " + v.Inner : "");
        // Example of a cell: =SUM becomes "'=SUM", a value with a quote becomes "a""b", and an
        // empty value becomes "".
        var sb = new StringBuilder();
        // Each row is formatted by Cell and ends with a line break.
        void Line(string[] o) => sb.AppendLine(string.Join(";", o.Select(Cell)));

        // The header row is always written, so an empty result still yields a file with column
        // names.
        if (Current == FileList)
        {
            Line([Tr("Datei"), Tr("Ordner"), Tr("Größe"), Tr("Diskette"), Tr("System"), Tr("Abbild")]);
            foreach (var h in _files) Line([h.File.Name, h.File.Folder, SizeText(h), h.Image.DiskName, SystemName(h.Image.System), At(h.Image)]);
        }
        else if (Current == DiskList)
        {
            Line([Tr("Diskette"), Tr("System"), Tr("Dateien"), Tr("Größe"), Tr("Abbild")]);
            foreach (var i in _disks) Line([i.DiskName, SystemName(i.System), i.Files.Length.ToString(), FormatSize(i.Size), At(i)]);
        }
        else if (Current == KnownList)
        {
            Line([Tr("Ergebnis"), Tr("Eintrag in der Liste"), Tr("Liste"), Tr("Hinweise"), Tr("System"), Tr("Abbild")]);
            foreach (var (i, m) in _known) Line([KnownMatch.StateText(m.State), m.Name, m.List, m.Detail, SystemName(i.System), At(i)]);
        }
        else
        {
            // The fallback branch covers the duplicates tab.
            Line([Tr("Gruppe"), Tr("Übereinstimmung"), Tr("Diskette"), Tr("System"), Tr("Abbild")]);
            // Counts groups so that every image row carries its group number.
            var n = 0;
            foreach (var g in _groups)
            {
                n++;
                foreach (var i in g.Images) Line([n.ToString(), g.Exact ? Tr("identisch") : Tr("gleiches Verzeichnis"), i.DiskName, SystemName(i.System), At(i)]);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// C64 file sizes are shown in blocks, with the singular for exactly 1; other systems get a
    /// formatted byte size.
    /// </summary>
    static string SizeText(FileHit h) => h.Image.System == "c64" ? h.File.Size == 1 ? Tr("1 Block") : TrF($"{h.File.Size} Blöcke")
        : FormatSize(h.File.Size);

    /// <summary>
    /// Any unknown code, including "-" and the empty string, shows as a dash.
    /// </summary>
    static string SystemName(string kind) => kind switch
    {
        "amiga" => "Amiga",
        "c64" => "Commodore 64",
        "atari" => "Atari ST",
        "atari8" => "Atari XL/XE",
        "apple2" => "Apple II",
        "pc" => "PC",
        _ => "–"
    };

    /// <summary>
    /// One search hit: a file together with the image it lies in.
    /// </summary>
    readonly record struct FileHit(CollectedImage Image, CollectedFile File);
    abstract record Row(CollectedImage I)
    {
        public string Disk => I.DiskName;
        public string System => SystemName(I.System);
        public string Image => I.ImageName;
    }
    sealed record FileRow(FileHit H) : Row(H.Image)
    {
        public string Name => H.File.Name;
        public string Folder => H.File.Folder;
        public string Size => SizeText(H);
    }
    sealed record DiskRow(CollectedImage I) : Row(I)
    {
        public string Files => I.Files.Length == 0 ? "–" : I.Files.Length.ToString();
        public string Size => FormatSize(I.Size);
    }
    /// <summary>
    /// Match is filled only for the first row of a group; Bar is the margin that joins the coloured
    /// bars of a group's rows.
    /// </summary>
    sealed record DupeRow(CollectedImage I, string Match, string Tip, Brush Brush, Thickness Bar) : Row(I)
    {
        /// <summary>
        /// For nested images the container file is shown; otherwise the folder holding the image.
        /// </summary>
        public string Where => I.Inner.Length > 0 ? I.Path : Path.GetDirectoryName(I.Path) ?? "";
    }
    /// <summary>
    /// One row of the comparison tab: an image and its result against the checksum lists.
    /// </summary>
    sealed record KnownRow(CollectedImage I, KnownMatch M) : Row(I)
    {
        public string Verdict => KnownMatch.StateText(M.State);
        public string Entry => M.Name;
        public string Detail => M.Detail;
        // Alles Wichtige auf einen Blick, auch wenn die schmale Gruppen-Spalte gerade nur wenig zeigt
        public string Tip => string.Join("\n", new[] { Verdict + (M.Detail.Length > 0 ? " – " + M.Detail : ""), M.Name, M.List }.Where(s => s.Length > 0));
        /// <summary>
        /// Any state other than good, faulty or different gets the neutral brush.
        /// </summary>
        public Brush Brush => M.State switch { KnownState.Good => ToolBrushes.Good, KnownState.Faulty => ToolBrushes.Bad, KnownState.Different => ToolBrushes.Warn, _ => ToolBrushes.None };
    }
}
