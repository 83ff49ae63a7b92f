using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using RetroFluxer.Controls;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    // ===================== layout =====================

    internal MenuItem VirtualDriveMenu = new();

    internal DockPanel Sidebar = new(), CopySourcePanel = new(), VolNamePanel = new(), BootFilePanel = new(),
        DiskdefsPanel = new(), MapDock = new();

    internal Canvas XmasHat = new();

    /// <summary>
    /// CopyNormalSub, CopyRawSub and EmuBtnText serve as button content, not as standalone text.
    /// </summary>
    internal TextBlock XmasGreeting = new(), VersionText = new(), StatusText = new(), DeviceInfo = new(),
        DevicesText = new(), DriveHint = new(), DriveSoundVolText = new(), CopyHint = new(), CopyNormalSub = new(),
        CopyRawSub = new(), ProtectionHint = new(), IpfHint = new(), ExtText = new(), FlippyHint = new(),
        RetriesLabel = new(), SeekRetriesLabel = new(), ReadHeadsLabel = new(), AdjustSpeedLabel = new(),
        PllLabel = new(), FluxReadDefaults = new(), WriteFormatHint = new(), WriteSideHint = new(),
        WriteProtectionHint = new(), FluxWriteDefaults = new(), WriteHeadsLabel = new(), VolNameLabel = new(),
        BootCaption = new(), BootHint = new(), BootOnlyCaption = new(), BootOnlyHint = new(),
        FormatSidesHint = new(), EraseCaption = new(), EraseHeadsLabel = new(), EraseWarn = new(),
        DiskdefsLabel = new(), BasicHint = new(), MapSubtitle = new(), MapSummary = new(), HoverText = new(),
        EmuBtnText = new(), ContentTitle = new(), ContentSummary = new(), ContentNote = new(), DbTitle = new(),
        DbText = new(), ContentEmpty = new(), C64Text = new(), ElapsedText = new(), StatusLine = new();

    internal Button RefreshBtn = new(), CopyNormalBtn = new(), CopyRawBtn = new(), CopyWizardBtn = new(),
        StopBtn = new(), ActionBtn = new(), VirusRepair = new(), EjectBtn = new(), WriteOnlineArchivesBtn = new(),
        BootWriteBtn = new(), BootClearBtn = new(), OpenFolderBtn = new(), EmuBtn = new(), DirBtn = new(),
        DbOpenBtn = new();

    internal Ellipse StatusDot = new();

    internal ComboBox PortBox = new(), DriveTypeBox = new(), DensityBox = new(), CopySourceBox = new(),
        CopyTargetBox = new(), ProtectionBox = new(), ImageTypeBox = new(), IpfFormatBox = new(),
        ReadSideBox = new(), ReadHeadsBox = new(), FluxHalfBox = new(), WriteFormatBox = new(),
        WriteSideBox = new(), WriteProtectionBox = new(), WriteHeadsBox = new(), FsBox = new(), BootBox = new(),
        FormatSideBox = new(), EraseHeadsBox = new(), StepBox = new();

    internal UniformGrid DriveButtons = new(), PllPanel = new();

    internal StackPanel FlippyDrivePanel = new(), FlippyDriveOptions = new(), DriveSoundPanel = new(),
        SystemTiles = new(), ActionTabs = new(), VirusPanel = new(), ReadPanel = new(), ProfileList = new(),
        OtherFormatPanel = new(), ProtectionPanel = new(), IpfPanel = new(), IpfFormatPanel = new(),
        SeriesPanel = new(), ReadSidePanel = new(), FlippyPanel = new(), ReadExpert = new(),
        ReadFluxExpert = new(), WritePanel = new(), WriteSide2Panel = new(), WriteFile2Panel = new(),
        WriteProtectionPanel = new(), WriteFluxExpert = new(), WriteGwOptions = new(), WriteExpert = new(),
        ErasePanel = new(), FormatOptions = new(), IdPanel = new(), BootPanel = new(), FormatSidePanel = new(),
        EraseExpert = new(), DiskExpert = new(), DiskExpertChecks = new(), MapSide = new();

    internal CheckBox FlippyDriveCheck = new(), DriveSoundCheck = new(), CopyVerifyCheck = new(), RawCheck = new(),
        KeepScpCheck = new(), SeriesCheck = new(), FlippyCheck = new(), NoIndexCheck = new(), HswapCheck = new(),
        FluxVerifyCheck = new(), FluxEraseFirstCheck = new(), FluxHfreqCheck = new(), VerifyCheck = new(),
        EraseFirstCheck = new(), WriteHfreqCheck = new(), PreEraseCheck = new(), EraseEmptyCheck = new(),
        EraseSeriesCheck = new(), FormatVerifyCheck = new(), BothSidesCheck = new(), HfreqCheck = new(),
        HardSectorsCheck = new(), ReverseCheck = new(), Tg43Check = new();

    internal TextBox FlippyOffsetBox = new(), CmdPreview = new(), VirusReport = new(), FormatSearch = new(),
        FolderBox = new(), FileNameBox = new(), SeriesNum = new(), RetriesBox = new(), SeekRetriesBox = new(),
        RevsBox = new(), ReadFromBox = new(), ReadToBox = new(), AdjustSpeedBox = new(), PllPeriodBox = new(),
        PllPhaseBox = new(), PllLowpassBox = new(), ReadExtraBox = new(), FluxStartBox = new(),
        FluxEndBox = new(), FluxRevsBox = new(), FluxReadRetriesBox = new(), WriteFileBox = new(),
        WriteFile2Box = new(), FluxWriteRetriesBox = new(), WriteRetriesBox = new(), PrecompBox = new(),
        WriteFromBox = new(), WriteToBox = new(), WriteExtraBox = new(), VolIdBox = new(), VolNameBox = new(),
        BootFileBox = new(), EraseRevsBox = new(), EraseCyclesBox = new(), EraseFromBox = new(),
        EraseToBox = new(), EraseExtraBox = new(), Head0OffBox = new(), Head1OffBox = new(), DiskdefsBox = new(),
        LogBox = new();

    internal Slider DriveSoundSlider = new();

    internal Border CopyCard = new(), ToolsCard = new(), SystemAccent = new(), DbPanel = new(), C64Screen = new();

    internal Expander ToolsDisk = new(), ToolsDrive = new(), ToolsImages = new(), ToolsCollection = new(),
        LogExpander = new();

    internal ToggleButton ThemeToggle = new(), ModeToggle = new();

    internal RadioButton SysAmiga = new(), SysC64 = new(), SysAtari = new(), SysApple2 = new(), SysOther = new(),
        TabRead = new(), TabWrite = new(), TabErase = new(), TabVirus = new(), FormatRadio = new(),
        EraseOnlyRadio = new();

    /// <summary>
    /// As the last child of the action column, this gets all height left below the tabs and command
    /// preview.
    /// </summary>
    internal ScrollViewer OptionsScroll = new();
    internal ListBox FormatList = new();
    /// <summary>
    /// Added here as the first item of BootBox.
    /// </summary>
    internal ComboBoxItem BootStdItem = new();
    internal DriveView DriveImg = new();
    internal TrackMap Map = new();
    internal WrapPanel Legend = new(), FactsPanel = new();
    internal Image DeviceWatermark = new();
    internal ListView AmigaList = new();
    internal ProgressBar Prog = new();

    /// <summary>
    /// Controls made by these helpers are kept in no field, so their handler is the only link back
    /// to code.
    /// </summary>
    private static MenuItem MenuEntry(RoutedEventHandler click) { var m = new MenuItem(); m.Click += click; return m; }

    private static Button ClickButton(RoutedEventHandler click) { var b = new Button(); b.Click += click; return b; }

    /// <summary>
    /// All six drive radios share one parent, so checking one unchecks the others. That is why only
    /// Checked is handled.
    /// </summary>
    private static RadioButton DriveRadio(RoutedEventHandler check) { var r = new RadioButton(); r.Checked += check; return r; }

    /// <summary>
    /// Adds children in argument order, which is also their layout order, and returns the same
    /// panel so calls can nest. WPF throws if a control that already has a parent is added again.
    /// </summary>
    private static T Fill<T>(T panel, params UIElement[] children) where T : Panel
    {
        foreach (var c in children) panel.Children.Add(c);
        return panel;
    }

    /// <summary>
    /// Docks only the children present at call time to the top, so call it after Fill. Children
    /// added later keep the DockPanel default of Left. Because LastChildFill is on by default, the
    /// last child takes whatever space remains.
    /// </summary>
    private static T DockTop<T>(T panel) where T : DockPanel
    {
        foreach (UIElement c in panel.Children) DockPanel.SetDock(c, Dock.Top);
        return panel;
    }

    /// <summary>
    /// DockPanel hands out space in child order. In the root, the menu takes the top and status the
    /// very bottom, with the log just above it. The sidebar and action columns go left. Content,
    /// added last, fills the rest. Every field already exists from its initializer before this
    /// runs.
    /// </summary>
    private void InitializeComponent()
    {
        // ---- menu -------------------------------------------------------------
        VirtualDriveMenu.Click += VirtualDrive_Click;
        var menu = new Menu();
        foreach (var item in new[]
        {
            MenuEntry(OpenImage_Click), MenuEntry(OpenViewer_Click), MenuEntry(Settings_Click), VirtualDriveMenu,
            MenuEntry(Exit_Click), MenuEntry(Format_Click), MenuEntry(CheckProtection_Click),
            MenuEntry(AnalyzeTracks_Click), MenuEntry(DiskXray_Click), MenuEntry(Series_Click),
            MenuEntry(SeriesWrite_Click), MenuEntry(DiskTest_Click), MenuEntry(DriveCheck_Click),
            MenuEntry(Rpm_Click), MenuEntry(Clean_Click), MenuEntry(Seek0_Click), MenuEntry(Reset_Click),
            MenuEntry(OpenImage_Click), MenuEntry(Convert_Click), MenuEntry(AnalyzeScp_Click),
            MenuEntry(FluxToStx_Click), MenuEntry(Collection_Click), MenuEntry(ProtectionDb_Click),
            MenuEntry(Labels_Click), MenuEntry(Manual_Click), MenuEntry(CheckUpdates_Click),
            MenuEntry(Report_Click), MenuEntry(Website_Click), MenuEntry(Donate_Click), MenuEntry(About_Click)
        })
            menu.Items.Add(item);

        // ---- sidebar: device, drive, copy, tools -------------------------------
        var settingsBtn = ClickButton(Settings_Click);
        RefreshBtn.Click += Refresh_Click;
        PortBox.SelectionChanged += PortBox_SelectionChanged;
        Fill(DriveButtons,
            DriveRadio(Drive_Checked), DriveRadio(Drive_Checked), DriveRadio(Drive_Checked),
            DriveRadio(Drive_Checked), DriveRadio(Drive_Checked), DriveRadio(Drive_Checked));
        DriveTypeBox.SelectionChanged += DriveTypeBox_SelectionChanged;
        DensityBox.SelectionChanged += DensityBox_SelectionChanged;
        FlippyDriveCheck.Checked += Opt_Changed;
        FlippyDriveCheck.Unchecked += Opt_Changed;
        FlippyOffsetBox.TextChanged += Opt_Changed;
        DriveSoundCheck.Checked += DriveSound_Changed;
        DriveSoundCheck.Unchecked += DriveSound_Changed;
        DriveSoundSlider.ValueChanged += DriveSoundVolume_Changed;
        DriveSoundSlider.PreviewMouseLeftButtonUp += DriveSoundVolume_Preview;
        CopySourceBox.SelectionChanged += CopySource_Changed;
        CopyTargetBox.SelectionChanged += CopyTarget_Changed;
        CopyVerifyCheck.Checked += CopyVerify_Changed;
        CopyVerifyCheck.Unchecked += CopyVerify_Changed;
        CopyNormalBtn.Click += CopyNormal_Click;
        CopyNormalBtn.Content = CopyNormalSub;
        CopyRawBtn.Click += CopyRaw_Click;
        CopyRawBtn.Content = CopyRawSub;
        CopyWizardBtn.Click += CopyWizard_Click;
        CopyCard.Child = Fill(new StackPanel(), CopyHint, Fill(CopySourcePanel, CopySourceBox, CopyTargetBox),
            CopyVerifyCheck, CopyNormalBtn, CopyRawBtn, CopyWizardBtn);

        ToolsDisk.Content = Fill(new StackPanel(),
            ClickButton(Format_Click), ClickButton(CheckProtection_Click), ClickButton(AnalyzeTracks_Click),
            ClickButton(DiskXray_Click), ClickButton(Series_Click), ClickButton(SeriesWrite_Click),
            ClickButton(DiskTest_Click));
        ToolsDrive.Content = Fill(new StackPanel(),
            ClickButton(DriveCheck_Click), ClickButton(Rpm_Click), ClickButton(Clean_Click),
            ClickButton(Seek0_Click), ClickButton(Reset_Click));
        ToolsImages.Content = Fill(new StackPanel(),
            ClickButton(OpenImage_Click), ClickButton(Convert_Click), ClickButton(AnalyzeScp_Click));
        ToolsCollection.Content = Fill(new StackPanel(),
            ClickButton(Collection_Click), ClickButton(ProtectionDb_Click), ClickButton(Labels_Click));
        ToolsCard.Child = Fill(new StackPanel(), ToolsDisk, ToolsDrive, ToolsImages, ToolsCollection);

        DockTop(Fill(Sidebar, XmasHat, XmasGreeting, settingsBtn, VersionText, RefreshBtn, StatusDot, StatusText,
            DeviceInfo, DevicesText, PortBox, DriveButtons, DriveTypeBox, DensityBox, DriveHint,
            Fill(FlippyDrivePanel, FlippyDriveCheck, Fill(FlippyDriveOptions, FlippyOffsetBox)),
            Fill(DriveSoundPanel, DriveSoundCheck, DriveSoundVolText, DriveSoundSlider),
            CopyCard, ToolsCard));

        // ---- systems, action tabs, command -------------------------------------
        ThemeToggle.Checked += ThemeToggle_Changed;
        ThemeToggle.Unchecked += ThemeToggle_Changed;
        ModeToggle.Checked += ModeToggle_Changed;
        ModeToggle.Unchecked += ModeToggle_Changed;
        SysAmiga.Checked += System_Checked;
        SysAmiga.Click += AmigaSceneClick;
        SysC64.Checked += System_Checked;
        SysAtari.Checked += System_Checked;
        SysApple2.Checked += System_Checked;
        SysOther.Checked += System_Checked;
        TabRead.Checked += Tab_Checked;
        TabWrite.Checked += Tab_Checked;
        TabErase.Checked += Tab_Checked;
        TabVirus.Checked += Tab_Checked;
        StopBtn.Click += Stop_Click;
        ActionBtn.Click += Action_Click;
        var copyCmdBtn = ClickButton(CopyCmd_Click);

        // ---- virus page ---------------------------------------------------------
        VirusRepair.Click += RepairBoot_Click;
        Fill(VirusPanel, ClickButton(ScanDisk_Click), ClickButton(ScanImage_Click), VirusReport, VirusRepair);

        // ---- read page ----------------------------------------------------------
        FormatSearch.TextChanged += FormatSearch_TextChanged;
        FormatList.SelectionChanged += FormatList_SelectionChanged;
        ProtectionBox.SelectionChanged += Protection_Changed;
        ImageTypeBox.SelectionChanged += ImageTypeBox_SelectionChanged;
        RawCheck.Checked += Opt_Changed;
        RawCheck.Unchecked += Opt_Changed;
        KeepScpCheck.Checked += Opt_Changed;
        KeepScpCheck.Unchecked += Opt_Changed;
        IpfFormatBox.SelectionChanged += Opt_Changed;
        var browseFolderBtn = ClickButton(BrowseFolder_Click);
        FolderBox.TextChanged += Opt_Changed;
        FileNameBox.TextChanged += Opt_Changed;
        SeriesCheck.Checked += Opt_Changed;
        SeriesCheck.Unchecked += Opt_Changed;
        SeriesNum.TextChanged += Opt_Changed;
        FlippyCheck.Checked += Opt_Changed;
        FlippyCheck.Unchecked += Opt_Changed;
        NoIndexCheck.Checked += Opt_Changed;
        NoIndexCheck.Unchecked += Opt_Changed;
        ReadSideBox.SelectionChanged += Opt_Changed;
        RetriesBox.TextChanged += Opt_Changed;
        SeekRetriesBox.TextChanged += Opt_Changed;
        RevsBox.TextChanged += Opt_Changed;
        ReadFromBox.TextChanged += Opt_Changed;
        ReadToBox.TextChanged += Opt_Changed;
        ReadHeadsBox.SelectionChanged += Opt_Changed;
        AdjustSpeedBox.TextChanged += Opt_Changed;
        PllPeriodBox.TextChanged += Opt_Changed;
        PllPhaseBox.TextChanged += Opt_Changed;
        PllLowpassBox.TextChanged += Opt_Changed;
        HswapCheck.Checked += Opt_Changed;
        HswapCheck.Unchecked += Opt_Changed;
        FluxStartBox.TextChanged += Opt_Changed;
        FluxEndBox.TextChanged += Opt_Changed;
        FluxRevsBox.TextChanged += Opt_Changed;
        FluxReadRetriesBox.TextChanged += Opt_Changed;
        FluxHalfBox.SelectionChanged += Opt_Changed;
        Fill(ReadPanel, ProfileList,
            Fill(OtherFormatPanel, FormatSearch, FormatList),
            Fill(ProtectionPanel, ProtectionBox, ProtectionHint),
            ImageTypeBox, RawCheck,
            Fill(IpfPanel, KeepScpCheck, Fill(IpfFormatPanel, IpfFormatBox), IpfHint),
            browseFolderBtn, FolderBox, ExtText, FileNameBox, SeriesCheck,
            Fill(SeriesPanel, SeriesNum),
            FlippyCheck, NoIndexCheck,
            Fill(ReadSidePanel, ReadSideBox),
            Fill(FlippyPanel, FlippyHint),
            Fill(ReadExpert, RetriesLabel, RetriesBox, SeekRetriesLabel, SeekRetriesBox, RevsBox, ReadFromBox,
                ReadToBox, ReadHeadsLabel, ReadHeadsBox, AdjustSpeedLabel, AdjustSpeedBox, PllLabel,
                Fill(PllPanel, PllPeriodBox, PllPhaseBox, PllLowpassBox), ReadExtraBox, HswapCheck),
            Fill(ReadFluxExpert, FluxStartBox, FluxEndBox, FluxRevsBox, FluxReadRetriesBox, FluxHalfBox,
                FluxReadDefaults));

        // ---- write page ---------------------------------------------------------
        EjectBtn.Click += EjectImage_Click;
        var browseImageBtn = ClickButton(BrowseImage_Click);
        WriteFileBox.TextChanged += WriteFile_Changed;
        WriteOnlineArchivesBtn.Click += OnlineArchivesClick;
        WriteFormatBox.SelectionChanged += Opt_Changed;
        WriteSideBox.SelectionChanged += Opt_Changed;
        var browseImage2Btn = ClickButton(BrowseImage2_Click);
        WriteFile2Box.TextChanged += WriteFile2_Changed;
        WriteProtectionBox.SelectionChanged += Protection_Changed;
        FluxVerifyCheck.Checked += Opt_Changed;
        FluxVerifyCheck.Unchecked += Opt_Changed;
        FluxWriteRetriesBox.TextChanged += Opt_Changed;
        FluxEraseFirstCheck.Checked += Opt_Changed;
        FluxEraseFirstCheck.Unchecked += Opt_Changed;
        FluxHfreqCheck.Checked += Opt_Changed;
        FluxHfreqCheck.Unchecked += Opt_Changed;
        VerifyCheck.Checked += Opt_Changed;
        VerifyCheck.Unchecked += Opt_Changed;
        EraseFirstCheck.Checked += Opt_Changed;
        EraseFirstCheck.Unchecked += Opt_Changed;
        WriteHfreqCheck.Checked += Opt_Changed;
        WriteHfreqCheck.Unchecked += Opt_Changed;
        PreEraseCheck.Checked += Opt_Changed;
        PreEraseCheck.Unchecked += Opt_Changed;
        EraseEmptyCheck.Checked += Opt_Changed;
        EraseEmptyCheck.Unchecked += Opt_Changed;
        WriteRetriesBox.TextChanged += Opt_Changed;
        PrecompBox.TextChanged += Opt_Changed;
        WriteFromBox.TextChanged += Opt_Changed;
        WriteToBox.TextChanged += Opt_Changed;
        WriteHeadsBox.SelectionChanged += Opt_Changed;
        Fill(WritePanel, EjectBtn, browseImageBtn, WriteFileBox, WriteOnlineArchivesBtn, WriteFormatBox,
            WriteFormatHint,
            Fill(WriteSide2Panel, WriteSideBox, Fill(WriteFile2Panel, browseImage2Btn, WriteFile2Box), WriteSideHint),
            Fill(WriteProtectionPanel, WriteProtectionBox, WriteProtectionHint),
            FluxVerifyCheck,
            Fill(WriteFluxExpert, FluxWriteRetriesBox, FluxEraseFirstCheck, FluxHfreqCheck, FluxWriteDefaults),
            Fill(WriteGwOptions, VerifyCheck,
                Fill(WriteExpert, EraseFirstCheck, WriteHfreqCheck, PreEraseCheck, EraseEmptyCheck, WriteRetriesBox,
                    PrecompBox, WriteFromBox, WriteToBox, WriteHeadsLabel, WriteHeadsBox, WriteExtraBox)));

        // ---- erase / format page -----------------------------------------------
        FormatRadio.Checked += Opt_Changed;
        EraseOnlyRadio.Checked += Opt_Changed;
        EraseSeriesCheck.Checked += Opt_Changed;
        EraseSeriesCheck.Unchecked += Opt_Changed;
        FormatVerifyCheck.Checked += Opt_Changed;
        FormatVerifyCheck.Unchecked += Opt_Changed;
        FsBox.SelectionChanged += Opt_Changed;
        VolIdBox.TextChanged += Opt_Changed;
        VolNameBox.TextChanged += Opt_Changed;
        BootBox.SelectionChanged += Opt_Changed;
        BootBox.Items.Add(BootStdItem);
        var browseBootBtn = ClickButton(BrowseBoot_Click);
        BootFileBox.TextChanged += Opt_Changed;
        BootWriteBtn.Click += BootWrite_Click;
        BootClearBtn.Click += BootClear_Click;
        FormatSideBox.SelectionChanged += Opt_Changed;
        BothSidesCheck.Checked += Opt_Changed;
        BothSidesCheck.Unchecked += Opt_Changed;
        HfreqCheck.Checked += Opt_Changed;
        HfreqCheck.Unchecked += Opt_Changed;
        EraseRevsBox.TextChanged += Opt_Changed;
        EraseCyclesBox.TextChanged += Opt_Changed;
        EraseFromBox.TextChanged += Opt_Changed;
        EraseToBox.TextChanged += Opt_Changed;
        EraseHeadsBox.SelectionChanged += Opt_Changed;
        Fill(ErasePanel, FormatRadio, EraseOnlyRadio, EraseSeriesCheck,
            Fill(FormatOptions, FormatVerifyCheck, FsBox, VolNameLabel,
                Fill(VolNamePanel, Fill(IdPanel, VolIdBox), VolNameBox),
                Fill(BootPanel, BootCaption, BootBox, Fill(BootFilePanel, browseBootBtn, BootFileBox), BootHint,
                    BootOnlyCaption, BootOnlyHint, BootWriteBtn, BootClearBtn),
                Fill(FormatSidePanel, FormatSideBox, FormatSidesHint)),
            EraseCaption, BothSidesCheck,
            Fill(EraseExpert, HfreqCheck, EraseRevsBox, EraseCyclesBox, EraseFromBox, EraseToBox, EraseHeadsLabel,
                EraseHeadsBox, EraseExtraBox),
            EraseWarn);

        // ---- disk expert --------------------------------------------------------
        StepBox.SelectionChanged += Opt_Changed;
        Head0OffBox.TextChanged += Opt_Changed;
        Head1OffBox.TextChanged += Opt_Changed;
        var browseDiskdefsBtn = ClickButton(BrowseDiskdefs_Click);
        DiskdefsBox.TextChanged += Opt_Changed;
        HardSectorsCheck.Checked += Opt_Changed;
        HardSectorsCheck.Unchecked += Opt_Changed;
        ReverseCheck.Checked += Opt_Changed;
        ReverseCheck.Unchecked += Opt_Changed;
        Tg43Check.Checked += Opt_Changed;
        Tg43Check.Unchecked += Opt_Changed;
        Fill(DiskExpert, StepBox, Head0OffBox, Head1OffBox, DiskdefsLabel,
            Fill(DiskdefsPanel, browseDiskdefsBtn, DiskdefsBox),
            Fill(DiskExpertChecks, HardSectorsCheck, ReverseCheck, Tg43Check));

        OptionsScroll.Content = Fill(new StackPanel(), VirusPanel, ReadPanel, WritePanel, ErasePanel, DiskExpert, BasicHint);

        var actions = DockTop(Fill(new DockPanel(), SystemAccent, ThemeToggle, ModeToggle,
            Fill(SystemTiles, SysAmiga, SysC64, SysAtari, SysApple2, SysOther),
            Fill(ActionTabs, TabRead, TabWrite, TabErase, TabVirus),
            StopBtn, ActionBtn, copyCmdBtn, CmdPreview, OptionsScroll));

        // ---- drive view, track map, content ------------------------------------
        MapDock.SizeChanged += MapDock_SizeChanged;
        Fill(MapDock, Fill(MapSide, Legend, HoverText), Map);
        OpenFolderBtn.Click += OpenFolder_Click;
        EmuBtn.Click += Emulator_Click;
        EmuBtn.Content = EmuBtnText;
        DirBtn.Click += Directory_Click;
        DbOpenBtn.Click += DbOpen_Click;
        DbPanel.Child = Fill(new StackPanel(), DbOpenBtn, DbTitle, DbText);
        C64Screen.Child = C64Text;

        var content = DockTop(Fill(new DockPanel(), DriveImg, MapSubtitle, MapSummary, MapDock, OpenFolderBtn,
            EmuBtn, DirBtn, ContentTitle, ContentSummary, FactsPanel, ContentNote, DbPanel, DeviceWatermark,
            ContentEmpty, AmigaList, C64Screen));

        // ---- log and status -----------------------------------------------------
        LogExpander.Content = DockTop(Fill(new DockPanel(),
            ClickButton(CopyLog_Click), ClickButton(ClearLog_Click), LogBox));
        var status = Fill(new DockPanel(), ElapsedText, Prog, StatusLine);

        var root = Fill(new DockPanel(), menu, status, LogExpander, Sidebar, actions, content);
        DockPanel.SetDock(menu, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        DockPanel.SetDock(LogExpander, Dock.Bottom);
        DockPanel.SetDock(Sidebar, Dock.Left);
        DockPanel.SetDock(actions, Dock.Left);
        Content = root;
    }
}
