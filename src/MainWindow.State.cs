using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

// Zustand des Hauptfensters, den die Teile gemeinsam lesen und schreiben.
public partial class MainWindow
{
    // ---------------------------------------------------------------- Ablauf

    /// <summary>Stopp gedrückt; die Arbeiter lesen es zwischen zwei Spuren.</summary>
    private volatile bool _cancelRequested;
    /// <summary>Ein Vorgang läuft; die Knöpfe sind gesperrt.</summary>
    private bool _busy;
    /// <summary>InitAsync ist fertig; vorher lösen Änderungen an den Feldern nichts aus.</summary>
    private bool _ready;
    private DateTime _jobStart = DateTime.Now;
    private bool _updating, _refreshing, _fillingPorts, _fillingTargets, _updateCheckRunning;
    private bool _compact, _configurationImported, _saveErrorShown;

    /// <summary>Während einer Serie: das Ergebnis der laufenden Diskette statt Meldungsfenstern.</summary>
    private SeriesWriteJob? _seriesWrite;
    /// <summary>Eine Lösch-/Formatier-Serie läuft (SetBusy hält die Knöpfe gesperrt).</summary>
    private bool _eraseSeries;
    /// <summary>Ersetzt für eine Serie das Löschen einer Diskette.</summary>
    private Func<bool, Task<bool>>? _seriesWork;
    private (string System, string WriteFile, string WriteFile2,
        Dictionary<string, (string WriteFile, string WriteFolder, string Tab, string WriteProtection)> Each)? _beforeSeries;

    // ---------------------------------------------------------------- Fenster

    private DiskXrayWindow? _xrayWin;
    private TrackAnalysisWindow? _analysisWin;
    private SeriesWindow? _seriesWin;
    private SeriesWriteWindow? _seriesWriteWin;
    private FormatWindow? _formatWin;
    private DriveCheckWindow? _checkWin;
    private CollectionWindow? _collWin;
    private ConvertWindow? _convWin;
    private LabelWindow? _labelWin;
    private ReportWindow? _reportWin;

    // ---------------------------------------------------------------- Kopieren

    private string? _copyFormat, _copyExt;
    private (string Port, string Drive, string Type)? _copyDriveOverride, _selectedCopySource, _selectedCopyTarget;
    private bool _usingCopyTarget;
    /// <summary>Prüfen nach dem Schreiben für den laufenden Kopierauftrag (null: die Häkchen gelten).</summary>
    private bool? _verifyJob;
    private int _c64Partial;

    // ---------------------------------------------------------------- Lesen, Inhalt, Karte

    private string? _lastImage, _testImage, _dbMatchId, _contextFolder, _diskdefsApplied, _lookFor;
    private DiskContent? _lastContent;
    private (DiskContent? Disk, string? Path)? _virusContent;
    private CancellationTokenSource? _virusCancellation;
    private BootRepair? _bootRepair;
    private DiskView? _disk;
    private bool _dirReadOk;
    private int _dirBadTracks;
    private bool _flippySide2, _flippyHead1;
    private List<TrackReport>? _analysis;
    private bool _mapIsAnalysis;
    private ImageMap? _mapPreview;
    private string? _mapPreviewFile;
    private int _mapPreviewSeq;
    private string? _readRangeKey, _writeRangeKey, _eraseRangeKey;
    private string? _readProtNote, _writeProtNote;
    private bool _settingProtection;
    private Dictionary<string, HashSet<string>>? _daGames;
    private Dictionary<string, string>? _daTypes;

    // ---------------------------------------------------------------- Weihnachten

    private SnowLayer? _snow;
    private Grid? _xmasLayer;
    private Canvas? _lights;
    private DispatcherTimer? _greetTimer;

    /// <summary>Verschiebt die Uhr für den Weihnachtsschmuck (ohne Verschiebung).</summary>
    private static TimeSpan XmasOffset => TimeSpan.Zero;

    // ---------------------------------------------------------------- Gerät und Laufwerk

    /// <summary>Der Anschluss des Flux-Geräts: der einer laufenden Zweitlaufwerks-Kopie, der des
    /// Kopierziels während eines Auftrags darauf, sonst der gefundene; leer ohne Gerät.</summary>
    private string FluxPort => _copyDriveOverride?.Port ?? _portOverride ?? _detectedPort;
    private string? _portOverride;

    /// <summary>Das Format, mit dem gelesen, geschrieben oder formatiert wird: beim Kopieren das
    /// des Kopierauftrags, beim Formatieren das des Dateisystems, beim Schreiben das des Formatfelds,
    /// sonst das gewählte.</summary>
    private string EffectiveFormat => _copyFormat ?? (Mode == "erase" && FormatRadio.IsChecked == true ? FsFormat
        : Mode == "write" ? (WriteFormatBox.SelectedItem as ComboBoxItem)?.Tag as string ?? _format : _format);

