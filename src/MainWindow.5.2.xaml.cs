/*
 * Moves per-system settings between the main window's controls and a SystemSettings object.
 * CaptureSystem reads the controls into one. ApplySystem writes one back with _ready set to false,
 * so change handlers that check it return early, and then refreshes the views. FillSystemLists and
 * WriteFileFilter limit the write formats, file systems and dialog file types to the current
 * _system. PreviewWriteMap builds a track map of the image to be written on a background task and
 * uses a sequence counter to throw away stale results. The remaining helpers load a user diskdefs
 * file and fill the IPF format list.
 */
using Microsoft.Win32;
using RetroFluxer.Display;
using RetroFluxer.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RFMessageBox = RetroFluxer.UI.NoSoundMessageBox;
using System.Runtime.CompilerServices;

namespace RetroFluxer;

public partial class MainWindow
{
	/// <summary>
	/// Stores the track range fields (Tracks, WriteTracks, EraseTracks) as empty strings instead of
	/// reading them. CheckBox states become plain bools, where an unset (null) state counts as
	/// false.
	/// </summary>
	private SystemSettings CaptureSystem()
	{
		SystemSettings ss = new SystemSettings();
		// When _d81Saved is set, its drive and type are stored instead of the configured ones.
		// When it is null, ConfiguredDrive and ConfiguredDriveType are used.
		ss.Drive = _d81Saved?.Drive ?? ConfiguredDrive;
		ss.DriveType = _d81Saved?.Type ?? ConfiguredDriveType;
		ss.CopyTarget = _copyTargetTag;
		ss.CopySource = _copySourceTag;
		ss.Port = CurrentPort;
		ss.DensityPin = DensityMode;
		ss.DriveSound = DriveSoundCheck.IsChecked == true;
		ss.DriveSoundVolume = (int)DriveSoundSlider.Value;
		ss.FlippyDrive = FlippyDriveCheck.IsChecked == true;
		ss.FlippyOffset = FlippyOffsetBox.Text.Trim();
		ss.Format = _format;
		ss.Tab = Mode;
		ss.ImageType = CurrentImageType;
		ss.Folder = FolderBox.Text.Trim();
		ss.FileName = FileNameBox.Text;
		ss.Series = SeriesCheck.IsChecked == true;
		ss.SeriesNum = SeriesNum.Text;
		ss.Retries = RetriesBox.Text;
		ss.SeekRetries = SeekRetriesBox.Text;
		ss.Revs = RevsBox.Text;
		ss.Tracks = "";
		ss.AdjustSpeed = AdjustSpeedBox.Text;
		ss.Hswap = HswapCheck.IsChecked == true;
		ss.Raw = RawCheck.IsChecked == true;
		ss.Protection = ReadProt.Id;
		ss.KeepScp = KeepScpCheck.IsChecked == true;
		ss.IpfFormat = TagOf(IpfFormatBox, "probe_amiga");
		// A write file that IsTemporaryArchiveImage accepts is stored as empty, so ApplySystem
		// does not restore it later.
		ss.WriteFile = IsTemporaryArchiveImage(WriteFileBox.Text.Trim()) ? "" : WriteFileBox.Text.Trim();
		ss.WriteFolder = _lastWriteFolder;
		ss.EraseFirst = EraseFirstCheck.IsChecked == true;
		ss.Verify = VerifyCheck.IsChecked == true;
		ss.PreErase = PreEraseCheck.IsChecked == true;
		ss.EraseEmpty = EraseEmptyCheck.IsChecked == true;
		ss.WriteRetries = WriteRetriesBox.Text;
		ss.Precomp = PrecompBox.Text;
		ss.WriteTracks = "";
		ss.WriteProtection = WriteProt.Id;
		ss.FormatMode = FormatRadio.IsChecked == true;
		ss.Fs = FsTag;
		ss.VolName = VolNameBox.Text;
		ss.VolId = VolIdBox.Text;
		ss.BothSides = BothSidesCheck.IsChecked == true;
		ss.Hfreq = HfreqCheck.IsChecked == true;
		ss.PllPeriod = PllPeriodBox.Text;
		ss.PllPhase = PllPhaseBox.Text;
		ss.PllLowpass = PllLowpassBox.Text;
		ss.ReadExtra = ReadExtraBox.Text;
		ss.WriteExtra = WriteExtraBox.Text;
		ss.EraseExtra = EraseExtraBox.Text;
		ss.EraseRevs = EraseRevsBox.Text;
		ss.EraseTracks = "";
		ss.EraseCycles = EraseCyclesBox.Text;
		ss.StepMode = TagOf(StepBox, "auto");
		ss.Head0Off = Head0OffBox.Text;
		ss.Head1Off = Head1OffBox.Text;
		ss.Diskdefs = DiskdefsBox.Text;
		ss.HardSectors = HardSectorsCheck.IsChecked == true;
		ss.Reverse = ReverseCheck.IsChecked == true;
		ss.GenTg43 = Tg43Check.IsChecked == true;
		ss.FluxStart = FluxStartBox.Text;
		ss.FluxEnd = FluxEndBox.Text;
		ss.FluxRevs = FluxRevsBox.Text;
		ss.FluxReadRetries = FluxReadRetriesBox.Text;
		ss.FluxHalf = TagOf(FluxHalfBox, "");
		ss.FluxWriteRetries = FluxWriteRetriesBox.Text;
		ss.FluxVerify = FluxVerifyCheck.IsChecked == true;
		ss.FluxEraseFirst = FluxEraseFirstCheck.IsChecked == true;
		ss.FluxHfreq = FluxHfreqCheck.IsChecked == true;
		ss.WriteHfreq = WriteHfreqCheck.IsChecked == true;
		return ss;
	}

