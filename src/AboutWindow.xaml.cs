/*
 * Builds the About dialog's text from assembly metadata and runtime information, and hands links
 * and license files to the shell. Version, build stamp and release date come from
 * AssemblyMetadataAttribute entries read through Meta. Each one falls back to a dash when the
 * entry is absent. The static properties are public, so they work without opening the window.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        HelpViewer.Register(this, "ref-about");
        // Only the English UI retargets the license link to the English deed; otherwise the target
        // set in XAML stays.
        if (Loc.English) LicenseLink.NavigateUri =
            new Uri("https://creativecommons.org/licenses/by-nc-nd/4.0/deed.en");
        VersionLine.Text = Loc.TrF($"Version {MainWindow.AppLabel} · Build {BuildStamp}");
        ReleaseLine.Text = Loc.TrF($"Veröffentlicht am {ReleaseDateText}");
        RuntimeLine.Text = $"{System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription} · {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}";
        BfrRun.Text = BruteFluxReader.Title;
        BfrLine.Text = BruteFluxReader.Title + " · © 2026 quabetro";
    }

    /// <summary>
    /// True only when a "Beta" entry exists and is non-empty; a missing key gives null and an empty
    /// value fails the length test, so both count as not beta.
    /// </summary>
    public static bool Beta => Meta("Beta") is { Length: > 0 };

    /// <summary>
    /// Scans every metadata attribute linearly and returns the first value whose key matches, or
    /// null when no attribute carries the key.
    /// </summary>
    private static string? Meta(string key)
    {
        foreach (var a in typeof(AboutWindow).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            if (a.Key == key)
                return a.Value;
        return null;
    }

    /// <summary>Versionsnummer des Programms (drei Stellen).</summary>
    public static string FullVersion =>
        typeof(AboutWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>Wann genau diese Version gebaut wurde – die sichere
    /// Angabe neben der Versionsnummer.</summary>
    public static string BuildStamp => Meta("BuildStamp") ?? "–";

    /// <summary>
    /// The stored value is parsed culture-independently and shown day.month.year; a missing or
    /// unparsable value (TryParse on null just returns false) yields a dash.
    /// </summary>
    public static string ReleaseDateText =>
        DateTime.TryParse(Meta("ReleaseDate"),
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd.MM.yyyy"): "–";

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell pick the default browser; a failed launch is ignored so
        // the dialog stays usable.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch { }
        // Marking the event handled stops the Hyperlink from trying to navigate by itself.
        e.Handled = true;
    }

    /// <summary>Öffnet die mitgelieferten Lizenzhinweise der verwendeten
    /// Software-Bibliotheken (Dateien neben dem Programm).</summary>
    private void Notices_Click(object sender, RoutedEventArgs e)
    {
        var dir = AppContext.BaseDirectory;
        var drittanbieter = System.IO.Path.Combine(dir, "DRITTANBIETER-LIZENZEN.txt");
        var lizenz = System.IO.Path.Combine(dir, "LIZENZ.txt");
        bool geoeffnet = false;
        // Both files are tried, license first; the flag turns true as soon as at least one launch
        // succeeds.
        foreach (var p in new[] { lizenz, drittanbieter })
        {
            if (System.IO.File.Exists(p))
            {
                try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); geoeffnet = true; }
                catch { }
            }
        }
        // The fallback message lists both expected paths and names the license inline, so the
        // information is still shown.
        if (!geoeffnet)
            MessageBox.Show(this,
                Loc.TrF($"Die Lizenzdateien wurden nicht gefunden:\n\n{lizenz}\n{drittanbieter}\n\n")
                + Loc.Tr("Lizenz von RetroFluxer: CC BY-NC-ND 4.0 – "
                    + "https://creativecommons.org/licenses/by-nc-nd/4.0/deed.de"),
                "Lizenzhinweise", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Donate_Click(object sender, RoutedEventArgs e) => UpdateCheck.Open("https://paypal.me/CalmeDor");

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
