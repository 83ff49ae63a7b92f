using System.Diagnostics;

namespace RetroFluxer.Tests;

/// <summary>
/// Starts the flux device stand-in (stubs/FluxDeviceStandIn, built beside the tests) on a fresh
/// flux image in a temp folder, or with an empty drive, and stops it on Dispose. With driveB (and a
/// disk in drive A), a second drive (B) with a fresh disk of its own is attached.
/// </summary>
public sealed class DeviceStandIn : IDisposable
{
    private readonly Process _proc;
    private readonly string _dir = Directory.CreateTempSubdirectory("standin").FullName;

    /// <summary>The serial port to hand to <c>new Greaseweazle(port)</c>.</summary>
    public string Port { get; }

    /// <summary>The flux image that backs the disk; it is written when the drive is deselected.</summary>
    public string Image => Path.Combine(_dir, "disk.scp");

    /// <summary>The flux image of the disk in drive B.</summary>
    public string ImageB => Path.Combine(_dir, "diskB.scp");

    public DeviceStandIn(bool disk = true, bool driveB = false)
    {
        // …/tests/RetroFluxer.Tests/bin/<configuration>/<framework>/ → the stand-in's output of the same build
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "RetroFluxer.sln"))) root = root.Parent!;
        var dll = Path.Combine(root.FullName, "stubs", "FluxDeviceStandIn", "bin", bin.Parent!.Name, bin.Name, "FluxDeviceStandIn.dll");
        var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(dll);
        if (disk) psi.ArgumentList.Add(Image);
        if (driveB) psi.ArgumentList.Add(ImageB);
        _proc = Process.Start(psi)!;
        Port = _proc.StandardOutput.ReadLine() ?? throw new InvalidOperationException($"stand-in did not start ({dll})");
    }

    /// <summary>Puts a disk (a flux image, new when the file doesn't exist) into the drive.</summary>
    public void Insert(string image) => Tell("insert " + image);

    /// <summary>Takes the disk out; its image is saved.</summary>
    public void Eject() => Tell("eject");

    private void Tell(string line)
    {
        _proc.StandardInput.WriteLine(line);
        _proc.StandardInput.Flush();
        _proc.StandardOutput.ReadLine(); // the stand-in confirms the change
    }

    public void Dispose()
    {
        // The end of its input stops the stand-in, which saves the disk first.
        _proc.StandardInput.Close();
        if (!_proc.WaitForExit(10_000)) _proc.Kill(true);
        _proc.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
