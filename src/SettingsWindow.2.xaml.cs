/*
 * Lets the user edit an AppSettings instance in a dialog. The constructor copies each setting into
 * the controls, and Save_Click checks the inputs, writes them back and closes with DialogResult
 * true. Emulator path boxes drive ShowEmulators, which labels each row with what Emulators.Resolve
 * returns. FillUaeConfigs rebuilds the WinUAE configuration picker from the WinUAE path and a
 * preselected file, and SelectedUaeConfig reads whichever of the list or text box it left visible.
 * Import saves a separately read settings object and reports this through ConfigurationImported
 * without changing the held one.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using RetroFluxer.Services;
using Microsoft.Win32;

namespace RetroFluxer;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Settings object from the caller; only Save_Click writes to it.
    /// </summary>
    private readonly AppSettings _s;

    /// <summary>
    /// Set just before an import closes the dialog, so a caller seeing DialogResult true can tell
    /// an import from a normal save.
    /// </summary>
    internal bool ConfigurationImported { get; private set; }

    public SettingsWindow(AppSettings s)
    {
        InitializeComponent();
        HelpViewer.Register(this, "ref-settings");
        _s = s;
        FolderBox.Text         = s.ImageFolder;
        DownloadFolderBox.Text = s.ImageDownloadFolder;
        SoundCheck.IsChecked   = s.PlaySound;
        LogCheck.IsChecked     = s.SaveLog;
        ConfirmCheck.IsChecked = s.ConfirmDestructive;
        SplashCheck.IsChecked  = s.ShowSplash;
        UpdateCheckBox.IsChecked = s.AutoUpdateCheck;
        ChristmasCheck.IsChecked = s.ChristmasLook;
        // Index 1 when Loc.English is true, else index 0; Save_Click reads the language back from
        // the selected item's Tag.
        LangBox.SelectedIndex  = Loc.English ? 1 : 0;

        // Emulator paths (leer = automatisch suchen)
        WinUaeBox.Text   = s.WinUaePath;
        ViceBox.Text     = s.VicePath;
        HatariBox.Text   = s.HatariPath;
        AltirraBox.Text  = s.AltirraPath;
        AppleWinBox.Text = s.AppleWinPath;
        // Editing a path refreshes only the found labels; the WinUAE configuration list is rebuilt
        // only where FillUaeConfigs is called, such as FindEmulators_Click.
        foreach (var box in new[] { WinUaeBox, ViceBox, HatariBox, AltirraBox, AppleWinBox })
            box.TextChanged += delegate { ShowEmulators(); };
        ShowEmulators();
        // The last-used configuration is preselected only when no configuration was saved yet; a
        // saved path takes precedence.
        FillUaeConfigs(s.WinUaeConfig, s.WinUaeConfig == "");
    }

    // WinUAE-Konfigurationen (.uae nutzen immer ihren eigenen Kickstart – Pflicht für AGA-Bilder).
    private void FillUaeConfigs(string selected, bool preselectLastUsed = false)
    {
        var configs = Emulators.WinUaeConfigs(Emulators.Resolve(Emulators.WinUae, WinUaeBox.Text.Trim()));
        // An existing chosen file that the scan did not find is put first so it stays selectable:
        // selected C:\a.uae with found D:\b.uae gives None, a, b. When the list is shown, a
        // selected path that no longer exists is dropped and selection falls back to None.
        if (selected != "" && File.Exists(selected) && !configs.Contains(selected, StringComparer.OrdinalIgnoreCase))
            configs.Insert(0, selected);
        bool any = configs.Count > 0;
        // The list and the text box are mutually exclusive: with no configuration the text box
        // appears holding the selected path, otherwise it is emptied.
        WinUaeConfigList.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        WinUaeConfigBox.Visibility  = any ? Visibility.Collapsed : Visibility.Visible;
        WinUaeConfigBox.Text        = any ? "" : selected;
        WinUaeConfigList.Items.Clear();
        // This first entry carries an empty Tag, so choosing it makes SelectedUaeConfig return "".
        WinUaeConfigList.Items.Add(new System.Windows.Controls.ComboBoxItem
        {
            Content = Loc.Tr("Keine – WinUAE-Fenster öffnen (Start drücken)"), Tag = ""
        });
        var last = Emulators.WinUaeLastConfigName();
        foreach (var c in configs)
        {
            var disk = Path.GetFileNameWithoutExtension(c);
            // Matching is by file name only, ignoring case, so a same-named file in another folder
            // is marked too.
            bool isLast = last != null && Path.GetFileName(c).Equals(last, StringComparison.OrdinalIgnoreCase);
            WinUaeConfigList.Items.Add(new System.Windows.Controls.ComboBoxItem
            {
                Content = disk + (isLast ? Loc.Tr("  · zuletzt in WinUAE benutzt") : ""),
                Tag = c, ToolTip = c
            });
        }
        // Index 0 is the fallback when nothing matches below. With a selected path only an exact
        // path match counts; the last-used name is used only when selected is empty and
        // preselectLastUsed is true, and val != "" skips the None item.
        WinUaeConfigList.SelectedIndex = 0;
        foreach (System.Windows.Controls.ComboBoxItem item in WinUaeConfigList.Items)
        {
            string val = (string)item.Tag;
            if ((selected != "" && val.Equals(selected, StringComparison.OrdinalIgnoreCase))
                || (selected == "" && preselectLastUsed && last != null && val != ""
                    && Path.GetFileName(val).Equals(last, StringComparison.OrdinalIgnoreCase)))
            { WinUaeConfigList.SelectedItem = item; break; }
        }
        // The count includes a user file inserted at the top.
        WinUaeConfigHint.Text = any
            ? Loc.TrF($"{configs.Count} Konfiguration(en) gefunden. Mit Konfiguration (Kickstart darin) startet die Emulation sofort; „Keine“ öffnet das WinUAE-Fenster, dann Start drücken.")
            : Loc.Tr("Keine WinUAE-Konfiguration gefunden – optional Pfad zu einer .uae-Datei eintragen. Leer = WinUAE-Fenster, Start drücken.");
    }

    /// <summary>
    /// While the list is visible, returns the selected item's Tag, or "" when nothing is selected;
    /// otherwise the trimmed text box content.
    /// </summary>
    private string SelectedUaeConfig =>
        WinUaeConfigList.Visibility == Visibility.Visible
            ? (WinUaeConfigList.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? ""
            : WinUaeConfigBox.Text.Trim();

    // Die fünf Emulator-Zeilen im Einstellungsdialog mit ihrer Anzeige der gefundenen Datei.
    private (Emulators.Emu Emu, System.Windows.Controls.TextBox Box, System.Windows.Controls.TextBlock Found)[] EmuRows =>
    [
        (Emulators.WinUae,  WinUaeBox,   WinUaeFound),
        (Emulators.Vice,    ViceBox,     ViceFound),
        (Emulators.Hatari,  HatariBox,   HatariFound),
        (Emulators.Altirra, AltirraBox,  AltirraFound),
        (Emulators.AppleWin, AppleWinBox, AppleWinFound)
    ];

    // Zeigt je Emulator, welche EXE aktuell benutzt wird (eingetragener oder automatisch gefundener Pfad).
    private void ShowEmulators()
    {
        // A typed path that does not exist is reported without resolving. An empty or existing
        // path goes to Emulators.Resolve, whose empty result means not found; the prefix tells an
        // entered path apart from one resolved while the box was empty.
        foreach (var (emu, box, found) in EmuRows)
        {
            string path = box.Text.Trim();
            if (path.Length > 0 && !File.Exists(path)) { found.Text = Loc.Tr("⚠ Datei gibt es nicht."); continue; }
            string resolved = Emulators.Resolve(emu, path);
            found.Text = resolved == "" ? Loc.Tr("Nicht gefunden – Pfad zur EXE eintragen.")
                                        : (path.Length > 0 ? "Verwendet: " : "Gefunden: ") + resolved;
        }
    }

    private void FindEmulators_Click(object sender, RoutedEventArgs e)
    {
        // The cache is cleared first so the following lookups do not reuse earlier results;
        // finally resets the wait cursor even if a lookup throws.
        Emulators.ClearCache();
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            ShowEmulators();
            // Passing the current selection keeps the user's choice while the list is rebuilt from
            // the possibly changed WinUAE path.
            FillUaeConfigs(SelectedUaeConfig);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    private void BrowseEmu_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must equal an emulator Id; First throws if no row matches.
        var (emu, box, _) = EmuRows.First(r => r.Emu.Id == (string)((FrameworkElement)sender).Tag);
        // The first filter entry lists the emulator's executable names joined by semicolons, the
        // second accepts any .exe.
        var dlg = new OpenFileDialog { Title = emu.Name + " wählen", Filter = Loc.TrF($"{emu.Name}|{string.Join(";", emu.Exes)}|Programme (*.exe)|*.exe") };
        if (dlg.ShowDialog(this) == true) box.Text = dlg.FileName;
    }

    private void BrowseUaeConfig_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title  = Loc.Tr("WinUAE-Konfiguration wählen"),
            Filter = Loc.Tr("WinUAE-Konfiguration (*.uae)|*.uae|Alle Dateien (*.*)|*.*"),
        };
        // The picked file becomes the selection and, if the scan did not find it, is inserted at
        // the top of the list.
        if (dlg.ShowDialog(this) == true) FillUaeConfigs(dlg.FileName);
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = Loc.Tr("Standardordner wählen") };
        // The dialog starts in the current folder only when that folder exists.
        if (Directory.Exists(FolderBox.Text)) dlg.InitialDirectory = FolderBox.Text;
        if (dlg.ShowDialog(this) == true) FolderBox.Text = dlg.FolderName;
    }

    private void BrowseDownloadFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = Loc.Tr("Downloadordner wählen") };
        if (Directory.Exists(DownloadFolderBox.Text)) dlg.InitialDirectory = DownloadFolderBox.Text;
        if (dlg.ShowDialog(this) == true)
            DownloadFolderBox.Text = dlg.FolderName;
    }

    private string ConfigurationFilter => Loc.Tr("RetroFluxer-Konfiguration (*.json)|*.json");

    private void ExportConfiguration_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = Loc.Tr("Konfiguration exportieren"),
            Filter = ConfigurationFilter,
            FileName = "RetroFluxer-Konfiguration.json"
        };
        if (dlg.ShowDialog(this) != true) return;
        // A failed export is shown as a warning and leaves the dialog open.
        try { _s.ExportConfiguration(dlg.FileName); }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.TrF($"Konfiguration konnte nicht gespeichert werden: {Loc.TrText(ex.Message)}"),
                Loc.Tr("Einstellungen"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ImportConfiguration_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Title = Loc.Tr("Konfiguration importieren"), Filter = ConfigurationFilter };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The file is read before asking, so an unreadable file is reported without a
            // question.
            var imported = AppSettings.ReadConfiguration(dlg.FileName);
            var answer = MessageBox.Show(this,
                Loc.Tr("Die importierte Konfiguration ersetzt die aktuellen Einstellungen. RetroFluxer wird geschlossen. Jetzt importieren?"),
                Loc.Tr("Konfiguration importieren"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            // A failed save becomes an exception so it reaches the same warning as a read error.
            // The flag is set before DialogResult because setting DialogResult closes the dialog.
            if (!imported.Save()) throw new IOException(imported.SaveError);
            ConfigurationImported = true;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.TrF($"Konfiguration konnte nicht geladen werden: {Loc.TrText(ex.Message)}"),
                Loc.Tr("Einstellungen"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Direktaktion aus dem Einstellungsdialog: sofort prüfen/laden, ohne bis zum Programmstart zu warten.
    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the owner is a MainWindow.
        if (Owner is not MainWindow main) return;
        // Disabling the button keeps a second check from starting while one runs; finally enables
        // it again even after an exception.
        UpdateNowBtn.IsEnabled = false;
        try { await main.ManualUpdateCheckAsync(this); }
        finally { UpdateNowBtn.IsEnabled = true; }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string downloadFolder = DownloadFolderBox.Text.Trim();
        // The download folder is checked before any setting is written, so a missing folder aborts
        // with _s unchanged; an empty entry is allowed.
        if (downloadFolder.Length > 0
            && !Directory.Exists(downloadFolder))
        {
            MessageBox.Show(this,
                Loc.Tr("Wähle einen vorhandenen Downloadordner."),
                Loc.Tr("Einstellungen"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _s.ImageFolder      = FolderBox.Text.Trim();
        _s.PlaySound        = SoundCheck.IsChecked == true;
        _s.SaveLog          = LogCheck.IsChecked == true;
        _s.ConfirmDestructive = ConfirmCheck.IsChecked == true;
        _s.ShowSplash       = SplashCheck.IsChecked == true;
        _s.AutoUpdateCheck  = UpdateCheckBox.IsChecked == true;
        _s.ChristmasLook    = ChristmasCheck.IsChecked == true;
        // Falls back to "de" when nothing is selected or the Tag is not a string; SetLanguage
        // applies it at once.
        _s.Language = (LangBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string ?? "de";
        Loc.SetLanguage(_s.Language);
        // Emulator-Pfad prüfen und speichern (leer = automatisch suchen)
        foreach (var r in EmuRows)
        {
            string p = r.Box.Text.Trim();
            // An entered EXE that does not exist stops the save at the first such emulator.
            if (p.Length > 0 && !File.Exists(p))
            { MessageBox.Show(this, Loc.TrF($"Die angegebene EXE für {r.Emu.Name} gibt es nicht."), "Einstellungen",
                MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        }
        _s.WinUaePath   = WinUaeBox.Text.Trim();
        _s.VicePath     = ViceBox.Text.Trim();
        _s.HatariPath   = HatariBox.Text.Trim();
        _s.AltirraPath  = AltirraBox.Text.Trim();
        _s.AppleWinPath = AppleWinBox.Text.Trim();
        _s.WinUaeConfig = SelectedUaeConfig;
        // A relative entry is stored as an absolute path resolved against the current directory;
        // empty stays empty.
        _s.ImageDownloadFolder = downloadFolder.Length == 0 ? "" : Path.GetFullPath(downloadFolder);
        // Setting DialogResult closes the dialog and makes ShowDialog return true to the caller.
        DialogResult        = true;
    }
}
