/*
 * Fills the main window's content pane for a disk image or for the disk in the drive, and starts
 * the related viewers and tools. ShowContent resets every pane, inspects the image or takes a
 * given snapshot, and then draws the track map, fact cards, catalog and protection-database
 * matches, and a directory view styled for each system. Directory_Click reads only the directory
 * tracks of the inserted disk into a temporary image, checks its file system and passes that image
 * to ShowContent; the image is kept only when content was recognised. SetTestImage and RunEmulator
 * offer to start a matching emulator, and the analysis and X-ray handlers share ReadAnalysisAsync
 * and the _busy guard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer
{
    public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
    {
        /// <summary>
        /// A snapshot takes precedence over inspecting path. A non-null titleOverride marks a
        /// source that is not a file the user opened, such as the inserted disk, so the folder
        /// button, emulator button and catalog check are left out.
        /// </summary>
        void ShowContent(string? path, string? titleOverride = null, DiskContent? snapshot = null)
        {
            // Every pane is reset first, so an early return for missing content leaves only the
            // empty placeholder visible.
            AmigaList.Visibility = C64Screen.Visibility = Visibility.Collapsed;
            FactsPanel.Children.Clear();
            ContentNote.Visibility = Visibility.Collapsed;
            DbPanel.Visibility = Visibility.Collapsed;
            OpenFolderBtn.Visibility = Visibility.Collapsed;
            OpenFolderBtn.Tag = path;
            ContentEmpty.Visibility = Visibility.Visible;
            ContentTitle.Text = ContentSummary.Text = "";
            // The emulator button is offered only for a directly opened file; passing null hides
            // it.
            SetTestImage(titleOverride == null ? path : null);

            // With neither a snapshot nor a path, c is null and the method stops with the empty
            // state.
            DiskContent? c = snapshot ?? (path != null ? ImageInspector.Inspect(path) : null);
            // Stored even when null; Directory_Click reads _lastContent right after calling this
            // method to decide whether the temporary image is kept.
            _lastContent = c;
            if (c == null) return;

            // The stored track picture is drawn only when a path is given, the image carries track
            // states and no job is running, so a read in progress keeps its live map.
            if (path != null && c.TrackStates is { Count: > 0 } ts && !_busy)
            {
                Map.OneBased = true;
                Map.Reset(42, 1);
                // Each stored track state is replayed into the reset map as one TrackEvent.
                foreach (var (n, st, lab, sec) in ts) Map.Apply(new TrackEvent(n, 0, st, lab, sec, -1, 0));
                MapSubtitle.Text = Loc.Tr("Spurbild aus ") + Path.GetFileName(path);
                var cnt = Map.Count();
                // States that never occur count as 0, e.g. an image without bad tracks ends with
                // "0 fehlerhaft".
                MapSummary.Text = Loc.TrF($"{cnt.GetValueOrDefault(TrackState.Good)} Standardspuren · {cnt.GetValueOrDefault(TrackState.Protected)} Sonderformat · {cnt.GetValueOrDefault(TrackState.Bad)} fehlerhaft");
            }

            OpenFolderBtn.Visibility = path != null && titleOverride == null ? Visibility.Visible : Visibility.Collapsed;
            ContentEmpty.Visibility = Visibility.Collapsed;
            // Without an override the title is the file name, followed by the translated disk
            // title when one exists, e.g. "game.adf  ·  Title".
            ContentTitle.Text = (titleOverride ?? Path.GetFileName(path)) + (c.Title.Length > 0 ? "  ·  " + Loc.TrText(c.Title) : "");
            ContentSummary.Text = Loc.TrText(c.Summary);

            // Each fact becomes a rounded white card in FactsPanel; an empty label shows the value
            // alone, and the border falls back to slate grey when none is given.
            void AddFact(string label, string value, Brush? border = null)
            {
                var tb = new TextBlock {
                    Text = label.Length > 0 ? label + ": " + value : value,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)), FontSize = 14,
                    Padding = new Thickness(12, 10, 12, 10), TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                FactsPanel.Children.Add(new Border { CornerRadius = new CornerRadius(10), Background = Brushes.White,
                    BorderBrush = border ?? new SolidColorBrush(Color.FromRgb(203, 213, 225)), BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 10, 10), Child = tb });
            }
            foreach (var (label, value) in c.Facts) AddFact(label, value);

            // Abgleich mit dem KnownImages-Katalog.
            if (path != null && titleOverride == null && snapshot == null && KnownImages.Any)
                CheckAgainstCatalog();
            // The returned task is discarded, so the check runs in the background while
            // ShowContent finishes; it runs only for files opened directly, not for snapshots or
            // overridden titles, and only if the catalog holds entries.
            void CheckAgainstCatalog() => _ = new CatalogCheck { owner = this, path = path!, c = c }.CheckAsync();

            if (c.Note != null) { ContentNote.Text = Loc.TrText(c.Note); ContentNote.Visibility = Visibility.Visible; }
            // The database lookup also runs for the temporary image that Directory_Click passes
            // in.
            if (path != null) ShowDbMatch(path, c);

            // File-system kinds with entries get the indented list view; for c64 the directory is
            // rendered as text instead.
            if (c.Kind is "amiga" or "atari" or "pc" or "atari8" or "apple2" && c.Entries.Count > 0)
            {
                var folder = new SolidColorBrush(Color.FromRgb(245, 158, 11));
                var file = new SolidColorBrush(Color.FromRgb(100, 116, 139));
                var icon = new SolidColorBrush(Color.FromRgb(37, 99, 235));
                // Each entry is indented by four spaces per level. Folders get an orange folder
                // glyph, names starting with "*" or "Bootblock" a blue glyph, everything else a
                // grey file glyph; a negative size shows as blank.
                AmigaList.ItemsSource = c.Entries.Select(e => new Row(new string(' ', e.Indent * 4),
                    IsFolder(e) ? "\uE8B7" : e.Name.StartsWith("*") || e.Name.StartsWith("Bootblock") ? "\uE8B9" : "\uE7C3",
                    IsFolder(e) ? folder : (e.Name.StartsWith("*") || e.Name.StartsWith("Bootblock") ? icon : file),
                    e.Name, Loc.TrText(e.Type), e.Size < 0 ? "" : Loc.FormatSize(e.Size))).ToList();
                AmigaList.Visibility = Visibility.Visible;
            }
            else if (c.Kind == "c64")
            {
                // Builds a C64-style directory listing: a header line "0 "NAME" ID" with the name
                // padded to 16, then per entry the size padded to 5 and the quoted name padded to
                // 19, e.g. 12 and GAME give "12   "GAME"" followed by spaces and the type, and
                // finally the free block count, 0 if unknown.
                var sb = new StringBuilder();
                sb.Append($"0 \"{(c.DiskName ?? "").PadRight(16)}\" {c.DiskId}\n");
                foreach (var e in c.Entries)
                {
                    string size = e.Size.ToString().PadRight(5);
                    string name = ("\"" + e.Name + "\"").PadRight(19);
                    sb.Append($"{size}{name}{e.Type}\n");
                }
                sb.Append($"{c.FreeBlocks ?? 0} BLOCKS FREE.\n");
                C64Text.Text = sb.ToString();
                C64Screen.Visibility = Visibility.Visible;
            }
            else if (c.Note == null && c.Entries.Count == 0 && c.Kind is "amiga" or "atari" or "pc" or "atari8" or "apple2")
            {
                ContentNote.Text = Loc.Tr("Die Diskette ist leer.");
                ContentNote.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Looks up the image in the copy-protection database and fills DbPanel with a short
        /// summary plus a tooltip that holds the full text; the panel stays collapsed (as
        /// ShowContent left it) when nothing matches.
        /// </summary>
        void ShowDbMatch(string path, DiskContent c)
        {
            // Cleared first so DbOpen_Click opens nothing once a lookup finds no match.
            _dbMatchId = null;
            try
            {
                // The system comes from the format guessed from the path; if there is no guess or
                // it maps to "other", the selected system is used.
                string fmt = Profiles.GuessFormat(path) is { } gf ? Profiles.SystemOf(gf) : _system;
                if (fmt == "other") fmt = _system;
                var hit = ProtectionDb.Match(path, fmt, c.DiskName);
                // A match yields the entry and the number of further versions; more = 2 appends
                // "(+2 weitere Fassung(en))".
                if (hit is not var (e, more)) return;
                _dbMatchId = e.Id;
                DbTitle.Text = Loc.TrF($"In der Kopierschutz-Datenbank: {e.Title}") + (more > 0 ? Loc.TrF($" (+{more} weitere Fassung(en))") : "");
                var lines = new List<string>();
                if (e.Protection.Length > 0) lines.Add(Loc.Tr("Kopierschutz") + ": " + Loc.TrText(e.Protection));
                if (e.Status.Length > 0) lines.Add(Loc.Tr("Status") + ": " + e.StatusText);
                if (e.CopyMode.Length > 0) lines.Add(Loc.Tr("Kopierart") + ": " + Loc.TrText(e.CopyMode));
                // Features and notes are split into trimmed, non-empty lines; the panel shows at
                // most three of each, and only features get an ellipsis when more exist.
                var featLines = e.Features.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (featLines.Length > 0) lines.Add(Loc.Tr("Merkmale") + ": " + string.Join(" · ", featLines.Take(3).Select(Loc.TrText)) + (featLines.Length > 3 ? " …" : ""));
                var noteLines = e.Notes.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (noteLines.Length > 0) lines.Add(Loc.Tr("Notizen") + ": " + string.Join(" · ", noteLines.Take(3).Select(Loc.TrText)));
                DbText.Text = string.Join("\n", lines);

                // Tooltip im Status-Panel mit dem vollen Inhalt.
                var expand = new List<string>(lines.Take(3));
                if (featLines.Length > 0) expand.Add(Loc.Tr("Merkmale") + ":\n  " + string.Join("\n  ", featLines.Select(Loc.TrText)));
                if (noteLines.Length > 0) expand.Add(Loc.Tr("Notizen") + ":\n  " + string.Join("\n  ", noteLines.Select(Loc.TrText)));
                DbPanel.ToolTip = new ToolTip { Content = new TextBlock { Text = string.Join("\n", expand), TextWrapping = TextWrapping.Wrap, MaxWidth = 520 } };
                DbPanel.Visibility = Visibility.Visible;
            }
            catch { DbPanel.Visibility = Visibility.Collapsed; }
        }
        void DbOpen_Click(object sender, RoutedEventArgs e)
        {
            // _dbMatchId is set only by a successful ShowDbMatch.
            if (_dbMatchId != null) new ProtectionDbWindow(_dbMatchId) { Owner = this }.Show();
        }

        /// <summary>
        /// _testImage is remembered only when a matching emulator exists for the file and the
        /// selected system. The button label uses the first word of the emulator name, e.g. "Foo
        /// Bar" gives "In Foo testen".
        /// </summary>
        void SetTestImage(string? path)
        {
            Emulators.Emu? e = path != null && File.Exists(path) ? Emulators.ForFile(path, _system) : null;
            _testImage = e != null ? path : null;
            EmuBtn.Visibility = e != null ? Visibility.Visible : Visibility.Collapsed;
            if (e == null) return;
            EmuBtnText.Text = Loc.TrF($"In {e.Name.Split(' ')[0]} testen");
            EmuBtn.ToolTip = Loc.TrF($"{Path.GetFileName(path)} in {Loc.TrText(e.Name)} starten (Abbild im ersten Laufwerk). ")
                + Loc.Tr("Den Pfad zum Emulator kannst du unter Datei → Einstellungen festlegen.");
        }

        void Emulator_Click(object sender, RoutedEventArgs e)
        {
            // If the file has since vanished, for example a deleted temporary image, the button is
            // hidden instead of starting anything.
            if (_testImage == null || !File.Exists(_testImage)) { SetTestImage(null); return; }
            RunEmulator(_testImage);
        }

        /// <summary>Startet den zum Diskettentyp passenden Emulator mit dem Abbild.</summary>
        bool RunEmulator(string image)
        {
            // Returns false when no emulator fits, no executable is found or starting fails; an
            // empty path from Resolve means not found and offers to open the settings.
            var emu = Emulators.ForFile(image, _system);
            if (emu == null) return false;
            string exe = Emulators.Resolve(emu, _s.EmulatorPath(emu.Id));
            if (exe == "")
            {
                if (MessageBox.Show(this, Loc.TrF($"{Loc.TrText(emu.Name)} wurde nicht gefunden.\n\nDen Pfad zum Emulator jetzt in den Einstellungen festlegen?"), Loc.Tr("Im Emulator testen"), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes) Settings_Click(this, new RoutedEventArgs());
                return false;
            }
            try
            {
                // Start returns the command line it ran, which is echoed into the log.
                string shown = Emulators.Start(exe, Emulators.Arguments(emu, image, _s.WinUaeConfig));
                Log("> " + shown, true, false);
                StatusLine.Text = Loc.TrF($"{Path.GetFileName(image)} in {Loc.TrText(emu.Name)} gestartet.");
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Loc.TrF($"{Loc.TrText(emu.Name)} konnte nicht gestartet werden:\n{ex.Message}"),
                    Loc.Tr("Im Emulator testen"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Verzeichnis: liest die Verzeichnisspuren der eingelegten Diskette in ein Temp-Abbild,
        /// prüft das Dateisystem und zeigt den Inhalt an.
        /// </summary>
        async void Directory_Click(object sender, RoutedEventArgs e)
        {
            // _busy blocks a second read while a drive operation runs; the "other" system uses its
            // own PC directory path.
            if (_busy) return;
            if (_system == "other") { await PcDirectoryAsync(); return; }
            // The image extension follows the format: Apple gives .po for ProDOS, .img without a
            // file system and .do otherwise; Atari 8-bit gives .atr; Amiga .adf, ST .st, C64
            // .d64/.d71/.d81; an unknown system returns without reading.
            string fmt = _format; bool atari8 = fmt.StartsWith("atari."), apple = _system == "apple2";
            string ext = apple ? fmt switch { "apple2.prodos.140" => ".po", "apple2.nofs.140" => ".img", _ => ".do" }
                       : atari8 ? ".atr"
                       : _system switch { "amiga" => ".adf", "atari" => ".st", "c64" => fmt switch { "commodore.1571" => ".d71", "commodore.1581" => ".d81", _ => ".d64" }, _ => "" };
            if (ext == "") return;
            string what = apple ? "DOS 3.3 / ProDOS" : atari8 ? "Atari DOS" : _system switch { "amiga" => "AmigaDOS", "c64" => "CBM-DOS", _ => "TOS (FAT12)" };
            string tmp = Path.Combine(Path.GetTempPath(), "RetroFluxer");
            Directory.CreateDirectory(tmp);
            // Each directory read gets its own temporary file name.
            string img = Path.Combine(tmp, "directory-" + Guid.NewGuid().ToString("N") + ext);
            // The spec names only the tracks that hold the directory, e.g. "c=0,40:h=0" for Amiga
            // or "c=17:h=0-1" for 1571; an empty spec, used below for ProDOS, reads the whole
            // disk.
            string spec = apple ? "c=0,17:h=0"
                        : fmt == "atari.130" ? "c=0,13,14,39:h=0"
                        : atari8 ? "c=0,19,20:h=0"
                        : _system switch { "amiga" => "c=0,40:h=0", "atari" => "c=0:h=0", _ => fmt == "commodore.1581" ? "c=39:h=0-1" : fmt == "commodore.1571" ? "c=17:h=0-1" : "c=17:h=0" };
            ShowDirMessage(Loc.TrF($"Prüfe die eingelegte Diskette auf {what} …"), true, true);
            // _copyFormat stays set for the duration of the reads and is cleared in the finally
            // block.
            _copyFormat = fmt;
            // The temporary image is deleted in the finally block unless SetDisk took it over.
            bool keepImg = false;
            try
            {
                // On failure the message depends on cancellation and on _dirReadOk: tracks that
                // were read but held no decodable sectors get the system-specific "own format"
                // text, while an unreadable disk gets the drive/format hint.
                if (!await ReadForDirectoryAsync(fmt, spec, img, Loc.Tr("Dateisystem prüfen")))
                {
                    // Die Verzeichnisspuren ließen sich nicht dekodieren: passende Meldung je System.
                    string? nr = apple ? Loc.Tr("Die Verzeichnisspuren enthalten keine lesbaren Sektoren – eigenes Format oder Kopierschutz. ")
                                       + Loc.Tr("Ein Verzeichnis gibt es dort nicht. Zum Sichern RAW Kopie bzw. SCP nutzen.")
                               : atari8 ? Loc.Tr("Die Verzeichnisspuren enthalten keine lesbaren Sektoren – eigenes Format oder Kopierschutz. ")
                                          + Loc.Tr("Ein Verzeichnis gibt es dort nicht. Zum Sichern RAW Kopie bzw. SCP nutzen.")
                               : _system switch {
                                    "amiga" => Loc.Tr("Keine AmigaDOS-Diskette (NDOS): Auf Spur 0 und 40 gibt es keine AmigaDOS-Sektoren – die Diskette ")
                                              + Loc.Tr("nutzt ein eigenes Spurformat (typisch für Spiele mit Kopierschutz). Ein Verzeichnis gibt es dort nicht. ")
                                              + Loc.Tr("Zum Sichern: RAW Kopie bzw. SCP/IPF."),
                                    "c64" => Loc.Tr("Keine CBM-DOS-Diskette: Auf der Directory-Spur gibt es keine lesbaren Sektoren – eigenes Format oder ")
                                             + Loc.Tr("Kopierschutz. Zum Sichern den Kopierschutz-Leser (G64) bzw. RAW Kopie nutzen."),
                                    _ => Loc.Tr("Kein TOS-Format: Auf Spur 0 gibt es keine lesbaren Sektoren – eigenes Format oder Kopierschutz. ")
                                         + Loc.Tr("Zum Sichern RAW Kopie bzw. SCP nutzen."),
                               };
                    ShowDirMessage(_cancelRequested ? Loc.Tr("Abgebrochen – Inhalt der Diskette unbekannt.")
                        : _dirReadOk ? nr! : Loc.Tr("Die Diskette ist nicht lesbar – keine Diskette eingelegt, Laufwerk dreht nicht oder falsches Laufwerk ")
                          + Loc.Tr("bzw. Format gewählt (z. B. Amiga DD/HD, 1541/1571/1581). Ein Verzeichnis kann nicht angezeigt werden."), false, true);
                    return;
                }

                // CheckFileSystem returns a message when the image is not the expected file system
                // and null when it is.
                string? fs = CheckFileSystem(img, fmt);
                if (fs != null)
                {
                    ShowDirMessage(fs, false, true);
                    return;
                }

                // ProDOS mit Unterverzeichnissen: die ganze Diskette lesen.
                if (apple)
                {
                    // If the partial ProDOS image already shows folder entries, the whole disk is
                    // read into the same file so subdirectories can be listed.
                    var st = ImageInspector.Inspect(img);
                    if (st != null && st.Entries.Any(x => x.Type == "Ordner"))
                    {
                        ShowDirMessage(Loc.Tr("ProDOS mit Unterverzeichnissen – lese die ganze Diskette …"), true, true);
                        if (!await ReadForDirectoryAsync(fmt, "", img, Loc.Tr("Verzeichnis lesen (ganze Diskette)")))
                        { ShowDirMessage(_cancelRequested ? Loc.Tr("Abgebrochen – Inhalt der Diskette unbekannt.") : Loc.Tr("Das Verzeichnis konnte nicht gelesen werden."), false, true); return; }
                    }
                }

                // Amiga und Atari ST: gezielt die Spuren mit Verzeichniseinträgen lesen.
                if (_system == "amiga" || (_system == "atari" && !atari8))
                {
                    ShowDirMessage(Loc.TrF($"{what} erkannt – lese gezielt die Spuren mit Verzeichniseinträgen …"), true, true);
                    // Amiga and ST directories can lie on any track, so a targeted read follows
                    // the first pass.
                    if (!await ReadDirectoryTracksAsync(fmt, img))
                    { ShowDirMessage(_cancelRequested ? Loc.Tr("Abgebrochen – Inhalt der Diskette unbekannt.") : Loc.Tr("Das Verzeichnis konnte nicht gelesen werden."), false, true); return; }
                }

                // The override title hides the folder button, the emulator button and the catalog
                // check for this temporary image.
                ShowContent(img, Loc.Tr("Eingelegte Diskette"));
                // Only recognised content keeps the image; SetDisk then owns it.
                if (_lastContent != null) { SetDisk(img, Loc.Tr("Eingelegte Diskette"), null); keepImg = true; }
                if (_lastContent == null) { ShowDirMessage(Loc.TrF($"{what} erkannt, aber das Verzeichnis ließ sich nicht auswerten."), false, true); return; }
                // Amiga and ST use the bad-track count of the targeted read; other systems use the
                // bad tracks shown in the map.
                if ((_system == "amiga" || (_system == "atari" && !atari8) ? _dirBadTracks : Map.Count().GetValueOrDefault(TrackState.Bad)) > 0)
                {
                    ContentNote.Text = Loc.Tr("Achtung: Einige Spuren waren fehlerhaft – Einträge können fehlen oder unvollständig sein.");
                    ContentNote.Visibility = Visibility.Visible;
                }
            }
            finally { _copyFormat = null; if (!keepImg) try { if (File.Exists(img)) File.Delete(img); } catch { } }
        }

        /// <summary>System für die Analyse: C64 und Atari ST behalten ihr System, alles andere wird als Amiga analysiert.</summary>
        string AnalysisSystem => _system is "c64" or "atari" ? _system : "amiga";

        /// <summary>
        /// Any system other than c64 or atari is named Amiga, matching AnalysisSystem.
        /// </summary>
        static string SystemName(string s) => s switch { "c64" => "C64 1541", "atari" => Loc.Tr("Atari ST"), _ => "Amiga" };

        /// <summary>Spuranalyse: liest die eingelegte Diskette (nur lesend) und zeigt den Befund an.</summary>
        async void AnalyzeTracks_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            string sys = AnalysisSystem;
            // A null result means the read did not complete, so nothing is shown; the subtitle
            // gives the time elapsed since _jobStart as m:ss.
            var rs = await ReadAnalysisAsync(sys, "Spuranalyse");
            if (rs == null) return;
            ShowAnalysis(rs, sys, Loc.Tr("Spuranalyse der eingelegten Diskette"),
                Loc.TrF($"{SystemName(sys)} · Laufwerk {CurrentDrive} · {DateTime.Now - _jobStart:m\\:ss} min · nur gelesen"));
        }

        /// <summary>Disketten-Röntgen: öffnet bzw. aktiviert das nichtmodale Röntgen-Fenster; ein Scan darin
        /// liest über ReadAnalysisAsync, sofern gerade keine Operation läuft.</summary>
        void DiskXray_Click(object sender, RoutedEventArgs e)
        {
            // Only one X-ray window exists at a time; Closed clears the field so the next click
            // creates a new one.
            if (_xrayWin == null)
            {
                _xrayWin = new DiskXrayWindow { Host = this };
                _xrayWin.Closed += (_, _) => _xrayWin = null;
                _xrayWin.ScanRequested += async () =>
                {
                    // Scans are ignored while another operation is running, as the summary says.
                    if (_busy) return;
                    var rs = await ReadAnalysisAsync(AnalysisSystem, Loc.Tr("Disketten-Röntgen"));
                    if (rs != null) StatusLine.Text = MapSummary.Text = Loc.Tr("Disketten-Röntgen fertig");
                };
                // A window opened during a running job starts in its busy state.
                if (_busy) _xrayWin.BeginJob("");
                _xrayWin.Show();
            }
            // A minimised window is restored before being brought to the front.
            if (_xrayWin.WindowState == WindowState.Minimized) _xrayWin.WindowState = WindowState.Normal;
            _xrayWin.Activate();
        }

        /// <summary>
        /// Opens the database browser without a preselected entry.
        /// </summary>
        void ProtectionDb_Click(object sender, RoutedEventArgs e)
            => new ProtectionDbWindow(null) { Owner = this }.Show();
    }
}