	/// <summary>
	/// Keeps only the built-in and user formats whose SystemOf matches _system. In the "other"
	/// (expert) system each label also shows the format id. Selects _format, falling back to the
	/// first item. If the write file exists and its guessed format belongs to this system, that
	/// guess replaces the selection.
	/// </summary>
	private void FillSystemLists()
	{
		bool expert = _system == "other";
		WriteFormatBox.Items.Clear();
		IEnumerable<(string Id, string Desc)> all = Profiles.All.Concat(UserFormatEntries());
		foreach (var p in all)
		{
			if (Profiles.SystemOf(p.Id) != _system)
			{
				continue;
			}
			WriteFormatBox.Items.Add(new ComboBoxItem
			{
				Content = expert ? Loc.TrText(p.Desc) + "  ·  " + p.Id : Loc.TrText(p.Desc),
				Tag = p.Id,
				ToolTip = p.Id
			});
		}
		SelectByTag(WriteFormatBox, _format);
		string wf = WriteFileBox.Text.Trim();
		if (File.Exists(wf))
		{
			string? detected = Profiles.GuessFormat(wf);
			if (detected != null && Profiles.SystemOf(detected) == _system)
			{
				SelectByTag(WriteFormatBox, detected);
			}
		}
		// FsTag is read before Clear because clearing drops the selection. SelectByTag restores it
		// if the new list still contains that id, and otherwise picks the first entry.
		string fsChosen = FsTag;
		FsBox.Items.Clear();
		foreach (var fs in FileSystems)
		{
			if (fs.System != _system)
			{
				continue;
			}
			FsBox.Items.Add(new ComboBoxItem { Content = fs.Desc, Tag = fs.Id });
		}
		SelectByTag(FsBox, fsChosen);
	}

	/// <summary>
	/// Builds a file dialog filter made of "label|patterns" pairs. The combined image entry adds
	/// zip, rar and 7z. Each system-specific entry ends with its own '|' so it joins cleanly with
	/// ImageArchiveFilter. Unknown systems add nothing.
	/// </summary>
	private string WriteFileFilter
	{
		get
		{
			string images = Loc.Tr("Abbilder und Archive|") + string.Join(";", Profiles.AllImageTypes.Select(x => "*" + x));
			string c64 = _system switch
			{
				"amiga" => Loc.Tr("Amiga-Abbilder (*.adf;*.ipf;*.scp;*.hfe)|*.adf;*.ipf;*.scp;*.hfe|"),
				"c64" => Loc.Tr("C64-Abbilder (*.d64;*.g64;*.nbz;*.nib;*.d71;*.d81;*.scp;*.hfe)|*.d64;*.g64;*.nbz;*.nib;*.d71;*.d81;*.scp;*.hfe|"),
				"atari" => Loc.Tr("Atari-Abbilder (*.st;*.msa;*.atr;*.atx;*.img;*.scp;*.hfe)|*.st;*.msa;*.atr;*.atx;*.img;*.scp;*.hfe|"),
				"apple2" => Loc.Tr("Apple-II-Abbilder (*.do;*.po;*.dsk;*.woz;*.img;*.scp;*.hfe)|*.do;*.po;*.dsk;*.woz;*.img;*.scp;*.hfe|"),
				_ => ""
			};
			return images + ";*.zip;*.rar;*.7z|" + c64 + ImageArchiveFilter + Loc.Tr("|Alle Dateien (*.*)|*.*");
		}
	}

