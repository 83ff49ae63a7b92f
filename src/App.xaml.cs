/*
 * Starts the program in one of three modes: applying an update, a standalone viewer for "--view",
 * or the main window with single-instance handling. A named mutex decides whether this process is
 * the first one. Later processes send their parsed command over a named pipe to the first one and
 * exit. The first process forwards the command to MainWindow.HandleCommand. A message is one text
 * line, either "action<TAB>path" or "show". Unhandled dispatcher exceptions are recorded and shown
 * instead of ending the program, and AtExit runs after shutdown.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace RetroFluxer;

/// <summary>
/// Action is "read", "write", "format" or "erase" as produced by Parse or received over the pipe;
/// Path may be an empty string when no argument followed.
/// </summary>
public sealed record StartCommand(string Action, string? Path);

public partial class App : Application
{
    private const string MutexName = "RetroFluxer.Hauptfenster";
    private const string PipeName = "RetroFluxer.Befehle";
    private Mutex? _mutex;
    public static StartCommand? StartupCommand { get; private set; }
    public static bool Dev { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += OnUnhandled;
        base.OnStartup(e);
        Dev = e.Args.Contains("--dev");
        // "--dev" is removed before any other parsing, so it may appear at any position without
        // being taken as a path or command.
        var pfade = e.Args.Where(a => a != "--dev").ToArray();
        // When the installer reports it handled the arguments, startup stops here and no window is
        // created.
        if (Services.UpdateInstaller.TryApply(pfade, () => Shutdown())) return;
        // The viewer skips the mutex and pipe, so it can run alongside a main window; unlike
        // Parse, this match is case-sensitive.
        if (pfade.Length >= 1 && pfade[0] is "--view" or "/view" or "-view")
        {
            var pfad = pfade.Skip(1).FirstOrDefault();
            // AppSettings.Load() muss vor dem Fenster stehen – sonst spielt
            // der Viewer auch nach dem Neustart in der VOREINSTELLUNG und
            // nicht in der beim letzten Mal gewählten Sprache.
            var st = Services.AppSettings.Load();
            Services.Loc.SetLanguage(st.Language);
            Services.Theme.Apply(st.DarkMode);
            var viewer = new ViewerWindow(pfad != null ? System.IO.Path.GetFullPath(pfad) : null);
            MainWindow = viewer;    // MainWindow setzen, sonst beendet sich WPF sofort
            if (pfad == null && !viewer.PickFile()) { Shutdown(); return; }
            viewer.Show();
            return;
        }
        StartupCommand = Parse(pfade);
        // The field keeps the mutex referenced for the process lifetime; erster is true only when
        // this call created it.
        _mutex = new Mutex(true, MutexName, out var erster);
        // If no listener accepts within the connect timeout, this process opens its own window,
        // but without listening.
        if (!erster && SendToRunning(StartupCommand)) { Shutdown(); return; }
        MainWindow = new MainWindow();
        MainWindow.Show();
        // Nur der erste Prozess hört an der Pipe – alle weiteren übergeben
        // ihren Befehl und beenden sich (keine zwei miteinander dreschenden
        // Fenster mehr).
        if (erster) _ = ListenAsync();
    }

    private static StartCommand? Parse(string[] args)
    {
        if (args.Length == 0) return null;
        // A missing argument yields "" rather than null, so "--read" alone becomes ("read", "").
        string? A(int i) => i < args.Length ? Norm(args[i]) : "";
        switch (args[0].ToLowerInvariant())
        {
            case "--read": case "/read": return new StartCommand("read", A(1));
            case "--write": case "/write": return new StartCommand("write", A(1));
            case "--format": case "/format": return new StartCommand("format", A(1));
            case "--erase": case "/erase": return new StartCommand("erase", A(1));
            default:
                // A bare existing file path becomes a write command; anything else gives null,
                // which means just show the window.
                return File.Exists(args[0]) ? new StartCommand("write", Norm(args[0])) : null;
        }
    }

    private static bool SendToRunning(StartCommand? cmd)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 2000 ms; a timeout throws and SendToRunning reports false.
            client.Connect(2000);
            using var writer = new StreamWriter(client);
            writer.WriteLine(cmd is null ? "show" : cmd.Action + "\t" + cmd.Path);
            writer.Flush();
            return true;
        }
        catch { return false; }
    }

    private async System.Threading.Tasks.Task ListenAsync()
    {
        while (true)
        {
            try
            {
                // A fresh single-instance server is created per loop, so each connection delivers
                // exactly one line.
                using var server = new NamedPipeServerStream(PipeName, PipeDirection.In,
                    1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server);
                var zeile = await reader.ReadLineAsync();
                // A client that disconnects without writing gives null, which is treated as
                // "show".
                var teile = (zeile ?? "show").Split('\t');
                var cmd = teile[0] == "show" ? null : new StartCommand(teile[0], teile.Length > 1 ? teile[1] : null);
                // Started from OnStartup on the UI thread, the awaits resume through the WPF
                // dispatcher context, so HandleCommand runs on the UI thread.
                if (MainWindow is MainWindow mw) mw.HandleCommand(cmd);
            }
            catch { }
            // The pause follows every connection or error, so a repeating failure cannot spin the
            // loop.
            await System.Threading.Tasks.Task.Delay(500);
        }
    }

    /// <summary>Wird nach dem Beenden des Programms ausgeführt.</summary>
    internal static Action? AtExit { get; set; }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
        // AtExit runs after the base shutdown; any failure is reported with the update message.
        try { AtExit?.Invoke(); }
        catch (Exception ex)
        {
            MessageBox.Show(Services.Loc.Tr("Das Update konnte nicht gestartet werden.") + "\n\n" + ex.Message,
                "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Merkt sich einen unerwarteten Fehler für den Problembericht
    /// und meldet ihn, statt das Programm zu beenden.</summary>
    private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Services.ProblemReport.Remember(e.Exception);
        MessageBox.Show(Services.Loc.Tr("Unerwarteter Fehler:\n\n") + e.Exception.Message
            + Services.Loc.Tr("\n\nMenü Help, „Problembericht“ speichert die Einzelheiten."),
            "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the application running after the message.
        e.Handled = true;
    }

    internal static string? Norm(string p)
    {
        // Surrounding quotes are stripped first; if GetFullPath rejects the path, the raw argument
        // is returned unchanged.
        try { return System.IO.Path.GetFullPath(p.Trim('"')); } catch { return p; }
    }
}
