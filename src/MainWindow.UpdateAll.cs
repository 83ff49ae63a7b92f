/*
 * Recomputes the main window's visible state from the current system, format, mode and option
 * controls. This covers panel visibility, the profile cards, the image-type list, hint texts, the
 * action button, the command preview and the track map. A flag makes any nested call that arrives
 * while it is running return immediately. The profile cards and image-type items are rebuilt only
 * when a key stored in the control's Tag changes; otherwise only their selection is refreshed.
 * Several steps read properties that depend on earlier steps, so the order of the blocks matters.
 */
using Microsoft.Win32;
using RetroFluxer.Controls;
using RetroFluxer.Services;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    private void UpdateAll()
    {
        // Does nothing until the window is ready. While _updating is set, any UpdateAll reached
        // through handlers fired by the control changes below returns at once instead of
        // recursing.
        if (!_ready || _updating) return;
        _updating = true;
        // The finally clears _updating even if a step throws, so later updates are not blocked for
        // good.
        try
        {
            // Runs before any of the format-derived properties below are read.
            ApplyDiskdefs();

            TabVirus.Visibility = _system == "amiga" ? Visibility.Visible : Visibility.Collapsed;
            VirusPanel.Visibility = VirusTabActive ? Visibility.Visible : Visibility.Collapsed;
            // The chained assignment gives the preview and the action button the same visibility:
            // both are hidden while the virus tab is active.
            CmdPreview.Visibility = ActionBtn.Visibility = VirusTabActive ? Visibility.Collapsed : Visibility.Visible;
            // Only the read panel also yields to the virus tab. The write and erase panels depend
            // on Mode alone.
            ReadPanel.Visibility = !VirusTabActive && Mode == "read" ? Visibility.Visible : Visibility.Collapsed;
            WritePanel.Visibility = Mode == "write" ? Visibility.Visible : Visibility.Collapsed;
            // The button is shown only for Amiga with scene mode unlocked. Its enabled state below
            // is set separately and follows only _busy.
            WriteOnlineArchivesBtn.Visibility = _system == "amiga" && _s.SceneModeUnlocked
                ? Visibility.Visible : Visibility.Collapsed;
            WriteOnlineArchivesBtn.IsEnabled = !_busy;
            ErasePanel.Visibility = Mode == "erase" ? Visibility.Visible : Visibility.Collapsed;

            // The same profile list feeds the cards, the image-type choice and the copy subtitle
            // further down.
            var profiles = Profiles.ForSystem(_system);
            OtherFormatPanel.Visibility = _system == "other" ? Visibility.Visible : Visibility.Collapsed;
            // The Tag holds the system the cards were last built for. Cards and their Checked
            // handlers are recreated only when the system changes, so repeated updates don't stack
            // handlers.
            if (ProfileList.Tag as string != _system)
            {
                ProfileList.Children.Clear();
                foreach (var p in profiles)
                {
                    // Each card's Tag carries its format string, which the selection loop below
                    // compares with _format.
                    var rb = new RadioButton { Style = (Style)FindResource("ProfileCard"), GroupName = "profile", Tag = p.Format };
                    var panel = new StackPanel();
                    panel.Children.Add(new TextBlock { Text = Loc.TrText(p.Title), FontWeight = FontWeights.SemiBold });
                    panel.Children.Add(new TextBlock { Text = Loc.TrText(p.Detail), Style = (Style)FindResource("Muted") });
                    rb.Content = panel;
                    rb.Checked += Profile_Checked;
                    ProfileList.Children.Add(rb);
                }
                ProfileList.Tag = _system;
            }
            // Runs on every update. If _format matches no card, every card ends up unchecked.
            foreach (RadioButton rb in ProfileList.Children)
                rb.IsChecked = (string)rb.Tag == _format;

            ProtectionPanel.Visibility = (_system == "c64" && _format == "commodore.1541") ? Visibility.Visible : Visibility.Collapsed;
            ProtectionHint.Text = ProtectionText(ReadProt, _readProtNote);

            // Flux reading applies only when all four hold: read mode, C64, the 1541 format, and
            // the protection setting asking for flux.
            bool flux = Mode == "read" && _system == "c64" && _format == "commodore.1541" && ReadProt.UseFlux;
            var profile = profiles.FirstOrDefault(p => p.Format == _format);
            // Flux uses a fixed list whose first entry is .g64. Otherwise the matching profile's
            // types are used, and DefaultTypesFor covers formats without a profile or with no type
            // list.
            var types = flux ? new[] { ".g64", ".nbz", ".nib", ".d64" } : profile?.ImageTypes ?? DefaultTypesFor(_format);
            // Captured before the combo is refilled so the same extension can be reselected in the
            // new list.
            var previous = CurrentImageType;
            // For example "commodore.1541|flux" versus "commodore.1541": toggling flux alone
            // forces a refill even though the format is unchanged.
            string key = _format + (flux ? "|flux" : "");
            if (ImageTypeBox.Tag as string != key)
            {
                ImageTypeBox.Items.Clear();
                foreach (var t in types)
                    ImageTypeBox.Items.Add(new ComboBoxItem { Content = flux ? FluxTypeText(t) : TypeText(t), Tag = t });
                ImageTypeBox.Tag = key;
                // In flux mode the first entry is always chosen. Otherwise the previous type keeps
                // its place; if it is missing, IndexOf gives -1 and Math.Max turns that into 0,
                // the first entry.
                ImageTypeBox.SelectedIndex = flux ? 0 : Math.Max(0, Array.IndexOf(types, previous));
            }
            // Read only after the refill, so it reflects the new selection.
            string type = CurrentImageType;

            bool ipf = UseFluxRead;
            // The IPF panel depends on the selected type being .ipf, which is separate from the
            // ipf flag used for previews and expert panels.
            bool ipfShown = Mode == "read" && type == ".ipf";
            IpfPanel.Visibility = ipfShown ? Visibility.Visible : Visibility.Collapsed;
            IpfFormatPanel.Visibility = Expert ? Visibility.Visible : Visibility.Collapsed;
            IpfHint.Text = _da.Item1 == ""
                ? Loc.Tr("disk-analyse nicht gefunden – es entsteht nur das SCP.")
                : Loc.Tr("Liest die Diskette roh als SCP (alle Spuren) und wandelt sie mit disk-analyse in ein IPF. ")
                  + Loc.Tr("Kopierschutz bleibt erhalten, wenn disk-analyse ihn kennt; zur Kontrolle wird das IPF mit CAPSImg zurückgelesen.");
            // With a series number of 3 and type ".adf" this shows "_03.adf"; without a series it
            // is just ".adf".
            ExtText.Text = SeriesCheck.IsChecked == true ? $"_{SeriesNo:00}{type}" : type;
            SeriesPanel.Visibility = SeriesCheck.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

            FlippyCheck.Visibility = (_system == "c64" && _format == "commodore.1541") ? Visibility.Visible : Visibility.Collapsed;
            NoIndexCheck.Visibility = NoIndexPossible ? Visibility.Visible : Visibility.Collapsed;
            // Same C64 1541 condition as the flippy check, but it is also hidden when DriveType is
            // "35".
            FlippyDrivePanel.Visibility = (_system == "c64" && _format == "commodore.1541" && DriveType != "35")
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
            bool selectHint = FlippyReadSelect;
            ReadSidePanel.Visibility = selectHint ? Visibility.Visible : Visibility.Collapsed;
            if (selectHint)
                FlippyCheck.Visibility = Visibility.Collapsed; // Seitenwahl zeigt den Zusatz selbst
            // The panel appears only for a flippy read that is offering either the side choice or
            // the flippy check.
            FlippyPanel.Visibility = FlippyRead && (selectHint || FlippyCheck.Visibility == Visibility.Visible)
                ? Visibility.Visible : Visibility.Collapsed;
            FlippyHint.Text = FlippyMod
                ? Loc.Tr("Seite 1 wird normal gelesen (Zusatz _Side1), danach Seite 2 mit dem unteren Kopf – ohne Umdrehen (Zusatz _Side2).")
                : Loc.Tr("Seite 1 wird mit dem Zusatz _Side1 gespeichert. Danach fordert RetroFluxer auf, die Diskette "
                + "umzudrehen, und liest Seite 2 mit dem Zusatz _Side2 (z. B. Diskette_Side1 und Diskette_Side2).");
            // The raw option is offered only for image types that Profiles classes as flux.
            RawCheck.Visibility = Profiles.IsFlux(type) ? Visibility.Visible : Visibility.Collapsed;
            // fs is reused below for the erase caption, the both-sides check, the action button
            // and the preview.
            bool fs = FormatRadio.IsChecked == true;
            FormatOptions.Visibility = fs ? Visibility.Visible : Visibility.Collapsed;
            IdPanel.Visibility = FsIsCbm ? Visibility.Visible : Visibility.Collapsed;
            // The Atari 8-bit and DOS 3.3 file systems get no volume name field.
            VolNameLabel.Visibility = VolNamePanel.Visibility =
                FsTag is "atari8" or "dos33" ? Visibility.Collapsed : Visibility.Visible;
            BootPanel.Visibility = BootAmiga || BootAtari ? Visibility.Visible : Visibility.Collapsed;
            // The standard boot entry is offered only for Amiga.
            BootStdItem.Visibility = BootAmiga ? Visibility.Visible : Visibility.Collapsed;
            // Der Bootsektor kennt kein Startprogramm – bei einem Wechsel zurück auf Standard
            if (BootAtari && BootTag == "std")
                BootBox.SelectedIndex = 0;
            BootCaption.Text = BootAtari ? Loc.Tr("Bootsektor") : Loc.Tr("Bootblock");
            BootFilePanel.Visibility = BootTag == "file" ? Visibility.Visible : Visibility.Collapsed;
            // Called after a possible reset of BootBox so that it sees the final boot choice.
            UpdateBootOnly();
            // The hint depends on the boot tag and, for "rf" and "file", on whether the target is
            // Amiga or Atari. An unknown tag gives an empty hint.
            BootHint.Text = BootTag switch
            {
                "rf" when BootAmiga => Loc.Tr("Beim Start erscheint ein Bild mit dem RetroFluxer-Logo und „Disk formatted with RetroFluxer“ (Kickstart 1.2 bis 3.x). Linke Maustaste (oder nach etwa 30 Sekunden): Der Start geht wie beim Standard-Bootblock weiter."),
                "rf" => Loc.Tr("Beim Start erscheint ein Bild mit dem RetroFluxer-Logo und „Disk formatted with RetroFluxer“ (Farbmonitor, niedrige Auflösung). Eine Taste (oder nach etwa 30 Sekunden): Der Start geht normal weiter. Das Bild liegt in einem reservierten Cluster am Diskettenende (1 KB, als defekt markiert)."),
                "file" when BootAmiga => Loc.Tr("Eigener Bootblock (1024 Byte oder ein ADF, dann zählt dessen Bootblock). Kennung und Prüfsumme setzt RetroFluxer passend zum Dateisystem."),
                "file" => Loc.Tr("Eigener Bootsektor mit Startcode (512 Byte oder ein ST-Abbild, dann zählt dessen Bootsektor). Formatangaben und Prüfsumme setzt RetroFluxer – TOS führt den Code beim Start aus."),
                "std" => Loc.Tr("Die Diskette startet ohne Workbench in die AmigaDOS-Shell (Kickstart 1.2 bis 3.x)."),
                _ => ""
            };
            // Formatting hides the plain erase caption and the both-sides choice.
            EraseCaption.Visibility = BothSidesCheck.Visibility = fs ? Visibility.Collapsed : Visibility.Visible;
            // D64 is split first by whether a flippy format is available, and then by the chosen
            // side.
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
            // Atari becomes "atari8" or "atari", C64 becomes "c64_1571", "c64_1581" or "c64"
            // depending on the effective format, and other systems pass their system name through
            // unchanged.
            DriveImg.Machine = _system == "atari" ? (IsAtari8 ? "atari8" : "atari") :
                _system == "c64" ? (EffectiveFormat == "commodore.1571" ? "c64_1571" : EffectiveFormat == "commodore.1581" ? "c64_1581" : "c64") :
                _system;
            CopyCard.Visibility = _system == "other" ? Visibility.Collapsed : Visibility.Visible;
            // Runs before CopyTargetDrive and the copy format are read for the subtitles below.
            FillCopyTargets();
            CopyWizardBtn.Visibility = _system is "amiga" or "c64" or "atari" or "apple2"
                ? Visibility.Visible : Visibility.Collapsed;
            // The directory button is hidden only for "other" systems whose format does not start
            // with "ibm.".
            DirBtn.Visibility = _system == "other" && !_format.StartsWith("ibm.") ? Visibility.Collapsed : Visibility.Visible;
            string cf = CopyFmt;
            // With a target drive and a possible direct copy, the text reads "Spur für Spur".
            // Otherwise it names the intermediate image, for example ".adf" becomes "ADF". The
            // title comes from the matching profile, or from Profiles.TextOf when no profile
            // matches.
            CopyNormalSub.Text = (CopyTargetDrive is not null && DirectCopyPossible(false, cf)
                ? Loc.Tr("Spur für Spur · ")
                : Loc.TrF($"über {CopyImageType.TrimStart('.').ToUpperInvariant()} · "))
                + Loc.TrText(profiles.FirstOrDefault(p => p.Format == cf)?.Title ?? Profiles.TextOf(cf));
            // The checks are tried in order: direct flux copy, Amiga DD via SCP and IPF, C64 1541
            // via the G64 reader, and finally plain SCP.
            CopyRawSub.Text = CopyTargetDrive is not null && DirectCopyPossible(true, cf)
                ? Loc.Tr("Flux Spur für Spur · bitgenau, auch Kopierschutz")
                : _system == "amiga" && IsAmigaDd(cf) && _da.Item1 != ""
                ? Loc.Tr("über SCP + IPF · erkennt Kopierschutz")
                : _system == "c64" && cf == "commodore.1541"
                ? Loc.TrF($"über {Loc.TrText(nameof(BruteFluxReader))} (G64) · bitgenau, auch Kopierschutz")
                : Loc.Tr("über SCP · bitgenau, auch Kopierschutz");

            // The drive hint is taken from the disk definition of the effective format, not from
            // _format.
            var def = DiskDefs.Get(EffectiveFormat);
            DriveHint.Text = DriveHintText(def);
            // The protection panel and the plain write options are mutually exclusive, switched by
            // UseFluxWrite.
            WriteProtectionPanel.Visibility = UseFluxWrite ? Visibility.Visible : Visibility.Collapsed;
            WriteGwOptions.Visibility = UseFluxWrite ? Visibility.Collapsed : Visibility.Visible;
            WriteProtectionHint.Text = ProtectionText(WriteProt, _writeProtNote);
            if (WriteRawImage)
            {
                // A null range selects the general raw-image text. A non-null range selects the
                // 40-track double-step text, with the range inserted.
                string? rawRange = RawTrackRange(EffectiveFormat);
                WriteFormatHint.Text = rawRange is null
                    ? Loc.Tr("Spurabbild ohne Formatprüfung: Spuren und Bitfolge kommen aus der Datei – geschrieben wird alles, was sie enthält (bis Zylinder 81, auch Kopierschutz-Spuren). Das Format dient nur der Laufwerkswahl.")
                    : Loc.TrF($"Spurabbild ohne Formatprüfung: 40-Spur-Diskette im 80-Spur-Laufwerk – Zylinder 0–40 mit Doppelschritt ({rawRange}).");
            }

            // Expert panels here follow the toggle button directly.
            bool expert = ModeToggle.IsChecked == true;
            bool discSide = !ipf && !UseFluxWrite;
            ReadExpert.Visibility = Vis(expert && !ipf);
            ReadFluxExpert.Visibility = Vis(expert && ipf);
            WriteExpert.Visibility = Vis(expert);
            WriteFluxExpert.Visibility = Vis(expert);
            EraseExpert.Visibility = Vis(expert);
            // The disk expert options need expert mode, neither flux read nor flux write, and an
            // inactive virus tab.
            DiskExpert.Visibility = Vis(expert && discSide && !VirusTabActive);
            bool nonErase = Mode != "erase";
            bool otherSys = _system == "other";
            DiskdefsPanel.Visibility = DiskdefsLabel.Visibility = Vis(nonErase && otherSys);
            HardSectorsCheck.Visibility = Vis(otherSys);
            Tg43Check.Visibility = Vis(otherSys && Mode == "write");
            ReverseCheck.Visibility = Vis(ReverseAvailable);
            DiskExpertChecks.Visibility = Vis(otherSys);

            // Each default range is read once, so the same value both fills the boxes and decides
            // whether the head controls are shown.
            var rr = ReadRangeDefault;
            var wr = WriteRangeDefault;
            int erh = EraseHeads;
            // Each range uses its own key field, passed by reference, so read, write and erase are
            // handled independently.
            FillRange(ReadFromBox, ReadToBox, ReadHeadsBox, rr, ref _readRangeKey);
            FillRange(WriteFromBox, WriteToBox, WriteHeadsBox, wr, ref _writeRangeKey);
            FillRange(EraseFromBox, EraseToBox, EraseHeadsBox, EraseRangeDefault(erh), ref _eraseRangeKey);
            // Head selection and head swap appear only when the default read range has two heads.
            ReadHeadsLabel.Visibility = ReadHeadsBox.Visibility = HswapCheck.Visibility = Vis(rr.Heads == 2);
            WriteHeadsLabel.Visibility = WriteHeadsBox.Visibility = Vis(wr.Heads == 2);
            EraseHeadsLabel.Visibility = EraseHeadsBox.Visibility = Vis(erh == 2);
            bool ndr = UseNativeScpRead;
            // The native SCP reader hides the retry and PLL settings and shows the speed
            // adjustment instead; the next two lines switch the inverse pair.
            RetriesLabel.Visibility = RetriesBox.Visibility = SeekRetriesLabel.Visibility = SeekRetriesBox.Visibility = Vis(!ndr);
            PllLabel.Visibility = PllPanel.Visibility = Vis(!ndr);
            AdjustSpeedLabel.Visibility = AdjustSpeedBox.Visibility = Vis(ndr);
            EraseEmptyCheck.Visibility = Vis(WriteRawImage);
            BasicHint.Visibility = Vis(!expert);
            // The default text is built only when it is visible, that is in expert mode with flux
            // reading.
            if (expert && ipf)
            {
                var prot = ReadProt;
                FluxReadDefaults.Text = Loc.TrF($"Leer = wie Verfahren: Spur {prot.StartTrack}–{prot.EndTrack} · {prot.Revs} Umdrehungen · ")
                    + Loc.TrF($"{prot.ReadRetries} Leseversuche · Halbspuren {(prot.HalfTracks ? "ja" : "bei fetter Spur")}");
            }
            if (expert && UseFluxWrite)
            {
                FluxWriteDefaults.Text = Loc.TrF($"Leer = wie Verfahren: {WriteProt.WriteRetries} Schreibversuche je Spur.");
            }
            // Flux write comes first, then plain write, then erase (series or single, format or
            // wipe), then flux read, and finally plain read.
            ActionBtn.Content = Mode == "write" && UseFluxWrite
                ? Loc.Tr("G64 auf Diskette schreiben")
                : Mode == "write" ? Loc.Tr("Auf Diskette schreiben")
                : Mode == "erase" ? EraseSeriesCheck.IsChecked == true
                    ? (fs ? Loc.Tr("Serie formatieren") : Loc.Tr("Serie löschen"))
                    : fs ? Loc.Tr("Diskette formatieren") : Loc.Tr("Diskette löschen")
                : ipf ? Loc.Tr("Diskette bitgenau lesen")
                : Loc.Tr("Diskette lesen");
            // Only read mode gets the primary style. Write and erase both use the danger style.
            ActionBtn.Style = (Style)FindResource(Mode == "read" ? "Primary" : "DangerBtn");

            // The first matching case wins. A tspec error overrides everything. The last two
            // branches cover write mode without an existing file (asking for an image) and any
            // other combination no reader or writer can handle.
            CmdPreview.Text = TspecError != null ? Loc.Tr("Expert-Angabe nicht verständlich: ") + TspecError
            : Mode == "erase" && UseNativeErase
                ? Loc.Tr("RetroFluxer · eigener Treiber: ") +
                  (FormatRadio.IsChecked == true
                      ? Loc.TrF($"Diskette löschen, dann leeres Dateisystem schreiben ({Loc.TrText(Profiles.TextOf(EffectiveFormat))})")
                        + " · " + (FormatVerifyCheck.IsChecked == true ? Loc.Tr("jede Spur geprüft") : Loc.Tr("ohne Prüfung"))
                        + (BootTag == "std" ? Loc.Tr(" · startfähiger Bootblock")
                            : BootTag == "rf" ? Loc.Tr(" · RetroFluxer-Bootblock")
                            : BootTag == "file" ? Loc.TrF($" · Bootblock aus {Path.GetFileName(BootFileBox.Text.Trim())}")
                            : "")
                      : Loc.TrF($"Diskette löschen · {NativeEraseTspec(BothSidesCheck.IsChecked == true ? 2 : 1)}")
                        + (Expert && HfreqCheck.IsChecked == true ? Loc.Tr(" · Hochfrequenz + Gleichfeld") : Loc.Tr(" · Gleichfeld")))
            : UseNativeD71Read
                ? Loc.TrF($"{BruteFluxReader.Title} · D71 lesen: Vorderseite Spuren 1–35, Rückseite 36–70 (Kopf 1) → {Path.GetFileName(ReadTarget())}")
            : NativeD71Write
                ? Loc.TrF($"{BruteFluxReader.Title} · D71 schreiben: beide Seiten im Standardformat der 1571") + " · " + (VerifyCheck.IsChecked == true ? Loc.Tr("jede Spur geprüft") : Loc.Tr("ohne Prüfung")) + " ← " + Path.GetFileName(WriteFileBox.Text.Trim())
            : ipf
                ? FluxPreview(EffRead(ReadProt), false)
            : UseStxRead
                ? StxPreview()
            : UseAtxRead
                ? Loc.TrF($"RetroFluxer · eigener ATX-Leser: {Loc.TrText(Profiles.TextOf(_format))} · je Spur 3 Umdrehungen – Sektorlage, Status, doppelte Sektoren und Weak Bits → {Path.GetFileName(ReadTarget())}")
            : UseNativeHfeRead
                ? Loc.TrF($"RetroFluxer · eigener HFE-Leser: {Loc.TrText(Profiles.TextOf(_format))} · je Spur eine Umdrehung als Bitzellen → {Path.GetFileName(ReadTarget())}")
            : UseNativeRead
                ? NativePreview(NativeMfm)
            : UseDefRead
                ? DefPreview(DefReadFormat, false)
            : UseNativeScpRead
                ? Loc.TrF($"RetroFluxer · eigener SCP-Leser: {ReadScpRevs} Umdrehungen je Spur") + (ReadScpTspec.Length > 0 ? " · " + ReadScpTspec : "")
                    + " → " + Path.GetFileName(ReadIpf ? IpfScpPath(ReadTarget()) : ReadTarget())
                    + (ReadIpf ? $"\ndisk-analyse -f {ToolRunner.Quote(IpfFormatEff)} {ToolRunner.Quote(Path.GetFileName(IpfScpPath(ReadTarget())))} {ToolRunner.Quote(Path.GetFileName(ReadTarget()))}" : "")
            : UseFluxWrite
                ? FluxPreview(EffWrite(WriteProt), true)
            : UseNativeWrite
                ? NativeWritePreview(NativeWriteFormat)
            : UseContainerWrite
                ? Loc.TrF($"RetroFluxer · eigener Treiber: {Path.GetExtension(WriteFileBox.Text.Trim()).TrimStart('.').ToUpperInvariant()} – Spuren und Sektoren wie im Abbild")
                + "\n" + (VerifyCheck.IsChecked == true ? Loc.Tr("jede Spur geprüft") : Loc.Tr("ohne Prüfung")) + " ← " + Path.GetFileName(WriteFileBox.Text.Trim())
            : UseDefWrite
                ? DefPreview(DefWriteFormat, true)
            : UseNativeTrackWrite
                ? NativeTrackPreview()
            : Mode != "write" || File.Exists(WriteFileBox.Text.Trim())
                ? Loc.TrF($"Nicht möglich: {Loc.TrText(Profiles.TextOf(EffectiveFormat))} mit {(Mode == "write" ? Path.GetExtension(WriteFileBox.Text.Trim()) : CurrentImageType).TrimStart('.').ToUpperInvariant()} – bitte einen anderen Abbildtyp wählen.")
                : Loc.TrF($"RetroFluxer · eigener Treiber: {Loc.TrText(Profiles.TextOf(EffectiveFormat))} – bitte ein Abbild wählen");
            // The expert summary is appended on a new line only when the tspec was understood.
            if (TspecError == null)
            {
                string? summary = ExpertSummary();
                if (!string.IsNullOrEmpty(summary))
                    CmdPreview.Text += "\n" + summary;
            }
            // Ejecting needs an idle window and a non-empty write path.
            EjectBtn.IsEnabled = !_busy && WriteFileBox.Text.Trim().Length > 0;

            // A stored map preview counts only in write mode and only for the file currently named
            // in the write box.
            bool preview = _mapPreview is not null && Mode == "write" && _mapPreviewFile == WriteFileBox.Text.Trim();
            // While busy the map is left alone, so a running operation's map is not reset.
            if (!_busy && preview)
            {
                MapSubtitle.Text = Loc.TrText(_mapPreview!.Subtitle);
            }
            else if (!_busy)
            {
                // This branch also drops any stale preview. The map is reset only if a preview was
                // shown or the cylinders, heads or one-based track numbering changed, so an
                // unchanged map keeps its contents across updates.
                var (cyl, heads) = MapGeometry();
                bool wasPreview = _mapPreview is not null;
                _mapPreview = null;
                _mapPreviewFile = null;
                if (wasPreview || Map.FormatCylinders != cyl || Map.Heads != heads
                    || Map.OneBased != IsCbmGcr(EffectiveFormat))
                {
                    // One-based numbering is set before Reset, so the reset map already uses the
                    // new track count.
                    Map.OneBased = IsCbmGcr(EffectiveFormat);
                    Map.Reset(cyl, heads);
                    MapSummary.Text = "";
                }
                MapSubtitle.Text = Loc.TrText(Profiles.TextOf(EffectiveFormat)) + (Map.OneBased ? Loc.Tr(" · Spuren ab 1 gezählt") : "");
            }
        }
        finally { _updating = false; }

        // Local helper that maps a condition to Visible or Collapsed, used for the expert and
        // range controls above.
        static Visibility Vis(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
    }
}
