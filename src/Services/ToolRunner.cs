using System.Diagnostics;
using System.IO;

namespace RetroFluxer.Services;

/// <summary>Startet ein Kommandozeilenwerkzeug (disk-analyse) und reicht seine Ausgabe Zeile für Zeile weiter.</summary>
public sealed class ToolRunner
{
    /// <summary>Ein Argument für die Anzeige: mit Leerzeichen oder Anführungszeichen in Anführungszeichen.</summary>
    public static string Quote(string a) =>
        a.Length > 0 && !a.Any(c => char.IsWhiteSpace(c) || c == '"') ? a : "\"" + a.Replace("\"", "\\\"") + "\"";

    /// <summary>Führt das Programm im eigenen Ordner aus (relative Pfade gelten von dort aus);
    /// onLine bekommt jede Zeile, true für die Fehlerausgabe. Liefert den Rückgabewert.</summary>
    public async Task<int> RunAsync(string exe, IEnumerable<string> args, Action<string, bool> onLine)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = new Process { StartInfo = psi };
        p.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data, false); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data, true); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        await p.WaitForExitAsync();
        return p.ExitCode;
    }
}
