using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using RetroFluxer.Services;

namespace RetroFluxer
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Builds the about dialog; the license link, version, release date, runtime and reader
        /// lines are all filled in here rather than in the markup.
        /// </summary>
        public AboutWindow()
        {
            InitializeComponent();
            HelpViewer.Register(this, "ref-about");

            // Link-Ziel der CC-Lizenz richtet sich nach der aktiven Sprache.
            if (Loc.English)
                LicenseLink.NavigateUri = new Uri(
                    "https://creativecommons.org/licenses/by-nc-nd/4.0/deed.en");

            // When the assembly has no version, FullVersion falls back to "1.0.0", and both
            // BuildStamp and ReleaseDateText fall back to a dash, so these lines never come out
            // empty.
            VersionLine.Text = Loc.TrF($"Version {FullVersion} · Build {BuildStamp}");
            ReleaseLine.Text = Loc.TrF($"Veröffentlicht am {ReleaseDateText}");
            RuntimeLine.Text = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription
                               + " · " + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;
            BfrRun.Text    = BruteFluxReader.Title;
            BfrLine.Text   = BruteFluxReader.Title + " · © 2026 quabetro";
        }

        /// <summary>
        /// Returns the value of the first AssemblyMetadataAttribute whose key matches, or null if
        /// no attribute carries that key.
        /// </summary>
        private static string? Meta(string key)
            => typeof(AboutWindow).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                                  .FirstOrDefault(a => a.Key == key)?.Value;

        public static string FullVersion
            => typeof(AboutWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

        /// <summary>Build-Stempel aus den Assembly-Metadaten.</summary>
        public static string BuildStamp => Meta("BuildStamp") ?? "–";

        /// <summary>Veröffentlichungsdatum aus den Assembly-Metadaten.</summary>
        public static string ReleaseDateText
            => DateTime.TryParse(Meta("ReleaseDate"), CultureInfo.InvariantCulture,
                                  DateTimeStyles.None, out var d) ? d.ToString("dd.MM.yyyy") : "–";

        /// <summary>
        /// UseShellExecute hands the URI to the default browser. Marking the event handled stops
        /// WPF from trying to navigate itself, even when the start fails.
        /// </summary>
        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
            catch { /* kein Browser verfügbar */ }
            e.Handled = true;
        }

        /// <summary>Öffnet die lokalen Lizenz-Textdokumente im Standardprogramm.</summary>
        private void Notices_Click(object sender, RoutedEventArgs e)
        {
            // Files are looked up next to the executable, not in the working directory.
            var dir = AppContext.BaseDirectory;
            var thirdParty = Path.Combine(dir, "DRITTANBIETER-LIZENZEN.txt");
            var ownPath = Path.Combine(dir, "LIZENZ.txt");
            var shown = false;
            // Both files are opened when present; a missing one is skipped without a message.
            foreach (var path in new[] { ownPath, thirdParty })
            {
                if (!File.Exists(path)) continue;
                try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); shown = true; }
                catch { /* kein Standardprogramm für .txt */ }
            }
            // The fallback message appears only when neither file could be opened, and it lists
            // both paths that were tried.
            if (!shown)
                MessageBox.Show(this,
                    Loc.TrF($"Die Lizenzdateien wurden nicht gefunden:\n\n{ownPath}\n{thirdParty}\n\n") +
                    Loc.Tr("Lizenz von RetroFluxer: CC BY-NC-ND 4.0 – https://creativecommons.org/licenses/by-nc-nd/4.0/deed.de"),
                    "Lizenzhinweise", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Donate_Click(object sender, RoutedEventArgs e) => UpdateCheck.Open("https://paypal.me/CalmeDor");

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
