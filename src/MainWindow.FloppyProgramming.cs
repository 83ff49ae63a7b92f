/*
 * Builds the read and write progress callbacks and the pre-write erase for non-flux floppy jobs.
 * The callbacks returned by MfmReadProgress and MfmWriteProgress can be called from the worker.
 * Each call is queued onto the UI thread, where it updates the track map, status line, progress
 * bar, visible log and _jobLog. ReadMfmOrDef picks the reader: DefDisk when no MFM format is
 * given, otherwise MfmDisk. Both readers share the same progress callback and cancel flag.
 * EraseBeforeWrite erases a track plan on the Greaseweazle before writing and marks the map in
 * reduced cylinder steps.
 */
using System;
using System.Collections.Generic;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow
{
    // ============================================================
    //  Non-Flux: MFM / DefDisk / boot_sect
    // ============================================================

    /// <summary>Fortschritt beim Lesen: Spur in der Übersicht, Statuszeile,
    /// Balken und Log. Spuren ab fCyls erscheinen nicht in der Übersicht.</summary>
    private Action<MfmTrackResult, int, int, double, string> MfmReadProgress(int fCyls) =>
        (res, c, h, pct, line) => Dispatcher.BeginInvoke(new Action(() => {
            // A negative cylinder means the call only carries a percent and an optional log line.
            if (c >= 0) {
                // A null result marks the start of a track read, which is shown as busy. A
                // non-null result marks a finished track.
                if (res == null) {
                    // Cylinders at or beyond fCyls still produce sound and status text but are
                    // kept off the map.
                    if (c < fCyls)
                        Map.Apply(new TrackEvent(c, h, TrackState.Busy,
                            Loc.Tr("wird gelesen …"), -1, -1, 0));
                    SoundTrack(c);
                    StatusLine.Text = Loc.TrF($"Diskette lesen – Zylinder {c}, Seite {h} …");
                }
                else if (c < fCyls) {
                    // Incomplete tracks are Bad, and complete tracks that needed more than one
                    // attempt are Retried. For example, 18/18 sectors found on attempt 2 gives
                    // Retried with the text "nach 2 Versuchen".
                    TrackState state = !res.Complete ? TrackState.Bad
                        : res.Attempts > 1 ? TrackState.Retried
                        : TrackState.Good;
                    string text = res.Complete
                        ? Loc.TrF($"{res.Found}/{res.Expected} Sektoren")
                          + (res.Attempts > 1 ? Loc.TrF($" nach {res.Attempts} Versuchen") : "")
                        : Loc.TrF($"{res.Found}/{res.Expected} Sektoren · fehlt: {string.Join(", ", res.Missing)}");
                    Map.Apply(new TrackEvent(c, h, state, text, -1, -1, 0));
                }
            }
            Prog.Value = pct;
            if (line != null) {
                Log(line, false, false);
                // Each log line is also appended to _jobLog under its lock, so the job's log
                // collects the same lines as the screen.
                lock (_jobLog)
                    _jobLog.AppendLine(line);
            }
        }));

    /// <summary>Diskette lesen: ohne MFM-Format über die Diskettenbeschreibung
    /// (DefDisk), sonst als MFM.</summary>
    private (byte[], List<MfmTrackResult>) ReadMfmOrDef(string port, string drive,
        MfmFormat f, MfmDisk.Options o, ISet<(int, int)> only,
        DiskDef def, DefDisk.Options defOpt,
        List<(int, int, IbmLayout, Dictionary<int, byte[]>)> scanned,
        Dictionary<(int, int), (byte[], double, bool)> masters,
        Dictionary<(int, int), byte[]> raws,
        Action<MfmTrackResult, int, int, double, string> prog)
    {
        // Only the DefDisk path fills scanned, masters and raws. Only the MFM path uses the only
        // set and the MFM options.
        if (f == null)
            return DefDisk.Read(port, drive, def, defOpt, prog,
                () => _cancelRequested, scanned, masters, raws);
        return MfmDisk.Read(port, drive, f, o, prog, () => _cancelRequested, only);
    }

    /// <summary>Fortschritt beim Schreiben: Spur in der Übersicht (leer,
    /// geschrieben, geprüft oder fehlerhaft), Balken und Log.</summary>
    private Action<MfmWriteResult, int, int, double, string> MfmWriteProgress(int mapCyls,
        MfmFormat f, DiskDef def, List<ContainerTrack> ctracks,
        MfmWriter.Options o, List<ScpDisk.TrackSel> erasePlan) =>
        (res, c, h, pct, line) => Dispatcher.BeginInvoke(new Action(() => {
            if (c >= 0 && res != null && c < mapCyls) {
                // A track counts as empty when no format, definition or container tracks exist and
                // the writer made no attempt on it.
                bool empty = f == null && def == null && ctracks == null && res.Attempts == 0;
                // Empty tracks show as erased if either the writer's own erase option or a
                // separate erase plan was active.
                bool erased = o.Erase || erasePlan != null;
                // Unverified tracks count as written. Only a verified track that failed becomes
                // Bad.
                TrackState state = empty
                    ? (erased ? TrackState.Erased : TrackState.Skipped)
                    : !res.Verified || res.Ok ? TrackState.Written : TrackState.Bad;
                string text = empty
                    ? (erased ? Loc.Tr("leer · gelöscht") : Loc.Tr("leer · übersprungen"))
                    : !res.Verified ? Loc.Tr("geschrieben (ohne Prüfung)")
                    : res.Ok ? Loc.Tr("geschrieben und geprüft")
                        + (res.Attempts > 1 ? Loc.TrF($" nach {res.Attempts} Versuchen") : "")
                    : f != null || def != null || ctracks != null
                        ? Loc.TrF($"Prüfung fehlgeschlagen · Sektor {string.Join(", ", res.Bad)}")
                        : Loc.Tr("Prüfung fehlgeschlagen · Spur weicht vom Abbild ab");
                Map.Apply(new TrackEvent(c, h, state, text, -1, -1, 0));
            }
            Prog.Value = pct;
            if (line != null) {
                Log(line, false, false);
                lock (_jobLog)
                    _jobLog.AppendLine(line);
            }
        }));

    /// <summary>Vor dem Schreiben die Spuren des Löschplans löschen. Nur jede
    /// eraseStep-te Spur erscheint in der Übersicht.</summary>
    private void EraseBeforeWrite(string port, string drive, bool hardSec,
        List<ScpDisk.TrackSel> erasePlan, bool wholeHf, int eraseStep, int mapCyls)
    {
        using var gw = new Greaseweazle(port) { HardSectored = hardSec };
        try {
            gw.SelectDrive(drive);
            gw.SeekTo(0, 0);
            // This is the same plausibility check as in EraseTracks: revolution times outside
            // 0.1–0.3 s become 0.2 s.
            double rev = gw.ReadTrack(1).RevolutionSeconds;
            if (rev < 0.1 || rev > 0.3)
                rev = 0.2;
            foreach (ScpDisk.TrackSel t in erasePlan) {
                if (_cancelRequested)
                    return;
                gw.SeekTo(t.PhysCyl, t.PhysHead);
                if (wholeHf)
                    gw.EraseTrackHighFreq(rev);
                else
                    gw.EraseTrack(rev * 1.05);
                ScpDisk.TrackSel tt = t;
                Dispatcher.BeginInvoke(new Action(() => {
                    // Erase cylinders map to map cylinders by eraseStep, which must not be zero.
                    // With step 2, cylinder 10 marks map cylinder 5 and cylinder 11 marks nothing,
                    // and quotients of mapCyls or more are skipped.
                    if (tt.Cyl % eraseStep == 0 && tt.Cyl / eraseStep < mapCyls)
                        Map.Apply(new TrackEvent(tt.Cyl / eraseStep, tt.Head, TrackState.Erased,
                            wholeHf ? Loc.Tr("gelöscht (Hochfrequenz)") : Loc.Tr("gelöscht"),
                            -1, -1, 0));
                    // The sound plays once per cylinder, on head 0 only.
                    if (tt.Head == 0)
                        SoundTrack(tt.Cyl);
                    StatusLine.Text = Loc.TrF($"Diskette löschen – Zylinder {tt.Cyl}, Seite {tt.Head} …");
                }));
            }
        }
        finally {
            // The head is parked at cylinder 0 even after a cancel or a failure, and Release still
            // runs if that seek throws.
            try { gw.SeekTo(0, 0); } catch { }
            gw.Release();
        }
    }
}