    private static string DriveTypeText(string type) => new ToolDrive("", "", type).TypeText;

    /// <summary>Zylinder, die das Löschen überstreicht: die des Formats, mindestens 80.</summary>
    private int EraseCyls => Math.Max(80, DiskDefs.Get(EffectiveFormat)?.Cyls ?? 80);

    /// <summary>Die Kopfversätze aus dem Expert-Modus als Spurangabe „h0off=…:h1off=…“.</summary>
    private void AddHeadOffsets(List<string> parts, string prefix)
    {
        if (!Expert) return;
        if (int.TryParse(Head0OffBox.Text.Trim(), out var h0) && h0 != 0) parts.Add($"{prefix}h0.off={h0}");
        if (int.TryParse(Head1OffBox.Text.Trim(), out var h1) && h1 != 0) parts.Add($"{prefix}h1.off={h1}");
    }

    /// <summary>Die Spurangabe eines Formats: seine Zylinder und Seiten, der Doppelschritt, die
    /// Kopfversätze, die Seitenvertauschung und eine eigene Angabe.</summary>
    private string Tspec(string format, string spec, bool hswap)
    {
        var def = DiskDefs.Get(format);
        var parts = spec.Length > 0 ? new List<string> { spec }
            : new List<string> { $"c=0-{(def?.Cyls ?? 80) - 1}", $"h=0-{(def?.Heads ?? 2) - 1}" };
        if (NeedsDoubleStep(def)) parts.Add("step=2");
        AddHeadOffsets(parts, "");
        if (hswap) parts.Add("hswap");
        return string.Join(":", parts);
    }

    /// <summary>Commodore-GCR: Spuren ab 1 gezählt, in Halbspuren gelesen.</summary>
    private static bool IsCbmGcr(string format) => format is "commodore.1541" or "commodore.1571" or "c64.g64";

    /// <summary>Ein 40-Spur-Format im 80-Spur-Laufwerk braucht den Doppelschritt.</summary>
    private bool NeedsDoubleStep(DiskDef? def) => def != null && def.Cyls <= 42 && DriveType == "525_80";

    /// <summary>Der Hinweis zum Laufwerk: passt es zum Format?</summary>
    private string DriveHintText(DiskDef? def)
    {
        if (def == null) return "";
        if (def.Cyls <= 42 && DriveType == "35") return Loc.Tr("Dieses Format braucht ein 5,25-Zoll-Laufwerk.");
        if (NeedsDoubleStep(def)) return Loc.Tr("40-Spur-Format im 80-Spur-Laufwerk: jede zweite Spur (Doppelschritt).");
        if (def.Cyls > 42 && DriveType == "525_40") return Loc.Tr("Dieses Format braucht ein 80-Spur-Laufwerk.");
        return "";
    }

    /// <summary>Karte: Zylinder und Seiten des wirksamen Formats.</summary>
    private (int Cyl, int Heads) MapGeometry()
    {
        if (IsCbmGcr(EffectiveFormat)) return (EffectiveFormat == "commodore.1571" ? 70 : 42, 1);
        var def = DiskDefs.Get(EffectiveFormat);
        return (def?.Cyls ?? 80, def?.Heads ?? 2);
    }

    /// <summary>Die Datei, in die gelesen wird: Ordner, Name, Seriennummer und Abbildtyp.</summary>
    private string ReadTarget()
    {
        string name = FileNameBox.Text.Trim();
        if (name.Length == 0) name = "Diskette";
        if (SeriesCheck.IsChecked == true) name += $"_{SeriesNo:00}";
        if (_flippySide2) name += "_Side2";
        return Path.Combine(FolderBox.Text.Trim(), name + CurrentImageType);
    }

    /// <summary>Die Nummer der nächsten Diskette einer Serie.</summary>
    private int SeriesNo => int.TryParse(SeriesNum.Text.Trim(), out var n) ? Math.Max(0, n) : 0;

    // ---------------------------------------------------------------- Dateisystem und Bootblock

