/*
 * Runs the window's own disk reads for HFE, ATX and raw SCP or KryoFlux images, builds preview
 * texts for the native write paths, and holds the flags that choose a read or write path. Each
 * Run…Async method resets the busy state, timer, job log and track map on the UI thread, then
 * copies port, drive and options into locals. It then runs a blocking reader in Task.Run, whose
 * progress callback is marshalled back through Dispatcher.BeginInvoke and whose cancel delegate
 * polls _cancelRequested, the flag that Stop_Click sets. Afterwards it drains queued UI updates,
 * decides success and leaves tracks still busy in a final state. It then reports a summary to the
 * status line, map, log and optional sound.
 */
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RetroFluxer.Controls;
using RetroFluxer.Services;
using static RetroFluxer.Services.FluxImages;
namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
/// <summary>
/// Native-mode preview text.
/// </summary>
private string NativeTrackPreview()
{
    var o = NativeTrackOptions();
    var file = WriteFileBox.Text.Trim();
    // The format label is the file extension with its dot removed and upper-cased, so "game.scp"
    // shows as "SCP". The erase suffix only appears when Erase is set, and EraseHighFreq then
    // picks the high-frequency wording.
    return Loc.TrF($"RetroFluxer · eigener Spur-Schreiber: {Path.GetExtension(file).TrimStart('.').ToUpperInvariant()} · Spur für Spur, Flux auf die Drehzahl des Laufwerks umgerechnet") + "\n"
        + (o.Verify ? Loc.TrF($"jede Spur geprüft · {o.Retries} Wiederholungen") : Loc.Tr("ohne Prüfung")) + WholeErasePreview
        + (o.Erase ? o.EraseHighFreq ? Loc.Tr(" · jede Spur vorher löschen (Hochfrequenz)") : Loc.Tr(" · jede Spur vorher löschen") : "")
        + (o.Step == 2 ? Loc.Tr(" · Doppelschritt") : "") + " ← " + Path.GetFileName(file);
}
private MfmWriter.Options NativeWriteOptions(MfmFormat f) => NativeWriteOptions(NativeOptions(f));
private MfmWriter.Options NativeWriteOptions(DiskDef d) => NativeWriteOptions(NativeOptions(d));
/// <summary>
/// Retries come from WriteRetriesBox only in expert mode and only if the text parses, clamped to
/// 0–30, so "50" gives 30; otherwise the default is 3. Step, head offsets, density, reverse and
/// hard-sector settings are taken from the read options r, while the fourth argument is fixed at
/// false.
/// </summary>
private MfmWriter.Options NativeWriteOptions(MfmDisk.Options r) => new(Expert && int.TryParse(WriteRetriesBox.Text.Trim(), out var w) ? Math.Clamp(w, 0, 30) : 3, WriteVerify, r.Step, false, r.Head0Offset, r.Head1Offset, r.Density, PerTrackErase, PerTrackHfreq, TrackSelection(write: true), Expert && EraseEmptyCheck.IsChecked == true, Tg43On, PrecompSpec, r.Reverse, r.HardSectors);
/// <summary>
/// Vorschau für den eigenen MFM-Schreibpfad.
/// </summary>
private string NativeWritePreview(MfmFormat f)
{
    var o = NativeWriteOptions(f);
    return Loc.TrF($"RetroFluxer · eigener MFM-Schreiber: {Loc.TrText(Profiles.TextOf(f.Id))} · {f.Cyls} Zylinder · {f.Heads} Seite(n) · {f.Secs} × {f.Bps} Byte")
        + "\n" + (o.Verify ? Loc.TrF($"jede Spur geprüft · {o.Retries} Wiederholungen") : Loc.Tr("ohne Prüfung")) + WholeErasePreview
        + (o.Erase ? o.EraseHighFreq ? Loc.Tr(" · jede Spur vorher löschen (Hochfrequenz)") : Loc.Tr(" · jede Spur vorher löschen") : "")
        + (o.Step == 2 ? Loc.Tr(" · Doppelschritt") : "") + " ← " + Path.GetFileName(WriteFileBox.Text.Trim());
}
/// <summary>
/// IPF reads always count as raw here. A .scp or .raw target counts as raw when the raw checkbox is
/// on or native mode is enabled.
/// </summary>
private bool RawScpRead => Mode == "read" && (ReadIpf || (CurrentImageType is ".scp" or ".raw" && (ReadRawFlux || _s.NativeMfm)));
/// <summary>
/// Needs a format that MfmDisk knows and no NativeBlocker reason; otherwise another read path
/// handles the .hfe target.
/// </summary>
private bool UseNativeHfeRead => Mode == "read" && _s.NativeMfm && CurrentImageType == ".hfe" && MfmDisk.Get(_format) != null && NativeBlocker == null;

