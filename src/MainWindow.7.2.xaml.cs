/*
 * Partial main-window code that checks an IPF image by decoding its AmigaDOS sectors, shows a
 * modal report after a RAW copy, and turns UI controls into the read and write parameters actually
 * used. In Expert mode, values typed into text boxes, combo boxes and check boxes override the
 * profile; in Basic mode the profile values and fixed defaults apply. Most event handlers do
 * nothing until `_ready` is set, then call `UpdateAll` to refresh the view. Settings in `_s`
 * persist theme and mode, and `_format` and `_system` hold the current format selection that the
 * format list and preset radio buttons write to.
 */
using System;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow : Window, IDriveHost
{
    /// <summary>Zählt die im IPF-Abbild dekodierbaren AmigaDOS-Sektoren (Zylinder 0–79, beide Seiten).</summary>
    (int, string) IpfSectorCheck(string ipf)
    {
        try
        {
            var tracks = TrackImage.Load(ipf, null, 79);
            var amigados = MfmDisk.Get("amiga.amigados");
            int found = 0;
            // Empty tracks are skipped, and so are cylinders 80 and above, so only cylinders 0–79
            // on both heads count toward the result.
            foreach (var t in tracks.Where(t => !t.Empty && t.Cyl < 80))
            {
                // The same 7.2e7 rate is used for the ticks, the index positions and `SampleFreq`,
                // so the decoder's timing matches the generated flux. The track is repeated twice.
                var flux = t.RepeatedTicks(2, 7.2e7);
                // The index list marks the start and one full revolution in ticks. For example, a
                // `RevSeconds` of 0.2 gives 0.2 × 7.2e7 = 14,400,000.
                var ft = new FluxTrack { Flux = flux, Index = new() { 0, (long)(t.RevSeconds * 7.2e7) }, SampleFreq = 7.2e7 };
                found += MfmDisk.DecodeTrack(ft, amigados, t.Cyl, t.Head, null).Count;
            }
            // The total is the product of the format's cylinders, heads and sectors; 80 × 2 × 11,
            // for instance, would read "of 1760". A code of 0 means the check ran, and any
            // exception becomes code 1 with its message.
            return (0, $"Found {found} sectors of {amigados.Cyls * amigados.Heads * amigados.Secs}");
        }
        catch (Exception ex) { return (1, ex.Message); }
    }

    /// <summary>Zeigt das Ergebnis einer RAW-Kopie: erkannte Spurformate, Kopierschutz und die erzeugten Abbilder zum Speichern.</summary>
    void ShowCopyReport(IpfAnalysis an, bool usedIpf, int copies, string scp, string ipf)
    {
        var muted = (Brush)FindResource("MutedInk");
        // The dialog is owned by the main window, sized to its content in height only, and titled
        // differently when special tracks were found.
        var win = new Window { Title = an.Special.Count > 0 ? Loc.Tr("RAW Kopie – Kopierschutz erkannt und übertragen") : Loc.Tr("RAW Kopie – Ergebnis"), Owner = this, Width = 600, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Background = (Brush)FindResource("Bg"), Icon = Icon };
        var panel = new StackPanel { Margin = new Thickness(18) };
        TextBlock Txt(string t, double size, FontWeight? w = null, Brush? fg = null) => new() { Text = t, FontSize = size, FontWeight = w ?? FontWeights.Normal, Foreground = fg ?? Brushes.Black, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
        panel.Children.Add(Txt(Loc.TrF($"Kopie fertig – {copies} Diskette(n) geschrieben und geprüft."), 15, FontWeights.SemiBold));
        // Callout bleibt Callout (Lila statt Rot/Gelb)
        if (an.Special.Count > 0 || an.UnknownTracks > 0)
        {
            // The callout appears only if special-format tracks or unknown tracks exist. Special
            // tracks take precedence for the headline.
            var headline = an.Special.Count > 0 ? Loc.Tr("Kopierschutz / Sonderspuren erkannt") : Loc.Tr("Spuren mit unbekanntem Format");
            // There are three wordings. The first covers special tracks written from the IPF. The
            // second covers special tracks where unknown tracks forced a bit-exact SCP copy. The
            // third covers unknown tracks only.
            var body = an.Special.Count > 0 && usedIpf
                ? Loc.TrF($"disk-analyse hat Spuren im Format {string.Join(", ", an.Special)} gefunden – typisch für Kopierschutz oder ")
                  + Loc.Tr("einen eigenen Lader")
                  + (an.Game != null ? Loc.TrF($" (Datenbank: „{an.Game}“)") : "")
                  + Loc.Tr(". Sie wurden nach ihrem bekannten Aufbau aus dem IPF auf die Zieldiskette übertragen.")
                : an.Special.Count > 0
                    ? Loc.TrF($"disk-analyse hat Spuren im Format {string.Join(", ", an.Special)} gefunden – typisch für Kopierschutz. ")
                      + Loc.TrF($"Weil außerdem {an.UnknownTracks} Spur(en) unbekannt sind, wurde die Diskette bitgenau aus dem SCP kopiert – ")
                      + Loc.Tr("alle Spuren, auch der Kopierschutz, sind auf der Zieldiskette.")
                    : Loc.TrF($"{an.UnknownTracks} Spur(en) haben ein Format, das disk-analyse nicht kennt – vermutlich Kopierschutz oder ein ")
                      + Loc.Tr("eigener Lader. Die Diskette wurde deshalb bitgenau aus dem SCP kopiert; auch diese Spuren sind auf der Zieldiskette.");
            var call = new Border { Background = Theme.Brush("PurpleBg"), BorderBrush = Theme.Brush("PurpleLine"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 6, 0, 8) };
            var cs = new StackPanel();
            cs.Children.Add(Txt("✓ " + headline, 13, FontWeights.SemiBold, Theme.Brush("PurpleHead")));
            cs.Children.Add(Txt(body, 12, null, Theme.Brush("PurpleInk")));
            call.Child = cs;
            panel.Children.Add(call);
        }

        var grid = new Grid { Margin = new Thickness(0, 4, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Each call appends one row at index `RowDefinitions.Count`: a muted key in the 150-pixel
        // column and the value in the remaining column.
        void Row(string k, string v)
        {
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition());
            var lk = Txt(k, 12, null, muted); Grid.SetRow(lk, r); grid.Children.Add(lk);
            var lv = Txt(v, 12); Grid.SetRow(lv, r); Grid.SetColumn(lv, 1); grid.Children.Add(lv);
        }
        // The source line distinguishes three cases. An IPF written with all tracks recognised
        // reports as complete. An IPF written without full recognition reports as based on a
        // database entry. Otherwise the SCP was used.
        Row(Loc.Tr("Geschrieben aus"), usedIpf
            ? (an.Complete ? Loc.Tr("IPF – alle Spuren von disk-analyse erkannt") : Loc.Tr("IPF – passender Datenbank-Eintrag"))
            : Loc.Tr("SCP – bitgenauer Flux (nicht alle Spuren erkannt)"));
        Row("Datenbank-Eintrag", an.Game != null ? Loc.TrF($"„{an.Game}“ (disk-analyse-Datenbank)") : Loc.Tr("– (Automatik „probe_amiga“)"));
        Row("Spurformate", an.Formats.Count == 0 ? "–" : string.Join(" · ", an.Formats.Select(f => Loc.TrF($"{f.Key}: {f.Value} Spuren"))));
        Row(Loc.Tr("Leere Spuren (0–79)"), an.EmptyTracks == 0 ? "keine" : Loc.TrF($"{an.EmptyTracks} – nachweislich unformatiert"));
        Row(Loc.Tr("Unbekannte Spuren"), an.UnknownTracks == 0 ? "keine"
            : usedIpf ? Loc.TrF($"{an.UnknownTracks} – nicht erkannt, auf der Kopie leer (laut Datenbank meist unbenutzt; das SCP enthält sie)")
                      : Loc.TrF($"{an.UnknownTracks} – im IPF wären sie leer, deshalb SCP"));
        Row(Loc.Tr("Fehlende Sektoren"), an.MissingSectors.Count == 0 ? "keine" : string.Join("; ", an.MissingSectors));
        Row("disk-analyse", an.Ok ? Loc.Tr("IPF erzeugt") : Loc.TrF($"kein IPF (Exitcode {an.Code})"));
        panel.Children.Add(grid);
        panel.Children.Add(Txt(Loc.Tr("Spuren im Detail (disk-analyse)"), 12, FontWeights.SemiBold, muted));
        // Each range label is left-aligned and padded to 14 characters so the descriptions line up
        // in the Consolas text box.
        panel.Children.Add(new TextBox { Text = string.Join("\n", an.Ranges.Select(r => $"{r.Item1,-14} {Loc.TrText(r.Item2)}")),
            IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12, Height = 130, VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Visible, Background = Theme.Brush("Soft2"), BorderThickness = new Thickness(0), Padding = new Thickness(8, 6, 8, 6) });
        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // OK is both the default and the cancel button, so Enter and Escape both close the dialog.
        var ok = new Button { Content = "OK", Style = (Style)FindResource("Primary"), MinWidth = 100, IsDefault = true, IsCancel = true };
        ok.Click += (_, _) => win.Close();
        DockPanel.SetDock(ok, Dock.Right);
        actions.Children.Add(ok);
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        // The button is disabled when `src` is null, so the click handler's `src!` only runs with
        // a path. The file is copied with overwrite allowed, and success or failure is reported
        // next to the button.
        void Save(string title, string? src, string filter)
        {
            var b = new Button { Content = title, MinWidth = 0, IsEnabled = src != null };
            b.Click += (_, _) =>
            {
                var dlg = new SaveFileDialog { Title = title, Filter = filter, FileName = Path.GetFileName(src) ?? "" };
                if (dlg.ShowDialog(win) == true) { try { File.Copy(src!, dlg.FileName, true); Show(b, Loc.TrF($"gespeichert unter {dlg.FileName}")); } catch (Exception ex) { Show(b, Loc.TrF($"Speichern fehlgeschlagen: {ex.Message}")); } }
            };
            left.Children.Add(b);
        }
        // The IPF is offered for saving only when disk-analyse succeeded (`an.Ok`).
        Save(Loc.Tr("IPF speichern …"), an.Ok ? ipf : null, Loc.Tr("IPF-Abbild (*.ipf)|*.ipf"));
        Save(Loc.Tr("SCP speichern …"), scp, Loc.Tr("SCP-Flux-Abbild (*.scp)|*.scp"));
        actions.Children.Add(left); panel.Children.Add(actions);
        win.Content = panel; win.ShowDialog();
    }

    /// <summary>
    /// Expert mode requires the toggle to be checked and no copy format to be active (`_copyFormat
    /// == null`). Otherwise Basic behaviour applies even with the toggle on.
    /// </summary>
    bool Expert => ModeToggle.IsChecked == true && _copyFormat == null;

    void ThemeToggle_Changed(object sender, RoutedEventArgs e)
    {
        var dark = ThemeToggle.IsChecked == true;
        // The handler returns when neither the applied theme nor the stored setting would change,
        // so only real changes are applied, redrawn and saved.
        if (dark == Theme.Dark && _s.DarkMode == dark) return; // festgelegtes „Hell“ bestätigt sich selbst – nur wirkliche Änderungen werden gemerkt
        _s.DarkMode = dark;
        Theme.Apply(dark);
        BuildLegend();
        Map.InvalidateVisual();
        _s.Save();
    }

    void ModeToggle_Changed(object sender, RoutedEventArgs e)
    {
        // The stored value is `Expert`, not the raw toggle state, so it is saved as false while a
        // copy format is active. The setting is stored even before `_ready`, but nothing is
        // rebuilt then.
        _s.ExpertMode = Expert;
        if (!_ready) return;
        ApplyDiskdefs();
        UpdateAll();
        StatusLine.Text = Expert
            ? Loc.Tr("Expert-Modus: alle Parameter sind sichtbar und werden verwendet.")
            : Loc.Tr("Basic-Modus: nur die üblichen Optionen – für alle weiteren Parameter gelten die Vorgaben.");
    }

    static string TagOf(ComboBox box, string fallback) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? fallback;

    /// <summary>
    /// Trimmed text is parsed and clamped into range, and unparsable or empty text gives null so
    /// callers fall back to the profile. For example, "60" with a maximum of 42 becomes 42.
    /// </summary>
    static int? IntOf(TextBox b, int min, int max)
        => int.TryParse(b.Text.Trim(), out var v) ? Math.Clamp(v, min, max) : null;

    /// <summary>Leseparameter des Profils, im Expert-Modus durch die Eingaben der Oberfläche ersetzt.</summary>
    CopyProtection EffRead(CopyProtection p)
    {
        if (!Expert) return p;
        int start = IntOf(FluxStartBox, 1, 42) ?? p.StartTrack;
        int end = IntOf(FluxEndBox, 1, 42) ?? p.EndTrack;
        // A reversed range is swapped, so start 40 and end 10 become 10 to 40.
        if (end < start) (start, end) = (end, start);
        // Only the tags "on" and "off" override half-tracks; any other tag, or no selection, keeps
        // the profile's value.
        bool half = TagOf(FluxHalfBox, "") switch
        {
            "on" => true,
            "off" => false,
            _ => p.HalfTracks,
        };
        // `with` produces a copy, so setting `Revs` and `ReadRetries` on `r` leaves the profile
        // `p` unchanged. Revolutions are clamped to 2–20 and retries to 0–50.
        var r = p with { StartTrack = start, EndTrack = end, HalfTracks = half };
        r.Revs = IntOf(FluxRevsBox, 2, 20) ?? p.Revs;
        r.ReadRetries = IntOf(FluxReadRetriesBox, 0, 50) ?? p.ReadRetries;
        return r;
    }

    /// <summary>Schreibparameter des Profils, im Expert-Modus durch die Eingaben der Oberfläche ersetzt.</summary>
    CopyProtection EffWrite(CopyProtection p)
    {
        if (!Expert) return p;
        // An empty `with` copies the profile so the write-retry override (1–50) does not alter
        // `p`.
        var r = p with { };
        r.WriteRetries = IntOf(FluxWriteRetriesBox, 1, 50) ?? p.WriteRetries;
        return r;
    }

    /// <summary>
    /// In Basic mode, verify, erase-first and high-frequency erase are all on. In Expert mode each
    /// follows its check box.
    /// </summary>
    bool FluxVerify => !Expert || FluxVerifyCheck.IsChecked == true;
    bool FluxEraseFirst => !Expert || FluxEraseFirstCheck.IsChecked == true;
    /// <summary>
    /// High-frequency erase requires erase-first in both modes: in Basic mode it is always on, and
    /// in Expert mode it needs both boxes checked.
    /// </summary>
    bool FluxHfreq => FluxEraseFirst && (!Expert || FluxHfreqCheck.IsChecked == true);
    bool WriteEraseFirst => !Expert || EraseFirstCheck.IsChecked == true;
    bool WriteHfreq => WriteEraseFirst && (!Expert || WriteHfreqCheck.IsChecked == true);
    /// <summary>
    /// Per-track erase and per-track high-frequency exist only in Expert mode, and per-track erase
    /// additionally only in the "write" tab.
    /// </summary>
    bool PerTrackErase => Expert && Mode == "write" && PreEraseCheck.IsChecked == true;
    bool PerTrackHfreq => Expert && WriteHfreqCheck.IsChecked == true;

    /// <summary>
    /// The preview suffix stays empty in the "erase" tab or when erase-first is off.
    /// </summary>
    string WholeErasePreview => WriteEraseFirst && Mode != "erase"
        ? (WriteHfreq ? Loc.Tr(" · vorher ganze Diskette löschen (Hochfrequenz)") : Loc.Tr(" · vorher ganze Diskette löschen"))
        : "";

    void BrowseDiskdefs_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = Loc.Tr("Diskdefs-Datei wählen"),
            Filter = Loc.Tr("Disk-Definitionen (*.cfg)|*.cfg|Alle Dateien (*.*)|*.*"),
        };
        // The chosen path is only placed in `DiskdefsBox`; a cancelled dialog leaves the box
        // unchanged.
        if (dlg.ShowDialog(this) == true) DiskdefsBox.Text = dlg.FileName;
    }

    void Drive_Checked(object sender, RoutedEventArgs e)
    {
        if (_ready) UpdateAll();
    }

    void DriveTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) UpdateAll();
    }

    void PortBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // `_fillingPorts` suppresses reactions while the port list is being refilled. The device
        // refresh runs without being awaited.
        if (!_ready || _fillingPorts) return;
        UpdateAll();
        _ = RefreshDeviceAsync();
    }

    async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // The current port is saved before `FillPorts` rebuilds the list.
        _s.Port = CurrentPort;
        FillPorts();
        await RefreshDeviceAsync();
    }

    void FormatSearch_TextChanged(object sender, TextChangedEventArgs e) => FillFormatList(FormatSearch.Text);

    void FillFormatList(string q)
    {
        FormatList.Items.Clear();
        q = q.Trim().ToLowerInvariant();
        // Built-in and user formats are listed together, but only those belonging to the "other"
        // area.
        foreach (var (id, text) in Profiles.All.Concat(UserFormatEntries()))
        {
            if (Profiles.SystemOf(id) != "other") continue;
            // The query is lower-cased, then compared case-sensitively against the id and
            // case-insensitively against the text. An empty query keeps every entry.
            if (q.Length > 0 && !id.Contains(q) && !text.ToLowerInvariant().Contains(q)) continue;
            var item = new ListBoxItem { Content = text + "   (" + id + ")", Tag = id, Padding = new Thickness(6, 3, 6, 3) };
            FormatList.Items.Add(item);
            // The current `_format` is reselected while the list is rebuilt.
            if (id == _format) FormatList.SelectedItem = item;
        }
    }

    void FormatList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || FormatList.SelectedItem is not ListBoxItem item) return;
        var f = (string)item.Tag;
        var sys = Profiles.SystemOf(f);
        // When a format chosen in the "other" area belongs to a specific system, the format and
        // the current tab are stored in that system's settings. The switch to that system's tile
        // is queued with `BeginInvoke`, so it runs after this selection handler returns, and
        // `_format` itself is not changed here.
        if (_system == "other" && sys != "other")
        {
            var tab = Mode;
            _s.GetSystem(sys).Format = f;
            _s.GetSystem(sys).Tab = tab;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                TileFor(sys).IsChecked = true;
                var name = sys switch
                {
                    "c64" => "Commodore 64",
                    "atari" => "Atari XL/ST",
                    "apple2" => "Apple II",
                    _ => "Amiga",
                };
                StatusLine.Text = Loc.TrF($"{Loc.TrText(Profiles.TextOf(f))} gehört zum Bereich {name} – dorthin gewechselt.");
            }));
            return;
        }
        _format = f;
        PresetEraseSides();
        UpdateAll();
    }

    /// <summary>Im C64-Bereich wird „beide Seiten“ passend zum gewählten Format vorbelegt.</summary>
    private void PresetEraseSides()
    {
        if (_system != "c64") return;
        // 1571 and 1581 check "both sides", 1541 clears it, and any other C64 format leaves the
        // box as it is.
        if (_format is "commodore.1571" or "commodore.1581") BothSidesCheck.IsChecked = true;
        else if (_format == "commodore.1541") BothSidesCheck.IsChecked = false;
    }

    /// <summary>Profil in der Schnellwahl gewählt.</summary>
    private void Profile_Checked(object sender, RoutedEventArgs e)
    {
        // The format id comes from the radio button's `Tag`; unchecked events and calls before
        // `_ready` are ignored.
        if (!_ready || sender is not RadioButton r) return;
        _format = (string)r.Tag!;
        PresetEraseSides();
        UpdateAll();
    }

    private void ImageTypeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        var t = CurrentImageType;
        // The RAW option is shown only for flux image types and is forced on when one is selected.
        // Hiding it for other types leaves its checked state untouched.
        RawCheck.Visibility = Profiles.IsFlux(t) ? Visibility.Visible : Visibility.Collapsed;
        if (Profiles.IsFlux(t)) RawCheck.IsChecked = true;
        UpdateAll();
    }

    /// <summary>Gewählter Abbild-Typ (Dateiendung); ohne Auswahl <c>.img</c>.</summary>
    private string CurrentImageType => (ImageTypeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? ".img";
}
