/*
 * Holds a fixed table of five emulator descriptions and picks one for a disk image by its
 * lowercased extension and an optional system name. Resolve finds the emulator's executable in a
 * set order: a configured path that exists, then a per-Id cache, then Find's search of program
 * folders, drive roots, Start-menu shortcuts and PATH. Arguments builds the command-line tokens
 * for one image, and Start launches the exe with them and returns a printable command line. WinUAE
 * presets and the last loaded config name come from the current user's registry and known folders.
 */
using System.IO;
using System.Diagnostics;

namespace RetroFluxer.Services;

/// <summary>Emulatoren, die RetroFluxer kennt: Erkennung, Finden, Startbefehl.</summary>
public static class Emulators
{
    public static readonly Emu WinUae   = new("winuae",   "WinUAE",          "amiga",
        ["winuae64.exe", "winuae.exe"], "uae",
        [".adf", ".adz", ".dms", ".ipf", ".scp"]);
    public static readonly Emu Vice     = new("vice",     "VICE (x64sc)",    "c64",
        ["x64sc.exe", "x64.exe"], "vice",
        [".d64", ".g64", ".d71", ".d81", ".nib", ".nbz"]);
    public static readonly Emu Hatari   = new("hatari",   "Hatari",          "atari",
        ["hatari.exe"], "hatari",
        [".st", ".msa", ".stx", ".ipf"]);
    public static readonly Emu Altirra  = new("altirra",  "Altirra",         "atari",
        ["Altirra64.exe", "Altirra.exe"], "altirra",
        [".atr", ".atx", ".xfd"]);
    public static readonly Emu AppleWin = new("applewin", "AppleWin",        "apple2",
        ["AppleWin-x64.exe", "AppleWin.exe"], "applewin",
        [".do", ".po", ".dsk", ".woz", ".nib"]);

    /// <summary>
    /// Order matters because lookups take the first match. For "atari", ForSystem gives Hatari
    /// before Altirra. With no system given, ".ipf" goes to WinUae rather than Hatari, and ".nib"
    /// goes to Vice rather than AppleWin.
    /// </summary>
    public static readonly Emu[] All = [WinUae, Vice, Hatari, Altirra, AppleWin];

    /// <summary>
    /// Exes are file names tried in order by probe. FolderHint is a case-insensitive substring
    /// matched against subfolder names and shortcut file names.
    /// </summary>
    public sealed record Emu(string Id, string Name, string System,
                             string[] Exes, string FolderHint, string[] Types);

    /// <summary>
    /// Returns null when no emulator has that system.
    /// </summary>
    public static Emu? ForSystem(string system) => All.FirstOrDefault(e => e.System == system);

