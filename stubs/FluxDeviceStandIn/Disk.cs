// Stand-in for the flux device (not part of the program): the disk in its drive is the program's
// own VirtualFluxDevice on a flux image.
using RetroFluxer.Services;

namespace RetroFluxer.Stubs;

public sealed partial class Device
{
    partial void OpenImage(string path) => _disk = new VirtualFluxDevice(path);

    partial void SaveImage() => (_disk as VirtualFluxDevice)?.Save();
}
