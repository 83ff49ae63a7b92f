/*
 * Loads the program's settings at startup from a JSON file beside the executable, or failing that
 * from older locations, and writes them back as indented JSON. Load always saves once, so migrated
 * or default settings reach the main file at once, and Save records a write error in SaveError
 * instead of throwing. Per-system values live in Systems, where GetSystem seeds the first new
 * entry from the older global properties. ReadConfiguration checks an imported file more strictly
 * than Load does.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RetroFluxer.Services;

/// <summary>
/// Programmeinstellungen, als JSON neben dem Programm gespeichert.
/// </summary>
public sealed class AppSettings
{
    public bool SceneModeUnlocked { get; set; }
    public int SeekRetries { get; set; }
    public bool SaveLog { get; set; }

    /// <summary>
    /// Reads always yield true and assignments are discarded; JsonIgnore keeps the property out of
    /// the settings file.
    /// </summary>
    [JsonIgnore]
    public bool NativeMfm
    {
        get => true;
        set { }
    }

    public bool ExpertMode { get; set; }

    /// <summary>
    /// Any id other than the four named ones, including an unknown one, yields HatariPath.
    /// </summary>
    public string EmulatorPath(string id) => id switch
    {
        "winuae" => WinUaePath,
        "vice" => VicePath,
        "altirra" => AltirraPath,
        "applewin" => AppleWinPath,
        _ => HatariPath,
    };

    public bool DarkMode { get; set; }
    public DateTime? LastUpdateCheck { get; set; }
    public double[]? WindowBounds { get; set; }

    /// <summary>
    /// Returns the stored entry, or creates, stores and returns a default one, so later calls hand
    /// out the same object and its changes persist with the next Save. Global values are copied
    /// only while Systems is still empty and the system equals LastSystem: a first GetSystem("c64")
    /// with LastSystem "c64" takes Drive, retries, Revs and C64Protection, while a later first call
    /// for "amiga" gets plain defaults.
    /// </summary>
    public SystemSettings GetSystem(string system)
    {
        if (Systems.TryGetValue(system, out var settings)) return settings;
        settings = SystemSettings.Default(system);
        // Erste Anlage nach alten, systemlosen Einstellungen: die globalen Werte übernehmen
        if (Systems.Count == 0 && system == LastSystem)
        {
            settings.Drive = Drive;
            settings.DriveType = DriveType;
            settings.DensityPin = DensityPin;
            // LastFormat is kept only when Profiles assigns it to this same system.
            if (!string.IsNullOrEmpty(LastFormat) && Profiles.SystemOf(LastFormat) == system)
                settings.Format = LastFormat;
            // A folder that no longer exists becomes an empty string.
            settings.Folder = Directory.Exists(ImageFolder) ? ImageFolder : "";
            settings.Retries = Retries.ToString();
            settings.SeekRetries = SeekRetries.ToString();
            settings.Revs = Revs;
            settings.WriteFolder = LastWriteFolder;
            if (system == "c64") settings.Protection = C64Protection;
        }
        Systems[system] = settings;
        return settings;
    }

    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "RetroFluxer.settings.json");

    /// <summary>
    /// Older settings locations under the roaming application data folder, tried in this order when
    /// the main file yields nothing.
    /// </summary>
    private static IEnumerable<string> LegacyPaths()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Path.Combine(appData, "RetroFluxer", "settings.json");
        yield return Path.Combine(appData, "DiskWiesel", "settings.json");
    }

    public string? LoadNote { get; private set; }
    public string? SaveError { get; private set; }

    public static AppSettings Load()
    {
        AppSettings? settings = null;
        string? note = null;
        try
        {
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath).Trim();
                // Trimmed text of two characters or fewer, such as an empty file or {}, counts as
                // no settings.
                if (json.Length > 2) settings = JsonSerializer.Deserialize<AppSettings>(json);
            }
        }
        catch
        {
            // A corrupt main file sets a note, which also keeps the legacy locations from being
            // tried below.
            note = "Einstellungsdatei war fehlerhaft – Standardwerte.";
        }
        if (settings == null && note == null)
        {
            // The first legacy file that deserializes to a non-null object wins; unreadable or
            // invalid ones are skipped silently.
            foreach (string legacy in LegacyPaths())
            {
                try
                {
                    if (!File.Exists(legacy)) continue;
                    settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(legacy));
                    if (settings != null)
                    {
                        note = "Einstellungen übernommen aus " + legacy;
                        break;
                    }
                }
                catch { }
            }
        }
        settings ??= new AppSettings();
        settings.LoadNote = note;
        // Saving here writes migrated or default settings to the main file; the outcome is only
        // recorded in SaveError.
        settings.Save();
        return settings;
    }

    /// <summary>
    /// Returns false and keeps the exception message in SaveError when writing fails; a later
    /// successful save clears it.
    /// </summary>
    public bool Save()
    {
        try
        {
            ExportConfiguration(FilePath);
            SaveError = null;
            return true;
        }
        catch (Exception e)
        {
            SaveError = e.Message;
            return false;
        }
    }

    internal void ExportConfiguration(string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Accepts a file only if the root is an object whose LastSystem is one of the five known
    /// system names and no top-level property outside the listed nullable ones is null; after
    /// deserializing, each Systems entry must also be an object without null values. Violations
    /// throw InvalidDataException, while malformed JSON fails in parsing.
    /// </summary>
    internal static AppSettings ReadConfiguration(string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        bool invalid = root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("LastSystem", out var lastSystem)
            || lastSystem.ValueKind != JsonValueKind.String
            || lastSystem.GetString() is not ("amiga" or "c64" or "atari" or "apple2" or "other");
        // Null is allowed only for the nullable WindowBounds, LastUpdateCheck and OpenToolGroups and
        // the two status properties. A null
        // anywhere else would leave a non-nullable property null.
        if (invalid || root.EnumerateObject().Any(p => p.Value.ValueKind == JsonValueKind.Null
                && p.Name is not ("WindowBounds" or "LastUpdateCheck" or "OpenToolGroups" or "LoadNote" or "SaveError")))
            throw new InvalidDataException("Die Datei enthält keine gültige RetroFluxer-Konfiguration.");

        var settings = root.Deserialize<AppSettings>();
        if (root.TryGetProperty("Systems", out var systems)
            && systems.EnumerateObject().Any(s => s.Value.ValueKind != JsonValueKind.Object
                || s.Value.EnumerateObject().Any(p => p.Value.ValueKind == JsonValueKind.Null)))
            throw new InvalidDataException("Die Datei enthält keine gültige RetroFluxer-Konfiguration.");
        return settings!;
    }

    /// Wo disk-analyse und seine Formatbeschreibungen liegen: zuerst neben dem Programm, dann unter
    /// den Umgebungsvariablen und dem Entwicklungsordner.
    public static (string Exe, string Formats) ResolveDiskAnalyse()
    {
        // Candidates are checked in list order, starting with the disk-analyse folder beside the
        // program; each added root keeps the executable in bin and the formats under
        // share/disk-analyse.
        var bases = new List<(string Exe, string Formats)>
        {
            (Path.Combine(AppContext.BaseDirectory, "disk-analyse", "disk-analyse.exe"),
             Path.Combine(AppContext.BaseDirectory, "disk-analyse", "formats")),
        };

        void AddRoot(string? root)
        {
            if (string.IsNullOrWhiteSpace(root)) return;
            bases.Add((Path.Combine(root, "bin", "disk-analyse.exe"), Path.Combine(root, "share", "disk-analyse", "formats")));
        }

        // Unset or blank variables add no candidate; the fixed development folder is always
        // appended last.
        AddRoot(Environment.GetEnvironmentVariable("DISK_UTILITIES"));
        string? tools = Environment.GetEnvironmentVariable("CLAUDE_TOOLS");
        if (!string.IsNullOrWhiteSpace(tools)) AddRoot(Path.Combine(tools, "Amiga", "disk-utilities"));
        AddRoot(@"D:\Claude_Work\Claude_Tools\Amiga\disk-utilities");

        // The first candidate whose executable and formats path both exist as files wins; if none
        // does, both strings are empty.
        foreach (var candidate in bases)
            if (File.Exists(candidate.Exe) && File.Exists(candidate.Formats)) return candidate;
        return ("", "");
    }

    public string ResolveImageFolder()
    {
        // Falls back to the desktop when no image folder is set or it has been removed.
        if (!string.IsNullOrWhiteSpace(ImageFolder) && Directory.Exists(ImageFolder)) return ImageFolder;
        return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    }

    /// <summary>
    /// These initial values apply whenever a property is missing from the JSON, since
    /// deserialization starts from a newly constructed object.
    /// </summary>
    public string C64Protection { get; set; } = "none";
    public string DensityPin { get; set; } = "auto";
    public string Port { get; set; } = "";
    public string Drive { get; set; } = "B";
    public string DriveType { get; set; } = "35";
    public string ImageFolder { get; set; } = "";
    public string ImageDownloadFolder { get; set; } = "";
    public string LastSystem { get; set; } = "amiga";
    public string LastFormat { get; set; } = "amiga.amigados";
    public string LastWriteFolder { get; set; } = "";
    public int Retries { get; set; } = 3;
    public string Revs { get; set; } = "";
    public bool PlaySound { get; set; } = true;
    public bool ConfirmDestructive { get; set; } = true;
    public bool ShowLog { get; set; } = true;
    public string WinUaePath { get; set; } = "";
    public string VicePath { get; set; } = "";
    public string HatariPath { get; set; } = "";
    public string AltirraPath { get; set; } = "";
    public string AppleWinPath { get; set; } = "";
    public string WinUaeConfig { get; set; } = "";
    public string Language { get; set; } = Loc.DefaultLanguage;
    public bool ShowSplash { get; set; } = true;
    public bool AutoUpdateCheck { get; set; } = true;
    public bool InstallUpdates { get; set; }
    public bool ChristmasLook { get; set; } = true;
    public string SkippedUpdateVersion { get; set; } = "";
    /// <summary>Version eines Updates, das beim Beenden installiert wird.</summary>
    public string PendingUpdate { get; set; } = "";
    /// <summary>Die aufgeklappten Werkzeuggruppen des Hauptfensters.</summary>
    public List<string>? OpenToolGroups { get; set; }
    /// <summary>Kopien nach dem Schreiben prüfen.</summary>
    public bool CopyVerify { get; set; }
    /// <summary>In der großen Schreibserie jede Diskette prüfen.</summary>
    public bool SeriesWriteVerify { get; set; } = true;
    public string VirtualDrivePath { get; set; } = "";
    public List<string> CollectionFolders { get; set; } = new();
    public LabelSetup Labels { get; set; } = new();
    public string SeriesFolder { get; set; } = "";
    public string SeriesPrefix { get; set; } = "";
    public string SeriesScp { get; set; } = "needed";
    public string ConvertTarget { get; set; } = "";
    public string ConvertFolder { get; set; } = "";
    public bool ConvertIncomplete { get; set; }
    public bool ConvertToFolder { get; set; }
    public bool WindowMaximized { get; set; } = true;
    /// <summary>
    /// Per-system settings keyed by system name, filled through GetSystem.
    /// </summary>
    public Dictionary<string, SystemSettings> Systems { get; set; } = new();
}
