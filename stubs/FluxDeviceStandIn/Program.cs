// Stand-in for the flux device (not part of the program): a Greaseweazle on a pseudo-terminal, so
// that `new Greaseweazle(port)` and the jobs above it run without the device.
namespace RetroFluxer.Stubs;

/// <summary>
/// FluxDeviceStandIn [image.scp [imageB.scp]]: prints the port on its first line, then answers until
/// its standard input ends, and takes the disks out (saving them). Lines "insert FILE" and "eject"
/// change the disk in drive A; each change is confirmed by a line. Without an image drive A has no
/// disk; a second image attaches drive B with that disk.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var pty = new PseudoTerminal();
        var device = new Device(pty);
        if (args.Length > 0) device.Insert(args[0]);
        if (args.Length > 1) device.AttachB(args[1]);
        Console.WriteLine(pty.SlavePath);
        new Thread(device.Run) { IsBackground = true }.Start();
        for (string? line; (line = Console.ReadLine()) != null;)
        {
            try
            {
                if (line.StartsWith("insert ")) { device.Insert(line[7..].Trim()); Console.WriteLine("inserted"); }
                else if (line.Trim() == "eject") { device.Eject(); Console.WriteLine("ejected"); }
            }
            catch (Exception e) { Console.WriteLine(e.Message); }
        }
        device.Stop();
    }
}
