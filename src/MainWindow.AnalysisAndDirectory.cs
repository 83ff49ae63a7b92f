/*
 * Turns flux track analyses and directory reads into map, log, status and detail-window updates,
 * and checks read images for a file system. During a read, OnAnalysisProgress paints each track as
 * its report arrives. ShowAnalysis keeps the finished reports in the _analysis fields, which
 * OpenAnalysisWindow, Map_TrackClicked and the copy comparison read later.
 * ReadDirectoryTracksAsync merges tracks fetched by ReadForDirectoryAsync into an existing image
 * over several rounds, guided by DirectoryWalker. SetDisk and ShowDisk keep the last shown disk
 * content, tagged with its system, so it can be shown again.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using RetroFluxer.Services;
using Microsoft.Win32;
using RetroFluxer.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RetroFluxer;

using System;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    /// <summary>
    /// A null report means the track at cyl/head has only started reading, so it is marked busy. A
    /// real report replaces that mark with its final state.
    /// </summary>
    private void OnAnalysisProgress(TrackReport rep, int cyl, int head, double pct)
    {
        // The clamp keeps out-of-range progress values, such as a slight overshoot past 100, from
        // reaching the bar.
        Prog.Value = Math.Clamp(pct, 0, 100);
        if (rep == null)
        {
            Map.Apply(new TrackEvent(cyl, head, TrackState.Busy, Loc.Tr("wird gelesen …"), -1, -1, 0));
            // When the map numbers tracks from one (set for C64 in AnalyzeScp_Click), only the
            // track number cyl+1 is shown; otherwise cylinder and side are shown.
            StatusLine.Text = Map.OneBased
                ? Loc.TrF($"Spur {cyl + 1}: wird gelesen …")
                : Loc.TrF($"Zylinder {cyl}, Seite {head}: wird gelesen …");
            return;
        }
        // Reports whose name starts with "Halbspur" are always logged and never painted on the
        // map.
        if (rep.Name.StartsWith("Halbspur"))
        {
            Log(Loc.TrText(rep.Name) + ": " + Loc.TrText(rep.Detail), false);
            return;
        }
        // Normal tracks are always painted, but only anomalous ones are logged, which keeps the
        // log short.
        Map.Apply(new TrackEvent(rep.Cyl, rep.Head, rep.State, rep.Detail, -1, -1, 0));
        if (rep.Anomalous) Log(Loc.TrText(rep.Name) + ": " + Loc.TrText(rep.Detail), false);
    }

    /// <summary>
    /// Stores the reports and their labels for later reopening and comparison, writes summary
    /// counts, logs the summary lines and replaces any open analysis window with a new one.
    /// </summary>
    private void ShowAnalysis(List<TrackReport> reps, string sys, string title, string sub)
    {
        _analysis = reps; _analysisSystem = sys; _analysisTitle = title; _analysisSub = sub;
        // The counts skip "Halbspur" reports, as the map does. A state with no reports is missing
        // from the dictionary, so GetValueOrDefault shows it as 0.
        var n = reps.Where(r => !r.Name.StartsWith("Halbspur")).GroupBy(r => r.State)
                    .ToDictionary(g => g.Key, g => g.Count());
        var headline = Loc.TrF($"{n.GetValueOrDefault(TrackState.Good)} Standard · {n.GetValueOrDefault(TrackState.Custom)} eigenes Format · ")
                     + Loc.TrF($"{n.GetValueOrDefault(TrackState.Protected)} auffällig · {n.GetValueOrDefault(TrackState.Skipped)} unformatiert");
        MapSummary.Text = headline + Loc.Tr(" – Klick auf eine Spur zeigt die Details");
        StatusLine.Text = Loc.Tr("Spuranalyse fertig: ") + headline;
        foreach (var line in TrackAnalysis.Summary(reps, sys))
            Log(Loc.Tr("Analyse: ") + Loc.TrText(line), true);
        // This flag makes Map_TrackClicked act on clicks only while the map shows this analysis.
        _mapIsAnalysis = true;
        _analysisWin?.Close();
        OpenAnalysisWindow();
    }

    /// <summary>
    /// Does nothing until ShowAnalysis has stored reports. The window is owned by this one, so it
    /// stays in front of it.
    /// </summary>
    private void OpenAnalysisWindow()
    {
        if (_analysis == null) return;
        _analysisWin = new TrackAnalysisWindow(_analysisTitle, _analysisSub, _analysis, _analysisSystem) { Owner = this };
        // Clearing the field on close lets Map_TrackClicked tell that it has to create a new
        // window.
        _analysisWin.Closed += (_, _) => _analysisWin = null;
        _analysisWin.CompareRequested += async () =>
        {
            // The compare request is ignored while another operation runs or when no analysis is
            // stored.
            if (_busy || _analysis == null) return;
            if (MessageBox.Show(_analysisWin, Loc.TrF($"Jetzt die KOPIE in Laufwerk {CurrentDrive} einlegen.\n\nSie wird nur gelesen (5 Umdrehungen je Spur, ")
                                + Loc.TrF($"einige Minuten) und Spur für Spur mit „{Loc.TrText(_analysisTitle)}“ verglichen."),
                                Loc.Tr("Kopie prüfen"), MessageBoxButton.OKCancel, MessageBoxImage.Information)
                != MessageBoxResult.OK) return;
            // The reference data is copied to locals before the window closes, so the comparison
            // keeps using this analysis even if the fields are later replaced.
            var orig = _analysis; var sys = _analysisSystem; var name = _analysisTitle;
            _analysisWin?.Close();
            await VerifyAgainstAsync(orig, sys, name);
        };
        _analysisWin.Show();
    }
    private void Map_TrackClicked(int cyl, int head)
    {
        // Clicks are ignored when the map is not showing an analysis or while busy. A closed
        // window is reopened, then brought forward, and the clicked track is selected in it.
        if (!_mapIsAnalysis || _analysis == null || _busy) return;
        if (_analysisWin == null) OpenAnalysisWindow();
        _analysisWin?.Activate();
        _analysisWin?.Select(cyl, head);
    }

    // SCP-Abbild ohne Floppy analysieren: SCP selbst lesen, das System ist das gewaehlte (oder fragen)
    private async void AnalyzeScp_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dlg = new OpenFileDialog
        {
            Filter = Loc.Tr("Flux-Abbild (*.scp, *.raw, *.a2r)|*.scp;*.raw;*.a2r"),
            Title = Loc.Tr("SCP-Datei analysieren"),
        };
        if (dlg.ShowDialog(this) != true) return;
        string sys = AnalysisSystem, path = dlg.FileName;
        // Mode "other" always asks. Otherwise a question is asked only if the file's guessed
        // format belongs to a different known system.
        bool ask = _system == "other";   // Modus „automatisch": immer nachfragen
        if (!ask)
        {
            // passt das Abbild erkennbar zu einem anderen System, ebenfalls nachfragen
            var g = Profiles.GuessFormat(path);
            var ss = g == null ? null : Profiles.SystemOf(g);
            ask = ss != null && ss != _system && ss != "other";
        }
        if (ask)
        {
            // C64-Abbilder beginnen wie Amiga/Atari-ST-RAW mit einer DOS-Signatur (ONCE/OFS…) –
            // nachfragen statt blind als Amiga auszuwerten
            var ans = MessageBox.Show(this,
                Loc.TrF($"Für welches System ist „{Path.GetFileName(path)}“?\n\nJa = Amiga / Atari ST (MFM)   ·   Nein = C64 1541"),
                Loc.Tr("Flux-Abbild analysieren"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (ans == MessageBoxResult.Cancel) return;
            // "No" selects c64. "Yes" selects atari only when Atari is the active system, and
            // amiga otherwise.
            sys = ans == MessageBoxResult.No ? "c64" : (_system == "atari" ? "atari" : "amiga");
        }
        SetBusy(true);
        Prog.IsIndeterminate = false;
        Prog.Value = 0;
        StatusLine.Text = Loc.TrF($"Analysiere {Path.GetFileName(path)} …");
        List<TrackReport> reps = null; string error = null;
        // The analysis runs on a worker thread, so each progress value is posted back through the
        // Dispatcher. An exception is kept as a message, so SetBusy(false) still runs.
        try { reps = await Task.Run(() => TrackAnalysis.AnalyzeScp(path, sys, p => Dispatcher.BeginInvoke(() => Prog.Value = p))); }
        catch (Exception ex) { error = ex.Message; }
        SetBusy(false);
        // A null result (an exception) and an empty list both end as a failure in the status line.
        if (reps == null || reps.Count == 0)
        {
            StatusLine.Text = Loc.Tr("Analyse fehlgeschlagen: ") + (error ?? Loc.Tr("keine Spuren in der Datei"));
            return;
        }
        Map.OneBased = sys == "c64";
        // The map has at least 35 cylinders for C64 or 80 for others, and grows if the file holds
        // more. For example, a highest report cylinder of 83 gives 84 rows; C64 gets one side, the
        // others two.
        int cyls = Math.Max(sys == "c64" ? 35 : 80, reps.Max(r => r.Cyl) + 1);
        Map.Reset(cyls, sys == "c64" ? 1 : 2);
        foreach (var rep in reps.Where(r => !r.Name.StartsWith("Halbspur")))
            Map.Apply(new TrackEvent(rep.Cyl, rep.Head, rep.State, rep.Detail, -1, -1, 0));
        MapSubtitle.Text = Loc.TrF($"{SystemName(sys)} · Spuranalyse · {Path.GetFileName(path)}");
        ShowAnalysis(reps, sys, "Spuranalyse: " + Path.GetFileName(path), SystemName(sys) + " · " + path);
    }
    // Verzeichnis-Spuren nachlesen: ohne sie bleibt die Diskette unlesbar – die Karte zeigt, was gelesen wurde
    private async Task<bool> ReadDirectoryTracksAsync(string fmt, string img)
    {
        // An unknown format falls back to 80 cylinders and 2 sides. An unreadable image returns
        // false at once.
        var def = DiskDefs.Get(fmt);
        int cyls = def?.Cyls ?? 80, heads = def?.Heads ?? 2;
        byte[] buf; try { buf = File.ReadAllBytes(img); } catch { return false; }
        // Tracks are indexed as cyl * heads + head. Track 0 counts as present from the start; on
        // Amiga, cylinder 40 side 0 also does (index 80 with 2 sides), because the root block lies
        // there.
        var have = new bool[cyls * heads];
        if (_system == "amiga") { have[0] = true; have[40 * heads] = true; }
        else have[0] = true;
        // Assumes the image is evenly split into tracks. For example, 901120 bytes / 160 tracks =
        // 5632 bytes per track.
        int trackBytes = buf.Length / have.Length;
        // Each round reads into this temporary file beside the image; its tracks are copied into
        // buf.
        string part = Path.Combine(Path.GetDirectoryName(img), "directory_part" + Path.GetExtension(img));
        _dirBadTracks = 0;
        var done = new List<(int, int)> { (0, 0) };
        if (_system == "amiga") done.Add((40, 0));
        // Each round can reveal new entries that point to further tracks, so DirectoryWalker is
        // asked again, for at most 8 rounds.
        for (int round = 1; round <= 8; round++)
        {
            var missing = _system == "amiga"
                ? DirectoryWalker.AmigaMissing(buf, have) : DirectoryWalker.AtariMissing(buf, have, heads);
            if (missing.Count == 0) break;
            // viele fehlende Spuren = keine gezielte Suche, sondern ganz lesen
            bool full = missing.Count > have.Length / 2;
            var cylList = missing.Select(t => t / heads).Distinct().OrderBy(c => c).ToList();
            // For cylinders 18 and 40 on two sides this gives "c=18,40:h=0-1". The empty string
            // makes ReadForDirectoryAsync read every track.
            string sel = full ? "" : "c=" + string.Join(",", cylList) + ":h=0" + (heads > 1 ? "-1" : "");
            Log(full ? Loc.Tr("Directory: viele Einträge verteilt – lese die ganze Diskette.")
                     : Loc.TrF($"Directory, Runde {round}: Zylinder {string.Join(", ", cylList)}"), true);
            bool ok = await ReadForDirectoryAsync(fmt, sel, part, full ? Loc.Tr("Verzeichnis lesen (ganze Diskette)")
                                                                      : Loc.TrF($"Verzeichnis lesen ({round})"));
            // Bad tracks from the map are added up over all rounds for the final summary.
            _dirBadTracks += Map.Count().GetValueOrDefault(TrackState.Bad);
            // On cancel, the method returns false without writing the image back.
            if (_cancelRequested) return false;
            if (!ok) break;
            byte[] newBuf;
            // If the temporary file can't be read, the rounds stop, but tracks already merged are
            // still written.
            try { newBuf = File.ReadAllBytes(part); } catch { break; }
            foreach (int cyl in full ? Enumerable.Range(0, cyls) : cylList)
                for (int hd = 0; hd < heads; hd++)
                {
                    int t = cyl * heads + hd;
                    // Skips tracks beyond the image size or not fully present in the new file, so
                    // the copy stays in bounds.
                    if (t >= have.Length || (t + 1) * trackBytes > newBuf.Length) continue;
                    Array.Copy(newBuf, t * trackBytes, buf, t * trackBytes, trackBytes);
                    have[t] = true; done.Add((cyl, hd));
                }
            // After a full-disk read there is nothing left to fetch.
            if (full) break;    // die Datei wurde ganz gelesen – mehr gibt es nicht zu holen
        }
        try { File.Delete(part); } catch { }
        try { File.WriteAllBytes(img, buf); } catch { return false; }
        // die geholten Spuren in der Karte gruen zeigen
        Map.Reset(cyls, heads);
        foreach (var (cyl, hd) in done.Distinct())
            Map.Apply(new TrackEvent(cyl, hd, TrackState.Good, Loc.Tr("für das Verzeichnis gelesen"), -1, -1, 0));
        MapSummary.Text = Loc.TrF($"Verzeichnis: {done.Distinct().Count()} von {cyls * heads} Spuren gelesen")
                        + (_dirBadTracks > 0 ? Loc.TrF($" · {_dirBadTracks} fehlerhaft") : "");
        return true;
    }
    // ein IMG der eigenen Formate mit dem eigenen Lesepfad auslesen
    private async Task<bool> ReadForDirectoryAsync(string fmt, string tracks, string img, string title)
    {
        // The old output is deleted first, so the File.Exists checks below refer only to this
        // read.
        try { if (File.Exists(img)) File.Delete(img); } catch { }
        if (_s.NativeMfm)
        {
            var mfm = MfmDisk.Get(fmt);
            // MFM formats with a definition use the native reader, but only when NativeBlocker is
            // null; otherwise the later branches are tried.
            if (mfm != null && NativeBlocker == null)
            {
                HashSet<(int, int)> only = null;
                // A selector that can't be parsed falls back to null, which reads the whole disk,
                // like an empty selector.
                try { if (tracks.Trim().Length > 0) only = ScpDisk.Plan(tracks, 81, 2).Select(t => (t.Cyl, t.Head)).ToHashSet(); } catch { only = null; }
                bool ok = await RunNativeReadAsync(mfm, img, only, null);
                var cnt = Map.Count();
                // The read counts as usable if the reader reports success, or if an image was
                // written and the read wasn't cancelled.
                _dirReadOk = ok || (File.Exists(img) && !_cancelRequested);
                // True only if an image exists, at least one track ended Good or Retried, and the
                // read wasn't cancelled.
                return File.Exists(img) && cnt.GetValueOrDefault(TrackState.Good)
                                         + cnt.GetValueOrDefault(TrackState.Retried) > 0 && !_cancelRequested;
            }
        }
        // Atari and Apple II formats that DefDisk supports are read through their disk definition
        // instead of an MFM descriptor.
        if (_s.NativeMfm && (fmt.StartsWith("atari.") || fmt.StartsWith("apple2.")) && DefDisk.Supports(fmt))
        {
            var def = DiskDefs.Get(fmt);
            if (def != null)
            {
                HashSet<(int, int)> only = null;
                try { if (tracks.Trim().Length > 0) only = ScpDisk.Plan(tracks, 81, 2).Select(t => (t.Cyl, t.Head)).ToHashSet(); } catch { only = null; }
                bool ok = await RunNativeReadAsync(null, img, only, def);
                var cnt = Map.Count();
                _dirReadOk = ok || (File.Exists(img) && !_cancelRequested);
                return File.Exists(img) && cnt.GetValueOrDefault(TrackState.Good)
                                         + cnt.GetValueOrDefault(TrackState.Retried) > 0 && !_cancelRequested;
            }
        }
        // 1541 and 1571 images go through the C64 directory reader, which takes the 1571 flag for
        // the double-sided drive.
        if (_s.NativeMfm && fmt is "commodore.1541" or "commodore.1571")
        {
            bool ok = await ReadC64DirectoryAsync(img, fmt == "commodore.1571");
            _dirReadOk = ok;
            var cnt = Map.Count();
            return File.Exists(img) && cnt.GetValueOrDefault(TrackState.Good) + cnt.GetValueOrDefault(TrackState.Retried) > 0 && !_cancelRequested;
        }
        // Format/Laufwerk ohne eigenen Lesepfad: das Verzeichnis laesst sich nicht gezielt lesen
        _dirReadOk = false;
        return false;
    }

    // Traegt das eingelesene Abbild ein Dateisystem des gewaehlten Formats? null = ja, sonst ein Hinweis, warum nicht.
    private static string CheckFileSystem(string img, string fmt)
    {
        // Reads a big-endian 32-bit value, the byte order of AmigaDOS blocks.
        static int BE(byte[] q, int o) => (q[o] << 24) | (q[o + 1] << 16) | (q[o + 2] << 8) | q[o + 3];
        byte[] b;
        try { b = File.ReadAllBytes(img); } catch { return Loc.Tr("Das gelesene Abbild ist nicht verfügbar."); }
        if (fmt.StartsWith("amiga."))
        {
            if (b.Length < 1024) return Loc.Tr("Die Diskette ist nicht lesbar.");
            if (b[0] != (byte)'D' || b[1] != (byte)'O' || b[2] != (byte)'S')
                return Loc.Tr("Keine AmigaDOS-Diskette (NDOS): Der Bootblock enthält keine DOS-Kennung. Das ist bei vielen Spielen und ")
                     + Loc.Tr("Demos mit eigenem Lader normal – ein Verzeichnis gibt es dort nicht. Zum Sichern: RAW Kopie bzw. SCP/IPF.");
            // Rootblock: bei DD liegt er auf Sektor 880 (Cyl 40 = 880 bei 11 Sektoren je DD-Track)
            int rootOff = (b.Length / 512 / 2) * 512;
            // The block must have primary type 2 in its first longword and secondary type 1 in its
            // last.
            if (b.Length >= rootOff + 512 && BE(b, rootOff) == 2 && BE(b, rootOff + 508) == 1) return null;
            return Loc.Tr("Startdiskette mit eigenem Lader: Der Bootblock trägt zwar die DOS-Kennung, aber es gibt keinen gültigen ")
                 + Loc.Tr("Rootblock und damit kein AmigaDOS-Verzeichnis (typisch für Spiele). Zum Sichern: RAW Kopie bzw. SCP/IPF.");
        }
        if (fmt.StartsWith("commodore."))
        {
            bool d81 = fmt == "commodore.1581";
            // For a 1541 the BAM starts after 17 tracks of 21 sectors: 17 × 21 × 256 = 91392. For
            // a 1581 the header of track 40 starts at 39 × 40 × 256 = 399360.
            int bamOff = d81 ? 39 * 40 * 256 : 17 * 21 * 256;
            if (b.Length < bamOff + 256) return Loc.Tr("Die Diskette ist nicht lesbar.");
            // For a 1541, the BAM must link to track 18 and have a version byte of 0x00 or 0x41.
            // For a 1581, byte 0 must be 40 and byte 2 'D'.
            bool ok = d81 ? (b[bamOff] == 40 && b[bamOff + 2] == (byte)'D')
                          : (b[bamOff] == 18 && (b[bamOff + 2] == 0x00 || b[bamOff + 2] == 0x41));
            if (ok) return null;
            return d81 ? Loc.Tr("Keine CBM-DOS-Diskette im 1581-Format: Spur 40 enthält keinen gültigen Verzeichniskopf.")
                       : Loc.Tr("Keine CBM-DOS-Diskette: Spur 18 enthält keine gültige BAM. Bei Spielen mit eigenem Lader oder ")
                       + Loc.Tr("Kopierschutz ist das normal – zum Sichern den Kopierschutz-Leser (G64) bzw. RAW Kopie nutzen.");
        }
        if (fmt.StartsWith("atari.") || fmt.StartsWith("apple2."))
        {
            var fx = ImageInspector.Inspect(img);
            if (fx == null) return Loc.Tr("Die Diskette ist nicht lesbar.");
            // ImageInspector decides; the image passes only if it has the matching kind and a
            // "Dateisystem" fact.
            if ((fx.Kind == "atari8" || fx.Kind == "apple2") && fx.Facts.Any(f => f.Key == "Dateisystem")) return null;
            return fmt.StartsWith("atari.")
                ? Loc.Tr("Keine Atari-DOS-Diskette: Auf Sektor 360 liegt kein Inhaltsverzeichnis (VTOC). Bei Spielen mit eigenem ")
                  + Loc.Tr("Lader ist das normal – zum Sichern RAW Kopie bzw. SCP nutzen.")
                : Loc.Tr("Keine DOS-3.3- oder ProDOS-Diskette: Weder auf Spur 17 noch in Block 2 liegt ein Inhaltsverzeichnis. Bei ")
                  + Loc.Tr("Spielen mit eigenem Lader oder Kopierschutz ist das normal – zum Sichern RAW Kopie bzw. SCP nutzen.");
        }
        // atariSt: FAT12-Bootsektor
        if (b.Length < 512) return Loc.Tr("Die Diskette ist nicht lesbar.");
        // Every format not matched above ends here. The FAT12 BPB needs 512 little-endian bytes
        // per sector at offset 11, a nonzero sectors-per-cluster value and one or two FATs.
        int bps = b[11] | (b[12] << 8), spc = b[13], nf = b[16];
        if (bps == 512 && spc > 0 && (nf == 1 || nf == 2)) return null;
        return Loc.Tr("Kein TOS-Dateisystem (FAT12): Der Bootsektor ist ungültig. Bei Spielen mit eigenem Format ist das normal – ")
             + Loc.Tr("zum Sichern RAW Kopie bzw. SCP nutzen.");
    }

    private void SetDisk(string path, string title = null, string message = null)
    {
        // With neither a path nor a message, the stored disk is cleared. Otherwise it is saved
        // together with the active system.
        _disk = path == null && message == null ? null : new DiskView(_system, path, title, message);
    }
    // Den zuletzt angezeigten Disketteninhalt wieder zeigen, sofern er zum aktiven System gehoert
    private void ShowDisk()
    {
        // Content from another system is never shown. The stored message is shown without saving
        // it again, and a path whose file no longer exists shows empty content.
        if (_disk == null || _disk.System != _system) { ShowContent(null, null); return; }
        if (_disk.Message != null) { ShowDirMessage(_disk.Message, remember: false); return; }
        ShowContent(_disk.Path != null && File.Exists(_disk.Path) ? _disk.Path : null, _disk.Title);
    }

    // Ergebnis-Hinweis der Verzeichnisanzeige – bleibt beim Zurueckwechseln auf das Tab stehen
    private void ShowDirMessage(string text, bool busy = false, bool remember = true)
    {
        // Busy notes are never stored, so returning to the tab shows the last result rather than a
        // stale progress note.
        if (!busy && remember) SetDisk(null, null, text);
        ShowContent(null, null);
        ContentEmpty.Visibility = Visibility.Collapsed;
        ContentTitle.Text = Loc.Tr("Eingelegte Diskette");
        ContentNote.Text = (busy ? "⏳ " : "ⓘ ") + text;
        ContentNote.Visibility = Visibility.Visible;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the file path. Nothing happens unless the Tag holds a string
        // and that file exists.
        if (OpenFolderBtn.Tag is not string path || !System.IO.File.Exists(path)) return;
        // "/select," opens Explorer on the folder with the file highlighted.
        Process.Start(new ProcessStartInfo("explorer.exe", Loc.TrF($"/select,\"{path}\"")) { UseShellExecute = true });
    }
}
