/*
 * Brings the whole main window in line with the current system, format, mode and expert setting,
 * and is meant to be called after any of these change. The `_ready` and `_updating` flags gate
 * each run. One pass then goes top to bottom: it sets panel visibilities and hint texts, rebuilds
 * the profile cards and image-type list only when their key changes, and picks the command preview
 * from a priority chain. Last, it either keeps a prepared map preview for the chosen write file or
 * resets the track map to the current geometry. Later steps read controls that earlier steps set,
 * so the order of the blocks matters.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow
{
    // ---------------------------------------------------------------- profiles

    private void UpdateAll()
    {
        // Returns at once before the window is ready or while a run is in progress. Setting
        // IsChecked and SelectedIndex below can raise handlers such as Profile_Checked, and any
        // nested call they make ends here.
        if (!_ready || _updating) return;
        // Cleared in the finally block, so the flag drops even after the early return near the end
        // or an exception.
        _updating = true;
        try
        {
            ApplyDiskdefs();

            // The virus tab exists only for the Amiga. While it is active, the command preview,
            // the action button and the read panel are hidden.
            TabVirus.Visibility = _system == "amiga" ? Visibility.Visible : Visibility.Collapsed;
            VirusPanel.Visibility = VirusTabActive ? Visibility.Visible : Visibility.Collapsed;
            CmdPreview.Visibility = ActionBtn.Visibility = VirusTabActive ? Visibility.Collapsed : Visibility.Visible;
            ReadPanel.Visibility = !VirusTabActive && Mode == "read" ? Visibility.Visible : Visibility.Collapsed;
            WritePanel.Visibility = Mode == "write" ? Visibility.Visible : Visibility.Collapsed;
            // Needs both the Amiga system and the SceneModeUnlocked setting. It is disabled rather
            // than hidden while a job runs.
            WriteOnlineArchivesBtn.Visibility = _system == "amiga" && _s.SceneModeUnlocked
                ? Visibility.Visible : Visibility.Collapsed;
            WriteOnlineArchivesBtn.IsEnabled = !_busy;
            ErasePanel.Visibility = Mode == "erase" ? Visibility.Visible : Visibility.Collapsed;

            // The same profile list serves the cards, the default image types and the copy-title
            // lookup further down.
            var profiles = Profiles.ForSystem(_system);
            OtherFormatPanel.Visibility = _system == "other" ? Visibility.Visible : Visibility.Collapsed;
            // ProfileList.Tag remembers which system the cards belong to, so the cards are rebuilt
            // only when the system changes and not on every update.
            if ((ProfileList.Tag as string) != _system)
            {
                // Neu aufbauen nur, wenn das System wechselt
                ProfileList.Children.Clear();
                foreach (var p in profiles)
                {
                    var rb = new RadioButton
                    {
                        Style = (Style)FindResource("ProfileCard"), GroupName = "profile", Tag = p.Format
                    };
                    var sp = new StackPanel();
                    sp.Children.Add(new TextBlock { Text = Loc.TrText(p.Title), FontWeight = FontWeights.SemiBold });
                    sp.Children.Add(new TextBlock { Text = Loc.TrText(p.Detail), Style = (Style)FindResource("Muted") });
                    rb.Content = sp;
                    rb.Checked += Profile_Checked;
                    ProfileList.Children.Add(rb);
                }
                ProfileList.Tag = _system;
            }
            // Runs on every call, even without a rebuild, so the checked card always follows
            // _format.
            foreach (RadioButton rb in ProfileList.Children)
                rb.IsChecked = (string)rb.Tag == _format;

            // C64-Kopierschutz (nur Lesen)
            ProtectionPanel.Visibility = _system == "c64" && _format == "commodore.1541"
                ? Visibility.Visible : Visibility.Collapsed;
            // Builds the C64 protection hint text even when the panel above is hidden.
            ProtectionHint.Text = ProtectionText(ReadProt, _readProtNote);

            // Abbildtypen je System: Format-Standard, bei C64 mit Flux etwas anders
            var useFlux = Mode == "read" && _system == "c64" && _format == "commodore.1541" && ReadProt.UseFlux;
            // dprof is null when no profile for this system has the current format. Types then
            // fall back to DefaultTypesFor.
            var dprof = profiles.FirstOrDefault(p => p.Format == _format);
            // A C64 1541 read with a flux method offers a fixed flux list. Otherwise the profile's
            // own types are used, or the defaults when there is no profile or its ImageTypes is
            // null.
            var types = useFlux ? new[] { ".g64", ".nbz", ".nib", ".d64" }
                                : dprof?.ImageTypes ?? DefaultTypesFor(_format);
            var prevType = CurrentImageType;
            // The key holds the format plus a flux marker, for example "commodore.1541|flux".
            // Turning flux on or off therefore rebuilds the list even when the format stays the
            // same.
            var tagKey = _format + (useFlux ? "|flux" : "");
            if ((ImageTypeBox.Tag as string) != tagKey)
            {
                ImageTypeBox.Items.Clear();
                foreach (var t in types)
                    ImageTypeBox.Items.Add(new ComboBoxItem
                    {
                        Content = useFlux ? FluxTypeText(t) : TypeText(t), Tag = t
                    });
                ImageTypeBox.Tag = tagKey;
                // In flux mode the first entry (.g64) is selected. Otherwise the previous type is
                // kept if the new list has it. If not, IndexOf returns -1 and Math.Max turns that
                // into 0.
                ImageTypeBox.SelectedIndex = useFlux ? 0 : Math.Max(0, Array.IndexOf(types, prevType));
            }
            // Read again after the possible rebuild, because the selection may have changed since
            // prevType.
            var imageType = CurrentImageType;

            // IPF-Wahl (nur Lesen .ipf)
            var useFluxRead = UseFluxRead;
            IpfPanel.Visibility = Mode == "read" && imageType == ".ipf" ? Visibility.Visible : Visibility.Collapsed;
            IpfFormatPanel.Visibility = Expert ? Visibility.Visible : Visibility.Collapsed;
            // When _da.Tool is an empty string, the shorter hint appears and says that only the
            // SCP is produced.
            IpfHint.Text = _da.Tool == ""
                ? Loc.Tr("disk-analyse nicht gefunden – es entsteht nur das SCP.")
                : Loc.Tr("Liest die Diskette roh als SCP (alle Spuren) und wandelt sie mit disk-analyse in ein IPF. ") +
                  Loc.Tr("Kopierschutz bleibt erhalten, wenn disk-analyse ihn kennt; zur Kontrolle wird das IPF mit CAPSImg zurückgelesen.");

            // The preview extension adds a two-digit series number when series mode is on. For
            // example, SeriesNo 3 with ".adf" gives "_03.adf".
            ExtText.Text = (SeriesCheck.IsChecked == true ? $"_{SeriesNo:00}" : "") + imageType;
            SeriesPanel.Visibility = SeriesCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            // Flippy
            FlippyCheck.Visibility = _system == "c64" && _format == "commodore.1541" ? Visibility.Visible : Visibility.Collapsed;
            // The Flippy drive options are offered only for a C64 1541 format and only when
            // DriveType is not "35".
            FlippyDrivePanel.Visibility = _system == "c64" && _format == "commodore.1541" && DriveType != "35"
                ? Visibility.Visible : Visibility.Collapsed;
            FlippyDriveOptions.Visibility = FlippyDriveCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            WriteSide2Panel.Visibility = FlippyWriteAvailable ? Visibility.Visible : Visibility.Collapsed;
            WriteFile2Panel.Visibility = WriteSide == "both" ? Visibility.Visible : Visibility.Collapsed;
            WriteSideHint.Text = WriteSide switch
            {
                "2" => Loc.Tr("Das Abbild wird mit dem unteren Kopf auf Seite 2 geschrieben – ohne Umdrehen. Seite 1 bleibt erhalten."),
                "both" => Loc.Tr("Oben gewähltes Abbild auf Seite 1, dieses auf Seite 2 – nacheinander in einem Durchgang, ohne Umdrehen."),
                _ => Loc.Tr("Das Abbild wird wie gewohnt mit dem oberen Kopf auf Seite 1 geschrieben. Seite 2 bleibt erhalten.")
            };
            FormatSidePanel.Visibility = FlippyFormatAvailable ? Visibility.Visible : Visibility.Collapsed;
            // Read once because it is used both for the side panel and in the FlippyPanel
            // condition below.
            var rsel = FlippyReadSelect;
            ReadSidePanel.Visibility = rsel ? Visibility.Visible : Visibility.Collapsed;
            // Overrides the Flippy check visibility set a few lines earlier. When a side can be
            // chosen, the checkbox is hidden.
            if (rsel) FlippyCheck.Visibility = Visibility.Collapsed; // Seitenwahl statt Flippy-Haken
            // Depends on the FlippyCheck visibility as set by the two preceding steps, so this
            // line must stay after them.
            FlippyPanel.Visibility = FlippyRead && (rsel || FlippyCheck.Visibility == Visibility.Visible)
                ? Visibility.Visible : Visibility.Collapsed;
            FlippyHint.Text = FlippyMod
                ? Loc.Tr("Seite 1 wird normal gelesen (Zusatz _Side1), danach Seite 2 mit dem unteren Kopf – ohne Umdrehen (Zusatz _Side2).")
                : Loc.Tr("Seite 1 wird mit dem Zusatz _Side1 gespeichert. Danach fordert RetroFluxer auf, die Diskette umzudrehen, und liest Seite 2 mit dem Zusatz _Side2 (z. B. Diskette_Side1 und Diskette_Side2).");
            // The raw option appears only for image types that Profiles.IsFlux accepts.
            RawCheck.Visibility = Profiles.IsFlux(imageType) ? Visibility.Visible : Visibility.Collapsed;

            FormatOptions.Visibility = FormatRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            IdPanel.Visibility = FsIsCbm ? Visibility.Visible : Visibility.Collapsed;
            // The volume-name controls are hidden for the atari8 and dos33 file systems and shown
            // for all others.
            VolNameLabel.Visibility = VolNamePanel.Visibility = FsTag is "atari8" or "dos33"
                ? Visibility.Collapsed : Visibility.Visible;
            BootPanel.Visibility = BootAmiga || BootAtari ? Visibility.Visible : Visibility.Collapsed;
            BootStdItem.Visibility = BootAmiga ? Visibility.Visible : Visibility.Collapsed;
            // The "std" boot choice is hidden for the ST on the line above. A stale "std"
            // selection is therefore moved back to the first item.
            if (BootAtari && BootTag == "std") BootBox.SelectedIndex = 0; // den gibt es auf dem ST nicht
            BootCaption.Text = BootAtari ? Loc.Tr("Bootsektor") : Loc.Tr("Bootblock");
            BootFilePanel.Visibility = BootTag == "file" ? Visibility.Visible : Visibility.Collapsed;
            // Runs after the boot box selection may have been reset, so it sees the corrected
            // BootTag.
            UpdateBootOnly();
            BootHint.Text = BootTag switch
            {
                "rf" when BootAmiga => Loc.Tr("Beim Start erscheint ein Bild mit dem RetroFluxer-Logo und „Disk formatted with RetroFluxer“ (Kickstart 1.2 bis 3.x). Linke Maustaste (oder nach etwa 30 Sekunden): Der Start geht wie beim Standard-Bootblock weiter."),
                "rf" => Loc.Tr("Beim Start erscheint ein Bild mit dem RetroFluxer-Logo und „Disk formatted with RetroFluxer“ (Farbmonitor, niedrige Auflösung). Eine Taste (oder nach etwa 30 Sekunden): Der Start geht normal weiter. Das Bild liegt in einem reservierten Cluster am Diskettenende (1 KB, als defekt markiert)."),
                "std" => Loc.Tr("Die Diskette startet ohne Workbench in die AmigaDOS-Shell (Kickstart 1.2 bis 3.x)."),
                "file" when BootAmiga => Loc.Tr("Eigener Bootblock (1024 Byte oder ein ADF, dann zählt dessen Bootblock). Kennung und Prüfsumme setzt RetroFluxer passend zum Dateisystem."),
                "file" => Loc.Tr("Eigener Bootsektor mit Startcode (512 Byte oder ein ST-Abbild, dann zählt dessen Bootsektor). Formatangaben und Prüfsumme setzt RetroFluxer – TOS führt den Code beim Start aus."),
                _ => ""
            };
            // Shown only while the format options are hidden, which means plain erasing and not
            // formatting. Must follow the FormatOptions assignment.
            EraseCaption.Visibility = BothSidesCheck.Visibility =
                FormatOptions.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            // The d64 side hint depends on whether Flippy formatting is available. Then FormatSide
            // chooses among side 2, both sides, or side 1 only.
            FormatSidesHint.Text = FsTag switch
            {
                "d64" when FlippyFormatAvailable => FormatSide switch
                {
                    "2" => Loc.Tr("Formatiert nur Seite 2 mit dem unteren Kopf (Flippy-Mod) – Seite 1 bleibt erhalten."),
                    "both" => Loc.Tr("Formatiert erst Seite 1, dann Seite 2 mit dem unteren Kopf (Flippy-Mod) – ohne Umdrehen. Beide Seiten bekommen Name und ID von oben."),
                    _ => Loc.Tr("Formatiert nur Seite 1 – die Rückseite einer Wendediskette bleibt erhalten.")
                },
                "d64" => Loc.Tr("Formatiert nur Seite 0 – die Rückseite einer Wendediskette bleibt erhalten. 5,25-Zoll-Laufwerk nötig."),
                "d71" => Loc.Tr("Formatiert beide Seiten (1571-Modus, 70 Spuren). 5,25-Zoll-Laufwerk nötig."),
                "d81" => Loc.Tr("3,5-Zoll-DD-Diskette im 3,5-Zoll-Laufwerk, beide Seiten."),
                "st360" => Loc.Tr("Formatiert nur Seite 0."),
                "st880" => Loc.Tr("11 Sektoren je Spur sind sehr knapp – nicht jedes Laufwerk schreibt sie sicher."),
                "atari8" => Loc.Tr("Leere DOS-2.0S-Datendiskette (ohne DOS.SYS), eine Seite. 5,25-Zoll-Laufwerk nötig."),
                "dos33" => Loc.Tr("Leere DOS-3.3-Datendiskette (Volume 254, ohne DOS – nicht startfähig), eine Seite. 5,25-Zoll-Laufwerk nötig."),
                "prodos" => Loc.Tr("Leere ProDOS-Datendiskette mit dem Namen von oben (ohne Startprogramm), eine Seite. 5,25-Zoll-Laufwerk nötig."),
                _ => Loc.Tr("Formatiert beide Seiten.")
            };

            ApplyD81Drive();
            UpdateSystemLook();

            // Selects the drive picture. Atari splits into 8-bit and ST, and C64 splits by
            // effective format, for example "commodore.1571" gives "c64_1571". Every other system
            // name is passed through unchanged.
            DriveImg.Machine = _system == "atari" ? (IsAtari8 ? "atari8" : "atari")
                             : _system == "c64" ? (EffectiveFormat switch
                                 { "commodore.1571" => "c64_1571", "commodore.1581" => "c64_1581", _ => "c64" })
                             : _system;
            CopyCard.Visibility = _system == "other" ? Visibility.Collapsed : Visibility.Visible;
            FillCopyTargets();
            CopyWizardBtn.Visibility = _system is "amiga" or "c64" or "atari" or "apple2" ? Visibility.Visible : Visibility.Collapsed;
            DirBtn.Visibility = _system == "other" ? Visibility.Collapsed : Visibility.Visible;
            // CopyFmt is read once and reused for the profile lookup and both copy subtitles.
            var cpFmt = CopyFmt; // eine Suche für die Hinweistexte unten
            var cpProf = profiles.FirstOrDefault(p => p.Format == cpFmt);
            // The subtitle promises a track-by-track copy only when a target drive is set and a
            // direct copy is possible. Otherwise it names the intermediate image type, for example
            // ".adf" becomes "ADF". The title falls back to Profiles.TextOf when no profile
            // matches.
            CopyNormalSub.Text = (CopyTargetDrive is not null && DirectCopyPossible(false, cpFmt)
                ? Loc.Tr("Spur für Spur · ")
                : Loc.TrF($"über {CopyImageType.TrimStart('.').ToUpperInvariant()} · ")) +
                Loc.TrText(cpProf?.Title ?? Profiles.TextOf(cpFmt));
            // The first matching case wins: a direct flux copy, then SCP plus IPF for Amiga DD
            // when disk-analyse is present, then the C64 1541 G64 route, and finally plain SCP.
            CopyRawSub.Text = CopyTargetDrive is not null && DirectCopyPossible(true, cpFmt)
                ? Loc.Tr("Flux Spur für Spur · bitgenau, auch Kopierschutz")
                : _system == "amiga" && IsAmigaDd(cpFmt) && _da.Tool != ""
                    ? Loc.Tr("über SCP + IPF · erkennt Kopierschutz")
                    : _system == "c64" && cpFmt == "commodore.1541"
                    ? Loc.TrF($"über {Loc.TrText("BruteFluxReader")} (G64) · bitgenau, auch Kopierschutz")
                    : Loc.Tr("über SCP · bitgenau, auch Kopierschutz");
            // Geometry comes from the effective format, not from _format, so the drive hint
            // matches what is actually used.
            var geometry = DiskDefs.Get(EffectiveFormat);
            DriveHint.Text = DriveHintText(geometry);

            WriteProtectionPanel.Visibility = UseFluxWrite ? Visibility.Visible : Visibility.Collapsed;
            WriteGwOptions.Visibility = UseFluxWrite ? Visibility.Collapsed : Visibility.Visible;
            WriteProtectionHint.Text = ProtectionText(WriteProt, _writeProtNote);
            // The hint is rewritten only for raw track images. In other cases WriteFormatHint
            // keeps its previous text.
            if (WriteRawImage)
            {
                // A non-null range selects the 40-track-in-80-track-drive text and is quoted
                // inside it. A null range selects the generic raw-image text.
                var tr = RawTrackRange(EffectiveFormat);
                WriteFormatHint.Text = tr is not null
                    ? Loc.TrF($"Spurabbild ohne Formatprüfung: 40-Spur-Diskette im 80-Spur-Laufwerk – Zylinder 0–40 mit Doppelschritt ({tr}).")
                    : Loc.Tr("Spurabbild ohne Formatprüfung: Spuren und Bitfolge kommen aus der Datei – geschrieben wird alles, was sie enthält (bis Zylinder 81, auch Kopierschutz-Spuren). Das Format dient nur der Laufwerkswahl.");
            }

            var expert = ModeToggle.IsChecked == true;
            // The disk expert block is offered only when neither reading nor writing uses a flux
            // method and the virus tab is not active.
            var basicFlux = !useFluxRead && !UseFluxWrite;
            ReadExpert.Visibility = Vis(expert && !useFluxRead);
            ReadFluxExpert.Visibility = Vis(expert && useFluxRead);
            WriteExpert.Visibility = Vis(expert);
            WriteFluxExpert.Visibility = Vis(expert);
            EraseExpert.Visibility = Vis(expert);
            DiskExpert.Visibility = Vis(expert && basicFlux && !VirusTabActive);
            // In erase mode the diskdefs panel stays hidden even for the "other" system.
            var diskAct = Mode != "erase";
            var custom = _system == "other";
            DiskdefsPanel.Visibility = DiskdefsLabel.Visibility = Vis(diskAct && custom);
            HardSectorsCheck.Visibility = Vis(custom);
            Tg43Check.Visibility = Vis(custom && Mode == "write");
            ReverseCheck.Visibility = Vis(ReverseAvailable);
            DiskExpertChecks.Visibility = Vis(custom);
            // The defaults are read once, then used both to fill the boxes and to decide below
            // whether head controls are shown.
            var rrange = ReadRangeDefault;
            var wrange = WriteRangeDefault;
            var erange = EraseHeads;
            // Each range group has its own ref key field, so read, write and erase track their
            // state separately.
            FillRange(ReadFromBox, ReadToBox, ReadHeadsBox, rrange, ref _readRangeKey);
            FillRange(WriteFromBox, WriteToBox, WriteHeadsBox, wrange, ref _writeRangeKey);
            FillRange(EraseFromBox, EraseToBox, EraseHeadsBox, EraseRangeDefault(erange), ref _eraseRangeKey);
            // Head selection and head swap appear only when the read range reports two heads.
            ReadHeadsLabel.Visibility = ReadHeadsBox.Visibility = HswapCheck.Visibility = Vis(rrange.Heads == 2);
            WriteHeadsLabel.Visibility = WriteHeadsBox.Visibility = Vis(wrange.Heads == 2);
            EraseHeadsLabel.Visibility = EraseHeadsBox.Visibility = Vis(erange == 2);
            var nativeScp = UseNativeScpRead;
            // The native SCP reader shows the speed adjustment instead of the retry and PLL
            // settings. The two groups are never visible together.
            RetriesLabel.Visibility = RetriesBox.Visibility = SeekRetriesLabel.Visibility = SeekRetriesBox.Visibility = Vis(!nativeScp);
            PllLabel.Visibility = PllPanel.Visibility = Vis(!nativeScp);
            AdjustSpeedLabel.Visibility = AdjustSpeedBox.Visibility = Vis(nativeScp);
            EraseEmptyCheck.Visibility = Vis(WriteRawImage);
            BasicHint.Visibility = Vis(!expert);

            // The default summary is filled only when expert mode and a flux read are both active.
            // Otherwise the text stays as it was.
            if (expert && useFluxRead)
            {
                var cp = ReadProt;
                FluxReadDefaults.Text = Loc.TrF($"Leer = wie Verfahren: Spur {cp.StartTrack}–{cp.EndTrack} · {cp.Revs} Umdrehungen · ") +
                                        Loc.TrF($"{cp.ReadRetries} Leseversuche · Halbspuren {(cp.HalfTracks ? "ja" : "bei fetter Spur")}");
            }
            if (expert && UseFluxWrite)
                FluxWriteDefaults.Text = Loc.TrF($"Leer = wie Verfahren: {WriteProt.WriteRetries} Schreibversuche je Spur.");

            // The action button label follows mode and method: write, format or erase, bit-exact
            // or normal read.
            ActionBtn.Content = Mode == "write"
                ? (UseFluxWrite ? Loc.Tr("G64 auf Diskette schreiben") : Loc.Tr("Auf Diskette schreiben"))
                : Mode == "erase" ? (FormatRadio.IsChecked == true ? Loc.Tr("Diskette formatieren") : Loc.Tr("Diskette löschen"))
                : (useFluxRead ? Loc.Tr("Diskette bitgenau lesen") : Loc.Tr("Diskette lesen"));
            // Reading gets the primary style. Writing and erasing both use the danger style.
            ActionBtn.Style = (Style)FindResource(Mode == "read" ? "Primary" : "DangerBtn");
            // The first true condition selects the preview, so a Tspec error overrides everything
            // else. At the end, write mode with no existing file asks for an image. Any other
            // unmatched case reports that the format and image type cannot be combined.
            CmdPreview.Text = TspecError is not null ? Loc.Tr("Expert-Angabe nicht verständlich: ") + TspecError
                : Mode == "erase" && UseNativeErase
                    ? Loc.Tr("RetroFluxer · eigener Treiber: ") +
                      (FormatRadio.IsChecked == true
                          ? Loc.TrF($"Diskette löschen, dann leeres Dateisystem schreiben ({Loc.TrText(Profiles.TextOf(EffectiveFormat))}), jede Spur geprüft") +
                            (BootTag switch { "std" => Loc.Tr(" · startfähiger Bootblock"), "rf" => Loc.Tr(" · RetroFluxer-Bootblock"),
                                "file" => Loc.TrF($" · Bootblock aus {Path.GetFileName(BootFileBox.Text.Trim())}"), _ => "" })
                          : Loc.TrF($"Diskette löschen · {NativeEraseTspec(BothSidesCheck.IsChecked == true ? 2 : 1)}") +
                            (Expert && HfreqCheck.IsChecked == true ? Loc.Tr(" · Hochfrequenz + Gleichfeld") : Loc.Tr(" · Gleichfeld")))
                : UseNativeD71Read
                    ? Loc.TrF($"{BruteFluxReader.Title} · D71 lesen: Vorderseite Spuren 1–35, Rückseite 36–70 (Kopf 1) → {Path.GetFileName(ReadTarget())}")
                : NativeD71Write
                    ? Loc.TrF($"{BruteFluxReader.Title} · D71 schreiben: beide Seiten im Standardformat der 1571, jede Spur geprüft ← {Path.GetFileName(WriteFileBox.Text.Trim())}")
                : useFluxRead ? FluxPreview(EffRead(ReadProt), false)
                : UseAtxRead ? Loc.TrF($"RetroFluxer · eigener ATX-Leser: {Loc.TrText(Profiles.TextOf(_format))} · je Spur 3 Umdrehungen – Sektorlage, Status, doppelte Sektoren und Weak Bits → {Path.GetFileName(ReadTarget())}")
                : UseNativeHfeRead ? Loc.TrF($"RetroFluxer · eigener HFE-Leser: {Loc.TrText(Profiles.TextOf(_format))} · je Spur eine Umdrehung als Bitzellen → {Path.GetFileName(ReadTarget())}")
                : UseNativeRead ? NativePreview(NativeMfm)
                : UseDefRead ? DefPreview(DefReadFormat, false)
                : UseNativeScpRead ? Loc.TrF($"RetroFluxer · eigener SCP-Leser: {ReadScpRevs} Umdrehungen je Spur") +
                    (ReadScpTspec.Length > 0 ? " · " + ReadScpTspec : "") + " → " + Path.GetFileName(ReadIpf ? IpfScpPath(ReadTarget()) : ReadTarget()) +
                    (ReadIpf ? $"\ndisk-analyse -f {ToolRunner.Quote(IpfFormatEff)} {ToolRunner.Quote(Path.GetFileName(IpfScpPath(ReadTarget())))} {ToolRunner.Quote(Path.GetFileName(ReadTarget()))}" : "")
                : UseFluxWrite ? FluxPreview(EffWrite(WriteProt), true)
                : UseNativeWrite ? NativeWritePreview(NativeWriteFormat)
                : UseContainerWrite ? Loc.TrF($"RetroFluxer · eigener Treiber: {Path.GetExtension(WriteFileBox.Text.Trim()).TrimStart('.').ToUpperInvariant()} – Spuren und Sektoren wie im Abbild") +
                    "\n" + (VerifyCheck.IsChecked == true ? Loc.Tr("jede Spur geprüft") : Loc.Tr("ohne Prüfung")) + " ← " + Path.GetFileName(WriteFileBox.Text.Trim())
                : UseDefWrite ? DefPreview(DefWriteFormat, true)
                : UseNativeTrackWrite ? NativeTrackPreview()
                : (Mode != "write" || File.Exists(WriteFileBox.Text.Trim())
                    ? Loc.TrF($"Nicht möglich: {Loc.TrText(Profiles.TextOf(EffectiveFormat))} mit {(Mode == "write" ? Path.GetExtension(WriteFileBox.Text.Trim()) : CurrentImageType).TrimStart('.').ToUpperInvariant()} – bitte einen anderen Abbildtyp wählen.")
                    : Loc.TrF($"RetroFluxer · eigener Treiber: {Loc.TrText(Profiles.TextOf(EffectiveFormat))} – bitte ein Abbild wählen"));

            // The expert summary is appended only when the Tspec input could be understood and the
            // summary is not empty.
            if (TspecError is null && ExpertSummary() is { Length: > 0 } hint)
                CmdPreview.Text += "\n" + hint;
            // Eject needs an idle window and a write file path that is not blank.
            EjectBtn.IsEnabled = !_busy && WriteFileBox.Text.Trim().Length > 0;

            // Die Kartenansicht zeigt immer das aktuelle Format – außer das eben
            // geprüfte Abbild liegt noch zur Ansicht bereit.
            var previewUsable = _mapPreview is not null && Mode == "write"
                                && _mapPreviewFile == WriteFileBox.Text.Trim();
            // A map preview stays only in write mode and only when it belongs to exactly the file
            // now in WriteFileBox. In that case just the subtitle is refreshed, and the finally
            // block still clears _updating.
            if (!_busy && previewUsable)
            {
                MapSubtitle.Text = Loc.TrText(_mapPreview!.Subtitle);
                return;
            }
            if (!_busy)
            {
                // While a job is running, this whole block is skipped so the map and its summary
                // are not touched.
                var (hdCyl, hdHeads) = MapGeometry();
                var hadPreview = _mapPreview is not null;
                _mapPreview = null;
                _mapPreviewFile = null;
                // The map is reset only when a preview was just discarded or when cylinders, heads
                // or one-based numbering differ. An unchanged map keeps its contents and summary.
                if (hadPreview || Map.FormatCylinders != hdCyl || Map.Heads != hdHeads
                    || Map.OneBased != IsCbmGcr(EffectiveFormat))
                {
                    // Set before Reset so the new map already uses the right numbering, which is
                    // one-based for Commodore GCR formats.
                    Map.OneBased = IsCbmGcr(EffectiveFormat); // die 1541 zählt Standardspuren ab 1
                    Map.Reset(hdCyl, hdHeads);
                    MapSummary.Text = "";
                }
                MapSubtitle.Text = Loc.TrText(Profiles.TextOf(EffectiveFormat))
                                   + (Map.OneBased ? Loc.Tr(" · Spuren ab 1 gezählt") : "");
            }
        }
        finally { _updating = false; }
        // Local helper used throughout the method above: true gives Visible, false gives
        // Collapsed.
        Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
    }
}
