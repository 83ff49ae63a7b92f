/*
 * Copies a floppy from the selected source drive to a target. It either reads the source into a
 * temporary image and writes that image one or more times, or hands off to separate paths for C64
 * 1541 flippy copies, C64 1541 flux copies and direct drive-to-drive copies. The main method
 * confirms source and target with the user and reads the source as SCP (raw) or as the chosen
 * image type. It can turn an Amiga DD raw read into an IPF, checks C64 D64 images for protections
 * that need a raw copy, then loops writing and optionally flux-verifying copies. _copyFormat and
 * _copyExt are set for the duration of a copy and cleared on every exit path, followed by
 * UpdateAll. Wizard calls get the temporary files and results through WizardCopy instead of having
 * them deleted.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow
{
    // ----- Kopie vom Laufwerk A auf B ---------------------------------------------

    private async Task DoCopyFromSelectedAsync(bool raw, WizardCopy? wiz)
    {
        // Returns at once while another operation runs, so no second copy starts on top of it.
        if (_busy) return;
        var fmt = CopyFmt;
        // This flag drives both the flippy side question and the raw flux branch below.
        bool isC1541 = _system == "c64" && fmt == "commodore.1541";
        // Commodore 1541 mit Flippy-Mod: Seite der Wendediskette wählen; Seite 2 liest und schreibt der untere Kopf.
        if (wiz == null && isC1541)
        {
            // The side question is asked only outside the wizard, with the flippy option checked,
            // a drive type other than "35" and native MFM access. In any other case the copy
            // continues as an ordinary single-side copy.
            if (FlippyDriveCheck.IsChecked == true && DriveType != "35" && _s.NativeMfm)
            {
                string flippyKind = raw ? Loc.Tr("RAW Kopie") : Loc.Tr("Normale Kopie");
                string side = AskFlippySides(flippyKind,
                    Loc.TrF($"{flippyKind} · C64 1541 – welche Seite der Wendediskette?\n\n") +
                    Loc.Tr("Seite 2 liest und schreibt RetroFluxer mit dem unteren Kopf (Flippy-Mod) – ohne Umdrehen. Bei beiden Seiten wird ") +
                    Loc.Tr("erst Seite 1, dann Seite 2 gelesen und später genauso geschrieben. Die nicht gewählte Seite der Zieldiskette bleibt erhalten."));
                // null means the dialog was cancelled. "1" falls through to the ordinary path, and
                // any other answer goes to the flippy copy, with both sides read when the answer
                // is "both".
                if (side == null) return;
                if (side != "1")
                {
                    await DoC64FlippyCopyAsync(raw, side == "both");
                    return;
                }
            }
        }
        // A raw 1541 copy leaves here, so none of the temporary-file handling below applies to it.
        if (raw && isC1541) { await DoC64FluxCopyAsync(); return; }
        DiskDef def = DiskDefs.Get(fmt);
        string kind = raw ? Loc.Tr("RAW Kopie") : Loc.Tr("Normale Kopie");
        string ext = raw ? ".scp" : CopyImageType;
        // _copyFormat is set and UpdateAll called before any dialog. Each early exit below sets it
        // back to null and calls UpdateAll again.
        _copyFormat = fmt;
        UpdateAll();
        string drive = CurrentDrive;
        string fmtText = Loc.TrText(Profiles.TextOf(fmt));
        var hint = DriveHintText(def);
        // The warning is skipped when there is no hint, when _d81Saved holds a value, or when the
        // hint is only the automatic double-step notice for a 40-track disk. Any other hint needs
        // an explicit Yes.
        if (!string.IsNullOrEmpty(hint) && !_d81Saved.HasValue
            && hint != Loc.TrF($"40-Spur-Diskette im 80-Spur-Laufwerk: Doppelschritt (step=2) wird automatisch gesetzt.")
            && MessageBox.Show(this, hint + Loc.Tr("\n\nTrotzdem kopieren?"), kind, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        { _copyFormat = null; UpdateAll(); return; }
        var target = CopyTargetDrive;
        // With a target drive set, ConfirmCopyTarget decides. Without one, source and target share
        // the same drive, and the user is first asked to insert the source.
        if (!(target.HasValue
            ? ConfirmCopyTarget(kind, fmt, def)
            : MessageBox.Show(this,
            Loc.TrF($"{kind} · {fmtText}\n\nBitte die QUELLDISKETTE in Laufwerk {drive} einlegen.\n\n") +
            (raw ? Loc.Tr("Sie wird als roher Flux (SCP) gelesen – alle Spuren, ohne Formatprüfung.") : Loc.TrF($"Sie wird als {ext.TrimStart('.').ToUpperInvariant()} gelesen.")) +
            Loc.Tr("\nTipp: Schreibschutz der Quelldiskette aktivieren."),
            kind + Loc.Tr(" – Quelle"), MessageBoxButton.OKCancel, MessageBoxImage.Information) == MessageBoxResult.OK))
        { _copyFormat = null; UpdateAll(); return; }

        // Ist eine direkte Kopie möglich, wird die Quelle direkt auf das Ziel geschrieben – ohne zusätzliche Lesephase.
        if (target.HasValue && wiz == null && DirectCopyPossible(raw, fmt))
        {
            // The finally clears the copy state even when the direct loop throws.
            try { await DirectCopyLoopAsync(raw, fmt, kind); }
            finally { _copyFormat = null; UpdateAll(); }
            return;
        }
        // A virtual drive only takes track-by-track copies, so the image-based path stops here
        // with a notice.
        if (CopyVirtual)
        {
            ShowVirtualTrackOnly(kind);
            _copyFormat = null; UpdateAll(); return;
        }
        string tmp = Path.Combine(Path.GetTempPath(), "RetroFluxer");
        Directory.CreateDirectory(tmp);
        // The name carries the current time to the second. The extension is .scp for raw copies
        // and CopyImageType otherwise, and the later C64 check tests it.
        var temp = Path.Combine(tmp, $"Kopie_{DateTime.Now:yyyyMMdd_HHmmss}{ext}");
        string? range = raw ? RawTrackRange(fmt) : null;
        string? ipfTemp = null; IpfAnalysis? analysis = null;
        // writeSrc switches to the IPF only when UseIpfForCopy accepts the analysis. Later
        // comparisons with ipfTemp tell which image was written.
        var writeSrc = temp;          // die Quelle, die auf das Ziel geschrieben wird (SCP oder IPF)
        int copies = 0;
        List<TrackReport>? srcReps = null;   // Flux-Analyse des Quell-SCP, der Vergleichsmaßstab (einmal pro Quelle)
        // switchToRaw is acted on in the finally block, after the temporary files are removed, so
        // the raw re-read starts without this call's files.
        bool switchToRaw = false;
        _copyExt = ext;
        try
        {
            Log(Loc.TrF($"— {kind}: Quelle lesen → {temp}"), true);
            // Raw reads pass 3 as the count argument, or 5 for C64. A null from
            // CopyReadNativeAsync falls through to Unsupported, whose result then decides.
            bool read = raw
                ? await RunNativeScpReadAsync(temp, Tspec(fmt, range ?? "", false), _system != "c64" ? 3 : 5, Loc.Tr("Quelldiskette lesen"))
                : (await CopyReadNativeAsync(fmt, temp) ?? Unsupported(Loc.TrF($"{fmtText} als {ext.TrimStart('.').ToUpperInvariant()} kopieren")));
            // A failed or cancelled read, or a missing file, ends the copy. The finally block
            // still deletes any partial file.
            if (!read || _cancelRequested || !File.Exists(temp))
            {
                StatusLine.Text = Loc.TrF($"{kind} abgebrochen – Quelldiskette nicht gelesen."); return;
            }

            // Amiga-DD-RAW: disk-analyse prüft die Spurformate und erzeugt ein IPF. Geschrieben wird es nur, wenn
            // UseIpfForCopy zustimmt – sonst bleibt das SCP (bitgenau).
            if (raw && _system == "amiga" && IsAmigaDd(fmt) && _da.Item1 != "")
            {
                // Busy state and the indeterminate bar are set by hand around the analysis and
                // reset right after it.
                SetBusy(true); Prog.IsIndeterminate = true;
                StatusLine.Text = Loc.TrF($"{kind}: Spurformate prüfen und IPF erzeugen (disk-analyse) …");
                ipfTemp = Path.ChangeExtension(temp, ".ipf");
                analysis = await AnalyseBestAsync(temp, ipfTemp, "probe_amiga");
                Prog.IsIndeterminate = false; SetBusy(false);
                if (UseIpfForCopy(analysis)) writeSrc = ipfTemp;
                var fmts = string.Join(", ", analysis.Formats.Select(f => $"{f.Key} {f.Value}"));
                StatusLine.Text = writeSrc == ipfTemp
                    ? Loc.TrF($"{kind}: {(analysis.Game != null ? "Datenbank-Eintrag „" + analysis.Game + "“" : "alle Spuren erkannt")} ({fmts}) – geschrieben wird das IPF.")
                    : Loc.TrF($"{kind}: {(analysis.Ok ? $"{analysis.UnknownTracks} Spur(en) mit unbekanntem Format" : "IPF nicht erzeugt")} – geschrieben wird das SCP (bitgenau).");
                MapSummary.Text = StatusLine.Text; Log(StatusLine.Text, true);
            }

            // normale Kopie eines kopiergeschützten C64-Disks => Hindernis
            if (!raw && _system == "c64" && temp.EndsWith(".d64", StringComparison.OrdinalIgnoreCase))
            {
                // The scan runs only on D64 results of a normal C64 copy and reads the whole image
                // into memory.
                var sc = C64ProtectionScan.Scan(File.ReadAllBytes(temp));
                if (sc != null && CopyProtections.NeedsFluxCopy(sc.Protection.Id))
                {
                    Log(kind + ": " + Loc.TrText(sc.Reason), true);
                    var pick = MessageBox.Show(this,
                        Loc.TrF($"Kopierschutz erkannt: „{Loc.TrText(sc.Protection.Name)}“.\n\n{Loc.TrText(sc.Reason)}. Das Programm prüft die Lage der Spuren ") +
                        Loc.Tr("zum Indexloch – eine normale Kopie (D64) überträgt sie nicht, die Kopie würde nicht laufen.\n\n") +
                        Loc.Tr("Ja = stattdessen RAW Kopie (bitgenau, überträgt den Schutz)\nNein = trotzdem normal kopieren\nAbbrechen = nichts schreiben"),
                        kind, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                    if (pick == MessageBoxResult.Cancel) { StatusLine.Text = kind + " abgebrochen."; return; }
                    // Yes discards this image. A wizard call gets SwitchToRaw set and returns.
                    // Otherwise switchToRaw makes the finally block start DoCopyAsync in raw mode.
                    if (pick == MessageBoxResult.Yes)
                    {   // RAW-Kopie: die normale Kopie verwerfen und neu als RAW lesen
                        if (wiz != null) { wiz.SwitchToRaw = true; return; }
                        switchToRaw = true;
                        return;
                    }
                }
            }

            // A missing Bad entry in the per-state tally counts as 0, and for C64 _c64Partial is
            // added: 2 bad tracks plus _c64Partial 1 give bad = 3. Raw copies skip this question.
            int bad = Map.Count().GetValueOrDefault(TrackState.Bad) + (_system == "c64" ? _c64Partial : 0);
            if (!raw && bad > 0 &&
                MessageBox.Show(this,
                    Loc.TrF($"Beim Lesen sind {bad} Spur(en) fehlerhaft.\n\nFehlende Sektoren werden auf der Kopie leer sein. ") +
                    Loc.Tr("Für NDOS- oder kopiergeschützte Disketten ist die RAW Kopie besser geeignet.\n\nTrotzdem schreiben?"),
                    kind, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            { StatusLine.Text = $"{kind} abgebrochen."; return; }

            // srcInfo stays empty unless the Amiga analysis ran. Otherwise it states whether the
            // IPF or the SCP will be written and why.
            string srcInfo = analysis == null ? ""
                : writeSrc == ipfTemp ? Loc.Tr("\n\nGeschrieben wird das IPF – ") + (analysis.Game != null ? Loc.TrF($"Datenbank-Eintrag „{analysis.Game}“ erkannt") : Loc.Tr("disk-analyse hat alle Spuren erkannt")) + (analysis.Special.Count > 0 ? Loc.TrF($" (Sonderformat: {string.Join(", ", analysis.Special)}).") : ".")
                : Loc.Tr("\n\nGeschrieben wird das SCP (bitgenau) – ") + (analysis.Ok ? Loc.TrF($"{analysis.UnknownTracks} Spur(en) kennt disk-analyse nicht.") : Loc.Tr("das IPF ließ sich nicht erzeugen."));

            // --- Schreiben, beliebig viele Kopien derselben Quelle ---
            do
            {
                string writeDrive = target?.Item1 ?? drive;
                // The prompt is skipped only for the first copy to a separate, already confirmed
                // target drive. Later copies and single-drive copies must confirm a target disk,
                // and Cancel leaves the loop without the repeat question.
                if ((target == null || copies > 0) && MessageBox.Show(this,
                    Loc.TrF($"Quelldiskette gelesen.{srcInfo}\n\nJetzt die ZIELDISKETTE in Laufwerk {writeDrive} einlegen.\n\n") +
                    Loc.Tr("ACHTUNG: Ihr gesamter Inhalt wird gelöscht und überschrieben."),
                    kind + Loc.Tr(" – Ziel"), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) break;

                Log(Loc.TrF($"— {kind}: Ziel schreiben ← {writeSrc}"), true);
                // OnTargetAsync wraps the write. A null result again falls through to Unsupported.
                bool written = await this.OnTargetAsync(async () => await CopyWriteNativeAsync(fmt, writeSrc), false)
                    ?? Unsupported(Loc.TrF($"{Path.GetFileName(writeSrc)} auf die Zieldiskette schreiben"));
                if (!written || _cancelRequested)
                { StatusLine.Text = Loc.TrF($"{kind}: Schreiben fehlgeschlagen oder abgebrochen."); break; }
                // copies counts successful writes. It feeds the status line, the wizard result and
                // the report.
                copies++;
                StatusLine.Text = WriteVerify ? Loc.TrF($"{kind} fertig – {copies} Diskette(n) geschrieben und geprüft.") : Loc.TrF($"{kind} fertig – {copies} Diskette(n) geschrieben (ohne Prüfung).");
                // Wizard calls write one disk only and skip the flux check and the repeat
                // question.
                if (wiz != null) break;
                // RAW-Kopie (SCP/IPF) => Vergleich mit dem Original auf Flux-Ebene anbieten
                if (raw && (_system == "amiga" || _system == "c64" || (_system == "atari" && fmt.StartsWith("atarist.")))
                    && File.Exists(temp)
                    && MessageBox.Show(this,
                        Loc.TrF($"Kopie {copies} ist geschrieben.\n\nJetzt auf Flux-Ebene mit dem Original vergleichen? Die Zieldiskette wird dazu ") +
                        Loc.Tr("nur gelesen (5 Umdrehungen je Spur, einige Minuten). So zeigt sich, ob auch Kopierschutz-Merkmale wie Dichtezonen, ") +
                        Loc.Tr("lange Spuren und Weak Bits übertragen wurden."),
                        kind + Loc.Tr(" – prüfen"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // srcReps is filled once per source and reused for later copies in this loop.
                    // A failed analysis leaves it null, so the next check tries again.
                    var system = AnalysisSystem;
                    if (srcReps == null)       // Quell-SCP einmal analysieren – als Maßstab für die Prüfrunde
                    {
                        SetBusy(true); Prog.IsIndeterminate = true;
                        StatusLine.Text = Loc.Tr("Original (SCP) analysieren …");
                        try { srcReps = await Task.Run(() => TrackAnalysis.AnalyzeScp(temp, system, null)); }
                        catch (Exception ex) { Log(Loc.Tr("Analyse des Originals fehlgeschlagen: ") + ex.Message, true, true); }
                        Prog.IsIndeterminate = false; SetBusy(false);
                    }
                    // Verification runs only when the source analysis produced at least one track
                    // report.
                    if (srcReps is { Count: > 0 })
                        await this.OnTargetAsync(() => VerifyAgainstAsync(srcReps, system, Loc.Tr("Quelldiskette (für diese Kopie gelesen)")), false);
                }
            } while (MessageBox.Show(this, WriteVerify ? Loc.TrF($"Kopie {copies} ist fertig und geprüft.\n\nNoch eine Kopie derselben Quelle auf eine weitere Zieldiskette schreiben?") : Loc.TrF($"Kopie {copies} ist fertig.\n\nNoch eine Kopie derselben Quelle auf eine weitere Zieldiskette schreiben?"),
                              kind, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes);

            // The report appears only outside the wizard, after at least one copy of an analysed
            // Amiga source was written.
            if (analysis != null && copies > 0 && wiz == null) ShowCopyReport(analysis, writeSrc == ipfTemp, copies, temp, ipfTemp);
            // The wizard receives the copy count and the written image (null if none was written).
            // It also gets the raw SCP path and a summary of which image was written.
            if (wiz != null)
            {
                wiz.Copies = copies;
                wiz.Written = copies > 0 ? writeSrc : null;
                wiz.SourceScp = raw ? temp : null;
                wiz.Info = analysis == null ? ""
                    : writeSrc == ipfTemp ? Loc.TrF($"Geschrieben wurde das IPF ({(analysis.Game != null ? "Datenbank-Eintrag „" + analysis.Game + "“" : "alle Spuren erkannt")}).")
                    : Loc.Tr("Geschrieben wurde das SCP (bitgenau).");
            }
        }
        finally
        {
            // Clearing here covers every exit, including exceptions and the early returns above.
            _copyFormat = null; _copyExt = null;
            // Wizard calls take over the temporary files through wiz.Files. Standalone calls
            // delete them and ignore file errors.
            if (wiz != null) { wiz.Files.Add(temp); if (ipfTemp != null) wiz.Files.Add(ipfTemp); }
            else
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                try { if (ipfTemp != null && File.Exists(ipfTemp)) File.Delete(ipfTemp); } catch { }
            }
            UpdateAll();
            // Kopierschutz erkannt und RAW gewählt: die Quelle jetzt als RAW Kopie neu lesen
            if (switchToRaw) await DoCopyAsync(true, null);
        }
    }

    /// <summary>
    /// Loads an IPF and decodes each non-empty track below cylinder 80 as AmigaDOS MFM. It returns
    /// 0 with a found-versus-expected sector count, or 1 with the exception message.
    /// </summary>
    private (int rc, string txt) IpfSectorCheck(string ipf)
    {
        try
        {
            var tr = TrackImage.Load(ipf, null, 79);
            var fmt = MfmDisk.Get("amiga.amigados");
            int found = 0;
            foreach (var t in tr.Where(t => !t.Empty && t.Cyl < 80))
            {
                // Each track is repeated twice at a 72 MHz tick rate. The index list marks 0 and
                // the end of the first revolution, so RevSeconds 0.2 gives 14,400,000 ticks.
                var flux = t.RepeatedTicks(2, 72_000_000);
                var ft = new FluxTrack { Flux = flux, Index = new() { 0, (long)(t.RevSeconds * 72_000_000) }, SampleFreq = 72_000_000 };
                found += MfmDisk.DecodeTrack(ft, fmt, t.Cyl, t.Head, null).Count;
            }
            // The expected total is cylinders × heads × sectors of the AmigaDOS definition. found
            // is lower when tracks are empty, beyond cylinder 79 or fail to decode.
            return (0, $"Found {found} sectors of {fmt.Cyls * fmt.Heads * fmt.Secs}");
        }
        catch (Exception ex) { return (1, ex.Message); }
    }

    /// <summary>Tells that the virtual drive takes only track-by-track copies (copy tab and wizard).</summary>
    private void ShowVirtualTrackOnly(string kind) =>
        MessageBox.Show(this, Loc.Tr("Das virtuelle Testlaufwerk unterstützt nur die Kopie Spur für Spur: Normale Kopie bei MFM-Formaten (Amiga, Atari ST, PC, C64 1581) und RAW Kopie (außer C64 1541)."),
            kind, MessageBoxButton.OK, MessageBoxImage.Information);
}
