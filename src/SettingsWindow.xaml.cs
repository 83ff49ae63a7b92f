/*
 * Settings dialog that copies an AppSettings object into its controls on construction and writes
 * edits back only in Save_Click, which then closes it with DialogResult true. Each emulator path
 * box re-runs ShowEmulators on every text change, so the status line under it always reflects the
 * current text. The WinUAE configuration picker is rebuilt by FillUaeConfigs from the resolved
 * WinUAE location, and SelectedUaeConfig reads whichever of its two controls is visible. Import
 * saves the imported settings, sets ConfigurationImported and closes the dialog. Export and the
 * manual update check work directly on the settings object.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The settings object passed in by the caller. Assignments in Save_Click and UpdateNow_Click
    /// change that same object.
    /// </summary>
    readonly AppSettings _s;

    public SettingsWindow(AppSettings s)
    {
        InitializeComponent();
        Services.HelpViewer.Register(this, "ref-settings");
        _s = s;
        FolderBox.Text = s.ImageFolder;
        DownloadFolderBox.Text = s.ImageDownloadFolder;
        // The download panel is shown only when scene mode is unlocked. Save_Click validates the
        // download folder only while this panel is visible.
        DownloadPanel.Visibility = s.SceneModeUnlocked ? Visibility.Visible : Visibility.Collapsed;
        SoundCheck.IsChecked = s.PlaySound;
        LogCheck.IsChecked = s.SaveLog;
        ConfirmCheck.IsChecked = s.ConfirmDestructive;
        SplashCheck.IsChecked = s.ShowSplash;
        UpdateCheckBox.IsChecked = s.AutoUpdateCheck;
        InstallUpdatesBox.IsChecked = s.InstallUpdates;
        ChristmasCheck.IsChecked = s.ChristmasLook;
        // Index 1 when Loc.English is set, otherwise 0. Save_Click later reads the selected item's
        // Tag rather than this index.
        LangBox.SelectedIndex = Loc.English ? 1 : 0;
        WinUaeBox.Text = s.WinUaePath;
        ViceBox.Text = s.VicePath;
        HatariBox.Text = s.HatariPath;
        AltirraBox.Text = s.AltirraPath;
        AppleWinBox.Text = s.AppleWinPath;
        // The handlers are attached after the boxes are filled, so filling them does not trigger
        // refreshes; the single ShowEmulators call below does the first one.
        foreach (var t in new[] { WinUaeBox, ViceBox, HatariBox, AltirraBox, AppleWinBox })
            t.TextChanged += (_, _) => ShowEmulators();
        ShowEmulators();
        // With no stored configuration (empty string), the one WinUAE used last is preselected;
        // otherwise the stored path is selected.
        FillUaeConfigs(s.WinUaeConfig, s.WinUaeConfig == "");
    }

    /// <summary>True, sobald eine Konfiguration importiert und gespeichert wurde.</summary>
    internal bool ConfigurationImported { get; private set; }

    // ---- WinUAE-Konfigurationen: alle .uae im WinUAE-Ordner, auswählbar -------------------------

    void FillUaeConfigs(string selected, bool preselectLastUsed = false)
    {
        // Collects the .uae files for the WinUAE executable that Resolve returns for the typed
        // path, or for an empty path.
        var list = Emulators.WinUaeConfigs(Emulators.Resolve(Emulators.WinUae, WinUaeBox.Text.Trim()));
        // A chosen file outside that list, for example one browsed from another folder, is put
        // first so it stays selectable. It is not added again if it is already listed
        // (case-insensitive).
        if (selected != "" && File.Exists(selected) && !list.Contains(selected, StringComparer.OrdinalIgnoreCase))
            list.Insert(0, selected);
        bool any = list.Count > 0;
        // If any configuration exists, the combo box is shown and the text box is hidden and
        // cleared. Otherwise the text box shows the selected path for manual entry.
        WinUaeConfigList.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        WinUaeConfigBox.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
        WinUaeConfigBox.Text = any ? "" : selected;

        WinUaeConfigList.Items.Clear();
        // The first entry has an empty Tag and stands for "no configuration". SelectedUaeConfig
        // returns "" for it.
        WinUaeConfigList.Items.Add(new ComboBoxItem { Content = Loc.Tr("Keine – WinUAE-Fenster öffnen (Start drücken)"), Tag = "" });
        var lastUsed = Emulators.WinUaeLastConfigName();
        foreach (var f in list)
        {
            var name = Path.GetFileNameWithoutExtension(f);
            bool isLast = lastUsed != null && Path.GetFileName(f).Equals(lastUsed, StringComparison.OrdinalIgnoreCase);
            WinUaeConfigList.Items.Add(new ComboBoxItem
            {
                Content = name + (isLast ? Loc.Tr("  · zuletzt in WinUAE benutzt") : ""),
                Tag = f,
                ToolTip = f
            });
        }
        // Defaults to the "Keine" entry. The loop then picks an exact path match for selected, or,
        // when selected is empty and preselectLastUsed is set, the first file whose name equals
        // WinUAE's last-used name. The p != "" test keeps the "Keine" entry out of that second
        // case.
        WinUaeConfigList.SelectedIndex = 0;
        foreach (ComboBoxItem item in WinUaeConfigList.Items)
        {
            string p = (string)item.Tag;
            if (selected != "" && p.Equals(selected, StringComparison.OrdinalIgnoreCase)
                || (selected == "" && preselectLastUsed && lastUsed != null && p != ""
                    && Path.GetFileName(p).Equals(lastUsed, StringComparison.OrdinalIgnoreCase)))
            { WinUaeConfigList.SelectedItem = item; break; }
        }
        WinUaeConfigHint.Text = any
            ? Loc.TrF($"{list.Count} Konfiguration(en) gefunden. Mit Konfiguration (Kickstart darin) startet die Emulation sofort; „Keine“ öffnet das WinUAE-Fenster, dann Start drücken.")
            : Loc.Tr("Keine WinUAE-Konfiguration gefunden – optional Pfad zu einer .uae-Datei eintragen. Leer = WinUAE-Fenster, Start drücken.");
    }

    /// <summary>
    /// Gives "" when nothing is selected or the Tag is not a string.
    /// </summary>
    string SelectedUaeConfig => WinUaeConfigList.Visibility == Visibility.Visible
        ? (WinUaeConfigList.SelectedItem as ComboBoxItem)?.Tag as string ?? ""
        : WinUaeConfigBox.Text.Trim();

    // ---- Emulator-Zeilen (alle erkannt, jeder optional überschreibbar) ---------------------------

    (Emulators.Emu Emu, TextBox Box, TextBlock Found)[] EmuRows => new[]
    {
        (Emulators.WinUae, WinUaeBox, WinUaeFound), (Emulators.Vice, ViceBox, ViceFound),
        (Emulators.Hatari, HatariBox, HatariFound), (Emulators.Altirra, AltirraBox, AltirraFound),
        (Emulators.AppleWin, AppleWinBox, AppleWinFound),
    };

    void ShowEmulators()
    {
        foreach (var (emu, box, note) in EmuRows)
        {
            string p = box.Text.Trim();
            // A typed path that does not exist only shows a warning, and Resolve is skipped for
            // that row.
            if (p.Length > 0 && !File.Exists(p)) { note.Text = Loc.Tr("⚠ Datei gibt es nicht."); continue; }
            string found = Emulators.Resolve(emu, p);
            // An empty box lets Resolve search on its own and the note says "Gefunden:". A typed
            // path that resolves says "Verwendet:" instead.
            note.Text = found == "" ? Loc.Tr("Nicht gefunden – Pfad zur EXE eintragen.")
                : (p.Length > 0 ? Loc.Tr("Verwendet:") : Loc.Tr("Gefunden:")) + " " + found;
        }
    }

    void FindEmulators_Click(object sender, RoutedEventArgs e)
    {
        // Called before the refresh below. The wait cursor is reset in finally, even if detection
        // throws.
        Emulators.ClearCache();
        Mouse.OverrideCursor = Cursors.Wait;
        // Rebuilds the configuration list, keeping the current selection.
        try { ShowEmulators(); FillUaeConfigs(SelectedUaeConfig); }
        finally { Mouse.OverrideCursor = null; }
    }

    void BrowseEmu_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must equal an emulator Id. First throws if no row matches.
        var row = EmuRows.First(r => r.Emu.Id == (string)((Button)sender).Tag);
        var dlg = new OpenFileDialog
        {
            Title = row.Emu.Name + " wählen",
            Filter = Loc.TrF($"{row.Emu.Name}|{string.Join(";", row.Emu.Exes)}|Programme (*.exe)|*.exe")
        };
        if (dlg.ShowDialog(this) == true)
            row.Box.Text = dlg.FileName;
    }

    void BrowseUaeConfig_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.Tr("WinUAE-Konfiguration wählen"),
            Filter = Loc.Tr("WinUAE-Konfiguration (*.uae)|*.uae|Alle Dateien (*.*)|*.*")
        };
        if (dlg.ShowDialog(this) == true)
            FillUaeConfigs(dlg.FileName);
    }

    void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = Loc.Tr("Standardordner wählen") };
        // The dialog starts in the current folder only if that folder exists.
        if (Directory.Exists(FolderBox.Text)) dlg.InitialDirectory = FolderBox.Text;
        if (dlg.ShowDialog(this) == true) FolderBox.Text = dlg.FolderName;
    }

    void BrowseDownloadFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = Loc.Tr("Downloadordner wählen") };
        if (Directory.Exists(DownloadFolderBox.Text)) dlg.InitialDirectory = DownloadFolderBox.Text;
        if (dlg.ShowDialog(this) == true) DownloadFolderBox.Text = dlg.FolderName;
    }

    string ConfigurationFilter => Loc.Tr("RetroFluxer-Konfiguration (*.json)|*.json");

    void ExportConfiguration_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title = Loc.Tr("Konfiguration exportieren"),
            Filter = ConfigurationFilter,
            FileName = "RetroFluxer-Konfiguration.json"
        };
        if (dlg.ShowDialog(this) != true) return;
        // Exports the settings object as it stands, so edits not yet saved in this window are not
        // included.
        try { _s.ExportConfiguration(dlg.FileName); }
        catch (Exception ex) { MessageBox.Show(this, Loc.TrF($"Konfiguration konnte nicht gespeichert werden: {Loc.TrText(ex.Message)}"), Loc.Tr("Einstellungen"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    void ImportConfiguration_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.Tr("Konfiguration importieren"),
            Filter = ConfigurationFilter
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The file is read before the question is shown, so an unreadable file fails without
            // prompting.
            var imported = AppSettings.ReadConfiguration(dlg.FileName);
            var answer = MessageBox.Show(this, Loc.Tr("Die importierte Konfiguration ersetzt die aktuellen Einstellungen. RetroFluxer wird geschlossen. Jetzt importieren?"), Loc.Tr("Konfiguration importieren"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            // A failed save becomes an IOException carrying SaveError. The catch below reports it
            // and the window stays open.
            if (!imported.Save()) throw new IOException(imported.SaveError);
            ConfigurationImported = true;
            // Closes the dialog with true. ConfigurationImported tells the caller this came from
            // an import, not from Save.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.TrF($"Konfiguration konnte nicht geladen werden: {Loc.TrText(ex.Message)}"), Loc.Tr("Einstellungen"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the window's owner is the MainWindow.
        if (Owner is not MainWindow main) return;
        UpdateNowBtn.IsEnabled = false;
        // Example: stored false, box checked, so shown is true during the check. If the update
        // dialog leaves it true, it is put back to false afterwards. If the dialog sets it false,
        // the box is unchecked and that value is kept.
        bool saved = _s.InstallUpdates, shown = InstallUpdatesBox.IsChecked == true;
        _s.InstallUpdates = shown;                       // die aktuelle Auswahl dieses Fensters gilt sofort
        // The button stays disabled while the check runs, which prevents starting it twice.
        try { await main.ManualUpdateCheckAsync(this); }
        finally
        {
            UpdateNowBtn.IsEnabled = true;
            // Eine im Update-Dialog geänderte Auswahl übernehmen, sonst den vorherigen Wert wiederherstellen.
            if (_s.InstallUpdates != shown) InstallUpdatesBox.IsChecked = _s.InstallUpdates;
            else _s.InstallUpdates = saved;
        }
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        string dlFolder = DownloadFolderBox.Text.Trim();
        // An empty download folder is allowed and is stored as "".
        if (DownloadPanel.Visibility == Visibility.Visible && dlFolder.Length > 0 && !Directory.Exists(dlFolder))
        {
            MessageBox.Show(this, Loc.Tr("Wähle einen vorhandenen Downloadordner."), Loc.Tr("Einstellungen"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _s.ImageFolder = FolderBox.Text.Trim();
        _s.PlaySound = SoundCheck.IsChecked == true;
        _s.SaveLog = LogCheck.IsChecked == true;
        _s.ConfirmDestructive = ConfirmCheck.IsChecked == true;
        _s.ShowSplash = SplashCheck.IsChecked == true;
        _s.AutoUpdateCheck = UpdateCheckBox.IsChecked == true;
        _s.InstallUpdates = InstallUpdatesBox.IsChecked == true;
        _s.ChristmasLook = ChristmasCheck.IsChecked == true;
        // Falls back to "de" when no item is selected or its Tag is not a string. The new language
        // takes effect immediately through Loc.SetLanguage.
        _s.Language = (LangBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "de";
        Loc.SetLanguage(_s.Language);
        // Any typed EXE path must exist. A missing one shows a warning and returns, and the window
        // stays open.
        foreach (var (emu, box, _) in EmuRows)
        {
            string p = box.Text.Trim();
            if (p.Length > 0 && !File.Exists(p))
            { MessageBox.Show(this, Loc.TrF($"Die angegebene EXE für {emu.Name} gibt es nicht."), "Einstellungen", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        }
        _s.WinUaePath = WinUaeBox.Text.Trim();
        _s.VicePath = ViceBox.Text.Trim();
        _s.HatariPath = HatariBox.Text.Trim();
        _s.AltirraPath = AltirraBox.Text.Trim();
        _s.AppleWinPath = AppleWinBox.Text.Trim();
        _s.WinUaeConfig = SelectedUaeConfig;
        // Stores an absolute path, so a relative entry is resolved against the current directory.
        _s.ImageDownloadFolder = dlFolder.Length == 0 ? "" : Path.GetFullPath(dlFolder);
        DialogResult = true;
    }
}
