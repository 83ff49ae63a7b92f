using System.Windows;
using System.Windows.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

/// <summary>
/// What the large-series window needs from the main window: it writes each image through the
/// main window's own write job, with the main window's map, progress bar and status line.
/// MainWindow implements it.
/// </summary>
public interface ISeriesWriteHost
{
    /// <summary>Remembers each system's write fields before the series changes them.</summary>
    void BeginSeries();

    /// <summary>Puts back what BeginSeries remembered.</summary>
    void EndSeries();

    /// <summary>A job of the main window is running.</summary>
    bool Busy { get; }

    /// <summary>Each disk is read back and compared after writing.</summary>
    bool Verify { get; set; }

    /// <summary>The main window's track map, shown live in the series window.</summary>
    FrameworkElement MapView { get; }

    ProgressBar ProgressView { get; }

    TextBlock StatusView { get; }

    /// <summary>Puts the image in the main window's write field.</summary>
    void Select(string path);

    /// <summary>Writes one image; failures come back in the result instead of a dialog.</summary>
    Task<SeriesWriteResult> WriteAsync(string path);

    /// <summary>Stops the write that is running.</summary>
    void CancelWrite();
}