	/// <summary>
	/// The first item whose string Tag equals tag is selected. With no match, index fallback is
	/// selected only if it exists. For example, with fallback 0 and three items the first item is
	/// chosen, while an empty box stays unselected.
	/// </summary>
	private static void SelectByTag(ComboBox box, string tag, int fallback = 0)
	{
		foreach (ComboBoxItem it in box.Items)
		{
			if ((string?)it.Tag == tag)
			{
				box.SelectedItem = it;
				return;
			}
		}
		if (box.Items.Count > fallback)
		{
			box.SelectedIndex = fallback;
		}
	}

	/// <summary>
	/// While _ready is false, Tab_Checked and Opt_Changed return early, so these bulk assignments
	/// trigger no updates. The finally block resets _ready even if an assignment throws. A non-null
	/// keepWriteFile is kept without a format check and opens the write tab.
	/// </summary>
	private void ApplySystem(SystemSettings st, string? keepWriteFile = null)
	{
		_ready = false;
		try
		{
			TileFor(_system).IsChecked = true;
			_d81Saved = null;
			foreach (RadioButton rb in DriveButtons.Children)
			{
				rb.IsChecked = (string?)rb.Tag == st.Drive;
			}
			SelectByTag(DriveTypeBox, st.DriveType);
			SelectByTag(DensityBox, st.DensityPin);
			DriveSoundSlider.Value = System.Math.Clamp(st.DriveSoundVolume, 0, 100);
			DriveSoundCheck.IsChecked = st.DriveSound;
			ApplyDriveSound();
			FlippyDriveCheck.IsChecked = st.FlippyDrive;
			FlippyOffsetBox.Text = st.FlippyOffset;
			// The saved format is used only if it belongs to the current system; otherwise the
			// system default is used. This must happen before FillSystemLists, which selects
			// _format.
			_format = !string.IsNullOrEmpty(st.Format) && Profiles.SystemOf(st.Format) == _system
				? st.Format : SystemSettings.Default(_system).Format;
			FillSystemLists();
			// A context folder takes precedence over the saved one, and a saved folder that no
			// longer exists is not used.
			FolderBox.Text = _contextFolder ?? (Directory.Exists(st.Folder) ? st.Folder : _s.ResolveImageFolder());
			FileNameBox.Text = st.FileName;
			SeriesCheck.IsChecked = st.Series;
			SeriesNum.Text = st.SeriesNum;
			RetriesBox.Text = st.Retries;
			SeekRetriesBox.Text = st.SeekRetries;
			RevsBox.Text = st.Revs;
			_readRangeKey = _writeRangeKey = _eraseRangeKey = null;
			PllLowpassBox.Text = st.PllLowpass;
			PrecompBox.Text = st.Precomp;
			DiskdefsBox.Text = st.Diskdefs;
			EraseEmptyCheck.IsChecked = st.EraseEmpty;
			Tg43Check.IsChecked = st.GenTg43;
			AdjustSpeedBox.Text = st.AdjustSpeed;
			HardSectorsCheck.IsChecked = st.HardSectors;
			ReverseCheck.IsChecked = st.Reverse;
			// The extra-argument boxes always start empty here, even though CaptureSystem stores
			// their text.
			ReadExtraBox.Text = WriteExtraBox.Text = EraseExtraBox.Text = "";
			HswapCheck.IsChecked = st.Hswap;
			RawCheck.IsChecked = st.Raw;
			_readProtNote = _writeProtNote = null;
			// Read protection is restored only for the c64 system; every other system gets "none".
			SelectProtection(ProtectionBox, _system == "c64" ? st.Protection : "none");
			KeepScpCheck.IsChecked = st.KeepScp;
			SelectByTag(IpfFormatBox, st.IpfFormat, 0);
			_lastWriteFolder = st.WriteFolder;
			_copyTargetTag = st.CopyTarget ?? "";
			_copySourceTag = st.CopySource ?? "";
			SelectAreaPort(st.Port);
			// A saved write file is cleared when its guessed format belongs to another system, for
			// example a stored .adf while the c64 tile is active. A path that does not exist is
			// kept as text.
			string wf = keepWriteFile ?? st.WriteFile;
			if (keepWriteFile == null && File.Exists(wf))
			{
				string? detected = Profiles.GuessFormat(wf);
				if (detected != null && Profiles.SystemOf(detected) != _system)
				{
					wf = "";
				}
			}
			WriteFileBox.Text = wf;
			EraseFirstCheck.IsChecked = st.EraseFirst;
			VerifyCheck.IsChecked = st.Verify;
			PreEraseCheck.IsChecked = st.PreErase;
			WriteRetriesBox.Text = st.WriteRetries;
			SelectProtection(WriteProtectionBox, st.WriteProtection);
			FormatRadio.IsChecked = st.FormatMode;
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
			// Passing keepWriteFile forces the write tab regardless of the saved tab.
			string tab = keepWriteFile != null ? "write" : st.Tab;
			((tab == "erase") ? TabErase : ((tab == "write") ? TabWrite : TabRead)).IsChecked = true;
			ProfileList.Tag = null;
			ImageTypeBox.Tag = null;
		}
		finally
		{
			_ready = true;
		}
		UpdateAll();
		// The image type is chosen after the first UpdateAll, which runs with _ready true again.
		// If no item has the saved tag, the current selection is left unchanged.
		foreach (ComboBoxItem it in ImageTypeBox.Items)
		{
			if ((string?)it.Tag == st.ImageType)
			{
				ImageTypeBox.SelectedItem = it;
				break;
			}
		}
		// In write mode with an existing file, the write-file change handler is called directly to
		// load it. Without a file, the content view is cleared. Other modes show the disk view.
		string wp = WriteFileBox.Text.Trim();
		if (Mode == "write" && File.Exists(wp))
		{
			WriteFile_Changed(WriteFileBox, null);
		}
		else if (Mode == "write")
		{
			ShowContent(null);
		}
		else
		{
			ShowDisk();
		}
		UpdateAll();
	}

