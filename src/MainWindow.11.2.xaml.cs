/*
 * Handles flux-image track analysis, partial directory reads and the "inserted disk" panel for the
 * main window. Analysis progress and results go to the track map, the log and a separate analysis
 * window. That window can be reopened from a map click and can start a comparison against a copy.
 * The directory path reads only the tracks that DirectoryWalker reports as missing, merges them
 * into an existing image, then checks the image for a recognisable file system. The last
 * recognised disk is kept in _disk so ShowDisk can restore the content panel after success,
 * failure or cancel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow : Window, IDriveHost
{
    /// <summary>
    /// Progress callback for one track: a null report means the track is being read right now,
    /// otherwise it is the finished result for that track.
    /// </summary>
    private void OnAnalysisProgress(TrackReport? rep, int cyl, int head, double pct)
    {
        // Clamped so a percentage slightly outside 0–100 cannot push the progress bar past its
        // range.
        Prog.Value = Math.Clamp(pct, 0, 100);
        if (rep == null)
        {
            // Shown as Busy with the fixed placeholder values -1, -1, 0 that every TrackEvent in
            // this file uses.
            Map.Apply(new TrackEvent(cyl, head, TrackState.Busy, Loc.Tr("wird gelesen …"), -1, -1, 0));
            // The label follows the map's numbering: one-based maps show a single track number
            // (cyl 0 → "Spur 1"), others show cylinder and side.
            StatusLine.Text = Map.OneBased ? Loc.TrF($"Spur {cyl + 1}: wird gelesen …")
                                          : Loc.TrF($"Zylinder {cyl}, Seite {head}: wird gelesen …");
            return;
        }
        // Halbspuren nicht in die Karte, nur ins Protokoll.
        if (rep.Name.StartsWith("Halbspur"))
        {
            // Half-track results still reach the log unconditionally, even though the map has no
            // cell for them.
            Log(Loc.TrText(rep.Name) + ": " + Loc.TrText(rep.Detail), fromTool: false, error: false);
            return;
        }
        Map.Apply(new TrackEvent(rep.Cyl, rep.Head, rep.State, rep.Detail, -1, -1, 0));
        // Only anomalous full tracks are logged, so normal tracks do not flood the protocol.
        if (rep.Anomalous)
            Log(Loc.TrText(rep.Name) + ": " + Loc.TrText(rep.Detail), fromTool: false, error: false);
    }

    /// <summary>
    /// Stores the report list, system, title and subtitle in fields so OpenAnalysisWindow and
    /// Map_TrackClicked can rebuild the window later without re-analysing.
    /// </summary>
    private void ShowAnalysis(List<TrackReport> reps, string? sys, string title, string sub)
    {
        _analysis = reps;
        _analysisSystem = sys;
        _analysisTitle = title;
        _analysisSub = sub;
        // Half tracks are excluded so the counts match the map cells. States with no tracks are
        // missing from the dictionary, and GetValueOrDefault turns them into 0.
        var count = reps.Where(r => !r.Name.StartsWith("Halbspur")).GroupBy(r => r.State)
            .ToDictionary(g => g.Key, g => g.Count());
        string summary = Loc.TrF($"{count.GetValueOrDefault(TrackState.Good)} Standard · " +
                         $"{count.GetValueOrDefault(TrackState.Custom)} eigenes Format · ") +
                         Loc.TrF($"{count.GetValueOrDefault(TrackState.Protected)} auffällig · " +
                         $"{count.GetValueOrDefault(TrackState.Skipped)} unformatiert");
        MapSummary.Text = summary + Loc.Tr(" – Klick auf eine Spur zeigt die Details");
        StatusLine.Text = Loc.Tr("Spuranalyse fertig: ") + summary;
        foreach (var l in TrackAnalysis.Summary(reps, sys))
            Log(Loc.Tr("Analyse: ") + Loc.TrText(l), fromTool: true, error: false);
        // Enables track clicks on the map. Map_TrackClicked ignores clicks while this flag is
        // false.
        _mapIsAnalysis = true;
        // Any earlier analysis window is closed first so only one stays open.
        _analysisWin?.Close();
        OpenAnalysisWindow();
    }

    private void OpenAnalysisWindow()
    {
        // Does nothing until ShowAnalysis has stored a result, which also makes the null-forgiving
        // title and subtitle reads below valid.
        if (_analysis == null) return;
        _analysisWin = new TrackAnalysisWindow(_analysisTitle!, _analysisSub!, _analysis, _analysisSystem)
        {
            Owner = this
        };
        // Clearing the field on close is what lets Map_TrackClicked notice a closed window and
        // open a fresh one.
        _analysisWin.Closed += (_, _) => _analysisWin = null;
        _analysisWin.CompareRequested += async () =>
        {
            // Ignored while another drive operation is running.
            if (_busy || _analysis == null) return;
            if (MessageBox.Show(_analysisWin,
                    Loc.TrF($"Jetzt die KOPIE in Laufwerk {CurrentDrive} einlegen.\n\nSie wird nur gelesen (5 Umdrehungen je Spur, ") +
                    Loc.TrF($"einige Minuten) und Spur für Spur mit „{Loc.TrText(_analysisTitle!)}“ verglichen."),
                    Loc.Tr("Kopie prüfen"), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
                return;
            // The current analysis is copied into locals before the window is closed and the
            // verification is awaited.
            var reps = _analysis; var s = _analysisSystem; var title = _analysisTitle!;
            _analysisWin?.Close();
            await VerifyAgainstAsync(reps, s, title);
        };
        _analysisWin.Show();
    }

    /// <summary>Klick auf eine Spur der Karte – nur nach einer Analyse (folgt der Markierung im
    /// Analysefenster), nie im Lese-/Schreibbetrieb.</summary>
    private void Map_TrackClicked(int cyl, int head)
    {
        // Clicks only count after an analysis and while the drive is idle, so read or write maps
        // are never treated as analysis maps.
        if (!_mapIsAnalysis || _analysis == null || _busy) return;
        if (_analysisWin == null) OpenAnalysisWindow();
        _analysisWin?.Activate();
        _analysisWin?.Select(cyl, head);
    }

    /// <summary>
    /// Lets the user pick a flux image, analyses it on a worker thread, redraws the map and opens
    /// the analysis window.
    /// </summary>
    private async void AnalyzeScp_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dlg = new OpenFileDialog
        {
            Filter = Loc.Tr("Flux-Abbild (*.scp, *.raw, *.a2r)|*.scp;*.raw;*.a2r"),
            Title = Loc.Tr("SCP-Datei analysieren")
        };
        if (dlg.ShowDialog(this) != true) return;
        string? sys = AnalysisSystem;
        string path = dlg.FileName;
        // Nicht passend eingestelltes System → nachfragen.
        if (_system == "other" || (Profiles.GuessFormat(path) is { } gf
                                   && Profiles.SystemOf(gf) is { } gs && gs != _system && gs != "other"))
        {
            var ans = MessageBox.Show(this,
                Loc.TrF($"Für welches System ist „{Path.GetFileName(path)}“?\n\nJa = Amiga / Atari ST (MFM)   ·   Nein = C64 1541"),
                Loc.Tr("Flux-Abbild analysieren"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (ans == MessageBoxResult.Cancel) return;
            // "No" means C64. "Yes" keeps Atari if Atari is already selected and otherwise picks
            // Amiga.
            sys = ans == MessageBoxResult.No ? "c64" : (_system == "atari" ? "atari" : "amiga");
        }
        SetBusy(true);
        Prog.IsIndeterminate = false; Prog.Value = 0;
        StatusLine.Text = Loc.TrF($"Analysiere {Path.GetFileName(path)} …");
        List<TrackReport>? reps = null;
        string? error = null;
        try
        {
            // The analysis runs off the UI thread, so its progress is posted back through the
            // Dispatcher before touching the progress bar.
            reps = await Task.Run(() => TrackAnalysis.AnalyzeScp(path, sys,
                p => Dispatcher.BeginInvoke(() => Prog.Value = p)));
        }
        catch (Exception ex) { error = ex.Message; }
        SetBusy(false);
        // An empty result counts as a failure. Without a captured exception the message says the
        // file had no tracks.
        if (reps == null || reps.Count == 0)
        {
            StatusLine.Text = Loc.Tr("Analyse fehlgeschlagen: ") + (error ?? Loc.Tr("keine Spuren in der Datei"));
            return;
        }
        // C64-Zylinder als 1-basiert zeigen, wie ein Spurzähler.
        Map.OneBased = sys == "c64";
        // At least the standard cylinder count is shown, but the map grows to fit the image: C64
        // reports up to cylinder 39 give max(35, 40) = 40 cylinders.
        int cyls = Math.Max(sys == "c64" ? 35 : 80, reps.Max(r => r.Cyl) + 1);
        Map.Reset(cyls, sys == "c64" ? 1 : 2);
        foreach (var r in reps.Where(r => !r.Name.StartsWith("Halbspur")))
            Map.Apply(new TrackEvent(r.Cyl, r.Head, r.State, r.Detail, -1, -1, 0));
        MapSubtitle.Text = Loc.TrF($"{SystemName(sys)} · Spuranalyse · {Path.GetFileName(path)}");
        ShowAnalysis(reps, sys, "Spuranalyse: " + Path.GetFileName(path),
            SystemName(sys) + " · " + path);
    }

    /// <summary>Liest die Spuren nach, die das Verzeichnis braucht, und trägt sie ins Abbild ein.
    /// Liefert true, wenn das Abbild geschrieben wurde.</summary>
    private async Task<bool> ReadDirectoryTracksAsync(string fmt, string img)
    {
        var def = DiskDefs.Get(fmt);
        int cyls = def?.Cyls ?? 80, heads = def?.Heads ?? 2;
        byte[] buf;
        try { buf = File.ReadAllBytes(img); } catch { return false; }
        var have = new bool[cyls * heads];
        // These tracks count as already present in the loaded image before the first round.
        if (_system == "amiga") { have[0] = true; have[40 * heads] = true; }   // vorhandene Blöcke
        else have[0] = true;                                                    // Atari: Spur 0
        // Assumes equal-sized tracks: a 901,120-byte image with 80 × 2 tracks gives 5,632 bytes
        // per track.
        int trackBytes = buf.Length / have.Length;
        string part = Path.Combine(Path.GetDirectoryName(img)!, "directory_part" + Path.GetExtension(img));
        _dirBadTracks = 0;
        // Seeds the list with the pre-present tracks so they are also marked on the map at the
        // end.
        var done = new List<(int cyl, int head)> { (0, 0) };
        if (_system == "amiga") done.Add((40, 0));
        for (int round = 1; round <= 8; round++)
        {
            var missing = _system == "amiga" ? DirectoryWalker.AmigaMissing(buf, have)
                                             : DirectoryWalker.AtariMissing(buf, have, heads);
            if (missing.Count == 0) break;
            // If more than half of all tracks are missing, the whole disk is read once instead of
            // going round by round.
            bool full = missing.Count > have.Length / 2;   // viele Einträge: ganze Disk statt Spur für Spur
            var cylList = missing.Select(t => t / heads).Distinct().OrderBy(c => c).ToList();
            // Builds a track selection from the distinct cylinders: with two heads, missing
            // indices 6, 7 and 15 give "c=3,7:h=0-1".
            string tr = full ? "" : "c=" + string.Join(",", cylList) + ":h=0" + (heads > 1 ? "-1" : "");
            Log(full ? Loc.Tr("Directory: viele Einträge verteilt – lese die ganze Diskette.")
                     : Loc.TrF($"Directory, Runde {round}: Zylinder {string.Join(", ", cylList)}"),
                fromTool: true, error: false);
            bool got = await ReadForDirectoryAsync(fmt, full ? "" : tr, part,
                full ? Loc.Tr("Verzeichnis lesen (ganze Diskette)") : Loc.TrF($"Verzeichnis lesen ({round})"));
            // Adds the Bad count from the map after each round's read into a running total.
            _dirBadTracks += Map.Count().GetValueOrDefault(TrackState.Bad);
            // On cancel it returns before the image is rewritten, so the file on disk stays as
            // loaded.
            if (_cancelRequested) return false;
            if (!got) break;
            byte[] fresh;
            // The partial image is read in full, then only the requested tracks are taken from it.
            try { fresh = File.ReadAllBytes(part); } catch { break; }
            foreach (int c in (full ? Enumerable.Range(0, cyls).ToList() : cylList))
                for (int h = 0; h < heads; h++)
                {
                    int t = c * heads + h;
                    // A track is copied only if the partial image is long enough to hold it.
                    // Tracks it cannot supply stay unmarked and are asked for again next round.
                    if (t < have.Length && (t + 1) * trackBytes <= fresh.Length)
                    {
                        Array.Copy(fresh, t * trackBytes, buf, t * trackBytes, trackBytes);
                        have[t] = true;
                        done.Add((c, h));
                    }
                }
            // A whole-disk read is never repeated.
            if (full) break;
        }
        // The merged buffer is written back even after a failed read round, and true is returned
        // as long as the write succeeds.
        try { File.Delete(part); } catch { }
        try { File.WriteAllBytes(img, buf); } catch { return false; }
        // Redraws the map with only the tracks actually obtained. Distinct removes duplicates, for
        // example a seeded track that was read again.
        Map.Reset(cyls, heads);
        foreach (var (c, h) in done.Distinct())
            Map.Apply(new TrackEvent(c, h, TrackState.Good, Loc.Tr("für das Verzeichnis gelesen"), -1, -1, 0));
        MapSummary.Text = Loc.TrF($"Verzeichnis: {done.Distinct().Count()} von {cyls * heads} Spuren gelesen") +
                          (_dirBadTracks > 0 ? Loc.TrF($" · {_dirBadTracks} fehlerhaft") : "");
        return true;
    }

    /// <summary>Liest die angegebenen Spuren (leer = alle) in das Abbild. Liefert true, wenn
    /// mindestens eine Spur gelesen wurde.</summary>
    private async Task<bool> ReadForDirectoryAsync(string fmt, string tracks, string img, string title)
    {
        // Removes any old file first, so File.Exists afterwards means this read produced it.
        try { if (File.Exists(img)) File.Delete(img); } catch { }
        if (_s.NativeMfm && MfmDisk.Get(fmt) is { } nm && NativeBlocker == null)
        {
            // Nur die Spuren lesen, die das Verzeichnis braucht.
            HashSet<(int, int)>? want = null;
            // A null set means all tracks. If the track selection cannot be parsed, the code falls
            // back to reading everything.
            try
            {
                if (tracks.Trim().Length > 0)
                    want = ScpDisk.Plan(tracks, 81, 2)
                        .Select(t => (t.Cyl, t.Head)).ToHashSet();
            }
            catch { want = null; }
            bool native = await RunNativeReadAsync(nm, img, want, null);
            var cn = Map.Count();
            _dirReadOk = native || File.Exists(img) && !_cancelRequested;
            return File.Exists(img) && (cn.GetValueOrDefault(TrackState.Good) + cn.GetValueOrDefault(TrackState.Retried)) > 0 && !_cancelRequested;
        }
        // Atari und Apple II über die Diskdefinition lesen.
        if (_s.NativeMfm && (fmt.StartsWith("atari.") || fmt.StartsWith("apple2.")) && DefDisk.Supports(fmt)
            && DiskDefs.Get(fmt) is { } nad && NativeBlocker == null)
        {
            HashSet<(int, int)>? want = null;
            try { if (tracks.Trim().Length > 0) want = ScpDisk.Plan(tracks, 81, 2).Select(t => (t.Cyl, t.Head)).ToHashSet(); }
            catch { want = null; }
            bool native = await RunNativeReadAsync(null, img, want, nad);
            var cn = Map.Count();
            _dirReadOk = native || File.Exists(img) && !_cancelRequested;
            return File.Exists(img) && (cn.GetValueOrDefault(TrackState.Good) + cn.GetValueOrDefault(TrackState.Retried)) > 0 && !_cancelRequested;
        }
        // C64 1541/1571: eigener Verzeichnis-Leser.
        if (_s.NativeMfm && fmt is "commodore.1541" or "commodore.1571")
        {
            bool ok = await ReadC64DirectoryAsync(img, fmt == "commodore.1571");
            _dirReadOk = ok;
            var cn64 = Map.Count();
            return File.Exists(img) && (cn64.GetValueOrDefault(TrackState.Good)
                + cn64.GetValueOrDefault(TrackState.Retried)) > 0 && !_cancelRequested;
        }
        // Formats with no matching native reader are reported as not read.
        _dirReadOk = false;
        return false;
    }

    /// <summary>Prüft das gelesene Abbild auf ein erkennbares Dateisystem. Liefert null, wenn eines
    /// gefunden wurde, sonst eine Erklärung, warum es fehlt.</summary>
    private static string? CheckFileSystem(string img, string fmt)
    {
        // Reads a big-endian 32-bit value at offset r.
        static int BE(byte[] q, int r) => (q[r] << 24) | (q[r + 1] << 16) | (q[r + 2] << 8) | q[r + 3];
        byte[] b;
        try { b = File.ReadAllBytes(img); } catch { return Loc.Tr("Das gelesene Abbild ist nicht verfügbar."); }
        if (fmt.StartsWith("amiga."))
        {
            if (b.Length < 1024) return Loc.Tr("Die Diskette ist nicht lesbar.");
            // Ohne DOS-Bootblock gibt es kein AmigaDOS – den Rootblock gar nicht erst suchen.
            if (!(b[0] == 'D' && b[1] == 'O' && b[2] == 'S'))
                return Loc.Tr("Keine AmigaDOS-Diskette (NDOS): Der Bootblock enthält keine DOS-Kennung. Das ist bei vielen Spielen und ")
                    + Loc.Tr("Demos mit eigenem Lader normal – ein Verzeichnis gibt es dort nicht. Zum Sichern: RAW Kopie bzw. SCP/IPF.");
            // Middle of the disk rounded down to a whole block: 901,120 bytes → 1,760 blocks →
            // block 880 → offset 450,560.
            int root = b.Length / 512 / 2 * 512;   // Rootblock in der Mitte der Diskette
            // Accepts the root block only if its first long word is 2 and its last long word is 1.
            bool ams = b.Length >= root + 512 && BE(b, root) == 2 && BE(b, root + 508) == 1;
            if (ams) return null;
            return Loc.Tr("Startdiskette mit eigenem Lader: Der Bootblock trägt zwar die DOS-Kennung, aber es gibt keinen gültigen ")
                + Loc.Tr("Rootblock und damit kein AmigaDOS-Verzeichnis (typisch für Spiele). Zum Sichern: RAW Kopie bzw. SCP/IPF.");
        }
        if (fmt.StartsWith("commodore."))
        {
            bool is1581 = fmt == "commodore.1581";
            // Byte offset of the block the messages call track 18 (1541) or track 40 (1581): (17 ×
            // 21) × 256 = 91,392, or (78 × 10) × 512 = 399,360.
            int off = is1581 ? (39 * 2) * 10 * 512 : (17 * 21) * 256;
            if (b.Length < off + 256) return Loc.Tr("Die Diskette ist nicht lesbar.");
            if (is1581 ? (b[off] == 40 && b[off + 2] == 68)
                       : (b[off] == 18 && (b[off + 2] == 0 || b[off + 2] == 0x41)))
                return null;
            return is1581
                ? Loc.Tr("Keine CBM-DOS-Diskette im 1581-Format: Spur 40 enthält keinen gültigen Verzeichniskopf.")
                : Loc.Tr("Keine CBM-DOS-Diskette: Spur 18 enthält keine gültige BAM. Bei Spielen mit eigenem Lader oder ")
                  + Loc.Tr("Kopierschutz ist das normal – zum Sichern den Kopierschutz-Leser (G64) bzw. RAW Kopie nutzen.");
        }
        if (fmt.StartsWith("atari.") || fmt.StartsWith("apple2."))
        {
            // Atari-VTOC oder ProDOS-/DOS-3.3-Katalog – genau das, was auch der Inspektorblock setzt.
            var ins = ImageInspector.Inspect(img);
            if (ins == null) return Loc.Tr("Die Diskette ist nicht lesbar.");
            if ((ins.Kind == "atari8" || ins.Kind == "apple2")
                && ins.Facts.Any(f => f.Item1 == "Dateisystem")) return null;
            if (!fmt.StartsWith("atari."))
                return Loc.Tr("Keine DOS-3.3- oder ProDOS-Diskette: Weder auf Spur 17 noch in Block 2 liegt ein Inhaltsverzeichnis. Bei ")
                    + Loc.Tr("Spielen mit eigenem Lader oder Kopierschutz ist das normal – zum Sichern RAW Kopie bzw. SCP nutzen.");
            return Loc.Tr("Keine Atari-DOS-Diskette: Auf Sektor 360 liegt kein Inhaltsverzeichnis (VTOC). Bei Spielen mit eigenem ")
                + Loc.Tr("Lader ist das normal – zum Sichern RAW Kopie bzw. SCP nutzen.");
        }
        // Everything else is treated as an Atari ST boot sector.
        if (b.Length < 512) return Loc.Tr("Die Diskette ist nicht lesbar.");
        // Little-endian boot sector fields: bytes 11–12 give bytes per sector, byte 13 sectors per
        // cluster, byte 16 the number of FATs.
        int bps = b[11] | (b[12] << 8), spc = b[13], fats = b[16];
        if (bps == 512 && spc > 0 && (fats == 1 || fats == 2)) return null;
        return Loc.Tr("Kein TOS-Dateisystem (FAT12): Der Bootsektor ist ungültig. Bei Spielen mit eigenem Format ist das normal – ")
            + Loc.Tr("zum Sichern RAW Kopie bzw. SCP nutzen.");
    }

    /// <summary>Zuletzt erkannte, lesbare Diskette – damit die Anzeige nach Abschluss,
    /// Fehlschlag oder Abbruch nicht auseinanderläuft.</summary>
    private sealed record DiskView(string? System, string? Path, string? Title, string? Message);

    private void SetDisk(string? path, string? title = null, string? message = null)
    {
        // Passing neither a path nor a message clears the remembered disk. The current system is
        // stored with the disk so ShowDisk can drop it after a system switch.
        _disk = path == null && message == null ? null : new DiskView(_system, path, title, message);
    }

    /// <summary>Stellt die zuletzt erkannte Diskette wieder her.</summary>
    private void ShowDisk()
    {
        // A disk remembered under another system is not shown, and the content panel is cleared
        // instead.
        if (_disk == null || _disk.System != _system) { ShowContent(null, null, null); return; }
        if (_disk.Message != null) { ShowDirMessage(_disk.Message, false, remember: false); return; }
        // A remembered path whose file has since disappeared is shown as empty content rather than
        // failing.
        ShowContent(_disk.Path is { } p && File.Exists(p) ? p : null, _disk.Title, null);
    }

    /// <summary>Zeigt statt eines Verzeichnisses eine Meldung zur eingelegten Diskette
    /// (⏳ während des Lesens, sonst ⓘ).</summary>
    private void ShowDirMessage(string text, bool busy = false, bool remember = true)
    {
        // Busy messages and calls with remember: false are not stored, so a progress note never
        // replaces the last real result.
        if (!busy && remember) SetDisk(null, null, text);
        ShowContent(null, null, null);
        ContentEmpty.Visibility = Visibility.Collapsed;   // eigene Meldung statt des Leer-Texts
        ContentTitle.Text = Loc.Tr("Eingelegte Diskette");
        ContentNote.Text = (busy ? "⏳ " : "ⓘ ") + text;
        ContentNote.Visibility = Visibility.Visible;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the path of the last written file. Explorer is only started if that file still
        // exists, and opens with it selected.
        if (OpenFolderBtn.Tag is string p && File.Exists(p))
            Process.Start(new ProcessStartInfo("explorer.exe", Loc.TrF($"/select,\"{p}\"")) { UseShellExecute = true });
    }
}
