/*
 * Builds and tracks the source and target drive choices for disk-to-disk copying, and turns them
 * into labels, hints and format warnings. There are two modes. With several physical devices, the
 * selection lives in the parsed tuples _selectedCopySource and _selectedCopyTarget. Otherwise it
 * lives in the tag strings _copySourceTag and _copyTargetTag, which CopyTargetFull parses on every
 * read. FillCopyTargets rebuilds both combo boxes from that state while _fillingTargets is set, so
 * the SelectionChanged handlers ignore the rebuild. A null CopyTargetFull means copying within one
 * drive by swapping disks.
 */
using Microsoft.Win32;
using RetroFluxer.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RetroFluxer
{
    public partial class MainWindow
    {
        // Zielwahl im Kopieren-Programmteil: "" = dasselbe Laufwerk. "VIRTUAL|A|<Bauform>" = das virtuelle
        // Testlaufwerk, "|Laufwerk|Bauform" = ein eingestelltes Laufwerk, "Port|Laufwerk|Bauform" = ein Laufwerk
        // am anderen Gerät.
        private (string Port, string Drive, string Type) CopySource =>
            MultiplePhysicalDevices && _selectedCopySource is { } sel ? sel : (FluxPort, CurrentDrive, DriveType);
        /// <summary>
        /// A null result means "same drive, swap disks". The port is blanked when it matches the
        /// source or FluxPort, so "" always means the local device. Example: source (COM3, A, 35)
        /// and a selected target (COM3, B, 35) give ("", B, 35).
        /// </summary>
        private (string Port, string Drive, string Type)? CopyTargetFull
        {
            get
            {
                if (MultiplePhysicalDevices)
                {
                    // While _usingCopyTarget is set, the copy is treated as single-drive, even if
                    // a target is selected.
                    if (_usingCopyTarget || _selectedCopyTarget is not { } st) return null;
                    return (SamePort(st.Port, CopySource.Port) ? "" : st.Port, st.Drive, st.Type);
                }
                var t = ParseDrive(_copyTargetTag);
                if (t is { } pt && SamePort(pt.Port, FluxPort)) t = ("", pt.Drive, pt.Type);
                // A virtual target is dropped when the virtual drive is off, or when the source is
                // already virtual.
                if (t?.Port == "VIRTUAL" && (!VirtualOn || CopySourceVirtual)) t = null;
                // With a virtual source, the physical current drive is the fallback target, so
                // this branch never yields null.
                if (CopySourceVirtual) return t ?? ("", CurrentDrive, DriveType);
                // Picking the current local drive as target is the same as the swap-disks case.
                if (t is not { } ct || ct.Port == "" && ct.Drive == CurrentDrive) return null;
                return ct;
            }
        }
        internal (string Drive, string DriveType)? CopyTargetDrive =>
            CopyTargetFull is { } t ? (t.Drive, t.Type) : null;
        internal string CopyTargetPort => CopyTargetFull?.Port ?? "";
        private bool CopyTargetVirtual => CopyTargetPort == "VIRTUAL";
        internal bool CopyVirtual => CopySourceVirtual || CopyTargetVirtual;
        private string DriveLabel(string port, string drive) => port == "VIRTUAL" ? Loc.Tr("virtuelles Testlaufwerk")
            : DevPrefix(port) + Loc.TrF($"Laufwerk {drive}");
        private string SourceLabel => CopySourceVirtual ? Loc.Tr("virtuelles Testlaufwerk")
            : DriveLabel(CopySource.Port, CopySource.Drive);
        /// <summary>
        /// In multi-device mode the selected target's original port is used here, because
        /// CopyTargetFull has blanked it. Without a target, the source drive is named, since source
        /// and target are the same drive.
        /// </summary>
        private string TargetLabel => MultiplePhysicalDevices && _selectedCopyTarget is { } st
            ? DriveLabel(st.Port, st.Drive)
            : CopyTargetFull is (var p, var d, _) ? DriveLabel(p, d) : DriveLabel("", CopySource.Drive);
        internal string WizSourceLabel => MultiDevice
            ? CopySource.Drive + " (" + DevPrefix(CopySource.Port).TrimEnd(' ', '·') + ")"
            : CurrentDrive;
        /// <summary>
        /// When there is no separate target, the wizard shows the source label, because the copy
        /// uses the source drive for both steps.
        /// </summary>
        internal string WizTargetDrive => CopyTargetFull is (var p, var d, _)
            ? MultiDevice ? d + " (" + DevPrefix(MultiplePhysicalDevices ? _selectedCopyTarget.Value.Port : p)
                .TrimEnd(' ', '·') + ")" : d
            : WizSourceLabel;
        private void FillCopyTargets()
        {
            // The box can be null before the window's controls exist.
            if (CopyTargetBox == null) return;
            // Skips rebuilding while a copy is using an override drive or a target drive, so the
            // lists and selections stay fixed during the operation.
            if (_copyDriveOverride != null || _usingCopyTarget) return;
            _fillingTargets = true;
            try
            {
                if (MultiplePhysicalDevices) { FillPhysicalCopyDrives(); UpdateCopyHint(); }
                else
                {
                    CopySourcePanel.Visibility = MultiDevice && VirtualOn ? Visibility.Visible : Visibility.Collapsed;
                    CopySourceBox.Items.Clear();
                    CopySourceBox.Items.Add(new ComboBoxItem { Content = DriveLabel("", CurrentDrive) + Loc.Tr(" (eingestellt)"), Tag = "" });
                    if (VirtualOn) CopySourceBox.Items.Add(new ComboBoxItem { Content = Loc.Tr("virtuelles Testlaufwerk"),
                                                                          Tag = $"VIRTUAL|A|{DriveType}" });
                    // Without the virtual drive, a stored virtual source tag would match nothing,
                    // so it is reset to the configured drive.
                    if (!VirtualOn) _copySourceTag = "";
                    CopySourceBox.SelectedItem = CopySourceBox.Items.OfType<ComboBoxItem>().FirstOrDefault(
                                                     i => (string)i.Tag == _copySourceTag)
                                                 ?? CopySourceBox.Items.OfType<ComboBoxItem>().First();
                    // Collects drives from every system's settings, the saved D81 setting and the
                    // current setting. Later steps dedupe by drive letter, so the first entry
                    // added wins its type.
                    var configured = new List<(string Drive, string DriveType)>();
                    foreach (var s in _s.Systems.Values) AddConfigured(s.Drive, s.DriveType);
                    if (_d81Saved is { } ds) AddConfigured(ds.Drive, ds.DriveType);
                    AddConfigured(CurrentDrive, DriveType);
                    CopyTargetBox.Items.Clear();
                    bool virtualSource = CopySourceVirtual;
                    // With a virtual source, the "" entry means the physical current drive rather
                    // than the same drive, in line with CopyTargetFull.
                    CopyTargetBox.Items.Add(new ComboBoxItem { Content = virtualSource
                        ? DriveLabel("", CurrentDrive) + Loc.Tr(" (eingestellt)")
                        : Loc.Tr("dasselbe Laufwerk (Diskette wechseln)"), Tag = "" });
                    // Local targets exclude the current drive and keep one entry per drive letter.
                    // Tag "|B|525_80" is parsed with an empty port.
                    foreach (var (drive, dt) in configured.Where(x => x.Drive != CurrentDrive)
                                                         .GroupBy(x => x.Drive).Select(g => g.First())
                                                         .OrderBy(x => x.Drive))
                        CopyTargetBox.Items.Add(new ComboBoxItem { Content = DriveLabel("", drive) + " · " + DriveTypeText(dt),
                                                                  Tag = $"|{drive}|{dt}" });
                    // Every other real device gets each configured drive and type pair, including
                    // the current drive letter, since that is a different physical drive there.
                    foreach (var fd in _devices.Where(x => x.Port != "VIRTUAL" && !SamePort(x.Port, FluxPort)))
                        foreach (var (drive, dt) in configured.OrderBy(x => x.Drive).ThenBy(x => x.DriveType))
                            CopyTargetBox.Items.Add(new ComboBoxItem
                            {
                                Content = fd.Label + " · " + Loc.TrF($"Laufwerk {drive}") + " · " + DriveTypeText(dt),
                                Tag = $"{fd.Port}|{drive}|{dt}"
                            });
                    if (VirtualOn && !virtualSource)
                        CopyTargetBox.Items.Add(new ComboBoxItem { Content = Loc.Tr("virtuelles Testlaufwerk") + " · " + Path.GetFileName(_s.VirtualDrivePath), Tag = $"VIRTUAL|A|{DriveType}" });
                    // A two-part tag such as "B|525_80" gets a leading "|", so it can match the
                    // three-part local item tags.
                    var norm = _copyTargetTag.Split('|').Length == 2 ? "|" + _copyTargetTag : _copyTargetTag;
                    // A tag naming FluxPort explicitly is rewritten to the portless form, so it
                    // selects the local item.
                    if (ParseDrive(norm) is { } nt && SamePort(nt.Port, FluxPort))
                        norm = "|" + nt.Drive + "|" + nt.Type;
                    CopyTargetBox.SelectedItem = CopyTargetBox.Items.OfType<ComboBoxItem>().FirstOrDefault(
                                                      i => (string)i.Tag == norm)
                                                 ?? CopyTargetBox.Items.OfType<ComboBoxItem>().First();
                    UpdateCopyHint();
                    // Drives starting with "G" are only accepted if probing found them, preferring
                    // the probe on FluxPort. The && binds tighter than ||, so the drop happens
                    // when nothing was probed, or when the probed type differs and no entry for
                    // that drive exists yet.
                    bool AddConfigured(string d, string dtt)
                    {
                        if (d.StartsWith("G"))
                        {
                            var pd = _probedDrives?.FirstOrDefault(x => x.Port == FluxPort && x.Drive == d)
                                  ?? _probedDrives?.FirstOrDefault(x => x.Drive == d);
                            if (pd == null || pd.Type != dtt && !configured.Any(x => x.Drive == d))
                                return false;
                        }
                        configured.Add((d, dtt));
                        return true;
                    }
                }
            }
            finally { _fillingTargets = false; }
        }
        private void UpdateCopyHint()
        {
            // TwoDevices only adds its sentence when a separate target exists.
            CopyHint.Text = CopyTargetFull != null
                ? Loc.TrF($"Spur für Spur: {SourceLabel} lesen, {TargetLabel} löschen und schreiben – ohne Wechsel.")
                  + (TwoDevices ? Loc.Tr(" Zwei Geräte: lesen und schreiben gleichzeitig.") : "")
                : Loc.Tr("Quelle lesen, Ziel einlegen, schreiben – im selben Laufwerk.");
        }
        private void FillPhysicalCopyDrives()
        {
            // Drives are normalized first, so the Key comparisons below and FindDriveItem use the
            // same form.
            var probedDrives = _probedDrives.Select(ProbedDriveProbeHelpers.NormalizeForDevice).ToList();
            CopySourcePanel.Visibility = Visibility.Visible;
            CopySourceBox.Items.Clear();
            var current = new ProbedDrive(FluxPort, CurrentDrive, DriveType);
            var currentItem = ProbedDriveProbeHelpers.BuildDriveItem(current, DriveType, Loc.Tr(" (eingestellt)"), DriveTypeText);
            CopySourceBox.Items.Add(currentItem);
            // The current drive appears once, as the first item marked as configured. The other
            // probed drives follow.
            foreach (var pd in probedDrives.Where(x => x.Key != current.Key))
                CopySourceBox.Items.Add(ProbedDriveProbeHelpers.BuildDriveItem(pd, DriveType, "", DriveTypeText));
            if (VirtualOn)
                CopySourceBox.Items.Add(new ComboBoxItem { Content = Loc.Tr("virtuelles Testlaufwerk"),
                    Tag = DriveTag("VIRTUAL", "A", DriveType) });
            var sourceItem = ProbedDriveProbeHelpers.FindDriveItem(CopySourceBox, _copySourceTag) ?? currentItem;
            CopySourceBox.SelectedItem = sourceItem;
            // _selectedCopySource must be set before reading CopySource, which depends on it in
            // this mode.
            _selectedCopySource = ParseDrive((string)sourceItem.Tag);
            var source = CopySource;
            CopyTargetBox.Items.Clear();
            var sameItem = new ComboBoxItem { Content = Loc.Tr("dasselbe Laufwerk (Diskette wechseln)"),
                Tag = SameDriveTag };
            // Swapping disks is impossible with a virtual source, so the same-drive entry is left
            // out.
            if (!CopySourceVirtual) CopyTargetBox.Items.Add(sameItem);
            // The source drive itself is never offered as a target.
            foreach (var pd in probedDrives.Where(x => x.Key != (source.Port, source.Drive)))
                CopyTargetBox.Items.Add(ProbedDriveProbeHelpers.BuildDriveItem(pd, source.Type, "", DriveTypeText));
            if (VirtualOn && !CopySourceVirtual)
                CopyTargetBox.Items.Add(new ComboBoxItem { Content = Loc.Tr("virtuelles Testlaufwerk") + " · " + Path.GetFileName(_s.VirtualDrivePath),
                    Tag = DriveTag("VIRTUAL", "A", source.Type) });
            var targetDrive = DefaultCopyDrive(probedDrives, source.Port, source.Type);
            // Target selection falls through four steps: the stored same-drive tag, the stored
            // drive tag, the default drive from DefaultCopyDrive (its type falling back to the
            // source type), then the first item. CopySource_Changed clears the stored tag, so
            // after a source change the default decides.
            ComboBoxItem targetItem = _copyTargetTag == SameDriveTag && !CopySourceVirtual ? sameItem
                : ProbedDriveProbeHelpers.FindDriveItem(CopyTargetBox, _copyTargetTag);
            if (targetItem == null && targetDrive != null)
                targetItem = ProbedDriveProbeHelpers.FindDriveItem(CopyTargetBox,
                    DriveTag(targetDrive.Port, targetDrive.Drive, targetDrive.Type ?? source.Type));
            targetItem ??= CopyTargetBox.Items.OfType<ComboBoxItem>().FirstOrDefault();
            CopyTargetBox.SelectedItem = targetItem;
            // Stays null only when the target box is empty.
            _selectedCopyTarget = targetItem != null ? ParseDrive((string)targetItem.Tag) : null;
        }
        /// <summary>
        /// In multi-device mode this pins the source drive in _copyDriveOverride for the duration
        /// of work. That also makes FillCopyTargets do nothing while it runs.
        /// </summary>
        private async Task<T> OnCopySourceAsync<T>(Func<Task<T>> work)
        {
            // Nested calls see the override already set and just run work, so only the outermost
            // call clears it.
            if (!MultiplePhysicalDevices || CopySourceVirtual || _copyDriveOverride != null) return await work();
            _copyDriveOverride = CopySource;
            try { return await work(); }
            finally { _copyDriveOverride = null; UpdateAll(); }
        }
        private bool TwoDevices
        {
            get
            {
                if (CopyTargetFull is not { } t) return false;
                // True for a target on another port, including the virtual one. It is also true
                // for a physical target with a virtual source, where the port stays "".
                return t.Port != "" || CopySourceVirtual;
            }
        }
        private void CopyTarget_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_fillingTargets || CopyTargetBox.SelectedItem is not ComboBoxItem sel) return;
            // The target tag is stored as is; FillCopyTargets normalizes it on the next rebuild.
            _copyTargetTag = sel.Tag as string ?? "";
            UpdateAll();
        }
        private void CopySource_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_fillingTargets || CopySourceBox.SelectedItem is not ComboBoxItem sel) return;
            _copySourceTag = sel.Tag as string ?? "";
            if (MultiplePhysicalDevices) _copyTargetTag = "";   // Ziel folgt aus der Quelle neu
            UpdateAll();
        }
        // Virtuelles Testlaufwerk fürs Kopieren (eine SCP-Datei wählen oder neu anlegen)
        private void VirtualDrive_Click(object sender, RoutedEventArgs e)
        {
            // Resets the menu check mark to the current state, because the click has already
            // toggled it.
            if (_busy) { VirtualDriveMenu.IsChecked = VirtualOn; return; }   // nicht während eines laufenden Vorgangs umschalten
            if (VirtualOn)
            {
                // An empty path stands for "off" and is checked by the length test above.
                _s.VirtualDrivePath = "";
                Log(Loc.Tr("Virtuelles Testlaufwerk ausgeschaltet."));
            }
            else
            {
                var sfd = new SaveFileDialog
                {
                    Title = Loc.Tr("Virtuelles Testlaufwerk – SCP-Datei wählen oder neu anlegen"),
                    Filter = Loc.Tr("Flux-Abbild (SCP)") + "|*.scp", DefaultExt = ".scp",
                    OverwritePrompt = false, FileName = "Testlaufwerk.scp",
                    InitialDirectory = Directory.Exists(FolderBox.Text.Trim()) ? FolderBox.Text.Trim()
                        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                };
                if (sfd.ShowDialog(this) == true)
                {
                    _s.VirtualDrivePath = sfd.FileName;
                    Log(Loc.TrF($"Virtuelles Testlaufwerk: {sfd.FileName} – ")
                        + (File.Exists(sfd.FileName) ? Loc.Tr("Spuren der Datei werden gelesen; Geschriebenes ersetzt sie.")
                                                          : Loc.Tr("noch leer; die Datei entsteht beim ersten Schreiben.")));
                }
            }
            // Runs even if the dialog was cancelled, in which case the path is unchanged and only
            // a refresh happens.
            _s.Save();
            UpdateDevices();
            UpdateAll();
        }
        // Warnung, falls das Format nicht ins Ziel passt.
        private (string Text, bool Sec)? CopyTargetProblem(string fmt, DiskDef? def, (string Drive, string DriveType) t)
        {
            if (CopyVirtual) return null;   // ein virtuelles Laufwerk hat keine Spurzahl
            string drive = TargetLabel;
            // Cylinder count comes from the disk definition, then the MFM table, then 80.
            int cyls = def?.Cyls ?? MfmDisk.Get(fmt)?.Cyls ?? 80;
            // HD means the name contains "_hd", the name is one of the listed IBM formats, or the
            // data rate is at least 500 kbps. Unknown formats count as 250 kbps, so not HD.
            bool hd = fmt.Contains("_hd") || fmt is "ibm.1200" or "ibm.1440" or "ibm.1680" or "ibm.2880" or "ibm.dmf"
                      || (MfmDisk.Get(fmt)?.RateKbps ?? 250) >= 500;
            // Up to 42 cylinders still fit a 40-track drive. An 80-cylinder format into "525_40"
            // gives "80 tracks" plus true.
            if (cyls > 42 && t.DriveType == "525_40")
                return (Loc.TrF($"Dieses Format hat {cyls} Spuren – {drive} ist ein 40-Spur-Laufwerk."), true);
            if (hd && t.DriveType == "525_40")
                return (Loc.TrF($"Dieses Format braucht ein HD-Laufwerk – {drive} ist ein 40-Spur-Laufwerk (nur DD)."), true);

            string src = CopySource.Type;
            // Only 3.5" against any non-3.5" type counts as a different form factor, so 525_40 and
            // 525_80 match here.
            bool s35 = src == "35", d35 = t.DriveType == "35";
            if (s35 != d35)
            {   // andere Bauform
                if (IsAmigaDd(fmt))
                    return (Loc.Tr("Amiga DD von 3,5 auf 5,25 Zoll (oder umgekehrt): gleiches Format, nur andere Diskette – am Amiga liest sie ein Laufwerk derselben Bauart (z. B. A1020)."), false);
                return (Loc.TrF($"Quelle und Ziel haben verschiedene Bauform ({DriveTypeText(src)} → {DriveTypeText(t.DriveType)}). Die Kopie liest nur ein Laufwerk derselben Bauart wie das Ziel."), false);
            }
            // A 40-track source written in an 80-track drive only gets a note, not a blocking
            // warning.
            if (cyls <= 42 && src == "525_40" && t.DriveType == "525_80")
                return (Loc.Tr("40-Spur-Diskette im 80-Spur-Laufwerk: Der schmalere Kopf schreibt schmalere Spuren. Für eine Kopie, die ein 40-Spur-Laufwerk sicher liest, eine neue oder gründlich gelöschte Zieldiskette nehmen."), false);
            return null;
        }
    }
}