    /// <summary>Die Dateisysteme zum Formatieren: Kennung, Text und System.</summary>
    private static readonly (string Tag, string Label, string Sys)[] FileSystems =
    {
        ("ofs", "AmigaDOS OFS", "amiga"), ("ffs", "AmigaDOS FFS", "amiga"),
        ("ofs-intl", "AmigaDOS OFS International", "amiga"), ("ffs-intl", "AmigaDOS FFS International", "amiga"),
        ("ffs-hd", "AmigaDOS FFS HD (1,76 MB)", "amiga"),
        ("st720", "Atari ST 720 KB (9 Sektoren, 2 Seiten)", "atari"), ("st360", "Atari ST 360 KB (9 Sektoren, 1 Seite)", "atari"),
        ("st880", "Atari ST 880 KB (11 Sektoren, 2 Seiten)", "atari"), ("atari8", "Atari 8-Bit DOS 2.0S", "atari"),
        ("d64", "C64 1541 (D64)", "c64"), ("d71", "C128 1571 (D71)", "c64"), ("d81", "C64 1581 (D81)", "c64"),
        ("dos33", "Apple II DOS 3.3", "apple2"), ("prodos", "Apple II ProDOS", "apple2"),
        ("pc720", "PC FAT12 720 KB", "other"), ("pc1440", "PC FAT12 1,44 MB", "other"), ("pc360", "PC FAT12 360 KB", "other"),
    };

