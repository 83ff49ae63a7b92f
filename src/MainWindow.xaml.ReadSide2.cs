/*
 * Runs disk reads and C64 copies on behalf of the window and reports each track's state as it
 * goes. MfmReadCall.Run uses DefDisk.Read when no MfmFormat is set and MfmDisk.Read otherwise,
 * with MfmReadJob.OnProgress as the callback. C64CopyJob, C64WriteCall and C64FlippyReadJob call
 * C64Disk the same way and route progress to OnFluxProgress. UI work is posted to the owner's
 * Dispatcher, and each call is given a lambda that reads owner._cancelRequested.
 */
using System;
using System.Collections.Generic;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow
{
    private sealed class MfmReadJob
    {
        public MainWindow owner;
        public int fCyls;
        public MfmFormat f;
        public string port;
        public string drive;
        public MfmDisk.Options o;
        public ISet<(int, int)> only;
        public DiskDef def;
        public DefDisk.Options defOpt;
        public List<(int, int, IbmLayout, Dictionary<int, byte[]>)> scanned;
        public Dictionary<(int, int), (byte[], double, bool)> masters;
        public Dictionary<(int, int), byte[]> raws;

        internal void OnProgress(MfmTrackResult res, int c, int h, double pct, string line)
        {
            owner.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A null result announces that a track is starting and a non-null one reports its
                // outcome; a negative c skips the map and updates only the progress bar and log.
                if (c >= 0)
                {
                    if (res == null)
                    {
                        if (c < fCyls) owner.Map.Apply(new TrackEvent(c, h, TrackState.Busy, Loc.Tr("wird gelesen …")));
                        owner.SoundTrack(c);
                        owner.StatusLine.Text = Loc.TrF($"Diskette lesen – Zylinder {c}, Seite {h} …");
                    }
                    else if (c < fCyls)
                    {
                        // Any missing sector makes the track Bad, and a complete track that took
                        // more than one attempt is Retried; for example, 9/9 sectors after 2
                        // attempts shows as Retried.
                        var state = !res.Complete ? TrackState.Bad : res.Attempts > 1 ? TrackState.Retried : TrackState.Good;
                        string text = res.Complete
                            ? Loc.TrF($"{res.Found}/{res.Expected} Sektoren") + (res.Attempts > 1 ? Loc.TrF($" nach {res.Attempts} Versuchen") : "")
                            : Loc.TrF($"{res.Found}/{res.Expected} Sektoren · fehlt: {string.Join(", ", res.Missing)}");
                        owner.Map.Apply(new TrackEvent(c, h, state, text));
                    }
                }
                owner.Prog.Value = pct;
                if (line != null)
                {
                    owner.Log(line, false, false);
                    lock (owner._jobLog) owner._jobLog.AppendLine(line);
                }
            }));
        }
    }

    private sealed class MfmReadCall
    {
        public Action<MfmTrackResult, int, int, double, string> prog;
        public MfmReadJob job;

        internal (byte[], List<MfmTrackResult>) Run()
        {
            // Only the DefDisk path receives scanned, masters and raws, and only the MfmDisk path
            // receives the only set.
            if (job.f == null)
                return DefDisk.Read(job.port, job.drive, job.def, job.defOpt, prog, () => job.owner._cancelRequested,
                    job.scanned, job.masters, job.raws);
            return MfmDisk.Read(job.port, job.drive, job.f, job.o, prog, () => job.owner._cancelRequested, job.only);
        }
    }

    private sealed class C64CopyJob
    {
        public string port;
        public string drive;
        public bool forty;
        public CopyProtection p;
        public MainWindow owner;
        public string density;
        public string tport;
        public string tdrive;
        public bool tforty;
        public G64 g;
        public C64ReadResult res;

        internal C64ReadResult Read()
        {
            return C64Disk.Read(port, drive, forty, p,
                pr => owner.Dispatcher.BeginInvoke(new Action(() => owner.OnFluxProgress(pr))),
                () => owner._cancelRequested, density, 0);
        }
    }

    private sealed class C64WriteCall
    {
        public CopyProtection protection;
        public bool eraseFirst;
        public bool hfreq;
        public C64CopyJob job;

        internal (bool, List<string>) Run()
        {
            // job.res must already hold the source read, because its IndexOffsets are passed along
            // with the G64 in g; the target port, drive and forty flag come from the t-prefixed
            // fields.
            return C64Disk.Write(job.tport, job.tdrive, job.tforty, job.g, job.res.IndexOffsets, protection, true,
                pr => job.owner.Dispatcher.BeginInvoke(new Action(() => job.owner.OnFluxProgress(pr))),
                () => job.owner._cancelRequested, job.density, eraseFirst, hfreq, 0);
        }
    }

    private sealed partial class C64FlippyReadJob
    {
        public bool both;
        public C64ReadResult r1;
        public string port;
        public string drive;
        public bool forty;
        public CopyProtection p;
        public MainWindow owner;
        public string density;
        public C64ReadResult r2;
        public int flOff;
        public bool raw;
        public int missing;

        internal void ReadSides()
        {
            // Side one is read only when both is set; its progress is forced to head 0 and its
            // percent halved, so it fills the first half of the bar.
            if (both)
                r1 = C64Disk.Read(port, drive, forty, p,
                    pr => owner.Dispatcher.BeginInvoke(new Action(() =>
                        owner.OnFluxProgress(pr with { Head = 0, Percent = pr.Percent / 2.0 }))),
                    () => owner._cancelRequested, density, 0);
            // A cancelled first side stops here and leaves r2 unset; when both is false, r1 may be
            // null and the second side is still read.
            if (owner._cancelRequested || (r1?.Cancelled ?? false)) return;
            r2 = C64Disk.ReadFlippySide(port, drive, forty, p, OnSide2Progress, IsCancelled, density, flOff);
        }
    }
}
