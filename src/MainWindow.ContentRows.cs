/*
 * Declares two private positional records nested in the window, each grouping display values as
 * immutable properties.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    /// <summary>
    /// Size arrives already formatted as text, and the icon carries its own brush.
    /// </summary>
    private sealed record Row(string Pad, string Icon, Brush IconBrush,
        string Name, string Type, string SizeText);

    /// <summary>
    /// Record equality compares all four strings by value.
    /// </summary>
    private sealed record DiskView(string System, string Path,
        string Title, string Message);
}
