/*
 * Fills the main window's content pane from a disk image or a prepared snapshot, reads the
 * inserted disk's directory, and starts track analysis, the X-ray window and the emulator test.
 * ShowContent resets the pane and inspects the image. It then redraws the track map, adds fact
 * chips, looks up the protection database through ShowDbMatch, and shows either a file list or a
 * C64-style listing. Directory_Click reads the inserted disk into a temporary image and checks its
 * file system, then hands it to ShowContent, which reports success through _lastContent.
 * SetTestImage and RunEmulator decide whether an image can be started in an emulator and then
 * launch it, while _busy blocks new reads during a running job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow
{
    // ---- Inhalt/Dateisystem lesen ---------------------------------------------------------------

    private void ShowContent(string path, string? titleOverride = null, DiskContent? snapshot = null)
    {
        // Every panel is hidden and cleared first, so an early return below leaves only
        // ContentEmpty visible instead of data from the previous disk.
        AmigaList.Visibility = C64Screen.Visibility = Visibility.Collapsed;
        FactsPanel.Children.Clear();
        ContentNote.Visibility = Visibility.Collapsed;
        DbPanel.Visibility = Visibility.Collapsed;
        OpenFolderBtn.Visibility = Visibility.Collapsed;
        // The path is stored before any check, so the button already carries the current image
        // when it is made visible further down.
        OpenFolderBtn.Tag = path;
        ContentEmpty.Visibility = Visibility.Visible;
        ContentTitle.Text = ContentSummary.Text = "";
        // A titleOverride marks a temporary image such as the inserted-disk read, so only plain
        // file paths are offered for emulator testing.
        SetTestImage(titleOverride == null ? path : null);
        // A supplied snapshot takes precedence over inspecting the file; with neither a snapshot
        // nor a path, c stays null and the method stops.
        var c = snapshot
                ?? (path != null ? ImageInspector.Inspect(path) : null);
        // _lastContent is set even when null, because Directory_Click reads it right after calling
        // ShowContent to tell whether the image could be parsed.
        _lastContent = c;
        if (c == null) return;

        // Spur-/Sektorkarte aus der Abbilddatei – nur, solange nichts gerade läuft.
        if (path != null && c.TrackStates is { Count: > 0 } tracks && !_busy)
        {
            // The map is switched to one-based numbering and reset before the image's tracks are
            // replayed as TrackEvents with 0 as the second argument.
            Map.OneBased = true;
            Map.Reset(42, 1);
            foreach (var (track, state, info, sectors) in tracks)
                Map.Apply(new TrackEvent(track, 0, state, info, sectors));
            MapSubtitle.Text = Loc.Tr("Spurbild aus ") + Path.GetFileName(path);
            // GetValueOrDefault yields 0 for states that never occurred, so an image with 80 good
            // tracks reads "80 Standardspuren · 0 Sonderformat · 0 fehlerhaft".
            var cnt = Map.Count();
            MapSummary.Text = Loc.TrF($"{cnt.GetValueOrDefault(TrackState.Good)} Standardspuren · " +
                                      $"{cnt.GetValueOrDefault(TrackState.Protected)} Sonderformat · " +
                                      $"{cnt.GetValueOrDefault(TrackState.Bad)} fehlerhaft");
        }

        // The folder button is offered only for a real file, not for snapshots or the temporary
        // inserted-disk image.
        OpenFolderBtn.Visibility = path != null && titleOverride == null
            ? Visibility.Visible : Visibility.Collapsed;
        ContentEmpty.Visibility = Visibility.Collapsed;
        // With override "Eingelegte Diskette" and image title "X", the result is "Eingelegte
        // Diskette  ·  X"; an empty image title adds nothing.
        ContentTitle.Text = (titleOverride ?? Path.GetFileName(path)) + (c.Title.Length > 0 ? "  ·  " + Loc.TrText(c.Title) : "");
        ContentSummary.Text = Loc.TrText(c.Summary);
        foreach (var (key, value) in c.Facts)
        {
            var chip = new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 6, 4),
            };
            // Resource references rather than fixed brushes let the chip colours follow later
            // theme changes without rebuilding the chips.
            chip.SetResourceReference(Border.BackgroundProperty, "Soft");
            var txt = new TextBlock { FontSize = 11.5 };
            var k = new Run(Loc.TrText(key) + ": ");
            k.SetResourceReference(TextElement.ForegroundProperty, "MutedInk");
            txt.Inlines.Add(k);
            txt.Inlines.Add(new Run(Loc.TrText(value)));
            chip.Child = txt;
            FactsPanel.Children.Add(chip);
        }
        if (c.Note != null) { ContentNote.Text = Loc.TrText(c.Note); ContentNote.Visibility = Visibility.Visible; }
        // The database lookup needs a file path; calls with only a snapshot leave DbPanel
        // collapsed from the reset above.
        if (path != null)
            ShowDbMatch(path, c);
        // The when guard applies to the whole or-pattern, so file-system disks without entries
        // fall through to default, where the empty-disk note appears.
        switch (c.Kind)
        {
            case "amiga" or "atari" or "pc" or "atari8" or "apple2" when c.Entries.Count > 0:
                // Verzeichnisbaum mit Dateigrößen – Verzeichnisse etwas betont.
                var folder = new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
                var file = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
                var disk = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));
                // Anonymous objects feed the list's bindings; directories are checked before disk
                // entries, indentation is four spaces per level, and a negative size leaves the
                // size column blank.
                AmigaList.ItemsSource = c.Entries.Select(e => new
                {
                    Indent = new string(' ', e.Indent * 4),
                    Icon = e.IsDir ? "\uE8B7" : e.IsDisk ? "\uE8B9" : "\uE7C3",
                    IconBrush = e.IsDir ? folder : e.IsDisk ? disk : file,
                    e.Name,
                    Type = Loc.TrText(e.Type),
                    Size = e.Size < 0 ? "" : Loc.FormatSize(e.Size),
                }).ToList();
                AmigaList.Visibility = Visibility.Visible;
                break;
            case "c64":
                // 1541-Verzeichnis im klassischen Stil einer Directory-Ausgabe.
                var dir = new System.Text.StringBuilder();
                // The header puts the disk name, padded to 16 characters, inside quotes and
                // follows it with the disk id.
                dir.Append($"0 \"{(c.DiskName ?? "").PadRight(16)}\" {c.DiskId}\n");
                foreach (var e in c.Entries)
                {
                    // Columns are aligned by padding: the block count to 5 characters and the
                    // quoted name to 19, followed by the type.
                    var size = $"{e.Size}".PadRight(5);
                    var name = ("\"" + e.Name + "\"").PadRight(19);
                    dir.Append($"{size}{name}{e.Type}\n");
                }
                // A missing free-block count is printed as 0.
                dir.Append($"{c.FreeBlocks ?? 0} BLOCKS FREE.\n");
                C64Text.Text = dir.ToString();
                C64Screen.Visibility = Visibility.Visible;
                break;
            default:
                // Only file-system kinds get the empty-disk note, and only when the image carries
                // no note of its own.
                if (c.Note == null && c.Entries.Count == 0 &&
                    c.Kind is "amiga" or "atari" or "pc" or "atari8" or "apple2")
                {
                    ContentNote.Text = Loc.Tr("Die Diskette ist leer.");
                    ContentNote.Visibility = Visibility.Visible;
                }
                break;
        }
    }

    /// <summary>Erkennt, ob das aktuelle Abbild in der Kopierschutz-Datenbank steht, und
    /// zeigt einen Hinweis samt Datensatz. Das am Abbild erkannte Format hat Vorrang,
    /// sonst gilt _system.</summary>
    private void ShowDbMatch(string path, DiskContent c)
    {
        // Cleared first so that no match, or a failed lookup, leaves DbOpen_Click without a
        // target.
        _dbMatchId = null;
        try
        {
            var fmt = Profiles.GuessFormat(path);
            // The format guessed from the file decides the system; when there is no guess or the
            // guess maps to "other", the window's current _system is used instead.
            var sys = fmt != null ? Profiles.SystemOf(fmt) : _system;
            if (sys == "other") sys = _system;
            // Match yields null or the best entry plus the number of further matching versions,
            // which feeds the "+n" suffix in the title.
            var m = ProtectionDb.Match(path, sys, c.DiskName);
            if (m == null) return;
            var (e, more) = m.Value;
            _dbMatchId = e.Id;
            DbTitle.Text = Loc.TrF($"In der Kopierschutz-Datenbank: {e.Title}") +
                           (more > 0 ? Loc.TrF($" (+{more} weitere Fassung(en))") : "");
            var lines = new List<string>();
            if (e.Protection.Length > 0) lines.Add(Loc.Tr("Kopierschutz") + ": " + Loc.TrText(e.Protection));
            if (e.Status.Length > 0) lines.Add(Loc.Tr("Status") + ": " + e.StatusText);
            if (e.CopyMode.Length > 0) lines.Add(Loc.Tr("Kopierart") + ": " + Loc.TrText(e.CopyMode));
            // Features and notes are stored as newline-separated text; empty lines are dropped and
            // entries are trimmed. The panel shows at most three of each, with an ellipsis marking
            // cut features.
            var features = e.Features.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (features.Length > 0)
                lines.Add(Loc.Tr("Merkmale") + ": " + string.Join(" · ", features.Take(3).Select(Loc.TrText).ToArray())
                          + (features.Length > 3 ? " …" : ""));
            var notes = e.Notes.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (notes.Length > 0)
                lines.Add(Loc.Tr("Notizen") + ": " + string.Join(" · ", notes.Take(3).Select(Loc.TrText).ToArray()));
            DbText.Text = string.Join("\n", lines);
            // The tooltip starts with the first three panel lines, which can include the shortened
            // feature line when fewer than three of protection, status and copy mode exist, and
            // then lists all features and notes in full.
            var tip = new List<string>(lines.Take(3));
            if (features.Length > 0) tip.Add(Loc.Tr("Merkmale") + ":\n  " + string.Join("\n  ", features.Select(Loc.TrText)));
            if (notes.Length > 0) tip.Add(Loc.Tr("Notizen") + ":\n  " + string.Join("\n  ", notes.Select(Loc.TrText)));
            DbPanel.ToolTip = new ToolTip
            {
                Content = new TextBlock { Text = string.Join("\n", tip), TextWrapping = TextWrapping.Wrap, MaxWidth = 520 }
            };
            DbPanel.Visibility = Visibility.Visible;
        }
        catch { DbPanel.Visibility = Visibility.Collapsed; }
    }

    private void DbOpen_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless ShowDbMatch found an entry for the current image.
        if (_dbMatchId != null)
            new ProtectionDbWindow(_dbMatchId) { Owner = this }.Show();
    }

    // ---- Test im Emulator ------------------------------------------------------------------

    private void SetTestImage(string? path)
    {
        // A null path or a missing file yields no emulator, which hides the button and clears
        // _testImage.
        var emu = path != null && File.Exists(path) ? Emulators.ForFile(path, _system) : null;
        _testImage = emu != null ? path : null;
        EmuBtn.Visibility = emu != null ? Visibility.Visible : Visibility.Collapsed;
        if (emu == null) return;
        // Only the first word of the emulator name goes on the button; the full name appears in
        // the tooltip.
        EmuBtnText.Text = Loc.TrF($"In {emu.Name.Split(' ')[0]} testen");
        EmuBtn.ToolTip = Loc.TrF($"{Path.GetFileName(path)} in {Loc.TrText(emu.Name)} starten (Abbild im ersten Laufwerk). ")
                       + Loc.Tr("Den Pfad zum Emulator kannst du unter Datei → Einstellungen festlegen.");
    }

    private void Emulator_Click(object sender, RoutedEventArgs e)
    {
        // The file is checked again at click time; if it has vanished, the button is hidden
        // through SetTestImage(null).
        if (_testImage == null || !File.Exists(_testImage)) { SetTestImage(null); return; }
        RunEmulator(_testImage);
    }

    /// <summary>Startet ein Abbild im gespeicherten Emulator. false = kein Emulator
    /// zugeordnet, nicht gefunden oder Start fehlgeschlagen.</summary>
    private bool RunEmulator(string image)
    {
        var emu = Emulators.ForFile(image, _system);
        if (emu == null) return false;
        // Resolve returns an empty string when no executable is found; the user may then open the
        // settings, but the method still returns false.
        var exe = Emulators.Resolve(emu, _s.EmulatorPath(emu.Id));
        if (exe == "")
        {
            if (MessageBox.Show(this,
                    Loc.TrF($"{Loc.TrText(emu.Name)} wurde nicht gefunden.\n\nDen Pfad zum Emulator jetzt in den Einstellungen festlegen?"),
                    Loc.Tr("Im Emulator testen"), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Settings_Click(this, new RoutedEventArgs());
            return false;
        }
        try
        {
            // Start returns the command line it ran, which is logged; any exception is shown as a
            // warning and turns into false.
            var line = Emulators.Start(exe, Emulators.Arguments(emu, image, _s.WinUaeConfig));
            Log("> " + line);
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

    // ---- Verzeichnis lesen -----------------------------------------------------------------

    private async void Directory_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var fmt = _format;
        bool atari8 = fmt.StartsWith("atari.");
        bool apple = _system == "apple2";
        // The extension of the temporary image depends on system and format, e.g. "c64" with
        // "commodore.1571" gives ".d71". Unsupported systems give "" and the click does nothing.
        var ext = apple ? (fmt == "apple2.prodos.140" ? ".po" : fmt == "apple2.nofs.140" ? ".img" : ".do")
                  : atari8 ? ".atr"
                  : _system == "amiga" ? ".adf"
                  : _system == "atari" ? ".st"
                  : _system == "c64" ? fmt switch { "commodore.1571" => ".d71", "commodore.1581" => ".d81", _ => ".d64" }
                  : "";
        if (ext == "") return;
        var fsName = apple ? "DOS 3.3 / ProDOS"
                   : atari8 ? "Atari DOS"
                   : _system switch { "amiga" => "AmigaDOS", "c64" => "CBM-DOS", _ => "TOS (FAT12)" };
        // The device string selects what the first check reads. "atari.130" must be tested before
        // the general Atari 8-bit case, or it would get that case's string.
        string device = apple ? "c=0,17:h=0"
                      : fmt == "atari.130" ? "c=0,13,14,39:h=0"
                      : atari8 ? "c=0,19,20:h=0"
                      : _system switch
                      {
                          "amiga" => "c=0,40:h=0",
                          "atari" => "c=0:h=0",
                          _ => fmt switch { "commodore.1581" => "c=39:h=0-1", "commodore.1571" => "c=17:h=0-1", _ => "c=17:h=0" },
                      };
        // The temporary file has a fixed name per extension, so each directory read overwrites the
        // previous one.
        var temp = Path.Combine(Path.GetTempPath(), "RetroFluxer");
        Directory.CreateDirectory(temp);
        var img = Path.Combine(temp, "directory" + ext);
        ShowDirMessage(Loc.TrF($"Prüfe die eingelegte Diskette auf {fsName} …"), true);
        _copyFormat = fmt;
        bool keepImg = false;
        try
        {
            // On failure, a cancel wins; otherwise _dirReadOk tells a readable disk without a file
            // system (system-specific reason) apart from an unreadable disk or wrong drive/format.
            if (!await ReadForDirectoryAsync(fmt, device, img, Loc.Tr("Dateisystem prüfen")))
            {
                // The non-short-circuit | gives the same result as || here, since both operands
                // are plain booleans.
                var why = apple | atari8 ? Loc.Tr("Die Verzeichnisspuren enthalten keine lesbaren Sektoren – eigenes Format oder Kopierschutz. ") +
                                     Loc.Tr("Ein Verzeichnis gibt es dort nicht. Zum Sichern RAW Kopie bzw. SCP nutzen.")
                    : _system == "amiga"
                        ? Loc.Tr("Keine AmigaDOS-Diskette (NDOS): Auf Spur 0 und 40 gibt es keine AmigaDOS-Sektoren – die Diskette ") +
                          Loc.Tr("nutzt ein eigenes Spurformat (typisch für Spiele mit Kopierschutz). Ein Verzeichnis gibt es dort nicht. ") +
                          Loc.Tr("Zum Sichern: RAW Kopie bzw. SCP/IPF.")
                        : _system == "c64"
                            ? Loc.Tr("Keine CBM-DOS-Diskette: Auf der Directory-Spur gibt es keine lesbaren Sektoren – eigenes Format oder ") +
                              Loc.Tr("Kopierschutz. Zum Sichern den Kopierschutz-Leser (G64) bzw. RAW Kopie nutzen.")
                            : Loc.Tr("Kein TOS-Format: Auf Spur 0 gibt es keine lesbaren Sektoren – eigenes Format oder Kopierschutz. ") +
                              Loc.Tr("Zum Sichern RAW Kopie bzw. SCP nutzen.");
                ShowDirMessage(_cancelRequested
                        ? Loc.Tr("Abgebrochen – Inhalt der Diskette unbekannt.")
                        : _dirReadOk
                            ? why
                            : Loc.Tr("Die Diskette ist nicht lesbar – keine Diskette eingelegt, Laufwerk dreht nicht oder falsches Laufwerk ") +
                              Loc.Tr("bzw. Format gewählt (z. B. Amiga DD/HD, 1541/1571/1581). Ein Verzeichnis kann nicht angezeigt werden."),
                    false);
                return;
            }
            // CheckFileSystem returns null when the image passes, otherwise the message to show.
            var bad = CheckFileSystem(img, fmt);
            if (bad != null) { ShowDirMessage(bad, false); return; }
            if (apple)
            {
                var root = ImageInspector.Inspect(img);
                // If the first read shows subdirectories, the whole disk is read into the same
                // image file, because an empty device string is passed.
                if (root != null && root.Entries.Any(x => x.Type == "Ordner"))
                {
                    ShowDirMessage(Loc.Tr("ProDOS mit Unterverzeichnissen – lese die ganze Diskette …"), true);
                    if (!await ReadForDirectoryAsync(fmt, "", img, Loc.Tr("Verzeichnis lesen (ganze Diskette)")))
                    {
                        ShowDirMessage(_cancelRequested ? Loc.Tr("Abgebrochen – Inhalt der Diskette unbekannt.")
                                                        : Loc.Tr("Das Verzeichnis konnte nicht gelesen werden."), false);
                        return;
                    }
                }
            }
            // Amiga and ST images get a second pass that reads the tracks holding directory
            // entries.
            if (_system == "amiga" || (_system == "atari" && !atari8))
            {
                ShowDirMessage(Loc.TrF($"{fsName} erkannt – lese gezielt die Spuren mit Verzeichniseinträgen …"), true);
                if (!await ReadDirectoryTracksAsync(fmt, img))
                {
                    ShowDirMessage(_cancelRequested ? Loc.Tr("Abgebrochen – Inhalt der Diskette unbekannt.")
                                                    : Loc.Tr("Das Verzeichnis konnte nicht gelesen werden."), false);
                    return;
                }
            }
            ShowContent(img, Loc.Tr("Eingelegte Diskette"));
            // Only a parsed image is kept and registered with SetDisk; keepImg stops the finally
            // block from deleting it.
            if (_lastContent != null) { SetDisk(img, Loc.Tr("Eingelegte Diskette")); keepImg = true; }
            if (_lastContent == null)
            {
                ShowDirMessage(Loc.TrF($"{fsName} erkannt, aber das Verzeichnis ließ sich nicht auswerten."), false);
                return;
            }
            // Amiga and ST take the bad-track count gathered by ReadDirectoryTracksAsync; other
            // systems use the map's bad-track count.
            var badTracks = _system == "amiga" || (_system == "atari" && !atari8)
                ? _dirBadTracks : Map.Count().GetValueOrDefault(TrackState.Bad);
            if (badTracks > 0)
            {
                ContentNote.Text = Loc.Tr("Achtung: Einige Spuren waren fehlerhaft – Einträge können fehlen oder unvollständig sein.");
                ContentNote.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // _copyFormat is reset on every exit path; deleting the unkept temporary image
            // swallows errors so cleanup cannot throw.
            _copyFormat = null;
            if (!keepImg) try { if (File.Exists(img)) File.Delete(img); } catch { }
        }
    }

    /// <summary>
    /// C64 and Atari ST pass through unchanged; any other system, Apple II included, is analysed as
    /// Amiga.
    /// </summary>
    private string AnalysisSystem => _system is "c64" or "atari" ? _system : "amiga";
    private static string SystemName(string s) =>
        s switch { "c64" => "C64 1541", "atari" => Loc.Tr("Atari ST"), _ => "Amiga" };

    private async void AnalyzeTracks_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var sys = AnalysisSystem;
        // A null result ends the handler without showing anything.
        var tracks = await ReadAnalysisAsync(sys, "Spuranalyse");
        if (tracks == null) return;
        // The subtitle shows the elapsed time since _jobStart formatted as m:ss.
        ShowAnalysis(tracks, sys, Loc.Tr("Spuranalyse der eingelegten Diskette"),
            Loc.TrF($"{SystemName(sys)} · Laufwerk {CurrentDrive} · {DateTime.Now - _jobStart:m\\:ss} min · nur gelesen"));
    }

    private void DiskXray_Click(object sender, RoutedEventArgs e)
    {
        // Only one X-ray window exists; its Closed handler clears the field, so the next click
        // creates a new one.
        if (_xrayWin == null)
        {
            _xrayWin = new DiskXrayWindow { Host = this };
            _xrayWin.Closed += (_, _) => _xrayWin = null;
            _xrayWin.ScanRequested += async () =>
            {
                // _busy is checked when a scan is requested, not when the window was created.
                if (_busy) return;
                var tracks = await ReadAnalysisAsync(AnalysisSystem, Loc.Tr("Disketten-Röntgen"));
                if (tracks != null) StatusLine.Text = MapSummary.Text = Loc.Tr("Disketten-Röntgen fertig");
            };
            // If a job is already running when the window opens, it is told at once through
            // BeginJob.
            if (_busy) _xrayWin.BeginJob("");
            _xrayWin.Show();
        }
        // An existing window is restored from minimized and brought to the front instead of
        // opening a second one.
        if (_xrayWin.WindowState == WindowState.Minimized) _xrayWin.WindowState = WindowState.Normal;
        _xrayWin.Activate();
    }

    /// <summary>
    /// Opens the protection database window with null instead of a matched entry id.
    /// </summary>
    private void ProtectionDb_Click(object sender, RoutedEventArgs e) =>
        new ProtectionDbWindow(null) { Owner = this }.Show();
}
