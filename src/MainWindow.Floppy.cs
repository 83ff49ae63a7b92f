/*
 * Writes C64 disk images side by side and erases track plans on a Greaseweazle, reporting each
 * step to the window. C64WriteSides runs C64Disk.Write for the front and then
 * C64Disk.WriteFlippySide for the back, each from this method's thread. Their progress callbacks
 * are queued onto the UI thread through Dispatcher.BeginInvoke. EraseTracks first measures the
 * drive's revolution time and then erases every planned track for each cycle and each pass. Both
 * methods stop early once _cancelRequested becomes true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow
{
    // ============================================================
    //  Non-Flux: DefDisk (C64, Amiga …)
    // ============================================================

    /// <summary>C64-Abbild schreiben: erst Seite 1, dann (Flippy) die Rückseite.
    /// Beide Seiten → Fortschritt je zur Hälfte, Fehler mit Seitenangabe.</summary>
    /// <returns>True, wenn alle geschriebenen Seiten in Ordnung sind.</returns>
    private bool C64WriteSides(string port, string drive, bool forty,
        G64 side1, IDictionary<int, int> index1, CopyProtection p1,
        G64 side2, CopyProtection p2, int flOff, bool verify, bool both,
        string density, bool eraseFirst, bool hfreq, List<string> failed)
    {
        bool ok = true;
        if (side1 != null) {
            // When both sides are written, side 1 reports as head 0 and its percent is halved, so
            // a report of 40 shows as 20 on the bar.
            var (ok1, fails1) = C64Disk.Write(port, drive, forty, side1, index1, p1, verify,
                pr => Dispatcher.BeginInvoke(new Action(() => OnFluxProgress(both
                    ? pr with { Head = 0, Percent = pr.Percent / 2 }
                    : pr))),
                () => _cancelRequested, density, eraseFirst, hfreq, 0);
            ok &= ok1;
            // When both sides are written, each failure entry goes through FlippySide1 before
            // being added, so the list can tell the sides apart.
            failed.AddRange(both ? fails1.Select(FlippySide1) : fails1);
        }
        // A cancel during side 1 skips side 2 entirely, and ok keeps the side 1 result.
        if (side2 != null && !_cancelRequested) {
            // Side 2 reports as head 1 and fills the upper half of the bar, so 60 becomes 50 + 30
            // = 80. Only this side gets flOff, while side 1 passes 0.
            var (ok2, fails2) = C64Disk.WriteFlippySide(port, drive, forty, side2, p2, verify,
                pr => Dispatcher.BeginInvoke(new Action(() => OnFluxProgress(both
                    ? pr with { Head = 1, Percent = 50 + pr.Percent / 2 }
                    : pr))),
                () => _cancelRequested, density, eraseFirst, hfreq, flOff);
            ok &= ok2;
            failed.AddRange(both ? fails2.Select(FlippySide2) : fails2);
        }
        // Stays true when neither side is non-null.
        return ok;
    }

    /// <summary>Spuren nach Plan löschen, in mehreren Durchgängen und je Durchgang
    /// normal oder mit Hochfrequenz. Die Übersicht zeigt jede gelöschte Spur.</summary>
    private void EraseTracks(string port, string drive, List<ScpDisk.TrackSel> plan,
        int revs, int cycles, bool hardSec, bool[] passes, int total)
    {
        // Counts erase calls across all cycles and passes, so the bar reaches 100 only when total
        // equals plan.Count × passes.Length × cycles.
        int n = 0;
        using var gw = new Greaseweazle(port) { HardSectored = hardSec };
        try {
            gw.SelectDrive(drive);
            gw.SeekTo(0, 0);
            // Revolution times outside 0.1–0.3 s are treated as implausible and replaced by 0.2 s.
            double rev = gw.ReadTrack(1).RevolutionSeconds;
            if (rev < 0.1 || rev > 0.3)
                rev = 0.2;
            for (int cycle = 0; cycle < cycles; cycle++) {
                foreach (bool hf in passes) {
                    foreach (ScpDisk.TrackSel t in plan) {
                        if (_cancelRequested)
                            return;
                        gw.SeekTo(t.PhysCyl, t.PhysHead);
                        if (hf)
                            gw.EraseTrackHighFreq(rev);
                        else
                            gw.EraseTrack(rev * Math.Max(1, revs) * 1.05);
                        // The deferred UI action runs later, after n may have moved on, so the
                        // count is copied here along with the track and pass.
                        int done = ++n;
                        ScpDisk.TrackSel tt = t;
                        bool highFreq = hf;
                        Dispatcher.BeginInvoke(new Action(() => {
                            Map.Apply(new TrackEvent(tt.Cyl, tt.Head, TrackState.Erased,
                                highFreq ? Loc.Tr("gelöscht (Hochfrequenz)") : Loc.Tr("gelöscht"),
                                -1, -1, 0));
                            // The sound plays only for head 0, so each cylinder sounds once per
                            // pass.
                            if (tt.Head == 0)
                                SoundTrack(tt.Cyl);
                            Prog.Value = done * 100.0 / total;
                            StatusLine.Text = Loc.TrF($"Diskette löschen – Zylinder {tt.Cyl}, Seite {tt.Head} …");
                        }));
                    }
                }
            }
        }
        finally {
            // Even after a cancel or an exception the head returns to cylinder 0. A failing seek
            // is ignored so that Release still runs.
            try { gw.SeekTo(0, 0); } catch { }
            gw.Release();
        }
    }
}
