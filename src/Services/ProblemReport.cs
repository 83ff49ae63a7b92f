/*
 * Builds "report a problem" packages: technical errors are remembered in a small rolling list, and
 * text is stripped of folder paths and the user and machine names. Settings are serialized without
 * path fields and scrubbed the same way, and a track list is parsed for capture. Those flux tracks
 * are read from a device into an .scp file, and the texts plus that file are zipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RetroFluxer.Services;

/// <summary>
/// Pakete für Mail-Anhang und "Problem melden" – private Daten vorher entfernen
/// (Pfade, Benutzer-/Rechnername).
/// </summary>
public static class ProblemReport
{
    public const string Support = "support@diskhelp.example";
    public const int MaxTracks = 10;

    /// <summary>
    /// Shared by all threads, so every access locks on the list itself.
    /// </summary>
    static readonly List<string> Errors = [];

    /// <summary>
    /// Matches a drive-letter or UNC prefix plus every directory segment that ends in a separator,
    /// but not the final name, so "C:\a\b\disk.adf" becomes "…\disk.adf".
    /// </summary>
    static readonly Regex Folders = new(
        @"(?:\b[A-Za-z]:|\\\\[^\\/:*?""<>|\r\n]+)[\\/](?:[^\\/:*?""<>|\r\n]+[\\/](?![\\/]))*",
        RegexOptions.Compiled);

    /// <summary>Technische Fehler merken – für die Problemmeldung.</summary>
    public static void Remember(Exception ex)
    {
        lock (Errors)
        {
            Errors.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\n{ex}\n");
            // Keeps at most MaxTracks entries by dropping the oldest one.
            if (Errors.Count > MaxTracks) Errors.RemoveAt(0);
        }
    }

    public static string ErrorText
    {
        get { lock (Errors) return string.Join("\n", Errors); }
    }

    /// <summary>Pfade → Name, Benutzer-/Rechnername. Datei- und Disknamen bleiben.</summary>
    public static string Clean(string text, string? user = null, string? machine = null)
    {
        // Paths go first so that names inside folders disappear together with the folder.
        text = Folders.Replace(text, "…\\");
        // Namen am eigenen Namen im Text ersetzen (Fehlermeldungen & Co.)
        foreach (var (name, repl) in new[]
        {
            (user ?? Environment.UserName, "<user>"),
            (machine ?? Environment.MachineName, "<pc>"),
        })
            if (name.Length > 2)
                text = Regex.Replace(text, @"(?<!\w)" + Regex.Escape(name) + @"(?!\w)",
                    repl, RegexOptions.IgnoreCase);
        return text;
    }

    /// <summary>Einstellungsdatei ohne Pfade und Dateinamen (für den Versand).</summary>
    public static string SettingsText(SystemSettings s)
    {
        var node = JsonSerializer.SerializeToNode(s)!.AsObject();
        // These keys are dropped before Clean runs, so their values never reach the output.
        foreach (var k in new[] { "Folder", "FileName", "WriteFile", "WriteFolder", "VolName" })
            node.Remove(k);
        return Clean(node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>„0,5-9" → sortierte Spurliste innerhalb min–max, höchstens MaxTracks.</summary>
    public static List<int>? ParseTracks(string text, int min, int max)
    {
        var set = new SortedSet<int>();
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Accepts a hyphen or an en dash. A single number gives one part, so a equals b.
            var r = part.Split('-', '–');
            // Any malformed, reversed or out-of-range part rejects the whole input rather than
            // being skipped.
            if (r.Length > 2 || !int.TryParse(r[0], out var a) || !int.TryParse(r[^1], out var b)
                || a > b || a < min || b > max) return null;
            for (int t = a; t <= b; t++) set.Add(t);
        }
        // "0,5-9" yields 0,5,6,7,8,9 (six tracks, within the limit). An empty result or more than
        // MaxTracks tracks gives null.
        return set.Count is > 0 and <= MaxTracks ? set.ToList() : null;
    }

    /// <summary>Flux-Spuren für die Problemmeldung lesen (niemals schreiben).</summary>
    public static List<string> Record(IFluxDevice dev, string drive, string density,
        IReadOnlyList<(int t, int h)> tracks, string scp,
        Action<string, double> progress, Func<bool> cancel)
    {
        // Keyed by track*2+head, so side 1 of track 5 is key 11.
        var capture = new SortedDictionary<int, List<(uint freq, ushort[] shifts)>>();
        var info = new List<string>();
        try
        {
            dev.SelectDrive(drive);
            if (density is "low" or "high") dev.SetPin(2, density == "high");
            // The head is positioned on the first track before asking the device whether it sees
            // an index signal.
            dev.SeekTo(tracks[0].t, tracks[0].h);
            bool? idx = (dev as IFakeIndexDevice)?.HasIndexSignal();
            if (idx is not null) info.Add(idx == true ? "Indexsignal: ja" : "Indexsignal: nein");
            bool fake = false;
            for (int i = 0; i < tracks.Count && !cancel(); i++)
            {
                var (t, h) = tracks[i];
                progress($"{t}.{h}", i * 100.0 / tracks.Count);
                try
                {
                    dev.SeekTo(t, h);
                    // A fake index is started at most once. If starting it fails, the track is
                    // skipped and the next track tries again.
                    if (idx == false && !fake && dev is IFakeIndexDevice fix)
                    {
                        var dt = fix.StartFakeIndex();
                        if (dt is null) { info.Add($"T{t}.{h}: ohne Indexsignal keine Umdrehung erkennbar"); continue; }
                        fake = true;
                        // dt is one revolution's time in seconds: 0.2 gives 300.0 rpm.
                        info.Add($"Künstlicher Index, gemessen {60.0 / dt.Value:0.0} U/min");
                    }
                    var tr = dev.ReadTrack(5);
                    var revs = ScpDisk.Revolutions(tr, 5);
                    if (revs.Count > 0) capture[t * 2 + h] = revs;
                    info.Add($"T{t}.{h}: {revs.Sum(r => r.dat.Length)} Flusswechsel in {revs.Count} Umdrehungen, {60.0 / tr.RevolutionSeconds:0.0} U/min");
                }
                catch (GreaseweazleException e)
                {
                    info.Add($"T{t}.{h}: {e.Message}");
                }
            }
        }
        finally
        {
            // Returns the head to 0,0 if possible, then always releases the device, even after an
            // exception.
            try { dev.SeekTo(0, 0); } catch { }
            dev.Release();
        }
        if (capture.Count > 0 && !cancel())
            ScpDisk.Save(scp, capture, capture.Values.Max(v => v.Count));
        return info;
    }

    /// <summary>Textdateien + optional die aufgenommene Diskette als .scp.</summary>
    public static void Save(string zip, IEnumerable<(string name, string? text)> texts, string? scp)
    {
        // Writes to a temporary file and moves it over the target, so a failure never leaves a
        // half-written zip.
        string tmp = zip + ".tmp";
        try
        {
            using (var z = new ZipArchive(File.Create(tmp), ZipArchiveMode.Create))
            {
                foreach (var (name, text) in texts)
                {
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    using var w = new StreamWriter(z.CreateEntry(name).Open(), new UTF8Encoding(true));
                    // CRLF is collapsed to LF first so that existing CRLF pairs are not doubled.
                    w.Write(text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
                }
                if (scp is not null && File.Exists(scp)) z.CreateEntryFromFile(scp, "flux.scp");
            }
            File.Move(tmp, zip, true);
        }
        finally { try { File.Delete(tmp); } catch { } }
    }
}
