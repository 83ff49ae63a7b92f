/*
 * Collects disk image paths from a file dialog, a folder dialog or dropped files into `_images`,
 * lets the user reorder them, and then writes them to floppies one at a time through the host.
 * Start turns the list into a plan via `SeriesWrite.Plan` and binds the list to it. `Next` offers
 * the next open entry and waits for the Write button, and `WriteAsync` records the result, then
 * moves on or offers a retry. `_at` (the offered plan index, -1 when idle), `_writing` and `_end`
 * carry the run state, and `ShowButtons` derives every control's state from them, so it runs after
 * each change. `BeginSeries` and `EndSeries` on the host bracket each run.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

/// <summary>Schreibt eine Serie von Disketten-Abbildern nacheinander, jede Diskette erst nach einer Bestätigung.</summary>
public partial class SeriesWriteWindow
{
    /// <summary>
    /// Binds the progress bar and live text one way to the host's views, and paints the host's map
    /// visual through a `VisualBrush`, so the window mirrors the running write without taking those
    /// elements over.
    /// </summary>
    public SeriesWriteWindow(ISeriesWriteHost host, IDriveHost drive)
    {
        _host = host; _drive = drive;
        InitializeComponent();
        VerifyCheck.IsChecked = host.Verify;
        HelpViewer.Register(this, "ref-serieswrite");
        List.ItemsSource = _images;
        _images.CollectionChanged += (_, _) =>
        {
            // Keeps `No` equal to the 1-based position after every change; removing the second of
            // three images turns the third into No 2.
            for (var i = 0; i < _images.Count; i++) _images[i].No = i + 1;
            ShowButtons();
        };

        Prog.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty,
            new System.Windows.Data.Binding("Value") { Source = host.ProgressView, Mode = System.Windows.Data.BindingMode.OneWay });
        LiveText.SetBinding(TextBlock.TextProperty,
            new System.Windows.Data.Binding("Text") { Source = host.StatusView, Mode = System.Windows.Data.BindingMode.OneWay });
        LiveMap.Fill = new System.Windows.Media.VisualBrush(host.MapView) { Stretch = System.Windows.Media.Stretch.Uniform, AlignmentX = System.Windows.Media.AlignmentX.Left, AlignmentY = System.Windows.Media.AlignmentY.Top };

        // The drive may have changed while another window had focus, so the prompt or drive text
        // is rebuilt on each activation.
        Activated += (_, _) => { if (Waiting) ShowNext(); else ShowDrive(); };
        Loc.Changed += Relabel;
        Closing += (_, e) =>
        {
            // Closing during a write is refused first; whether it happens depends on the answer
            // and on whether the write is still running afterwards.
            if (_writing)
            {
                e.Cancel = true;
                if (!Sure(Loc.Tr("Die Diskette wird gerade beschrieben. Anhalten und schließen?"))) return;
                // The modal question may outlast the write; if the write already returned, the
                // close is posted to run after this `Closing` event has finished.
                if (!_writing) Dispatcher.BeginInvoke(Close);
                else { _closing = _end = true; EndBtn.IsEnabled = CancelBtn.IsEnabled = false; _host.CancelWrite(); }
                return;
            }
            // Closing while a disk is offered but not yet being written ends the series, so the
            // host still gets `EndSeries`.
            if (_at >= 0) Finish();
        };
        // `Loc.Changed` is static, so the handler is removed to stop relabelling a closed window.
        Closed += (_, _) => Loc.Changed -= Relabel;

        Idle();
        ShowButtons();
    }

    private const string DragFormat = "RetroFluxer.SeriesWrite";

    private readonly ObservableCollection<SeriesWriteItem> _images = [];
    private List<SeriesWriteItem> _plan = [];
    /// <summary>
    /// Index into `_plan` of the entry on offer or being written; -1 means no series is running.
    /// </summary>
    private int _at = -1;
    private readonly ISeriesWriteHost _host;
    private readonly IDriveHost _drive;
    /// <summary>
    /// Generation counter for `Guard`; only the latest call may re-enable the Write button.
    /// </summary>
    private int _guard;
    /// <summary>
    /// `_end` asks the run to stop once the current write returns, instead of offering the next
    /// disk.
    /// </summary>
    private bool _writing, _end;
    /// <summary>
    /// `_closing` makes `WriteAsync` close the window after the cancelled write returns; `_loading`
    /// keeps Start disabled while `AddAsync` searches.
    /// </summary>
    private bool _closing, _loading;
    /// <summary>
    /// Drag state: the press point, the row item under it, and whether a plain click landed inside
    /// a multi-selection.
    /// </summary>
    private Point _down;
    private SeriesWriteItem? _grab;
    private bool _keep;
    /// <summary>
    /// Milliseconds the Write button stays disabled after each new offer or failed attempt.
    /// </summary>
    public int GuardMs = 1200;

    public bool Running => _at >= 0;
    private bool Waiting => _at >= 0 && !_writing;
    private SeriesWriteItem Now => _plan[_at];

    /// <summary>Im Plan ist die Ordnung schon getroffen.</summary>
    private bool ShowsPlan => !ReferenceEquals(List.ItemsSource, _images);
    /// <summary>
    /// Yields 0 for text that is not a number in 1..99, such as "0", "100" or empty, and 0 disables
    /// Start.
    /// </summary>
    private int Copies => int.TryParse(CopiesBox.Text.Trim(), out var n) && n is >= 1 and <= 99 ? n : 0;
    private bool Sure(string text) => MessageBox.Show(this, text, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// After a language change, each item rebuilds its texts, then the status area is redrawn for
    /// the current phase: offer, finished plan, or idle list.
    /// </summary>
    private void Relabel()
    {
        foreach (var i in _images.Concat(_plan)) i.Refresh();
        if (Waiting) ShowNext();
        else if (_at < 0)
        {
            if (ShowsPlan) ShowEnd();
            else Idle();
        }
        ShowButtons();
    }

    private void Verify_Changed(object sender, RoutedEventArgs e) => _host.Verify = VerifyCheck.IsChecked == true;
    private void ShowDrive() => DriveText.Text = _drive.DriveInfo().Item5;
    /// <summary>
    /// `TextChanged` can fire while `InitializeComponent` is still loading, before the controls
    /// read by `ShowButtons` exist.
    /// </summary>
    private void Copies_Changed(object sender, TextChangedEventArgs e) { if (IsInitialized) ShowButtons(); }

    // ─── Abbilder wählen ────────────────────────────────────────────────────

    private void Files_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Title = Loc.Tr("Abbilder wählen"),
            Filter = Loc.Tr("Disketten-Abbilder") + "|" + string.Join(";", Profiles.AllImageTypes.Select(x => "*" + x)),
        };
        if (dialog.ShowDialog(this) == true) _ = AddAsync(dialog.FileNames);
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Loc.Tr("Ordner mit Abbildern wählen") };
        if (dialog.ShowDialog(this) == true) _ = AddAsync(new[] { dialog.FolderName });
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Files are accepted only while the editable list is shown, not while the plan is.
        e.Effects = !ShowsPlan && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) _ = AddAsync(paths);
    }

    /// <summary>Nimmt die Abbilder der Dateien und Ordner hinten an die Liste; was schon drin steht, kommt nicht doppelt.</summary>
    public async Task AddAsync(string[] paths)
    {
        // Disables Start during the search; the `finally` block clears the flag even if the search
        // throws.
        _loading = true;
        ShowButtons();
        try
        {
            var have = _images.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Searching folders and reading each format touches the disk, so it runs off the UI thread.
            var found = await Task.Run(() => SeriesWrite.Find(paths).Where(have.Add).Select(f => new SeriesWriteItem(f)).ToList());
            // After the await, the code is back on the UI thread, so the collection is changed
            // there and each add renumbers through `CollectionChanged`.
            foreach (var item in found) _images.Add(item);
        }
        finally { _loading = false; }
        Idle();
        ShowButtons();
    }

    // ─── Reihenfolge ────────────────────────────────────────────────────────

    /// <summary>Die markierten Abbilder in der Reihenfolge der Liste.</summary>
    private List<SeriesWriteItem> Chosen => List.SelectedItems.Cast<SeriesWriteItem>().OrderBy(i => _images.IndexOf(i)).ToList();

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in Chosen) _images.Remove(item);
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => _images.Clear();
    private void Sort_Click(object sender, RoutedEventArgs e) => Reorder(SeriesWrite.Sort(_images, i => i.Path).ToList());
    private void Up_Click(object sender, RoutedEventArgs e) => Shift(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => Shift(1);

    /// <summary>
    /// Turns a step into an insertion point: with A B C D E and B, C selected, +1 gives before=4
    /// (E), so the result is A D B C E; -1 gives 0, so B C A D E. A scattered selection is gathered
    /// into one block.
    /// </summary>
    public void Shift(int by)
    {
        var chosen = Chosen;
        if (chosen.Count == 0) return;
        var before = by < 0
            ? Math.Max(0, _images.IndexOf(chosen[0]) - 1)
            : Math.Min(_images.Count, _images.IndexOf(chosen[^1]) + 2);
        MoveTo(chosen, before);
    }

    /// <summary>Setzt die Einträge geschlossen vor die Stelle <paramref name="before"/> der jetzigen Liste.</summary>
    public void MoveTo(List<SeriesWriteItem> items, int before)
    {
        // `before` counts positions in the current list; the moved items before it are not
        // counted, so it becomes an index into `rest`. For A B C D E, moving B, C with before=4
        // counts A and D, inserts at 2 and gives A D B C E.
        var rest = _images.Where(i => !items.Contains(i)).ToList();
        rest.InsertRange(_images.Take(before).Count(i => !items.Contains(i)), items);
        Reorder(rest);
    }

    private void Reorder(List<SeriesWriteItem> order)
    {
        var chosen = Chosen;
        // `order` holds the same items as `_images`; moving each one to its target index in turn
        // keeps the item objects in place and avoids rebuilding the list.
        for (var to = 0; to < order.Count; to++)
        {
            var from = _images.IndexOf(order[to]);
            if (from != to) _images.Move(from, to);
        }
        // Re-adds any previously selected item that is no longer selected after the moves.
        foreach (var item in chosen)
            if (!List.SelectedItems.Contains(item)) List.SelectedItems.Add(item);
        if (chosen.Count > 0) List.ScrollIntoView(chosen[0]);
        ShowButtons();
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowButtons();

    private void List_KeyDown(object sender, KeyEventArgs e)
    {
        if (ShowsPlan) return;
        // While Alt is held, WPF reports `Key.System` and puts the real key in `SystemKey`.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (Keyboard.Modifiers == ModifierKeys.Alt && key is Key.Up or Key.Down)
        {
            Shift(key == Key.Up ? -1 : 1);
            e.Handled = true;
            return;
        }
        if (key == Key.Delete)
        {
            Remove_Click(this, e);
            e.Handled = true;
        }
    }

    private static ListViewItem? RowOf(object? source)
    {
        var node = source as DependencyObject;
        // Text elements such as `Run` are not `Visual`s, so the walk switches to the logical
        // parent for them; `VisualTreeHelper` would throw on them.
        while (node != null && node is not ListViewItem)
            node = node is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        return node as ListViewItem;
    }

    private void List_Down(object sender, MouseButtonEventArgs e)
    {
        _grab = ShowsPlan ? null : RowOf(e.OriginalSource)?.Content as SeriesWriteItem;
        _down = e.GetPosition(List);
        // Ein Klick in eine Mehrfachauswahl soll sie fürs Ziehen erhalten
        _keep = _grab != null && Keyboard.Modifiers == ModifierKeys.None && List.SelectedItems.Count > 1 && List.SelectedItems.Contains(_grab);
        if (_keep) e.Handled = true;
    }

    private void List_Up(object sender, MouseButtonEventArgs e)
    {
        if (_keep && _grab != null) List.SelectedItem = _grab;
        _grab = null;
        _keep = false;
    }

    private void List_Move(object sender, MouseEventArgs e)
    {
        if (_grab == null || e.LeftButton != MouseButtonState.Pressed) return;
        var moved = e.GetPosition(List) - _down;
        // The drag begins only after the pointer moves past the system's minimum drag distance.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        if (!List.SelectedItems.Contains(_grab)) List.SelectedItem = _grab;
        _grab = null;
        _keep = false;
        // The payload is only a marker for `OwnDrag`; the drop takes the moved items from
        // `Chosen`. `DoDragDrop` blocks until the drag ends, so the line is hidden afterwards.
        DragDrop.DoDragDrop(List, new DataObject(DragFormat, "x"), DragDropEffects.Move);
        DropLine.Visibility = Visibility.Collapsed;
    }

    private bool OwnDrag(DragEventArgs e) => !ShowsPlan && e.Data.GetDataPresent(DragFormat);

    /// <summary>Einfügestelle in der Liste und die Höhe der Einfügelinie.</summary>
    private (int Index, double Y) Target(DragEventArgs e)
    {
        if (RowOf(e.OriginalSource) is { Content: SeriesWriteItem item } row)
        {
            // The lower half of a row means insert after it: a pointer low on row 3 gives index 4
            // and a line at that row's bottom edge.
            var below = e.GetPosition(row).Y > row.ActualHeight / 2;
            return (_images.IndexOf(item) + (below ? 1 : 0), row.TranslatePoint(new Point(0, below ? row.ActualHeight : 0), List).Y);
        }
        // Outside any row, the drop goes to the end of the list, with the line under the last
        // container, or at 0 when that container is not generated.
        var last = List.ItemContainerGenerator.ContainerFromIndex(_images.Count - 1) as ListViewItem;
        return (_images.Count, last?.TranslatePoint(new Point(0, last.ActualHeight), List).Y ?? 0);
    }

    private void List_DragOver(object sender, DragEventArgs e)
    {
        if (!OwnDrag(e)) return;
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
        // The line sits one pixel above the target edge, clamped at the top of the list.
        DropLine.Margin = new Thickness(0, Math.Max(0, Target(e).Y - 1), 0, 0);
        DropLine.Visibility = Visibility.Visible;
    }

    private void List_DragLeave(object sender, DragEventArgs e) => DropLine.Visibility = Visibility.Collapsed;

    private void List_Drop(object sender, DragEventArgs e)
    {
        DropLine.Visibility = Visibility.Collapsed;
        if (!OwnDrag(e)) return;
        e.Handled = true;
        MoveTo(Chosen, Target(e).Index);
    }

    // ─── Welche Bedienteile an sind ─────────────────────────────────────────

    private void ShowButtons()
    {
        static Visibility Visible(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

        var running = _at >= 0;
        var planned = ShowsPlan;
        var n = Copies;
        // The panel for choosing the order of copies appears only for 2 or more copies.
        OrderPanel.Visibility = Visible(n > 1);
        Options.IsEnabled = !planned;
        EditBar.Visibility = Visible(!planned);
        DoneBar.Visibility = Visible(planned && !running);
        EmptyPanel.Visibility = Visible(!planned && _images.Count == 0);

        StartBtn.Visibility = Visible(!running);
        EndBtn.Visibility = Visible(running);
        // Start needs the editable list, at least one image, a valid copy count and no search in
        // progress.
        StartBtn.IsEnabled = !planned && _images.Count > 0 && n > 0 && !_loading;
        EndBtn.IsEnabled = !_end;

        DownBtn.IsEnabled = UpBtn.IsEnabled = RemoveBtn.IsEnabled = List.SelectedItems.Count > 0;
        SortBtn.IsEnabled = _images.Count > 1;
        ClearBtn.IsEnabled = _images.Count > 0;

        WriteBtn.Visibility = SkipBtn.Visibility = Visible(Waiting);
        CancelBtn.Visibility = LivePanel.Visibility = Visible(_writing);

        // Auszeichnen nimmt nur, was schon auf einer Diskette steht.
        LabelBtn.IsEnabled = Labels != null && _plan.Any(i => i.State == SeriesWriteState.Good);

        // Ohne fehlerhafte Eintragungen hat die Nacharbeit nichts zu tun.
        RestBtn.IsEnabled = _plan.Any(i => i.State != SeriesWriteState.Good);

        // Die Kopienspalte nur, wenn der Plan Kopien enthält.
        var withCopies = planned && _plan.Any(i => i.Copy.Length > 0);
        CopyColumn.Width = withCopies ? 60 : 0;
        StateColumn.Width = planned ? 116 : 0;
        // Without the copy column, the note column grows by 60, the same width the copy column
        // would take, so the total stays the same.
        NoteColumn.Width = planned ? withCopies ? 180 : 240 : 0;

        SumText.Text = planned ? Summary()
            : _images.Count == 0 ? Loc.Tr("Noch keine Abbilder gewählt")
            : (_images.Count == 1 ? Loc.Tr("1 Abbild") : Loc.TrF($"{_images.Count} Abbilder")) + (n > 1 ? " · " + Loc.TrF($"{_images.Count * n} Disketten") : "");
    }
    private string Summary() => (_plan.Count == 1 ? Loc.Tr("1 Diskette") : Loc.TrF($"{_plan.Count} Disketten")) + ": " +
        string.Join(" · ", _plan.GroupBy(i => i.State).OrderBy(g => (int)g.Key == 0 ? 9 : (int)g.Key).Select(g => $"{g.Count()} {g.First().StateText}"));

    // ─── Ablauf ─────────────────────────────────────────────────────────────

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the Start conditions because the handler may run even when the button state does
        // not show them.
        if (_at >= 0 || _images.Count == 0 || Copies == 0 || Blocked()) return;
        _plan = SeriesWrite.Plan(_images.Select(i => i.Path).ToList(), Copies, SetsRadio.IsChecked == true);
        // Binding the plan makes `ShowsPlan` true, which locks editing and options until Back.
        List.ItemsSource = _plan;
        Begin();
    }

    private void Rest_Click(object sender, RoutedEventArgs e)
    {
        if (_at >= 0 || Blocked()) return;
        // Every entry not marked Good is reset to Open with its note cleared; Good entries keep
        // their state, and `Next` passes over them.
        foreach (var it in _plan.Where(i => i.State != SeriesWriteState.Good)) { it.Note = ""; it.State = SeriesWriteState.Open; }
        Begin();
    }

    private bool Blocked()
    {
        // A busy host is checked before the drive's first tuple field; only the first reason found
        // is shown.
        var why = _host.Busy ? Loc.Tr("Im Hauptfenster läuft noch ein Vorgang. Bitte warten, bis er fertig ist.")
            : _drive.DriveInfo().Item1 == "" ? Loc.Tr("Der Anschluss des Greaseweazle ist unbekannt. Bitte links „Anschluss“ wählen oder das Gerät neu suchen.")
            : null;
        if (why != null) MessageBox.Show(this, why, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        return why != null;
    }

    /// <summary>Startet den Ablauf, aus der Liste und für die Restarbeit auf dem Plan.</summary>
    private void Begin()
    {
        _end = false;
        _host.BeginSeries();
        Next(0);
    }

    private void Next(int from)
    {
        // With `_end` set, the search is skipped, so the run finishes even when open entries
        // remain.
        _at = _end ? -1 : _plan.FindIndex(from, i => i.State == SeriesWriteState.Open);
        if (_at < 0) { Finish(); return; }
        // The host is told the image first, then the row is selected and scrolled into view, and
        // the Write button is locked for `GuardMs`.
        _host.Select(Now.Path);
        List.SelectedItem = Now;
        List.ScrollIntoView(Now);
        ShowNext();
        ShowButtons();
        Guard();
    }

    /// <summary>Sperrt den Schreibknopf für <see cref="GuardMs"/> Millisekunden.</summary>
    private async void Guard()
    {
        // When calls overlap, an earlier delay ends with `g` older than `_guard` and leaves the
        // button disabled until the newest delay ends.
        var g = ++_guard;
        WriteBtn.IsEnabled = false;
        await Task.Delay(GuardMs);
        if (g == _guard) WriteBtn.IsEnabled = true;
    }

    private void ShowNext()
    {
        ShowDrive();
        // A failed entry is offered again with its failure note and a red dot; `State` first
        // resets the dot, so the colour is set after it.
        var failed = Now.State == SeriesWriteState.Failed;
        var name = Now.Name + (Now.Copy.Length > 0 ? " · " + Loc.TrF($"Kopie {Now.Copy}") : "");
        var drive = _drive.DriveInfo().Item2;
        if (failed)
        {
            State("\uE783", Loc.TrF($"Diskette {Now.No} von {_plan.Count} fehlgeschlagen: {name}"), Now.Note + "\n" + Loc.TrF($"Noch einmal versuchen, am besten mit einer anderen Diskette in Laufwerk {drive}."));
            StateDot.Background = TrackMap.BrushFor(TrackState.Bad);
        }
        else
        {
            State("\uE74E", Loc.TrF($"Diskette {Now.No} von {_plan.Count}: {name}"), Loc.TrF($"Diskette in Laufwerk {drive} einlegen. Ihr bisheriger Inhalt wird überschrieben."));
        }
        WriteBtn.Content = failed ? Loc.Tr("Noch einmal schreiben") : Loc.Tr("Diskette schreiben");
    }

    private async void Write_Click(object sender, RoutedEventArgs e) => await WriteAsync();

    public async Task WriteAsync()
    {
        // Guards direct calls as well as clicks: nothing happens unless a disk is on offer and the
        // guard delay has passed.
        if (!Waiting || !WriteBtn.IsEnabled) return;
        if (_host.Busy) { SubText.Text = Loc.Tr("Im Hauptfenster läuft noch ein Vorgang. Bitte warten, bis er fertig ist."); return; }
        _writing = true;
        var item = Now;
        item.Note = "";
        item.State = SeriesWriteState.Writing;
        State("\uE74E", _host.Verify ? Loc.TrF($"Diskette {item.No} von {_plan.Count} wird geschrieben und geprüft …") : Loc.TrF($"Diskette {item.No} von {_plan.Count} wird geschrieben …"), item.Name);
        CancelBtn.IsEnabled = true;
        ShowButtons();
        // `_writing` stays true across the await, which `Closing` and `End_Click` check to decide
        // whether to cancel or finish directly.
        var result = await _host.WriteAsync(item.Path);
        _writing = false;
        item.Note = result.Text;
        item.State = result.Ok ? SeriesWriteState.Good : SeriesWriteState.Failed;
        _drive.ToolLog(Loc.TrF($"Serien-Schreiben · Diskette {item.No} von {_plan.Count}: {item.Name} · {item.StateText}"));
        // Success, or a pending stop, moves on; with `_end` set, `Next` finishes the series. After
        // a requested close, the window closes once the series state is settled.
        if (result.Ok || _end) { Next(_at + 1); if (_closing) Close(); return; }
        // On failure the same entry stays on offer as a retry, behind a fresh guard delay.
        ShowNext();
        ShowButtons();
        Guard();
    }

    /// <summary>
    /// Only asks the host to cancel; the state the entry gets comes from the result the running
    /// `WriteAsync` receives.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) { CancelBtn.IsEnabled = false; _host.CancelWrite(); }
    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        if (!Waiting) return;
        // Only an Open entry becomes Skipped; a failed entry being retried keeps Failed.
        if (Now.State == SeriesWriteState.Open) Now.State = SeriesWriteState.Skipped;
        Next(_at + 1);
    }

    private void End_Click(object sender, RoutedEventArgs e)
    {
        if (_writing)
        {
            if (!Sure(Loc.Tr("Die Diskette wird gerade beschrieben. Anhalten und die Serie beenden?"))) return;
            // The question is modal, so the write may have ended meanwhile. If it still runs,
            // `_end` lets `WriteAsync` finish the series when the host returns.
            if (_writing) { _end = true; EndBtn.IsEnabled = CancelBtn.IsEnabled = false; _host.CancelWrite(); return; }
        }
        if (_at >= 0) Finish();
    }

    /// <summary>Kehrt die Fußleiste in ihren Ruhezustand. Von „Serie beenden", vom Ablauf zu Ende und vom Schließen aus.</summary>
    private void Finish()
    {
        // `_at` is reset before `ShowButtons`, so the running controls hide and Start, Back and
        // the result buttons appear.
        _at = -1;
        _end = false;
        _host.EndSeries();
        ShowEnd();
        ShowButtons();
        ShowDrive();
    }

    private void ShowEnd()
    {
        // All Good gives a green "finished" state; anything else gives a weak-coloured "ended"
        // state with the per-state summary.
        var all = _plan.All(i => i.State == SeriesWriteState.Good);
        State(all ? "\uE73E" : "\uE7BA",
            all ? Loc.Tr("Serie fertig") : Loc.Tr("Serie beendet"),
            !all ? Summary() : _host.Verify ? Loc.Tr("Alle Disketten sind geschrieben und geprüft.") : Loc.Tr("Alle Disketten sind geschrieben (ohne Prüfung)."));
        StateDot.Background = TrackMap.BrushFor(all ? TrackState.Good : TrackState.Weak);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // Ignored during a run. The plan stays in `_plan`, so Rest and Labels keep their data
        // until the next Start.
        if (_at >= 0) return;
        List.ItemsSource = _images;
        Idle();
        ShowButtons();
    }

    private void Idle()
    {
        State("\uE74E", Loc.Tr("Bereit"),
            _images.Count == 0 ? Loc.Tr("Ordner oder Abbilder wählen.") : Loc.Tr("Reihenfolge prüfen und „Serie starten“ klicken. Geschrieben wird erst nach einer Bestätigung je Diskette."));
        ShowDrive();
    }

    private void State(string glyph, string text, string sub)
    {
        StateGlyph.Text = glyph;
        // A resource reference follows later changes of the "Accent" resource; callers that want
        // another colour set it after this call.
        StateDot.SetResourceReference(Border.BackgroundProperty, "Accent");
        StateText.Text = text;
        SubText.Text = sub;
    }

    // ─── Auszeichnen ────────────────────────────────────────────────────────

    /// <summary>Bekommt die Pfade der gut geschriebenen Abbilder; ohne sie bleibt „Auszeichnen“ aus.</summary>
    public System.Action<string[]>? Labels;

    private void Labels_Click(object sender, RoutedEventArgs e) =>
        Labels?.Invoke(_plan.Where(i => i.State == SeriesWriteState.Good && File.Exists(i.Path)).Select(i => i.Path).ToArray());
}