    public static Emu? ForFile(string path, string? system = null)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // A known system restricts the search to its emulators with no fallback. For example,
        // "x.ipf" with "atari" gives Hatari, but with "c64" it gives null. A null or unknown
        // system searches all emulators.
        if (system != null && All.Any(e => e.System == system))
            return All.FirstOrDefault(e => e.System == system && e.Types.Contains(ext));
        return All.FirstOrDefault(e => e.Types.Contains(ext));
    }

    // --- Finden ---
    // Einmal gefunden (oder als "" = nicht da) wird das Ergebnis gecacht -
    // die Detailseite ruft sonst pro Datei den Verzeichnisbaum neu ab
    private static readonly Dictionary<string, string?> Cache = new();

    /// <summary>
    /// A configured path is used only if the file exists, and it neither reads nor fills the cache.
    /// A cached "" means not found and is returned as is, so callers see "" rather than null for a
    /// missing emulator. A cached path whose file has since vanished causes a fresh search. The
    /// search runs outside the lock, so concurrent callers may each search, and the last write is
    /// kept.
    /// </summary>
    public static string? Resolve(Emu e, string configured)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        lock (Cache) { if (Cache.TryGetValue(e.Id, out var c) && (c == "" || File.Exists(c))) return c; }
        string? found = Find(e);
        lock (Cache) Cache[e.Id] = found;
        return found;
    }

    /// <summary>
    /// Makes the next Resolve for every emulator search the disk again.
    /// </summary>
    public static void ClearCache() { lock (Cache) Cache.Clear(); }

    public static string? Find(Emu e)
    {
        // Candidate roots are collected in priority order and kept only if they exist. Duplicates
        // are compared case-insensitively, so the same Program Files folder reached by two routes
        // is probed once.
        var roots = new List<string>();
        void add(string? r) { if (!string.IsNullOrEmpty(r) && Directory.Exists(r)
                              && !roots.Contains(r, StringComparer.OrdinalIgnoreCase)) roots.Add(r); }
        add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"));
        foreach (var d in DriveInfo.GetDrives())
        {
            try {
                // Only fixed, ready drives are scanned. An exception from one drive skips that
                // drive and leaves the others in the list.
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                add(Path.Combine(d.RootDirectory.FullName, "Program Files"));
                add(Path.Combine(d.RootDirectory.FullName, "Program Files (x86)"));
                add(Path.Combine(d.RootDirectory.FullName, "Programme"));
                add(Path.Combine(d.RootDirectory.FullName, "Games"));
                add(Path.Combine(d.RootDirectory.FullName, "Emulatoren"));
                add(Path.Combine(d.RootDirectory.FullName, "Emulators"));
                add(d.RootDirectory.FullName);   // entpackt-in-die-Wurzel ist haeufig
            } catch { }
        }
        foreach (var root in roots)
        {
            // Each root is probed directly first, then its immediate subfolders whose names
            // contain FolderHint. For example, a folder "Games\WinUAE-x" is probed for the "uae"
            // hint.
            string? hit = probe(root);
            if (hit != null) return hit;
            // eine Ebene tiefer nach dem Hinweis-Ordner suchen
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(root))
                    if (Path.GetFileName(dir).Contains(e.FolderHint, StringComparison.OrdinalIgnoreCase))
                    {
                        hit = probe(dir);
                        if (hit != null) return hit;
                    }
            }
            catch { }
        }
        // Startmenue-Verknuepfungen fuehren oft direkt zur exe, egal wohin entpackt wurde
        foreach (var sm in new[] { Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                                   Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) })
        {
            try
            {
                // A shortcut is used only if its file name contains FolderHint, its target's file
                // name is one of Exes, and the target file exists. Any exception while walking one
                // Start menu abandons that menu.
                foreach (var lnk in Directory.EnumerateFiles(sm, "*.lnk", SearchOption.AllDirectories))
                {
                    if (!Path.GetFileName(lnk).Contains(e.FolderHint, StringComparison.OrdinalIgnoreCase)) continue;
                    var target = ShortcutTarget(lnk);
                    if (target != null && e.Exes.Contains(Path.GetFileName(target),
                                                          StringComparer.OrdinalIgnoreCase)
                        && File.Exists(target)) return target;
                }
            }
            catch { }
        }
        // letzte Chance: PATH (winget legt sie oft dort ab)
        foreach (string dir in new[] { EnvironmentVariableTarget.Process,
                    EnvironmentVariableTarget.User, EnvironmentVariableTarget.Machine }
            .SelectMany(t => { try { return (Environment.GetEnvironmentVariable("PATH", t) ?? "")
                  .Split(';'); } catch { return []; } })
            .Select(p => Environment.ExpandEnvironmentVariables(p.Trim()))
            .Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        try { var hit = probe(dir); if (hit != null) return hit; } catch { }
        // When nothing is found, including the PATH scan over process, user and machine scopes,
        // the result is "" rather than null. Resolve then caches this as a negative result until
        // ClearCache is called.
        return "";

        // Exe order outranks location: each name is checked in dir and then dir\bin before the
        // next name is tried. So winuae64.exe in bin beats winuae.exe at the top level.
        string? probe(string dir)
        {
            foreach (var exe in e.Exes)
                foreach (var d in new[] { dir, Path.Combine(dir, "bin") })
                {
                    string cand = Path.Combine(d, exe);
                    if (File.Exists(cand)) return cand;
                }
            return null;
        }
        static string? ShortcutTarget(string lnk)
        {
            // WScript.Shell per COM - keine zusaetzliche Abhaengigkeit noetig
            try
            {
                // Reads the shortcut target through late-bound COM. Any failure, including a
                // missing ProgID, yields null and the shortcut is skipped.
                var t = Type.GetTypeFromProgID("WScript.Shell"); if (t == null) return null;
                dynamic sh = Activator.CreateInstance(t)!;
                dynamic sc = sh.CreateShortcut(lnk);
                return (string)sc.TargetPath;
            }
            catch { return null; }
        }
    }

    /// <summary>Die WinUAE-Konfigurationsdateien aus dem echten WinUAE-Verzeichnis -
    /// dort liegen auch die mitgelieferten Hardware-Voreinstellungen (A500, A600, A1200 …),
    /// die RetroFluxer sonst erfinden muesste.</summary>
    public static List<string> WinUaeConfigs(string winUaeExe)
    {
        // Trailing backslashes are trimmed before comparing, so "X\" and "X" count once.
        // Directories keep the order they were added.
        var dirs = new List<string>();
        void add(string? d) { if (!string.IsNullOrWhiteSpace(d) && Directory.Exists(d)
                               && !dirs.Contains(d.TrimEnd('\\'), StringComparer.OrdinalIgnoreCase))
                                  dirs.Add(d.TrimEnd('\\')); }
        // A missing key or value gives null, which add ignores.
        add(RegValue("ConfigurationPath"));   // WinUAE verwaltet seinen Pfad selbst in der Registry
        if (winUaeExe != "")
            add(Path.Combine(Path.GetDirectoryName(winUaeExe)!, "Configurations"));
        add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                         "Amiga Files", "WinUAE", "Configurations"));
        add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                         "Amiga Files", "WinUAE", "Configurations"));
        var found = new List<string>();
        foreach (var d in dirs)
        {
            try
            {
                // Searches recursively. An exception partway through one directory keeps the files
                // already found and moves on to the next directory.
                foreach (var f in Directory.EnumerateFiles(d, "*.uae", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(d, f);
                    // Host/ enthaelt WinUAE-Interna (Workbench-Config, Shader-Dateien, …) -
                    // das sind keine startbaren Geraete-Voreinstellungen
                    if (rel.StartsWith("Host" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // One listed directory can lie inside another, so the same file may be reached
                    // twice.
                    if (!found.Contains(f, StringComparer.OrdinalIgnoreCase)) found.Add(f);
                }
            }
            catch { }
        }
        // Sorted by bare file name, ignoring case under the current culture.
        return found.OrderBy(Path.GetFileNameWithoutExtension, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Welche Konfiguration WinUAE selbst zuletzt geladen hat (Registry).</summary>
    public static string? WinUaeLastConfigName()
    {
        return RegValue("ConfigFile");
    }

    /// <summary>
    /// Registry errors and values that are not strings both give null.
    /// </summary>
    private static string? RegValue(string name)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Arabuusimiehet\WinUAE");
            return k?.GetValue(name) as string;
        }
        catch { return null; }
    }

    // --- Startbefehl fuer ein einzelnes Image ---
    /// <summary><paramref name="winUaeConfig"/> ist der Pfad einer vorhandenen WinUAE-Voreinstellung;
    /// ohne wird nur das Laufwerk gesetzt.</summary>
    public static List<string> Arguments(Emu e, string image, string winUaeConfig = "")
    {
        string ext = Path.GetExtension(image).ToLowerInvariant();
        switch (e.Id)
        {
            case "winuae":
                // -s floppy0= allein ersetzt nur den Pfad, der Rest der Voreinstellung bleibt (Laufwerkstyp!)
                var wargs = new List<string>();
                // A preset is used only if its file exists, and then use_gui=no is added. With
                // "C:\A500.uae" and "g.adf" the result is -config=C:\A500.uae, -s, use_gui=no, -s,
                // floppy0=g.adf; without a preset only the last two tokens remain.
                if (!string.IsNullOrWhiteSpace(winUaeConfig) && File.Exists(winUaeConfig))
                {
                    wargs.Add("-config=" + winUaeConfig);
                    wargs.Add("-s"); wargs.Add("use_gui=no");
                }
                wargs.Add("-s"); wargs.Add("floppy0=" + image);
                return wargs;
            case "vice":
                // .d71 gives 1571, .d81 gives 1581, and every other extension, including .g64 and
                // .nib, gives 1541.
                string dtype = ext switch { ".d71" => "1571", ".d81" => "1581", _ => "1541" };
                // NIB/NBZ : VICE liest kein NIB -> in ein Temp-G64 wandeln
                bool nib = ext is ".nib" or ".nbz";
                if (nib)
                {
                    // The whole file is read into memory. If conversion returns null, the original
                    // image path is passed on unchanged.
                    var g64 = Nib.ToG64(File.ReadAllBytes(image));
                    if (g64 != null)
                    {
                        // The temp name depends only on the image's base name, so two images
                        // sharing a base name write to the same file.
                        string tmp = Path.Combine(Path.GetTempPath(), "RetroFluxer",
                                                  Path.GetFileNameWithoutExtension(image) + ".g64");
                        Directory.CreateDirectory(Path.GetDirectoryName(tmp)!);
                        File.WriteAllBytes(tmp, g64);
                        image = tmp;
                    }
                }
                return new() { "-drive8type", dtype, "-autostart", image };
            case "altirra": return [image];               // oeffnet das Image direkt
            case "applewin": return ["-d1", image];
            // Reached for Hatari and for any Id not listed above.
            default: return ["--disk-a", image];          // Hatari
        }
    }

    /// <summary>Startet die Emulator-Exe; liefert die Befehlszeile fuers Protokoll.</summary>
    public static string Start(string exe, List<string> args)
    {
        // With shell execution off, the exe path must point to a real file. ArgumentList quotes
        // each token on its own, so paths with spaces survive.
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false,
                                              WorkingDirectory = Path.GetDirectoryName(exe)! };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Errors from starting the process propagate to the caller.
        Process.Start(psi);
        // The returned string is only for display and quotes just tokens containing spaces. For
        // example, args -autostart and C:\My Disk.d64 become "C:\E\x64sc.exe" -autostart "C:\My
        // Disk.d64".
        return "\"" + exe + "\" " + string.Join(" ", args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
    }
}
