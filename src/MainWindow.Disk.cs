/*
 * Reads a floppy through the flux port on a worker thread and saves the result as an image file.
 * pReadX first resets the shared UI state (busy flag, drive LED, timer, track map, progress, job
 * log). It then picks a reader from the MFM format or the disk definition's type and decoder, and
 * runs it in Task.Run. Progress is marshalled back with Dispatcher.Invoke, and cancellation is
 * polled through _cancelRequested. Finally it chooses an output container from the target
 * extension and the data the reader collected, then reports, logs and signals the outcome.
 */
using System.IO;
using System.Media;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using RetroFluxer.Controls;
using RetroFluxer.Dialogs;
using RetroFluxer.Services;

namespace RetroFluxer;

/// <summary>Lesen und Schreiben der Diskette.</summary>
public partial class MainWindow : Window, IDriveHost
{
    /// <summary>Liest die Diskette und speichert das Ergebnis als Abbild in der Zieldatei.</summary>
    private async Task<bool> pReadX(MfmFormat? f, ISet<(int, int)>? only, DiskDef? def, string target)
    {
        SetBusy(true);
        SetDriveLed(DriveLed.Active);
        // Cleared before the job starts so a cancel from an earlier run cannot stop this one;
        // every reader's cancel lambda polls this field.
        _cancelRequested = false;
        _jobLog.Clear();
        _jobStart = DateTime.Now;
        ElapsedText.Text = "0:00";
        MapSummary.Text = "";
        _timer.Start();
        Map.OneBased = false;
        // When both are given, the MFM format f takes precedence over def for geometry and id.
        int fCyls = f?.Cyls ?? def!.Cyls;
        int heads = f?.Heads ?? def!.Heads;
        string id = f?.Id ?? def!.Name;
        // Map.OneBased is set to false just before this reset, so track labels in the map start at
        // zero.
        Map.Reset(fCyls, heads);
        Prog.Value = 0;
        Prog.IsIndeterminate = false;
        MapSubtitle.Text = Loc.TrText(Profiles.TextOf(id)) + (f != null ? Loc.Tr(" · eigener MFM-Leser") : Loc.Tr(" · eigener Leser"));
        StatusLine.Text = Loc.Tr("Diskette lesen") + " …";

        var o = (f != null ? NativeOptions(f!) : NativeOptions(def!));
        // If the caller gave no track set, TrackSelection supplies one; a null result leaves
        // defOpt.Only null as well.
        only ??= TrackSelection(false, 84, 2);
        // The set is copied into a new HashSet, so the reader's set is separate from the caller's
        // instance.
        DefDisk.Options? defOpt = def == null ? null : DefOptions(o) with { Only = only == null ? null : new HashSet<(int, int)>(only) };

        // Captured once so the worker lambda uses the port and drive that were current at start.
        string port = FluxPort, drive = CurrentDrive;
        string line = $"RetroFluxer {(f != null ? "MFM-Leser" : "Leser")}: {id} · Laufwerk {drive} · {o.Revs} Umdrehungen · {o.Retries} Wiederholungen" +
            (o.Step == 1 ? "" : $" · step={o.Step}") + (o.HeadSwap ? " · hswap" : "") + " → " + target;
        Log(line, true); _jobLog.AppendLine(line);

        bool ok = true;
        byte[]? data = null;
        List<MfmTrackResult>? results = null;
        List<(int c, int h, IbmLayout lay, Dictionary<int, byte[]> secs)> scanned = [];
        // These collectors exist only for definition-based reads aimed at .hfe or .woz files. They
        // are passed only to DefDisk.Reader, so with any other reader they stay empty and the save
        // step falls through.
        Dictionary<(int, int), (byte[] pat, double rpm, bool erasure)>? masters = f == null && target.EndsWith(".hfe", StringComparison.OrdinalIgnoreCase) ? new() : null;
        Dictionary<(int, int), byte[]>? raws = f == null && target.EndsWith(".woz", StringComparison.OrdinalIgnoreCase) ? new() : null;
        string? error = null;
        try
        {
            // An empty port throws inside the try, so it ends up as the error message below.
            if (port == "") throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
            (data, results) = await Task.Run(() => f != null
                ? new MfmReader(port, drive, f!).Read(MfmReader.Mode.Full, 0.1, (t, _, _, _, _) => Dispatcher.Invoke(() => pRead(t)), cancel: () => _cancelRequested, only: only, debug: _debug && _s!.DebugDeep)
                : def is DemandDef dem ? new DemandReader(port, drive, dem, f => NativeMfmReader.CreateWithSettings(f, _s!)).Read(defOpt!, (t, _, _, _, _) => Dispatcher.Invoke(() => pRead(t)), cancel: () => _cancelRequested)
                : def is AmpDiskDef amp ? new AmpDiskReader(port, drive, amp, f => NativeMfmReader.CreateWithSettings(f, _s!)).Read(defOpt!, (t, _, _, _, _) => Dispatcher.Invoke(() => pRead(t)), cancel: () => _cancelRequested)
                : def is MacDef mac ? new MacDeReader(port, drive, mac, f => NativeMfmReader.CreateWithSettings(f, _s!)).Read(defOpt!, (t, _, _, _, _) => Dispatcher.Invoke(() => pRead(t)), cancel: () => _cancelRequested)
                : def is DiskDef dd && dd.Decoder == DiskDef.Decoders.Cpt2 ? new Cpt2Reader(port, drive, dd, def => NativeMfmReader.CreateWithSettings(def, _s!)).Read(defOpt!, (t, _, _, _, _) => Dispatcher.Invoke(() => pRead(t)), cancel: () => _cancelRequested)
                : def is DiskDef dd3 && dd3.Decoder == DiskDef.Decoders.Cd640 ? new Cd640Reader(port, drive, dd3, def => NativeMfmReader.CreateWithSettings(def, _s!)).Read(defOpt!, (t, _, _, _, _) => Dispatcher.Invoke(() => pRead(t)), cancel: () => _cancelRequested)
                : def is DiskDef dd2 && dd2.Decoder == DiskDef.Decoders.Rx50 ? new Rx50Reader(port, drive, dd2, def => NativeMfmReader.CreateWithSettings(def, _s!)).Read(defOpt!, (t, _, _, _, _) => Dispatcher.Invoke(() => pRead(t)), cancel: () => _cancelRequested)
                : new DefDisk.Reader(port, drive, def!).Read(defOpt!, (t, _, _, _, _) => Dispatcher.Invoke(() => pRead(t)), cancel: () => _cancelRequested, keep: (c, h, lay, secs) => scanned.Add((c, h, lay, secs)), masters: masters, raws: raws));
        }
        catch (Exception ex) { error = ex.Message; }

        // Yields to the dispatcher at Background priority so pending higher-priority UI work is
        // processed before the map is settled.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

        string msg;
        // Cancellation is checked before errors, so a cancelled job reports "Abgebrochen." even if
        // the reader also threw.
        if (_cancelRequested)
        {
            Map.SettleBusy(TrackState.Unknown, "abgebrochen");
            msg = Loc.Tr("Abgebrochen."); ok = false; Log(Loc.Tr("— abgebrochen —"), true);
        }
        else if (error != null || data == null || results == null) { Map.SettleBusy(TrackState.Bad, "fehlgeschlagen"); msg = Loc.Tr("Lesen fehlgeschlagen: ") + Loc.TrText(error); ok = false; }
        else
        {
            // retried counts only tracks that ended complete but needed more than one attempt.
            int found = results.Sum(t => t.Found), expected = results.Sum(t => t.Expected), incomplete = results.Count(t => !t.Complete), retried = results.Count(t => t.Complete && t.Attempts > 1);
            // Math.Max avoids division by zero. For example, 1,430 of 1,440 sectors gives 99.305…,
            // shown as 99.3 %.
            msg = Loc.TrF($"{found:N0} von {expected:N0} Sektoren gelesen ({found * 100.0 / Math.Max(1, expected):0.#} %)");
            if (incomplete > 0) msg += Loc.TrF($" · {incomplete} Spur(en) fehlerhaft");
            if (retried > 0) msg += Loc.TrF($" · {retried} erst nach Wiederholung");
            try
            {
                string ext = Path.GetExtension(target).ToLowerInvariant();
                // Precedence runs MSA (MFM reads only), then HFE or WOZ when collectors were
                // filled, then ATR, then container formats, then the raw data. WOZ keys by
                // cylinder alone. Containers merge decoded and scanned tracks sorted by cylinder,
                // then head.
                File.WriteAllBytes(target,
                    f != null && ext == ".msa" ? MsaImage.FromSt(data, f.Secs, f.Heads) :
                    masters is { Count: > 0 } ? HfeDisk.Build(masters) :
                    raws is { Count: > 0 } ? WozImage.Build(raws.ToDictionary(r => r.Key.Item1, r => r.Value), true, "RetroFluxer " + AppVersion) :
                    ext == ".atr" ? AtrImage.Wrap(data, 128) :
                    def != null && ContainerImage.CanSave(ext) ? ContainerImage.Save(ext, ContainerTracks(def, data, results).Concat(scanned).OrderBy(t => t.Item1).ThenBy(t => t.Item2).ToList()) : data);
                Prog.Value = 100;
            }
            catch (Exception ex) { msg = Loc.Tr("Speichern fehlgeschlagen: ") + ex.Message; ok = false; }
        }
        _timer.Stop(); SetBusy(false);
        // A cancelled job always turns the LED off. Otherwise it shows Fault when the job failed
        // or the map holds any Bad track.
        SetDriveLed(!_cancelRequested && (!ok || Map.Count().GetValueOrDefault(TrackState.Bad) > 0) ? DriveLed.Fault : DriveLed.Off);
        string elapsed = (DateTime.Now - _jobStart).ToString("m\\:ss");
        StatusLine.Text = Loc.TrF($"{msg}  ({elapsed} min)");
        MapSummary.Text = msg;
        Log(msg, true, !ok);
        lock (_jobLog) { _jobLog.AppendLine(msg); }
        // The log is saved only for successful jobs, next to the image; write failures are ignored
        // so they cannot change the result.
        if (_s!.SaveLog && ok)
        {
            try { File.WriteAllText(target + ".log", _jobLog.ToString()); }
            catch { }
        }
        if (_s!.PlaySound) (ok ? SystemSounds.Asterisk : SystemSounds.Hand).Play();
        // False after cancellation, a read failure or a save failure.
        return ok;
    }
}
