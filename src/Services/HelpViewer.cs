using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace RetroFluxer.Services;

// ---------------------------------------------------------------------------
// Help viewer. Opens the compiled HTML Help file in the user's language, falling
// back to the other language; F1 opens the help topic of the current window.
// ---------------------------------------------------------------------------
public static class HelpViewer
{
    public const string FileDe = "RetroFluxer-Hilfe-DE.chm";
    public const string FileEn = "RetroFluxer-Help-EN.chm";

    [DllImport("hhctrl.ocx", EntryPoint = "HtmlHelpW", CharSet = CharSet.Unicode)]
    static extern nint HtmlHelp(nint hwndCaller, string file, uint command, nint data);
    const uint HH_DISPLAY_TOPIC = 0;

    static string? FindFile()
    {
        string dir = AppContext.BaseDirectory;
        // The help file in the current UI language is tried first, the other one second.
        string first = Path.Combine(dir, Loc.English ? FileEn : FileDe);
        string second = Path.Combine(dir, Loc.English ? FileDe : FileEn);
        return File.Exists(first) ? first : File.Exists(second) ? second : null;
    }

    public static void Show(Window owner, string topic = "intro")
    {
        var file = FindFile();
        if (file == null)
        {
            MessageBox.Show(owner, Loc.TrF($"Die Hilfe wurde nicht gefunden:\n\n{Path.Combine(AppContext.BaseDirectory, Loc.English ? FileEn : FileDe)}\n\nSie muss im selben Ordner wie RetroFluxer.exe liegen."),
                Loc.Tr("Hilfe"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        string url = file + "::/" + topic + ".htm";
        // A non-zero window handle means HTML Help opened the topic; otherwise hh.exe is tried.
        try { if (HtmlHelp(0, url, HH_DISPLAY_TOPIC, 0) != 0) return; }
        catch { }
        // Fallback: open the topic via hh.exe
        try { Process.Start(new ProcessStartInfo("hh.exe", "\"" + url + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(owner, Loc.Tr("Die Hilfe konnte nicht geöffnet werden:\n\n") + ex.Message, Loc.Tr("Hilfe"), MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    public static void Register(Window w, Func<string> topic)
    {
        // topic is called on each F1 press, so the help page follows the window's current state.
        w.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help, (_, e) => { Show(w, topic()); e.Handled = true; }));
        w.InputBindings.Add(new KeyBinding(ApplicationCommands.Help, Key.F1, ModifierKeys.None));
    }

    public static void Register(Window w, string topic) => Register(w, () => topic);
}
