using System.IO;
using RetroFluxer.Services;

namespace RetroFluxer.Tests;

// The IPF step runs disk-analyse through ToolRunner and parses the lines it prints; the formats
// database is passed relative to the program's folder.
public class ToolRunnerTests
{
    [Fact]
    public async Task RunsInTheProgramsFolderAndHandsOverLinesAndExitCode()
    {
        if (OperatingSystem.IsWindows()) return;
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "formats"), "T0.0-79.1: AmigaDOS\n");
        string exe = Path.Combine(dir, "tool");
        File.WriteAllText(exe, "#!/bin/sh\ncat \"$2\"\necho \"args: $1\" >&2\nexit 3\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var lines = new List<(string, bool)>();

        int code = await new ToolRunner().RunAsync(exe, ["-c", "formats"], (l, err) => { lock (lines) lines.Add((l, err)); });
        Directory.Delete(dir, true);

        Assert.Equal(3, code);
        Assert.Contains(("T0.0-79.1: AmigaDOS", false), lines);
        Assert.Contains(("args: -c", true), lines);
    }
}