    private string FsTag => (FsBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>Das Diskettenformat, auf das das gewählte Dateisystem geschrieben wird.</summary>
    private string FsFormat => FsTag switch
    {
        "ffs-hd" => "amiga.amigados_hd",
        "ofs" or "ffs" or "ofs-intl" or "ffs-intl" => "amiga.amigados",
        "st720" => "atarist.720", "st360" => "atarist.360", "st880" => "atarist.880",
        "atari8" => "atari.90", "d64" => "commodore.1541", "d71" => "commodore.1571", "d81" => "commodore.1581",
        "dos33" => "apple2.appledos.140", "prodos" => "apple2.prodos.140",
        "pc360" => "ibm.360", "pc1440" => "ibm.1440", "pc720" => "ibm.720",
        _ => _format,
    };

    private bool FsIsCbm => FsTag is "d64" or "d71" or "d81";

    private string BootTag => (BootBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "none";
    private bool BootAmiga => FormatRadio.IsChecked == true && FsTag is "ofs" or "ffs" or "ofs-intl" or "ffs-intl" or "ffs-hd";
    private bool BootAtari => FormatRadio.IsChecked == true && FsTag is "st720" or "st360" or "st880";

    /// <summary>Öffnet das Flux-Gerät für das Bootblock-Schreiben; null: der Greaseweazle am Anschluss.</summary>
    private Func<IFluxDevice>? BootDevice => null;

    /// <summary>Der eigene Bootblock aus der gewählten Datei.</summary>
    private byte[] BootFileBytes() => BlankImage.ReadBootFile(BootFileBox.Text.Trim(), BootAmiga);

    /// <summary>Die leere Abbilddatei, die beim Formatieren geschrieben wird.</summary>
    private string BlankPath => Path.Combine(Path.GetTempPath(), "RetroFluxer", "Formatieren" + FsTag switch
    {
        "d64" => ".d64", "d71" => ".d71", "d81" => ".d81", "atari8" => ".atr", "dos33" => ".do", "prodos" => ".po",
        "st720" or "st360" or "st880" => ".st", "pc360" or "pc720" or "pc1440" => ".img", _ => ".adf",
    });

    /// <summary>Das leere Abbild des gewählten Dateisystems mit Name, ID und Bootblock.</summary>
    private byte[] BuildBlank()
    {
        string name = VolNameBox.Text.Trim(), id = VolIdBox.Text.Trim();
        byte[]? custom = BootTag == "file" ? BootFileBytes() : null;
        switch (FsTag)
        {
            case "d64": return BlankImage.D64(name, id);
            case "d71": return BlankImage.D71(name, id);
            case "d81": return BlankImage.D81(name, id);
            case "atari8": return BlankImage.AtariDos2();
            case "dos33": return BlankImage.AppleDos33();
            case "prodos": return BlankImage.ProDos(name);
            case "pc360": return BlankImage.PcFat(name, 360);
            case "pc720": return BlankImage.PcFat(name, 720);
            case "pc1440": return BlankImage.PcFat(name, 1440);
            case "st720" or "st360" or "st880":
                var st = BlankImage.AtariSt(name, FsTag != "st360", FsTag == "st880" ? 11 : 9);
                if (BootTag == "rf") BlankImage.InstallAtariRetroFluxerBoot(st);
                else if (custom != null) BlankImage.InstallAtariBoot(st, custom);
                return st;
            default:
                var adf = BlankImage.Adf(name, FsTag.StartsWith("ffs"), FsTag.EndsWith("intl"), FsTag == "ffs-hd");
                if (BootTag == "rf") BlankImage.InstallAmigaBoot(adf, BlankImage.RetroFluxerBoot(true));
                else if (BootTag is "std" or "file") BlankImage.InstallAmigaBoot(adf, custom);
                return adf;
        }
    }

    // ---------------------------------------------------------------- Wendediskette (Flippy-Mod)

    /// <summary>Das Laufwerk hat den Flippy-Mod (Seite 2 mit dem unteren Kopf, ohne Umdrehen).</summary>
    private bool FlippyMod => _system == "c64" && FlippyDriveCheck.IsChecked == true;

    /// <summary>Zylinderversatz des unteren Kopfes beim Flippy-Mod.</summary>
    private int FlippyOffset => int.TryParse(FlippyOffsetBox.Text.Trim(), out var o) ? o : 0;

    private static string FlippySideTitle(int side) => Loc.TrF($"Seite {side + 1}");
    private static string FlippySide1(string s) => Loc.Tr("Seite 1: ") + s;
    private static string FlippySide2(string s) => Loc.Tr("Seite 2: ") + s;

    // ---------------------------------------------------------------- Bildtypen und Systemkacheln

    /// <summary>Die Kachel eines Systems.</summary>
    private RadioButton TileFor(string sys) => sys switch
    {
        "c64" => SysC64, "atari" => SysAtari, "apple2" => SysApple2, "other" => SysOther, _ => SysAmiga,
    };

    /// <summary>Die Bildtypen eines Formats ohne Profil (Formate der Diskdefs-Datei): ein Sektorabbild,
    /// bei IBM-Formaten auch ein Containerabbild, und die Flux-Abbilder.</summary>
    private static string[] DefaultTypesFor(string format) =>
        DefDisk.AllIbm(format) ? new[] { ".img", ".imd", ".scp", ".hfe" } : new[] { ".img", ".scp", ".hfe" };

    /// <summary>Der Text eines Bildtyps in der Auswahl: die Endung.</summary>
    private static string TypeText(string ext) => ext;

    // ---------------------------------------------------------------- C64 mit dem eigenen Treiber

    /// <summary>Lesen ohne Indexsignal (künstlicher Index) geht beim eigenen 1541-Leser.</summary>
    private bool NoIndexPossible => UseFluxRead;

    /// <summary>Eine 1571-Diskette als D71 mit dem eigenen Leser (beide Seiten).</summary>
    private bool UseNativeD71Read => Mode == "read" && _s.NativeMfm && _system == "c64" && _format == "commodore.1571" && CurrentImageType == ".d71";

    /// <summary>Ein D71 mit dem eigenen Schreiber auf beide Seiten.</summary>
    private bool NativeD71Write => Mode == "write" && _s.NativeMfm && _system == "c64" && EffectiveFormat == "commodore.1571"
        && WriteFileBox.Text.Trim().EndsWith(".d71", StringComparison.OrdinalIgnoreCase) && File.Exists(WriteFileBox.Text.Trim());

    /// <summary>Vorschau des eigenen 1541-Lesers bzw. -Schreibers mit dem gewählten Verfahren.</summary>
    private string FluxPreview(CopyProtection p, bool write) =>
        Loc.TrF($"{BruteFluxReader.Title} · {Loc.TrText(p.Name)}") + "\n"
        + Loc.TrF($"Spur {p.StartTrack}–{p.EndTrack}") + (write ? Loc.TrF($" · {p.WriteRetries} Schreibversuche") : Loc.TrF($" · {p.Revs} Umdrehungen"))
        + (p.HalfTracks ? Loc.Tr(" · Halbspuren") : "")
        + (write ? " ← " + Path.GetFileName(WriteFileBox.Text.Trim()) : " → " + Path.GetFileName(ReadTarget()));

    // ---------------------------------------------------------------- Kopierlisten

    /// <summary>Die Kennung von „dasselbe Laufwerk (Diskette wechseln)“ in der Zielliste.</summary>
    private const string SameDriveTag = "";

    /// <summary>Die Kennung eines Laufwerks in den Kopierlisten: „Port|Laufwerk|Typ“ (siehe ParseDrive).</summary>
    private static string TwoComponent(string port, string drive, string type) => $"{port}|{drive}|{type}";

    private bool FlippyFormatAvailable => FlippyMod && FsTag == "d64";
    private bool FlippyWriteAvailable => FlippyMod && _format == "commodore.1541" && Mode == "write";
    private string FormatSide => FlippyFormatAvailable ? (FormatSideBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "1" : "1";
    private string WriteSide => FlippyWriteAvailable ? (WriteSideBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "1" : "1";
}
