namespace RetroFluxer.Services;

/// <summary>A flux device: the Greaseweazle on its serial port, the virtual drive backed by a flux
/// image, or a flux file read as if it were a drive.</summary>
public interface IFluxDevice : IDisposable
{
    double SampleFreq { get; }
    void SelectDrive(string drive);
    void SeekTo(int cyl, int head = 0);
    void SetPin(int pin, bool high);
    void MotorOff(string drive);
    void Release();
    FluxTrack ReadTrack(int revs);
    void WriteTrack(IEnumerable<int> flux, bool terminateAtIndex = true, bool astableGaps = false);
    void EraseTrack(double seconds = 0.25);
    void EraseTrackHighFreq(double revolutionSeconds);
}

/// <summary>A device that can tell whether a disk was put into or taken out of a drive.</summary>
public interface IDiskSensor
{
    bool DiskInserted(string drive);
    bool DiskRemoved(string drive);
}

/// <summary>A device that can replace a missing index signal by an artificial one timed from
/// the disk.</summary>
public interface IFakeIndexDevice
{
    /// <summary>False when the drive gives no index pulse.</summary>
    bool HasIndexSignal();
    /// <summary>Starts the artificial index on the current track; seconds per revolution, or null
    /// when no revolution can be found.</summary>
    double? StartFakeIndex();
}
