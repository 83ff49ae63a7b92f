/*
 * Shows what a disk image holds and lists the files deleted from it. Every route into the window
 * ends in ShowImage: the constructor argument, the open dialog in PickFile, or a file dropped onto
 * the window. ShowImage resets every panel, fills the deleted-files tab through ShowDeleted, then
 * asks ImageInspector for a DiskContent and picks one of three views: a file list for Amiga, Atari
 * ST, PC, Atari XL/XE and Apple II, a C64-style directory listing, or an empty panel with a
 * message. The fields _path and _content keep the last image for the later actions, and deleted
 * files are exported through DeletedFiles.Save into a folder the user chooses.
 */
using System.IO;
using System.Windows;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer
{
    public partial class ViewerWindow : Window
    {
        /// <summary>
        /// Last path given to ShowImage, even one that does not exist; it sets the open dialog's
        /// start folder and is the target of the Explorer button.
        /// </summary>
        private string? _path;
        /// <summary>
        /// Inspection result of the current image, or null before the first image or when the
        /// inspector found nothing; the copy action and the tab switch read it.
        /// </summary>
        private DiskContent? _content;

        /// <summary>
        /// Filter pairs of the form description|pattern joined by '|'; the second part starts with
        /// '|' so that the concatenation continues the same list, and the first entry combines all
        /// extensions.
        /// </summary>
        public static string FileFilter => Loc.Tr("Diskettenabbilder (*.adf;*.d64;*.d71;*.d81;*.g64;*.nbz;*.nib;*.st;*.msa;*.img;*.ima)|*.adf;*.d64;*.d71;*.d81;*.g64;*.nbz;*.nib;*.st;*.msa;*.img;*.ima")
            + Loc.Tr("|Amiga (*.adf)|*.adf|Commodore 64 (*.d64;*.d71;*.d81;*.g64;*.nbz;*.nib)|*.d64;*.d71;*.d81;*.g64;*.nbz;*.nib|Atari ST (*.st;*.msa)|*.st;*.msa|PC (*.img;*.ima)|*.img;*.ima|Alle Dateien (*.*)|*.*");

        public ViewerWindow(string? path = null)
        {
            InitializeComponent();
            HelpViewer.Register(this, "ref-viewer");
            Title = Loc.TrF($"RetroFluxer v{MainWindow.AppVersion} - Viewer");
            // The map's hover text goes to the status line, and a null text clears it.
            Map.HoverText += text => HoverText.Text = text ?? "";
            DragOver += (_, e) =>
            {
                // Only file drops are accepted, shown as a copy cursor; any other data gets the
                // no-drop cursor.
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            Drop += (_, e) =>
            {
                // When several files are dropped, only the first one is shown.
                if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0) ShowImage(files[0]);
            };
            // Without a path nothing is loaded until PickFile or a drop supplies one.
            if (path != null) ShowImage(path);
        }

        // Eine Datei wählen; true, wenn eine gewählt wurde.
        public bool PickFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = Loc.Tr("Abbild ansehen"),
                Filter = FileFilter,
            };
            // The dialog opens in the folder of the image already shown.
            if (_path != null) dlg.InitialDirectory = Path.GetDirectoryName(_path)!;
            // The window is the dialog's owner only when it is visible, so PickFile also works
            // before the window is shown; a cancelled dialog returns false and leaves the current
            // image untouched.
            if (dlg.ShowDialog(IsVisible ? this : null) != true) return false;
            ShowImage(dlg.FileName);
            return true;
        }

        public void ShowImage(string path)
        {
            _path = path;
            _content = null;
            FactsPanel.Children.Clear();
            // All four result panels are hidden and the empty panel is shown, so nothing from the
            // previous image stays visible; the branches below show only what applies.
            NoteBox.Visibility = FileList.Visibility = C64Screen.Visibility = MapCard.Visibility = Visibility.Collapsed;
            EmptyPanel.Visibility = Visibility.Visible;
            FileText.Text = path;
            ExplorerBtn.IsEnabled = File.Exists(path);
            // Copying stays off until one of the listing branches below turns it on.
            CopyBtn.IsEnabled = false;
            // The deleted-files tab is filled before inspection and does not depend on its result.
            ShowDeleted(path);

            var info = _content = ImageInspector.Inspect(path);
            Title = Loc.TrF($"{Path.GetFileName(path)} - RetroFluxer Viewer");

            if (info == null)
            {
                SetSystem("none", path);
                DiskTitle.Text = Loc.Tr("Datei nicht gefunden");
                SummaryText.Text = "";
                Note(Loc.Tr("Die Datei gibt es nicht (mehr)."), warn: true);
                return;
            }

            SetSystem(info.Kind, path);
            // An image with an empty title falls back to its file name.
            DiskTitle.Text = info.Title.Length > 0 ? Loc.TrText(info.Title) : Path.GetFileName(path);
            SummaryText.Text = Loc.TrText(info.Summary);
            SummaryText.Visibility = info.Summary.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var (k, v) in info.Facts) AddFact(k, v);

            // A C64 disk counts as listable when it has a disk name, even with no files, because
            // its listing still has a header line and a free-blocks line.
            bool entries = info.Entries.Count > 0 || info.Kind == "c64" && !string.IsNullOrEmpty(info.DiskName);
            // The inspector's note becomes a warning only when there is nothing to list. The
            // empty-directory note is added only for the five non-C64 kinds.
            if (info.Note != null) Note(Loc.TrText(info.Note), warn: !entries);
            else if (!entries && info.Kind is "amiga" or "atari" or "pc" or "atari8" or "apple2")
                Note(Loc.Tr("Die Diskette ist leer – keine Dateien im Verzeichnis."), warn: false);

            // Wo der Kopf stand: aus dem Abbild selbst herausgelesen, keine gemerkte Spur.
            if (info.TrackStates is { Count: > 0 } tracks)
            {
                // The map is reset before the image's track states are applied, so marks from the
                // previous image are gone, and each state tuple is fed in as a TrackEvent.
                Map.OneBased = true;
                Map.Reset(42, 1);
                foreach (var (track, state, name, found) in tracks)
                    Map.Apply(new TrackEvent(track, 0, state, name, found, -1, 0));
                MapCard.Visibility = Visibility.Visible;
            }

            if (info.Kind is "amiga" or "atari" or "pc" or "atari8" or "apple2" && info.Entries.Count > 0)
            {
                var folder = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                var file = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
                var prog = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));
                // Each entry is indented by four spaces per level, so Indent 2 gives 8 spaces.
                // Directory is tested before program for the icon and its colour, and a negative
                // size leaves the size column empty.
                FileList.ItemsSource = info.Entries.Select(e => new Row(
                    new string(' ', e.Indent * 4),
                    IsDir(e) ? "\uE8B7" : IsProg(e) ? "\uE7C3" : "\uE8B9",
                    IsDir(e) ? folder : IsProg(e) ? prog : file,
                    e.Name, Loc.TrText(e.Type),
                    e.Size < 0 ? "" : Loc.FormatSize(e.Size))).ToList();
                FileList.Visibility = Visibility.Visible;
                EmptyPanel.Visibility = Visibility.Collapsed;
                CopyBtn.IsEnabled = true;
            }
            else if (info.Kind == "c64" && entries)
            {
                // Uses the same text that Copy_Click places on the clipboard for C64 disks.
                C64Text.Text = C64Listing(info);
                C64Screen.Visibility = Visibility.Visible;
                EmptyPanel.Visibility = Visibility.Collapsed;
                CopyBtn.IsEnabled = true;
            }
            else
            {
                // Replaces the folder icon that SetSystem set. The "cannot be shown" text is used
                // only when the kind is "none" and the inspector gave no note of its own.
                EmptyIcon.Text = "\uE7BA";
                EmptyText.Text = info.Kind == "none" && info.Note == null
                    ? Loc.Tr("Für dieses Abbild kann kein Verzeichnis angezeigt werden.")
                    : Loc.Tr("Kein Verzeichnis vorhanden.");
            }
        }

        // ---- Registerkarte "Gelöschte Dateien" -----------------------------------------------

        // Ein Löschvorgang ist nur Schreiben im Verzeichnis: Dateiname, Kette, Größe stehen oft noch,
        // ein Teil des Inhalts manchmal. Der Hinweis ist ehrlich – vollständig, nur der Name, oder mit
        // Lücken – und Exporte landen immer in einem frei wählbaren Ordner, nie im Abbild.
        private void ShowDeleted(string path)
        {
            List<DeletedFile> found;
            // Reading a damaged or locked image in one of these four ways yields an empty list so
            // that the viewer still opens; any other exception goes on to the caller.
            try { found = File.Exists(path) && DeletedFiles.Supported(path) ? DeletedFiles.Find(path) : new(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or IndexOutOfRangeException or ArgumentException) { found = new(); }

            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Only for C64 extensions are the sizes shown in blocks instead of bytes.
            bool c64 = ext is ".d64" or ".d71" or ".d81" or ".g64" or ".nib" or ".nbz";
            // Every new image starts on the files tab, and the tab strip is hidden when nothing
            // deleted was found, so the deleted tab cannot stay selected.
            FilesTab.IsChecked = true;
            ListTabs.Visibility = found.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            DeletedTab.Content = Loc.TrF($"Gelöschte Dateien ({found.Count})");
            DeletedList.ItemsSource = found.Select(f =>
            {
                // The share found is cut down to whole percent and clamped to 1..99, so a partial
                // file never reads 0 % or 100 %. For example, 1 of 300 blocks gives 0 and is shown
                // as 1, and 299 of 300 gives 99. A file with no blocks gets 0.
                int pct = f.Blocks > 0 ? Math.Clamp(f.Found * 100 / f.Blocks, 1, 99) : 0;
                // Lost and any other state not named here get the "overwritten, only the name is
                // left" text in red.
                var (state, tip, color) = f.State switch
                {
                    DeletedState.Complete => (Loc.Tr("vollständig"), Loc.Tr("Der Platz der Datei wurde nicht neu vergeben."), "#22A559"),
                    DeletedState.Doubtful => (Loc.Tr("unsicher – Inhalt nach dem Retten prüfen"),
                        Loc.Tr("Alle Teile sind lesbar, aber vielleicht gehören nicht alle zu dieser Datei."), "#E0A100"),
                    DeletedState.Partial => (Loc.TrF($"teilweise überschrieben – {pct} % erhalten"),
                        Loc.Tr("Fehlende Teile werden mit Nullen gefüllt; bei C64-Dateien endet die Datei an der Lücke."), "#E0701B"),
                    _ => (Loc.Tr("überschrieben – nur der Name ist übrig"),
                        Loc.Tr("An dieser Stelle liegt inzwischen eine andere Datei."), "#DC2626"),
                };
                // On C64 disks the size is a block count, with its own singular form for exactly 1
                // block.
                return new DeletedRow(f, f.Name, f.Folder,
                    c64 ? (f.Size == 1 ? Loc.Tr("1 Block") : Loc.TrF($"{f.Size} Blöcke")) : Loc.FormatSize(f.Size),
                    state, tip, new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)));
            }).ToList();
            // Saving all makes sense only when at least one file is not Lost.
            SaveAllBtn.IsEnabled = found.Any(f => f.State != DeletedState.Lost);
            DeletedHint.Text = Loc.Tr("Gerettete Dateien landen in einem frei wählbaren Ordner. Das Abbild bleibt unverändert.");
        }

        private void ListTab_Checked(object sender, RoutedEventArgs e)
        {
            // The Checked event can fire while InitializeComponent is still running, before the
            // panels are assigned.
            if (DeletedPanel == null || FilesPanel == null) return;       // während InitializeComponent
            bool deleted = DeletedTab.IsChecked == true;
            DeletedPanel.Visibility = deleted ? Visibility.Visible : Visibility.Collapsed;
            FilesPanel.Visibility = deleted ? Visibility.Collapsed : Visibility.Visible;
            // The track map is shown only on the files tab, and only when the image delivered
            // track states.
            MapCard.Visibility = !deleted && _content?.TrackStates is { Count: > 0 }
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DeletedList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The button is enabled when at least one selected row is not Lost.
            SaveSelBtn.IsEnabled = DeletedList.SelectedItems.Cast<DeletedRow>()
                .Any(r => r.File.State != DeletedState.Lost);
        }

        private void SaveSelected_Click(object sender, RoutedEventArgs e)
            => SaveDeleted(DeletedList.SelectedItems.Cast<DeletedRow>());

        private void SaveAll_Click(object sender, RoutedEventArgs e)
            => SaveDeleted(DeletedList.Items.Cast<DeletedRow>());

        // Die Dateien der Zeilen kommen in einen Ordner, den der Benutzer wählt.
        private void SaveDeleted(IEnumerable<DeletedRow> rows)
        {
            // The file list is taken from the rows before the dialog opens, so the files saved are
            // the ones selected at the moment of the click.
            var files = rows.Select(r => r.File).ToList();
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = Loc.Tr("Ordner für die geretteten Dateien"),
            };
            // A cancelled folder dialog saves nothing.
            if (dlg.ShowDialog(this) == true) SaveDeleted(files, dlg.FolderName);
        }

        /// <summary>
        /// Overload that takes the folder directly, without the dialog. The count that Save returns
        /// is reported, and I/O or permission errors appear in the hint instead of being thrown.
        /// </summary>
        internal void SaveDeleted(List<DeletedFile> files, string folder)
        {
            try
            {
                int n = DeletedFiles.Save(files, folder);
                DeletedHint.Text = n == 1
                    ? Loc.TrF($"1 Datei gerettet nach {folder}")
                    : Loc.TrF($"{n} Dateien gerettet nach {folder}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DeletedHint.Text = Loc.Tr("Speichern fehlgeschlagen: ") + ex.Message;
            }
        }

        // ---- Dateilesen ------------------------------------------------------------------------

        private static bool IsDir(DirEntry e) => e.Type is "Schublade" or "Ordner";
        /// <summary>
        /// These type names decide the icon only; in the row builder IsDir is checked first, so a
        /// type that matches both shows as a folder.
        /// </summary>
        private static bool IsProg(DirEntry e) => e.Type is "Symbol" or "System" ||
            e.Type.StartsWith("Programm") || e.Type.StartsWith("Binär");

        /// <summary>
        /// Builds a C64-style listing. The first line holds the disk name padded to 16 and the disk
        /// ID. Each entry has its size padded to 5 and its quoted name padded to 19, so size 12
        /// with name GAME gives "12" plus 3 spaces, then "GAME" in quotes plus 13 spaces, then the
        /// type. The last line gives the free blocks, or 0 when that count is unknown.
        /// </summary>
        private static string C64Listing(DiskContent c)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"0 \"{(c.DiskName ?? "").PadRight(16)}\" {c.DiskId}\n");
            foreach (var e in c.Entries)
                sb.Append($"{e.Size.ToString().PadRight(5)}{"\"" + e.Name + "\"",-19}{e.Type}\n");
            sb.Append($"{c.FreeBlocks ?? 0} BLOCKS FREE.\n");
            return sb.ToString();
        }

        // ---- Darstellung -----------------------------------------------------------------------

        private void SetSystem(string kind, string path)
        {
            string name; string color;
            // A known kind sets a fixed name and badge colour. Any other kind falls back to the
            // file extension, and an extension not listed shows "unknown" in grey.
            switch (kind)
            {
                case "amiga": (name, color) = ("Amiga", "#0055AA"); break;
                case "c64": (name, color) = (Loc.Tr("Commodore 64"), "#40318D"); break;
                case "atari": (name, color) = (Loc.Tr("Atari ST"), "#E4572E"); break;
                case "pc": (name, color) = ("PC", "#475569"); break;
                case "atari8": (name, color) = (Loc.Tr("Atari XL/XE"), "#E4572E"); break;
                case "apple2": (name, color) = ("Apple II", "#3F8F3A"); break;
                default:   // nach der Endung, wenn die Datei fehlt oder nichts zu sagen hat
                    (name, color) = Path.GetExtension(path).ToLowerInvariant() switch
                    {
                        ".adf" => ("Amiga", "#0055AA"),
                        ".d64" or ".g64" or ".d71" or ".d81" or ".nbz" or ".nib" => (Loc.Tr("Commodore 64"), "#40318D"),
                        ".st" or ".msa" => (Loc.Tr("Atari ST"), "#E4572E"),
                        ".atr" or ".atx" => (Loc.Tr("Atari XL/XE"), "#E4572E"),
                        ".woz" or ".do" or ".po" => ("Apple II", "#3F8F3A"),
                        _ => (Loc.Tr("Unbekannt"), "#6B7280"),
                    };
                    break;
            }
            SystemText.Text = name;
            SystemBadge.Background = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
            // Every image starts with the folder icon in the empty panel; ShowImage swaps it for
            // the warning icon when no directory can be shown.
            EmptyIcon.Text = "\uE8B7";
        }

        private void AddFact(string k, string v)
        {
            var box = new System.Windows.Controls.Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 6, 4),
            };
            // Resource references, unlike fixed brushes, follow later changes to the "Soft" and
            // "MutedInk" resources.
            box.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Soft");
            var tb = new System.Windows.Controls.TextBlock { FontSize = 11.5 };
            var key = new System.Windows.Documents.Run(Loc.TrText(k) + ": ");
            key.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "MutedInk");
            tb.Inlines.Add(key);
            tb.Inlines.Add(new System.Windows.Documents.Run(Loc.TrText(v)));
            box.Child = tb;
            FactsPanel.Children.Add(box);
        }

        private void Note(string text, bool warn)
        {
            NoteText.Text = text;
            NoteIcon.Text = warn ? "\uE7BA" : "\uE946";      // Dreieck-Warnung / Info "i"
            // Colours are picked once from the current theme and stored as fixed brushes, so a
            // note keeps the colours of the theme it was drawn in.
            bool dark = Theme.Dark;
            NoteBox.Background = new System.Windows.Media.SolidColorBrush(warn
                ? (dark ? System.Windows.Media.Color.FromRgb(58, 44, 24) : System.Windows.Media.Color.FromRgb(255, 244, 229))
                : (dark ? System.Windows.Media.Color.FromRgb(36, 42, 68) : System.Windows.Media.Color.FromRgb(242, 246, 255)));
            NoteBox.BorderBrush = new System.Windows.Media.SolidColorBrush(warn
                ? (dark ? System.Windows.Media.Color.FromRgb(122, 90, 42) : System.Windows.Media.Color.FromRgb(245, 194, 122))
                : (dark ? System.Windows.Media.Color.FromRgb(76, 91, 176) : System.Windows.Media.Color.FromRgb(201, 214, 247)));
            NoteIcon.Foreground = new System.Windows.Media.SolidColorBrush(warn
                ? (dark ? System.Windows.Media.Color.FromRgb(240, 168, 80) : System.Windows.Media.Color.FromRgb(180, 83, 9))
                : (dark ? System.Windows.Media.Color.FromRgb(138, 152, 255) : System.Windows.Media.Color.FromRgb(51, 70, 211)));
            NoteBox.Visibility = Visibility.Visible;
        }

        // ---- Aktionen --------------------------------------------------------------------------

        private void Open_Click(object sender, RoutedEventArgs e) => PickFile();

        private void Explorer_Click(object sender, RoutedEventArgs e)
        {
            // Opens Explorer with the image selected, but only if the file still exists.
            if (_path != null && File.Exists(_path))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", Loc.TrF($"/select,\"{_path}\"")) { UseShellExecute = true });
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (_content == null) return;
            string text;
            if (_content.Kind == "c64")
            {
                // C64 disks are copied in the same listing form as on screen.
                text = C64Listing(_content);
            }
            else
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(DiskTitle.Text);
                if (_content.Summary.Length > 0) sb.AppendLine(Loc.TrText(_content.Summary));
                sb.AppendLine();
                foreach (var en in _content.Entries)
                {
                    // Entries are indented two spaces per level, folders end in a slash, names are
                    // left-aligned in 40 columns and sizes right-aligned in 10, and a negative
                    // size stays blank.
                    sb.AppendLine($"{new string(' ', en.Indent * 2)}{(IsDir(en) ? en.Name + "/" : en.Name),-40} {(en.Size < 0 ? "" : Loc.FormatSize(en.Size)),10}");
                }
                text = sb.ToString();
            }
            // A clipboard failure is ignored, and nothing is copied in that case.
            try { Clipboard.SetText(text); } catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// One row of the file list, with indent, icon glyph, icon colour and size all turned into
        /// text in advance.
        /// </summary>
        private sealed record Row(string Pad, string Icon, System.Windows.Media.Brush IconBrush,
                                  string Name, string Type, string SizeText);

        // Eine gelöschte Datei für die Liste, mit Zustand, Erklärung und Farbe fertig ausgeschrieben.
        private sealed record DeletedRow(DeletedFile File, string Name, string Folder, string SizeText,
                                         string State, string Tip, System.Windows.Media.Brush Brush);
    }
}
