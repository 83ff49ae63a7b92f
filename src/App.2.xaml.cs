using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows;

namespace RetroFluxer
{
    /// <summary>
    /// Startbefehl von der Kommandozeile bzw. von einer zweiten Instanz.
    /// Action: read | write | format | erase ; Path: optionaler Pfad.
    /// </summary>
    public sealed record StartCommand(string Action, string? Path);

    public partial class App : Application
    {
        /// <summary>
        /// The mutex name decides which process counts as the first instance, and the pipe name
        /// must be identical on client and server.
        /// </summary>
        private const string MutexName = "RetroFluxer.Hauptfenster";
        private const string PipeName  = "RetroFluxer.Befehle";
        private Mutex? _mutex;

        public static StartCommand? StartupCommand { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += OnUnhandled;
            base.OnStartup(e);

            // Betrachter: eigenständig, nicht Single-Instance.
            if (e.Args.Length > 0 && (e.Args[0] == "--view" || e.Args[0] == "/view" || e.Args[0] == "-view"))
            {
                var file = e.Args.Skip(1).FirstOrDefault();
                var vs = Services.AppSettings.Load();
                Services.Loc.SetLanguage(vs.Language);
                Services.Theme.Apply(vs.DarkMode);
                var vw = new ViewerWindow(file != null ? Path.GetFullPath(file) : null);
                MainWindow = vw;
                // Without a file argument, cancelling the file picker ends the process instead of
                // showing an empty viewer.
                if (file == null && !vw.PickFile()) { Shutdown(); return; }
                vw.Show();
                return;
            }

            StartupCommand = Parse(e.Args);
            // The mutex is kept in a field for the whole process lifetime so the first instance
            // keeps owning it.
            _mutex = new Mutex(true, MutexName, out bool firstInstance);
            // If the hand-off fails, for example because no server answers within 2 s, this
            // instance opens its own main window but never listens on the pipe.
            if (!firstInstance && SendToRunning(StartupCommand))
            {
                Shutdown();            // zum laufenden Fenster weitergereicht -> hier beenden
                return;
            }

            MainWindow = new MainWindow();
            MainWindow.Show();
            if (firstInstance) _ = ListenAsync();
        }

        private static StartCommand? Parse(string[] args)
        {
            if (args.Length == 0) return null;
            // A missing path argument becomes "", not null, so "--read" alone yields Path "".
            string Arg(int i) => i < args.Length ? Full(args[i]) : "";
            string Full(string p) { try { return Path.GetFullPath(p.Trim('"')); } catch { return p; } }
            switch (args[0].ToLowerInvariant())
            {
                case "--read":   case "/read":   return new StartCommand("read",   Arg(1));
                case "--write":  case "/write":  return new StartCommand("write",  Arg(1));
                case "--format": case "/format": return new StartCommand("format", Arg(1));
                case "--erase":  case "/erase":  return new StartCommand("erase",  Arg(1));
                default:
                    // A lone existing file path is treated as a write command; anything else gives
                    // null, which means just show the window.
                    return File.Exists(args[0]) ? new StartCommand("write", Full(args[0])) : null;
            }
        }

        private static bool SendToRunning(StartCommand? cmd)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out,
                                                             PipeOptions.CurrentUserOnly);
                client.Connect(2000);
                using var w = new StreamWriter(client);
                // Wire format is one line: "show", or action and path separated by a tab.
                w.WriteLine(cmd == null ? "show" : $"{cmd.Action}\t{cmd.Path}");
                w.Flush();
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
                    // Only one server instance exists at a time; a new one is created for each
                    // connection. CurrentUserOnly limits clients to the same user.
                    var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1,
                                     PipeTransmissionMode.Byte,
                                     PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await server.WaitForConnectionAsync();
                    using var reader = new StreamReader(server);
                    var line = await reader.ReadLineAsync() ?? "";
                    var parts = line.Split('\t');
                    StartCommand? cmd = parts[0] == "show" ? null :
                        new StartCommand(parts[0], parts.Length > 1 ? parts[1] : null);
                    (MainWindow as MainWindow)?.HandleCommand(cmd);
                }
                catch { /* Reconnect */ }
                // The pause keeps a repeating failure from spinning the loop.
                await System.Threading.Tasks.Task.Delay(500);
            }
        }

        private static void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(Services.Loc.Tr("Unerwarteter Fehler:\n\n") + e.Exception.Message,
                            "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the message box.
            e.Handled = true;
        }
    }
}
