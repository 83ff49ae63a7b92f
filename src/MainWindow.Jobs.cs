using System.Windows.Threading;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

// The workers of the program's own read, write and erase paths: the calls from NativeEraseRead
// and NativeWrite go through the work classes (NativeWriteCall/NativeWriteProgress/
// NativeWritePhase, NativeEraseJob, StxReadJob, CatalogCheck, C64FlippyReadJob, MfmReadJob), which
// carry their steps.
public partial class MainWindow
{
    /// <summary>Der laufende Schreibauftrag, den Fortschritt und Phasen auf die Karte bringen.</summary>
    private NativeWriteJob? _nativeWrite;
    /// <summary>Der Löschplan des laufenden Schreibauftrags (null: ohne Löschen vorab).</summary>
    private List<ScpDisk.TrackSel>? _nativeErasePlan;
    /// <summary>Der laufende Leseauftrag.</summary>
    private MfmReadJob? _readJob;

    /// <summary>Schreibt mit dem passenden Schreiber (MFM, Diskdef, Spurabbild, Container).</summary>
    private List<MfmWriteResult> RunNativeWrite(string port, string drive, byte[] img, MfmFormat? f, DiskDef? def,
        List<ContainerTrack>? ctracks, List<ImageTrack>? imageTracks, MfmWriter.Options o, DefDisk.Options? defOpt, bool hardSec,
        Action<MfmWriteResult, int, int, double, string> progress, Action<int, int, MfmWriter.Phase> phase)
    {
        var job = _nativeWrite = new NativeWriteJob
        {
            owner = this, mapCyls = Map.FormatCylinders, f = f, def = def, ctracks = ctracks, imageTracks = imageTracks,
            o = o with { HardSectors = o.HardSectors || hardSec }, defOpt = defOpt, erasePlan = _nativeErasePlan,
            port = port, drive = drive, img = img,
        };
        return new NativeWriteCall { job = job, progress = progress, phase = phase }.Run();
    }

    private void OnNativeWriteProgress(MfmWriteResult r, int c, int h, double pct, string line)
    {
        if (_nativeWrite is { } job)
            Dispatcher.BeginInvoke(new NativeWriteProgress { res = r, c = c, h = h, pct = pct, line = line, job = job }.ShowProgress);
    }

    private void OnNativeWritePhase(int c, int h, MfmWriter.Phase ph)
    {
        if (_nativeWrite is { } job)
            Dispatcher.BeginInvoke(new NativeWritePhase { c = c, h = h, ph = ph, job = job }.ShowPhase);
    }

    /// <summary>Löscht vor dem Schreiben die ganze Diskette nach Plan.</summary>
    private void EraseWholeDisk(string port, string drive, List<ScpDisk.TrackSel> plan, bool wholeHf, bool hardSec, int eraseStep)
    {
        _nativeErasePlan = plan;
        EraseBeforeWrite(port, drive, hardSec, plan, wholeHf, eraseStep, Map.FormatCylinders);
    }

    private void RunNativeErase(string port, string drive, List<ScpDisk.TrackSel> plan, bool[] passes, int revs, int cycles, int total, bool hardSec)
        => new NativeEraseJob { owner = this, port = port, drive = drive, plan = plan, passes = passes, revs = revs, cycles = cycles, total = total, hardSec = hardSec }.Run();

    private (byte[], List<MfmTrackResult>) RunNativeRead(string port, string drive, MfmFormat? f, DiskDef? def, MfmDisk.Options o,
        DefDisk.Options? defOpt, ISet<(int, int)>? only, int fCyls, List<(int, int, IbmLayout, Dictionary<int, byte[]>)> scanned,
        Dictionary<(int, int), (byte[], double, bool)>? masters, Dictionary<(int, int), byte[]>? raws,
        Action<MfmTrackResult, int, int, double, string> prog)
    {
        var job = _readJob = new MfmReadJob
        {
            owner = this, fCyls = fCyls, f = f, port = port, drive = drive, o = o, only = only, def = def, defOpt = defOpt,
            scanned = scanned, masters = masters, raws = raws,
        };
        return new MfmReadCall { job = job, prog = prog }.Run();
    }

    private void ReportNativeRead(MfmTrackResult r, int c, int h, double pct, string note) => _readJob?.OnProgress(r, c, h, pct, note);

    /// <summary>Schreibt ein Sektor-, Container- oder Spurabbild mit dem eigenen Schreiber.</summary>
    private Task<bool> RunNativeWriteAsync(MfmFormat? f, string file, List<ImageTrack>? trackMap = null, DiskDef? defFormat = null, List<ContainerTrack>? ctracks = null)
    {
        _nativeErasePlan = null;
        return NativeWriteImageAsync(f, defFormat, ctracks, trackMap, file);
    }

    /// <summary>Legt aus einer Diskette (source null) oder einem Flux-Abbild eine STX-Datei an.</summary>
    private Task<bool> RunStxAsync(string path, string? source) => ReadStxAsync(source, path);

    private void ReadStxTracks(string? source, string path, List<(int Cyl, int Head)> todo, int heads, MfmDisk.Options o, string port, string drive)
        => new StxReadJob { heads = heads, owner = this, source = source, port = port, o = o, drive = drive, todo = todo, path = path }.CreateStx();

