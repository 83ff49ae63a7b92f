/*
 * Sets up copying a disk between two drives. Physical drives are probed for presence and type, the
 * source and target lists are built, and the chosen entries are turned into port, drive and type.
 * Entries are remembered as "port|drive|type" tag strings, where an empty port stands for the own
 * device and a null target means copying in one drive by swapping disks. UpdateDevices refreshes
 * the device list and calls FillCopyTargets. That method builds the simple lists from the
 * settings, or, when MultiplePhysicalDevices is set, lets FillPhysicalCopyDrives build them from
 * _probedDrives and store the selections directly. OnCopySourceAsync pins the source while work
 * runs, so the lists are not rebuilt in the meantime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

// Kopieren mit zwei Laufwerken: Quelle lesen, Ziel einlegen, schreiben.
public partial class MainWindow
{
    // liest eine Spur vom Laufwerk; 0,162–0,172 s pro Umdrehung (360 U/min) ergibt den Typ "525_80"
    internal static ProbedDrive? ProbeCopyDrive(IFluxDevice device, string port, string drive)
    {
        // The outer try covers selecting and seeking: if either throws one of the three listed
        // exceptions, the drive counts as absent and null is returned, while the finally releases
        // the device on every path.
        try
        {
            device.SelectDrive(drive);
            device.SeekTo(0, 0);
            string? type = null;
            try
            {
                // A failed read is caught just below, so a drive without a readable disk still
                // yields a ProbedDrive, only with a null type.
                FluxTrack track = device.ReadTrack(1);
                // Timing needs at least two index pulses; with fewer, no revolution can be
                // measured and the type stays null.
                if (track.Index.Count > 1)
                {
                    double rev = track.RevolutionSeconds;
                    // A 300 rpm drive gives 60/300 = 0.2 s, falls outside the window, and is
                    // reported with an unknown type.
                    if (rev >= 0.162 && rev <= 0.172)
                        type = "525_80";
                }
            }
            catch (Exception ex) when (ex is GreaseweazleException or IOException or TimeoutException)
            {
                // keine lesbare Diskette: Laufwerk vorhanden, Typ unbekannt
            }
            return new ProbedDrive(port, drive, type);
        }
        catch (Exception ex) when (ex is GreaseweazleException or IOException or TimeoutException)
        {
            return null;
        }
        finally
        {
            device.Release();
        }
    }

    // Ziel an einem anderen Gerät: gleicher Typ wie die Quelle, sonst eines mit unbekanntem Typ
    internal static ProbedDrive? DefaultCopyDrive(IEnumerable<ProbedDrive> drives, string sourcePort, string sourceType)
    {
        // Drives on the source's port are dropped, compared without case, so "com3" and "COM3"
        // count as one device.
        List<ProbedDrive> others = drives.Where(d => !SamePort(d.Port, sourcePort)).ToList();
        // An exact type match wins, an unknown-type drive is the fallback, and null is returned if
        // neither exists; e.g. with others typed null and "525_80", source "525_80" picks the
        // second.
        return others.FirstOrDefault(d => d.Type == sourceType)
               ?? others.FirstOrDefault(d => d.Type == null);
    }

    private bool VirtualOn => _s.VirtualDrivePath.Length > 0;

    /// <summary>
    /// The count includes the virtual entry from UpdateDevices, so one physical device plus the
    /// test drive already counts.
    /// </summary>
    private bool MultiDevice => _devices.Count >= 2;

    private static bool SamePort(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private void UpdateDevices()
    {
        // Labels follow list position; 'with' copies each record, leaving _gwFound unchanged.
        List<FluxDeviceInfo> devices = _gwFound.Select((g, i) => g with { Label = $"GW {i + 1}" }).ToList();
        if (VirtualOn)
            devices.Add(new FluxDeviceInfo("VIRTUAL", Loc.Tr("virtuell"),
                Loc.TrF($"Testlaufwerk · {Path.GetFileName(_s.VirtualDrivePath)}")));
        _devices = devices;
        if (DevicesText is not null)
        {
            DevicesText.Text = string.Join("\n", _devices.Select(d => d.Label + " · " + d.Info));
            DevicesText.Visibility = MultiDevice ? Visibility.Visible : Visibility.Collapsed;
        }
        if (VirtualDriveMenu is not null)
        {
            // The menu also shows whenever a test drive is set, so it can still be switched off
            // outside dev mode.
            VirtualDriveMenu.Visibility = App.Dev || VirtualOn ? Visibility.Visible : Visibility.Collapsed;
            VirtualDriveMenu.IsChecked = VirtualOn;
        }
        FillCopyTargets();
    }

    private string DevPrefix(string port)
    {
        if (!MultiDevice) return "";
        // An empty port means the own device, so it is resolved to FluxPort before the lookup.
        if (port == "") port = FluxPort;
        // Unknown ports fall back to the raw port name; e.g. "" with the own device labelled "GW
        // 1" gives "GW 1 · ".
        return (_devices.FirstOrDefault(x => SamePort(x.Port, port))?.Label ?? port) + " · ";
    }

    // "Port|Laufwerk|Typ"; Port leer = das eigene Gerät
    private static (string Port, string Drive, string Type)? ParseDrive(string tag)
    {
        // Examples: "B|525_80" gives ("", "B", "525_80"), "COM3|B|x" gives ("COM3", "B", "x"), and
        // "" or "|x" give null, which callers read as no drive chosen.
        string[] p = tag.Split('|');
        if (p.Length == 2 && p[0].Length > 0)
            return ("", p[0], p[1]);                       // ohne Port: eigenes Gerät
        if (p.Length == 3 && p[1].Length > 0)
            return (p[0], p[1], p[2]);
        return null;
    }

    internal bool CopySourceVirtual
    {
        get
        {
            if (!VirtualOn) return false;
            // With several physical devices the source is the stored selection; otherwise it is
            // parsed from the simple list's tag.
            var source = MultiplePhysicalDevices ? _selectedCopySource : ParseDrive(_copySourceTag);
            return source is { } s && s.Port == "VIRTUAL";
        }
    }

    /// <summary>
    /// A virtual source is tracked by CopySourceVirtual, so in the simple mode this still returns
    /// the set drive.
    /// </summary>
    private (string Port, string Drive, string Type) CopySource
        => MultiplePhysicalDevices && _selectedCopySource is { } s ? s : (FluxPort, CurrentDrive, DriveType);

    private (string Port, string Drive, string Type)? CopyTargetFull
    {
        get
        {
            if (MultiplePhysicalDevices)
            {
                if (_usingCopyTarget || _selectedCopyTarget is not { } sel) return null;
                // A target on the source's device gets an empty port, which TwoDevices reads as
                // the same device.
                return (SamePort(sel.Port, CopySource.Port) ? "" : sel.Port, sel.Drive, sel.Type);
            }
            var target = ParseDrive(_copyTargetTag);
            // Tags naming the own port explicitly are normalised to the empty port.
            if (target is { } p && SamePort(p.Port, FluxPort))
                target = ("", p.Drive, p.Type);
            if (target is { } v && v.Port == "VIRTUAL" && (!VirtualOn || CopySourceVirtual))
                target = null;
            // Reading from the test drive always writes to a real drive: without a chosen target,
            // that is the set drive.
            if (CopySourceVirtual)
                return target ?? ("", CurrentDrive, DriveType);
            // e.g. tag "|B|525_80" with current drive "A" is returned, while "|A|525_80" gives
            // null (same drive, swap disks).
            if (target is { } c && (c.Port != "" || c.Drive != CurrentDrive))
                return c;
            return null;
        }
    }

    internal (string Drive, string Type)? CopyTargetDrive
        => CopyTargetFull is { } t ? (t.Drive, t.Type) : null;

    internal string CopyTargetPort => CopyTargetFull?.Port ?? "";

    private bool CopyTargetVirtual => CopyTargetPort == "VIRTUAL";

    internal bool CopyVirtual => CopySourceVirtual || CopyTargetVirtual;

    private string DriveLabel(string port, string drive)
        => port == "VIRTUAL"
            ? Loc.Tr("virtuelles Testlaufwerk")
            : DevPrefix(port) + Loc.TrF($"Laufwerk {drive}");

    private string SourceLabel
        => CopySourceVirtual ? Loc.Tr("virtuelles Testlaufwerk") : DriveLabel(CopySource.Port, CopySource.Drive);

    private string TargetLabel
    {
        get
        {
            // The selection is used directly because CopyTargetFull blanks a port equal to the
            // source's, and DriveLabel would then map "" to FluxPort instead.
            if (MultiplePhysicalDevices && _selectedCopyTarget is { } sel)
                return DriveLabel(sel.Port, sel.Drive);
            return CopyTargetFull is { } t ? DriveLabel(t.Port, t.Drive) : DriveLabel("", CopySource.Drive);
        }
    }

    /// <summary>
    /// e.g. drive "A" on "GW 1" becomes "A (GW 1)"; the trim removes the " · " that DevPrefix
    /// appends.
    /// </summary>
    internal string WizDrive
        => !MultiDevice
            ? CurrentDrive
            : CopySource.Drive + " (" + DevPrefix(CopySource.Port).TrimEnd(' ', '·') + ")";

    internal string WizTargetDrive
    {
        get
        {
            if (CopyTargetFull is not { } t) return WizDrive;
            if (!MultiDevice) return t.Drive;
            // In the physical mode CopyTargetFull is non-null only with a selection, so Value
            // holds it and keeps the real port that CopyTargetFull may have blanked.
            return t.Drive + " ("
                   + DevPrefix(MultiplePhysicalDevices ? _selectedCopyTarget.Value.Port : t.Port).TrimEnd(' ', '·')
                   + ")";
        }
    }

    // Quelle und Ziel: eigenes Laufwerk, eingerichtete Laufwerke, weitere Geräte und das Testlaufwerk
    private void FillCopyTargets()
    {
        // Nothing is rebuilt before the box exists, while OnCopySourceAsync pins the source, or
        // while a copy uses the target.
        if (CopyTargetBox is null || _copyDriveOverride is not null || _usingCopyTarget) return;
        // The flag makes CopyTarget_Changed ignore changes caused by clearing and refilling, so
        // the stored tag survives; the finally resets it on the early return too.
        _fillingTargets = true;
        try
        {
            if (MultiplePhysicalDevices)
            {
                FillPhysicalCopyDrives();
                UpdateCopyHint();
                return;
            }
            CopySourcePanel.Visibility = MultiDevice && VirtualOn ? Visibility.Visible : Visibility.Collapsed;
            CopySourceBox.Items.Clear();
            CopySourceBox.Items.Add(new ComboBoxItem
            {
                Content = DriveLabel("", CurrentDrive) + Loc.Tr(" (eingestellt)"),
                Tag     = "",
            });
            if (VirtualOn)
                CopySourceBox.Items.Add(new ComboBoxItem
                {
                    Content = Loc.Tr("virtuelles Testlaufwerk"),
                    Tag     = "VIRTUAL|A|" + DriveType,
                });
            // A stale virtual source tag is dropped once the test drive is off.
            if (!VirtualOn) _copySourceTag = "";
            CopySourceBox.SelectedItem = CopySourceBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == _copySourceTag)
                                         ?? CopySourceBox.Items.Cast<ComboBoxItem>().First();

            // Each drive/type pair is kept once; step b offers these pairs on every other device.
            var configured = new List<(string Drive, string Type)>();   // was die eigenen Einrichtungen hergeben
            void Add(string drive, string type)
            {
                if (!configured.Contains((drive, type))) configured.Add((drive, type));
            }
            foreach (SystemSettings ss in _s.Systems.Values)
                Add(ss.Drive, ss.DriveType);
            if (_d81Saved is { } saved) Add(saved.Drive, saved.Type);
            Add(CurrentDrive, DriveType);

            CopyTargetBox.Items.Clear();
            // Read after the source list got its selection, so the first target entry matches it.
            bool fromVirtual = CopySourceVirtual;                        // Auslesen vom Testlaufwerk → aufs eingestellte Laufwerk
            // The empty tag parses to null: normally same drive with a disk swap, but with a
            // virtual source CopyTargetFull turns it into the set drive, hence the two labels.
            CopyTargetBox.Items.Add(new ComboBoxItem
            {
                Content = fromVirtual ? DriveLabel("", CurrentDrive) + Loc.Tr(" (eingestellt)") : Loc.Tr("dasselbe Laufwerk (Diskette wechseln)"),
                Tag     = "",
            });
            // a) weitere Laufwerke am eigenen Gerät, aus den anderen Systemen
            var others = _s.Systems.Where(x => x.Key != _system).Select(x => (Drive: x.Value.Drive, Type: x.Value.DriveType));
            (string Drive, string Type) current = _d81Saved is { } kept ? (kept.Drive, kept.Type) : (CurrentDrive, DriveType);
            // One entry per drive letter is kept, the first one UsualDrives yields, excluding the
            // current drive, sorted by letter.
            foreach ((string dr, string ty) in UsualDrives(others.Append(current).Where(x => x.Drive.Length > 0))
                         .Where(x => x.Item1 != CurrentDrive)
                         .GroupBy(x => x.Item1)
                         .Select(g => g.First())
                         .OrderBy(x => x.Item1))
                CopyTargetBox.Items.Add(new ComboBoxItem
                {
                    Content = DriveLabel("", dr) + " · " + DriveTypeText(ty),
                    Tag     = "|" + dr + "|" + ty,
                });
            // b) die eingerichteten Laufwerke an jedem weiteren Gerät
            foreach (FluxDeviceInfo w in _devices.Where(x => x.Port != "VIRTUAL" && !SamePort(x.Port, FluxPort)))
                foreach ((string dr, string ty) in configured.OrderBy(x => x.Drive).ThenBy(x => x.Type))
                    CopyTargetBox.Items.Add(new ComboBoxItem
                    {
                        Content = w.Label + " · " + Loc.TrF($"Laufwerk {dr}") + " · " + DriveTypeText(ty),
                        Tag     = $"{w.Port}|{dr}|{ty}",
                    });
            // c) das Testlaufwerk
            if (VirtualOn && !fromVirtual)
                CopyTargetBox.Items.Add(new ComboBoxItem
                {
                    Content = Loc.Tr("virtuelles Testlaufwerk") + " · " + Path.GetFileName(_s.VirtualDrivePath),
                    Tag     = $"VIRTUAL|A|{DriveType}",
                });

            // auswählen: das zuletzt gewählte Ziel, sonst der erste Eintrag
            string norm = _copyTargetTag.Split('|').Length == 2 ? "|" + _copyTargetTag : _copyTargetTag;
            // e.g. an old "B|525_80" became "|B|525_80" above, and "COM3|B|525_80" with FluxPort
            // "com3" also becomes "|B|525_80", matching step a's tags.
            if (ParseDrive(norm) is { } parsed && SamePort(parsed.Port, FluxPort)) norm = "|" + parsed.Drive + "|" + parsed.Type;   // altes prefix-Format
            bool Match(ComboBoxItem i) => i.Tag as string == norm;
            CopyTargetBox.SelectedItem = CopyTargetBox.Items.Cast<ComboBoxItem>().FirstOrDefault(Match)
                                         ?? CopyTargetBox.Items.Cast<ComboBoxItem>().First();

            UpdateCopyHint();
        }
        finally { _fillingTargets = false; }
    }

    /// <summary>
    /// A separate target gets the track-by-track text; otherwise the read, swap, write flow in one
    /// drive is described.
    /// </summary>
    private void UpdateCopyHint() => CopyHint.Text = CopyTargetFull is not null
        ? Loc.TrF($"Spur für Spur: {SourceLabel} lesen, {TargetLabel} löschen und schreiben – ohne Wechsel.")
          + (TwoDevices ? Loc.Tr(" Zwei Geräte: lesen und schreiben gleichzeitig.") : "")
        : Loc.Tr("Quelle lesen, Ziel einlegen, schreiben – im selben Laufwerk.");

    // ----- zwei physische Geräte: Quelle und Ziel aus den ausprobierten Laufwerken -----
    private void FillPhysicalCopyDrives()
    {
        // Ports differing only in case are rewritten to FluxPort, because the tag lookups below
        // compare strings exactly.
        ProbedDrive ProbedSameIdentity(ProbedDrive d) => SamePort(d.Port, FluxPort) ? d with { Port = FluxPort } : d;
        // A drive whose type the probe couldn't tell is shown and tagged with the supplied
        // fallback type.
        ComboBoxItem DriveItem(ProbedDrive d, string type, string suffix) => new()
        {
            Content = DriveLabel(d.Port, d.Drive) + " · " + DriveTypeText(d.Type ?? type) + suffix,
            Tag     = TwoComponent(d.Port, d.Drive, d.Type ?? type),
        };
        ComboBoxItem? FindByTag(ComboBox box, string tag)
            => box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == tag);

        var probed = _probedDrives.Select(ProbedSameIdentity).ToList();
        CopySourcePanel.Visibility = Visibility.Visible;
        CopySourceBox.Items.Clear();
        // The set drive is always the first source, even if probing didn't find it, and is skipped
        // among the probed ones below.
        ProbedDrive own = new(FluxPort, CurrentDrive, DriveType);  // das gerade eingestellte aufstecken
        ComboBoxItem ownItem = DriveItem(own, DriveType, Loc.Tr(" (eingestellt)"));
        CopySourceBox.Items.Add(ownItem);
        foreach (ProbedDrive dr in probed.Where(d => !(SamePort(d.Port, FluxPort) && d.Drive == CurrentDrive)))
            CopySourceBox.Items.Add(DriveItem(dr, DriveType, ""));
        if (VirtualOn)
            CopySourceBox.Items.Add(new ComboBoxItem { Content = Loc.Tr("virtuelles Testlaufwerk"), Tag = TwoComponent("VIRTUAL", "A", DriveType) });
        // die im letzten Kopieren benutzte Quelle wieder auswählen
        ComboBoxItem v = FindByTag(CopySourceBox, _copySourceTag) ?? ownItem;
        CopySourceBox.SelectedItem = v;
        // Events are suppressed during the fill, so the selection is stored here instead of by a
        // handler.
        _selectedCopySource = ParseDrive((string)v.Tag);
        // CopySource reads _selectedCopySource, so it must be taken after the line above.
        var source = CopySource;   // nach der Auswahl neu lesen
        CopyTargetBox.Items.Clear();
        ComboBoxItem same = new() { Content = Loc.Tr("dasselbe Laufwerk (Diskette wechseln)"), Tag = SameDriveTag };
        if (!CopySourceVirtual) CopyTargetBox.Items.Add(same);
        // The source drive itself is not offered; drives of unknown type take the source's type.
        foreach (ProbedDrive dr in probed.Where(d => !(SamePort(d.Port, source.Port) && d.Drive == source.Drive)))
            CopyTargetBox.Items.Add(DriveItem(dr, source.Type, ""));
        if (VirtualOn && !CopySourceVirtual)
            CopyTargetBox.Items.Add(new ComboBoxItem
            {
                Content = Loc.Tr("virtuelles Testlaufwerk") + " · " + Path.GetFileName(_s.VirtualDrivePath),
                Tag     = TwoComponent("VIRTUAL", "A", source.Type),
            });
        var auto = DefaultCopyDrive(probed, source.Port, source.Type);
        // Preference: the remembered same-drive choice, the remembered tag, DefaultCopyDrive's
        // pick, then the first entry; with an empty list r and the selection stay null.
        ComboBoxItem? r = _copyTargetTag == SameDriveTag && !CopySourceVirtual ? same : FindByTag(CopyTargetBox, _copyTargetTag);
        if (r is null && auto is not null) r = FindByTag(CopyTargetBox, TwoComponent(auto.Port, auto.Drive, auto.Type ?? source.Type));
        r ??= CopyTargetBox.Items.OfType<ComboBoxItem>().FirstOrDefault();
        CopyTargetBox.SelectedItem = r;
        _selectedCopyTarget = r is null ? null : ParseDrive((string)r.Tag);
    }

    private async Task<T> OnCopySourceAsync<T>(Func<Task<T>> work)
    {
        // Nested calls find the override already set and run directly, so they don't clear it
        // early.
        if (!MultiplePhysicalDevices || CopySourceVirtual || _copyDriveOverride is not null) return await work();
        // While set, FillCopyTargets does nothing, so the lists can't change under running work.
        _copyDriveOverride = CopySource;
        try   { return await work(); }
        finally
        {
            // Released even if the work throws, then the view is refreshed.
            _copyDriveOverride = null;
            UpdateAll();
        }
    }

    /// <summary>
    /// A virtual source counts as a second device even when the target is the own drive.
    /// </summary>
    private bool TwoDevices => CopyTargetFull is { } t && (t.Port != "" || CopySourceVirtual);

    private void CopyTarget_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingTargets || CopyTargetBox.SelectedItem is not ComboBoxItem it) return;
        // The tag is remembered so the next rebuild in either fill method reselects this entry.
        _copyTargetTag = it.Tag as string ?? "";
        UpdateAll();
    }
}
