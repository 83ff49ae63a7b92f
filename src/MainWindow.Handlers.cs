using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RetroFluxer.Services;

namespace RetroFluxer;

// Die Knöpfe und Felder, die das Layout (16) verdrahtet: Hauptknopf, Abbildwahl, Ziehen und
// Ablegen, Archive.
public partial class MainWindow
{
    /// <summary>Der Hauptknopf: lesen, schreiben oder löschen/formatieren – je nach Reiter; mit
    /// „Serie“ löschen oder formatieren, bis „Serie beenden“.</summary>
    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var x = TspecError;
        if (x != null)
        {
            MessageBox.Show(this, Loc.Tr("Expert-Angabe nicht verständlich: ") + x, "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        switch (Mode)
        {
            // A C64 GCR disk is only read or written when the drive gives an index signal.
            case "read" when C64Gcr && !(NoIndexPossible && NoIndexCheck.IsChecked == true) && !await EnsureIndexAsync(): break;
            case "read" when FlippyRead: await DoFlippyReadAsync(); break;
            case "read" when ReadSide2Only: await DoSide2ReadAsync(); break;
            case "read" when UseFluxRead: await DoFluxReadAsync(EffRead(ReadProt), true); break;
            case "read": await DoReadAsync(); break;
            case "write" when C64Gcr && !await EnsureIndexAsync(): break;
            case "write": await WriteSelectedAsync(); break;
            default:
                bool fmt = FormatRadio.IsChecked == true;
                if (EraseSeriesCheck.IsChecked == true) { if (ConfirmEraseSeries(fmt)) await RunEraseSeriesAsync(fmt); }
                else await DoEraseAsync();
                break;
        }
    }

    /// <summary>Schreibt das gewählte Abbild (auch für die große Serie): C64-GCR mit dem eigenen
    /// 1541-Schreiber, alles andere (auch ein D71 auf beide Seiten) über DoWriteAsync.</summary>
    private Task WriteSelectedAsync() => UseFluxWrite ? DoFluxWriteAsync() : DoWriteAsync();

    private void BrowseImage_Click(object sender, RoutedEventArgs e) => BrowseImage(WriteFileBox);

    private void BrowseImage2_Click(object sender, RoutedEventArgs e) => BrowseImage(WriteFile2Box);

    private void BrowseImage(TextBox box)
    {
        var dlg = new OpenFileDialog { Filter = WriteFileFilter, Title = Loc.Tr("Abbild wählen") };
        string cur = box.Text.Trim();
        if (File.Exists(cur)) dlg.InitialDirectory = Path.GetDirectoryName(cur);
        else if (Directory.Exists(_lastWriteFolder)) dlg.InitialDirectory = _lastWriteFolder;
        if (dlg.ShowDialog(this) != true) return;
        _lastWriteFolder = Path.GetDirectoryName(dlg.FileName) ?? "";
        SelectWriteImage(box, dlg.FileName);
    }

    /// <summary>Nimmt das Abbild aus dem Schreibfeld.</summary>
    private void EjectImage_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        WriteFileBox.Text = "";
        WriteFile2Box.Text = "";
    }

    /// <summary>Setzt ein Abbild ins Schreibfeld; ein Archiv wird sofort ausgepackt.</summary>
    private void SelectWriteImage(TextBox box, string path)
    {
        box.Text = path;
        if (WriteImageArchive.Supports(path)) StartArchiveImport(box, false);
    }

    /// <summary>Ein anderes Abbild im Schreibfeld: Format und System raten, Inhalt und Spurkarte zeigen.</summary>
    private void WriteFile_Changed(object sender, TextChangedEventArgs? e)
    {
        if (!_ready || _updating) return;
        string file = WriteFileBox.Text.Trim();
        if (File.Exists(file) && !WriteImageArchive.Supports(file) && Profiles.GuessFormat(file) is { } guess)
        {
            string sys = Profiles.SystemOf(guess);
            if (sys != _system && sys.Length > 0) SwitchSystem(sys, file);
            SelectByTag(WriteFormatBox, guess, 0);
        }
        UpdateAll();
        if (Mode != "write") return;
        ShowContent(File.Exists(file) ? file : null);
        PreviewWriteMap(file);
    }

    /// <summary>Das Abbild der Rückseite (Flippy-Mod).</summary>
    private void WriteFile2_Changed(object sender, TextChangedEventArgs? e)
    {
        if (!_ready || _updating) return;
        UpdateAll();
    }

