/*
 * Offers a found update in a modal dialog and lets the user either download and prepare it for
 * installation or open the download page instead. The checkbox decides which path the main button
 * takes, is saved to the settings at once, and falls back to the download page when the update has
 * no package. While a download runs, _cts is non-null; the Closing handler and the progress
 * callback both read it to tell whether loading is still in progress. The caller learns the
 * outcome from DialogResult, Skipped and Install.
 */
using System;
using System.ComponentModel;
using System.Windows;
using RetroFluxer.Services;

namespace RetroFluxer
{
    /// <summary>
    /// Zeigt ein verfügbares Update mit den Hinweisen zur neuen Version.
    /// 
    /// Das Update lässt sich direkt laden und installieren oder über die Downloadseite beziehen.
    /// „Später" schließt nur das Hinweisfenster; „Überspringen" lässt diese Version aus.
    /// </summary>
    public partial class UpdateWindow : Window
    {
        private readonly UpdateCheck.Info _info;
        private readonly AppSettings _s;
        /// <summary>
        /// Non-null only from the start of a direct download until it ends, fails or is cancelled.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;

        internal bool Skipped
        {
            get;
            private set;
        }

        /// <summary>Die vorbereitete Installation; null, solange keine vorbereitet wurde.</summary>
        internal Action? Install
        {
            get;
            private set;
        }


    public UpdateWindow(UpdateCheck.Info info, string currentVersion, AppSettings settings)
    {
      this._info = info;
      this._s = settings;
      this.InitializeComponent();
      HelpViewer.Register(this, "ref-update");
      string newVersion = info.Version.ToString(3);
      this.HeadLine.Text = Loc.TrF($"RetroFluxer {newVersion} ist verfügbar");
      // The release date is shown only when the update info carries a non-empty one.
      this.VersionLine.Text = info.Date.Length > 0 ? Loc.TrF($"Installiert: {currentVersion} · neu: {newVersion} vom {info.Date}") : Loc.TrF($"Installiert: {currentVersion} · neu: {newVersion}");
      if (info.Notes.Length > 0)
      {
        this.NotesText.Text = info.Notes;
      }
      else
      {
        this.NotesHead.Visibility = Visibility.Collapsed;
        this.NotesBorder.Visibility = Visibility.Collapsed;
      }
      this.InstallCheck.IsChecked = settings.InstallUpdates;
      // Während des Ladens bricht das Schließen nur den Download ab und das Fenster bleibt offen.
      this.Closing += (_, e) =>
      {
        // The token goes only to the download, so during Prepare this still refuses the close, but
        // cancelling has no effect.
        var cts = this._cts;
        if (cts != null)
        {
          e.Cancel = true;
          cts.Cancel();
        }
      };
      this.ShowHow();
    }


    // MARK: Installieren

    /// <summary>True, wenn direkt installiert wird: Häkchen gesetzt und ein Paket vorhanden.</summary>
    private bool Direct => this.InstallCheck.IsChecked.GetValueOrDefault() && this._info.Package != null;

    private void ShowHow()
    {
      this.GoBtn.Content = this.Direct ? Loc.Tr("Jetzt installieren") : Loc.Tr("Zur Downloadseite");
      // Size in whole MiB, at least 1. For example, 52,428,800 bytes >> 20 gives 50, while 300,000
      // bytes or no package gives 0 and is shown as 1.
      long mib = Math.Max(1L, (this._info.Package?.Size ?? 0L) >> 20);
      // Three texts: direct install, checkbox set but no package, or download page by choice.
      this.HowText.Text = this.Direct ? Loc.TrF($"RetroFluxer lädt {mib} MB, prüft sie, beendet sich und startet nach der Installation wieder. Deine Einstellungen und die Kopierschutz-Datenbank bleiben erhalten.") : (this.InstallCheck.IsChecked.GetValueOrDefault() ? Loc.Tr("Dieses Update lässt sich nicht direkt installieren. Du lädst es auf der Downloadseite von www.update-portal.example.") : Loc.Tr("Das Update lädst du auf der Downloadseite von www.update-portal.example. Deine Einstellungen und die Kopierschutz-Datenbank bleiben erhalten."));
    }

