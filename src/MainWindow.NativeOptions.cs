/*
 * Decides which of the program's own drive paths handles the current read, write or erase job, and
 * turns the expert input fields into option records and track ranges for them. The Use… flags
 * combine the mode, the _s.NativeMfm switch, the file extension, the selected format and a blocker
 * text; the MFM format path takes precedence over the disk-definition path. Track-range fields are
 * shown one-based or zero-based, converted to a "c=…:h=…" spec, and an empty spec stands for the
 * format's full default range. NativeOptions, DefOptions and NativeTrackOptions use fixed defaults
 * when expert mode is off and clamp parsed field values when it is on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RetroFluxer.Services;
using IoPath = System.IO.Path;
using MessageBox = System.Windows.MessageBox;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    // ---------------------------------------------------------------- native MFM tracks

    private bool UseNativeErase
    {
        get
        {
            // With the native switch off, erasing always goes through the other path.
            if (!_s.NativeMfm) return false;
            // Formatting a disk other than the two Commodore GCR drives needs a format the own
            // driver can produce; otherwise native erase is refused.
            bool bitweise = FormatRadio.IsChecked == true && EffectiveFormat is not ("commodore.1541" or "commodore.1571");
            if (bitweise && MfmDisk.Get(EffectiveFormat) == null && !DefDisk.Supports(EffectiveFormat))
                return false;
            // Outside expert mode the erase range fields are ignored, so no range check is needed.
            if (!Expert) return true;
            // A typed range that ScpDisk.Plan cannot plan throws here, and the erase then falls
            // back instead of failing later.
            try { ScpDisk.Plan(NativeEraseTspec(2), 81, 2); } catch { return false; }
            return true;
        }
    }

    /// <summary>Löschbereich: die Felder der Stärkeren Mittel oder alle Spuren; dazu die Kopfversätze.</summary>
    private string NativeEraseTspec(int heads)
    {
        // EraseSpec is empty outside expert mode, on bad input, or when the fields equal the
        // default range.
        string slice = EraseSpec(heads);
        // Without a custom range the whole disk is erased, e.g. EraseCyls 80 and two heads give
        // "c=0-79:h=0-1".
        var parts = slice.Length > 0 ? new List<string> { slice }
            : new List<string> { $"c=0-{EraseCyls - 1}", $"h=0-{heads - 1}" };
        AddHeadOffsets(parts, "");
        // Parts are joined with ':', the same separator RangeSpec uses between the cylinder and
        // head parts.
        return string.Join(":", parts);
    }

    /// <summary>Löscht die Disk mit dem eigenen Treiber (NativeEraseAsync).</summary>
    private Task<bool> RunNativeEraseAsync(bool forFormat) => NativeEraseAsync(forFormat);

    /// <summary>
    /// Returns false, so callers can report and abort in one statement.
    /// </summary>
    private bool Unsupported(string what)
    {
        string text = Loc.Tr("Nicht möglich: ") + what + ".";
        Log(text, true, true); StatusLine.Text = text;
        // During a series write the failure goes through WriteFailed instead of a blocking dialog.
        if (_seriesWrite != null) WriteFailed(text);
        else MessageBox.Show(this, text, "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>Setzt das Gerät im Hintergrund zurück, ohne Fehler zu melden.</summary>
    private async Task ResetQuietAsync()
    {
        // No port configured means there is no device to reset.
        if (FluxPort == "") return;
        // The port is copied so the background task uses the value from the moment of the call.
        string port = FluxPort;
        // Runs on the thread pool so the UI stays responsive; any failure is swallowed because
        // this reset is meant to be silent.
        try { await Task.Run(() => { using var gw = new Greaseweazle(port); gw.PowerOnReset(); }); }
        catch { }
    }

    private void SetBusy(bool busy)
    {
        // While an erase series runs, ending one job leaves _busy set and the controls disabled,
        // so the user cannot interfere between disks.
        if (!busy && _eraseSeries) { _xrayWin?.EndJob(); Prog.IsIndeterminate = false; return; }
        _busy = busy;
        if (busy) _xrayWin?.BeginJob("");
        else _xrayWin?.EndJob();
        // Starting a job drops any map preview and bumps its sequence counter.
        if (busy) { _mapIsAnalysis = false; _mapPreview = null; _mapPreviewFile = null; _mapPreviewSeq++; }
        ActionBtn.IsEnabled = !busy;
        StopBtn.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        foreach (var ctl in new UIElement[] { SystemTiles, ActionTabs, OptionsScroll, Sidebar, DirBtn, EmuBtn }) ctl.IsEnabled = !busy;
        if (!busy) Prog.IsIndeterminate = false;
    }

    /// <summary>Das gewählte Format, falls der eigene MFM-Pfad zu ihm passt und eingeschaltet ist.</summary>
    private MfmFormat? NativeMfm
    {
        get
        {
            // Only reading, with the native switch on and no IPF read, can use the MFM reader.
            if (Mode != "read" || !_s.NativeMfm || ReadIpf) return null;
            // The image type must be one MfmDisk can save; the format lookup may still return
            // null.
            if (!MfmDisk.SupportsImage(CurrentImageType)) return null;
            return MfmDisk.Get(_format);
        }
    }

    /// <summary>Der Schaltername, der im Status und in der Vorschau gezeigt wird, solange der
    /// eigene Lesepfad nicht zum Zug kommt.</summary>
    private string? NativeBlocker => null;

    /// <summary>Lesen mit dem eigenen MFM-Pfad.</summary>
    private bool UseNativeRead => NativeMfm != null && NativeBlocker == null;

    /// <summary>
    /// Only the cylinder count of the format matters, because it drives the automatic step choice.
    /// </summary>
    private MfmDisk.Options NativeOptions(MfmFormat f) => NativeOptions(f.Cyls);

    /// <summary>
    /// Same reduction for a disk definition.
    /// </summary>
    private MfmDisk.Options NativeOptions(DiskDef d) => NativeOptions(d.Cyls);

    /// <summary>
    /// Without write options it fills write defaults: verify on, no erase, high-frequency erase on,
    /// and the read range over 84 cylinders and 2 heads; the last flag is set only for .nsi images.
    /// </summary>
    private DefDisk.Options DefOptions(MfmDisk.Options o, MfmWriter.Options? w = null) =>
        new(o.Revs, o.Retries, o.SeekRetries, o.Step, o.HeadSwap, o.Head0Offset, o.Head1Offset, o.Density, DefSequential,
            w?.Verify ?? true, w?.Erase ?? false, w?.EraseHighFreq ?? true,
            o.PllPeriod, o.PllPhase, o.PllLowpassUs,
            w != null ? w.Only : TrackSelection(false, 84, 2),
            w?.Tg43 ?? false, w?.Precomp, o.Reverse, o.HardSectors,
            DefExt == ".nsi");

    /// <summary>Die Endung des Abbilds: die beim Kopieren gesetzte, beim Schreiben die der Datei,
    /// sonst der gewählte Bildtyp.</summary>
    private string DefExt => (_copyExt ?? (Mode == "write" ? IoPath.GetExtension(WriteFileBox.Text.Trim()) : CurrentImageType)).ToLowerInvariant();
    /// <summary>
    /// Only .ssd images are laid out side by side sequentially.
    /// </summary>
    private bool DefSequential => DefExt == ".ssd";

    /// <summary>Reine Sektorabbilder, für die der eigene Treiber nach Formatdefinition arbeitet.</summary>
    private static bool DefImageType(string ext) => ext is ".img" or ".ima" or ".adl" or ".adm" or ".d1m"
        or ".d2m" or ".d4m" or ".hdm" or ".ads" or ".ssd" or ".dsd" or ".sf7" or ".mgt" or ".xdf" or ".dsk" or ".nsi" or ".atr" or ".fd" or ".do" or ".po";

    /// <summary>Das Format für den eigenen Treiber beim Lesen: Sektorabbilder, HFE, WOZ und
    /// Containerabbilder, sofern das gewählte Format dazu passt.</summary>
    private DiskDef? DefReadFormat
    {
        get
        {
            // Returns null whenever the MFM reader applies, so that reader keeps precedence.
            if (Mode != "read" || !_s.NativeMfm || ReadIpf || NativeMfm is not null) return null;
            // The definition reader is used for plain sector images, HFE, Apple II WOZ, and
            // container images of formats that are entirely IBM-style.
            bool translated = (DefImageType(CurrentImageType) && DefDisk.Readable(_format))
                || (CurrentImageType == ".hfe" && DefDisk.HfeReadable(_format))
                || (CurrentImageType == ".woz" && _format.StartsWith("apple2."))
                || (ContainerImage.CanSave(CurrentImageType) && DefDisk.AllIbm(_format));
            return translated ? DiskDefs.Get(_format) : null;
        }
    }

    /// <summary>
    /// Container writes need the native switch, a non-raw write, no write blocker and a container
    /// extension on the file name.
    /// </summary>
    private bool UseContainerWrite => Mode == "write" && _s.NativeMfm && !WriteRawImage
                                      && NativeWriteBlocker == null
                                      && ContainerImage.Supports(IoPath.GetExtension(WriteFileBox.Text.Trim()).ToLowerInvariant());

    /// <summary>
    /// The definition reader is used only when no MFM format was chosen and nothing blocks it.
    /// </summary>
    private bool UseDefRead => DefReadFormat != null && NativeBlocker == null;

    /// <summary>Das Format für das Schreiben eines Sektorabbilds mit dem eigenen Treiber.</summary>
    private DiskDef? DefWriteFormat
    {
        get
        {
            // An MFM write format wins over a definition write, so both are never chosen together.
            if (Mode != "write" || !_s.NativeMfm || WriteRawImage || NativeWriteFormat != null) return null;
            // The file extension must be one of the plain sector image types.
            if (!DefImageType(IoPath.GetExtension(WriteFileBox.Text.Trim()).ToLowerInvariant())) return null;
            if (!DefDisk.Supports(EffectiveFormat)) return null;
            return DiskDefs.Get(EffectiveFormat);
        }
    }

    /// <summary>
    /// An existing image shorter than the definition's total bytes blocks the write; a file that
    /// does not exist yet does not.
    /// </summary>
    private bool UseDefWrite => DefWriteFormat is { } df
                                && NativeWriteBlocker == null
                                && !(File.Exists(WriteFileBox.Text.Trim())
                                     && ImageLength(WriteFileBox.Text.Trim()) < DefDisk.ImageBytes(df));

    /// <summary>
    /// Builds the two-line preview: format and geometry first, then the write checks or the read
    /// revolutions and retries.
    /// </summary>
    private string DefPreview(DiskDef d, bool write)
    {
        var o = NativeOptions(d);
        string file = write ? IoPath.GetFileName(WriteFileBox.Text.Trim()) : IoPath.GetFileName(ReadTarget());
        // The arrow shows the direction: "←" when the file goes onto the disk, "→" when the disk
        // goes into the file.
        return Loc.TrF($"RetroFluxer · eigener Treiber: {Loc.TrText(Profiles.TextOf(d.Name))} · {d.Cyls} Zylinder · {d.Heads} Seite(n) · nach Formatdefinition") + "\n"
            + (write
                ? (VerifyCheck.IsChecked == true ? Loc.Tr("jede Spur geprüft") : Loc.Tr("ohne Prüfung")) + WholeErasePreview + (PerTrackErase ? Loc.Tr(" · jede Spur vorher löschen") : "")
                : Loc.TrF($"{o.Revs} Umdrehungen je Spur · {o.Retries} Wiederholungen")) + (o.Step == 2 ? Loc.Tr(" · Doppelschritt") : "")
            + (write ? " ← " : " → ") + file;
    }

    /// <summary>
    /// Cuts sector payloads for each planned track out of a flat image, keyed by sector number.
    /// </summary>
    private List<(int cyl, int head, IbmLayout? lay, Dictionary<int, byte[]> by)> ContainerTracks(
        DiskDef def, byte[] img, List<MfmTrackResult> read)
    {
        var res = new List<(int cyl, int head, IbmLayout? lay, Dictionary<int, byte[]> by)>();
        // Read results are keyed by cylinder and head so each planned track finds its result
        // directly.
        var by = read.ToDictionary(r => (r.Cyl, r.Head));
        foreach (var (n, h, lay, at) in DefDisk.Plan(def, DefSequential, false))
        {
            // Tracks without a layout or without a read result are left out of the list.
            if (lay is null || !by.TryGetValue((n, h), out var r)) continue;
            var data = new Dictionary<int, byte[]>();
            int p = at;
            foreach (var s in lay.ByR)
            {
                // Sectors reported missing get no entry, but the offset still advances so later
                // sectors stay aligned.
                if (!r.Missing.Contains(s.R)) data[s.R] = img.AsSpan(p, s.Size).ToArray();
                // Each sector takes ImgBps bytes in the image when set, otherwise its own size;
                // e.g. three 512-byte sectors at offset 0 with sector 2 missing give sectors 1 and
                // 3 from 0 and 1024.
                p += lay.ImgBps ?? s.Size;
            }
            res.Add((n, h, lay, data));
        }
        return res;
    }

    private async Task<bool> WriteContainerAsync(string file)
    {
        List<ContainerTrack> tracks;
        try
        {
            // The format named by the file itself wins over the selected one.
            string cf = ContainerImage.FormatOf(file) ?? EffectiveFormat;
            tracks = ContainerImage.Load(file, DiskDefs.Get(cf));
            // An image without tracks is treated like an unreadable one.
            if (tracks.Count == 0) throw new InvalidDataException(Loc.Tr("Das Abbild enthält keine Spuren."));
        }
        catch (Exception ex)
        {
            // Any load error is reported through WriteFailed and the write does not start.
            WriteFailed(Loc.Tr("Abbild konnte nicht gelesen werden: ") + ex.Message);
            return false;
        }
        // Only the loaded tracks are passed on; the other arguments stay null.
        return await RunNativeWriteAsync(null, file, null, null, tracks);
    }

    private MfmDisk.Options NativeOptions(int fCyls)
    {
        // Outside expert mode every field is ignored and the defaults below are used.
        bool ex = Expert;
        // Unparsable text falls back to the default; parsed values are clamped into the given
        // range.
        int Num(TextBox f, int def, int min, int max) => ex && int.TryParse(f.Text.Trim(), out int v) ? Math.Clamp(v, min, max) : def;
        // Takes a percentage, accepting a comma as decimal point, and returns a fraction, e.g. "5"
        // gives 0.05; zero or negative values use the default.
        double Pct(TextBox f, double def) => ex && double.TryParse(f.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0 ? v / 100 : def;
        string st = ex ? TagOf(StepBox, "auto") : "auto";
        // An explicit step of 0, 1 or 2 is used as given; on "auto", formats with at most 42
        // cylinders get double steps unless the drive type is "525_40".
        int step = st is "0" or "1" or "2" ? int.Parse(st) : (fCyls <= 42 && DriveType != "525_40" ? 2 : 1);
        // Defaults are 2 revolutions, 3 retries, 0 seek retries and 0 head offsets; the PLL
        // low-pass is a positive value in µs, otherwise 0.
        return new MfmDisk.Options(Num(RevsBox, 2, 1, 20), Num(RetriesBox, 3, 0, 30), Num(SeekRetriesBox, 0, 0, 10), step, HswapOn, Num(Head0OffBox, 0, -20, 20), Num(Head1OffBox, 0, -20, 20), DensityMode,
            Pct(PllPeriodBox, 0.05), Pct(PllPhaseBox, 0.6), ex && double.TryParse(PllLowpassBox.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double lp) && lp > 0 ? lp : 0, ReverseOn, HardSectorsOn);
    }

    /// <summary>Die vom Feld „Drehzahl ausgleichen" gewünschte Umdrehungsdauer; 0 = aus.</summary>
    private double AdjustRev => Expert ? DriveParams.ParseSpeed(AdjustSpeedBox.Text) : 0;

    // ---------------------------------------------------------------- default track ranges

    /// <summary>Die Bereiche, die zum gerade gewählten System passen, damit die Auswahlfelder beim
    /// Umschalten nicht mit den Werten des vorigen stehen bleiben.</summary>
    private TrackRange ReadRangeDefault
    {
        get
        {
            // May be null for a format without a definition; the fallbacks then use 0–81 on 2
            // heads.
            var def = DiskDefs.Get(_format);
            bool gcr = IsCbmGcr(_format);
            // STX reads always offer 0–81, with the definition's head count or 2.
            if (UseStxRead) return new TrackRange(0, 81, def?.Heads ?? 2);
            // Raw flux and IPF reads of double-step formats cap the last cylinder at 40; all other
            // formats there offer 0–81 on 2 heads.
            if (ReadIpf || (RawCheck.IsChecked == true && Profiles.IsFlux(CurrentImageType)))
                return NeedsDoubleStep(def) ? new TrackRange(0, Math.Min(def!.Cyls, 40), Math.Max(1, def.Heads), gcr)
                                            : new TrackRange(0, 81, 2, gcr);
            // Sector reads offer exactly the definition's cylinders, with at least one head.
            return def != null ? new TrackRange(0, def.Cyls - 1, Math.Max(1, def.Heads), gcr) : new TrackRange(0, 81, 2, gcr);
        }
    }

    private TrackRange WriteRangeDefault
    {
        get
        {
            string f = EffectiveFormat;
            var def = DiskDefs.Get(f);
            bool gcr = IsCbmGcr(f);
            // Raw image writes end at 40 with double steps, otherwise at 81, and use one head only
            // when the definition is single-sided.
            if (WriteRawImage) return new TrackRange(0, NativeTrackStep == 2 ? 40 : 81, def?.Heads == 1 ? 1 : 2, gcr);
            return def != null ? new TrackRange(0, def.Cyls - 1, Math.Max(1, def.Heads), gcr) : new TrackRange(0, 81, 2, gcr);
        }
    }

    /// <summary>
    /// The erase range is zero-based and does not pass the GCR flag.
    /// </summary>
    private TrackRange EraseRangeDefault(int heads) => new(0, EraseCyls - 1, heads);

    /// <summary>Die Seitenzahl je nach System vorgebend, auch einseitige Ziele.</summary>
    private int EraseHeads => FormatRadio.IsChecked == true ? (DiskDefs.Get(EffectiveFormat)?.Heads ?? 2)
                                                            : (BothSidesCheck.IsChecked == true ? 2 : 1);

    /// <summary>
    /// Writes a default range into the fields only when the range key changes.
    /// </summary>
    private static void FillRange(TextBox from, TextBox to, ComboBox heads, TrackRange r, ref string key)
    {
        if (key == r.Key) return;       // nicht immer; sonst überschriebe ein Umschalten der Abwandlung die Eingaben
        key = r.Key;
        // One-based ranges show cylinder 0 as 1.
        int o = r.OneBased ? 1 : 0;
        from.Text = (r.Lo + o).ToString();
        to.Text = (r.Hi + o).ToString();
        // Index 0 is the "both sides" entry.
        heads.SelectedIndex = 0;            // beide
    }

    /// <summary>
    /// Turns the fields back into a zero-based spec and throws a FormatException with a readable
    /// text on bad input.
    /// </summary>
    private static string RangeSpec(TextBox from, TextBox to, ComboBox heads, TrackRange r)
    {
        int o = r.OneBased ? 1 : 0;
        int Val(TextBox f, int def, string what)
        {
            string t = f.Text.Trim();
            // An empty field takes the default end of the range.
            if (t.Length == 0) return def;
            if (!int.TryParse(t, out int v)) throw new FormatException(Loc.TrF($"„{t}“ ist keine Spurnummer ({what})."));
            return v - o;
        }
        int c0 = Val(from, r.Lo, Loc.Tr("erste Spur")), c1 = Val(to, r.Hi, Loc.Tr("letzte Spur"));
        // Internal cylinders are limited to 0–83, shown with the display offset.
        if (c0 < 0 || c1 > 83) throw new FormatException(Loc.TrF($"Spuren nur von {o} bis {83 + o} möglich."));
        if (c0 > c1) throw new FormatException(Loc.Tr("Die erste Spur liegt hinter der letzten."));
        string side = (heads.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
        // Single-sided ranges always use head 0, whatever the box says.
        if (r.Heads == 1) side = "0";       // nur eine Seite
        // The full default range yields "", which callers treat as "all tracks".
        if (c0 == r.Lo && c1 == r.Hi && (side == "all" || r.Heads == 1)) return "";
        // E.g. one-based fields 1–18 on both of two heads give "c=0-17:h=0-1"; a single cylinder
        // gives "c=5".
        return (c0 == c1 ? $"c={c0}" : $"c={c0}-{c1}") + ":h=" + (side == "all" ? $"0-{r.Heads - 1}" : side);
    }

    private static string SafeSpec(TextBox from, TextBox to, ComboBox heads, TrackRange r)
    {
        // Bad input counts as the full range here; TspecError reports it separately.
        try { return RangeSpec(from, to, heads, r); } catch { return ""; }
    }

    /// <summary>
    /// Turns a spec back into display text with the same one-based offset.
    /// </summary>
    private static string RangeText(string spec, TrackRange r)
    {
        // An empty spec means the default range, so nothing is shown.
        if (spec.Length == 0) return "";
        int o = r.OneBased ? 1 : 0;
        var m = Regex.Match(spec, @"c=(\d+)(?:-(\d+))?:h=([\d-]+)");
        if (!m.Success) return Loc.TrF($"Spuren {spec}");
        // Without an upper bound the range is a single cylinder, so c1 equals c0.
        int c0 = int.Parse(m.Groups[1].Value) + o, c1 = (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : c0 - o) + o;
        string h = m.Groups[3].Value;
        // E.g. "c=0-17:h=1" on a two-sided one-based range reads "Spuren 1–18 · nur Seite 1".
        return Loc.TrF($"Spuren {c0}–{c1}") + (r.Heads > 1 && !h.Contains('-') ? Loc.TrF($" · nur Seite {h}") : "");
    }

    /// <summary>Einlesen wahlweise nach der tspec-Angabe des Ausschnitts.</summary>
    private string ReadSpec => Expert ? SafeSpec(ReadFromBox, ReadToBox, ReadHeadsBox, ReadRangeDefault) : "";

    /// <summary>Schreiben nach einer Bereichsangabe.</summary>
    private string WriteSpec => Expert ? SafeSpec(WriteFromBox, WriteToBox, WriteHeadsBox, WriteRangeDefault) : "";

    /// <summary>
    /// Uses the same field rules as reading and writing, with the head count decided by the caller.
    /// </summary>
    private string EraseSpec(int heads) => Expert ? SafeSpec(EraseFromBox, EraseToBox, EraseHeadsBox, EraseRangeDefault(heads)) : "";

    /// <summary>Die Spuren einer Bereichsangabe; null = alle.</summary>
    private HashSet<(int cyl, int head)>? TrackSelection(bool write, int cyls = 84, int heads = 2)
    {
        // During a series write the write range fields are ignored and every track is written.
        string spec = write
            ? (_seriesWrite != null ? "" : WriteSpec)
            : ReadSpec;
        if (spec.Length == 0) return null;
        // cyls - 1 is passed as the highest allowed cylinder; a spec that fails to parse selects
        // all tracks.
        try { return DriveParams.Tracks(spec, cyls - 1, heads); }
        catch { return null; }
    }

    /// <summary>Alle Spurangaben auf einmal geprüft; null = in Ordnung.</summary>
    private string? TspecError
    {
        get
        {
            // Outside expert mode the fields are not used, so they cannot be wrong.
            if (!Expert) return null;
            try
            {
                // Only the fields of the current mode are checked; the first error's message is
                // returned.
                if (Mode == "read") RangeSpec(ReadFromBox, ReadToBox, ReadHeadsBox, ReadRangeDefault);
                if (Mode == "write")
                {
                    RangeSpec(WriteFromBox, WriteToBox, WriteHeadsBox, WriteRangeDefault);
                    // In write mode the precompensation text is checked as well.
                    _ = DriveParams.Precomp.Parse(PrecompBox.Text);
                }
                if (Mode == "erase") RangeSpec(EraseFromBox, EraseToBox, EraseHeadsBox, EraseRangeDefault(EraseHeads));
                return null;
            }
            catch (Exception ex) { return ex.Message; }
        }
    }

    /// <summary>Die wirksamen Spur-Angaben; sie landen mit in der Aufnahme.</summary>
    private string ExpertSummary()
    {
        // Outside expert mode there are no extra settings to record.
        if (!Expert) return "";
        var parts = new List<string>();
        if (Mode == "read")
        {
            string r = RangeText(ReadSpec, ReadRangeDefault); if (r.Length > 0) parts.Add(r);
            if (PllLowpassBox.Text.Trim().Length > 0) parts.Add(Loc.TrF($"PLL-Tiefpass {PllLowpassBox.Text.Trim()} µs"));
            // 60 / AdjustRev gives revolutions per minute, e.g. 0.2 gives 300.
            if (AdjustRev > 0) parts.Add(Loc.TrF($"Drehzahl ausgleichen auf {60 / AdjustRev:0.#} U/min (nur SCP)"));
        }
        if (ReverseOn) parts.Add(Loc.Tr("Spurdaten umgekehrt"));
        if (HardSectorsOn) parts.Add(Loc.Tr("hartsektoriert"));
        if (Mode == "write")
        {
            string r = RangeText(WriteSpec, WriteRangeDefault); if (r.Length > 0) parts.Add(r);
            if (PrecompBox.Text.Trim().Length > 0) parts.Add(Loc.TrF($"Vorkompensation {PrecompBox.Text.Trim()}"));
            if (EraseEmptyCheck.IsChecked == true) parts.Add(Loc.Tr("leere Spuren löschen"));
            if (Tg43On) parts.Add(Loc.Tr("TG43 auf Pin 2"));
        }
        // The diskdefs file is named only when user formats are loaded and the job is not an
        // erase.
        if (Mode != "erase" && DiskDefs.UserFormats.Count > 0) parts.Add(Loc.TrF($"Diskdefs: {IoPath.GetFileName(DiskdefsBox.Text.Trim())}"));
        return string.Join(" · ", parts);
    }

    private DriveParams.Precomp? PrecompSpec
    {
        // Invalid precompensation text yields null here; TspecError shows the error.
        get { if (!Expert) return null; try { return DriveParams.Precomp.Parse(PrecompBox.Text); } catch { return null; } }
    }

    private string NativePreview(MfmFormat f)
    {
        // Builds the MFM reader preview from the same options the read will use.
        var o = NativeOptions(f);
        return Loc.TrF($"RetroFluxer · eigener MFM-Leser: {Loc.TrText(Profiles.TextOf(f.Id))} · {f.Cyls} Zylinder · {f.Heads} Seite(n) · {f.Secs} × {f.Bps} Byte") + "\n" +
               Loc.TrF($"{o.Revs} Umdrehungen je Spur · {o.Retries} Wiederholungen") + (o.Step == 2 ? Loc.Tr(" · Doppelschritt") : "") + (o.HeadSwap ? " · hswap" : "")
               + " → " + IoPath.GetFileName(ReadTarget());
    }

    /// <summary>Liest die Disk mit dem eigenen MFM- oder Diskdef-Leser nach target (NativeReadAsync).</summary>
    private Task<bool> RunNativeReadAsync(MfmFormat f, string target, ISet<(int, int)>? only = null, DiskDef? def = null)
        => NativeReadAsync(f, only, def, target);

    // ---------------------------------------------------------------- native track write

    /// <summary>Das MFM-Format für das Schreiben eines Sektorabbilds über den eigenen Pfad.</summary>
    private MfmFormat? NativeWriteFormat
    {
        get
        {
            // Only non-raw writes with the native switch on can use the MFM writer.
            if (Mode != "write" || !_s.NativeMfm || WriteRawImage) return null;
            // The extension check matches the one NativeMfm makes for reading.
            if (!MfmDisk.SupportsImage(IoPath.GetExtension(WriteFileBox.Text.Trim()).ToLowerInvariant())) return null;
            return MfmDisk.Get(EffectiveFormat);
        }
    }

    private string? NativeWriteBlocker
    {
        get
        {
            // May be null; then nothing blocks and the other write paths are checked on their own.
            var f = NativeWriteFormat;
            string file = WriteFileBox.Text.Trim();
            if (f != null && File.Exists(file))
            {
                long img = ImageLength(file);
                // An existing image whose length MfmWriter.CylsOf cannot map to a cylinder count
                // blocks the MFM write; a missing file does not.
                if (MfmWriter.CylsOf(f, img) == null) return Loc.Tr("diese Abbildgröße");
            }
            return null;
        }
    }

    /// <summary>
    /// The MFM write needs a format and an acceptable image size.
    /// </summary>
    private bool UseNativeWrite => NativeWriteFormat != null && NativeWriteBlocker == null;

    /// <summary>Rohen Spurbilder direkt zurück auf den Datenträger, ohne Formatbezug.</summary>
    private bool NativeTrackWrite => Mode == "write" && _s.NativeMfm && WriteRawImage
                                     && TrackImage.Supported(WriteFileBox.Text.Trim());

    /// <summary>
    /// Raw track writes also honour the write blocker.
    /// </summary>
    private bool UseNativeTrackWrite => NativeTrackWrite && NativeWriteBlocker == null;

    /// <summary>Der Spurschritt: aus dem Feld, bei „auto" der Doppelschritt des gewählten
    /// Formats, sonst 1.</summary>
    private int NativeTrackStep
    {
        get
        {
            // An explicit step of 0, 1 or 2 wins; the choice on "auto" comes from the format
            // definition alone.
            string s = Expert ? TagOf(StepBox, "auto") : "auto";
            if (s is "0" or "1" or "2") return int.Parse(s);
            // Unlike NativeOptions, the drive type plays no part here.
            return NeedsDoubleStep(DiskDefs.Get(EffectiveFormat)) ? 2 : 1;
        }
    }

    private MfmWriter.Options NativeTrackOptions()
    {
        // Head offsets are clamped to ±20 and default to 0 outside expert mode.
        int Num(TextBox f) => Expert && int.TryParse(f.Text.Trim(), out int v) ? Math.Clamp(v, -20, 20) : 0;
        // Write retries default to 3 and are clamped to 0–30.
        int retries = Expert && int.TryParse(WriteRetriesBox.Text.Trim(), out int rv) ? Math.Clamp(rv, 0, 30) : 3;
        // The write range comes from TrackSelection, so a series write covers all tracks; erasing
        // empty tracks needs expert mode.
        return new(retries, WriteVerify, NativeTrackStep, false, Num(Head0OffBox), Num(Head1OffBox), DensityMode,
            PerTrackErase, PerTrackHfreq, TrackSelection(true, 84, 2),
            Expert && EraseEmptyCheck.IsChecked == true, Tg43On, PrecompSpec, ReverseOn, HardSectorsOn);
    }
}
