/*
 * Holds two result classes for a copy wizard, and adds a window method that writes a disk image to
 * a floppy in one of four ways: a built-in MFM format, a disk definition, a list of container
 * tracks, or a track file of its own. The method reads the image bytes and works out the track map
 * size on the UI thread. It then runs an optional whole-disk erase followed by the write on a
 * background task through DoJob. Afterwards it sorts the outcome into cancelled, failed, or
 * written with a count of bad and retried tracks. It resets the busy UI and drive LED, and returns
 * whether the write succeeded.
 */
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using RetroFluxer.Controls;
using RetroFluxer.Services;
using SharpCompress;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Readers;
using static RetroFluxer.Services.Loc;
using static RetroFluxer.Services.Profiles;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using FontFamily = System.Windows.Media.FontFamily;
using IDataObject = System.Windows.IDataObject;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using ProgressBar = System.Windows.Controls.ProgressBar;
using RadioButton = System.Windows.Controls.RadioButton;
using Rectangle = System.Windows.Shapes.Rectangle;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace RetroFluxer;

/// <summary>Ergebnis des Kopierens (Kopieren-Assistent).</summary>
public sealed class WizardCopy
{
    public int Copies;
    public string? Written, SourceScp;
    public bool SwitchToRaw;
    public bool AllVerified = true;
    public string Info = "";
    public List<string> Files = [];
}

/// <summary>Ergebnis der Diskettenanalyse (Kopieren-Assistent).</summary>
public sealed class WizardAnalysis
{
    /// <summary>
    /// Marked required, so every object initializer must set Report; the other fields may stay null
    /// when an analysis does not produce them.
    /// </summary>
    public required ProtectionReport Report;
    public List<TrackReport>? Reps;
    public C64ReadResult? C64;
    public G64? G64;
    public AtxImage.Disk? Atx;
    public SortedDictionary<int, byte[]>? Woz;
    public string? Image;
    public byte[]? CopyG64;
    public List<string> Files = [];
    public string Title = "";
}

public partial class MainWindow : IDriveHost
{
    /// <summary>MFM auf die Diskette schreiben − als Vorlage, beliebiges Format oder eigene Spur-Datei.</summary>
    private async Task<bool> RunMfmWrite(MfmFormat? f, DiskDef? def, List<ContainerTrack>? ctracks, List<ImageTrack>? imageTracks, string file)
    {
        // Image bytes are read only when a format or a definition is given; otherwise img stays
        // empty and is passed on as is.
        byte[] img = [];
        if (f is not null || def is not null)
        {
            try
            {
                img = MfmDisk.LoadImage(file);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Tr("Abbild konnte nicht gelesen werden: ") + ex.Message, "RetroFluxer");
                return false;
            }
        }