    private void Install_Changed(object sender, RoutedEventArgs e)
    {
      // Die Wahl ist auch dann der Standard, wenn das Update gar nicht mehr angeboten wird.
      this._s.InstallUpdates = this.InstallCheck.IsChecked.GetValueOrDefault();
      // The choice is written straight to disk, independent of how the dialog ends.
      this._s.Save();
      this.ShowHow();
    }

    private async void Go_Click(object sender, RoutedEventArgs e)
    {
      if (!this.Direct)
      {
        this.OpenPage();
        return;
      }
      // Installing ends the app, so it is refused while other instances are open.
      if (UpdateInstaller.OthersRunning())
      {
        MessageBox.Show(this, Loc.Tr("RetroFluxer oder der Viewer ist noch ein zweites Mal geöffnet. Bitte dort speichern und schließen, dann erneut installieren."), "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        return;
      }
      this._cts = new System.Threading.CancellationTokenSource();
      this.SkipBtn.IsEnabled = false;
      this.InstallCheck.IsEnabled = false;
      this.GoBtn.IsEnabled = false;
      this.LaterBtn.Content = Loc.Tr("Abbrechen");
      this.Prog.Value = 0.0;
      this.Prog.Visibility = Visibility.Visible;
      // Stays empty on success and on cancellation, so only real failures show a message.
      string error = "";
      try
      {
        var progress = new System.Progress<double>(v =>
        {
          // Meldungen nach dem Ende des Ladens werden nicht mehr angezeigt.
          if (this._cts == null)
            return;
          this.Prog.Value = v;
          // Truncates, so 0.456 shows 45 %; the value 1.0 switches the text to the preparation
          // step.
          int percent = (int) (v * 100.0);
          this.HowText.Text = v < 1.0 ? Loc.TrF($"Lade das Update … {percent} %") : Loc.Tr("Bereite die Installation vor …");
        });
        string file = await UpdateInstaller.DownloadAsync(this._info.Package!, progress, this._cts.Token);
        // Die Vorbereitung der Installation lässt sich nicht mehr abbrechen.
        this.LaterBtn.IsEnabled = false;
        // Prepare runs off the UI thread; its returned action is what the caller runs to install.
        this.Install = await System.Threading.Tasks.Task.Run(() => UpdateInstaller.Prepare(file, this._info.Package!));
      }
      catch (OperationCanceledException)
      {
      }
      catch (Exception ex)
      {
        error = ex.Message;
      }
      // Must be cleared before setting DialogResult, because that closes the window and the
      // Closing handler would otherwise cancel the close.
      this._cts.Dispose();
      this._cts = null;
      // Install is set only after both download and preparation succeeded.
      if (this.Install != null)
      {
        this.DialogResult = true;
      }
      else
      {
        // Fehlgeschlagen oder abgebrochen: wieder bedienbar, damit ein zweiter Versuch möglich ist.
        this.SkipBtn.IsEnabled = true;
        this.InstallCheck.IsEnabled = true;
        this.LaterBtn.IsEnabled = true;
        this.GoBtn.IsEnabled = true;
        this.LaterBtn.Content = Loc.Tr("Später");
        this.Prog.Visibility = Visibility.Collapsed;
        this.ShowHow();
        if (error.Length > 0)
        {
          MessageBox.Show(this, Loc.Tr("Das Update konnte nicht geladen werden. Du kannst es später erneut versuchen oder die Downloadseite benutzen.") + "\n\n" + error, "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        }
      }
    }

    private void OpenPage()
    {
      try
      {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(RetroFluxer.Services.UpdateCheck.DownloadPage)
        {
          UseShellExecute = true
        });
      }
      catch (Exception ex)
      {
        MessageBox.Show(this, Loc.Tr("Die Downloadseite konnte nicht geöffnet werden.") + "\n\n" + RetroFluxer.Services.UpdateCheck.DownloadPage + "\n\n" + ex.Message, "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
        return;
      }
      // Also reports true, but with Install still null, so the caller can tell this apart from a
      // prepared install.
      this.DialogResult = true;
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
      this.Skipped = true;
      // Skipped marks this version to be left out; "Later" only closes the dialog without setting
      // it.
      this.DialogResult = false;
    }
  }
}