	private void Tab_Checked(object sender, RoutedEventArgs e)
	{
		if (!_ready)
		{
			return;
		}
		UpdateAll();
		if (Mode == "write")
		{
			ShowContent(File.Exists(WriteFileBox.Text) ? WriteFileBox.Text : null);
			PreviewWriteMap(WriteFileBox.Text.Trim());
		}
		else if (VirusTabActive)
		{
			ShowVirusContent();
		}
		else
		{
			ShowDisk();
		}
	}

	/// <summary>
	/// This is async void, so the method itself logs its failures. It returns early when the window
	/// is not ready, is busy, is not in write mode, the file is missing, or the same file already
	/// has a preview.
	/// </summary>
	private async void PreviewWriteMap(string file)
	{
		if (!_ready || _busy || Mode != "write" || !File.Exists(file))
		{
			return;
		}
		if (_mapPreviewFile == file && _mapPreview != null)
		{
			return;
		}
		// Each call takes a new sequence number. After the await, a result is ignored if a newer
		// preview has started in the meantime.
		int seq = ++_mapPreviewSeq;
		MapSubtitle.Text = Loc.Tr("Abbild wird analysiert …");
		ImageMap? image = null;
		// _system is copied before Task.Run so the background build uses the system that was
		// active when the preview began.
		string sys = _system;
		try
		{
			image = await Task.Run(() => ImageTrackMap.Build(file, sys, ""));
		}
		catch (Exception ex)
		{
			Log(Loc.Tr("Spurkarte des Abbilds: ") + ex.Message, false, false);
		}
		// A result is thrown away if a newer request has started, work has begun, the tab has
		// changed, or the write box now names another file.
		if (seq != _mapPreviewSeq || _busy || Mode != "write" || WriteFileBox.Text.Trim() != file)
		{
			return;
		}
		if (image == null)
		{
			UpdateAll();
			return;
		}
		_mapPreview = image;
		_mapPreviewFile = file;
		Map.OneBased = image.OneBased;
		Map.Reset(image.Cyls, image.Heads);
		foreach (TrackEvent t in image.Tracks)
		{
			Map.Apply(t with { Detail = Loc.TrText(t.Detail) });
		}
		MapSubtitle.Text = Loc.TrText(image.Subtitle);
		// Custom tracks count as tracks with data, Protected tracks as special and Skipped tracks
		// as empty. For example, 78 good, 2 custom and 1 protected give "80 … · 1 …" with no empty
		// part.
		int good = image.Tracks.Count((TrackEvent t) => t.State == TrackState.Good || t.State == TrackState.Custom);
		int special = image.Tracks.Count((TrackEvent t) => t.State == TrackState.Protected);
		int empty = image.Tracks.Count((TrackEvent t) => t.State == TrackState.Skipped);
		MapSummary.Text = Loc.TrF($"Im Abbild: {good} Spuren mit Daten") + (special > 0 ? Loc.TrF($" · {special} Sonderspuren") : "") + (empty > 0 ? Loc.TrF($" · {empty} leer") : "");
	}