        // A format or definition fixes the size; otherwise the highest track cylinder plus one is
        // used, with a floor of 40 or 80. For example, container tracks up to cylinder 34 give
        // max(40, 35) = 40, and an own track file with step 1 and cylinders up to 81 gives max(80,
        // 82) = 82. When neither f nor def is set, one of the track lists must be non-null and
        // non-empty, or Max throws.
        int mapCyls = f?.Cyls ?? def?.Cyls ?? (ctracks is null
            ? Math.Max(NativeTrackStep == 2 ? 40 : 80, imageTracks!.Max(t => t.Cyl) + 1)
            : Math.Max(40, ctracks.Max(t => t.Cyl) + 1));
        // ctracks?.Max(...) + 1 is null when ctracks is null, so the head count then falls through
        // to imageTracks.
        int mapHeads = f?.Heads ?? def?.Heads ?? (ctracks?.Max(t => t.Head) + 1 ?? imageTracks!.Max(t => t.Head) + 1);
        // For a track file the target name is its upper-cased extension, so "disk.hfe" becomes
        // "HFE".
        string targetName = f is not null ? f.Id
            : def is not null ? def.Name
            : Path.GetExtension(file).TrimStart('.').ToUpperInvariant();   // eigene Spur-Datei
        SetBusy(true);
        SetDriveLed(DriveLed.Active);
        // The cancel flag is cleared before the job starts, so a cancel from an earlier job cannot
        // stop this one.
        _cancelRequested = false;
        _jobLog.Clear();
        _jobStart = DateTime.Now;
        ElapsedText.Text = "0:00";
        MapSummary.Text = "";
        _timer.Start();
        Map.OneBased = false;
        Map.Reset(mapCyls, mapHeads);
        Prog.Value = 0; Prog.IsIndeterminate = false;
        MapSubtitle.Text = f is not null ? TrText(Profiles.TextOf(f.Id)) + Tr(" · eigener MFM-Schreiber")
            : def is not null ? TrText(Profiles.TextOf(def.Name)) + Tr(" · eigener Schreiber")
            : targetName + Tr(" · eigener Spur-Schreiber");
        StatusLine.Text = Tr("Abbild schreiben") + " …";
        // Options follow the same order of precedence as the map size: format, then definition,
        // then container tracks, then track file.
        Options o = f is not null ? NativeWriteOptions(f) : def is not null ? NativeWriteOptions(def)
            : ctracks is not null ? NativeWriteOptions(NativeOptions(mapCyls)) : NativeTrackOptions();
        bool wholeHf = WriteHfreq;
        List<string>? erasePlan = null;
        // Erasing first is skipped when the mode is already "erase".
        if (WriteEraseFirst && Mode != "erase")
        {
            // When only some tracks are written (Only set), each track is erased just before it is
            // written instead of erasing the whole disk.
            if (o.Only is not null)
                o = o with { Erase = true, EraseHighFreq = wholeHf };   // einzelne Spuren: jede vor dem Schreiben löschen
            else
            {
                // Ganze Diskette vorher löschen.
                int step4 = Math.Max(1, o.Step);
                // The last cylinder is counted in physical steps and capped at 83. For example, 40
                // map cylinders at step 2 give 78, and with EraseCyls = 80 the result is min(83,
                // max(79, 78)) = 79, giving the spec "c=0-79:h=0-1".
                int last4 = Math.Min(83, Math.Max(EraseCyls - 1, (mapCyls - 1) * step4));
                var specs = new List<string> { $"c=0-{last4}", $"h=0-{mapHeads - 1}" };
                AddHeadOffsets(specs, "");
                erasePlan = ScpDisk.Plan(string.Join(":", specs), 81, 2);
            }
        }
        // Only the definition and container-track writes use defOpt, and both dereference it with
        // !, so it is null exactly when those paths are not taken.
        Options? defOpt = def is not null ? DefOptions(NativeOptions(def), o)
            : ctracks is not null ? DefOptions(NativeOptions(mapCyls), o) : null;
        // Port, drive and hard-sector setting are copied into locals here, so the background
        // lambdas use fixed values.
        string port = FluxPort;
        int drive = CurrentDrive;
        bool hardSec = HardSectorsOn;
        int eraseStep = Math.Max(1, o.Step);
        string header = $"RetroFluxer {(f is not null ? "MFM-" : def is not null ? "" : "Spur-")}Schreiber: {targetName} · Laufwerk {drive} · {(o.Verify ? $"Prüfung, {o.Retries} Wiederholungen" : "ohne Prüfung")}" +
            (erasePlan is not null ? (wholeHf ? $" · vorher ganze Diskette löschen (HF, {erasePlan.Count} Spuren)" : $" · vorher ganze Diskette löschen ({erasePlan.Count} Spuren)") : "") +
            (o.Erase ? (o.EraseHighFreq ? " · jede Spur vorher löschen (HF)" : " · jede Spur vorher löschen") : "") +
            (o.Step == 1 ? "" : $" · step={o.Step}") + " ← " + file;
        // The header goes both to the visible log and to the job log.
        Log(header, true, false);
        _jobLog.AppendLine(header);
        string? info = null;
        bool ok = true;
        List<MfmWriteResult>? results = null;
        string? fail = null;
        try
        {
            // An empty port throws, and the catch below turns this into the failure message.
            if (port == "") throw new InvalidOperationException(Tr("Kein Greaseweazle gefunden."));
            Action<MfmWriteResult, int, int, double, string> progress = JobProgress;
            Action<int, int, MfmWriter.Phase> phase = TrackPhase;
            if (erasePlan is not null)
            {
                // Erasing finishes before writing begins; the write below is started only if no
                // cancel came in during the erase.
                await Task.Run(() => DoJob(() => HfErase.Erase(port, erasePlan, WarmUpLeadIn, eraseStep, null, null, drive, hardSec), 576, hardSec));
                if (!_cancelRequested) Log(TrF($"Diskette gelöscht ({erasePlan.Count} Spuren) – jetzt wird geschrieben."), true, false);
            }
            if (!_cancelRequested)
                results = await Task.Run(() => DoJob(() => f is not null ? MfmDisk.Write(port, f, img, o, progress, phase, drive, hardSec)
                    : def is not null ? MfmDisk.Write(port, def, img, defOpt!, progress, phase, true, drive, hardSec)
                    : ctracks is not null ? MfmDisk.Write(port, ctracks, img, mapCyls, defOpt!, progress, phase, true, drive, hardSec)
                                          : MfmDisk.Write(port, imageTracks!, mapCyls, mapHeads, o, progress, phase, drive, hardSec), eraseStep,
                    hardSec));
        }
        catch (Exception ex) { fail = ex.Message; }
        // Without this, progress updates still queued could land after SettleBusy and overwrite
        // the final map state.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);   // ausstehende Fortschrittsmeldungen zuerst abarbeiten lassen

