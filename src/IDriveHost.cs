namespace RetroFluxer;

/// <summary>
/// What the tool windows (drive check, series backup, format detection, problem report, X-ray,
/// large series) need from the main window: the drive chosen there, the right to use it while
/// they run, its log and its cancel button. MainWindow implements it.
/// </summary>
public interface IDriveHost
{
    /// <summary>Port, drive, drive type ("35", "525_40", "525_80"), density ("auto", "low",
    /// "high") and a line that describes them for the window.</summary>
    (string Port, string Drive, string Type, string Density, string Info) DriveInfo();

    /// <summary>The main window's stop button was pressed during the tool's run.</summary>
    bool ToolCancelled { get; }

    /// <summary>The drives the tool can offer: the configured drive/type pairs, and with two or
    /// more devices every device with every drive.</summary>
    IReadOnlyList<ToolDrive> Drives();

    /// <summary>Takes the drive for a tool; false (after telling the user why) while another job
    /// runs or no port is known. Every true must be followed by EndTool.</summary>
    bool BeginTool(string title, string? drive = null);

    /// <summary>Gives the drive back, with the closing status line.</summary>
    void EndTool(string status, bool ok);

    /// <summary>A new disk of a series has started.</summary>
    void NewDisk(string title);

    /// <summary>A line for the main window's log.</summary>
    void ToolLog(string line);

    /// <summary>Opens an image in the viewer.</summary>
    void ShowImage(string path);
}
