/*
 * Erases disks and writes images track by track, turning each track's outcome into map, sound,
 * progress and status updates. NativeEraseJob.Run and MfmWriteJob.EraseTracks open the device,
 * measure one revolution and then seek and erase each planned track. MfmWriteCall.Run hands the
 * chosen writer the OnProgress and OnPhase callbacks of its MfmWriteJob. Every UI change is posted
 * through the owner's Dispatcher, and every track loop checks owner._cancelRequested between
 * tracks.
 */
using System;
using System.Collections.Generic;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow
{
    private sealed partial class NativeEraseJob
    {
        internal void Run()
        {
            // The using declaration disposes dev only after the finally block below has parked the
            // head and released the drive.
            using var dev = new Greaseweazle(port) { HardSectored = hardSec };
            try
            {
                dev.SelectDrive(drive);
                dev.SeekTo(0, 0);
                // This single read at cylinder 0, head 0 is used only for its measured revolution
                // time, which sizes every erase below.
                double rev = dev.ReadTrack(1).RevolutionSeconds;
                if (rev is < 0.1 or > 0.3) rev = 0.2; // RPM not detected → 300 RPM
                // Loop order is cycle, then pass, then plan entry, so each pass sweeps the whole
                // plan before the next pass begins.
                for (int cycle = 0; cycle < cycles; cycle++)
                    foreach (bool highFreq in passes)
                        foreach (var tt in plan)
                        {
                            // Returning here still runs the finally block, so a cancelled erase
                            // also parks the head at cylinder 0 and releases the drive.
                            if (owner._cancelRequested) return;
                            dev.SeekTo(tt.PhysCyl, tt.PhysHead);
                            // A high-frequency pass erases for one revolution, and a normal pass
                            // erases for rev × revs (at least 1) plus 5%; for example, 0.2 s and
                            // revs 2 give 0.42 s.
                            if (highFreq) dev.EraseTrackHighFreq(rev);
                            else dev.EraseTrack(rev * Math.Max(1, revs) * 1.05);
                            // The counter is copied into done so that the queued callback reports
                            // this step's count, not whatever n has reached by the time the
                            // Dispatcher runs it.
                            int done = ++n;
                            owner.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                owner.Map.Apply(new TrackEvent(tt.Cyl, tt.Head, TrackState.Erased,
                                    highFreq ? Loc.Tr("gelöscht (Hochfrequenz)") : Loc.Tr("gelöscht")));
                                if (tt.Head == 0) owner.SoundTrack(tt.Cyl);
                                owner.Prog.Value = done * 100.0 / total;
                                owner.StatusLine.Text = Loc.TrF($"Diskette löschen – Zylinder {tt.Cyl}, Seite {tt.Head} …");
                            }));
                        }
            }
            finally
            {
                // Errors from homing the head are swallowed so that Release still runs when the
                // device fails mid-job.
                try { dev.SeekTo(0, 0); } catch { }
                dev.Release();
            }
        }
    }

    /// <summary>
    /// MfmWriteCall.Run checks f, def and ctracks in that order and uses the first one that is not
    /// null, falling back to imageTracks; OnProgress and OnPhase read the same fields to pick
    /// labels.
    /// </summary>
    private sealed class MfmWriteJob
    {
        public MainWindow owner;
        public int mapCyls;
        public MfmFormat f;
        public DiskDef def;
        public List<ContainerTrack> ctracks;
        public MfmWriter.Options o;
        public List<ScpDisk.TrackSel> erasePlan;
        public string port;
        public bool hardSec;
        public string drive;
        public bool wholeHf;
        public int eraseStep;
        public byte[] img;
        public DefDisk.Options defOpt;
        public List<ImageTrack> imageTracks;

        internal void OnProgress(MfmWriteResult res, int c, int h, double pct, string line)
        {
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (c >= 0 && res != null && c < mapCyls)
                {
                    // A track counts as blank only on the image-track path (f, def and ctracks all
                    // null) when the writer made no attempt on it; it then shows as erased if any
                    // erase was requested and as skipped otherwise.
                    bool blank = f == null && def == null && ctracks == null && res.Attempts == 0;
                    bool erased = o.Erase || erasePlan != null;
                    var state = blank
                        ? (erased ? TrackState.Erased : TrackState.Skipped)
                        : (!res.Verified || res.Ok ? TrackState.Written : TrackState.Bad);
                    // A failed verification lists the bad sector numbers only for sector-based
                    // sources, while the image-track path reports only that the track differs from
                    // the image.
                    string text = blank
                        ? (erased ? Loc.Tr("leer · gelöscht") : Loc.Tr("leer · übersprungen"))
                        : !res.Verified ? Loc.Tr("geschrieben (ohne Prüfung)")
                        : res.Ok ? Loc.Tr("geschrieben und geprüft") + (res.Attempts > 1 ? Loc.TrF($" nach {res.Attempts} Versuchen") : "")
                        : f != null || def != null || ctracks != null
                            ? Loc.TrF($"Prüfung fehlgeschlagen · Sektor {string.Join(", ", res.Bad)}")
                            : Loc.Tr("Prüfung fehlgeschlagen · Spur weicht vom Abbild ab");
                    owner.Map.Apply(new TrackEvent(c, h, state, text));
                }
                owner.Prog.Value = pct;
                if (line != null)
                {
                    owner.Log(line, false, false);
                    lock (owner._jobLog) owner._jobLog.AppendLine(line);
                }
            }));
        }

        internal void OnPhase(int c, int h, MfmWriter.Phase ph)
        {
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The Erase phase marks the track Erased as soon as it starts, while Write and
                // Verify both show Busy and differ only in their text; Verify alone plays no
                // sound.
                var (state, text, status) = ph switch
                {
                    MfmWriter.Phase.Erase => (TrackState.Erased, Loc.Tr("wird gelöscht …"),
                        Loc.TrF($"Spur löschen – Zylinder {c}, Seite {h} …")),
                    MfmWriter.Phase.Write => (TrackState.Busy, Loc.Tr("wird geschrieben …"),
                        Loc.TrF($"Abbild schreiben – Zylinder {c}, Seite {h} …")),
                    _ => (TrackState.Busy, Loc.Tr("wird geprüft …"),
                        Loc.TrF($"Spur prüfen – Zylinder {c}, Seite {h} …")),
                };
                if (c < mapCyls) owner.Map.Apply(new TrackEvent(c, h, state, text));
                if (ph != MfmWriter.Phase.Verify) owner.SoundTrack(c);
                owner.StatusLine.Text = status;
            }));
        }

        internal void EraseTracks()
        {
            using var dev = new Greaseweazle(port) { HardSectored = hardSec };
            try
            {
                dev.SelectDrive(drive);
                dev.SeekTo(0, 0);
                double rev = dev.ReadTrack(1).RevolutionSeconds;
                if (rev is < 0.1 or > 0.3) rev = 0.2; // RPM not detected → 300 RPM
                foreach (var tt in erasePlan)
                {
                    if (owner._cancelRequested) return;
                    dev.SeekTo(tt.PhysCyl, tt.PhysHead);
                    if (wholeHf) dev.EraseTrackHighFreq(rev);
                    else dev.EraseTrack(rev * 1.05);
                    owner.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Physical cylinders map to map rows by eraseStep: with eraseStep 2,
                        // cylinder 6 marks row 3 and cylinder 7 marks nothing, though the sound
                        // still uses the physical cylinder.
                        if (tt.Cyl % eraseStep == 0 && tt.Cyl / eraseStep < mapCyls)
                            owner.Map.Apply(new TrackEvent(tt.Cyl / eraseStep, tt.Head, TrackState.Erased,
                                wholeHf ? Loc.Tr("gelöscht (Hochfrequenz)") : Loc.Tr("gelöscht")));
                        if (tt.Head == 0) owner.SoundTrack(tt.Cyl);
                        owner.StatusLine.Text = Loc.TrF($"Diskette löschen – Zylinder {tt.Cyl}, Seite {tt.Head} …");
                    }));
                }
            }
            finally
            {
                try { dev.SeekTo(0, 0); } catch { }
                dev.Release();
            }
        }
    }

    private sealed class MfmWriteCall
    {
        public Action<MfmWriteResult, int, int, double, string> progress;
        public Action<int, int, MfmWriter.Phase> phase;
        public MfmWriteJob job;

        /// <summary>
        /// Every writer gets the same progress and phase callbacks, plus a lambda that re-reads the
        /// owner's cancel flag each time it is called.
        /// </summary>
        internal List<MfmWriteResult> Run()
        {
            if (job.f != null)
                return MfmWriter.Write(job.port, job.drive, job.f, job.img, job.o, progress, () => job.owner._cancelRequested, phase);
            if (job.def != null)
                return DefDisk.Write(job.port, job.drive, job.def, job.img, job.defOpt, progress, () => job.owner._cancelRequested, phase);
            if (job.ctracks != null)
                return DefDisk.WriteTracks(job.port, job.drive, job.ctracks, job.defOpt, progress, () => job.owner._cancelRequested, phase);
            return TrackImageWriter.Write(job.port, job.drive, job.imageTracks, job.o, progress, () => job.owner._cancelRequested, phase);
        }
    }
}
