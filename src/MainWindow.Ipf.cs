/*
 * Turns a flux capture into a track-format image by running the external disk-analyse tool on an
 * SCP file. The tool's per-track output is parsed into track states that are painted on the map.
 * In automatic mode, up to six matching database entries are retried to reduce the number of
 * unknown tracks. MakeIpfAsync drives the whole flow: AnalyseBestAsync picks the best run, a
 * CAPSImg read-back counts readable sectors, and the result is shown and logged before the SCP is
 * optionally deleted. The database is parsed lazily once into _daGames and _daTypes, which
 * DiskAnalyseCandidates ranks against leftover special formats; the file also switches user disk
 * definitions, the system accent and watermark, and chooses the copy format, image type and native
 * read path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    /// <summary>
    /// Reapplies the user disk-definition file only when the effective path has changed. Outside
    /// expert mode the path is empty, which clears any user file. A path that does not exist also
    /// clears it, and this is reported in the status line rather than the log.
    /// </summary>
    private void ApplyDiskdefs()
    {
        var path = Expert ? DiskdefsBox.Text.Trim() : "";
        // _diskdefsApplied remembers the last path, so a repeated call with the same value does
        // nothing, including the format-list refresh below.
        if (path == _diskdefsApplied) return;
        _diskdefsApplied = path;
        if (path.Length > 0 && !File.Exists(path))
        {
            DiskDefs.SetUserFile(null);
            StatusLine.Text = Loc.TrF($"Diskdefs-Datei nicht gefunden: {path}");
        }
        else
        {
            var err = DiskDefs.SetUserFile(path.Length > 0 ? path : null);
            if (err != null) Log(Loc.TrF($"Diskdefs-Datei {Path.GetFileName(path)}: {err}"), meta: true, err: true);
            else if (path.Length > 0)
                Log(Loc.TrF($"Diskdefs-Datei {Path.GetFileName(path)}: {DiskDefs.UserFormats.Count} Format(e) geladen"), meta: true);
        }
        // _updating is raised for the refill and then restored to its earlier value in finally, so
        // a caller that already had it set keeps it set even if a refill throws.
        var was = _updating; _updating = true;
        try { FillFormatList(FormatSearch.Text); FillSystemLists(); }
        finally { _updating = was; }
    }
    /// <summary>
    /// True only when the read tab targets the .ipf image type.
    /// </summary>
    private bool ReadIpf => Mode == "read" && CurrentImageType == ".ipf";
    /// <summary>
    /// Outside expert mode the analyser format is always probe_amiga; in expert mode it comes from
    /// IpfFormatBox through TagOf, with probe_amiga as the default argument.
    /// </summary>
    private string IpfFormatEff => Expert ? TagOf(IpfFormatBox, "probe_amiga") : "probe_amiga";
    /// <summary>
    /// With Keep SCP checked, the SCP sits next to the target, so game.ipf gives game.scp in the
    /// same folder. Otherwise it goes to a RetroFluxer folder under the temp path with the same
    /// base name, so targets with equal names share one temp file.
    /// </summary>
    private string IpfScpPath(string ipfTarget)
    {
        if (KeepScpCheck.IsChecked == true) return Path.ChangeExtension(ipfTarget, ".scp");
        return Path.Combine(Path.GetTempPath(), "RetroFluxer", Path.GetFileNameWithoutExtension(ipfTarget) + ".scp");
    }
    /// <summary>
    /// Rebuilds the format choices from two fixed entries followed by every distinct quoted name
    /// found at the start of a database line, sorted case-insensitively. Each Tag is the value
    /// later passed to the analyser's -f switch.
    /// </summary>
    private void FillIpfFormats()
    {
        IpfFormatBox.Items.Clear();
        IpfFormatBox.Items.Add(new ComboBoxItem { Content = Loc.Tr("Automatisch – gängige Amiga-Formate und Schutzarten"), Tag = "probe_amiga" });
        IpfFormatBox.Items.Add(new ComboBoxItem { Content = Loc.Tr("Nur AmigaDOS (Standard)"), Tag = "default" });
        // A missing or unreadable database leaves just the two fixed entries, because the empty
        // catch swallows read errors.
        try
        {
            if (File.Exists(_da.Db))
                foreach (var name in File.ReadLines(_da.Db)
                             .Select(l => Regex.Match(l, "^\"([^\"]+)\""))
                             .Where(m => m.Success).Select(m => m.Groups[1].Value)
                             .Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                    IpfFormatBox.Items.Add(new ComboBoxItem { Content = name, Tag = name });
        }
        catch { }
        // Index 0 is the automatic probe entry, so every refill resets the choice to it.
        IpfFormatBox.SelectedIndex = 0;
    }
    /// <summary>
    /// Runs the analyser once and turns its output into an IpfAnalysis, painting each reported
    /// track on the map. Lines from the callback are collected under a lock, and parsing starts
    /// only after RunAsync has completed.
    /// </summary>
    private async Task<IpfAnalysis> RunDiskAnalyseAsync(string scp, string ipf, string fmt)
    {
        var an = new IpfAnalysis();
        // The database path is made relative to the directory that contains the executable.
        var db = Path.GetRelativePath(Path.GetDirectoryName(_da.Exe)!, _da.Db);
        var args = new List<string> { "-c", db, "-f", fmt, scp, ipf };
        MapSubtitle.Text = Loc.Tr("Amiga · Spurformate laut disk-analyse");
        Log(Loc.Tr("> disk-analyse ") + string.Join(" ", args.Select(ToolRunner.Quote)), meta: true);
        try
        {
            // Deleting the old output first makes FileOk below reflect only this run.
            if (File.Exists(ipf)) File.Delete(ipf);
            var lines = new List<string>();
            var code = await new ToolRunner().RunAsync(_da.Exe, args, (l, _) => { lock (lines) lines.Add(l); });
            an.Code = code;
            foreach (var line in lines)
            {
                Log(line);
                // Lines reporting missing sectors are recorded verbatim and are never parsed as
                // range lines.
                if (Regex.IsMatch(line, @"^T\d+\.\d: sectors .* missing")) { an.MissingSectors.Add(line.Trim()); continue; }
                // T<cyl>.<head>[-<cyl>.<head>]: <Formatname>
                var m = Regex.Match(line, @"^T(\d+)\.(\d)(?:-(\d+)\.(\d))?:\s*(.+)$");
                if (!m.Success) continue;
                // Tracks are numbered cylinder*2+head, so T12.1 becomes 25. A range such as
                // T0.0-79.1 covers 0 through 159, while a single entry uses the same start and
                // end.
                var a = int.Parse(m.Groups[1].Value) * 2 + int.Parse(m.Groups[2].Value);
                var e = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) * 2 + int.Parse(m.Groups[4].Value) : a;
                var fmt2 = m.Groups[5].Value.Trim();
                an.Ranges.Add((line.Substring(0, line.IndexOf(':')), fmt2));
                // A name starting with Unformatted* marks a track the tool could not identify, and
                // plain Unformatted marks an empty one. The unk test must come first because both
                // names share the prefix.
                var unk = fmt2.StartsWith("Unformatted*", StringComparison.OrdinalIgnoreCase);
                var empty = !unk && fmt2.StartsWith("Unformatted", StringComparison.OrdinalIgnoreCase);
                for (int t = a; t <= e; t++)
                {
                    int cyl = t / 2, head = t % 2;
                    TrackState st; string label;
                    // Below cylinder 80, an unidentified track is Bad and counted as unknown. From
                    // cylinder 80 on, unidentified and empty tracks are both Skipped as normal
                    // extra cylinders and are not counted.
                    if (unk && cyl < 80) { st = TrackState.Bad; label = Loc.Tr("unbekanntes Format – im IPF leer"); an.UnknownTracks++; }
                    else if (unk || empty)
                    {
                        st = TrackState.Skipped;
                        label = cyl >= 80 ? Loc.Tr("unformatiert (normal)") : Loc.Tr("leer (unformatiert)");
                        if (cyl < 80) an.EmptyTracks++;
                    }
                    else
                    {
                        // Only the exact AmigaDOS label is Good; every other recognised name is
                        // Special and is tallied per name in Formats.
                        st = fmt2.Equals("AmigaDOS", StringComparison.OrdinalIgnoreCase) ? TrackState.Good : TrackState.Special;
                        label = fmt2; an.Formats[fmt2] = an.Formats.GetValueOrDefault(fmt2) + 1;
                    }
                    // Every analyser-derived event passes -1, -1 and 0 for the remaining
                    // TrackEvent fields.
                    var ev = new TrackEvent(cyl, head, st, label, -1, -1, 0);
                    an.Events.Add(ev);
                    Map.Apply(ev);
                }
            }
        }
        catch (Exception ex) { Log("disk-analyse: " + ex.Message, meta: true, err: true); an.Code = -1; }
        // FileOk requires a non-empty output file, so a zero-length image counts as absent.
        an.FileOk = File.Exists(ipf) && new FileInfo(ipf).Length > 0;
        // A specific database entry is remembered as Game, while the two generic modes leave Game
        // null, which UseIpfForCopy checks.
        if (fmt is not "probe_amiga" and not "default") an.Game = fmt;
        return an;
    }
    /// <summary>
    /// Parses the database once into a map from game name to its set of track-type tokens, plus a
    /// map from display name to identifier read from track_types.h beside it. Any later call
    /// returns at once because _daGames is already set, even if the first parse stopped part-way.
    /// </summary>
    private void LoadDiskAnalyseDb()
    {
        if (_daGames != null) return;
        _daGames = new(StringComparer.OrdinalIgnoreCase);
        _daTypes = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            var th = Path.Combine(Path.GetDirectoryName(_da.Db)!, "track_types.h");
            if (File.Exists(th))
                foreach (Match m in Regex.Matches(File.ReadAllText(th), @"X\((\w+),\s*""([^""]+)""\)"))
                    _daTypes[m.Groups[2].Value] = m.Groups[1].Value;
            HashSet<string>? cur = null;
            foreach (var raw in File.ReadLines(_da.Db))
            {
                // Text after # is dropped as a comment.
                var line = raw.Split('#')[0];
                if (line.Trim().Length == 0) continue;
                // A quoted name at column 0 opens an entry, and the tokens after = join its set. A
                // repeated name merges into the existing set.
                var head = Regex.Match(line, @"^""([^""]+)""\s*(?:=\s*(.*))?$");
                if (head.Success)
                {
                    if (!_daGames.TryGetValue(head.Groups[1].Value, out cur))
                        _daGames[head.Groups[1].Value] = cur = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var t in head.Groups[2].Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) cur.Add(t);
                }
                else if (char.IsWhiteSpace(line[0]))
                {
                    // Indented lines add to the entry opened last and are ignored when no entry is
                    // open. Any other non-blank line closes the entry. Reading line[0] is safe
                    // here because blank lines were skipped above.
                    if (cur != null) foreach (var t in line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                        // Zahlen- und Bereichsangaben sowie die ignore-Direktive ausblenden
                        if (!Regex.IsMatch(t, @"^[\d,\-\*\\]+$") && t != "ignore") cur.Add(t);
                }
                else cur = null;
            }
        }
        catch { }
    }
    private List<string> DiskAnalyseCandidates(IEnumerable<string> specialNames)
    {
        // Ranks database entries by how many of the leftover special format names they list. Each
        // name is mapped through track_types.h to its identifier, or else lowercased with runs of
        // non-word characters turned into underscores, so "Foo Bar" becomes foo_bar.
        LoadDiskAnalyseDb();
        var types = specialNames.Select(n => _daTypes.TryGetValue(n, out var v) ? v : Regex.Replace(n.ToLowerInvariant(), @"\W+", "_"))
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Entries with no hit are dropped. Ties go to the shorter name and then to alphabetical
        // order, and at most six names are returned.
        return _daGames.Select(g => (Name: g.Key, Hits: g.Value.Count(types.Contains)))
            .Where(g => g.Hits > 0)
            .OrderByDescending(g => g.Hits).ThenBy(g => g.Name.Length).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .Take(6).Select(g => g.Name)
            .ToList();
    }
    /// <summary>
    /// Bleiben nach der automatischen Erkennung Spezialspuren übrig, werden bis zu sechs passende
    /// Datenbank-Einträge nacheinander probiert. Übernommen wird ein Versuch mit weniger unbekannten
    /// Spuren und nicht mehr fehlenden Sektoren.
    /// </summary>
    private async Task<IpfAnalysis> AnalyseBestAsync(string scp, string ipf, string fmt)
    {
        // The first run uses the requested format. Retries happen only in the automatic probe, and
        // only when that run succeeded but left special tracks and was not complete.
        var best = await RunDiskAnalyseAsync(scp, ipf, fmt);
        if (fmt == "probe_amiga" && best.Ok && !best.Complete && best.Special.Count > 0)
        {
            var cands = DiskAnalyseCandidates(best.Special);
            if (cands.Count > 0)
                Log(Loc.TrF($"Datenbank: {best.UnknownTracks} Spur(en) unbekannt – probiere passende Einträge: {string.Join(", ", cands)}"), meta: true);
            // Trials write to a side file, so a worse attempt never replaces the current best
            // image; a better one is copied over it.
            var trial = ipf + ".try.ipf";
            foreach (var game in cands)
            {
                StatusLine.Text = Loc.TrF($"IPF: Datenbank-Eintrag „{game}“ prüfen …");
                var an = await RunDiskAnalyseAsync(scp, trial, game);
                // A trial wins only with strictly fewer unknown tracks and no more missing
                // sectors. For example, a best of 4 unknown and 0 missing is beaten by 2 and 0,
                // but not by 2 and 1.
                if (an.Ok && an.UnknownTracks < best.UnknownTracks && an.MissingSectors.Count <= best.MissingSectors.Count)
                {
                    File.Copy(trial, ipf, true);
                    best = an;
                    Log(Loc.TrF($"Datenbank: „{game}“ passt besser – {an.UnknownTracks} Spur(en) unbekannt."), meta: true);
                    if (best.UnknownTracks == 0) break;
                }
            }
            // The side file is removed on a best-effort basis, and failures are ignored.
            try { if (File.Exists(trial)) File.Delete(trial); } catch { }
        }
        // Every trial also painted the map, so the winner's events are replayed last.
        foreach (var ev in best.Events) Map.Apply(ev);   // endgültige Deutung je Spur
        return best;
    }
    /// <summary>
    /// The image is preferred for copying when it is fully recognised, or when a specific entry was
    /// used with at most two unknown tracks and no missing sectors.
    /// </summary>
    private static bool UseIpfForCopy(IpfAnalysis an)
        => an.Complete || (an.Ok && an.Game != null && an.UnknownTracks <= 2 && an.MissingSectors.Count == 0);

    /// <summary>
    /// SCP → IPF in zwei Schritten: disk-analyse erzeugt die IPF, CAPSImg liest sie zurück und
    /// liefert eine Gegenprobe (lesbare Sektoren der AmigaDOS-Spuren) sowie einen Blick in den
    /// Disk-Inhalt.
    /// </summary>
    private async Task<bool> MakeIpfAsync(string scp, string ipf)
    {
        // An empty executable path means the analyser was not located. The SCP is kept and false
        // is returned before any busy state is set.
        if (_da.Exe == "")
        {
            MessageBox.Show(this, Loc.Tr("disk-analyse wurde nicht gefunden – das SCP liegt bereit, ein IPF kann nicht erzeugt werden.\n\n") +
                                  Loc.Tr("Erwartet im Ordner „disk-analyse“ neben RetroFluxer.exe (Installer) oder über DISK_UTILITIES."),
                "RetroFluxer");
            return false;
        }
        SetBusy(true); _cancelRequested = false;
        Prog.IsIndeterminate = true;
        StatusLine.Text = Loc.Tr("IPF erzeugen (disk-analyse) …");

        bool ok;
        string result;
        var an = await AnalyseBestAsync(scp, ipf, IpfFormatEff);
        var found = an.Formats;
        int unknown = an.UnknownTracks;
        ok = an.Ok;
        if (ok)
        {
            StatusLine.Text = Loc.Tr("Gegenprobe: IPF mit CAPSImg zurücklesen …");
            var adf = Path.Combine(Path.GetTempPath(), "RetroFluxer", Path.GetFileNameWithoutExtension(ipf) + "_ipf.adf");
            Directory.CreateDirectory(Path.GetDirectoryName(adf)!);
            // The stale read-back file is deleted first, so the File.Exists test further down
            // depends only on whether the file reappears during this check.
            try { if (File.Exists(adf)) File.Delete(adf); } catch { }
            // The sector check runs on a worker thread and returns an exit code plus a text whose
            // "Found N sectors of M" part is parsed.
            var (chk, detail) = await Task.Run(() => IpfSectorCheck(ipf));
            var m = Regex.Match(detail, @"Found (\d+) sectors of (\d+)");
            // The expected count is 11 sectors per AmigaDOS-labelled track, so 160 such tracks
            // give 1760, which is shown against N.
            var total = found.Where(f => f.Key.StartsWith("AmigaDOS", StringComparison.OrdinalIgnoreCase)).Sum(f => f.Value);
            var check = m.Success
                ? (total > 0 ? Loc.TrF($"IPF lesbar, {m.Groups[1].Value} von {total * 11} Sektoren der AmigaDOS-Spuren") : Loc.Tr("IPF lesbar (keine AmigaDOS-Spuren)"))
                : (chk == 0 ? Loc.Tr("IPF lesbar") : Loc.Tr("IPF nicht lesbar"));
            result = Loc.TrF($"IPF erzeugt: {Path.GetFileName(ipf)} · ") + string.Join(", ", found.Select(f => $"{f.Key} {f.Value}")) + Loc.Tr(" Spuren · Gegenprobe CAPSImg: ") + check;
            if (unknown > 0) result += Loc.TrF($" · {unknown} Spur(en) ohne erkanntes Format (im IPF leer)");
            Log("Gegenprobe: " + (m.Success ? m.Value : Loc.Tr("keine AmigaDOS-Sektoren")) + (chk != 0 ? " · " + detail : ""), meta: true);
            if (chk == 0 && File.Exists(adf))   // Inhalt anzeigen, wenn CAPSImg die IPF lesen konnte
            {
                SetDisk(adf, Path.GetFileName(ipf) + " (Inhalt)", null);
                ShowContent(adf, Path.GetFileName(ipf) + " (Inhalt)", null);
            }
            else { SetDisk(null, null, null); ShowContent(null, null, null); }
        }
        else result = Loc.TrF($"IPF konnte nicht erzeugt werden (disk-analyse, Exitcode {an.Code}).");
        bool keep = KeepScpCheck.IsChecked == true;
        // The SCP is deleted only after a successful run with Keep unchecked. In every other case
        // it stays, and the result text says so.
        if (!keep && ok) { try { File.Delete(scp); } catch { } }
        else result += Loc.Tr(" · SCP behalten");
        Prog.IsIndeterminate = false; Prog.Value = 100;
        SetBusy(false);
        StatusLine.Text = result;
        MapSummary.Text = result;
        Log(result, meta: true);
        // The warning appears only when the SCP was just removed, because the unknown tracks are
        // empty in the image and no flux copy remains.
        if (ok && unknown > 0 && !keep)
            MessageBox.Show(this,
                Loc.TrF($"{unknown} Spur(en) hat disk-analyse keinem Format zugeordnet – sie sind im IPF leer.\n\n") +
                Loc.Tr("Enthält die Diskette dort Daten (z. B. einen unbekannten Kopierschutz), lies sie zusätzlich als SCP – ") +
                Loc.Tr("oder lass „Flux-Abbild (SCP) zusätzlich behalten“ eingeschaltet."),
                Loc.Tr("IPF erstellt"), MessageBoxButton.OK, MessageBoxImage.Warning);
        return ok;
    }

    /// <summary>Systemfarben und Gerätebild der Anzeige werden umgeschaltet, wenn sich das System ändert.</summary>
    private void UpdateSystemLook()
    {
        // Atari-8-Bit bekommt ein eigenes Gerätebild.
        var look = _system == "atari" && IsAtari8 ? "atari8" : _system;
        // _lookFor holds the look already applied, so a change that maps to the same look does
        // nothing.
        if (_lookFor == look) return;
        _lookFor = look;
        // Any system without its own image gets no watermark.
        var dev = look switch { "amiga" => "amiga", "c64" => "c64", "atari" => "atari", "atari8" => "atari8", "apple2" => "apple2", _ => null };
        DeviceWatermark.Source = dev == null ? null
            : new BitmapImage(new Uri("pack://application:,,,/RetroFluxer;component/Assets/Devices/" + dev + ".png"));
        // The colours are chosen by _system, not by look, so both Atari variants share one
        // palette.
        Color[] cols = _system switch
        {
            "amiga" => new[] { Color.FromRgb(255, 136, 0), Color.FromRgb(0, 85, 170) },
            "c64"   => new[] { Color.FromRgb(64, 49, 141), Color.FromRgb(120, 105, 196) },
            "atari" => new[] { Color.FromRgb(228, 87, 46), Color.FromRgb(243, 167, 18), Color.FromRgb(41, 182, 246) },
            "apple2" => new[] { Color.FromRgb(94, 189, 62), Color.FromRgb(255, 185, 0), Color.FromRgb(247, 130, 0), Color.FromRgb(226, 56, 56), Color.FromRgb(151, 57, 153), Color.FromRgb(0, 156, 223) },
            _ => Array.Empty<Color>()
        };
        if (cols.Length == 0) { SystemAccent.Background = null; return; }
        var g = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 0) };
        for (int i = 0; i < cols.Length; i++)
            g.GradientStops.Add(new GradientStop(cols[i], cols.Length == 1 ? 0 : (double)i / (cols.Length - 1)));
        SystemAccent.Background = g;
    }
    /// <summary>Kopier-Format je Reiter: beim Lesen die Quelle (Laufwerksart), beim Schreiben, was ins Laufwerk muss.</summary>
    private string CopyFmt
    {
        get
        {
            // A set _copyFormat overrides the per-tab choice.
            if (_copyFormat != null) return _copyFormat;
            var f = Mode switch
            {
                "write" => (WriteFormatBox.SelectedItem as ComboBoxItem)?.Tag as string ?? _format,
                "erase" when FormatRadio.IsChecked == true => FsFormat,
                _ => _format
            };
            // The g64 entry is mapped to the 1541 format before the system check.
            if (f == "c64.g64") f = "commodore.1541";
            // A chosen format that belongs to another system is replaced by _format.
            return Profiles.SystemOf(f) == _system ? f : _format;
        }
    }
    /// <summary>Der zu CopyFmt gehörende DiskType-Schlüssel (.adf, .d64, .ipf …).</summary>
    private string CopyImageType
    {
        get
        {
            var f = CopyFmt;
            var p = Profiles.ForSystem(_system).FirstOrDefault(p2 => p2.Format == f);
            // Uses the first image type of the current system's matching profile, otherwise the
            // first default type for the format.
            return p?.ImageTypes.FirstOrDefault() ?? DefaultTypesFor(f)[0];
        }
    }
    /// <summary>
    /// Both buttons share DoCopyAsync and differ only in the flag passed to it.
    /// </summary>
    private async void CopyNormal_Click(object sender, RoutedEventArgs e) => await DoCopyAsync(false);
    private async void CopyRaw_Click(object sender, RoutedEventArgs e) => await DoCopyAsync(true);

    /// <summary>
    /// Liest nativ, wenn das Format eine native Schiene hat: 1541/1571 als D64/D71, MFM-Formate
    /// mit unterstütztem Abbild ohne Hindernis sowie DiskDefs-Formate. Sonst null.
    /// </summary>
    private async Task<bool?> CopyReadNativeAsync(string fmt, string temp)
    {
        // Returns null whenever NativeMfm is off, as well as for any format or extension not
        // matched below.
        if (!_s.NativeMfm) return null;
        var ext = Path.GetExtension(temp).ToLowerInvariant();
        if ((fmt is "commodore.1541" or "commodore.1571") && (ext == ".d64" || ext == ".d71"))
            return await ReadC64ImageAsync(temp, fmt == "commodore.1571");
        var mfm = MfmDisk.Get(fmt);
        // An MFM format is read natively only when its extension is supported and NativeBlocker is
        // null.
        if (mfm != null && MfmDisk.SupportsImage(ext) && NativeBlocker == null)
            return await RunNativeReadAsync(mfm, temp);
        if (DefDisk.Supports(fmt))
        {
            var def = DiskDefs.Get(fmt);
            // A definition-file format needs an extension accepted by DefImageType, or .atr.
            if (def != null && (DefImageType(ext) || ext == ".atr"))
                return await RunNativeReadAsync(null, temp, def: def);
        }
        return null;
    }
}
