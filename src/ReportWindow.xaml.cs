/*
 * Builds a problem report that is previewed live and saved as a ZIP. The ZIP holds a header text,
 * the program error text and, if chosen, the settings, the log and a fresh flux capture. The
 * snapshot in _src is fetched again from the source delegate at construction, on each activation
 * while idle, and twice while saving, so the report shows the current state. Saving first records
 * the chosen tracks on a background task into a temporary SCP file under the host's tool lock,
 * then writes the ZIP and deletes the temporary file. After a successful save, the mail button
 * opens the file's folder and a prepared message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RetroFluxer.Services;

namespace RetroFluxer;

/// <summary>
/// Der Problembericht: Programm, Rechner, Einstellungen, Protokoll und auf Wunsch Flux-Spuren –
/// gespeichert als ZIP, das der Benutzer per Mail an den Support schickt.
/// </summary>
public partial class ReportWindow : Window
{
    /// <summary>
    /// In this code MaxSpan is only shown in the hint text; the limit is not checked here.
    /// </summary>
    private const int MaxSpan = 10;

    private readonly IDriveHost _host;
    private readonly Func<ReportSource> _source;
    private readonly Func<IFluxDevice>? _open;
    private ReportSource _src;              // Was aufgenommen wird
    private string? _saved;                 // Wohin zuletzt gespeichert wurde – für die Mail
    /// <summary>
    /// _running blocks snapshot refreshes and a second save, and _closing remembers that the user
    /// tried to close during a recording.
    /// </summary>
    private bool _running, _closing;
    /// <summary>
    /// Volatile because the recording task reads it through the cancel callback on a worker thread
    /// while the UI thread sets it.
    /// </summary>
    private volatile bool _stop;

    public ReportWindow(IDriveHost host, Func<ReportSource> source, Func<IFluxDevice>? open = null)
    {
        _host = host;
        _source = source;
        _open = open;
        _src = source();
        InitializeComponent();
        HelpViewer.Register(this, "ref-report");
        // The default track text follows the source's numbering: 18 when the first track is 1,
        // otherwise 0.
        TracksBox.Text = _src.FirstTrack == 1 ? "18" : "0";

        // Beim Zurückkehren ins Fenster wird der Stand neu abgeholt.
        Activated += (_, _) =>
        {
            // Skipped during a recording so the snapshot is not swapped while a run is in
            // progress.
            if (!_running) { _src = _source(); Refresh(); }
        };
        Loc.Changed += Refresh;
        Closing += (_, e) =>
        {
            // Closing during a run becomes a stop request; SaveAsync calls Close once the stop has
            // been seen. If the host has already cancelled the tool, the window closes at once.
            if (_running && !_host.ToolCancelled) { e.Cancel = true; _closing = _stop = true; }
        };
        // Detaches from the language-change event so the closed window is no longer refreshed.
        Closed += (_, _) => Loc.Changed -= Refresh;

        Refresh();
    }

    private void Any_Changed(object sender, RoutedEventArgs e)
    {
        // Control events can fire during InitializeComponent, before every named element exists,
        // so refreshing waits until initialisation is done.
        if (IsInitialized) Refresh();
    }

    /// <summary>
    /// Parsed again from the text box on each read; null means the text is unusable, which disables
    /// Save and makes SaveAsync return early.
    /// </summary>
    private List<int>? Tracks =>
        ProblemReport.ParseTracks(TracksBox.Text, _src.FirstTrack, _src.LastTrack);

    /// <summary>Der Kopf – wer, womit, was gerade tut.</summary>
    private string Head(List<string>? flux = null)
    {
        // The flux lines are only appended after a recording, so the preview header never contains
        // them.
        var sb = new StringBuilder();
        sb.AppendLine(Loc.Tr("RetroFluxer-Problembericht"))
          .AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm"))
          .AppendLine();
        string what = WhatBox.Text.Trim();
        if (what.Length > 0)
            sb.AppendLine(Loc.Tr("Beschreibung")).AppendLine(what).AppendLine();
        sb.AppendLine($"RetroFluxer {MainWindow.AppLabel} · Build {AboutWindow.BuildStamp}");
        sb.AppendLine($"{RuntimeInformation.OSDescription} · {RuntimeInformation.OSArchitecture} · {RuntimeInformation.FrameworkDescription}");
        sb.AppendLine(_src.Device);
        sb.AppendLine(_host.DriveInfo().Item5);
        sb.AppendLine(_src.Format);
        sb.AppendLine(_src.Action);
        if (flux != null)
        {
            sb.AppendLine().AppendLine(Loc.Tr("Flux-Aufnahme"));
            foreach (var line in flux) sb.AppendLine(Loc.TrText(line));
        }

        return ProblemReport.Clean(sb.ToString());
    }

    /// <summary>
    /// Returns four (file name, content) pairs; an unchecked option yields empty content, and
    /// Refresh leaves blank parts out of the preview.
    /// </summary>
    private List<(string, string)> Parts(List<string>? flux = null) => new()
    {
        (Loc.Tr("bericht.txt"),         Head(flux)),
        (Loc.Tr("programmfehler.txt"),  ProblemReport.Clean(ProblemReport.ErrorText)),
        (Loc.Tr("einstellungen.json"),  SettingsCheck.IsChecked == true ? ProblemReport.SettingsText(_src.Settings) : ""),
        (Loc.Tr("protokoll.txt"),       LogCheck.IsChecked == true ? ProblemReport.Clean(_src.Log) : ""),
    };

    private void Refresh()
    {
        TracksHint.Text = Loc.TrF($"z. B. 5 oder 17-19, höchstens {MaxSpan} Spuren");

        bool withFlux = FluxCheck.IsChecked == true;
        TracksBox.IsEnabled = withFlux;
        // Save is allowed only while idle and, with flux chosen, only when the track text parses.
        SaveBtn.IsEnabled = !_running && (!withFlux || Tracks is not null);

        // The preview can only describe the flux.scp part by its track text, because the capture
        // happens only when saving.
        string preview = string.Join("\n", Parts()
            .Where(p => p.Item2.Trim().Length > 0)
            .Select(p => $"───── {p.Item1} ─────\n{p.Item2.TrimEnd()}\n"));
        if (withFlux)
            preview += Loc.TrF($"\n───── flux.scp ─────\nSpuren {TracksBox.Text}\n");

        // Identical text is not reassigned on every refresh.
        if (Preview.Text != preview) Preview.Text = preview;
    }

    // ─── Speichern ─────────────────────────────────────────────────────────

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_running) return;
        var dlg = new SaveFileDialog
        {
            Title = Loc.Tr("Problembericht speichern"),
            Filter = Loc.Tr("ZIP-Datei (*.zip)|*.zip"),
            DefaultExt = ".zip",
            FileName = $"RetroFluxer-{Loc.Tr("Problembericht")}-{DateTime.Now:yyyy-MM-dd-HHmm}.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        };
        if (dlg.ShowDialog(this) != true) return;

        await SaveAsync(dlg.FileName);
    }

    /// <summary>Nimmt den Bericht auf und schreibt ihn.</summary>
    internal async Task SaveAsync(string path)
    {
        _src = _source();

        // Die Flux-Aufnahme steht VOR dem Zusammenstellen des Inhalts: ihr Ergebnis geht mit in den Bericht.
        List<string>? scpRecord = null;
        string? scp = null;
        string? error = null;
        if (FluxCheck.IsChecked == true)
        {
            var tracks = Tracks;
            // If the host refuses to start the tool, nothing is recorded or saved.
            if (tracks is null || !_host.BeginTool(Loc.Tr("Problembericht"), null)) return;
            var (port, drive, _, media, _) = _host.DriveInfo();
            // Each track yields one (cylinder, head) pair per head, with cylinder = (track −
            // FirstTrack) × Step. For example, FirstTrack 1, Step 2, two heads and track 18 give
            // (34,0) and (34,1).
            var wanted = tracks.SelectMany(t => Enumerable.Range(0, _src.Heads)
                    .Select(h => ((t - _src.FirstTrack) * _src.Step, h)))
                .ToList();
            // A unique temporary name; the local copy is what the worker lambda captures.
            scp = Path.Combine(Path.GetTempPath(), $"rf-report-{Guid.NewGuid():N}.scp");
            string file = scp;

            SetRunning(true);
            try
            {
                scpRecord = await Task.Run(() =>
                {
                    using IFluxDevice device = _open is null ? new Greaseweazle(port) : _open();
                    return ProblemReport.Record(
                        device, drive, media, wanted, file,
                        (t, p) => Dispatcher.BeginInvoke(() =>
                        {
                            StatusText.Text = Loc.TrF($"Lese Spur {t} …");
                            Prog.Value = p;
                        }),
                        () => _stop || _host.ToolCancelled);
                });
            }
            catch (Exception ex) { scpRecord = [ex.Message]; }
            // Read before SetRunning(false). Either stop source discards the capture: the
            // temporary file is deleted and no ZIP is written.
            bool stopped = _stop || _host.ToolCancelled;
            SetRunning(false);
            _host.EndTool(stopped ? Loc.Tr("Problembericht abgebrochen.") : Loc.Tr("Flux-Aufnahme für den Problembericht fertig."), true);
            if (stopped)
            {
                Delete(scp);
                StatusText.Text = Loc.Tr("Problembericht abgebrochen.");
                if (_closing) Close();
                return;
            }
        }

        // Der Stand von JETZT: was der Benutzer während der Wartezeit im Werkzeugkasten eingestellt
        // hat, darf er nicht in einem vor dem Dialog abgeholten Bild stehen lassen.
        _src = _source();

        // Das Schreiben kann scheitern – die Datei kann ein Schutzprogramm gerade sperren.
        try { ProblemReport.Save(path, Parts(scpRecord), scp); }
        catch (Exception ex) { error = ex.Message; }
        // The temporary file is removed whether or not the ZIP was written.
        Delete(scp);

        if (error is not null)
        {
            StatusText.Text = Loc.Tr("Speichern fehlgeschlagen: ") + error;
            return;
        }
        // Set only on success, so the mail always names a file that was written.
        _saved = path;
        StatusText.Text = Loc.TrF($"Gespeichert: {Path.GetFileName(path)}");
        MailBtn.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Accepts null and ignores any error while deleting.
    /// </summary>
    private static void Delete(string? f) { if (f is not null) try { File.Delete(f); } catch { } }

    private void SetRunning(bool on)
    {
        _running = on;
        // _stop is cleared only when a run starts, so a stop request stays visible until SaveAsync
        // has read it.
        if (on) _stop = false;
        Options.IsEnabled = !on;
        SaveBtn.Visibility = on ? Visibility.Hidden : Visibility.Visible;
        StopBtn.Visibility = on ? Visibility.Visible : Visibility.Hidden;
        Prog.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        Prog.Value = 0;
        // Refresh recomputes Save's enabled state from the new _running value.
        Refresh();
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        // Only sets the flag; the recording notices it through its cancel callback, and SaveAsync
        // reports the end.
        _stop = true;
        StatusText.Text = Loc.Tr("Breche ab …");
    }

    /// <summary>Öffnet das Mailprogramm mit einer fertigen Nachricht – anhängen muss der Benutzer die
    /// Datei selbst. Vorher öffnet sich der Ordner mit der Datei.
    /// </summary>
    private void Mail_Click(object sender, RoutedEventArgs e)
    {
        if (_saved is null) return;
        // explorer /select opens the folder with the file highlighted; a failure to start it is
        // ignored.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_saved}\"") { UseShellExecute = true }); }
        catch { }

        string subject = Loc.TrF($"Problembericht RetroFluxer {MainWindow.AppLabel}");
        string body = Loc.TrF($"Bitte die Datei {Path.GetFileName(_saved)} anhängen.")
            + "\r\n\r\n";
        // Subject and body are percent-escaped so they stay valid inside the mailto URI.
        UpdateCheck.Open($"mailto:support@helpdesk.example?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}");
    }
}
