/*
 * Provides the viewer's editing layer. OpenFs opens the shown image as a writable DiskFs where
 * possible, and every modification (adding, new folder, rename, disk title, delete, move) runs
 * through Change. Change snapshots the image bytes for undo, rolls back on failure, and refreshes
 * the list through Changed. Saving writes through DiskFs.Save and then reloads the saved file with
 * ShowImage. Extraction and drag-out copy entries to host folders; drag-out uses a lazily created
 * temp folder that is removed on close. The shared state is _fs, _dirty, _untitled and the _undo
 * stack, and OpenFs, called from ShowImage, resets all of it, so every newly shown image starts
 * unedited.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

using RetroFluxer.Services;

namespace RetroFluxer;

/// <summary>Dateien auf der Diskette — kopieren, umbenennen, ordnen.</summary>
public partial class ViewerWindow
{
    #region Bearbeiten

    /// <summary>
    /// Both conditions are needed: a checked toggle with no open file system still counts as not
    /// editing.
    /// </summary>
    private bool Editing => EditToggle.IsChecked == true && _fs is not null;
    /// <summary>
    /// ShowRows makes the C64 screen and the normal list mutually exclusive, so whichever is
    /// visible holds the current selection.
    /// </summary>
    private ListBox ActiveList => C64Screen.Visibility == Visibility.Visible ? C64List : FileList;

    /// <summary>Öffnet das Abbild zum Bearbeiten — oder nur zum Ansehen, wenn etwas dagegen spricht.</summary>
    private void OpenFs(string path)
    {
        // Clears all editing state before opening, so a new image never inherits the undo
        // snapshots, dirty flag or edit mode of the previous one.
        _fs = null;
        _fsWhy = "";
        _dirty = false;
        _undo.Clear();
        EditToggle.IsChecked = false;

        // Only existing files of a supported format are opened. Otherwise _fsWhy holds the reason,
        // which ShowEdit shows as the toggle's tooltip.
        if (File.Exists(path) && DiskFs.Supported(path))
            try
            {
                // _saveExt receives the extension the file system can write back. Edit_Click and
                // Save compare it with the file's own extension to choose between saving in place
                // and saving a new image.
                _fs = DiskFs.Open(path, out _saveExt, out _);
            }
            catch (Exception ex) when (ex is DiskFsException or IOException or UnauthorizedAccessException)
            {
                // The message becomes the reason shown on the disabled toggle, and _fs stays null,
                // so the image can only be viewed.
                _fsWhy = ex.Message;
            }
        else
        {
            _fsWhy = Loc.Tr("Dateien lassen sich nur in Abbildern von Amiga, Commodore, Atari ST und PC bearbeiten.");
        }
        // A file system that opens but reports a ReadOnly reason is kept for listing and
        // extraction; ShowEdit disables the toggle because ReadOnly is not null.
        if (_fs?.ReadOnly is { } why) _fsWhy = why;
        ShowEdit();
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        ShowEdit();
        ShowRows();
        // When the extensions match, saving writes the image in place. Otherwise the edit goes
        // into a new image of the _saveExt type, with the leading dot stripped for the message,
        // e.g. ".d64" becomes "D64".
        StatusText.Text = !Editing ? ""
            : Path.GetExtension(_path!).Equals(_saveExt, StringComparison.OrdinalIgnoreCase)
                ? Loc.Tr("Das Abbild ändert sich erst mit „Speichern“.")
                : Loc.TrF($"Dieses Spurabbild selbst bleibt unverändert. Gespeichert wird ein neues {_saveExt[1..].ToUpperInvariant()}-Abbild ohne Kopierschutz.");
    }

    private void ShowEdit()
    {
        // Enabled only when a file system is open and reports no read-only reason.
        EditToggle.IsEnabled = _fs is { ReadOnly: null };
        EditToggle.ToolTip = _fsWhy.Length > 0 ? _fsWhy : Loc.Tr("Dateien hinzufügen, löschen und umbenennen");
        EditBar.Visibility = Editing ? Visibility.Visible : Visibility.Collapsed;
        // The save panel stays visible after editing is switched off as long as changes are
        // unsaved or the image has never been saved.
        SavePanel.Visibility = Editing || _dirty || _untitled ? Visibility.Visible : Visibility.Collapsed;
        MkDirBtn.Visibility = _fs?.HasFolders == true ? Visibility.Visible : Visibility.Collapsed;
        UpBtn.Visibility = DownBtn.Visibility = _fs?.CanMove == true ? Visibility.Visible : Visibility.Collapsed;
        ShowButtons();
    }

    private void ShowButtons()
    {
        var sel = Selected;
        RenameBtn.IsEnabled = sel.Count == 1;
        DeleteBtn.IsEnabled = sel.Count > 0;
        // MoveSelected computes the new selection index from _rows, which matches the displayed
        // list only when no filter is set.
        UpBtn.IsEnabled = DownBtn.IsEnabled = sel.Count == 1 && FilterBox.Text.Trim().Length == 0;
        UndoBtn.IsEnabled = _undo.Count > 0;
        SaveBtn.IsEnabled = _dirty || _untitled;
        // Writing to a disk uses the file on disk, so that file must exist and already contain
        // every change.
        WriteBtn.IsEnabled = _path is not null && File.Exists(_path) && !_dirty && !_untitled;
    }

    private void FileList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowButtons();

    /// <summary>
    /// Rows without an FsEntry (inspector rows shown when no DiskFs is open) are dropped, so edit
    /// actions only ever see entries they can change.
    /// </summary>
    private List<Row> Selected =>
        ActiveList.SelectedItems.Cast<Row>().Where(r => r.E is not null).ToList();

    /// <summary>Führt eine Änderung am Abbild aus und merkt sich den Stand davor für Rückgängig.</summary>
    private bool Change(Action action, string done, string? select = null)
    {
        // Cloning the whole image makes both undo and rollback a plain byte copy. If the action
        // leaves every byte equal, nothing is recorded and _dirty stays as it was, so a rename
        // that changes nothing adds no undo step. Otherwise the previous bytes and the previous
        // dirty flag are pushed together, which lets undo return to a clean, already-saved state.
        if (_fs is null) return false;
        var before = (byte[])_fs.Image.Clone();
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            action();
        }
        catch (Exception ex) when (ex is DiskFsException or IOException or UnauthorizedAccessException)
        {
            // Gescheiterte Änderungen dürfen nichts am Abbild lassen und sagen ehrlich
            // „fehlgeschlagen“ - nicht: gespeichert.
            Mouse.OverrideCursor = null;
            _fs.Restore(before);
            StatusText.Text = ex.Message;
            // The cursor is cleared before Fail so the message box does not appear under the busy
            // cursor; finally clears it again on the success path.
            Fail(ex.Message);
            return false;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
        // The span overload of SequenceEqual compares the two buffers byte by byte.
        if (((ReadOnlySpan<byte>)before).SequenceEqual(_fs.Image)) return true;   // nichts zu tun

        _undo.Push((before, _dirty));
        FactsPanel.Children.Remove(_knownFact);   // bekannt ist ein Abbild erst als unverändertes
        _dirty = true;
        // Changed rebuilds the rows and, when select names a path that still exists and is
        // visible, selects and scrolls to it.
        Changed(done, select);
        return true;
    }

    /// <summary>
    /// When set, failures go to this callback instead of a message box. AskSave also skips its
    /// question then, so edits can run without any dialog.
    /// </summary>
    internal Action<string>? OnFail;

    private void Fail(string text)
    {
        if (OnFail is not null) { OnFail(text); return; }
        MessageBox.Show(this, text, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Changed(string status, string? select = null)
    {
        ShowRows();
        // While a DiskFs is open every row has an entry, so the row count minus the file count
        // gives the number of folders.
        var list = _rows.Where(r => r.E is { IsDir: false }).ToList();
        int dirs = _rows.Count - list.Count;
        DiskTitle.Text = _fs!.Title.Length > 0 ? _fs.Title : Path.GetFileName(_path!);
        // Three files and one drawer on an Amiga image give "3 Dateien", "1 Schublade" and the
        // summed size. The unsaved note is added only for images that already have a file. C64
        // images omit the byte total because ShowSpace reports blocks for them.
        SummaryText.Text = (list.Count == 1 ? Loc.Tr("1 Datei") : Loc.TrF($"{list.Count} Dateien"))
                           + (dirs > 0 ? " · " + (_fs.System != "amiga"
                                                  ? Loc.TrF($"{dirs} Ordner")
                                                  : dirs == 1 ? Loc.Tr("1 Schublade")
                                                  : Loc.TrF($"{dirs} Schubladen")) : "")
                           + (_fs.System == "c64" ? "" : " · " + Loc.FormatSize(list.Sum(r => r.E!.Size)))
                           + (_dirty && !_untitled ? " · " + Loc.Tr("noch nicht gespeichert") : "");
        SummaryText.Visibility = Visibility.Visible;
        if (_rows.Count > 0) NoteBox.Visibility = Visibility.Collapsed;
        StatusText.Text = status;

        // A path that vanished or a row hidden by the filter is not in the visible list's items,
        // so nothing is selected in that case.
        if (select is not null && _rows.FirstOrDefault(r => r.Path == select) is { } row
            && ActiveList.Items.Contains(row))
        {
            ActiveList.SelectedItem = row;
            ActiveList.ScrollIntoView(row);
        }
        ShowEdit();
    }

    /// <summary>Wo eine neue Datei landet: im markierten Ordner, sonst im Wurzelverzeichnis.</summary>
    private (int folder, string prefix) Target()
    {
        // Uses the first selected row. A selected folder "S" yields that folder and prefix "S/", a
        // file "S/readme" yields its parent and "S/", and an empty selection yields the root with
        // an empty prefix.
        if (Selected is not [{ } row, ..]) return (_fs!.Root, "");
        return row.E!.IsDir
            ? (row.E.Folder, row.Path + "/")
            : (row.Parent, row.Path[..^row.Name.Length]);
    }

    #endregion

    #region Kopieren und löschen

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.Tr("Dateien auf die Diskette kopieren"),
            Multiselect = true,
            Filter = Loc.Tr("Alle Dateien (*.*)|*.*"),
        };
        if (dialog.ShowDialog(this) == true) AddFiles(dialog.FileNames);
    }

    internal void AddFiles(string[] paths, bool? replace = null)
    {
        // Drops also arrive here, so the method ignores them unless editing is on.
        if (!Editing) return;
        var (folder, _) = Target();

        // A null replace means the user must be asked; callers passing true or false skip the
        // question. The check only looks at the given top-level files, names them through Import
        // exactly as Place will, and Cancel returns before anything changes.
        if (replace is null)
        {
            var taken = paths.Where(p => File.Exists(p) && _fs!.Find(folder, Import(p, null).Name) is not null).ToList();
            if (taken.Count > 0)
            {
                var answer = MessageBox.Show(this,
                    taken.Count == 1
                        ? Loc.TrF($"„{Path.GetFileName(taken[0])}“ gibt es auf der Diskette schon. Ersetzen?")
                        : Loc.TrF($"{taken.Count} der Dateien gibt es auf der Diskette schon. Ersetzen?\n\nNein = diese Dateien auslassen."),
                    Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) return;
                replace = answer == MessageBoxResult.Yes;
            }
        }

        int n = 0, skipped = 0;
        // The whole batch runs inside one Change, so a single undo removes every added file. Any
        // exception, such as a folder on a system without folders or an oversized file, rolls back
        // the files already placed.
        bool ok = Change(() =>
        {
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string p in paths) Place(p, folder, taken);
        }, "");

        // Change was given an empty status, so the counts are written here. Skipped files come
        // from Place when the user answered No.
        if (ok && _undo.Count > 0 && n > 0)
            StatusText.Text = (n == 1 ? Loc.Tr("1 Datei hinzugefügt.")
                                      : Loc.TrF($"{n} Dateien hinzugefügt."))
                              + (skipped > 0 ? " " + Loc.TrF($"{skipped} ausgelassen, weil es sie schon gibt.") : "");
        else if (ok && skipped > 0)
            StatusText.Text = Loc.TrF($"{skipped} ausgelassen, weil es sie schon gibt.");

        // Handles one host path. A folder is merged into an existing subfolder of the same name or
        // created, then filled recursively through Fill. A file is imported, made unique within
        // this batch, skipped on conflict unless replace is true, and then added.
        void Place(string p, int dir, HashSet<string> taken)
        {
            if (Directory.Exists(p))
            {
                if (!_fs!.HasFolders)
                    throw new DiskFsException(Loc.Tr("Dieses Dateisystem kennt keine Ordner."));
                string dirName = _fs.FixName(Path.GetFileName(p.TrimEnd('\\')), true);
                Fill(p, _fs.Find(dir, dirName) is { IsDir: true } sub ? sub.Folder : _fs.MakeDir(dir, dirName));
                return;
            }
            // The size is checked before reading, so a file larger than the whole image fails at
            // once, and the exception makes Change roll back the batch.
            if (new FileInfo(p).Length > _fs!.Image.Length)
                throw new DiskFsException(Loc.TrF($"„{Path.GetFileName(p)}“ ist größer als die Diskette."));

            var (name, type, data) = Import(p, File.ReadAllBytes(p));
            // Unique only separates names arriving in the same folder during this batch, such as
            // two host files that FixName maps to the same disk name. Conflicts with entries
            // already on the disk are handled by Find below.
            name = Unique(name, taken);
            if (_fs.Find(dir, name) is not null && replace != true) { skipped++; return; }   // Nein heißt: nichts ersetzen

            _fs.Add(dir, name, data, type, true);   // es gibt diese Datei nur mit Einverständnis
            n++;
        }

        void Fill(string p, int dir)
        {
            // Each host folder gets its own name set, because names only have to be unique within
            // one target folder.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string x in Directory.Exists(p) ? Directory.GetFileSystemEntries(p) : [p])
                Place(x, dir, taken);
        }
    }

    /// <summary>Übersetzt, was die Datei ihrem Namen nach ist, in das, was das Abbild braucht.</summary>
    private (string Name, string Type, byte[] Data) Import(string file, byte[]? data)
    {
        // For CBM images, name, type and data are derived from the file's contents, so when only
        // the name is needed the first bytes from Head are enough. Other systems only fix the name
        // and leave the type empty.
        return _fs is CbmFs cbm
            ? cbm.Import(file, data ?? Head(file))
            : (_fs!.FixName(Path.GetFileName(file), false), "", data ?? []);
    }

    /// <summary>Die ersten Bytes der Datei — genügt zum Erkennen.</summary>
    private static byte[] Head(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            // ReadAtLeast returns how many bytes it actually read, so a 10-byte file yields a
            // 10-byte array. An unreadable file yields an empty array instead of breaking the
            // conflict check.
            var head = new byte[64];
            return head[..stream.ReadAtLeast(head, 64, throwOnEndOfStream: false)];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Hängt eine angehängte Nummer vor die Erweiterung, die am Ende bleibt.</summary>
    private string Unique(string name, HashSet<string> taken)
    {
        string Split(string s, out string ext)
        {
            // On C64 images a dot is part of the name, so the number goes at the very end. On
            // other systems the part after the last dot stays the extension, but a dot at position
            // 0 is not treated as one.
            int at = _fs!.System == "c64" ? -1 : s.LastIndexOf('.');
            ext = at > 0 ? s[at..] : "";
            return at > 0 ? s[..at] : s;
        }

        string root = Split(name, out string ext), candidate = name;
        // The first pass adds the original name, so the first file keeps it. On a PC image, if
        // "README.TXT" is already taken, root is "README" and ext is ".TXT". With n=1 the variant
        // is "~1", room is 8−2=6, and the result is "README~1.TXT", while "LONGNAME.TXT" is cut to
        // "LONGNA~1.TXT". Atari and PC limit the stem to 8 characters; other systems use MaxName
        // minus the extension.
        for (int n = 1; !taken.Add(candidate); n++)
        {
            string sep = _fs!.System == "amiga" ? "_" : _fs.System == "c64" ? "-" : "~";
            string variant = sep + n;
            int room = (_fs.System is "atari" or "pc" ? 8 : _fs.MaxName - ext.Length) - variant.Length;
            candidate = (root.Length > room ? root[..room] : root) + variant + ext;
        }
        return candidate;
    }

    private void MakeDir_Click(object sender, RoutedEventArgs e)
    {
        var (folder, prefix) = Target();
        // The same Fix(name) feeds the creation, the status text and the selection path, so the
        // row that gets selected is exactly the folder just created.
        if (Ask(Loc.Tr("Neuer Ordner"), Loc.Tr("Name des Ordners:"), "") is { } name)
            Change(() => _fs!.MakeDir(folder, Fix(name)),
                Loc.TrF($"Ordner „{Fix(name)}“ angelegt."), prefix + Fix(name));
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not [{ } row]) return;
        // Cancelling, entering a blank name or keeping the same name returns without a Change.
        if (Ask(Loc.Tr("Umbenennen"), Loc.Tr("Neuer Name:"), row.Name) is not { } name || name == row.Name) return;
        Change(() => _fs!.Rename(row.Parent, row.E!, Fix(name)),
            Loc.TrF($"„{row.Name}“ heißt jetzt „{Fix(name)}“."), row.Path[..^row.Name.Length] + Fix(name));
    }

    private void Title_Click(object sender, RoutedEventArgs e)
    {
        // The disk title is not passed through Fix; SetTitle receives the trimmed input unchanged.
        if (Ask(Loc.Tr("Diskettenname"), Loc.Tr("Name der Diskette:"), _fs!.Title) is not { } name) return;
        Change(() => _fs.SetTitle(name), Loc.Tr("Diskettenname geändert."));
    }

    private string Fix(string name) => _fs!.FixName(name, true);

    private void Delete_Click(object sender, RoutedEventArgs e) => DeleteSelected();

    internal void DeleteSelected()
    {
        var sel = Selected;
        if (!Editing || sel.Count == 0) return;
        // Ein Ordner mit seinem Inhalt wird als Ganzes gelöscht — nicht die Datei darin.
        var top = sel.Where(r => !sel.Any(o => o != r && o.E!.IsDir && r.Path.StartsWith(o.Path + "/"))).ToList();
        // All entries are deleted inside one Change, so a single undo restores them all.
        Change(() => { foreach (var r in top) _fs!.Delete(r.Parent, r.E!); },
            top.Count == 1 ? Loc.TrF($"„{top[0].Name}“ gelöscht.") : Loc.TrF($"{top.Count} Einträge gelöscht."));
    }

    private void Up_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
    private void Down_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

    private void MoveSelected(int by)
    {
        if (Selected is not [{ } row]) return;
        // The target index is taken from _rows before the move, because Change rebuilds _rows;
        // moving down from index 2 selects index 3. The bounds check skips selection when the
        // first row moves up or the last moves down.
        int now = _rows.IndexOf(row) + by;
        Change(() => _fs!.Move(row.E!, by), "");
        if (now >= 0 && now < _rows.Count)
        {
            C64List.SelectedIndex = now;
            C64List.ScrollIntoView(_rows[now]);
        }
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_fs is null || _undo.Count == 0) return;
        // Restoring the saved dirty flag means undoing the first change after a save leaves the
        // image clean again.
        var (before, wasDirty) = _undo.Pop();
        _dirty = wasDirty;
        _fs.Restore(before);
        Changed(Loc.Tr("Letzte Änderung rückgängig gemacht."));
    }

    private void Keys_Down(object? sender, KeyEventArgs e)
    {
        // Im Filterfeld gehören die Tasten dem Text — keine Datei stirbt dafür.
        if (e.OriginalSource is TextBox) return;
        // Requires exactly Control, so combinations such as Ctrl+Shift+Z do not trigger these
        // shortcuts.
        bool ctrl = Keyboard.Modifiers == ModifierKeys.Control;
        bool inFiles = FilesTab.IsChecked == true;
        // Delete and rename only act while the file tab is shown, so these keys do nothing on the
        // deleted-files or map tab.
        if (e.Key == Key.Delete && Editing && inFiles) DeleteSelected();
        else if (e.Key == Key.F2 && Editing && inFiles) Rename_Click(sender!, e);
        else if (e.Key == Key.Z && ctrl && Editing) Undo_Click(sender!, e);
        else if (e.Key == Key.S && ctrl && (_dirty || _untitled)) Save();
        else if (e.Key == Key.O && ctrl) PickFile();
        else return;
        // Reached only for handled keys; every other key returns above and keeps its default
        // behaviour.
        e.Handled = true;
    }

    #endregion

    #region Neues Abbild, Speichern, Schreiben

    /// <summary>Legt ein leeres Abbild an, zum Befüllen und Speichern.</summary>
    private void New_Click(object sender, RoutedEventArgs e)
    {
        // The menu opens below NewBtn. Each item passes its extension and a factory for blank
        // image bytes to NewImage.
        var menu = new ContextMenu
        {
            PlacementTarget = NewBtn, Placement = PlacementMode.Bottom,
        };
        MenuItem Row(string text, string ext, Func<byte[]> make)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => NewImage(ext, make);
            return item;
        }
        menu.Items.Add(Row(Loc.Tr("Amiga · 880 KB (OFS, für alle Amigas)"), ".adf", () => BlankImage.Adf(Loc.Tr("Leer"), false, false, false)));
        menu.Items.Add(Row(Loc.Tr("Amiga · 880 KB (FFS, ab Kickstart 2.0)"), ".adf", () => BlankImage.Adf(Loc.Tr("Leer"), true, false, false)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Row("Commodore 1541 · D64", ".d64", () => BlankImage.D64(Loc.Tr("LEER"), "00")));
        menu.Items.Add(Row("Commodore 1571 · D71", ".d71", () => BlankImage.D71(Loc.Tr("LEER"), "00")));
        menu.Items.Add(Row("Commodore 1581 · D81", ".d81", () => BlankImage.D81(Loc.Tr("LEER"), "00")));
        menu.Items.Add(new Separator());
        menu.Items.Add(Row("Atari ST · 720 KB", ".st", () => BlankImage.AtariSt(Loc.Tr("LEER"), true, 9)));
        menu.Items.Add(Row("Atari ST · 360 KB", ".st", () => BlankImage.AtariSt(Loc.Tr("LEER"), false, 9)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Row("PC · 1,44 MB", ".img", () => BlankImage.PcFat(Loc.Tr("LEER"), 1440)));
        menu.Items.Add(Row("PC · 1,2 MB", ".img", () => BlankImage.PcFat(Loc.Tr("LEER"), 1200)));
        menu.Items.Add(Row("PC · 720 KB", ".img", () => BlankImage.PcFat(Loc.Tr("LEER"), 720)));
        menu.Items.Add(Row("PC · 360 KB", ".img", () => BlankImage.PcFat(Loc.Tr("LEER"), 360)));
        menu.IsOpen = true;
    }

    /// <summary>Getrennt vom Menü, damit der Test es umgehen kann.</summary>
    internal void NewImage(string ext, Func<byte[]> make)
    {
        // The current image's unsaved changes are offered for saving first; answering Cancel, or a
        // failed save, aborts.
        if (!AskSave()) return;
        try
        {
            // The new image lives in the temp folder under a localized name, so for a given
            // extension every new image reuses the same file name there.
            string path = Path.Combine(TempFolder(), Loc.Tr("Neue Diskette") + ext);
            File.WriteAllBytes(path, make());
            ShowImage(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Fail(ex.Message); return; }
        // Set after ShowImage because ShowImage resets _untitled to false. While it is set, Save
        // goes through SaveAs and the save panel stays visible.
        _untitled = true;
        ExplorerBtn.IsEnabled = false;
        FileText.Text = Loc.Tr("noch nicht gespeichert");
        FileText.ToolTip = null;
        NoteBox.Visibility = Visibility.Collapsed;
        EditToggle.IsChecked = true;
        ShowEdit();
        ShowRows();
    }

    private void Save_Click(object sender, RoutedEventArgs e) => Save();
    private void SaveAs_Click(object sender, RoutedEventArgs e) => SaveAs();

    /// <summary>„Speichern“ geht aufs Original, wenn dessen Format geschrieben werden kann.</summary>
    private bool Save()
    {
        // Man bleibt dort, wo man begonnen hat — ein Spurabbild ändert nur bei SaveAs den Typ.
        if (!_untitled && Path.GetExtension(_path!).Equals(_saveExt, StringComparison.OrdinalIgnoreCase))
            return SaveTo(_path!);
        // Untitled images and images whose extension differs from _saveExt always go through the
        // dialog.
        return SaveAs();
    }

    private bool SaveAs()
    {
        string ext = _saveExt;
        // Atari and PC offer two extensions; FilterIndex below preselects the one that matches
        // _saveExt.
        string filter = ext switch
        {
            ".st" or ".msa" => Loc.Tr("Atari-ST-Abbild (*.st)|*.st|Atari-ST-Abbild, gepackt (*.msa)|*.msa"),
            ".img" or ".ima" => Loc.Tr("PC-Abbild (*.img)|*.img|PC-Abbild (*.ima)|*.ima"),
            _ => Loc.TrF($"Diskettenabbild (*{ext})|*{ext}"),
        };
        // An untitled image with a title other than the default "Leer" is offered its host-safe
        // title as file name. Otherwise the current base name is used with the save extension, so
        // "game.g64" is offered as "game.d64" when _saveExt is ".d64".
        var dialog = new SaveFileDialog
        {
            Title = Loc.Tr("Abbild speichern"),
            Filter = filter,
            DefaultExt = ext,
            FilterIndex = ext is ".msa" or ".ima" ? 2 : 1,
            FileName = _untitled && _fs!.Title.Length > 0
                       && !_fs.Title.Equals(Loc.Tr("Leer"), StringComparison.OrdinalIgnoreCase)
                ? DeletedFiles.Safe(_fs.Title) + ext
                : Path.GetFileNameWithoutExtension(_path!) + ext,
        };
        // Untitled images sit in the temp folder, so no starting directory is suggested for them.
        if (!_untitled) dialog.InitialDirectory = Path.GetDirectoryName(_path)!;
        return dialog.ShowDialog(this) == true && SaveTo(dialog.FileName);
    }

    /// <summary>Speichert ohne Dialog.</summary>
    internal bool SaveTo(string path)
    {
        try
        {
            // Writes the file system's current image to the path; if this throws, the in-memory
            // edits and dirty state stay as they were.
            _fs!.Save(path);
        }
        catch (Exception ex) when (ex is DiskFsException or IOException or UnauthorizedAccessException)
        {
            Fail(Loc.Tr("Speichern fehlgeschlagen: ") + ex.Message);
            return false;   // der Arbeitsstand zählt als ungesichert — man ist noch da, wo man war
        }
        bool editing = Editing;       // ShowImage setzt _fs und damit die Bearbeitung zurück
        ShowImage(path);              // Marke, Viewer, „schon vorhanden“ — alles am neuen Arbeitsblatt
        // Edit mode comes back only if the reloaded image is still editable.
        EditToggle.IsChecked = editing && EditToggle.IsEnabled;
        ShowEdit();
        ShowRows();
        StatusText.Text = Loc.TrF($"Gespeichert: {Path.GetFileName(path)}");
        return true;
    }

    private bool AskSave()
    {
        if (!_dirty || OnFail is not null) return true;   // ohne Fenster zur Nachfrage
        var answer = MessageBox.Show(this, Loc.Tr("Das Abbild wurde geändert. Änderungen speichern?"),
            Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes only lets the caller continue if the save succeeded, so a cancelled SaveAs dialog
        // keeps the window and its changes.
        return answer == MessageBoxResult.No || (answer == MessageBoxResult.Yes && Save());
    }

    /// <summary>
    /// Übergibt das Abbild zum Schreiben an das Hauptfenster oder an ein neues Programmfenster.
    /// </summary>
    private void Write_Click(object sender, RoutedEventArgs e)
    {
        if (_path is null) return;
        // Inside the full application the running main window takes the write command. Otherwise a
        // new process of the same executable is started with "--write" and the path.
        if (Application.Current.MainWindow is MainWindow main)
            main.HandleCommand(new StartCommand("write", _path));
        else if (Environment.ProcessPath is { } exe)
            Process.Start(new ProcessStartInfo(exe) { ArgumentList = { "--write", _path } });
    }

    #endregion

    #region Retten

    /// <summary>Speichert die markierten Einträge in einen Ordner, behält Struktur und Datum.</summary>
    private void Extract_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, every row is extracted.
        var rows = Selected;
        var dialog = new OpenFolderDialog { Title = Loc.Tr("Ordner für die Dateien") };
        if (dialog.ShowDialog(this) == true)
            Extract(rows.Count > 0 ? rows : _rows, dialog.FolderName);
    }

    internal void ExtractAll(string folder) => Extract(_rows, folder);

    /// <summary>
    /// Writes each chosen entry below target: folders recursively, keeping their structure, and
    /// files with their date. It returns the top-level paths created, which drag-out hands to the
    /// shell. n counts written files, and bad collects entries that were skipped or could not be
    /// read.
    /// </summary>
    private List<string> Extract(List<Row> rows, string target)
    {
        var done = new List<string>();
        int n = 0;
        var bad = new List<string>();

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Innerhalb eines markierten Ordners kommt der Inhalt mit.
            foreach (var r in rows.Where(r => r.E is not null
                && !rows.Any(o => o != r && o.E is { IsDir: true } && r.Path.StartsWith(o.Path + "/"))).ToList())
            {
                string copied = Save(r.E!, target);
                if (copied.Length > 0) done.Add(copied);
            }
            // With twelve files written and seven unreadable, the status shows the count followed
            // by the first five names and an ellipsis.
            StatusText.Text = (n == 1 ? Loc.TrF($"1 Datei gespeichert in {target}")
                                      : Loc.TrF($"{n} Dateien gespeichert in {target}"))
                              + (bad.Count > 0 ? " · " + Loc.TrF($"nicht lesbar: {string.Join(", ", bad.Take(5))}{(bad.Count > 5 ? " …" : "")}") : "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = Loc.Tr("Speichern fehlgeschlagen: ") + ex.Message;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
        return done;

        string Save(FsEntry e, string dir)
        {
            if (e.IsDir)
            {
                // Folder names are made host-safe and unique, so a second "Docs" becomes "Docs
                // (2)".
                string sub = UniquePath(dir, DeletedFiles.Safe(e.Name));
                Directory.CreateDirectory(sub);
                foreach (var child in _fs!.List(e.Folder)) Save(child, sub);
                return sub;
            }
            // These entry types are listed as unreadable instead of being written. Because &&
            // binds tighter than ||, the Locked check applies only to the first type; GEOS and CBM
            // types are excluded regardless.
            if (e.Locked && e.Type == "Verknüpfung"
                || e.Type.Contains("GEOS") || e.Type.Contains("CBM"))
            {
                bad.Add(e.Name);
                return "";
            }
            byte[] data;
            try
            {
                // A file-system read error marks only this entry as unreadable. Host IO errors
                // still abort the whole extraction through the outer catch.
                data = _fs!.Read(e);
            }
            catch (DiskFsException)
            {
                bad.Add(e.Name);
                return "";
            }
            string path = UniquePath(dir, _fs.HostName(e));
            File.WriteAllBytes(path, data);
            // Dates before 1980 are not applied, and the host keeps the write time of the copy.
            if (e.Date is { } date && date.Year >= 1980) File.SetLastWriteTime(path, date);
            n++;
            return path;
        }
    }

    /// <summary>Hängt „ (2)“ vor die Erweiterung statt danach.</summary>
    internal static string UniquePath(string dir, string name)
    {
        // If "a.txt" exists the result is "a (2).txt", then "a (3).txt". A folder with the
        // candidate name also counts as taken.
        string stem = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
        string candidate = Path.Combine(dir, name);
        for (int n = 2; File.Exists(candidate) || Directory.Exists(candidate); n++)
            candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
        return candidate;
    }

    /// <summary>Zeile unter dem Mauszeiger.</summary>
    private static Row? RowAt(object? source)
    {
        // Walks up from the element that was hit. Non-visual elements such as text runs have no
        // visual parent, so the logical parent is used for them.
        for (DependencyObject? o = source as DependencyObject; o is not null;
            o = o is Visual ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
            if (o is ListBoxItem item) return item.DataContext as Row;
        return null;
    }

    /// <summary>
    /// Drag state: where and on which row the button went down, whether an outgoing drag is
    /// running, and whether a multi-selection is being held until the button is released.
    /// </summary>
    private Point _press;
    private Row? _pressRow;
    private bool _dragOut, _keepSelection;

    private void List_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _press = e.GetPosition(this);
        _pressRow = RowAt(e.OriginalSource);

        // Ein Griff in eine Mehrfachauswahl darf sie nicht sofort wegnehmen — sonst geht der
        // Zug nie von dort aus. Beim Loslassen ohne Verschieben gehört sie wieder nur dieser
        // Zeile; damit bleibt auch das normale Klicken derselben Eigenschaft.
        _keepSelection = _pressRow is { E: not null } && Keyboard.Modifiers == ModifierKeys.None
            && ActiveList.SelectedItems.Count > 1 && ActiveList.SelectedItems.Contains(_pressRow);
        // Marking the press as handled keeps the ListBox from collapsing the selection to this
        // row.
        if (_keepSelection) e.Handled = true;
    }

    private void List_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Releasing without a drag narrows the selection to the pressed row, as a normal click
        // would.
        if (_keepSelection && _pressRow is not null) ActiveList.SelectedItem = _pressRow;
        _keepSelection = false;
        _pressRow = null;
    }

    private void List_MouseMove(object sender, MouseEventArgs e)
    {
        // _dragOut prevents a second drag from starting while DoDragDrop is still running.
        if (e.LeftButton != MouseButtonState.Pressed || _pressRow?.E is null || _dragOut) return;
        var where = e.GetPosition(this);
        // A drag starts only after the mouse moves at least 8 pixels horizontally or vertically.
        if (Math.Abs(where.X - _press.X) < 8 && Math.Abs(where.Y - _press.Y) < 8) return;

        var sel = Selected;
        // Dragging a row that is not selected drags only that row.
        if (!sel.Contains(_pressRow)) sel = [_pressRow];
        _pressRow = null;
        _keepSelection = false;   // mit dem Zug beginnt bereits eine neue Geste
        // Extract writes its own summary to the status line; the previous text is restored because
        // these copies are only temporary.
        string status = StatusText.Text;
        try
        {
            string dir = TempFolder();
            // Each drag gets its own subfolder, named from the first 8 hex characters of a GUID,
            // so files from earlier drags do not force "(2)" suffixes.
            string sub = Path.Combine(dir, Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(sub);
            var copied = Extract(sel, sub);
            StatusText.Text = status;
            if (copied.Count == 0) return;
            // DoDragDrop blocks until the drop ends. During that time the window's own DragOver
            // and Drop ignore the data, so dropping onto this window does nothing.
            _dragOut = true;
            DragDrop.DoDragDrop(ActiveList, new DataObject(DataFormats.FileDrop, copied.ToArray()),
                DragDropEffects.Copy);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            _dragOut = false;
        }
    }

    #endregion

    #region Gemeinsames

    /// <summary>Arbeitsordner für neue Abbilder und gezogene Dateien; wird beim Schließen gelöscht.</summary>
    private string? _temp;

    /// <summary>
    /// Created on first use and then reused for new images and drag copies; DropTemp removes it
    /// when the window closes.
    /// </summary>
    private string TempFolder() => _temp ??= Directory.CreateTempSubdirectory("RetroFluxer-Viewer-").FullName;
    private void DropTemp()
    {
        // Deletion failures, for instance files still held by a drop target, are ignored. _temp is
        // cleared anyway, so a later call creates a fresh folder.
        if (_temp is not null)
            try { Directory.Delete(_temp, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* belegt */ }
        _temp = null;
    }

    /// <summary>Ein Eingabefenster, das nach der Windows-Art markiert, wann Enter und wann Esc wirkt.</summary>
    private string? Ask(string title, string label, string text)
    {
        // MaxLength follows the file system's maximum name length, or 30 when no file system is
        // open.
        var box = new TextBox { Text = text, MinWidth = 320, Padding = new Thickness(6, 5, 6, 5),
            MaxLength = _fs?.MaxName ?? 30 };
        var ok = new Button { Content = Loc.Tr("OK"), IsDefault = true, MinWidth = 90,
            Style = (Style)FindResource("Primary") };
        var cancel = new Button { Content = Loc.Tr("Abbrechen"), IsCancel = true, MinWidth = 90,
            Margin = new Thickness(8, 0, 0, 0) };
        var dialog = new Window
        {
            Title = title, Owner = this, SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false, FontFamily = FontFamily, Content = new StackPanel
            {
                Margin = new Thickness(18),
                Children =
                {
                    new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6) },
                    box,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 16, 0, 0),
                        Children = { ok, cancel },
                    },
                },
            },
        };
        dialog.SetResourceReference(Control.BackgroundProperty, "Bg");
        // OK sets DialogResult to true. Cancel closes through IsCancel with a false result; Enter
        // and Esc reach these buttons through IsDefault and IsCancel.
        ok.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += (_, _) =>
        {
            box.Focus();
            // For "photo.iff" only "photo" is selected. Text without a dot, or with its only dot
            // at the start, is selected completely.
            int dot = text.LastIndexOf('.');        // Name markiert, die Endung nicht
            box.Select(0, dot > 0 ? dot : text.Length);
        };
        // Input is trimmed, and blank input counts as cancelling.
        return dialog.ShowDialog() == true && box.Text.Trim().Length > 0 ? box.Text.Trim() : null;
    }

    #endregion
}