	private void Opt_Changed(object sender, RoutedEventArgs e)
	{
		if (!_ready)
		{
			return;
		}
		// A change to the diskdefs box reloads the user formats before the refresh.
		if (sender == DiskdefsBox)
		{
			ApplyDiskdefs();
		}
		UpdateAll();
	}

	/// <summary>
	/// A user format whose name matches a built-in id, ignoring case, is left out so the built-in
	/// entry wins. The rest are sorted by name and marked with a diskdefs suffix.
	/// </summary>
	private static IEnumerable<(string Id, string Desc)> UserFormatEntries()
	{
		return from n in DiskDefs.UserFormats
			   where !Profiles.All.Any<(string Id, string Desc)>(p => p.Id.Equals(n, StringComparison.OrdinalIgnoreCase))
			   orderby n
			   select (n, n + " (Diskdefs-Datei)");
	}

	private void ApplyDiskdefs()
	{
		// Outside expert mode the path is empty, which unloads any user file. The method returns
		// when the path equals the last one applied.
		string path = (Expert ? DiskdefsBox.Text.Trim() : "");
		if (path == _diskdefsApplied)
		{
			return;
		}
		// The path is recorded before loading, so a path that failed is not loaded again until the
		// text changes.
		_diskdefsApplied = path;
		if (path.Length > 0 && !File.Exists(path))
		{
			DiskDefs.SetUserFile(null);
			StatusLine.Text = Loc.TrF($"Diskdefs-Datei nicht gefunden: {path}");
		}
		else
		{
			string? error = DiskDefs.SetUserFile((path.Length > 0) ? path : null);
			if (error != null)
			{
				Log(Loc.TrF($"Diskdefs-Datei {Path.GetFileName(path)}: {error}"), true, true);
			}
			else if (path.Length > 0)
			{
				Log(Loc.TrF($"Diskdefs-Datei {Path.GetFileName(path)}: {DiskDefs.UserFormats.Count} Format(e) geladen"), true, false);
			}
		}
		// _updating is set during the list refills and then restored to its previous value rather
		// than to false, so an outer update that is already running keeps its flag.
		bool wasUpdating = _updating;
		_updating = true;
		try
		{
			FillFormatList(FormatSearch.Text);
			FillSystemLists();
		}
		finally
		{
			_updating = wasUpdating;
		}
	}

	private bool ReadIpf
	{
		get
		{
			if (Mode == "read")
			{
				return CurrentImageType == ".ipf";
			}
			return false;
		}
	}

	private string IpfFormatEff
	{
		get
		{
			if (!Expert)
			{
				return "probe_amiga";
			}
			return TagOf(IpfFormatBox, "probe_amiga");
		}
	}

	/// <summary>
	/// Without the keep option, the SCP goes to a RetroFluxer temp folder under the IPF's base
	/// name. With it, the SCP sits next to the target, so D:\x\game.ipf gives D:\x\game.scp.
	/// </summary>
	private string IpfScpPath(string ipfTarget)
	{
		if (KeepScpCheck.IsChecked != true)
		{
			return Path.Combine(Path.GetTempPath(), "RetroFluxer", Path.GetFileNameWithoutExtension(ipfTarget) + ".scp");
		}
		return Path.ChangeExtension(ipfTarget, ".scp");
	}

	/// <summary>
	/// Two fixed entries come first. Then each line that starts with a double-quoted name adds that
	/// name; for example, "foo" bar adds foo. Duplicates are removed and the names are sorted
	/// ignoring case.
	/// </summary>
	private void FillIpfFormats()
	{
		IpfFormatBox.Items.Clear();
		IpfFormatBox.Items.Add(new ComboBoxItem
		{
			Content = Loc.Tr("Automatisch – gängige Amiga-Formate und Schutzarten"),
			Tag = "probe_amiga"
		});
		IpfFormatBox.Items.Add(new ComboBoxItem
		{
			Content = Loc.Tr("Nur AmigaDOS (Standard)"),
			Tag = "default"
		});
		// Read errors are swallowed, which leaves only the two fixed entries; the first entry is
		// selected either way.
		try
		{
			if (File.Exists(_da.Item2))
			{
				foreach (string name in File.ReadLines(_da.Item2)
										.Select(l => Regex.Match(l, "^\"([^\"]+)\""))
										.Where(m => m.Success)
										.Select(m => m.Groups[1].Value)
										.Distinct()
										.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
				{
					IpfFormatBox.Items.Add(new ComboBoxItem
					{
						Content = name,
						Tag = name
					});
				}
			}
		}
		catch
		{
		}
		IpfFormatBox.SelectedIndex = 0;
	}
}
