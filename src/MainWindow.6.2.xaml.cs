/*
 * Builds Amiga IPF images from SCP flux dumps with the external disk-analyse tool, then sets up
 * copy, read and write paths for the selected system. RunDiskAnalyseAsync runs the tool once and
 * turns each reported track range into TrackEvents on the map. AnalyseBestAsync retries with game
 * entries taken from the tool's config database, which LoadDiskAnalyseDb parses once and caches.
 * MakeIpfAsync wraps the whole run, reads the result back with CAPSImg and may delete the SCP. The
 * rest picks the system's look, resolves the format behind the copy menu, routes copies to
 * built-in readers and writers, and reads only the C64 directory track.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Zip;
using System.Buffers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RetroFluxer.Services;
using RetroFluxer.Views;

namespace RetroFluxer
{
    public partial class MainWindow : Window, IDriveHost
    {
        // --- IPF erzeugen (Amiga) ---------------------------------------
        private async Task<IpfAnalysis> RunDiskAnalyseAsync(string scp, string ipf, string fmt)
        {
            // Code, ranges, format counts and events are filled in as the output is parsed; the
            // caller gets this object even when the run throws.
            var an = new IpfAnalysis();
            // The config path is passed relative to the tool's own folder.
            string cfg = Path.GetRelativePath(Path.GetDirectoryName(_da.tool)!, _da.cfg);
            var args = new List<string> { "-c", cfg, "-f", fmt, scp, ipf };
            MapSubtitle.Text = Loc.Tr("Amiga · Spurformate laut disk-analyse");
            Log(Loc.Tr("> disk-analyse ") + string.Join(" ", args.Select(ToolRunner.Quote)), true, false);
            try
            {
                // A stale IPF is removed first, so that FileOk below only reports a file made by
                // this run.
                if (File.Exists(ipf)) File.Delete(ipf);
                var lines = new List<string>();
                // Output lines are only collected here, under a lock because the callback may run
                // off the UI thread; they are parsed after the process ends, back on the awaiting
                // context, where Map.Apply can touch the UI.
                an.Code = await new ToolRunner().RunAsync(_da.tool, args, onLine: (l, _) => { lock (lines) lines.Add(l); });
                foreach (var l in lines)
                {
                    Log(l, false, false);
                    // Missing-sector reports also begin with a track label and would match the
                    // range pattern below, so they are caught first and kept apart.
                    if (Regex.IsMatch(l, @"^T\d+\.\d: sectors .* missing"))
                    {
                        an.MissingSectors.Add(l.Trim());
                        continue;
                    }
                    var m = Regex.Match(l, @"^T(\d+)\.(\d)(?:-(\d+)\.(\d))?:\s*(.+)$");
                    if (!m.Success) continue;
                    // A track label "Tc.h" becomes the linear index c*2+h; "T0.0-79.1: AmigaDOS"
                    // gives from 0 and to 159, i.e. 160 tracks over cylinders 0–79 and both heads.
                    int from = int.Parse(m.Groups[1].Value) * 2 + int.Parse(m.Groups[2].Value);
                    int to = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) * 2 + int.Parse(m.Groups[4].Value) : from;
                    string fmtName = m.Groups[5].Value.Trim();
                    an.Ranges.Add((l[..l.IndexOf(':')], fmtName));
                    // The check for "Unformatted*" compares the asterisk literally; only those
                    // tracks below cylinder 80 count as unknown and are marked Bad.
                    bool unformatted = fmtName.StartsWith("Unformatted*", StringComparison.OrdinalIgnoreCase);
                    // A plain "Unformatted" track is only skipped, and below cylinder 80 it counts
                    // as empty rather than unknown.
                    bool unformattedPlain = !unformatted && fmtName.StartsWith("Unformatted", StringComparison.OrdinalIgnoreCase);
                    for (int t = from; t <= to; t++)
                    {
                        int cyl = t / 2, head = t % 2;
                        TrackState st;
                        string disp;
                        if (unformatted && cyl < 80) { st = TrackState.Bad; disp = Loc.Tr("unbekanntes Format – im IPF leer"); an.UnknownTracks++; }
                        else if (unformatted || unformattedPlain)
                        { st = TrackState.Skipped; disp = cyl >= 80 ? Loc.Tr("unformatiert (normal)") : Loc.Tr("leer (unformatiert)"); if (cyl < 80) an.EmptyTracks++; }
                        else
                        { st = fmtName.Equals("AmigaDOS", StringComparison.OrdinalIgnoreCase) ? TrackState.Amiga : TrackState.OtherFormat; disp = fmtName; an.Formats[fmtName] = an.Formats.GetValueOrDefault(fmtName) + 1; }
                        var ev = new TrackEvent(cyl, head, st, disp, -1, -1);
                        an.Events.Add(ev);
                        Map.Apply(ev);
                    }
                }
            }
            catch (Exception e) { Log("disk-analyse: " + e.Message, true, true); an.Code = -1; }
            // FileOk is decided by a non-empty output file, independent of the exit code.
            an.FileOk = File.Exists(ipf) && new FileInfo(ipf).Length > 0;
            // Only a run forced to a named game entry records that name; probe and default runs
            // leave Game null.
            if (fmt != "probe_amiga" && fmt != "default") an.Game = fmt;
            return an;
        }

        // Gamedatenbank von disk-analyse laden: Namen der Spurformate und je Spiel seine Spurformate.
        private void LoadDiskAnalyseDb()
        {
            // Loads at most once: the dictionaries are assigned before parsing, so a parse that
            // throws leaves whatever was read so far and is not retried.
            if (_daGames != null) return;
            _daGames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            _daTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string typesH = Path.Combine(Path.GetDirectoryName(_da.cfg)!, "track_types.h");
                if (File.Exists(typesH))
                    foreach (Match m in Regex.Matches(File.ReadAllText(typesH), @"X\((\w+),\s*""([^""]+)""\)"))
                        _daTypes[m.Groups[2].Value] = m.Groups[1].Value;
                HashSet<string>? cur = null;
                foreach (string raw in File.ReadLines(_da.cfg))
                {
                    // Everything after '#' is a comment; the length check that follows also
                    // guarantees line[0] exists further down.
                    string line = raw.Split('#')[0];
                    if (line.Trim().Length == 0) continue;
                    // A header line "Game" = type … starts a game entry; a name seen twice keeps
                    // adding to the same set.
                    var head = Regex.Match(line, @"^""([^""]+)""\s*(?:=\s*(.*))?$");
                    if (head.Success)
                    {
                        if (!_daGames.TryGetValue(head.Groups[1].Value, out cur))
                            _daGames[head.Groups[1].Value] = cur = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (string t in head.Groups[2].Value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
                            cur.Add(t);
                        continue;
                    }
                    // An indented line continues the current entry; any other unindented line ends
                    // it, so later indented lines are dropped until the next header.
                    if (!char.IsWhiteSpace(line[0])) { cur = null; continue; }
                    if (cur == null) continue;
                    foreach (string t in line.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries))
                        if (!Regex.IsMatch(t, @"^[\d,\-\*\\]+$") && t != "ignore") cur.Add(t);
                }
            }
            catch { }
        }

        // Spiele, die Spurformate aus dem Abbild kennen – die mit den meisten Treffern zuerst (höchstens 6).
        private List<string> DiskAnalyseCandidates(IEnumerable<string> specialNames)
        {
            LoadDiskAnalyseDb();
            // Names without an entry in track_types.h are lower-cased with runs of non-word
            // characters turned into underscores, e.g. "Copylock Amiga" becomes "copylock_amiga".
            var types = specialNames.Select(n => _daTypes.TryGetValue(n, out string? t) ? t : Regex.Replace(n.ToLowerInvariant(), @"\W+", "_")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Games are ranked by how many of these types they list, ties going to the shorter
            // name and then alphabetical order.
            return _daGames!
                .Select(g => (g.Key, Common: g.Value.Count(types.Contains)))
                .Where(g => g.Common > 0)
                .OrderByDescending(g => g.Common).ThenBy(g => g.Key.Length).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Take(6).Select(g => g.Key).ToList();
        }

        // disk-analyse lesen; bleiben Spuren ohne erkanntes Format, prüft es weitere Spiele.
        private async Task<IpfAnalysis> AnalyseBestAsync(string scp, string ipf, string fmt)
        {
            var best = await RunDiskAnalyseAsync(scp, ipf, fmt);
            // Retries only when the probe worked, left the image incomplete and reported special
            // formats that could point to a game entry.
            if (fmt == "probe_amiga" && best.Ok && !best.Complete && best.Special.Count > 0)
            {
                var cands = DiskAnalyseCandidates(best.Special);
                if (cands.Count > 0) Log(Loc.TrF($"Datenbank: {best.UnknownTracks} Spur(en) unbekannt – probiere passende Einträge: {string.Join(", ", cands)}"), true, false);
                // Each candidate writes to a side file, so the current best IPF stays intact until
                // a candidate beats it.
                string trial = ipf + ".try.ipf";
                foreach (string game in cands)
                {
                    StatusLine.Text = Loc.TrF($"IPF: Datenbank-Eintrag „{game}“ prüfen …");
                    var alt = await RunDiskAnalyseAsync(scp, trial, game);
                    // A candidate must leave strictly fewer unknown tracks and no more missing
                    // sectors; it is then copied over the IPF and becomes the new baseline for the
                    // next one.
                    if (alt.Ok && alt.UnknownTracks < best.UnknownTracks && alt.MissingSectors.Count <= best.MissingSectors.Count)
                    {
                        File.Copy(trial, ipf, true);
                        best = alt;
                        Log(Loc.TrF($"Datenbank: „{game}“ passt besser – {alt.UnknownTracks} Spur(en) unbekannt."), true, false);
                        if (best.UnknownTracks == 0) break;
                    }
                }
                // The side file is removed whatever happened; a failed delete is ignored.
                try { File.Delete(trial); } catch { }
            }
            // Every trial run painted its own events onto the map, so the chosen result is painted
            // again last.
            foreach (var ev in best.Events) Map.Apply(ev);
            return best;
        }

        // Ist die IPF vollständig genug, um sie für die Kopie zu verwenden?
        private static bool UseIpfForCopy(IpfAnalysis an) => an.Complete || (an.Ok && an.Game != null && an.UnknownTracks <= 2 && an.MissingSectors.Count == 0);

        /// <summary>
        /// Returns whether disk-analyse succeeded; without the tool it shows a message and returns
        /// false at once.
        /// </summary>
        private async Task<bool> MakeIpfAsync(string scp, string ipf)
        {
            if (_da.tool == "")
            {
                System.Windows.MessageBox.Show(this,
                    Loc.Tr("disk-analyse wurde nicht gefunden – das SCP liegt bereit, ein IPF kann nicht erzeugt werden.\n\n") +
                    Loc.Tr("Erwartet im Ordner „disk-analyse“ neben RetroFluxer.exe (Installer) oder über DISK_UTILITIES."),
                    "RetroFluxer");
                return false;
            }
            SetBusy(true); _cancelRequested = false;
            Prog.IsIndeterminate = true;
            StatusLine.Text = Loc.Tr("IPF erzeugen (disk-analyse) …");
            // Im Hauptfenster zeigen, nach welchen Spurformaten gesucht wird (während des laufenden Vorgangs).
            var best = await AnalyseBestAsync(scp, ipf, IpfFormatEff);
            var found = best.Formats; int unknown = best.UnknownTracks; bool ok = best.Ok;
            string msg;
            if (ok)
            {
                // Gegenprobe: die erzeugte IPF mit CAPSImg zurücklesen.
                StatusLine.Text = Loc.Tr("Gegenprobe: IPF mit CAPSImg zurücklesen …");
                // Any earlier file at this temp path is deleted first, so an ADF found after the
                // check is not a leftover from a previous run.
                string adf = Path.Combine(Path.GetTempPath(), "RetroFluxer", Path.GetFileNameWithoutExtension(ipf) + "_ipf.adf");
                Directory.CreateDirectory(Path.GetDirectoryName(adf)!);
                try { if (File.Exists(adf)) File.Delete(adf); } catch { }
                (int c, string txt) = await Task.Run(() => IpfSectorCheck(ipf));
                var chk = Regex.Match(txt, @"Found (\d+) sectors of (\d+)");
                // Each AmigaDOS track counts as 11 sectors: 160 such tracks give an expected 1760,
                // compared with the "Found n sectors" count.
                int dosSectors = found.Where(f => f.Key.StartsWith("AmigaDOS", StringComparison.OrdinalIgnoreCase)).Sum(f => f.Value);
                // Without a sector count only the exit code decides; with one, the verdict depends
                // on whether any AmigaDOS tracks were found at all.
                string sectorVerdict = !chk.Success ? (c == 0 ? Loc.Tr("IPF lesbar") : Loc.Tr("IPF nicht lesbar"))
                                     : dosSectors > 0 ? Loc.TrF($"IPF lesbar, {chk.Groups[1].Value} von {dosSectors * 11} Sektoren der AmigaDOS-Spuren")
                                     : Loc.Tr("IPF lesbar (keine AmigaDOS-Spuren)");
                msg = Loc.TrF($"IPF erzeugt: {Path.GetFileName(ipf)} · ") + string.Join(", ", found.Select(f => $"{f.Key} {f.Value}")) + Loc.Tr(" Spuren · Gegenprobe CAPSImg: ") + sectorVerdict;
                if (unknown > 0) msg += Loc.TrF($" · {unknown} Spur(en) ohne erkanntes Format (im IPF leer)");
                Log("Gegenprobe: " + (chk.Success ? chk.Value : Loc.Tr("keine AmigaDOS-Sektoren")) + (c != 0 ? " · " + txt : ""), true, false);
                // The read-back ADF is shown as disk content only after a clean check; otherwise
                // the disk and content views are cleared.
                if (c == 0 && File.Exists(adf)) { SetDisk(adf, Path.GetFileName(ipf) + " (Inhalt)"); ShowContent(adf, Path.GetFileName(ipf) + " (Inhalt)"); }
                else { SetDisk(null, null); ShowContent(null, null); }
            }
            else msg = Loc.TrF($"IPF konnte nicht erzeugt werden (disk-analyse, Exitcode {best.Code}).");
            bool keep = KeepScpCheck.IsChecked == true;
            // The SCP is deleted only when an IPF was produced and the user did not choose to keep it; a failed delete is ignored.
            if (!keep && ok) { try { File.Delete(scp); } catch { } }
            else msg += Loc.Tr(" · SCP behalten");
            Prog.IsIndeterminate = false; Prog.Value = 100;
            SetBusy(false);
            StatusLine.Text = msg;
            MapSummary.Text = msg;
            Log(msg, true, false);
            // The warning appears only when the SCP was deleted, since the unknown tracks then
            // exist in no file.
            if (ok && unknown > 0 && !keep)
                System.Windows.MessageBox.Show(this,
                    Loc.TrF($"{unknown} Spur(en) hat disk-analyse keinem Format zugeordnet – sie sind im IPF leer.\n\n") +
                    Loc.Tr("Enthält die Diskette dort Daten (z. B. einen unbekannten Kopierschutz), lies sie zusätzlich als SCP – ") +
                    Loc.Tr("oder lass „Flux-Abbild (SCP) zusätzlich behalten“ eingeschaltet."),
                    Loc.Tr("IPF erstellt"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return ok;
        }

        // Geräte-Wasserzeichen und Farbleiste passend zum gewählten System.
        private void UpdateSystemLook()
        {
            // The Atari 8-bit variant gets its own watermark, but the colour bar below is chosen
            // by _system, so it shares the Atari colours.
            string look = _system == "atari" && IsAtari8 ? "atari8" : _system;
            // The last applied look is cached, so repeated calls rebuild nothing until the system
            // or variant changes.
            if (_lookFor == look) return;
            _lookFor = look;
            string? device = look switch
            {
                "amiga" => "amiga",
                "c64" => "c64",
                "atari" => "atari",
                "atari8" => "atari8",
                "apple2" => "apple2",
                _ => null
            };
            DeviceWatermark.Source = device == null ? null
                : new BitmapImage(new Uri("pack://application:,,,/RetroFluxer;component/Assets/Devices/" + device + ".png"));
            Color[] colors = _system switch
            {
                "amiga" => new[] { Color.FromRgb(255, 136, 0), Color.FromRgb(0, 85, 170) },
                "c64" => new[] { Color.FromRgb(64, 49, 141), Color.FromRgb(120, 105, 196) },
                "atari" => new[] { Color.FromRgb(228, 87, 46), Color.FromRgb(243, 167, 18), Color.FromRgb(41, 182, 246) },
                "apple2" => new[] { Color.FromRgb(94, 189, 62), Color.FromRgb(255, 185, 0), Color.FromRgb(247, 130, 0),
                                    Color.FromRgb(226, 56, 56), Color.FromRgb(151, 57, 153), Color.FromRgb(0, 156, 223) },
                _ => Array.Empty<Color>()
            };
            if (colors.Length == 0) { SystemAccent.Background = null; return; }
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            // Stops are spread evenly from 0 to 1: three colours sit at 0, 0.5 and 1, six at steps
            // of 0.2; the one-colour case avoids dividing by zero.
            for (int i = 0; i < colors.Length; i++)
                brush.GradientStops.Add(new GradientStop(colors[i], colors.Length == 1 ? 0 : (double)i / (colors.Length - 1)));
            SystemAccent.Background = brush;
        }

        // Format, in dem das CopyQM-Menü gerade geöffnet ist (Parameter des Kontextmenü-Klicks).
        private string CopyFmt
        {
            get
            {
                // A format set by the menu click is used once and then cleared, so a second read
                // of this property falls back to the mode-based choice.
                if (_copyFormat != null) { var f = _copyFormat; _copyFormat = null; return f; }
                string? fmt = Mode == "write"
                    ? (WriteFormatBox.SelectedItem as ComboBoxItem)?.Tag as string ?? _format
                    : Mode == "erase" && FormatRadio.IsChecked == true ? FsFormat : _format;
                if (fmt == "c64.g64") fmt = "commodore.1541";   // CopyQM-Parameter für C64-GCR-Abbilder
                // A format belonging to another system is replaced by the current _format.
                return Profiles.SystemOf(fmt) == _system ? fmt : _format;        // Sicherheit: fremdes System
            }
        }

        // Imagetyp für das CopyQM-Menü: erster zum Format passender Abbildtyp; sonst der Standardtyp des Formats.
        private string CopyImageType
        {
            get
            {
                // CopyFmt is read once here, which uses up any one-shot menu format.
                string fmt = CopyFmt;
                return Profiles.ForSystem(_system).FirstOrDefault(p => p.Format == fmt)?.ImageTypes.FirstOrDefault()
                    ?? DefaultTypesFor(fmt)[0];
            }
        }

        private async void CopyNormal_Click(object sender, RoutedEventArgs e)
            => await DoCopyAsync(false);

        private async void CopyRaw_Click(object sender, RoutedEventArgs e)
            => await DoCopyAsync(true);

        /// <summary>
        /// Tries the built-in readers in order: C64 D64/D71, MFM formats when NativeBlocker is
        /// null, then disk definitions. null means native reading is off or no route fits.
        /// </summary>
        private async Task<bool?> CopyReadNativeAsync(string fmt, string temp)
        {
            if (!_s.NativeMfm) return null;
            string ext = Path.GetExtension(temp).ToLowerInvariant();
            if (fmt is "commodore.1541" or "commodore.1571" && ext is ".d64" or ".d71")
                return await ReadC64ImageAsync(temp, fmt == "commodore.1571");
            MfmFormat? mf = MfmDisk.Get(fmt);
            if (mf != null && MfmDisk.SupportsImage(ext) && NativeBlocker == null)
                return await RunNativeReadAsync(mf, temp);
            if (DefDisk.Supports(fmt))
            {
                DiskDef? d = DiskDefs.Get(fmt);
                if (d != null && (DefImageType(ext) || ext == ".atr")) return await RunNativeReadAsync(null, temp, def: d);
            }
            return null;
        }

        // Native Aufnahme eines Abbilds auf die Diskette (RetroFluxer-Bordmittel).
        // null = das Abbild liegt nicht in einem Format, das RetroFluxer selbst beschreibt.
        private async Task<bool?> CopyWriteNativeAsync(string fmt, string src)
        {
            if (!_s.NativeMfm) return null;
            string ext = Path.GetExtension(src).ToLowerInvariant();
            // The 1571 flag comes from the file extension here, whereas the read path takes it
            // from the format.
            if (fmt is "commodore.1541" or "commodore.1571" && ext is ".d64" or ".d71")
                return await WriteC64ImageAsync(src, ext == ".d71");
            MfmFormat? mf = MfmDisk.Get(fmt);
            if (mf != null && MfmDisk.SupportsImage(ext))
            {
                // An MFM image whose size gives no known cylinder count returns null, leaving the
                // image to other handling.
                if (MfmWriter.CylsOf(mf, ImageLength(src)) == null) return null;   // keine Standard-Geometrie
                return await RunNativeWriteAsync(mf, src);
            }
            if (DefDisk.Supports(fmt))
            {
                DiskDef? d = DiskDefs.Get(fmt);
                if (d != null && (DefImageType(ext) || ext == ".atr")) return await RunNativeWriteAsync(null, src, def: d);
            }
            // Spurabbilder: die Spurdaten werden direkt geschrieben (nicht für C64-1541).
            if (TrackImage.Supported(src) && fmt != "commodore.1541")
            {
                // With NativeTrackStep 2 at most 41 cylinders are loaded, otherwise 81.
                int maxCyl = NativeTrackStep == 2 ? 41 : 81;
                List<ImageTrack> tr;
                try { tr = await Task.Run(() => TrackImage.Load(src, null, maxCyl)); }
                catch (Exception ex) { Log(Loc.Tr("Abbild nicht lesbar: ") + ex.Message, true, true); return null; }
                return await RunNativeWriteAsync(null, src, tracks: tr);
            }
            return null;
        }

        // Nur Spur 18 (Directory) lesen und als D64- bzw. D71-Abbild speichern.
        private async Task<bool> ReadC64DirectoryAsync(string path, bool d71)
        {
            BeginFluxJob(Loc.Tr("C64 · Directory (Spur 18)"), 1, false);
            string port = FluxPort; string drive = CurrentDrive;
            string density = DensityMode; bool forty = DriveType == "525_40";
            // Only track 18 is requested, with no copy-protection handling.
            var p = CopyProtections.None with { StartTrack = 18, EndTrack = 18 };
            C64ReadResult? cyl = null;
            string? error = null;
            try
            {
                if (port == "") throw new InvalidOperationException(Loc.Tr("Kein Greaseweazle gefunden."));
                cyl = await Task.Run(() => C64Disk.Read(port, drive, forty, p,
                    pr => Dispatcher.BeginInvoke(() => OnFluxProgress(pr)), () => _cancelRequested, density));
                // Waiting at Background priority lets the progress updates queued so far run
                // before the job is closed below.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch (Exception e) { error = e.Message; }
            // A cancel requested after a successful read still discards the result.
            if (cyl == null || _cancelRequested)
            {
                EndFluxJob(_cancelRequested ? Loc.Tr("Abgebrochen.") : Loc.Tr("Lesen fehlgeschlagen: ") + Loc.TrText(error), false);
                return false;
            }
            // Abbild direkt aus den Rohdaten des gelesenen Zylinders bilden.
            byte[] raw = d71 ? D64Gcr.D71FromReads(cyl, new C64ReadResult(), out _)
                             : G64.Parse(cyl.G64).ToD64(out _);
            // Shorter images are padded with zero bytes to 174848 bytes before saving.
            if (raw.Length < 174848) Array.Resize(ref raw, 174848);
            try { File.WriteAllBytes(path, raw); }
            catch (Exception e) { EndFluxJob(e.Message, false); return false; }
            EndFluxJob(Loc.Tr("Spur 18 gelesen."), true);
            return true;
        }
    }
}