        // A cancel takes precedence over a failure, so a job that was cancelled and then threw is
        // reported as cancelled.
        if (_cancelRequested) { Map.SettleBusy(TrackState.Unknown, "abgebrochen"); info = Tr("Abgebrochen."); ok = false; Log(Tr("— abgebrochen —"), true, false); }
        else if (fail is not null || results is null) { Map.SettleBusy(TrackState.Bad, "fehlgeschlagen"); info = Tr("Schreiben fehlgeschlagen: ") + TrText(fail); ok = false; }
        else
        {
            // Only verified tracks can count as bad. Without verification every track is
            // unverified, so bad is 0 and the write counts as successful.
            int bad = results.Count(t => t.Verified && !t.Ok);
            int soft = results.Count(t => t.Verified && t.Ok && t.Attempts > 1);   // erst nach Wiederholung fehlerfrei
            info = !o.Verify ? Tr("Abbild geschrieben (ohne Prüfung).")
                : bad == 0 ? Tr("Alle Spuren geschrieben und geprüft.")
                : TrF($"{bad} Spur(en) nicht fehlerfrei – die Diskette ist an diesen Stellen schwach oder beschädigt.");
            if (soft > 0) info += TrF($" · {soft} erst nach Wiederholung");
            // Tracks that succeeded only after retries lower nothing; ok depends on bad alone.
            ok = bad == 0;
            Prog.Value = 100;
        }
        _timer.Stop();
        SetBusy(false);
        // The fault LED lights only on a real failure; a cancelled job turns the LED off.
        SetDriveLed(!_cancelRequested && !ok ? DriveLed.Fault : DriveLed.Off);
        // Elapsed time is shown as minutes and seconds, for example 125 seconds as "2:05".
        string elapsed = (DateTime.Now - _jobStart).ToString(@"m\:ss");
        StatusLine.Text = TrF($"{info}  ({elapsed} min)");
        MapSummary.Text = info;
        Log(info, true, !ok);
        lock (_jobLog) _jobLog.AppendLine(info);
        // Whether a sound plays depends on the PlaySound setting: Asterisk on success, Hand
        // otherwise.
        if (_s.PlaySound) (ok ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Hand).Play();
        // Returns false on cancel, on an exception or missing result, or on any verified track
        // that did not come out right.
        return ok;
    }
}
