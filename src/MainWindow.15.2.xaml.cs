/*
 * Declares nested record types for the main window: a partial track range and two positional
 * records that hold mostly strings.
 */
using System.Windows;
using System.Windows.Media;
using RetroFluxer.Services;

namespace RetroFluxer
{
    public partial class MainWindow : Window, IDriveHost
    {
        // Adressierbarer Track-Bereich eines Formats: Lo/Hi = absolute
        // FDC-Zylindernummern, Heads = 2 doppelseitig / 1 einseitig.
        readonly partial record struct TrackRange;

        /// <summary>
        /// Besides its strings, Row carries a WPF Brush for the icon, and its size arrives already
        /// formatted as text.
        /// </summary>
        sealed record Row(string Pad, string Icon, Brush IconBrush,
                   string Name, string Type, string SizeText);
        sealed record DiskView(string System, string Path, string Title, string Message);
    }
}
