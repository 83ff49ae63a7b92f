/*
 * Moves one system's stored settings into the window's controls and reads them back, and keeps
 * sound, drive choice and track-map preview in step with the chosen system and format. ApplySystem
 * fills every control from a SystemSettings while _ready is false, so handlers that check _ready
 * stay quiet; it then calls UpdateAll and picks the content view. CaptureSystem reads the same
 * controls back into a SystemSettings. _d81Saved is shared by ApplyD81Drive, CaptureSystem and
 * ApplySystem: it holds the user's drive while another one is shown, so the substitute drive is
 * never saved. PreviewWriteMap analyses the write image on a worker task and drops any result that
 * a newer run has overtaken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RetroFluxer.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RetroFluxer.Controls;
using Ellipse = System.Windows.Shapes.Ellipse;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaBrushes = System.Windows.Media.Brushes;

namespace RetroFluxer;

public partial class MainWindow : ISeriesWriteHost, IDriveHost
{
    // Vorher eingestelltes Laufwerk, solange ein anderes vorgetaeuscht wird: (Laufwerk, Typ).
    private (string Drive, string Type)? _d81Saved;

    // Fuer Sonderformate ein passendes Laufwerk vorgeben und das vorherige merken;
    // ohne Sonderformat das gemerkte Laufwerk wiederherstellen.
    private void ApplyD81Drive()
    {
        // && binds tighter than ||, so this is true for three cases: C64 with the 1581 format,
        // Atari with any "atari." format, or Amiga with the 5.25-inch AmigaDOS format.
        bool desired =
            _system == "c64" && EffectiveFormat == "commodore.1581"
            || _system == "atari" && EffectiveFormat.StartsWith("atari.")
            || _system == "amiga" && IsAmiga525(EffectiveFormat);
        if (desired)
        {
            // Only the first call in a special-format phase saves the drive and switches it. Later
            // calls leave _d81Saved and the drive alone, so a drive the user picks during the
            // phase stays until the phase ends.
            if (_d81Saved == null)
            {
                _d81Saved = (CurrentDrive, DriveType);
                // For the C64 1581 format, the Amiga system's stored drive letter is reused with
                // type "35".
                if (_system == "c64")
                    SetDrive(AmigaDrive, "35");
                else if (_system == "amiga")
                {
                    // For Amiga 5.25-inch, the C64 drive is used only if its type starts with
                    // "525"; otherwise drive "A" is used. The type is always "525_80".
                    var c64 = _s.GetSystem("c64");
                    SetDrive(c64.DriveType.StartsWith("525") ? c64.Drive : "A",
                             "525_80");
                }
                else
                {
                    // For Atari, the C64 drive is always used. A C64 type starting with "525" is
                    // kept as it is; any other type becomes "525_80".
                    var c64 = _s.GetSystem("c64");
                    SetDrive(c64.Drive,
                             c64.DriveType.StartsWith("525") ? c64.DriveType : "525_80");
                }
            }
        }
        else if (_d81Saved is { } saved)
        {
            // The saved pair is cleared first, so the next special format saves the drive that is
            // current at that moment.
            _d81Saved = null;
            SetDrive(saved.Drive, saved.Type);
        }
    }

    private static bool IsAmiga525(string f) => f == "amiga.amigados_525";
    /// <summary>
    /// Covers both AmigaDOS double-density variants, the 3.5-inch one and the 5.25-inch one, which
    /// IsAmiga525 matches alone.
    /// </summary>
    private static bool IsAmigaDd(string f) => f is "amiga.amigados" or "amiga.amigados_525";

    /// <summary>Atari-Format gewaehlt.</summary>
    private bool IsAtari8 =>
        _system == "atari" && EffectiveFormat.StartsWith("atari.");

    /// <summary>Bit-Umkehrung nur bei «Anderes», nicht fuer 3,5-Zoll-Laufwerke
    /// und nicht beim Loeschen.</summary>
    private bool ReverseAvailable =>
        _system == "other" && DriveType != "35" && Mode != "erase";

    /// <summary>Wirksame Experten-Schalter.</summary>
    private bool ReverseOn => Expert && ReverseAvailable && ReverseCheck.IsChecked == true;
    /// <summary>
    /// Hard sectors and TG43 count only for the "other" system. Head swap counts only when the
    /// default read range has two heads.
    /// </summary>
    private bool HardSectorsOn => Expert && _system == "other" && HardSectorsCheck.IsChecked == true;
    private bool HswapOn => Expert && HswapCheck.IsChecked == true && ReadRangeDefault.Heads == 2;
    private bool Tg43On => Expert && _system == "other" && Tg43Check.IsChecked == true;

    /// <summary>Gespeichertes Laufwerk des Amiga-Systems.</summary>
    private string AmigaDrive => _s.GetSystem("amiga").Drive;

    /// <summary>Diskettengeraeusche: nur fuer Systeme mit vorhandenen Geraeuschen.</summary>
    private void ApplyDriveSound()
    {
        // The machine is set before Available is checked. The panel is hidden for "other" and for
        // systems with no sounds. Sound plays only when sounds are available and the box is
        // ticked.
        _sound.Machine = _system;
        bool any = _system != "other" && _sound.Available(_system);
        DriveSoundPanel.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        _sound.Enabled = any && DriveSoundCheck.IsChecked == true;
        // The slider runs 0 to 100 and is mapped to a float volume, so 75 becomes 0.75.
        _sound.Volume = (float)(DriveSoundSlider.Value / 100.0);
        DriveSoundVolText.Text = $"{DriveSoundSlider.Value:0} %";
        // Stops any running motor or step sound as soon as sound is switched off.
        if (!_sound.Enabled) _sound.Silence();
    }

    private void DriveSound_Changed(object sender, RoutedEventArgs e)
    {
        ApplyDriveSound();
        // The test step plays only after loading has finished (_ready) and outside an operation.
        // 20 is passed as the cylinder, the same way SoundTrack passes real cylinders.
        if (_ready && _sound.Enabled && !_busy) _sound.Step(20); // Einschalten: Probe-Schritt
    }

    private void DriveSoundVolume_Changed(object sender,
        RoutedPropertyChangedEventArgs<double> e) => ApplyDriveSound();
    /// <summary>
    /// Plays a test step when the slider is pressed, so the volume can be heard before it is
    /// changed.
    /// </summary>
    private void DriveSoundVolume_Preview(object sender, MouseButtonEventArgs e)
    {
        if (_sound.Enabled && !_busy) _sound.Step(20); // Probe-Schritt beim Anfassen
    }

    // Laufwerks-Geraeusch: Motor je nach Aktivitaet, Kopfschritte je Spurwechsel
    private void SetDriveLed(DriveLed led)
    {
        DriveImg.Led = led;
        // Setting _soundCyl to -1 when the motor starts makes the first SoundTrack call play a
        // step, even for cylinder 0.
        if (led == DriveLed.Active) { _soundCyl = -1; _sound.MotorOn(); }
        else _sound.MotorOff();
    }

    private void SoundTrack(int cyl)
    {
        // Repeated reports of the same cylinder play no sound, so only real head movement is
        // heard.
        if (cyl == _soundCyl) return; // nur bei Spurwechsel ein Schritt
        _soundCyl = cyl;
        _sound.Step(cyl);
    }

    // Laufwerk und Laufwerkstyp in der Oberflaeche waehlen
    private void SetDrive(string drive, string type)
    {
        // The radio button whose Tag equals drive is checked and all others are cleared. If no Tag
        // matches, no drive stays selected.
        foreach (RadioButton c in DriveButtons.Children)
            c.IsChecked = (string)c.Tag == drive;
        // An unknown type falls back to the first list item through SelectByTag.
        SelectByTag(DriveTypeBox, type);
    }

    /// <summary>Momentane Einstellungen als Systemzustand.</summary>
    private SystemSettings CaptureSystem() => new()
    {
        // Ein voruebergehend vorgetaeuschtes Laufwerk wird nicht gespeichert,
        // sondern das vorher eingestellte.
        Drive = _d81Saved?.Drive ?? ConfiguredDrive,
        DriveType = _d81Saved?.Type ?? ConfiguredDriveType,
        CopyTarget = _copyTargetTag,
        CopySource = _copySourceTag,
        Port = CurrentPort,
        DensityPin = DensityMode,
        DriveSound = DriveSoundCheck.IsChecked == true,
        DriveSoundVolume = (int)DriveSoundSlider.Value,
        FlippyDrive = FlippyDriveCheck.IsChecked == true,
        ReadNoIndex = NoIndexCheck.IsChecked == true,
        FlippyOffset = FlippyOffsetBox.Text.Trim(),
        Format = _format,
        Tab = Mode,
        ImageType = CurrentImageType,
        Folder = FolderBox.Text.Trim(),
        FileName = FileNameBox.Text,
        Series = SeriesCheck.IsChecked == true,
        SeriesNum = SeriesNum.Text,
        Retries = RetriesBox.Text,
        SeekRetries = SeekRetriesBox.Text,
        Revs = RevsBox.Text,
        Tracks = "",
        AdjustSpeed = AdjustSpeedBox.Text,
        Hswap = HswapCheck.IsChecked == true,
        Raw = RawCheck.IsChecked == true,
        Protection = ReadProt.Id,
        KeepScp = KeepScpCheck.IsChecked == true,
        IpfFormat = TagOf(IpfFormatBox, "probe_amiga"),
        WriteFile = IsTemporaryArchiveImage(WriteFileBox.Text.Trim()) ? "" : WriteFileBox.Text.Trim(),
        WriteFolder = _lastWriteFolder,
        EraseFirst = EraseFirstCheck.IsChecked == true,
        Verify = VerifyCheck.IsChecked == true,
        PreErase = PreEraseCheck.IsChecked == true,
        EraseEmpty = EraseEmptyCheck.IsChecked == true,
        WriteRetries = WriteRetriesBox.Text,
        Precomp = PrecompBox.Text,
        WriteTracks = "",
        WriteProtection = WriteProt.Id,
        FormatMode = FormatRadio.IsChecked == true,
        FormatVerify = FormatVerifyCheck.IsChecked == true,
        Fs = FsTag,
        VolName = VolNameBox.Text,
        VolId = VolIdBox.Text,
        BothSides = BothSidesCheck.IsChecked == true,
        Hfreq = HfreqCheck.IsChecked == true,
        PllPeriod = PllPeriodBox.Text,
        PllPhase = PllPhaseBox.Text,
        PllLowpass = PllLowpassBox.Text,
        ReadExtra = ReadExtraBox.Text,
        WriteExtra = WriteExtraBox.Text,
        EraseExtra = EraseExtraBox.Text,
        EraseRevs = EraseRevsBox.Text,
        EraseTracks = "",
        EraseCycles = EraseCyclesBox.Text,
        StepMode = TagOf(StepBox, "auto"),
        Head0Off = Head0OffBox.Text,
        Head1Off = Head1OffBox.Text,
        Diskdefs = DiskdefsBox.Text,
        HardSectors = HardSectorsCheck.IsChecked == true,
        Reverse = ReverseCheck.IsChecked == true,
        GenTg43 = Tg43Check.IsChecked == true,
        FluxStart = FluxStartBox.Text,
        FluxEnd = FluxEndBox.Text,
        FluxRevs = FluxRevsBox.Text,
        FluxReadRetries = FluxReadRetriesBox.Text,
        FluxHalf = TagOf(FluxHalfBox, ""),
        FluxWriteRetries = FluxWriteRetriesBox.Text,
        FluxVerify = FluxVerifyCheck.IsChecked == true,
        FluxEraseFirst = FluxEraseFirstCheck.IsChecked == true,
        FluxHfreq = FluxHfreqCheck.IsChecked == true,
        WriteHfreq = WriteHfreqCheck.IsChecked == true,
    };

    /// <summary>
    /// Rebuilds the write-format list from the built-in profiles plus the user's diskdefs formats,
    /// keeping only those of the current system. For "other", the tag is appended to the label so
    /// formats with similar names can be told apart. _format must be set before this runs, because
    /// it is selected right after the list is filled.
    /// </summary>
    private void FillSystemLists()
    {
        bool other = _system == "other";
        WriteFormatBox.Items.Clear();
        foreach (var (tag, label) in Profiles.All.Concat(UserFormatEntries()))
        {
            if (Profiles.SystemOf(tag) != _system) continue;
            WriteFormatBox.Items.Add(new ComboBoxItem
            {
                Content = other ? Loc.TrText(label) + "  ·  " + tag : Loc.TrText(label),
                Tag = tag,
                ToolTip = tag,
            });
        }
        // If the chosen write file exists and its guessed format belongs to this system, that
        // format overrides _format in the list.
        SelectByTag(WriteFormatBox, _format);
        // Zielsystem-Format aus der gewaehlten Abbilddatei erkannt
        string cur = WriteFileBox.Text.Trim();
        if (File.Exists(cur) && Profiles.GuessFormat(cur) is { } fmt
            && Profiles.SystemOf(fmt) == _system)
            SelectByTag(WriteFormatBox, fmt);
        // Dateisystem-Liste
        string fs = FsTag;
        // The current file-system tag is taken before Clear, so the same file system can be
        // selected again once the list holds only this system's entries.
        FsBox.Items.Clear();
        foreach (var (tag, label, sys) in FileSystems)
        {
            if (sys != _system) continue;
            FsBox.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        }
        SelectByTag(FsBox, fs);
    }

    // Datei-Auswahldialoge: alle bekannten Abbildformate nennen (alle Systeme)
    private string WriteFileFilter =>
        Loc.Tr("Abbilder und Archive|") +
        string.Join(";", Profiles.AllImageTypes.Select(x => "*" + x)) +
        ";*.zip;*.rar;*.7z|" +
        (_system switch
        {
            "amiga" => Loc.Tr("Amiga-Abbilder (*.adf;*.ipf;*.scp;*.hfe)|*.adf;*.ipf;*.scp;*.hfe|"),
            "c64" => Loc.Tr("C64-Abbilder (*.d64;*.g64;*.nbz;*.nib;*.d71;*.d81;*.scp;*.hfe)|*.d64;*.g64;*.nbz;*.nib;*.d71;*.d81;*.scp;*.hfe|"),
            "atari" => Loc.Tr("Atari-Abbilder (*.st;*.msa;*.stx;*.atr;*.atx;*.img;*.scp;*.hfe)|*.st;*.msa;*.stx;*.atr;*.atx;*.img;*.scp;*.hfe|"),
            "apple2" => Loc.Tr("Apple-II-Abbilder (*.do;*.po;*.dsk;*.woz;*.img;*.scp;*.hfe)|*.do;*.po;*.dsk;*.woz;*.img;*.scp;*.hfe|"),
            _ => "",
        }) +
        ImageArchiveFilter + Loc.Tr("|Alle Dateien (*.*)|*.*");

    /// <summary>
    /// Selects the first item whose Tag equals tag. If none matches, the item at index fallback is
    /// selected, provided it exists. With 3 items and fallback 0, the first item is chosen; an
    /// empty box keeps its selection.
    /// </summary>
    private static void SelectByTag(ComboBox box, string tag, int fallback = 0)
    {
        foreach (ComboBoxItem i in box.Items)
            if ((string)i.Tag == tag) { box.SelectedItem = i; return; }
        if (box.Items.Count > fallback) box.SelectedIndex = fallback;
    }

    // Systemzustand in die Oberflaeche uebernehmen; keepWriteFile behaelt eine
    // gewaehlte Schreib-Datei bei und oeffnet die Schreiben-Ansicht.
    private void ApplySystem(SystemSettings st, string keepWriteFile = null)
    {
        bool prevReady = _ready;
        // Handlers such as Tab_Checked, Opt_Changed and PreviewWriteMap return early while _ready
        // is false, so the many control changes below do not each start an update.
        _ready = false; // Ereignisse anderer Gruppen unterdrücken
        try
        {
            // Checks the tile of _system, so the caller must set _system before calling this
            // method.
            TileFor(_system).IsChecked = true;
            // Any substitution from ApplyD81Drive is dropped without being restored, because the
            // stored drive below takes its place.
            _d81Saved = null;
            foreach (RadioButton c in DriveButtons.Children)
                c.IsChecked = (string)c.Tag == st.Drive;
            SelectByTag(DriveTypeBox, st.DriveType);
            SelectByTag(DensityBox, st.DensityPin);
            // Out-of-range stored volumes are clamped, so 150 becomes 100 and -5 becomes 0.
            DriveSoundSlider.Value = Math.Clamp(st.DriveSoundVolume, 0, 100);
            DriveSoundCheck.IsChecked = st.DriveSound;
            ApplyDriveSound();
            // Flippy-Laufwerk, Lesen ohne Indexloch und Versatz uebernehmen
            FlippyDriveCheck.IsChecked = st.FlippyDrive;
            NoIndexCheck.IsChecked = st.ReadNoIndex;
            FlippyOffsetBox.Text = st.FlippyOffset;
            // Fehlendes oder systemfremdes Format: Standard des Systems
            _format = !string.IsNullOrEmpty(st.Format) && Profiles.SystemOf(st.Format) == _system
                ? st.Format : SystemSettings.Default(_system).Format;
            // Runs after _format is set, because FillSystemLists selects _format in the rebuilt
            // list.
            FillSystemLists();
            // Ordner aus dem Zustand behalten, sonst des Systems Standard-Abbildordner
            FolderBox.Text = _contextFolder ?? (Directory.Exists(st.Folder) ? st.Folder : _s.ResolveImageFolder());
            FileNameBox.Text = st.FileName;
            SeriesCheck.IsChecked = st.Series;
            SeriesNum.Text = st.SeriesNum;
            RetriesBox.Text = st.Retries;
            SeekRetriesBox.Text = st.SeekRetries;
            RevsBox.Text = st.Revs;
            // Spurbereiche zuruecksetzen
            _readRangeKey = _writeRangeKey = _eraseRangeKey = null;
            PllLowpassBox.Text = st.PllLowpass;
            PrecompBox.Text = st.Precomp;
            DiskdefsBox.Text = st.Diskdefs;
            EraseEmptyCheck.IsChecked = st.EraseEmpty;
            Tg43Check.IsChecked = st.GenTg43;
            AdjustSpeedBox.Text = st.AdjustSpeed;
            HardSectorsCheck.IsChecked = st.HardSectors;
            ReverseCheck.IsChecked = st.Reverse;
            // freie Zusatzparameter werden nicht uebernommen
            ReadExtraBox.Text = WriteExtraBox.Text = EraseExtraBox.Text = "";
            HswapCheck.IsChecked = st.Hswap;
            RawCheck.IsChecked = st.Raw;
            // Kopierschutz-Wahl ist je Ansicht getrennt; nur C64 uebernimmt die
            // gemerkte Wahl, alle anderen Systeme Standardwerte.
            _readProtNote = _writeProtNote = null;
            SelectProtection(ProtectionBox, _system == "c64" ? st.Protection : "none");
            KeepScpCheck.IsChecked = st.KeepScp;
            SelectByTag(IpfFormatBox, st.IpfFormat);
            _lastWriteFolder = st.WriteFolder;
            _copyTargetTag = st.CopyTarget ?? "";
            _copySourceTag = st.CopySource ?? "";
            SelectAreaPort(st.Port);
            // Schreib-Datei: keepWriteFile hat Vorrang; eine gemerkte Datei eines
            // anderen Systems wird verworfen.
            string writeFile = keepWriteFile ?? st.WriteFile;
            // A file passed in keepWriteFile is always kept. Only a remembered file whose guessed
            // format belongs to another system is dropped.
            if (keepWriteFile == null && File.Exists(writeFile) &&
                Profiles.GuessFormat(writeFile) is { } sysFmt &&
                Profiles.SystemOf(sysFmt) != _system)
                writeFile = "";
            WriteFileBox.Text = writeFile;
            EraseFirstCheck.IsChecked = st.EraseFirst;
            VerifyCheck.IsChecked = st.Verify;
            PreEraseCheck.IsChecked = st.PreErase;
            WriteRetriesBox.Text = st.WriteRetries;
            SelectProtection(WriteProtectionBox, st.WriteProtection);
            FormatRadio.IsChecked = st.FormatMode;
            FormatVerifyCheck.IsChecked = st.FormatVerify;
            // The erase-only radio is set as the exact opposite of format mode, so one of the two
            // is always checked.
            EraseOnlyRadio.IsChecked = !st.FormatMode;
            SelectByTag(FsBox, st.Fs);
            VolNameBox.Text = st.VolName;
            VolIdBox.Text = st.VolId;
            BothSidesCheck.IsChecked = st.BothSides;
            HfreqCheck.IsChecked = st.Hfreq;
            PllPeriodBox.Text = st.PllPeriod;
            PllPhaseBox.Text = st.PllPhase;
            EraseRevsBox.Text = st.EraseRevs;
            EraseCyclesBox.Text = st.EraseCycles;
            SelectByTag(StepBox, st.StepMode);
            Head0OffBox.Text = st.Head0Off;
            Head1OffBox.Text = st.Head1Off;
            FluxStartBox.Text = st.FluxStart;
            FluxEndBox.Text = st.FluxEnd;
            FluxRevsBox.Text = st.FluxRevs;
            FluxReadRetriesBox.Text = st.FluxReadRetries;
            SelectByTag(FluxHalfBox, st.FluxHalf);
            FluxWriteRetriesBox.Text = st.FluxWriteRetries;
            FluxVerifyCheck.IsChecked = st.FluxVerify;
            FluxEraseFirstCheck.IsChecked = st.FluxEraseFirst;
            FluxHfreqCheck.IsChecked = st.FluxHfreq;
            WriteHfreqCheck.IsChecked = st.WriteHfreq;
            // Ansicht zuletzt waehlen
            string tab = keepWriteFile != null ? "write" : st.Tab;
            ((tab == "write" ? TabWrite : tab == "erase" ? TabErase : TabRead))
                .IsChecked = true;
            ProfileList.Tag = null;
            ImageTypeBox.Tag = null;
        }
        finally { _ready = true; }

        // The image type is chosen only after this UpdateAll. If no item matches the stored type,
        // the current selection stays.
        UpdateAll();
        // Schreib-Abbildtyp zuletzt
        foreach (ComboBoxItem i in ImageTypeBox.Items)
            if ((string)i.Tag == st.ImageType) { ImageTypeBox.SelectedItem = i; break; }
        string sf = WriteFileBox.Text.Trim();
        // In write mode with an existing file, the file-change handler is called directly with
        // null event args, so its format detection runs as if the file had just been chosen.
        if (Mode == "write" && File.Exists(sf))
            WriteFile_Changed(WriteFileBox, null); // Format-Raten wie beim Dateiwechsel
        else if (Mode != "write") ShowDisk();
        else ShowContent(null);
        // A second UpdateAll takes in the image type and content view set just above.
        UpdateAll();
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores tab checks made while ApplySystem is loading, since ApplySystem picks the view
        // itself at the end.
        if (!_ready) return;
        UpdateAll();
        // In write mode the content is shown only for an existing file. PreviewWriteMap checks the
        // trimmed text itself and returns when the file is missing.
        if (Mode == "write") { ShowContent(File.Exists(WriteFileBox.Text) ? WriteFileBox.Text : null); PreviewWriteMap(WriteFileBox.Text.Trim()); }
        else if (VirusTabActive) ShowVirusContent();
        else ShowDisk();
    }

    /// <summary>Spurkarte schon beim Einstieg in den Schreiben-Vorgang zeigen:
    /// Analyse ohne Hardware (ImageTrackMap) aufs Abbild.</summary>
    private async void PreviewWriteMap(string file)
    {
        // async void: exceptions from Build are caught below, and every guard is checked before
        // any await.
        if (!_ready || _busy || Mode != "write" || !File.Exists(file)) return;
        // Tab-Wechsel innerhalb desselben Abbilds: die vorhandene Spurkarte reicht
        if (_mapPreviewFile == file && _mapPreview != null) return;
        // Each run takes a new number. When the result arrives, only the run that still holds the
        // latest number may draw it.
        int seq = ++_mapPreviewSeq; // ein ueberholter Lauf verwirft sein Ergebnis
        MapSubtitle.Text = Loc.Tr("Abbild wird analysiert …");
        ImageMap map = null;
        // The system is copied into a local, so the worker task does not read _system, which the
        // UI thread can change.
        string sys = _system;
        try
        {
            map = await Task.Run(() => ImageTrackMap.Build(file, sys, null));
        }
        catch (Exception ex)
        {
            // Fehler nur protokollieren
            Log(Loc.Tr("Spurkarte des Abbilds: ") + ex.Message);
        }
        // The result is dropped if a newer run has started, an operation is running, the view has
        // left write mode, or the file text has changed meanwhile.
        if (seq != _mapPreviewSeq || _busy || Mode != "write"
            || WriteFileBox.Text.Trim() != file) return;
        // If analysis failed, UpdateAll replaces the "analysing" subtitle with the normal view.
        if (map == null) { UpdateAll(); return; }
        _mapPreview = map;
        _mapPreviewFile = file;
        Map.OneBased = map.OneBased;
        Map.Reset(map.Cyls, map.Heads);
        // Each track event is copied with its Detail text translated. The map data itself stays
        // unchanged.
        foreach (var ev in map.Tracks) Map.Apply(ev with { Detail = Loc.TrText(ev.Detail) });
        MapSubtitle.Text = Loc.TrText(map.Subtitle);
        // Good and custom tracks both count as data. For example, 80 data tracks, 2 protected and
        // 0 skipped give "Im Abbild: 80 Spuren mit Daten · 2 Sonderspuren".
        int good = map.Tracks.Count(t => t.State is TrackState.Good or TrackState.Custom);
        int prot = map.Tracks.Count(t => t.State == TrackState.Protected);
        int skip = map.Tracks.Count(t => t.State == TrackState.Skipped);
        MapSummary.Text =
            Loc.TrF($"Im Abbild: {good} Spuren mit Daten")
            + (prot > 0 ? Loc.TrF($" · {prot} Sonderspuren") : "")
            + (skip > 0 ? Loc.TrF($" · {skip} leer") : "");
    }

    private void Opt_Changed(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;
        // Diskdefs changes are applied before UpdateAll, so the update already sees the new
        // definitions.
        if (sender == DiskdefsBox) ApplyDiskdefs();
        UpdateAll();
    }

    // Persoenliche Formate aus der Diskdefs-Datei, die in keiner Profiltabelle stehen.
    // Tag = Formatname, Text = derselbe mit "(Diskdefs-Datei)".
    private static IEnumerable<(string Tag, string Label)> UserFormatEntries() =>
        DiskDefs.UserFormats
            .Where(n => !Profiles.All.Any(p => p.Format.Equals(n, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(n => n)
            .Select(n => (n, n + " (Diskdefs-Datei)"));
}
