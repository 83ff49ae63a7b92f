// STAND-IN for the online archive's web server (see ArchiveServer.cs). Usage:
//   dotnet run --project stubs/ArchiveStandIn -- <folder> [port]
// prints the address it serves and answers until Enter is pressed.
using RetroFluxer.Stubs;

if (args.Length < 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: ArchiveStandIn <folder> [port]");
    return 1;
}
using var server = new ArchiveServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine(server.Address);
Console.ReadLine();
return 0;
