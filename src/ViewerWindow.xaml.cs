/*
 * Runs the viewer window. ShowImage loads a path by listing its deleted files, opening a DiskFs
 * for editing and running ImageInspector. It then fills the header, fact cards, notes, track map
 * and directory. ShowRows builds _rows either from the DiskFs tree through Walk or from the
 * inspector's entries, decides which list is visible, and then runs Filter and ShowSpace.
 * SetSystem colours the banner per system, the deleted-files tab saves recoverable files to a
 * folder, and the constructor wires window-wide drag, drop, key, close and theme events.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

using RetroFluxer.Services;

namespace RetroFluxer;

/// <summary>Zeigt, was auf einem Diskettenabbild gespeichert ist, und bearbeitet es.</summary>
public partial class ViewerWindow : Window
{
    /// <summary>
    /// The writable file system of the shown image; null when the image can only be viewed through
    /// _content.
    /// </summary>
    private DiskFs? _fs;
    private string _saveExt = "";
    private string _fsWhy = "";
    private bool _untitled;
    private bool _dirty;
    /// <summary>
    /// Each undo step stores the complete image bytes together with the dirty flag from before the
    /// change.
    /// </summary>
    private readonly Stack<(byte[] Image, bool WasDirty)> _undo = new();
    private string? _path;
    /// <summary>
    /// The inspector's result, which ShowRows and the C64 header use when no DiskFs is open.
    /// </summary>
    private DiskContent? _content;
    /// <summary>
    /// The comparison card added by ShowKnown; Change removes it on the first modification.
    /// </summary>
    private Border? _knownFact;

    public ViewerWindow(string? path = null)
    {
        InitializeComponent();
        HelpViewer.Register(this, "ref-viewer");
        Title = Loc.TrF($"RetroFluxer v{MainWindow.AppLabel} - Viewer");
        Map.HoverText += t => HoverText.Text = t ?? "";

        DragOver += (_, e) =>
        {
            // Files may be dropped onto the window unless the drag started from this window.
            e.Effects = !_dragOut && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        Drop += (_, e) =>
        {
            // Only file drops with at least one path are handled.
            if (_dragOut || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths)
                return;
            if (Editing)
            {
                AddFiles(paths);
                return;
            }

            // Outside edit mode a drop opens the first dropped file, after offering to save the
            // current changes.
            if (AskSave()) ShowImage(paths[0]);
        };

        ThemeToggle.IsChecked = Theme.Dark;
        Theme.Changed += OnTheme;
        PreviewKeyDown += Keys_Down;
        // Closing is cancelled when the user cancels the save question or saving fails.
        Closing += (_, e) => e.Cancel = !AskSave();
        // Unsubscribing from the static Theme event keeps it from holding on to the closed window.
        Closed += (_, _) => { Theme.Changed -= OnTheme; DropTemp(); };

        // Shows the neutral banner before any image is loaded.
        SetSystem("none", "");
        if (path is not null) ShowImage(path);
    }

    public static string FileFilter =>
        Loc.Tr("Diskettenabbilder (*.adf;*.d64;*.d71;*.d81;*.g64;*.nbz;*.nib;*.st;*.msa;*.stx;*.img;*.ima)|*.adf;*.d64;*.d71;*.d81;*.g64;*.nbz;*.nib;*.st;*.msa;*.stx;*.img;*.ima")
        + Loc.Tr("|Amiga (*.adf)|*.adf|Commodore 64 (*.d64;*.d71;*.d81;*.g64;*.nbz;*.nib)|*.d64;*.d71;*.d81;*.g64;*.nbz;*.nib|Atari ST (*.st;*.msa;*.stx)|*.st;*.msa;*.stx|PC (*.img;*.ima)|*.img;*.ima|Alle Dateien (*.*)|*.*");

    public bool PickFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.Tr("Abbild ansehen"),
            Filter = FileFilter,
        };
        if (_path is not null) dialog.InitialDirectory = Path.GetDirectoryName(_path);
        // The picker comes first and the save question second, so cancelling the picker never asks
        // anything. A hidden window is not used as owner.
        if (dialog.ShowDialog(IsVisible ? this : null) != true || !AskSave()) return false;
        ShowImage(dialog.FileName);
        return true;
    }

    public void ShowImage(string path)
    {
        _path = path;
        _untitled = false;
        FactsPanel.Children.Clear();
        NoteBox.Visibility = MapTab.Visibility = Visibility.Collapsed;
        FileText.Text = path;
        FileText.ToolTip = path;
        StatusText.Text = FilterBox.Text = "";
        ExplorerBtn.IsEnabled = File.Exists(path);
        // ShowDeleted works on the file independently of the file system. OpenFs then resets the
        // editing state, and Inspect supplies the title, facts and entries for display.
        ShowDeleted(path);
        OpenFs(path);

        var content = _content = ImageInspector.Inspect(path);
        Title = Loc.TrF($"{Path.GetFileName(path)} - RetroFluxer Viewer");

        // A null inspection result is treated as a missing file.
        if (content is null)
        {
            SetSystem("none", path);
            DiskTitle.Text = Loc.Tr("Datei nicht gefunden");
            SummaryText.Text = "";
            ShowRows();
            Note(Loc.Tr("Die Datei gibt es nicht (mehr)."), true);
            return;
        }

        SetSystem(content.Kind, path);
        DiskTitle.Text = content.Title.Length > 0 ? Loc.TrText(content.Title) : Path.GetFileName(path);
        SummaryText.Text = Loc.TrText(content.Summary);
        SummaryText.Visibility = content.Summary.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Belegt und Frei stehen am Platzbalken — doppelt sind sie nur Rauschen.
        foreach (var (key, value) in content.Facts)
            if (_fs is null || key is not ("Belegt" or "Frei"))
                AddFact(key, value);

        // A C64 disk with a name counts as found even without entries, because the C64 screen
        // still shows its header. A note is shown as a warning only when nothing was found.
        bool found = content.Entries.Count > 0 ||
                     (content.Kind == "c64" && !string.IsNullOrEmpty(content.DiskName));
        if (content.Note is not null) Note(Loc.TrText(content.Note), !found);
        else if (!found && content.Kind is "amiga" or "atari" or "pc" or "atari8" or "apple2")
            Note(Loc.Tr("Die Diskette ist leer – keine Dateien im Verzeichnis."), false);

        // The inspector's track states are replayed into the map with one event per track, and
        // track numbering starts at 1.
        if (content.TrackStates is { Count: > 0 } all)
        {
            Map.OneBased = true;
            Map.Reset(42, 1);
            foreach (var (track, state, file, blocks) in all)
                Map.Apply(new TrackEvent(track, 0, state, file, blocks, -1, 0));
            MapTab.Visibility = Visibility.Visible;
        }
        ShowRows();
        // Runs last so that its card, if any, is appended after all other facts.
        ShowKnown(path);
    }

    private async void ShowKnown(string path)
    {
        if (!KnownImages.Any) return;
        // The comparison runs on a worker thread; after the await the method continues on the UI
        // thread.
        var match = await Task.Run(() => KnownImages.Check(path));
        // The result is dropped if another image was opened meanwhile or the image was changed,
        // because the card describes only the unchanged file.
        if (match is null || _path != path || _untitled || _dirty) return;

        AddFact("Abgleich", KnownMatch.StateText(match.State));
        // The card just added is the last child of FactsPanel.
        var fact = FactsPanel.Children[^1] as Border;
        if (fact != null)
        {
            _knownFact = fact;
            fact.ToolTip = string.Join("\n", new[] { match.Name, match.List, match.Detail }
                .Where(s => s.Length > 0)) is { Length: > 0 } tip ? tip : null;
        }
    }

    #region Anzeige

    /// <summary>
    /// Frozen brushes can be shared by all rows without being copied per row.
    /// </summary>
    private static readonly Brush FolderBrush = Frozen("#F59E0B");
    private static readonly Brush FileBrush = Frozen("#7C8AA0");
    private static readonly Brush ProgBrush = Frozen("#4C8DF6");

    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>Eine Zeile der Verzeichnisliste.</summary>
    private sealed record Row(Thickness Pad, string Icon, Brush IconBrush, FontWeight Weight,
        string Name, string Type, string SizeText, string DateText, string Line,
        string Path, FsEntry? E, int Parent);

    private List<Row> _rows = [];

    private void ShowRows()
    {
        // The kind comes from the DiskFs when one is open, otherwise from the inspector.
        string? kind = _fs?.System ?? _content?.Kind;
        bool c64 = kind == "c64";
        _rows = [];
        if (_fs is not null)
            Walk(_fs.Root, 0, "");
        else if (_content is { } c)
            foreach (var entry in c.Entries)
                _rows.Add(MakeRow(entry.Name, entry.Type, entry.Size, entry.Indent, null, entry.Name, null, 0));

        // With a DiskFs, an empty list still shows for C64 disks and in edit mode, so files can be
        // dropped into an empty image. Without one, an empty C64 disk shows only if it has a name.
        bool visible = _fs is not null
            ? _rows.Count > 0 || c64 || Editing
            : _rows.Count > 0 || (c64 && !string.IsNullOrEmpty(_content?.DiskName));

        C64Screen.Visibility = visible && c64 ? Visibility.Visible : Visibility.Collapsed;
        FileList.Visibility = visible && !c64 ? Visibility.Visible : Visibility.Collapsed;
        EmptyPanel.Visibility = visible && (_rows.Count > 0 || c64) ? Visibility.Collapsed : Visibility.Visible;
        ListTabs.Visibility = visible || DeletedList.Items.Count > 0
                              || MapTab.Visibility == Visibility.Visible
                              ? Visibility.Visible : Visibility.Collapsed;
        CopyBtn.IsEnabled = visible;
        // Extraction needs a DiskFs and at least one unlocked entry.
        ExtractBtn.IsEnabled = _fs is not null
            && _rows.Any(r => r.E is { Locked: false });

        // The count excludes DiskFs folders and inspector rows that carry the folder icon MakeRow
        // assigns.
        FilesTab.Content = Loc.TrF($"Verzeichnis ({_rows.Count(r => r.E?.IsDir != true && r.Icon != "\uE8D5")})");

        if (c64 && visible)
        {
            C64Head.Text = C64Line0();
            C64Foot.Text = $"{FreeBlocks} BLOCKS FREE.";
        }

        if (!visible || _rows.Count == 0)
        {
            EmptyIcon.Text = Editing ? "\uE710" : _fs is not null ? "\uE8B7" : "\uE7BA";
            EmptyText.Text = Editing
                ? Loc.Tr("Dateien und Ordner hierher ziehen oder „Hinzufügen …“ wählen.")
                : _fs is null
                    ? _content is { Kind: "none", Note: null }
                        ? Loc.Tr("Für dieses Abbild kann kein Verzeichnis angezeigt werden.")
                        : Loc.Tr("Kein Verzeichnis vorhanden.")
                    : Loc.Tr("Die Diskette ist leer.");
        }

        Filter();
        ShowSpace();
    }

    private void Filter_Changed(object sender, TextChangedEventArgs e) => Filter();

    private void Filter()
    {
        string text = FilterBox.Text.Trim();
        // A case-insensitive substring match on names only, so a matching file is shown without
        // its folder and a matching folder without its contents.
        var rows = text.Length == 0 ? _rows
            : _rows.Where(r => r.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)).ToList();
        bool c64 = C64Screen.Visibility == Visibility.Visible;
        // Only the visible list gets items, and the other list's source is cleared.
        FileList.ItemsSource = c64 ? null : rows;
        C64List.ItemsSource = c64 ? rows : null;
        ShowButtons();
    }

    private void ShowSpace()
    {
        SpacePanel.Visibility = _fs is null ? Visibility.Collapsed : Visibility.Visible;
        if (_fs is null) return;
        var (free, size) = _fs.Space;
        // 200 KB free of 800 KB gives _used 0.75. A size of 0 gives 0, and the clamp keeps odd
        // values such as free above size inside 0 to 1.
        _used = size > 0 ? Math.Clamp(1.0 - (double)free / size, 0, 1) : 0;
        // C64 space is shown in 254-byte blocks, so 2540 bytes are 10 blocks.
        SpaceText.Text = _fs.System == "c64"
            ? Loc.TrF($"{free / 254} von {size / 254} Blöcken frei")
            : Loc.TrF($"{Loc.FormatSize(free)} von {Loc.FormatSize(size)} frei");
        // Called directly with null arguments so the bar applies the new ratio without waiting for
        // a resize.
        Space_SizeChanged(this, null!);
    }

    private double _used;

    private void Space_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        SpaceFill.Width = _used * SpaceTrack.ActualWidth;
        // Above 97 % usage the bar turns orange; otherwise it takes the banner colour of the
        // current system.
        SpaceFill.Background = _used > 0.97 ? Frozen("#E0701B") : Banner.Background;
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        bool dark = ThemeToggle.IsChecked == true;
        // Inside the full application the main window switches the theme. Standalone, the setting
        // is saved and applied here.
        if (Application.Current.MainWindow is MainWindow main) main.SetDark(dark);
        else { var s = AppSettings.Load(); s.DarkMode = dark; s.Save(); Theme.Apply(dark); }
    }

    private void OnTheme()
    {
        ThemeToggle.IsChecked = Theme.Dark;
        Map.InvalidateVisual();
        // Calling Note again with the same text and warn flag recomputes its theme-dependent
        // colours.
        if (NoteBox.Visibility == Visibility.Visible) Note(NoteText.Text, _noteWarn);
    }

    #endregion

    #region Geloeschte Dateien

    private sealed record DeletedRow(DeletedFile File, string Name, string Folder, string SizeText,
        string State, string Tip, Brush Brush);

    private void ShowDeleted(string path)
    {
        List<DeletedFile> files;
        try
        {
            files = File.Exists(path) && DeletedFiles.Supported(path)
                ? DeletedFiles.Find(path)
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or IndexOutOfRangeException or ArgumentException)
        {
            files = [];
        }
        // C64 images report deleted sizes in blocks and are recognized by extension here.
        bool c64 = Path.GetExtension(path).ToLowerInvariant()
                   is ".d64" or ".d71" or ".d81" or ".g64" or ".nib" or ".nbz";
        FilesTab.IsChecked = true;
        DeletedTab.Visibility = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        DeletedTab.Content = Loc.TrF($"Gelöschte Dateien ({files.Count})");
        DeletedList.ItemsSource = files.Select(f =>
        {
            // Three of four blocks give 75 %. The clamp keeps Partial between 1 and 99, so 1 block
            // of 1000 shows 1 % instead of 0.
            int pct = f.Blocks > 0 ? Math.Clamp(f.Found * 100 / f.Blocks, 1, 99) : 0;
            (string text, string hint, string colour) = f.State switch
            {
                DeletedState.Perfect => (Loc.Tr("vollständig"),
                    Loc.Tr("Der Platz der Datei wurde nicht neu vergeben."), "#22A559"),
                DeletedState.Doubt => (Loc.Tr("unsicher – Inhalt nach dem Retten prüfen"),
                    Loc.Tr("Alle Teile sind lesbar, aber vielleicht gehören nicht alle zu dieser Datei."), "#E0A100"),
                DeletedState.Partial => (Loc.TrF($"teilweise überschrieben – {pct} % erhalten"),
                    Loc.Tr("Fehlende Teile werden mit Nullen gefüllt; bei C64-Dateien endet die Datei an der Lücke."), "#E0701B"),
                _ => (Loc.Tr("überschrieben – nur der Name ist übrig"),
                    Loc.Tr("An dieser Stelle liegt inzwischen eine andere Datei."), "#DC2626"),
            };
            return new DeletedRow(f, f.Name, f.Folder,
                c64 ? f.Size == 1 ? Loc.Tr("1 Block")
                                  : Loc.TrF($"{f.Size} Blöcke")
                    : Loc.FormatSize(f.Size),
                text, hint, new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour)));
        }).ToList();
        // Lost files keep only their name, so Save All is disabled when every file is lost.
        SaveAllBtn.IsEnabled = files.Any(f => f.State != DeletedState.Lost);
        DeletedHint.Text = Loc.Tr("Gerettete Dateien landen in einem frei wählbaren Ordner. Das Abbild bleibt unverändert.");
    }

    private void ListTab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during InitializeComponent, before these named elements are
        // assigned.
        if (DeletedPanel is null || FilesPanel is null) return;
        bool deleted = DeletedTab.IsChecked == true;
        bool map = MapTab.IsChecked == true;
        DeletedPanel.Visibility = deleted ? Visibility.Visible : Visibility.Collapsed;
        FilterPanel.Visibility = FilesPanel.Visibility = deleted || map ? Visibility.Collapsed : Visibility.Visible;
        MapCard.Visibility = map ? Visibility.Visible : Visibility.Collapsed;
    }

    private void DeletedList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SaveSelBtn.IsEnabled = DeletedList.SelectedItems.Cast<DeletedRow>()
            .Any(r => r.File.State != DeletedState.Lost);
    }

    private void SaveSelected_Click(object sender, RoutedEventArgs e) =>
        SaveDeleted(DeletedList.SelectedItems.Cast<DeletedRow>());

    private void SaveAll_Click(object sender, RoutedEventArgs e) =>
        SaveDeleted(DeletedList.Items.Cast<DeletedRow>());

    private void SaveDeleted(IEnumerable<DeletedRow> rows)
    {
        var files = rows.Select(r => r.File).ToList();
        var dialog = new OpenFolderDialog { Title = Loc.Tr("Ordner für die geretteten Dateien") };
        if (dialog.ShowDialog(this) == true) SaveDeleted(files, dialog.FolderName);
    }

    /// <summary>Getrennt vom Datei-Dialog, damit der Test ihn umgehen kann.</summary>
    internal void SaveDeleted(List<DeletedFile> files, string folder)
    {
        try
        {
            // Returns how many files were written to the folder.
            int n = DeletedFiles.Save(files, folder);
            DeletedHint.Text = n == 1 ? Loc.TrF($"1 Datei gerettet nach {folder}")
                                      : Loc.TrF($"{n} Dateien gerettet nach {folder}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DeletedHint.Text = Loc.Tr("Speichern fehlgeschlagen: ") + ex.Message;
        }
    }

    #endregion

    #region AmigaDOS lesen

    /// <summary>
    /// Depth-first, each entry is added before its contents, so children follow their folder in
    /// _rows. Recursion stops below 40 levels, so a cyclic or very deep structure cannot recurse
    /// without end.
    /// </summary>
    private void Walk(int folder, int depth, string prefix)
    {
        foreach (var e in _fs!.List(folder))
        {
            _rows.Add(MakeRow(e.Name, e.Type, e.Size, depth, e.Date, prefix + e.Name, e, folder));

            if (e.IsDir && depth < 40) Walk(e.Folder, depth + 1, prefix + e.Name + "/");
        }
    }

    private static Row MakeRow(string name, string type, long size, int depth, DateTime? date,
        string path, FsEntry? e, int parent)
    {
        bool dir = type is "Schublade" or "Ordner";   // AmigaDOS schreibt Drawer, PC/MS-DOS Ordner
        bool prog = IsProg(type);
        // Indentation is 6 pixels plus 22 per level; Copy_Click derives the depth back from this
        // value.
        var pad = new Thickness(6 + depth * 22, 0, 0, 0);
        // Line uses the C64 directory layout: size 13 and name GAME give "13   " followed by the
        // quoted name padded to 19 characters, then the type.
        return new Row(pad,
            dir ? "\uE8D5" : prog ? "\uECAA" : "\uE8A5",
            dir ? FolderBrush : prog ? ProgBrush : FileBrush,
            dir ? FontWeights.SemiBold : FontWeights.Normal,
            name, Loc.TrText(type),
            size < 0 ? "" : Loc.FormatSize(size),
            date is { } d ? d.ToString("g", Loc.Culture) : "",
            $"{size,-5}{('"' + name + '"'),-19}{type}",
            path, e, parent);
    }

    private static bool IsDir(DirEntry e) => e.Type is "Schublade" or "Ordner";
    private static bool IsProg(string type) =>
        type is "Symbol" or "System" || type.StartsWith("Programm") || type.StartsWith("Binär");

    #endregion

    private void SetSystem(string kind, string path)
    {
        // Ohne erkanntes Abbild fragt man nach der Erweiterung — so ist die Farbe richtig,
        // noch ehe eine Datei liest.
        if (kind is not ("amiga" or "c64" or "atari" or "pc" or "atari8" or "apple2"))
            kind = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".adf" => "amiga",
                ".d64" or ".g64" or ".d71" or ".d81" or ".nbz" or ".nib" => "c64",
                ".msa" or ".stx" or ".st" => "atari",
                ".atr" or ".atx" => "atari8", ".woz" or ".do" or ".po" => "apple2", _ => "",
            };

        // Each system maps to a display name and the two colours of the banner gradient.
        var (sys, a, b) = kind switch
        {
            "amiga" => ("Amiga", "#003F87", "#1E7FD6"),
            "c64" => ("Commodore 64", "#332778", "#7869C4"),
            "atari" => ("Atari ST", "#A8341A", "#EE7A4E"),
            "pc" => ("PC", "#334155", "#64748B"),
            "atari8" => ("Atari XL/XE", "#A8341A", "#EE7A4E"),
            "apple2" => ("Apple II", "#22622A", "#59B04A"),
            _ => ("RetroFluxer Viewer", "#2838B0", "#6675F2"),
        };
        SystemText.Text = sys;
        Banner.Background = new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString(a), (Color)ColorConverter.ConvertFromString(b), 12);

        // These kinds have a device photo; PC and unknown kinds show a glyph instead.
        bool photo = kind is "amiga" or "c64" or "atari" or "atari8" or "apple2";
        DevicePic.Source = photo
            ? new System.Windows.Media.Imaging.BitmapImage(new Uri(
                $"pack://application:,,,/RetroFluxer;component/Assets/Devices/{kind}.png"))
            : null;
        DeviceIcon.Text = photo ? "" : kind == "pc" ? "\uE977" : "\uE74E";
    }

    /// <summary>Eine Eigenschaft des Abbilds als Karte, der Name fürs Auge getrennt vom Wert.</summary>
    private void AddFact(string key, string value)
    {
        // The card takes its colours through resource references, so it follows theme changes
        // without being rebuilt.
        var card = new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 6, 14, 7),
            Margin = new Thickness(0, 0, 8, 6), BorderThickness = new Thickness(1),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Card");
        card.SetResourceReference(Border.BorderBrushProperty, "Line");

        var k = new TextBlock { FontSize = 10.5, Text = Loc.TrText(key) };
        k.SetResourceReference(TextBlock.ForegroundProperty, "MutedInk");
        card.Child = new StackPanel
        {
            Children =
            {
                k,
                new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Text = Loc.TrText(value) },
            },
        };
        FactsPanel.Children.Add(card);
    }

    private bool _noteWarn;

    private void Note(string text, bool warn)
    {
        // Remembered so that OnTheme can redraw the note with the same kind.
        _noteWarn = warn;
        NoteText.Text = text;
        NoteIcon.Text = warn ? "\uE7BA" : "\uE946";
        bool dark = Theme.Dark;
        // The colours are fixed at call time from the current theme, which is why OnTheme calls
        // Note again.
        NoteBox.Background = new SolidColorBrush(warn
            ? (dark ? Color.FromRgb(0x3A, 0x2C, 0x18) : Color.FromRgb(0xFF, 0xF4, 0xE5))
            : (dark ? Color.FromRgb(0x24, 0x2A, 0x44) : Color.FromRgb(0xF2, 0xF6, 0xFF)));
        NoteBox.BorderBrush = new SolidColorBrush(warn
            ? (dark ? Color.FromRgb(0x7A, 0x5A, 0x2A) : Color.FromRgb(0xF5, 0xC2, 0x7A))
            : (dark ? Color.FromRgb(0x4C, 0x5B, 0xB0) : Color.FromRgb(0xC9, 0xD6, 0xF7)));
        NoteIcon.Foreground = new SolidColorBrush(warn
            ? (dark ? Color.FromRgb(0xF0, 0xA8, 0x50) : Color.FromRgb(0xB4, 0x53, 0x09))
            : (dark ? Color.FromRgb(0x8A, 0x98, 0xFF) : Color.FromRgb(0x33, 0x46, 0xD3)));
        NoteBox.Visibility = Visibility.Visible;
    }

    #region Buttons

    private void Open_Click(object sender, RoutedEventArgs e) => PickFile();

    private void Explorer_Click(object sender, RoutedEventArgs e)
    {
        if (_path is not null && File.Exists(_path))
            Process.Start(new ProcessStartInfo("explorer.exe", Loc.TrF($"/select,\"{_path}\"")) { UseShellExecute = true });
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        var text = new System.Text.StringBuilder();
        // The C64 copy reproduces the on-screen listing: header line, directory lines and free
        // blocks.
        if (C64Screen.Visibility == Visibility.Visible)
        {
            text.AppendLine(C64Line0());
            foreach (var row in _rows) text.AppendLine(row.Line);
            text.AppendLine($"{FreeBlocks} BLOCKS FREE.");
        }
        else
        {
            text.AppendLine(DiskTitle.Text);
            if (SummaryText.Text.Length > 0) text.AppendLine(SummaryText.Text);
            text.AppendLine();
            foreach (var row in _rows)
                text.AppendLine($"{new string(' ', (int)(row.Pad.Left - 6) / 22 * 2)}{row.Name + (row.SizeText == "" ? "/" : ""),-40} {row.SizeText,10}");
        }
        // The clipboard can be held by another process, and a failure here is ignored.
        try { Clipboard.SetText(text.ToString()); } catch { /* zwischenzeitlich belegt */ }
    }

    /// <summary>
    /// A title "GAMES" gives `0 "GAMES           "` followed by the disk ID, with the name padded
    /// to 16 characters.
    /// </summary>
    private string C64Line0() => "0 \"" + (_fs?.Title ?? _content?.DiskName ?? "").PadRight(16) + "\" " + _content?.DiskId;

    /// <summary>
    /// Free blocks come from the DiskFs in 254-byte blocks, otherwise from the inspector, and fall
    /// back to 0.
    /// </summary>
    private long FreeBlocks => _fs is not null ? _fs.Space.Item1 / 254 : _content?.FreeBlocks ?? 0;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    #endregion
}
