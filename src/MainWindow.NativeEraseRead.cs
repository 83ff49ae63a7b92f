/*
 * Runs the window's own-driver erase and read jobs. Both follow the same sequence. They put the UI
 * into a busy state, reset the track map and start the elapsed timer. They then do the drive work
 * on a background task through RunNativeErase or RunNativeRead, and yield once to the dispatcher
 * before settling the map, status line, drive LED and log. Reading also picks an image builder
 * from the target extension and writes the file, optionally with a job log beside it. The shared
 * fields _cancelRequested, _jobStart and _timer are set at the start of a job and read at its end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow : ISeriesWriteHost, IDriveHost
{
    private async Task<bool> NativeEraseAsync(bool forFormat)
    {
        // For a format erase the head count comes from the effective format's definition, with 2
        // if none is found; otherwise the both-sides checkbox chooses 2 or 1.
        int heads = forFormat
            ? (DiskDefs.Get(EffectiveFormat)?.Heads ?? 2)
            : (BothSidesCheck.IsChecked == true ? 2 : 1);
        var plan = ScpDisk.Plan(NativeEraseTspec(heads), 81, 2);
        bool hfreq = Expert && HfreqCheck.IsChecked == true;
        // Revolutions and cycles are only read from their boxes in expert mode, with bounds 1 and
        // 20 passed to IntOf, and fall back to 1 when IntOf yields null.
        int revs = Expert ? IntOf(EraseRevsBox, 1, 20) ?? 1 : 1;
        int cycles = Expert ? IntOf(EraseCyclesBox, 1, 20) ?? 1 : 1;

        SetBusy(true);
        SetDriveLed(DriveLed.Active);
        // Starting from SeriesStopped means an erase begun inside a stopped series is reported as
        // cancelled and returns false.
        _cancelRequested = SeriesStopped;
        _jobStart = DateTime.Now;
        ElapsedText.Text = "0:00";
        MapSummary.Text = "";
        _timer.Start();
        Map.OneBased = false;
        // The map is sized from the plan's highest cylinder and head plus one, so a plan reaching
        // cylinder 80, head 1 gives an 81 × 2 map.
        Map.Reset(Math.Max(plan.Max(t => t.Cyl) + 1, 1), plan.Max(t => t.Head) + 1);
        MapSubtitle.Text = Loc.Tr("Diskette löschen · eigener Treiber");
        Prog.Value = 0;
        Log($"RetroFluxer: Diskette löschen · Laufwerk {CurrentDrive} · {plan.Count} Spuren"
            + (hfreq ? " · Hochfrequenz + Gleichfeld" : " · Gleichfeld")
            + (cycles > 1 ? $" · {cycles} Durchgänge" : "")
            + (revs > 1 ? $" · {revs} Umdrehungen" : ""), true, false);

        string port = FluxPort;
        var drive = CurrentDrive;
        string error = null;
        try
        {
            // Throwing here sends the missing-device case through the catch, so it is reported
            // like any other erase failure.
            if (port == "")
                throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
            // High-frequency mode gives each track two passes (true, then false); otherwise there
            // is a single false pass. For example, 162 tracks × 2 passes × 3 cycles makes a total
            // of 972 steps.
            bool[] passes = hfreq ? new[] { true, false } : new bool[1];
            int total = plan.Count * passes.Length * cycles;
            // This value is read on the UI thread, as port and drive are above, so the background
            // task only receives plain values.
            bool hardSec = HardSectorsOn;
            await Task.Run(() => RunNativeErase(port, drive, plan, passes, revs, cycles, total, hardSec));
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        // Awaiting an empty Background-priority invoke lets dispatcher work queued at higher
        // priority run before the final status is shown.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

        bool ok = error == null && !_cancelRequested;
        string msg = _cancelRequested
            ? Loc.Tr("Abgebrochen.")
            : error != null
                ? Loc.Tr("Löschen fehlgeschlagen: ") + Loc.TrText(error)
                : Loc.TrF($"Diskette gelöscht ({plan.Count} Spuren).");
        _timer.Stop();
        SetBusy(false);
        // A cancelled job turns the LED off rather than showing an error.
        SetDriveLed(!_cancelRequested && !ok ? DriveLed.Error : DriveLed.Off);
        StatusLine.Text = Loc.TrF($"{msg}  ({DateTime.Now - _jobStart:m\\:ss} min)");
        MapSummary.Text = msg;
        Log(msg, true, !ok);
        // When a series write is active, it receives this job's outcome.
        _seriesWrite?.Set(ok, msg);
        return ok;
    }

    private async Task<bool> NativeReadAsync(MfmFormat f, ISet<(int, int)> only, DiskDef def, string target)
    {
        // A non-null MFM format wins over the disk definition, so def must be non-null whenever f
        // is null.
        int fCyls = f?.Cyls ?? def.Cyls;
        int heads = f?.Heads ?? def.Heads;
        string id = f?.Id ?? def.Name;

        SetBusy(true);
        SetDriveLed(DriveLed.Active);
        _cancelRequested = false;
        _jobLog.Clear();
        _jobStart = DateTime.Now;
        ElapsedText.Text = "0:00";
        MapSummary.Text = "";
        _timer.Start();
        Map.OneBased = false;
        Map.Reset(fCyls, heads);
        Prog.Value = 0;
        Prog.IsIndeterminate = false;
        MapSubtitle.Text = Loc.TrText(Profiles.TextOf(id))
            + (f != null ? Loc.Tr(" · eigener MFM-Leser") : Loc.Tr(" · eigener Leser"));
        StatusLine.Text = Loc.Tr("Diskette lesen") + " …";

        var o = f != null ? NativeOptions(f) : NativeOptions(def);
        // Without a caller selection, TrackSelection supplies one; a null result stays null and
        // becomes a null Only below.
        only ??= TrackSelection(false, 84, 2);
        DefDisk.Options defOpt = null;
        if (def != null)
            defOpt = DefOptions(o, null) with { Only = only == null ? null : new HashSet<(int, int)>(only) };

        string port = FluxPort;
        var drive = CurrentDrive;
        string head = $"RetroFluxer {(f != null ? "MFM-Leser" : "Leser")}: {id} · Laufwerk {drive} · {o.Revs} Umdrehungen · {o.Retries} Wiederholungen"
            + (o.Step == 1 ? "" : $" · step={o.Step}")
            + (o.HeadSwap ? " · hswap" : "")
            + " → " + target;
        Log(head, true, false);
        _jobLog.AppendLine(head);

        bool ok = true;
        byte[] data = null;
        List<MfmTrackResult> results = null;
        var scanned = new List<(int, int, IbmLayout, Dictionary<int, byte[]>)>();
        // HFE and WOZ targets only apply to the definition reader. RunNativeRead fills these
        // dictionaries, and their non-null state later selects the image builder.
        var masters = f == null && target.EndsWith(".hfe", StringComparison.OrdinalIgnoreCase)
            ? new Dictionary<(int, int), (byte[], double, bool)>()
            : null;
        var raws = f == null && target.EndsWith(".woz", StringComparison.OrdinalIgnoreCase)
            ? new Dictionary<(int, int), byte[]>()
            : null;
        string error = null;
        try
        {
            if (port == "")
                throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
            Action<MfmTrackResult, int, int, double, string> prog =
                (r, done, total, pct, note) => ReportNativeRead(r, done, total, pct, note);
            (data, results) = await Task.Run(() =>
                RunNativeRead(port, drive, f, def, o, defOpt, only, fCyls, scanned, masters, raws, prog));
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);

        string summary;
        // Cancellation is checked first, so a cancelled read never reports as failed. Tracks still
        // busy on the map settle to Unknown here, or to Bad on failure.
        if (_cancelRequested)
        {
            Map.SettleBusy(TrackState.Unknown, "abgebrochen");
            summary = Loc.Tr("Abgebrochen.");
            ok = false;
            Log(Loc.Tr("— abgebrochen —"), true, false);
        }
        else if (error != null || data == null || results == null)
        {
            Map.SettleBusy(TrackState.Bad, "fehlgeschlagen");
            summary = Loc.Tr("Lesen fehlgeschlagen: ") + Loc.TrText(error);
            ok = false;
        }
        else
        {
            int found = results.Sum(t => t.Found);
            int expected = results.Sum(t => t.Expected);
            int badTracks = results.Count(t => !t.Complete);
            int retried = results.Count(t => t.Complete && t.Attempts > 1);
            // For example, 1400 of 1440 expected sectors reads as 97.2 %; Math.Max keeps a zero
            // expected count from dividing by zero.
            summary = Loc.TrF($"{found:N0} von {expected:N0} Sektoren gelesen ({found * 100d / Math.Max(1, expected):0.#} %)");
            if (badTracks > 0)
                summary += Loc.TrF($" · {badTracks} Spur(en) fehlerhaft");
            if (retried > 0)
                summary += Loc.TrF($" · {retried} erst nach Wiederholung");
            try
            {
                string ext = Path.GetExtension(target).ToLowerInvariant();
                // The checks run in order: MSA only for an MFM format with .msa, then HFE, then
                // WOZ keyed by cylinder, then ATR. After those come container formats, which merge
                // decoded and scanned tracks sorted by cylinder then head. Anything else gets the
                // raw data bytes.
                File.WriteAllBytes(target,
                    f != null && ext == ".msa" ? MsaImage.FromSt(data, f.Secs, f.Heads)
                    : masters != null ? HfeDisk.Build(masters)
                    : raws != null ? WozImage.Build(raws.ToDictionary(r => r.Key.Item1, r => r.Value), true, "RetroFluxer " + AppVersion)
                    : ext == ".atr" ? AtrImage.Wrap(data, 128)
                    : def != null && ContainerImage.CanSave(ext)
                        ? ContainerImage.Save(ext, ContainerTracks(def, data, results)
                            .Concat(scanned)
                            .OrderBy(t => t.Item1)
                            .ThenBy(t => t.Item2)
                            .ToList())
                    : data);
                Prog.Value = 100;
            }
            catch (Exception ex)
            {
                // A write failure replaces the read summary and makes the whole job fail.
                summary = Loc.Tr("Speichern fehlgeschlagen: ") + ex.Message;
                ok = false;
            }
        }

        _timer.Stop();
        SetBusy(false);
        // Even a successful read lights the error LED if any track on the map ended Bad.
        SetDriveLed(!_cancelRequested && (!ok || Map.Count().GetValueOrDefault(TrackState.Bad) > 0)
            ? DriveLed.Error
            : DriveLed.Off);
        string elapsed = (DateTime.Now - _jobStart).ToString("m\\:ss");
        StatusLine.Text = Loc.TrF($"{summary}  ({elapsed} min)");
        MapSummary.Text = summary;
        Log(summary, true, !ok);
        lock (_jobLog)
            _jobLog.AppendLine(summary);
        // The log is only saved after a successful job, as the target path with ".log" appended;
        // errors writing it are ignored.
        if (_s.SaveLog && ok)
        {
            try
            {
                File.WriteAllText(target + ".log", _jobLog.ToString());
            }
            catch
            {
            }
        }
        // The sound also reflects ok, so a failed save plays the error sound.
        if (_s.PlaySound)
            (ok ? SystemSounds.Asterisk : SystemSounds.Hand).Play();
        return ok;
    }
}
