// Stand-in for the flux device (not part of the program): the disk in each of its drives is the
// program's own VirtualFluxDevice on a flux image.
using RetroFluxer.Services;

namespace RetroFluxer.Stubs;

public sealed partial class Device
{
    partial void OpenImage(string path, int unit) => _disks[unit] = new VirtualFluxDevice(path);

    partial void SaveImage()
    {
        foreach (var d in _disks) (d as VirtualFluxDevice)?.Save();
    }
}
