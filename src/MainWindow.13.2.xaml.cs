/*
 * Builds the main window's entire WPF visual tree in code. InitializeComponent creates the
 * controls, stores the ones needed later in internal fields, subscribes their events to handlers
 * in the rest of the partial class, and nests them through small factory helpers. The layout has a
 * top menu, a bottom status bar with a log expander, and a left sidebar. A two-column grid holds
 * the options on the left and the disk view on the right. The fields stay null until
 * InitializeComponent runs, so any code that reads them must run after it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using RetroFluxer.Controls;

namespace RetroFluxer
{
    public partial class MainWindow : Window, IDriveHost
    {
        internal MenuItem VirtualDriveMenu;
        internal DockPanel Sidebar, CopySourcePanel, VolNamePanel, BootFilePanel, DiskdefsPanel, MapDock;
        internal Canvas XmasHat;
        internal TextBlock XmasGreeting, VersionText, StatusText, DeviceInfo, DevicesText, DriveHint, DriveSoundVolText, CopyHint, CopyNormalSub, CopyRawSub,
            ProtectionHint, IpfHint, ExtText, FlippyHint, RetriesLabel, SeekRetriesLabel, ReadHeadsLabel, AdjustSpeedLabel, PllLabel, FluxReadDefaults,
            WriteFormatHint, WriteSideHint, WriteProtectionHint, FluxWriteDefaults, WriteHeadsLabel, VolNameLabel, BootCaption, BootHint, BootOnlyCaption, BootOnlyHint,
            FormatSidesHint, EraseCaption, EraseHeadsLabel, EraseWarn, DiskdefsLabel, BasicHint, MapSubtitle, MapSummary, HoverText, EmuBtnText,
            ContentTitle, ContentSummary, ContentNote, DbTitle, DbText, ContentEmpty, C64Text, ElapsedText, StatusLine;
        internal Button RefreshBtn, CopyNormalBtn, CopyRawBtn, CopyWizardBtn, StopBtn, ActionBtn, VirusRepair, EjectBtn, WriteOnlineArchivesBtn,
            BootWriteBtn, BootClearBtn, OpenFolderBtn, EmuBtn, DirBtn, DbOpenBtn;
        internal Ellipse StatusDot;
        internal ComboBox PortBox, DriveTypeBox, DensityBox, CopySourceBox, CopyTargetBox, ProtectionBox, ImageTypeBox, IpfFormatBox, ReadSideBox, ReadHeadsBox,
            FluxHalfBox, WriteFormatBox, WriteSideBox, WriteProtectionBox, WriteHeadsBox, FsBox, BootBox, FormatSideBox, EraseHeadsBox, StepBox;
        /// <summary>
        /// DriveButtons holds six unnamed radio buttons that all report to Drive_Checked, so that
        /// handler has to work out which drive was chosen from the sender.
        /// </summary>
        internal UniformGrid DriveButtons, PllPanel;
        internal StackPanel FlippyDrivePanel, FlippyDriveOptions, DriveSoundPanel, SystemTiles, ActionTabs, VirusPanel, ReadPanel, ProfileList, OtherFormatPanel,
            ProtectionPanel, IpfPanel, IpfFormatPanel, SeriesPanel, ReadSidePanel, FlippyPanel, ReadExpert, ReadFluxExpert, WritePanel, WriteSide2Panel,
            WriteFile2Panel, WriteProtectionPanel, WriteFluxExpert, WriteGwOptions, WriteExpert, ErasePanel, FormatOptions, IdPanel, BootPanel, FormatSidePanel,
            EraseExpert, DiskExpert, DiskExpertChecks, MapSide;
        internal CheckBox FlippyDriveCheck, DriveSoundCheck, RawCheck, KeepScpCheck, SeriesCheck, FlippyCheck, HswapCheck, FluxEraseFirstCheck, FluxHfreqCheck,
            FluxVerifyCheck, VerifyCheck, EraseFirstCheck, WriteHfreqCheck, PreEraseCheck, EraseEmptyCheck, BothSidesCheck, HfreqCheck, HardSectorsCheck,
            ReverseCheck, Tg43Check;
        internal TextBox FlippyOffsetBox, CmdPreview, VirusReport, FormatSearch, FolderBox, FileNameBox, SeriesNum, RetriesBox, SeekRetriesBox, RevsBox,
            ReadFromBox, ReadToBox, AdjustSpeedBox, PllPeriodBox, PllPhaseBox, PllLowpassBox, ReadExtraBox, FluxStartBox, FluxEndBox, FluxRevsBox,
            FluxReadRetriesBox, WriteFileBox, WriteFile2Box, FluxWriteRetriesBox, WriteRetriesBox, PrecompBox, WriteFromBox, WriteToBox, WriteExtraBox,
            VolIdBox, VolNameBox, BootFileBox, EraseRevsBox, EraseCyclesBox, EraseFromBox, EraseToBox, EraseExtraBox, Head0OffBox, Head1OffBox,
            DiskdefsBox, LogBox;
        internal Slider DriveSoundSlider;
        internal Border CopyCard, ToolsCard, SystemAccent, DbPanel, C64Screen;
        internal ToggleButton ThemeToggle, ModeToggle;
        internal RadioButton SysAmiga, SysC64, SysAtari, SysApple2, SysOther, TabRead, TabWrite, TabErase, TabVirus, FormatRadio, EraseOnlyRadio;
        internal ScrollViewer OptionsScroll;
        internal ListBox FormatList;
        internal ComboBoxItem BootStdItem;
        internal RetroFluxer.Controls.DriveView DriveImg;
        internal RetroFluxer.Controls.TrackMap Map;
        internal WrapPanel Legend, FactsPanel;
        internal Image DeviceWatermark;
        internal ListView AmigaList;
        internal Expander LogExpander;
        internal ProgressBar Prog;

        /// <summary>
        /// VirtualDriveMenu is built before the menu because it is both placed in the File items
        /// and kept as a field. Radio buttons without a GroupName are grouped by their parent panel
        /// in WPF, so the drive grid, system tiles, action tabs and the Format/Erase-only pair each
        /// form their own exclusive set.
        /// </summary>
        public void InitializeComponent()
        {
            VirtualDriveMenu = Item("Virtual drive", VirtualDrive_Click);
            var menu = new Menu
            {
                Items =
                {
                    new MenuItem
                    {
                        Header = "_File",
                        Items =
                        {
                            Item("Open image", OpenImage_Click), Item("Analyze SCP", AnalyzeScp_Click), Item("Disk X-ray", DiskXray_Click), Item("Series", Series_Click),
                            Item("Drive check", DriveCheck_Click), Item("Collection", Collection_Click), Item("Viewer", OpenViewer_Click), Item("Settings", Settings_Click),
                            VirtualDriveMenu, Item("Exit", Exit_Click)
                        }
                    },
                    new MenuItem
                    {
                        Header = "_Help",
                        Items = { Item("Manual", Manual_Click), Item("Check for updates", CheckUpdates_Click), Item("Website", Website_Click), Item("Donate", Donate_Click), Item("About", About_Click) }
                    }
                }
            };

            Sidebar = Fill(new DockPanel { LastChildFill = false },
                XmasHat = new Canvas(),
                XmasGreeting = new TextBlock(),
                Btn("Settings", Settings_Click),
                VersionText = new TextBlock(),
                RefreshBtn = Btn("Refresh", Refresh_Click),
                StatusDot = new Ellipse { Width = 10, Height = 10 },
                StatusText = new TextBlock(),
                DeviceInfo = new TextBlock(),
                DevicesText = new TextBlock(),
                PortBox = Combo(PortBox_SelectionChanged),
                DriveButtons = Fill(new UniformGrid(), Radio(Drive_Checked), Radio(Drive_Checked), Radio(Drive_Checked), Radio(Drive_Checked), Radio(Drive_Checked), Radio(Drive_Checked)),
                DriveTypeBox = Combo(DriveTypeBox_SelectionChanged),
                DensityBox = Combo(DensityBox_SelectionChanged),
                DriveHint = new TextBlock(),
                FlippyDrivePanel = Fill(new StackPanel(), FlippyDriveCheck = OptCheck(), FlippyDriveOptions = Fill(new StackPanel(), FlippyOffsetBox = OptBox())),
                DriveSoundPanel = Fill(new StackPanel(), DriveSoundCheck = new CheckBox(), DriveSoundVolText = new TextBlock(), DriveSoundSlider = new Slider()),
                CopyCard = new Border
                {
                    Child = Fill(new StackPanel(),
                        CopyHint = new TextBlock(),
                        CopySourcePanel = Fill(new DockPanel(), CopySourceBox = Combo(CopySource_Changed)),
                        CopyTargetBox = Combo(CopyTarget_Changed),
                        CopyNormalBtn = Btn(CopyNormalSub = new TextBlock(), CopyNormal_Click),
                        CopyRawBtn = Btn(CopyRawSub = new TextBlock(), CopyRaw_Click),
                        CopyWizardBtn = Btn("Copy wizard", CopyWizard_Click))
                },
                ToolsCard = new Border
                {
                    Child = Fill(new WrapPanel(),
                        Btn("Check protection", CheckProtection_Click), Btn("Protection database", ProtectionDb_Click), Btn("Analyze tracks", AnalyzeTracks_Click),
                        Btn("Disk X-ray", DiskXray_Click), Btn("Series", Series_Click), Btn("Disk test", DiskTest_Click), Btn("Drive check", DriveCheck_Click),
                        Btn("RPM", Rpm_Click), Btn("Clean", Clean_Click), Btn("Seek 0", Seek0_Click), Btn("Reset", Reset_Click),
                        Btn("Collection", Collection_Click), Btn("Open image", OpenImage_Click))
                });
            foreach (UIElement child in Sidebar.Children) DockPanel.SetDock(child, Dock.Top);
            DriveSoundCheck.Checked += DriveSound_Changed;
            DriveSoundCheck.Unchecked += DriveSound_Changed;
            DriveSoundSlider.ValueChanged += DriveSoundVolume_Changed;
            DriveSoundSlider.PreviewMouseLeftButtonUp += DriveSoundVolume_Preview;

            SystemAccent = new Border
            {
                Child = Fill(new StackPanel(),
                    ThemeToggle = Toggle(ThemeToggle_Changed),
                    ModeToggle = Toggle(ModeToggle_Changed),
                    SystemTiles = Fill(new StackPanel { Orientation = Orientation.Horizontal },
                        SysAmiga = Radio(System_Checked), SysC64 = Radio(System_Checked), SysAtari = Radio(System_Checked), SysApple2 = Radio(System_Checked), SysOther = Radio(System_Checked)))
            };
            SysAmiga.Click += AmigaSceneClick;
            ActionTabs = Fill(new StackPanel { Orientation = Orientation.Horizontal },
                TabRead = Radio(Tab_Checked), TabWrite = Radio(Tab_Checked), TabErase = Radio(Tab_Checked), TabVirus = Radio(Tab_Checked));
            var actionRow = Fill(new DockPanel(), StopBtn = Btn("Stop", Stop_Click), ActionBtn = Btn("Start", Action_Click), Btn("Copy", CopyCmd_Click), CmdPreview = new TextBox());

            VirusPanel = Fill(new StackPanel(),
                Btn("Scan disk", ScanDisk_Click), Btn("Scan image", ScanImage_Click),
                VirusReport = new TextBox(),
                VirusRepair = Btn("Repair boot block", RepairBoot_Click));

            FormatList = new ListBox();
            FormatList.SelectionChanged += FormatList_SelectionChanged;
            ReadPanel = Fill(new StackPanel(),
                ProfileList = new StackPanel(),
                OtherFormatPanel = Fill(new StackPanel(), FormatSearch = Box(FormatSearch_TextChanged), FormatList),
                ProtectionPanel = Fill(new StackPanel(), ProtectionBox = Combo(Protection_Changed), ProtectionHint = new TextBlock()),
                ImageTypeBox = Combo(ImageTypeBox_SelectionChanged),
                RawCheck = OptCheck(),
                IpfPanel = Fill(new StackPanel(), KeepScpCheck = OptCheck(), IpfFormatPanel = Fill(new StackPanel(), IpfFormatBox = OptCombo(), IpfHint = new TextBlock())),
                Fill(new DockPanel(), Btn("Browse", BrowseFolder_Click), FolderBox = OptBox()),
                Fill(new DockPanel(), ExtText = new TextBlock(), FileNameBox = OptBox()),
                SeriesCheck = OptCheck(),
                SeriesPanel = Fill(new StackPanel(), SeriesNum = OptBox()),
                FlippyCheck = OptCheck(),
                ReadSidePanel = Fill(new StackPanel(), ReadSideBox = OptCombo()),
                FlippyPanel = Fill(new StackPanel(), FlippyHint = new TextBlock()),
                ReadExpert = Fill(new StackPanel(),
                    RetriesLabel = new TextBlock(), RetriesBox = OptBox(),
                    SeekRetriesLabel = new TextBlock(), SeekRetriesBox = OptBox(),
                    RevsBox = OptBox(), ReadFromBox = OptBox(), ReadToBox = OptBox(),
                    ReadHeadsLabel = new TextBlock(), ReadHeadsBox = OptCombo(),
                    AdjustSpeedLabel = new TextBlock(), AdjustSpeedBox = OptBox(),
                    PllLabel = new TextBlock(),
                    PllPanel = Fill(new UniformGrid(), PllPeriodBox = OptBox(), PllPhaseBox = OptBox(), PllLowpassBox = OptBox()),
                    ReadExtraBox = new TextBox(),
                    HswapCheck = OptCheck()),
                ReadFluxExpert = Fill(new StackPanel(),
                    FluxStartBox = OptBox(), FluxEndBox = OptBox(), FluxRevsBox = OptBox(), FluxReadRetriesBox = OptBox(),
                    FluxHalfBox = OptCombo(), FluxReadDefaults = new TextBlock()));

            WritePanel = Fill(new StackPanel(),
                Fill(new DockPanel(), EjectBtn = Btn("Eject", EjectImage_Click), Btn("Browse", BrowseImage_Click), WriteFileBox = Box(WriteFile_Changed)),
                WriteOnlineArchivesBtn = Btn("Online archives", OnlineArchivesClick),
                WriteFormatBox = OptCombo(), WriteFormatHint = new TextBlock(),
                WriteSide2Panel = Fill(new StackPanel(), WriteSideBox = OptCombo()),
                WriteFile2Panel = Fill(new StackPanel(), Fill(new DockPanel(), Btn("Browse", BrowseImage2_Click), WriteFile2Box = Box(WriteFile2_Changed))),
                WriteSideHint = new TextBlock(),
                WriteProtectionPanel = Fill(new StackPanel(), WriteProtectionBox = Combo(Protection_Changed), WriteProtectionHint = new TextBlock()),
                WriteFluxExpert = Fill(new StackPanel(),
                    FluxWriteRetriesBox = OptBox(), FluxEraseFirstCheck = OptCheck(), FluxHfreqCheck = OptCheck(), FluxVerifyCheck = OptCheck(),
                    FluxWriteDefaults = new TextBlock()),
                WriteGwOptions = Fill(new StackPanel(),
                    VerifyCheck = OptCheck(),
                    WriteExpert = Fill(new StackPanel(),
                        EraseFirstCheck = OptCheck(), WriteHfreqCheck = OptCheck(), PreEraseCheck = OptCheck(), EraseEmptyCheck = OptCheck(),
                        WriteRetriesBox = OptBox(), PrecompBox = OptBox(), WriteFromBox = OptBox(), WriteToBox = OptBox(),
                        WriteHeadsLabel = new TextBlock(), WriteHeadsBox = OptCombo(),
                        WriteExtraBox = new TextBox())));

            ErasePanel = Fill(new StackPanel(),
                Fill(new StackPanel { Orientation = Orientation.Horizontal }, FormatRadio = Radio(Opt_Changed), EraseOnlyRadio = Radio(Opt_Changed)),
                FormatOptions = Fill(new StackPanel(),
                    FsBox = OptCombo(),
                    VolNameLabel = new TextBlock(),
                    VolNamePanel = Fill(new DockPanel(), IdPanel = Fill(new StackPanel(), VolIdBox = OptBox()), VolNameBox = OptBox()),
                    BootPanel = Fill(new StackPanel(),
                        BootCaption = new TextBlock(),
                        BootBox = OptCombo(),
                        BootFilePanel = Fill(new DockPanel(), Btn("Browse", BrowseBoot_Click), BootFileBox = OptBox()),
                        BootHint = new TextBlock())),
                BootOnlyCaption = new TextBlock(),
                BootOnlyHint = new TextBlock(),
                BootWriteBtn = Btn("Write boot block", BootWrite_Click),
                BootClearBtn = Btn("Clear boot block", BootClear_Click),
                FormatSidePanel = Fill(new StackPanel(), FormatSideBox = OptCombo(), FormatSidesHint = new TextBlock()),
                EraseCaption = new TextBlock(),
                BothSidesCheck = OptCheck(),
                EraseExpert = Fill(new StackPanel(),
                    HfreqCheck = OptCheck(),
                    EraseRevsBox = OptBox(), EraseCyclesBox = OptBox(), EraseFromBox = OptBox(), EraseToBox = OptBox(),
                    EraseHeadsLabel = new TextBlock(), EraseHeadsBox = OptCombo(),
                    EraseExtraBox = new TextBox()),
                EraseWarn = new TextBlock());
            BootBox.Items.Add(BootStdItem = new ComboBoxItem());

            DiskExpert = Fill(new StackPanel(),
                StepBox = OptCombo(),
                Head0OffBox = OptBox(), Head1OffBox = OptBox(),
                DiskdefsLabel = new TextBlock(),
                DiskdefsPanel = Fill(new DockPanel(), Btn("Browse", BrowseDiskdefs_Click), DiskdefsBox = OptBox()),
                DiskExpertChecks = Fill(new StackPanel(), HardSectorsCheck = OptCheck(), ReverseCheck = OptCheck(), Tg43Check = OptCheck()));
            BasicHint = new TextBlock();
            OptionsScroll = new ScrollViewer { Content = Fill(new StackPanel(), VirusPanel, ReadPanel, WritePanel, ErasePanel, DiskExpert, BasicHint) };

            var options = Fill(new DockPanel(), Docked(SystemAccent, Dock.Top), Docked(ActionTabs, Dock.Top), Docked(actionRow, Dock.Top), OptionsScroll);

            DriveImg = new RetroFluxer.Controls.DriveView();
            MapDock = Fill(new DockPanel(),
                MapSide = Fill(new StackPanel(), Legend = new WrapPanel(), HoverText = new TextBlock()),
                Map = new RetroFluxer.Controls.TrackMap());
            MapDock.SizeChanged += MapDock_SizeChanged;
            var view = Fill(new StackPanel(),
                DriveImg,
                MapSubtitle = new TextBlock(),
                MapSummary = new TextBlock(),
                MapDock,
                Fill(new StackPanel { Orientation = Orientation.Horizontal },
                    OpenFolderBtn = Btn("Open folder", OpenFolder_Click),
                    EmuBtn = Btn(EmuBtnText = new TextBlock(), Emulator_Click),
                    DirBtn = Btn("Directory", Directory_Click)),
                ContentTitle = new TextBlock(),
                ContentSummary = new TextBlock(),
                FactsPanel = new WrapPanel(),
                ContentNote = new TextBlock(),
                DbPanel = new Border { Child = Fill(new StackPanel(), DbOpenBtn = Btn("Open", DbOpen_Click), DbTitle = new TextBlock(), DbText = new TextBlock()) },
                DeviceWatermark = new Image(),
                ContentEmpty = new TextBlock(),
                AmigaList = new ListView(),
                C64Screen = new Border { Child = C64Text = new TextBlock() });

            var main = new Grid();
            main.ColumnDefinitions.Add(new ColumnDefinition());
            main.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(view, 1);
            main.Children.Add(options);
            main.Children.Add(view);

            LogExpander = new Expander
            {
                Content = Fill(new DockPanel(),
                    Docked(Fill(new StackPanel { Orientation = Orientation.Horizontal }, Btn("Copy", CopyLog_Click), Btn("Clear", ClearLog_Click)), Dock.Top),
                    LogBox = new TextBox())
            };
            var statusBar = Fill(new DockPanel(), ElapsedText = new TextBlock(), Prog = new ProgressBar { Width = 200 }, StatusLine = new TextBlock());

            Content = Fill(new DockPanel(),
                Docked(menu, Dock.Top),
                Docked(statusBar, Dock.Bottom),
                Docked(LogExpander, Dock.Bottom),
                Docked(Sidebar, Dock.Left),
                main);
        }

        /// <summary>
        /// Adds children in argument order and returns the same panel, so calls can nest and assign
        /// fields inline.
        /// </summary>
        private static T Fill<T>(T panel, params UIElement[] children) where T : Panel
        {
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }
        /// <summary>
        /// Docking order matters in a DockPanel. In the window content the status bar is docked to
        /// the bottom before the log expander, so it sits below it. The final undocked grid fills
        /// the remaining space because LastChildFill defaults to true.
        /// </summary>
        private static T Docked<T>(T element, Dock dock) where T : UIElement { DockPanel.SetDock(element, dock); return element; }
        private static MenuItem Item(string header, RoutedEventHandler click) { var item = new MenuItem { Header = header }; item.Click += click; return item; }
        /// <summary>
        /// Content is an object so a caption can be a string or a TextBlock kept in a field
        /// (CopyNormalSub, EmuBtnText) for later relabelling.
        /// </summary>
        private static Button Btn(object content, RoutedEventHandler click) { var button = new Button { Content = content }; button.Click += click; return button; }
        private static RadioButton Radio(RoutedEventHandler check) { var radio = new RadioButton(); radio.Checked += check; return radio; }
        /// <summary>
        /// Checked and Unchecked share one handler, so the handler must read IsChecked to know the
        /// new state.
        /// </summary>
        private static ToggleButton Toggle(RoutedEventHandler changed) { var toggle = new ToggleButton(); toggle.Checked += changed; toggle.Unchecked += changed; return toggle; }
        private static ComboBox Combo(SelectionChangedEventHandler changed) { var box = new ComboBox(); box.SelectionChanged += changed; return box; }
        private static TextBox Box(TextChangedEventHandler changed) { var box = new TextBox(); box.TextChanged += changed; return box; }
        /// <summary>
        /// OptCheck, OptCombo and OptBox all route to Opt_Changed. Because it serves as a
        /// RoutedEventHandler, SelectionChangedEventHandler and TextChangedEventHandler, its
        /// signature must accept all three argument types.
        /// </summary>
        private CheckBox OptCheck() { var check = new CheckBox(); check.Checked += Opt_Changed; check.Unchecked += Opt_Changed; return check; }
        private ComboBox OptCombo() => Combo(Opt_Changed);
        private TextBox OptBox() => Box(Opt_Changed);
    }
}
