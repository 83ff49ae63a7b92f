/*
 * The window decides which of its own disk drivers handles a read or write job and builds those
 * drivers' option records and preview texts from the settings controls. The format properties test
 * Mode, the native-driver setting, the raw/IPF flags and the image extension, and blocker
 * properties veto them. NativeOptions turns the expert text boxes into clamped numbers with fixed
 * defaults, and the write options reuse them. Track ranges start from defaults taken from the disk
 * definitions. RangeSpec turns the range boxes into a "c=…:h=…" spec that TrackSelection parses
 * into a track set and RangeText and ExpertSummary show to the user. SetBusy locks most controls
 * while a job runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using RetroFluxer.Services;

namespace RetroFluxer
{
    public partial class MainWindow : Window, IDriveHost
    {
        /// <summary>
        /// Switches the window between job and idle state: it tells the X-ray window a job began or
        /// ended, enables Action only when idle, and shows Stop only while busy.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            if (busy) _xrayWin?.BeginJob("");
            else _xrayWin?.EndJob();
            // Map preview state is dropped only when a job starts, so whatever a finished job
            // leaves there survives the switch back to idle.
            if (busy) { _mapIsAnalysis = false; _mapPreview = null; _mapPreviewFile = null; _mapPreviewSeq++; }
            ActionBtn.IsEnabled = !busy;
            StopBtn.Visibility  = busy ? Visibility.Visible : Visibility.Collapsed;
            // Stop is not in this list, so it stays usable while everything that could start or
            // reconfigure a job is disabled.
            foreach (var e in new UIElement[] { SystemTiles, ActionTabs, OptionsScroll, Sidebar, DirBtn, EmuBtn })
                e.IsEnabled = !busy;
            // Indeterminate progress is cleared only on leaving the busy state; a job may set it
            // while running.
            if (!busy) Prog.IsIndeterminate = false;
        }

        // ---- selectable format drivers -------------------------------------------------

        private MfmFormat NativeMfm
            => Mode == "read" && _s.NativeMfm && !ReadIpf
               && MfmDisk.SupportsImage(CurrentImageType) ? MfmDisk.Get(_format) : null;

        /// <summary>Why the own MFM reader cannot read the current settings; null when nothing blocks.</summary>
        private string NativeBlocker
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// The native MFM read path applies only when NativeMfm found a format, which already
        /// requires read mode, the native setting, no IPF and an image type MfmDisk accepts.
        /// </summary>
        private bool UseNativeRead => NativeMfm != null && NativeBlocker == null;

        /// <summary>
        /// Both overloads pass only the cylinder count on, so the automatic step choice in the int
        /// overload sees the format's or definition's cylinder count.
        /// </summary>
        private MfmDisk.Options NativeOptions(MfmFormat f) => NativeOptions(f.Cyls);

        private MfmDisk.Options NativeOptions(DiskDef d) => NativeOptions(d.Cyls);

        /// <summary>
        /// Maps the MFM read options onto the definition driver's options. With no writer options
        /// (a read), Verify defaults to true, Erase to false, EraseHighFreq to true, Tg43 to false
        /// and Precomp to null, and Only comes from the read track selection over 84 cylinders and
        /// 2 heads. With writer options, their own Only set is used. FM coding is chosen only for
        /// .nsi images.
        /// </summary>
        private DefDisk.Options DefOptions(MfmDisk.Options o, MfmWriter.Options w = null)
            => new DefDisk.Options(
                Revs: o.Revs, Retries: o.Retries, SeekRetries: o.SeekRetries, Step: o.Step,
                HeadSwap: o.HeadSwap, Head0Offset: o.Head0Offset, Head1Offset: o.Head1Offset,
                Density: o.Density, Sequential: DefSequential,
                Verify: w?.Verify ?? true, Erase: w?.Erase ?? false, EraseHighFreq: w?.EraseHighFreq ?? true,
                PllPeriod: o.PllPeriod, PllPhase: o.PllPhase, PllLowpassUs: o.PllLowpassUs,
                Only: w != null ? w.Only : TrackSelection(false, 84, 2),
                Tg43: w?.Tg43 ?? false, Precomp: w?.Precomp,
                Reverse: o.Reverse, HardSectors: o.HardSectors, Fm: DefExt == ".nsi");

        /// <summary>Image extension the definition driver works with: the copy target,
        /// else the write file’s extension or the read image type.</summary>
        private string DefExt => (_copyExt ??
            (Mode == "write" ? Path.GetExtension(WriteFileBox.Text.Trim()) : CurrentImageType)).ToLowerInvariant();

        /// <summary>True when the definition’s container image is one straight sequence of all its tracks (.ssd).</summary>
        private bool DefSequential => DefExt == ".ssd";

        /// <summary>Image types the definition driver can read or write.</summary>
        private static bool DefImageType(string ext) => ext is ".img" or ".ima" or ".adl" or ".adm" or ".d1m" or ".d2m" or ".d4m" or ".hdm"
            or ".ads" or ".ssd" or ".dsd" or ".sf7" or ".mgt"
            or ".xdf" or ".dsk" or ".nsi" or ".atr" or ".fd" or ".do" or ".po";

        /// <summary>Definition driver (READ): used when the own MFM reader does not take the
        /// image type and the format is readable into the chosen image.</summary>
        private DiskDef DefReadFormat
            => Mode == "read" && _s.NativeMfm && !ReadIpf && NativeMfm == null
                && (DefImageType(CurrentImageType) && DefDisk.Readable(_format)
                    || CurrentImageType == ".hfe" && DefDisk.HfeReadable(_format)
                    || (CurrentImageType == ".woz" && _format.StartsWith("apple2."))
                    || ContainerImage.CanSave(CurrentImageType) && DefDisk.AllIbm(_format))
                ? DiskDefs.Get(_format) : null;

        /// <summary>WRITE via the native container-image driver, when it supports the image type.</summary>
        private bool UseContainerWrite
            => Mode == "write" && _s.NativeMfm && !WriteRawImage && NativeWriteBlocker == null
               && ContainerImage.Supports(Path.GetExtension(WriteFileBox.Text.Trim()).ToLowerInvariant());

        /// <summary>
        /// DefReadFormat demands that NativeMfm be null, so this path and UseNativeRead never both
        /// hold for the same settings.
        /// </summary>
        private bool UseDefRead => DefReadFormat != null && NativeBlocker == null;

        /// <summary>Definition driver (WRITE): used when the own MFM writer does not take the image.</summary>
        private DiskDef DefWriteFormat
            => Mode == "write" && _s.NativeMfm && !WriteRawImage && NativeWriteFormat == null
               && DefImageType(Path.GetExtension(WriteFileBox.Text.Trim()).ToLowerInvariant())
               && DefDisk.Supports(EffectiveFormat)
                ? DiskDefs.Get(EffectiveFormat) : null;

        /// <summary>Active when there is no image file yet or the image is at least as large
        /// as the format’s image.</summary>
        private bool UseDefWrite => DefWriteFormat != null && NativeWriteBlocker == null
            && (!File.Exists(WriteFileBox.Text.Trim()) || ImageLength(WriteFileBox.Text.Trim()) >= DefDisk.ImageBytes(DefWriteFormat));

        /// <summary>
        /// Builds the two-line preview for the definition driver. The second line lists verify and
        /// erase choices for a write, or revolutions and retries for a read (e.g. 2 and 3 give "2
        /// Umdrehungen je Spur · 3 Wiederholungen"). The arrow points from the file for a write (←)
        /// and to the file for a read (→).
        /// </summary>
        private string DefPreview(DiskDef d, bool write)
        {
            // Options come from the definition's cylinder count, so a 40-cylinder definition can
            // switch the automatic step to double stepping.
            var o = NativeOptions(d);
            string file = write ? Path.GetFileName(WriteFileBox.Text.Trim())
                                : Path.GetFileName(ReadTarget());
            return Loc.TrF($"RetroFluxer · eigener Treiber: {Loc.TrText(Profiles.TextOf(d.Name))} · {d.Cyls} Zylinder · {d.Heads} Seite(n) · nach Formatdefinition") + "\n" +
                (write ? (((ToggleButton)VerifyCheck).IsChecked == true ? Loc.Tr("jede Spur geprüft") : Loc.Tr("ohne Prüfung"))
                       + WholeErasePreview + (PerTrackErase ? Loc.Tr(" · jede Spur vorher löschen") : "")
                       : Loc.TrF($"{o.Revs} Umdrehungen je Spur · {o.Retries} Wiederholungen"))
                + (o.Step == 2 ? Loc.Tr(" · Doppelschritt") : "")
                + (write ? " ← " : " → ") + file;
        }

        /// <summary>Sector data of the image per planned track, leaving out the sectors the read missed.</summary>
        private List<(int, int, IbmLayout, Dictionary<int, byte[]>)> ContainerTracks(DiskDef def, byte[] img, List<MfmTrackResult> read)
        {
            // Pairs each track in the definition's plan with the read result for the same cylinder
            // and head, then cuts that track's sectors out of the image bytes.
            var tracks = new List<(int, int, IbmLayout, Dictionary<int, byte[]>)>();
            // The read list must hold at most one result per cylinder and head, since ToDictionary
            // throws on a duplicate key.
            var byTrack = read.ToDictionary(r => (r.Cyl, r.Head));
            foreach (var (cyl, head, layout, offset) in DefDisk.Plan(def, DefSequential, false))
            {
                // Planned tracks with no layout, or with no read result, are left out of the list
                // entirely.
                if (layout == null || !byTrack.TryGetValue((cyl, head), out var res)) continue;
                var sectors = new Dictionary<int, byte[]>();
                // The position starts at the plan's byte offset for this track and walks the
                // sectors in ByR order.
                int pos = offset;
                foreach (var s in layout.ByR)
                {
                    // A sector the read missed is left out of the dictionary, but its bytes are
                    // still stepped over below.
                    if (!res.Missing.Contains(s.R))
                        sectors[s.R] = img.AsSpan(pos, s.Size).ToArray();
                    // The step is the layout's fixed image bytes per sector when set, else the
                    // sector's own size, so later sectors stay aligned. Example: offset 0, no
                    // ImgBps, sectors 1–3 of 512 bytes with 2 missing: sector 1 is taken from byte
                    // 0, sector 3 from byte 1024.
                    pos += layout.ImgBps ?? s.Size;
                }
                tracks.Add((cyl, head, layout, sectors));
            }
            return tracks;
        }

        /// <summary>
        /// Loads a container image into tracks and hands them to the native write runner. Any load
        /// failure, including an empty image, shows a message box and returns false without
        /// touching the drive.
        /// </summary>
        private async Task<bool> WriteContainerAsync(string file)
        {
            List<ContainerTrack> tracks;
            try
            {
                // The format stored in the file takes precedence. The chosen format is used only
                // when the file carries none.
                var fmt = ContainerImage.FormatOf(file) ?? EffectiveFormat;
                tracks = ContainerImage.Load(file, DiskDefs.Get(fmt));
                // An image with no tracks is turned into an exception so it takes the same message
                // path as a load failure.
                if (tracks.Count == 0) throw new InvalidDataException(Loc.Tr("Das Abbild enthält keine Spuren."));
            }
            catch (Exception ex)
            {
                MessageBox.Show(Loc.Tr("Abbild konnte nicht gelesen werden: ") + ex.Message, "RetroFluxer");
                return false;
            }
            return await RunNativeWriteAsync(null, file, null, null, tracks);
        }

        /// <summary>
        /// Reads the expert boxes into MFM read options; outside expert mode every value is its
        /// default. Num falls back to the default on empty or non-numeric text and clamps
        /// otherwise. Defaults and ranges: revolutions 2 (1–20), retries 3 (0–30), seek retries 0
        /// (0–10), head offsets 0 (−20 to 20).
        /// </summary>
        private MfmDisk.Options NativeOptions(int fCyls)
        {
            bool ex = Expert;
            int Num(TextBox box, int def, int min, int max)
                => ex && int.TryParse(box.Text.Trim(), out int v) ? Math.Clamp(v, min, max) : def;
            // Takes a percentage, with comma or dot as the decimal mark, and returns a fraction:
            // "5" gives 0.05. Zero, negative or invalid text yields the default (5 % period, 60 %
            // phase).
            double Pct(TextBox box, double def)
                => ex && double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v > 0
                    ? v / 100 : def;
            string s = ex ? TagOf(StepBox, "auto") : "auto";
            // A step tag of 0, 1 or 2 is used as is. With "auto", formats of at most 42 cylinders
            // get double stepping unless the drive type is "525_40". Example: 40 cylinders in an
            // 80-track drive gives 2, while 80 cylinders gives 1.
            int step = s == "0" || s == "1" || s == "2" ? int.Parse(s) : fCyls <= 42 && DriveType != "525_40" ? 2 : 1;
            // The PLL low-pass stays 0 unless a positive number is entered in expert mode.
            double lowpass = ex && double.TryParse(PllLowpassBox.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double lp) && lp > 0
                ? lp : 0;
            return new MfmDisk.Options(
                Num(RevsBox, 2, 1, 20), Num(RetriesBox, 3, 0, 30), Num(SeekRetriesBox, 0, 0, 10), step, HswapOn,
                Num(Head0OffBox, 0, -20, 20), Num(Head1OffBox, 0, -20, 20), DensityMode,
                Pct(PllPeriodBox, 0.05), Pct(PllPhaseBox, 0.6), lowpass, ReverseOn, HardSectorsOn);
        }

        /// <summary>
        /// Zero means no speed adjustment. ExpertSummary shows 60 / AdjustRev as the target rpm, so
        /// a value of 0.2 reads as 300.
        /// </summary>
        private double AdjustRev => Expert ? DriveParams.ParseSpeed(AdjustSpeedBox.Text) : 0;

        /// <summary>
        /// Default read range. For IPF or raw flux images, double-step formats use cylinders 0 to
        /// min(Cyls, 40) and all others use 0–81 on two heads. Otherwise the range is the
        /// definition's own cylinders, e.g. 80 cylinders gives 0–79, and 0–81 on two heads when the
        /// format is unknown.
        /// </summary>
        private TrackRange ReadRangeDefault
        {
            get
            {
                var d = DiskDefs.Get(_format);
                bool cbm = IsCbmGcr(_format);
                if (ReadIpf || ((ToggleButton)RawCheck).IsChecked == true && Profiles.IsFlux(CurrentImageType))
                    return NeedsDoubleStep(d)
                        ? new TrackRange(0, Math.Min(d.Cyls, 40), Math.Max(1, d.Heads), cbm)
                        : new TrackRange(0, 81, 2, cbm);
                return d != null
                    ? new TrackRange(0, d.Cyls - 1, Math.Max(1, d.Heads), cbm)
                    : new TrackRange(0, 81, 2, cbm);
            }
        }

        /// <summary>
        /// Default write range. Raw images cover 0–40 when the track step is 2, else 0–81, on one
        /// head only for a single-sided definition. Other writes follow the definition's cylinders
        /// and heads.
        /// </summary>
        private TrackRange WriteRangeDefault
        {
            get
            {
                string fmt = EffectiveFormat;
                var d = DiskDefs.Get(fmt);
                bool cbm = IsCbmGcr(fmt);
                if (WriteRawImage)
                    return new TrackRange(0, NativeTrackStep == 2 ? 40 : 81, d?.Heads == 1 ? 1 : 2, cbm);
                return d != null
                    ? new TrackRange(0, d.Cyls - 1, Math.Max(1, d.Heads), cbm)
                    : new TrackRange(0, 81, 2, cbm);
            }
        }

        private TrackRange EraseRangeDefault(int heads) => new TrackRange(0, EraseCyls - 1, heads, false);

        /// <summary>
        /// When the format radio is set, the definition's head count is used, or 2 if the format is
        /// unknown. Otherwise the both-sides checkbox chooses 2 or 1.
        /// </summary>
        private int EraseHeads
            => ((ToggleButton)FormatRadio).IsChecked == true
                ? DiskDefs.Get(EffectiveFormat)?.Heads ?? 2
                : ((ToggleButton)BothSidesCheck).IsChecked == true ? 2 : 1;

        /// <summary>
        /// Refills the boxes only when the default range's key changes, so the user's edits stay
        /// until the default itself moves. A OneBased value of null counts as one-based: Lo 0 and
        /// Hi 79 show as 1 and 80. The heads box goes back to its first entry.
        /// </summary>
        private static void FillRange(TextBox from, TextBox to, ComboBox heads, TrackRange r, ref string key)
        {
            if (key == r.Key) return;
            key = r.Key;
            int o = r.OneBased != false ? 1 : 0;
            from.Text = (r.Lo + o).ToString();
            to.Text = (r.Hi + o).ToString();
            heads.SelectedIndex = 0;
        }

        /// <summary>
        /// Turns the range boxes into a zero-based spec. It throws FormatException for text that is
        /// not a number, for tracks outside 0–83 and for a first track after the last. An empty box
        /// takes the default bound.
        /// </summary>
        private static string RangeSpec(TextBox from, TextBox to, ComboBox heads, TrackRange r)
        {
            int o = r.OneBased != false ? 1 : 0;
            int Val(TextBox box, int def, string what)
            {
                string t = box.Text.Trim();
                if (t.Length == 0) return def;
                if (!int.TryParse(t, out int v))
                    throw new FormatException(Loc.TrF($"„{t}“ ist keine Spurnummer ({what})."));
                return v - o;
            }
            int lo = Val(from, r.Lo, Loc.Tr("erste Spur"));
            int hi = Val(to, r.Hi, Loc.Tr("letzte Spur"));
            if (lo < 0 || hi > 83)
                throw new FormatException(Loc.TrF($"Spuren nur von {o} bis {83 + o} möglich."));
            if (lo > hi)
                throw new FormatException(Loc.Tr("Die erste Spur liegt hinter der letzten."));
            string h = (heads.SelectedItem as ComboBoxItem)?.Tag as string ?? "all";
            // A single-headed range always uses head 0, whatever the box shows.
            if (r.Heads == 1) h = "0";
            // An empty spec means "the whole default range": the numbers match the default and all
            // heads are chosen, or only one head exists.
            if (lo == r.Lo && hi == r.Hi && (h == "all" || r.Heads == 1))
                return "";
            // Example: default 0–79 on two heads, one-based entries 1 to 40 with all heads give
            // "c=0-39:h=0-1". The same with head 1 chosen gives "c=0-39:h=1", and one track 10
            // gives "c=9:h=…".
            return (lo == hi ? $"c={lo}" : $"c={lo}-{hi}") + ":h=" + (h == "all" ? $"0-{r.Heads - 1}" : h);
        }

        /// <summary>
        /// Invalid input becomes an empty spec, which callers read as the full default range.
        /// TspecError reports the actual message separately.
        /// </summary>
        private static string SafeSpec(TextBox from, TextBox to, ComboBox heads, TrackRange r)
        {
            try { return RangeSpec(from, to, heads, r); }
            catch { return ""; }
        }

        /// <summary>
        /// Renders a spec back in the user's numbering. Example, one-based with two heads:
        /// "c=0-39:h=1" gives "Spuren 1–40 · nur Seite 1". For "c=9:h=0-1" both ends are 10. A spec
        /// the pattern does not match is shown as is.
        /// </summary>
        private static string RangeText(string spec, TrackRange r)
        {
            if (spec.Length == 0) return "";
            int o = r.OneBased != false ? 1 : 0;
            var m = Regex.Match(spec, "c=(\\d+)(?:-(\\d+))?:h=([\\d-]+)");
            if (!m.Success) return Loc.TrF($"Spuren {spec}");
            int first = int.Parse(m.Groups[1].Value) + o;
            int last = (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : first - o) + o;
            string h = m.Groups[3].Value;
            return Loc.TrF($"Spuren {first}–{last}")
                + (r.Heads > 1 && !h.Contains('-') ? Loc.TrF($" · nur Seite {h}") : "");
        }

        private string ReadSpec => Expert ? SafeSpec(ReadFromBox, ReadToBox, ReadHeadsBox, ReadRangeDefault) : "";

        private string WriteSpec => Expert ? SafeSpec(WriteFromBox, WriteToBox, WriteHeadsBox, WriteRangeDefault) : "";

        private string EraseSpec(int heads) => Expert ? SafeSpec(EraseFromBox, EraseToBox, EraseHeadsBox, EraseRangeDefault(heads)) : "";

        /// <summary>
        /// Null means no restriction, both for an empty spec and for one DriveParams.Tracks
        /// rejects. The highest cylinder passed is cyls − 1.
        /// </summary>
        private HashSet<(int, int)> TrackSelection(bool write, int cyls = 84, int heads = 2)
        {
            string spec = write ? WriteSpec : ReadSpec;
            if (spec.Length == 0) return null;
            try { return DriveParams.Tracks(spec, cyls - 1, heads); }
            catch { return null; }
        }

        /// <summary>
        /// Validates only the current mode's range boxes, plus the precompensation text in write
        /// mode, and returns the first error message. It returns null outside expert mode or when
        /// all are valid.
        /// </summary>
        private string TspecError
        {
            get
            {
                if (!Expert) return null;
                try
                {
                    if (Mode == "read")
                        RangeSpec(ReadFromBox, ReadToBox, ReadHeadsBox, ReadRangeDefault);
                    if (Mode == "write")
                    {
                        RangeSpec(WriteFromBox, WriteToBox, WriteHeadsBox, WriteRangeDefault);
                        DriveParams.Precomp.Parse(PrecompBox.Text);
                    }
                    if (Mode == "erase")
                        RangeSpec(EraseFromBox, EraseToBox, EraseHeadsBox, EraseRangeDefault(EraseHeads));
                    return null;
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
            }
        }

        /// <summary>
        /// Joins the active expert settings with " · ". Reverse and hard-sector flags are listed in
        /// every mode. The user diskdefs file is named when user formats are loaded, except when
        /// erasing.
        /// </summary>
        private string ExpertSummary()
        {
            if (!Expert) return "";
            var parts = new List<string>();
            if (Mode == "read")
            {
                string range = RangeText(ReadSpec, ReadRangeDefault);
                if (!string.IsNullOrEmpty(range)) parts.Add(range);
                if (PllLowpassBox.Text.Trim().Length > 0)
                    parts.Add(Loc.TrF($"PLL-Tiefpass {PllLowpassBox.Text.Trim()} µs"));
                if (AdjustRev > 0)
                    parts.Add(Loc.TrF($"Drehzahl ausgleichen auf {60d / AdjustRev:0.#} U/min (nur SCP)"));
            }
            if (ReverseOn) parts.Add(Loc.Tr("Spurdaten umgekehrt"));
            if (HardSectorsOn) parts.Add(Loc.Tr("hartsektoriert"));
            if (Mode == "write")
            {
                string range = RangeText(WriteSpec, WriteRangeDefault);
                if (!string.IsNullOrEmpty(range)) parts.Add(range);
                if (PrecompBox.Text.Trim().Length > 0)
                    parts.Add(Loc.TrF($"Vorkompensation {PrecompBox.Text.Trim()}"));
                if (((ToggleButton)EraseEmptyCheck).IsChecked == true)
                    parts.Add(Loc.Tr("leere Spuren löschen"));
                if (Tg43On) parts.Add(Loc.Tr("TG43 auf Pin 2"));
            }
            if (Mode != "erase" && DiskDefs.UserFormats.Count > 0)
                parts.Add(Loc.TrF($"Diskdefs: {Path.GetFileName(DiskdefsBox.Text.Trim())}"));
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Null outside expert mode and also when the text does not parse; that error is shown
        /// through TspecError instead.
        /// </summary>
        private DriveParams.Precomp PrecompSpec
        {
            get
            {
                if (!Expert) return null;
                try { return DriveParams.Precomp.Parse(PrecompBox.Text); }
                catch { return null; }
            }
        }

        /// <summary>
        /// Same two-line layout as DefPreview, but for the MFM reader: it adds sector count × size,
        /// and hswap when head swapping is on.
        /// </summary>
        private string NativePreview(MfmFormat f)
        {
            var o = NativeOptions(f);
            return Loc.TrF($"RetroFluxer · eigener MFM-Leser: {Loc.TrText(Profiles.TextOf(f.Id))} · {f.Cyls} Zylinder · {f.Heads} Seite(n) · {f.Secs} × {f.Bps} Byte") + "\n"
                + Loc.TrF($"{o.Revs} Umdrehungen je Spur · {o.Retries} Wiederholungen")
                + (o.Step == 2 ? Loc.Tr(" · Doppelschritt") : "")
                + (o.HeadSwap ? " · hswap" : "")
                + " → " + Path.GetFileName(ReadTarget());
        }

        /// <summary>WRITE via the own MFM driver.</summary>
        private MfmFormat NativeWriteFormat
            => Mode == "write" && _s.NativeMfm && !WriteRawImage
               && MfmDisk.SupportsImage(Path.GetExtension(WriteFileBox.Text.Trim()).ToLowerInvariant())
                ? MfmDisk.Get(EffectiveFormat) : null;

        /// <summary>Reason the own MFM driver cannot write the image as is; null when nothing blocks.</summary>
        private string NativeWriteBlocker
        {
            // Blocks only when an image file already exists and MfmWriter finds no cylinder count
            // matching its length. When NativeWriteFormat is null, as it is for raw image writes,
            // nothing blocks.
            get
            {
                MfmFormat f = NativeWriteFormat;
                string path = WriteFileBox.Text.Trim();
                if (f != null && File.Exists(path))
                {
                    if (MfmWriter.CylsOf(f, ImageLength(path)) == null)
                        return Loc.Tr("diese Abbildgröße");
                }
                return null;
            }
        }

        private bool UseNativeWrite => NativeWriteFormat != null && NativeWriteBlocker == null;

        /// <summary>WRITE via the native raw-track driver, for the track image types it supports.</summary>
        private bool NativeTrackWrite => Mode == "write" && _s.NativeMfm && WriteRawImage
                                         && TrackImage.Supported(WriteFileBox.Text.Trim());
        private bool UseNativeTrackWrite => NativeTrackWrite && NativeWriteBlocker == null;

        /// <summary>Track step of the native write: fixed, or double stepping when the format needs it.</summary>
        private int NativeTrackStep
        {
            // A step tag of 0, 1 or 2 is used as is. With "auto", the step comes from whether the
            // effective format's definition needs double stepping, not from its cylinder count as
            // in NativeOptions.
            get
            {
                string s = Expert ? TagOf(StepBox, "auto") : "auto";
                int col = s == "0" || s == "1" || s == "2" ? int.Parse(s) : NeedsDoubleStep(DiskDefs.Get(EffectiveFormat)) ? 2 : 1;
                return col;
            }
        }

        /// <summary>
        /// Head offsets are clamped to −20…20 and default to 0. Write retries default to 3 within
        /// 0–30. The step is NativeTrackStep, and the track set comes from the write spec over 84
        /// cylinders and 2 heads. Erasing empty tracks takes effect only in expert mode.
        /// </summary>
        private MfmWriter.Options NativeTrackOptions()
        {
            int Num(TextBox box) => Expert && int.TryParse(box.Text.Trim(), out int v) ? Math.Clamp(v, -20, 20) : 0;
            return new MfmWriter.Options(
                Expert && int.TryParse(WriteRetriesBox.Text.Trim(), out int rr) ? Math.Clamp(rr, 0, 30) : 3,
                ((ToggleButton)VerifyCheck).IsChecked == true, NativeTrackStep, false,
                Num(Head0OffBox), Num(Head1OffBox), DensityMode, PerTrackErase, PerTrackHfreq, TrackSelection(true, 84, 2),
                EraseEmptyTracks: Expert && ((ToggleButton)EraseEmptyCheck).IsChecked == true,
                Tg43: Tg43On, Precomp: PrecompSpec, Reverse: ReverseOn, HardSectors: HardSectorsOn);
        }

        /// <summary>Option preview for the own track writer.</summary>
        private string NativeTrackPreview()
        {
            // Options are built here again, so the preview shows the same verify, retry, erase and
            // step values the write would use.
            var o = NativeTrackOptions();
            string file = WriteFileBox.Text.Trim();
            string ext = Path.GetExtension(file).TrimStart('.').ToUpperInvariant();
            return Loc.TrF($"RetroFluxer · eigener Spur-Schreiber: {ext} · Spur für Spur, Flux auf die Drehzahl des Laufwerks umgerechnet") + "\n"
                + (o.Verify ? Loc.TrF($"jede Spur geprüft · {o.Retries} Wiederholungen") : Loc.Tr("ohne Prüfung"))
                + WholeErasePreview
                + (o.Erase ? o.EraseHighFreq
                    ? Loc.Tr(" · jede Spur vorher löschen (Hochfrequenz)")
                    : Loc.Tr(" · jede Spur vorher löschen") : "")
                + (o.Step == 2 ? Loc.Tr(" · Doppelschritt") : "")
                + " ← " + Path.GetFileName(file);
        }

        /// <summary>
        /// Both overloads go through the read options, so step, head offsets, density, reverse and
        /// hard sectors match what a read of that format would use.
        /// </summary>
        private MfmWriter.Options NativeWriteOptions(MfmFormat f) => NativeWriteOptions(NativeOptions(f));

        private MfmWriter.Options NativeWriteOptions(DiskDef d) => NativeWriteOptions(NativeOptions(d));

        /// <summary>
        /// Unlike NativeTrackOptions, the step here is the read options' step, chosen from the
        /// cylinder count and drive type, rather than NativeTrackStep.
        /// </summary>
        private MfmWriter.Options NativeWriteOptions(MfmDisk.Options r)
            => new MfmWriter.Options(
                (Expert && int.TryParse(WriteRetriesBox.Text.Trim(), out int rr) ? Math.Clamp(rr, 0, 30) : 3),
                ((ToggleButton)VerifyCheck).IsChecked == true, r.Step,
                false,
                r.Head0Offset, r.Head1Offset, r.Density, PerTrackErase, PerTrackHfreq, TrackSelection(true, 84, 2),
                EraseEmptyTracks: Expert && ((ToggleButton)EraseEmptyCheck).IsChecked == true,
                Tg43: Tg43On, Precomp: PrecompSpec, Reverse: r.Reverse, HardSectors: r.HardSectors);
    }
}