private async Task<bool> RunNativeHfeReadAsync(MfmFormat f, string path)
{
    SetBusy(true);
    SetDriveLed(DriveLed.Active);
    // The flag is reset before the worker starts, so a Stop pressed during an earlier job does not
    // cancel this one at once.
    _cancelRequested = false;
    _jobLog.Clear();
    _jobStart = DateTime.Now;
    ElapsedText.Text = "0:00";
    MapSummary.Text = "";
    _timer.Start();
    Map.OneBased = false;
    Map.Reset(f.Cyls, f.Heads);
    Prog.Value = 0;
    Prog.IsIndeterminate = false;
    MapSubtitle.Text = Loc.TrText(Profiles.TextOf(f.Id)) + Loc.Tr(" · eigener HFE-Leser");
    var o = NativeOptions(f);
    // Port and drive are read here on the UI thread, and the worker only sees these copies.
    var port = FluxPort;
    var drive = CurrentDrive;
    Log($"RetroFluxer HFE-Leser: {f.Id} · Laufwerk {drive}{(o.Step != 1 ? $" · step={o.Step}" : "")} → {path}", meta: true);
    string? error = null;
    try
    {
        // Thrown inside the try so that a missing device ends up in the same failure summary as
        // any read error.
        if (port == "") throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
        await Task.Run(() => HfeDisk.Read(port, drive, f, o, path,
            (c, h, pct, line) => Dispatcher.BeginInvoke(() =>
            {
                // A null line marks the start of a track, which shows it as busy and plays the
                // step sound. A non-null line is the finished result for that track.
                if (line == null)
                {
                    Map.Apply(new TrackEvent(c, h, TrackState.Busy, Loc.Tr("wird gelesen …")));
                    SoundTrack(c);
                    StatusLine.Text = Loc.TrF($"Diskette lesen – Zylinder {c}, Seite {h} …");
                }
                else
                {
                    // A track counts as complete only if the reader's line contains " N/N " for
                    // the format's sector count; with 9 sectors that is " 9/9 ". Anything else is
                    // shown as raw bit cells.
                    var full = line.Contains($" {f.Secs}/{f.Secs} ");
                    Map.Apply(new TrackEvent(c, h, full ? TrackState.Good : TrackState.Raw, full ? Loc.Tr("gelesen") : Loc.Tr("Bitzellen gelesen (nicht alle Sektoren erkannt)")));
                    Log(line);
                }
                Prog.Value = pct;
            }), () => _cancelRequested));
    }
    catch (Exception ex) { error = ex.Message; }
    // Awaiting an empty Background-priority call lets the progress callbacks already queued at
    // higher priority run first, so Map.Count sees every track.
    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
    var good = error == null && !_cancelRequested && File.Exists(path);
    var map = Map.Count();
    var summary = _cancelRequested ? Loc.Tr("Abgebrochen.")
        : error != null ? Loc.Tr("Lesen fehlgeschlagen: ") + Loc.TrText(error)
        : Loc.TrF($"HFE gelesen: {map.GetValueOrDefault(TrackState.Good)} Spuren mit allen Sektoren · {map.GetValueOrDefault(TrackState.Raw)} weitere als Bitzellen → {Path.GetFileName(path)}");
    // Tracks still marked busy become Empty after a cancel or Bad after a failure.
    if (!good) Map.SettleBusy(_cancelRequested ? TrackState.Empty : TrackState.Bad, _cancelRequested ? "abgebrochen" : "fehlgeschlagen");
    _timer.Stop();
    SetBusy(false);
    // The error LED is lit only for a real failure; a cancel returns the LED to idle.
    SetDriveLed(!_cancelRequested && !good ? DriveLed.Error : DriveLed.Idle);
    // Elapsed time is formatted as minutes and seconds, so 95 seconds shows as "1:35".
    StatusLine.Text = Loc.TrF($"{summary}  ({(DateTime.Now - _jobStart):m\\:ss} min)");
    MapSummary.Text = summary;
    Log(summary, true, !good);
    if (_s.PlaySound) (good ? SystemSounds.Asterisk : SystemSounds.Hand).Play();
    return good;
}
/// <summary>
/// Eigener Atari-Leser im ATX-Containerformat.
/// </summary>
private bool UseAtxRead => Mode == "read" && _s.NativeMfm && CurrentImageType == ".atx" && _format.StartsWith("atari.");