    private void BrowseBoot_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = BootAmiga ? Loc.Tr("Bootblock (*.bb;*.bin;*.adf)|*.bb;*.bin;*.adf|Alle Dateien (*.*)|*.*")
                               : Loc.Tr("Bootsektor (*.bin;*.st;*.msa)|*.bin;*.st;*.msa|Alle Dateien (*.*)|*.*"),
            Title = BootAmiga ? Loc.Tr("Eigenen Bootblock wählen") : Loc.Tr("Eigenen Bootsektor wählen"),
        };
        if (dlg.ShowDialog(this) != true) return;
        try { BlankImage.ReadBootFile(dlg.FileName, BootAmiga); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        BootFileBox.Text = dlg.FileName;
        UpdateAll();
    }

    /// <summary>Dateien aufs Fenster gezogen: ein Ordner wird Leseziel, ein Abbild kommt ins Schreibfeld.</summary>
    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths) return;
        string p = paths[0];
        HandleCommand(Directory.Exists(p) ? new StartCommand("read", p) : new StartCommand("write", p));
    }

    // ---------------------------------------------------------------- Archive

    private static readonly string ArchiveRoot = Path.Combine(Path.GetTempPath(), "RetroFluxer", "Archiv-" + Environment.ProcessId);

    /// <summary>Der Ordner dieser Sitzung für ausgepackte Abbilder.</summary>
    private string ArchiveSessionFolder()
    {
        Directory.CreateDirectory(ArchiveRoot);
        return ArchiveRoot;
    }

    private string ImageArchiveFilter => Loc.Tr("Archive (*.zip;*.rar;*.7z)|*.zip;*.rar;*.7z");

    /// <summary>Ein Abbild, das nur für diese Sitzung aus einem Archiv ausgepackt wurde.</summary>
    private static bool IsTemporaryArchiveImage(string path)
        => path.Length > 0 && Path.GetFullPath(path).StartsWith(ArchiveRoot, StringComparison.OrdinalIgnoreCase);

    /// <summary>Räumt die ausgepackten Abbilder dieser Sitzung weg.</summary>
    private static void CleanArchiveImages()
    {
        try { if (Directory.Exists(ArchiveRoot)) Directory.Delete(ArchiveRoot, true); } catch { }
    }

    /// <summary>Steht ein Archiv im Feld, wird das (erste passende) Abbild darin ausgepackt und
    /// ins Feld gesetzt; true, dann schreibt der Aufrufer nicht selbst (write: danach schreiben).</summary>
    private bool StartArchiveImport(TextBox box, bool write = true)
    {
        string path = box.Text.Trim();
        if (!WriteImageArchive.Supports(path) || !File.Exists(path)) return false;
        _ = ImportArchiveAsync(box, path, write);
        return true;
    }

    private async Task ImportArchiveAsync(TextBox box, string path, bool write)
    {
        string session = ArchiveSessionFolder();
        bool sideTwo = box == WriteFile2Box;
        try
        {
            string? file = await Task.Run(() =>
            {
                using var a = new WriteImageArchive(path);
                var c = a.List(sideTwo).FirstOrDefault();
                return c == null ? null : a.Extract(c, session, () => _cancelRequested);
            });
            if (file == null)
            {
                MessageBox.Show(this, Loc.Tr("Im Archiv ist kein passendes Abbild."), "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            box.Text = file;
            StatusLine.Text = Loc.TrF($"Aus dem Archiv ausgepackt: {Path.GetFileName(file)}");
            if (write) await WriteSelectedAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.Tr("Das Archiv ließ sich nicht auspacken: ") + ex.Message, "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Online-Archive durchsuchen; ein heruntergeladenes Abbild kommt ins Schreibfeld.</summary>
    private void OnlineArchivesClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var w = new OnlineArchivesWindow(ArchiveSessionFolder, _s.ImageDownloadFolder, _archiveBrowse) { Owner = this };
        w.ShowDialog();
        _archiveBrowse = w.CaptureBrowseState();
        if (w.DownloadedFile is { } file) SelectWriteImage(WriteFileBox, file);
    }

    private OnlineArchivesWindow.BrowseState? _archiveBrowse;

    private int _sceneClicks;
    private DateTime _sceneClickStart;

    /// <summary>Fünfmal schnell auf die Amiga-Kachel: schaltet den Szene-Modus frei (die
    /// Online-Archive beim Schreiben und den Download-Ordner in den Einstellungen).</summary>
    private void AmigaSceneClick(object sender, RoutedEventArgs e)
    {
        if (_s.SceneModeUnlocked || _system != "amiga") return;
        if (DateTime.Now - _sceneClickStart > TimeSpan.FromSeconds(3)) { _sceneClickStart = DateTime.Now; _sceneClicks = 0; }
        if (++_sceneClicks < 5) return;
        _s.SceneModeUnlocked = true;
        if (!_s.Save()) ShowSaveError();
        StatusLine.Text = Loc.Tr("Szene-Modus freigeschaltet.");
        UpdateAll();
    }

    /// <summary>Der Kopier-Assistent für das gewählte System.</summary>
    private void CopyWizard_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        new CopyWizardWindow(this, WizKind) { Owner = this }.Show();
    }

    /// <summary>Schließt für ein Update: die Version merken, das Installieren läuft nach dem Beenden.</summary>
    private void CloseForUpdate(Action install, string version)
    {
        _s.PendingUpdate = version;
        App.AtExit = install;
        Close();
    }
}