    /// <summary>Schreibt Seite 1 und/oder Seite 2 (Flippy-Mod) einer C64-Diskette.</summary>
    private async Task<(bool Ok, List<string> Failed, string? Error)> RunC64SidesAsync(G64? side1, G64? side2,
        IDictionary<int, int>? index1, CopyProtection p1, CopyProtection p2, bool verify, bool eraseFirst, bool hfreq)
    {
        string port = FluxPort, drive = CurrentDrive, density = DensityMode;
        bool forty = DriveType == "525_40", both = side1 != null && side2 != null;
        int flOff = FlippyOffset;
        var failed = new List<string>();
        try
        {
            bool ok = await Task.Run(() => C64WriteSides(port, drive, forty, side1, index1, p1, side2, p2, flOff,
                verify, both, density, eraseFirst, hfreq, failed));
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
            return (ok, failed, null);
        }
        catch (Exception ex) { return (false, failed, Loc.TrText(ex.Message)); }
    }

    // ---------------------------------------------------------------- Flux jobs (C64)

    /// <summary>Vor einem Flux-Auftrag: nichts läuft und ein Gerät ist da.</summary>
    private bool PrepareFlux()
    {
        if (_busy) return false;
        if (FluxPort != "") return true;
        WriteFailed(Loc.Tr("Der Anschluss des Greaseweazle ist unbekannt. Bitte links „Anschluss“ wählen oder das Gerät neu suchen."));
        return false;
    }

    /// <summary>Beginnt einen Flux-Auftrag: Karte mit Spuren ab 1 (C64), Uhr, Licht.</summary>
    private void BeginFluxJob(string title, int heads, bool flippy = false)
    {
        SetBusy(true);
        SetDriveLed(DriveLed.Active);
        _cancelRequested = SeriesStopped;
        _jobLog.Clear();
        _jobStart = DateTime.Now;
        ElapsedText.Text = "0:00";
        MapSummary.Text = "";
        _timer.Start();
        Map.OneBased = true;
        // The 1571 reads both sides with 35 tracks each; otherwise up to track 42.
        Map.Reset(heads == 2 && !flippy ? 35 : 42, Math.Max(1, heads));
        if (flippy) Map.SideTitles = Enumerable.Range(0, heads).Select(FlippySideTitle).ToArray();
        MapSubtitle.Text = title;
        Prog.Value = 0;
        Prog.IsIndeterminate = false;
        StatusLine.Text = title + " …";
    }

    /// <summary>Ein Schritt eines C64-Flux-Auftrags: Halbspuren stehen in der Zelle ihrer Spur.</summary>
    private void OnFluxProgress(C64Progress pr)
    {
        int cyl = pr.HalfIndex / 2, head = Math.Max(0, pr.Head);
        // A half track only shows when it carries something; an empty one leaves its track's cell.
        if (pr.HalfIndex % 2 == 0 || pr.State is not (TrackState.Skipped or TrackState.Unknown or TrackState.Empty))
            Map.Apply(new TrackEvent(cyl, head, pr.State, Loc.TrText(pr.Detail), pr.Found));
        if (pr.State == TrackState.Busy)
        {
            SoundTrack(cyl);
            StatusLine.Text = Loc.TrF($"Spur {cyl + 1}{(pr.HalfIndex % 2 == 1 ? ",5" : "")}, Seite {head + 1} …");
        }
        else if (pr.Detail.Length > 0)
        {
            string line = $"T{cyl + 1}{(pr.HalfIndex % 2 == 1 ? ".5" : "")}{(head > 0 ? $" S{head + 1}" : "")}: {pr.Detail}";
            Log(Loc.TrText(line));
            lock (_jobLog) _jobLog.AppendLine(line);
        }
        Prog.Value = Math.Min(100, pr.Percent * _fluxPctScale);
    }

    /// <summary>Beendet einen Flux-Auftrag mit der Meldung.</summary>
    private void EndFluxJob(string msg, bool ok)
    {
        if (_cancelRequested) Map.SettleBusy(TrackState.Unknown, "abgebrochen");
        else if (!ok) Map.SettleBusy(TrackState.Bad, "fehlgeschlagen");
        else Prog.Value = 100;
        _timer.Stop();
        SetBusy(false);
        SetDriveLed(!_cancelRequested && !ok ? DriveLed.Error : DriveLed.Off);
        StatusLine.Text = Loc.TrF($"{Loc.TrText(msg)}  ({DateTime.Now - _jobStart:m\\:ss} min)");
        MapSummary.Text = Loc.TrText(msg);
        Log(msg, true, !ok);
        lock (_jobLog) _jobLog.AppendLine(msg);
        _seriesWrite?.Set(ok, msg);
        if (_s.PlaySound) (ok ? System.Media.SystemSounds.Asterisk : System.Media.SystemSounds.Hand).Play();
    }

    private sealed partial class NativeEraseJob
    {
        public MainWindow owner = null!;
        public string port = "", drive = "";
        public bool hardSec;
        public int cycles, revs, n, total;
        public bool[] passes = Array.Empty<bool>();
        public List<ScpDisk.TrackSel> plan = new();
    }

    private sealed partial class C64FlippyReadJob
    {
        /// <summary>Fortschritt der Rückseite: mit beiden Seiten als Kopf 1 in der zweiten Hälfte.</summary>
        private void OnSide2Progress(C64Progress pr) => owner.Dispatcher.BeginInvoke(new Action(() =>
            owner.OnFluxProgress(pr with { Head = both ? 1 : 0, Percent = both ? 50 + pr.Percent / 2 : pr.Percent })));

        private bool IsCancelled() => owner._cancelRequested;
    }
}