private async Task<bool> RunNativeAtxReadAsync(string path)
{
    // The null-forgiving operator relies on DiskDefs having an entry for every "atari." format
    // that UseAtxRead lets through.
    var def = DiskDefs.Get(_format)!;
    var mfm = _format == "atari.130";
    // atari.130 is read as MFM with 26 sectors per track; every other Atari format expects 18.
    var spt = mfm ? 26 : 18;
    var o = NativeOptions(def);
    // The track selection is reduced to a set of cylinder numbers. A null selection stays null, so
    // the reader is given no cylinder filter.
    var only = TrackSelection(write: false)?.Select(t => t.Item1).ToHashSet();
    SetBusy(true);
    SetDriveLed(DriveLed.Active);
    _cancelRequested = false;
    _jobLog.Clear();
    _jobStart = DateTime.Now;
    ElapsedText.Text = "0:00";
    MapSummary.Text = "";
    _timer.Start();
    Map.OneBased = false;
    // The map is set up with a single side, because every ATX track event uses head 0.
    Map.Reset(def.Cyls, 1);
    Prog.Value = 0;
    Prog.IsIndeterminate = false;
    MapSubtitle.Text = Loc.TrText(Profiles.TextOf(_format)) + Loc.Tr(" · ATX mit Sektorlage und Kopierschutz");
    var port = FluxPort;
    var drive = CurrentDrive;
    var density = DensityMode;
    // At least three revolutions are read, even if the options ask for fewer.
    var revs = Math.Max(3, o.Revs);
    Log($"RetroFluxer ATX-Leser: {_format} · Laufwerk {drive} · {revs} Umdrehungen{(o.Step != 1 ? $" · step={o.Step}" : "")} → {path}", meta: true);
    // The header also goes into _jobLog, because that buffer may later be saved beside the image.
    _jobLog.AppendLine($"RetroFluxer ATX-Leser: {_format} · Laufwerk {drive} · {revs} Umdrehungen{(o.Step != 1 ? $" · step={o.Step}" : "")} → {path}");
    string? error = null;
    AtxImage.Disk? disk = null;
    try
    {
        if (port == "") throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
        disk = await Task.Run(() => AtxImage.ReadDisk(port, drive, mfm, def.Cyls, o.Step, revs, density,
            (c, t, pct, line) => Dispatcher.BeginInvoke(() =>
            {
                if (t == null)
                {
                    Map.Apply(new TrackEvent(c, 0, TrackState.Busy, Loc.Tr("wird gelesen …")));
                    SoundTrack(c);
                    StatusLine.Text = Loc.TrF($"Diskette lesen – Spur {c} …");
                }
                else
                {
                    var (full, info) = AtxImage.Describe(t, spt);
                    // A track with no sectors is Bad. One that Describe judges complete for spt
                    // sectors is Good, and anything else is shown as Protected.
                    var state = t.Sectors.Count == 0 ? TrackState.Bad : full ? TrackState.Good : TrackState.Protected;
                    Map.Apply(new TrackEvent(c, 0, state, Loc.TrText(info)));
                    if (line != null)
                    {
                        Log(Loc.TrText(line));
                        lock (_jobLog) _jobLog.AppendLine(line);
                    }
                }
                Prog.Value = pct;
            }), () => _cancelRequested, only, o.Retries));
        // The ATX file is built and written only when the read was not cancelled, so a cancel
        // leaves no new file.
        if (!_cancelRequested) File.WriteAllBytes(path, AtxImage.Build(disk));
    }
    catch (Exception ex) { error = ex.Message; }
    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
    var good = error == null && !_cancelRequested && File.Exists(path);
    var map = Map.Count();
    var summary = _cancelRequested ? Loc.Tr("Abgebrochen.")
        : error != null ? Loc.Tr("Lesen fehlgeschlagen: ") + Loc.TrText(error)
        : Loc.TrF($"ATX gelesen: {map.GetValueOrDefault(TrackState.Good)} Standardspuren · {map.GetValueOrDefault(TrackState.Protected)} mit Besonderheiten · {map.GetValueOrDefault(TrackState.Bad)} ohne Sektoren → {Path.GetFileName(path)}");
    if (!good) Map.SettleBusy(_cancelRequested ? TrackState.Empty : TrackState.Bad, _cancelRequested ? "abgebrochen" : "fehlgeschlagen");
    _timer.Stop();
    SetBusy(false);
    SetDriveLed(!_cancelRequested && !good ? DriveLed.Error : DriveLed.Idle);
    StatusLine.Text = Loc.TrF($"{summary}  ({(DateTime.Now - _jobStart):m\\:ss} min)");
    MapSummary.Text = summary;
    Log(summary, true, !good);
    lock (_jobLog) _jobLog.AppendLine(summary);
    // On success with log saving enabled, the job log is written to the image path plus ".log".
    // Any error while writing it is ignored.
    if (_s.SaveLog && good) { try { File.WriteAllText(path + ".log", _jobLog.ToString()); } catch { } }
    if (_s.PlaySound) (good ? SystemSounds.Asterisk : SystemSounds.Hand).Play();
    return good;
}
/// <summary>
/// For .msa and .atr files this is the length of the image after MfmDisk.LoadImage, not the file
/// size; for other files it is the file size. Any exception returns -1.
/// </summary>
private static long ImageLength(string file)
{
    try
    {
        if (file.EndsWith(".msa", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".atr", StringComparison.OrdinalIgnoreCase))
            return MfmDisk.LoadImage(file).Length;
        return new FileInfo(file).Length;
    }
    catch { return -1; }
}
private bool UseNativeScpRead => RawScpRead && _s.NativeMfm && NativeScpBlocker == null;
/// <summary>
/// Returns null outside expert mode. In expert mode it returns a reason text if the speed box has
/// text but AdjustRev is not positive, or if ScpDisk.Plan rejects the track spec with the same
/// limits used for reading.
/// </summary>
private string? NativeScpBlocker
{
    get
    {
        if (!Expert) return null;
        if (AdjustSpeedBox.Text.Trim().Length > 0 && AdjustRev <= 0) return Loc.Tr("diese Drehzahl-Angabe");
        try { ScpDisk.Plan(ReadScpTspec, 81, 2); }
        catch { return Loc.Tr("diese Spurauswahl (TSPEC)"); }
        return null;
    }
}
/// <summary>
/// If ReadSpec is empty and neither IPF nor raw mode is active, the full range of the disk
/// definition is used; 80 cylinders and 2 heads give "c=0-79:h=0-1", and 0 heads is treated as 1.
/// If the spec is still empty, RawTrackRange is tried, and the result is passed to Tspec with the
/// head-swap setting.
/// </summary>
private string ReadScpTspec
{
    get
    {
        var spec = ReadSpec;
        if (spec.Trim().Length == 0 && !ReadIpf && RawCheck.IsChecked != true)
        {
            var def = DiskDefs.Get(_format);
            if (def != null) spec = $"c=0-{def.Cyls - 1}:h=0-{Math.Max(1, def.Heads) - 1}";
        }
        if (spec.Trim().Length == 0) spec = RawTrackRange(_format) ?? "";
        return Tspec(_format, spec, HswapOn);
    }
}
/// <summary>
/// Expert mode accepts 1–20 revolutions from RevsBox; otherwise, or when the text does not parse, 3
/// are read.
/// </summary>
private int ReadScpRevs => Expert && int.TryParse(RevsBox.Text.Trim(), out var r) ? Math.Clamp(r, 1, 20) : 3;
private async Task<bool> RunNativeScpReadAsync(string path, string tspec, int revs, string title)
{
    List<ScpDisk.TrackSel> plan;
    // The plan is parsed before any state changes, so a bad spec only shows a message box and
    // returns false.
    try { plan = ScpDisk.Plan(tspec, 81, 2); }
    catch (Exception ex) { MessageBox.Show(Loc.Tr("Spurauswahl nicht verständlich: ") + ex.Message, "RetroFluxer"); return false; }
    SetBusy(true);
    SetDriveLed(DriveLed.Active);
    _cancelRequested = false;
    _jobLog.Clear();
    _jobStart = DateTime.Now;
    ElapsedText.Text = "0:00";
    MapSummary.Text = "";
    _timer.Start();
    Map.OneBased = false;
    // The map shows at least 80 cylinders and grows to the highest planned cylinder: a plan
    // reaching cylinder 83 gives 84. The side count comes from the plan.
    var mapC = Math.Max(80, plan.Max(t => t.Cyl) + 1);
    var mapH = plan.Max(t => t.Head) + 1;
    Map.Reset(mapC, mapH);
    Prog.Value = 0;
    Prog.IsIndeterminate = false;
    // A .raw target is written as a KryoFlux stream; anything else as SCP.
    var isKf = path.EndsWith(".raw", StringComparison.OrdinalIgnoreCase);
    MapSubtitle.Text = isKf ? Loc.Tr("Roh-Flux (KryoFlux-Stream) · eigener Leser") : Loc.Tr("Roh-Flux (SCP) · eigener SCP-Leser");
    StatusLine.Text = title + " …";
    var port = FluxPort;
    var drive = CurrentDrive;
    var density = DensityMode;
    var rev = ReverseOn;
    var hard = HardSectorsOn;
    var adj = AdjustRev;
    // adj is shown as 60 / adj revolutions per minute, so 0.2 appears as 300 U/min.
    Log($"RetroFluxer SCP-Leser: Laufwerk {drive} · {revs} Umdrehungen{(tspec.Length > 0 ? " · " + tspec : "")}{(rev ? " · umgekehrt" : "")}{(hard ? " · hartsektoriert" : "")}{(adj > 0 ? $" · Drehzahl {60 / adj:0.#} U/min" : "")} → {path}", meta: true);
    _jobLog.AppendLine($"RetroFluxer SCP-Leser: Laufwerk {drive} · {revs} Umdrehungen{(tspec.Length > 0 ? " · " + tspec : "")}{(rev ? " · umgekehrt" : "")}{(hard ? " · hartsektoriert" : "")}{(adj > 0 ? $" · Drehzahl {60 / adj:0.#} U/min" : "")} → {path}");
    string? error = null;
    try
    {
        if (port == "") throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await Task.Run(() => ScpDisk.Read(port, drive, plan, revs, density, path,
            (t, pct, line) => Dispatcher.BeginInvoke(() =>
            {
                if (line == null)
                {
                    Map.Apply(new TrackEvent(t.Cyl, t.Head, TrackState.Busy, Loc.Tr("wird gelesen …")));
                    SoundTrack(t.Cyl);
                    StatusLine.Text = Loc.TrF($"Diskette roh lesen – Zylinder {t.Cyl}, Seite {t.Head} …");
                }
                else
                {
                    Map.Apply(new TrackEvent(t.Cyl, t.Head, TrackState.Raw, Loc.Tr("Flux gelesen")));
                    Log(line);
                    lock (_jobLog) _jobLog.AppendLine(line);
                }
                Prog.Value = pct;
            }), () => _cancelRequested, rev, hard, adj));
    }
    catch (Exception ex) { error = ex.Message; }
    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
    // For KryoFlux, success is checked against the first stream file that Kryoflux.FirstFile finds
    // for the path. If it finds none, the read counts as failed.
    var dest = isKf ? RetroFluxer.Services.FluxImages.Kryoflux.FirstFile(path) : path;
    var good = error == null && !_cancelRequested && dest != null && File.Exists(dest);
    var summary = _cancelRequested ? Loc.Tr("Abgebrochen.")
        : error != null ? Loc.Tr("Lesen fehlgeschlagen: ") + Loc.TrText(error)
        : Loc.TrF($"{plan.Count} Spuren roh gelesen → {Path.GetFileName(dest ?? path)}");
    // Nach Abbruch bleiben die schon gelesenen Spuren sichtbar; der Rest gilt
    // als "unbekannt" statt "fehlgeschlagen".
    if (_cancelRequested) Map.SettleBusy(TrackState.Unknown, "abgebrochen");
    else if (!good) Map.SettleBusy(TrackState.Bad, "fehlgeschlagen");
    _timer.Stop();
    SetBusy(false);
    SetDriveLed(!_cancelRequested && !good ? DriveLed.Error : DriveLed.Idle);
    var elapsed = (DateTime.Now - _jobStart).ToString(@"m\:ss");
    StatusLine.Text = Loc.TrF($"{summary}  ({elapsed} min)");
    MapSummary.Text = summary;
    Log(summary, true, !good);
    if (_s.PlaySound) (good ? SystemSounds.Asterisk : SystemSounds.Hand).Play();
    return good;
}
/// <summary>
/// Only sets cancel flags and cancels the virus token; the running jobs poll them and stop on their
/// own.
/// </summary>
private void Stop_Click(object sender, RoutedEventArgs e)
{
    _cancelRequested = true;
    if (_seriesWrite != null) _seriesWrite.Stop = true;
    _virusCancellation?.Cancel();
    StatusLine.Text = Loc.Tr("Breche ab …");
}
private void Log(string line, bool meta = false, bool err = false)
{
    // Once the log exceeds 400,000 characters, only the last 200,000 are kept. Lines that are not
    // meta are indented by two spaces.
    if (LogBox.Text.Length > 400_000) LogBox.Text = LogBox.Text[^200_000..];
    LogBox.AppendText((meta ? "" : "  ") + Loc.TrText(line) + "\n");
    LogBox.ScrollToEnd();
}
/// <summary>
/// With no selection, reading falls back to the "none" protection and writing to "auto".
/// </summary>
private CopyProtection ReadProt => CopyProtections.ById((ProtectionBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "none");
private CopyProtection WriteProt => CopyProtections.ById((WriteProtectionBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto");
/// <summary>
/// A .dsk file counts as a track image only when EdskImage.IsEdsk detects the extended format
/// inside it.
/// </summary>
private static bool IsTrackImage(string path) => Path.GetExtension(path).ToLowerInvariant()
    is ".ipf" or ".scp" or ".hfe" or ".raw" or ".a2r" or ".ctr" or ".atx" or ".stx" or ".dmk" or ".woz" or ".edsk"
    || (Path.GetExtension(path).ToLowerInvariant() == ".dsk" && EdskImage.IsEdsk(path));

private bool WriteRawImage => Mode == "write" && IsTrackImage(WriteFileBox.Text.Trim());
private bool ReadRawFlux => Mode == "read" && RawCheck.IsChecked == true && CurrentImageType is ".scp" or ".raw" or ".a2r";
/// <summary>
/// Returns a range only for formats that need double stepping, with the upper cylinder capped at
/// 40. A 40-cylinder, 2-head definition gives "c=0-40:h=0-1".
/// </summary>
private string? RawTrackRange(string format)
{
    var def = DiskDefs.Get(format);
    if (!NeedsDoubleStep(def)) return null;
    return $"c=0-{Math.Min(def!.Cyls, 40)}:h=0-{Math.Max(1, def.Heads) - 1}";
}
/// <summary>
/// Applies only to the C64 1541 format: either the chosen protection needs flux, or native mode is
/// on and the target is .d64.
/// </summary>
private bool UseFluxRead => Mode == "read" && _system == "c64" && _format == "commodore.1541" && (ReadProt.UseFlux || (_s.NativeMfm && CurrentImageType == ".d64"));
private bool UseFluxWrite => Mode == "write" && (EffectiveFormat == "c64.g64" || NativeD64Write);
private bool NativeD64Write
{
    get
    {
        // Native D64 writing needs write mode, native mode, the C64 system and the 1541 format all
        // at once.
        if (Mode != "write" || !_s.NativeMfm || _system != "c64" || EffectiveFormat != "commodore.1541") return false;
        var f = WriteFileBox.Text.Trim();
        // The file must exist and have a size for which D64Gcr.TracksOf returns a track count.
        return f.EndsWith(".d64", StringComparison.OrdinalIgnoreCase) && File.Exists(f)
            && RetroFluxer.Services.D64Gcr.TracksOf(new FileInfo(f).Length) != null;
    }
}
/// <summary>
/// Selects the item whose Tag equals id. With no match, the first item is selected only if nothing
/// is selected yet; an existing selection is kept.
/// </summary>
private static void SelectProtection(ComboBox box, string id)
{
    foreach (ComboBoxItem item in box.Items)
    {
        if ((string?)item.Tag == id) { box.SelectedItem = item; return; }
    }
    if (box.Items.Count > 0 && box.SelectedItem == null) box.SelectedIndex = 0;
}
}
