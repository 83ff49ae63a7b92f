/*
 * Builds the main window's whole control tree in code: the fields create every named control up
 * front, and InitializeComponent wires their handlers, fills the choice boxes, nests the panels
 * with Fill and DockTop, and sets a root DockPanel as the window's Content. Each fixed caption is
 * registered in German through Text into _texts. ApplyTexts translates them all with Loc.Tr once
 * the tree is built, and again on every Loc.Changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    // ===================== layout =====================

    internal MenuItem VirtualDriveMenu = new();

    /// <summary>
    /// Sidebar's children are all docked top by DockTop, and the root docks Sidebar itself to the
    /// left.
    /// </summary>
    internal DockPanel Sidebar = new(), CopySourcePanel = new(), VolNamePanel = new(), BootFilePanel = new(),
        DiskdefsPanel = new(), MapDock = new();

    internal Canvas XmasHat = new();

    /// <summary>
    /// Only the TextBlocks listed at the end of InitializeComponent get a fixed caption here; the
    /// rest start empty. CopyNormalSub, CopyRawSub and EmuBtnText become the Content of their
    /// buttons.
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

    /// <summary>
    /// CopyNormalBtn, CopyRawBtn and EmuBtn hold a TextBlock as Content, so they carry no caption
    /// of their own in _texts.
    /// </summary>
    internal Button RefreshBtn = new(), CopyNormalBtn = new(), CopyRawBtn = new(), CopyWizardBtn = new(),
        StopBtn = new(), ActionBtn = new(), VirusRepair = new(), EjectBtn = new(), WriteOnlineArchivesBtn = new(),
        BootWriteBtn = new(), BootClearBtn = new(), OpenFolderBtn = new(), EmuBtn = new(), DirBtn = new(),
        DbOpenBtn = new();

    internal Ellipse StatusDot = new();

    /// <summary>
    /// Boxes passed to Choices start with their first item selected; the others get no items in
    /// this code.
    /// </summary>
    internal ComboBox PortBox = new(), DriveTypeBox = new(), DensityBox = new(), CopySourceBox = new(),
        CopyTargetBox = new(), ProtectionBox = new(), ImageTypeBox = new(), IpfFormatBox = new(),
        ReadSideBox = new(), ReadHeadsBox = new(), FluxHalfBox = new(), WriteFormatBox = new(),
        WriteSideBox = new(), WriteProtectionBox = new(), WriteHeadsBox = new(), FsBox = new(), BootBox = new(),
        FormatSideBox = new(), EraseHeadsBox = new(), StepBox = new();

    internal UniformGrid DriveButtons = new(), PllPanel = new();

    /// <summary>
    /// VirusPanel, ReadPanel, WritePanel, ErasePanel and DiskExpert are stacked together inside
    /// OptionsScroll.
    /// </summary>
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

    /// <summary>
    /// The tool groups carry their field name as Name, which OpenToolGroups stores.
    /// </summary>
    internal Expander ToolsDisk = new() { Name = nameof(ToolsDisk) }, ToolsDrive = new() { Name = nameof(ToolsDrive) },
        ToolsImages = new() { Name = nameof(ToolsImages) }, ToolsCollection = new() { Name = nameof(ToolsCollection) },
        LogExpander = new();

    internal ToggleButton ThemeToggle = new(), ModeToggle = new();

    /// <summary>
    /// SysAmiga also handles Click, which is raised on every click, even when it is already
    /// checked; Checked is raised only when the state changes.
    /// </summary>
    internal RadioButton SysAmiga = new(), SysC64 = new(), SysAtari = new(), SysApple2 = new(), SysOther = new(),
        TabRead = new(), TabWrite = new(), TabErase = new(), TabVirus = new(), FormatRadio = new(),
        EraseOnlyRadio = new();

    internal ScrollViewer OptionsScroll = new();
    internal ListBox FormatList = new();
    /// <summary>
    /// Added here as the second item of BootBox, after "none", which UpdateAll selects in its place
    /// on the Atari.
    /// </summary>
    internal ComboBoxItem BootStdItem = new();
    internal DriveView DriveImg = new();
    internal TrackMap Map = new();
    internal WrapPanel Legend = new(), FactsPanel = new();
    internal Image DeviceWatermark = new();
    internal ListView AmigaList = new();
    internal ProgressBar Prog = new();

    /// <summary>
    /// The caption is registered through Text, so it is translated like any other fixed text.
    /// </summary>
    private MenuItem MenuEntry(string de, RoutedEventHandler click) { var m = Text(new MenuItem(), de); m.Click += click; return m; }

    private Button ClickButton(string de, RoutedEventHandler click) { var b = Text(new Button(), de); b.Click += click; return b; }

    /// <summary>
    /// All six drive radios share one parent, so checking one unchecks the others. That is why only
    /// Checked is handled. The drive's name is its text and its Tag (ConfiguredDrive).
    /// </summary>
    private static RadioButton DriveRadio(string drive, RoutedEventHandler check) { var r = new RadioButton { Content = drive, Tag = drive }; r.Checked += check; return r; }

    /// <summary>
    /// Each control with a fixed text and that text in German. ApplyTexts sets them through
    /// Loc.Tr when the layout is built and again on every language switch.
    /// </summary>
    private readonly List<(FrameworkElement Control, string De)> _texts = new();

    /// <summary>
    /// Returns the same control, so registration can be nested inside Fill and Choices calls.
    /// </summary>
    private T Text<T>(T control, string de) where T : FrameworkElement { _texts.Add((control, de)); return control; }

    private void ApplyTexts()
    {
        // The order of the cases matters. Expander derives from HeaderedContentControl, which
        // derives from ContentControl, so its header case must come before ContentControl. If it
        // did not, the Expander's button stack would be replaced by the caption. Controls matching
        // no case are skipped.
        foreach (var (c, de) in _texts)
            switch (c)
            {
                // MenuItem is a HeaderedItemsControl, not a ContentControl, so it needs its own
                // case.
                case HeaderedItemsControl m: m.Header = Loc.Tr(de); break;
                case HeaderedContentControl h: h.Header = Loc.Tr(de); break;
                // Buttons, checkboxes, radios, toggles and ComboBoxItems all land here.
                case ContentControl b: b.Content = Loc.Tr(de); break;
                case TextBlock t: t.Text = Loc.Tr(de); break;
            }
    }

    /// <summary>
    /// One item per value the code reads from the box's Tag; the first, the readers' default, is
    /// selected.
    /// </summary>
    private void Choices(ComboBox box, params (string Tag, string De)[] items)
    {
        foreach (var (tag, de) in items) box.Items.Add(Text(new ComboBoxItem { Tag = tag }, de));
        // InitializeComponent attaches SelectionChanged before calling Choices, so this first
        // selection already raises the box's handler. BootBox gets Choices twice, with BootStdItem
        // added in between. It ends as none, std, rf, file, and "none" stays selected.
        box.SelectedIndex = 0;
    }

    /// <summary>
    /// Adds the children in order and returns the panel with its own type, so calls nest. Each
    /// element can have only one parent panel.
    /// </summary>
    private static T Fill<T>(T panel, params UIElement[] children) where T : Panel
    {
        foreach (var c in children) panel.Children.Add(c);
        return panel;
    }

    private static T DockTop<T>(T panel) where T : DockPanel
    {
        // Affects only the children present at the call, so it must follow Fill. With
        // LastChildFill on by default, the last child fills the rest of the space: for example
        // OptionsScroll in the actions panel, and C64Screen in the content panel.
        foreach (UIElement c in panel.Children) DockPanel.SetDock(c, Dock.Top);
        return panel;
    }

    /// <summary>
    /// Menu and sidebar entries for the same action are separate MenuItem and Button instances,
    /// since one element cannot sit in two places. Likewise flippySides and heads are reused for
    /// several boxes, but Choices builds new items each time. The root docks, in order: menu top,
    /// status bottom, log bottom, sidebar left, actions left, with content filling the rest.
    /// Loc.Changed runs ApplyTexts through Dispatcher.Invoke, so the texts are set on the window's
    /// thread whichever thread raises the event.
    /// </summary>
    private void InitializeComponent()
    {
        // ---- menu -------------------------------------------------------------
        VirtualDriveMenu.Click += VirtualDrive_Click;
        var menu = new Menu();
        // Between File and Help the entries are grouped like the tool groups of the sidebar.
        foreach (var (header, entries) in new (string, MenuItem[])[]
        {
            ("_Datei", new[] { MenuEntry("Abbild ansehen", OpenImage_Click), MenuEntry("Viewer öffnen", OpenViewer_Click),
                MenuEntry("Einstellungen", Settings_Click), VirtualDriveMenu, MenuEntry("Beenden", Exit_Click) }),
            ("D_iskette", new[] { MenuEntry("Diskettenformat erkennen", Format_Click),
                MenuEntry("Auf Kopierschutz prüfen", CheckProtection_Click), MenuEntry("Spuren analysieren", AnalyzeTracks_Click),
                MenuEntry("Disketten-Röntgen", DiskXray_Click), MenuEntry("Serien-Sicherung", Series_Click),
                MenuEntry("Serien-Schreiben", SeriesWrite_Click), MenuEntry("Diskettenzustand prüfen", DiskTest_Click) }),
            ("_Laufwerk", new[] { MenuEntry("Laufwerks-Check", DriveCheck_Click), MenuEntry("Drehzahl messen", Rpm_Click),
                MenuEntry("Laufwerk reinigen", Clean_Click), MenuEntry("Kopf auf Spur 0", Seek0_Click),
                MenuEntry("Gerät zurücksetzen", Reset_Click) }),
            ("_Abbilder", new[] { MenuEntry("Abbild ansehen", OpenImage_Click), MenuEntry("Umwandeln", Convert_Click),
                MenuEntry("SCP-Datei analysieren", AnalyzeScp_Click), MenuEntry("Flux-Abbild in STX umwandeln", FluxToStx_Click) }),
            ("_Sammlung", new[] { MenuEntry("Sammlung", Collection_Click), MenuEntry("Kopierschutz-Datenbank", ProtectionDb_Click),
                MenuEntry("Etiketten drucken", Labels_Click) }),
            ("_Hilfe", new[] { MenuEntry("Handbuch", Manual_Click), MenuEntry("Nach Updates suchen", CheckUpdates_Click),
                MenuEntry("Problembericht", Report_Click), MenuEntry("Webseite", Website_Click), MenuEntry("Spenden", Donate_Click),
                MenuEntry("Über RetroFluxer", About_Click) })
        })
        {
            var group = Text(new MenuItem(), header);
            foreach (var item in entries) group.Items.Add(item);
            menu.Items.Add(group);
        }

        // ---- sidebar: device, drive, copy, tools -------------------------------
        var settingsBtn = ClickButton("Einstellungen", Settings_Click);
        RefreshBtn.Click += Refresh_Click;
        PortBox.SelectionChanged += PortBox_SelectionChanged;
        Fill(DriveButtons,
            DriveRadio("A", Drive_Checked), DriveRadio("B", Drive_Checked), DriveRadio("0", Drive_Checked),
            DriveRadio("1", Drive_Checked), DriveRadio("2", Drive_Checked), DriveRadio("3", Drive_Checked));
        DriveTypeBox.SelectionChanged += DriveTypeBox_SelectionChanged;
        Choices(DriveTypeBox, ("35", "3,5 Zoll"), ("525_40", "5,25 Zoll 40 Spuren"), ("525_80", "5,25 Zoll 80 Spuren"));
        DensityBox.SelectionChanged += DensityBox_SelectionChanged;
        Choices(DensityBox, ("auto", "Dichte: automatisch"), ("low", "Dichte: niedrig (DD)"), ("high", "Dichte: hoch (HD)"));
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
            ClickButton("Diskettenformat erkennen", Format_Click), ClickButton("Auf Kopierschutz prüfen", CheckProtection_Click),
            ClickButton("Spuren analysieren", AnalyzeTracks_Click), ClickButton("Disketten-Röntgen", DiskXray_Click),
            ClickButton("Serien-Sicherung", Series_Click), ClickButton("Serien-Schreiben", SeriesWrite_Click),
            ClickButton("Diskettenzustand prüfen", DiskTest_Click));
        ToolsDrive.Content = Fill(new StackPanel(),
            ClickButton("Laufwerks-Check", DriveCheck_Click), ClickButton("Drehzahl messen", Rpm_Click),
            ClickButton("Laufwerk reinigen", Clean_Click), ClickButton("Kopf auf Spur 0", Seek0_Click),
            ClickButton("Gerät zurücksetzen", Reset_Click));
        ToolsImages.Content = Fill(new StackPanel(),
            ClickButton("Abbild ansehen", OpenImage_Click), ClickButton("Umwandeln", Convert_Click),
            ClickButton("SCP-Datei analysieren", AnalyzeScp_Click));
        ToolsCollection.Content = Fill(new StackPanel(),
            ClickButton("Sammlung", Collection_Click), ClickButton("Kopierschutz-Datenbank", ProtectionDb_Click),
            ClickButton("Etiketten drucken", Labels_Click));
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
        var copyCmdBtn = ClickButton("Befehl kopieren", CopyCmd_Click);

        // ---- virus page ---------------------------------------------------------
        VirusRepair.Click += RepairBoot_Click;
        Fill(VirusPanel, ClickButton("Diskette prüfen", ScanDisk_Click), ClickButton("ADF prüfen …", ScanImage_Click),
            VirusReport, VirusRepair);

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
        var browseFolderBtn = ClickButton("Ordner wählen …", BrowseFolder_Click);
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
        // Flippy sides are counted from 1 (FlippySideTitle), heads from 0 (RangeText).
        var flippySides = new[] { ("1", "Seite 1"), ("2", "Seite 2"), ("both", "Beide Seiten") };
        var heads = new[] { ("all", "Beide Seiten"), ("0", "Seite 0"), ("1", "Seite 1") };
        Choices(ReadSideBox, flippySides);
        RetriesBox.TextChanged += Opt_Changed;
        SeekRetriesBox.TextChanged += Opt_Changed;
        RevsBox.TextChanged += Opt_Changed;
        ReadFromBox.TextChanged += Opt_Changed;
        ReadToBox.TextChanged += Opt_Changed;
        ReadHeadsBox.SelectionChanged += Opt_Changed;
        Choices(ReadHeadsBox, heads);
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
        Choices(FluxHalfBox, ("", "Halbspuren: wie Verfahren"), ("on", "Halbspuren: ja"), ("off", "Halbspuren: nein"));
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
        var browseImageBtn = ClickButton("Abbild wählen …", BrowseImage_Click);
        WriteFileBox.TextChanged += WriteFile_Changed;
        WriteOnlineArchivesBtn.Click += OnlineArchivesClick;
        WriteFormatBox.SelectionChanged += Opt_Changed;
        WriteSideBox.SelectionChanged += Opt_Changed;
        Choices(WriteSideBox, flippySides);
        var browseImage2Btn = ClickButton("Abbild für Seite 2 wählen …", BrowseImage2_Click);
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
        Choices(WriteHeadsBox, heads);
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
        Choices(BootBox, ("none", "Nicht startfähig"));
        BootStdItem.Tag = "std";
        BootBox.Items.Add(Text(BootStdItem, "Standard-Bootblock"));
        Choices(BootBox, ("rf", "Mit RetroFluxer-Logo"), ("file", "Aus Datei …"));
        var browseBootBtn = ClickButton("Datei wählen …", BrowseBoot_Click);
        BootFileBox.TextChanged += Opt_Changed;
        BootWriteBtn.Click += BootWrite_Click;
        BootClearBtn.Click += BootClear_Click;
        FormatSideBox.SelectionChanged += Opt_Changed;
        Choices(FormatSideBox, flippySides);
        BothSidesCheck.Checked += Opt_Changed;
        BothSidesCheck.Unchecked += Opt_Changed;
        HfreqCheck.Checked += Opt_Changed;
        HfreqCheck.Unchecked += Opt_Changed;
        EraseRevsBox.TextChanged += Opt_Changed;
        EraseCyclesBox.TextChanged += Opt_Changed;
        EraseFromBox.TextChanged += Opt_Changed;
        EraseToBox.TextChanged += Opt_Changed;
        EraseHeadsBox.SelectionChanged += Opt_Changed;
        Choices(EraseHeadsBox, heads);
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
        Choices(StepBox, ("auto", "Schrittweite: automatisch"), ("0", "Schrittweite 0"), ("1", "Schrittweite 1"),
            ("2", "Schrittweite 2 (Doppelschritt)"));
        Head0OffBox.TextChanged += Opt_Changed;
        Head1OffBox.TextChanged += Opt_Changed;
        var browseDiskdefsBtn = ClickButton("Datei wählen …", BrowseDiskdefs_Click);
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
            ClickButton("Kopieren", CopyLog_Click), ClickButton("Leeren", ClearLog_Click), LogBox));
        var status = Fill(new DockPanel(), ElapsedText, Prog, StatusLine);

        var root = Fill(new DockPanel(), menu, status, LogExpander, Sidebar, actions, content);
        DockPanel.SetDock(menu, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        DockPanel.SetDock(LogExpander, Dock.Bottom);
        DockPanel.SetDock(Sidebar, Dock.Left);
        DockPanel.SetDock(actions, Dock.Left);
        Content = root;

        // ---- texts of the named controls that no other code gives one ----------
        foreach (var (control, de) in new (FrameworkElement, string)[]
        {
            (VirtualDriveMenu, "Virtuelles Testlaufwerk"), (RefreshBtn, "Neu suchen"), (FlippyDriveCheck, "Laufwerk mit Flippy-Mod"),
            (DriveSoundCheck, "Laufwerksgeräusche"), (CopyVerifyCheck, "Kopie prüfen"), (CopyWizardBtn, "Kopier-Assistent"),
            (ToolsDisk, "Diskette"), (ToolsDrive, "Laufwerk"), (ToolsImages, "Abbilder"), (ToolsCollection, "Sammlung"),
            (ThemeToggle, "Dunkel"), (ModeToggle, "Expert-Modus"), (SysOther, "Anderes"), (TabRead, "Lesen"),
            (TabWrite, "Schreiben"), (TabErase, "Löschen/Formatieren"), (TabVirus, "Viren"), (StopBtn, "Stopp"),
            (VirusRepair, "Bootblock reparieren"), (RawCheck, "Alle Spuren roh lesen"),
            (KeepScpCheck, "Flux-Abbild (SCP) zusätzlich behalten"), (SeriesCheck, "Diskettenserie"),
            (FlippyCheck, "Wendediskette: beide Seiten lesen"), (NoIndexCheck, "Ohne Indexsignal lesen"),
            (RetriesLabel, "Wiederholungen"), (SeekRetriesLabel, "Positionier-Wiederholungen"), (ReadHeadsLabel, "Seiten"),
            (AdjustSpeedLabel, "Drehzahl ausgleichen auf (U/min)"), (PllLabel, "PLL: Periode %, Phase %, Tiefpass µs"),
            (HswapCheck, "Seitentausch (hswap)"), (EjectBtn, "Auswerfen"), (WriteOnlineArchivesBtn, "Online-Archiv"),
            (FluxVerifyCheck, "Jede Spur prüfen"), (FluxEraseFirstCheck, "Vorher ganze Diskette löschen"),
            (FluxHfreqCheck, "Hochfrequenz-Löschung"), (VerifyCheck, "Jede Spur prüfen"),
            (EraseFirstCheck, "Vorher ganze Diskette löschen"), (WriteHfreqCheck, "Hochfrequenz-Löschung"),
            (PreEraseCheck, "Jede Spur vorher löschen"), (EraseEmptyCheck, "Leere Spuren löschen"), (WriteHeadsLabel, "Seiten"),
            (FormatRadio, "Formatieren"), (EraseOnlyRadio, "Nur löschen"), (EraseSeriesCheck, "Serie"),
            (FormatVerifyCheck, "Jede Spur prüfen"), (VolNameLabel, "Diskettenname"), (EraseCaption, "Diskette löschen"),
            (BothSidesCheck, "Beide Seiten"), (HfreqCheck, "Hochfrequenz + Gleichfeld"), (EraseHeadsLabel, "Seiten"),
            (EraseWarn, "Der bisherige Inhalt der Diskette geht verloren."), (DiskdefsLabel, "Diskdefs-Datei"),
            (HardSectorsCheck, "Hartsektoriert"), (ReverseCheck, "Spurdaten umkehren"), (Tg43Check, "TG43 auf Pin 2"),
            (BasicHint, "Basic-Modus: nur die üblichen Optionen – für alle weiteren Parameter gelten die Vorgaben."),
            (OpenFolderBtn, "Ordner öffnen"), (DirBtn, "Verzeichnis"), (DbOpenBtn, "Datenbank öffnen …"),
            (ContentEmpty, "Noch kein Inhalt – eine Diskette lesen oder ein Abbild öffnen."), (LogExpander, "Protokoll")
        })
            Text(control, de);
        // System names stay the same in every language.
        SysAmiga.Content = "Amiga"; SysC64.Content = "Commodore 64"; SysAtari.Content = "Atari"; SysApple2.Content = "Apple II";
        ApplyTexts();
        Loc.Changed += () => Dispatcher.Invoke(ApplyTexts);
    }
}
