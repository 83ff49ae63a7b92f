using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace RetroFluxer.Services;

public static partial class UpdateInstaller
{
  /// <summary>
  /// Called at every start, before anything else. On a normal start this costs
  /// one comparison of the argument list. Only when a new copy of RetroFluxer
  /// has been started to finish an update does this window show: it waits for
  /// the old copy to end, puts its own files in place and starts the result.
  /// </summary>
  public static bool TryApply(string[] a, Action done)
  {
    // Any other argument list is a normal start and is left to the caller.
    if (a.Length != 5 || a[0] != ApplyArg) return false;
    Loc.SetLanguage(a[4]);
    string target = Path.GetFullPath(a[1]);
    // GetFileName drops any path in the argument, so the exe is always looked for in the target
    // folder.
    string exe = Path.Combine(target, Path.GetFileName(a[3]));
    if (!File.Exists(exe) || !int.TryParse(a[2], out int pid))
    {
      done();
      // Returning true keeps this temporary copy from going on to a normal start.
      return true;                 // do not leave it in a state it cannot start
    }

    var win = new Window { Title = "RetroFluxer", Width = 380, SizeToContent = SizeToContent.Height,
                           ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen };
    win.Content = new StackPanel
    {
      Margin = new Thickness(22),
      Children =
      {
        new TextBlock { Text = Loc.Tr("RetroFluxer wird aktualisiert …"), FontSize = 15, Margin = new Thickness(0, 0, 0, 14) },
        new ProgressBar { IsIndeterminate = true, Height = 6 },
      },
    };
    // A window you could close would quietly lose the new version again.
    bool ready = false;
    // Closing is refused until Run sets ready.
    win.Closing += (_, e) => e.Cancel = !ready;
    win.Show();

    async void Run()
    {
      string? failure = null;
      try
      {
        await Task.Run(() =>
        {
          try
          {
            // GetProcessById throws ArgumentException once the process is gone.
            using var old = Process.GetProcessById(pid);
            // On a timeout nothing is replaced, and the old version is started below.
            if (!old.WaitForExit(30_000)) throw new TimeoutException(Loc.Tr("RetroFluxer läuft noch."));
          }
          catch (ArgumentException) { /* the old copy has already exited */ }
          // AppDir is this temporary copy's folder, so it serves as the source.
          Replace(AppDir, target, Path.GetFileName(exe));
        });
      }
      catch (Exception ex) { failure = ex.Message; }

      if (failure != null)
        MessageBox.Show(win, Loc.Tr("Das Update konnte nicht eingespielt werden. Die bisherige Version bleibt erhalten.") + "\n\n" + failure,
          "RetroFluxer", MessageBoxButton.OK, MessageBoxImage.Warning);
      // This runs after success and after failure alike. It starts whichever version is now in the
      // target.
      try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = target })?.Dispose(); }
      catch { /* still closing, but there is nothing more that could be done about it */ }

      // Set before Close, or the Closing handler would cancel it.
      ready = true;
      win.Close();
      done();
    }
    Run();
    return true;
  }
}
