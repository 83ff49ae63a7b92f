using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace RetroFluxer.Services;

/// <summary>
/// Nach neuen Versionen schauen: die update.json, die neben der Homepage liegt.
/// Der Client braucht dafür nur DIESE eine Adresse — gibt es einen neuen Download, weiß die Homepage es, und
/// jeder laufende RetroFluxer kann es sehen. Unbekannte Felder werden ignoriert (Vorwärtskompatibilität).
/// </summary>
public static class UpdateCheck
{
    public const string Website = "https://www.fluxdump.example";
    public const string DonateUrl = "https://paypal.me/ExampleDonations";

    /// <summary>Die Feed-Adresse. Die Umgebungsvariable RETROFLUXER_UPDATE_URL überschreibt sie, wenn sie
    /// gesetzt ist (z. B. für einen lokalen Test-Feed).</summary>
    public static string FeedUrl =>
        Environment.GetEnvironmentVariable("RETROFLUXER_UPDATE_URL") is { Length: > 0 } u
            ? u
            : "https://www.fluxdump.example/update/update.json";

    /// <summary>Öffnet eine Adresse im Standardprogramm; Fehler werden verschluckt.</summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Die Download-Seite passend zur Sprache der Oberfläche.
    /// </summary>
    public static string DownloadPage =>
        Loc.English
            ? "https://www.fluxdump.example/index-en.html#downloads"
            : "https://www.fluxdump.example/#downloads";

    /// <summary>Liefert die neueste Fassung, wenn sie NEUER als <paramref name="currentVersion"/> ist,
    /// sonst <c>null</c>.</summary>
    public static async Task<Info?> CheckAsync(string currentVersion, CancellationToken ct = default)
    {
        // A fresh client per check, with 15 s covering the whole request.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RetroFluxer/" + currentVersion);
        using var resp = await http.GetAsync(FeedUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        var buf = new byte[64 * 1024];
        int len = 0; int n;
        while (len < buf.Length && (n = await stream.ReadAsync(buf.AsMemory(len), ct)) > 0) len += n;
        return Parse(buf.AsSpan(0, len).ToArray(), currentVersion);
    }

    /// <summary>Der reine Teil: aus einem update.json und der laufenden Versionsnummer. Unabhängig vom Netz.</summary>
    public static Info? Parse(byte[] json, string currentVersion)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing "version" property throws KeyNotFoundException, while an unparsable one throws
        // FormatException.
        if (!Version.TryParse(root.GetProperty("version").GetString(), out var latest))
            throw new FormatException("Versionsangabe ungültig");
        // An unparsable running version counts as 0.0.0, so any valid feed version is reported as
        // newer.
        if (!Version.TryParse(currentVersion, out var current)) current = new Version(0, 0, 0);
        if (Normalize(latest) <= Normalize(current)) return null;
        string date = root.TryGetProperty("date", out var d) && d.ValueKind == JsonValueKind.String
            ? d.GetString() ?? "" : "";
        string notes = "";
        if (root.TryGetProperty("notes", out var notesNode) && notesNode.ValueKind == JsonValueKind.Object)
        {
            // zur gewählten Oberfläche passend, sonst die andere als Behelf — der Feed trägt beide Sprachen
            string preferred = Loc.English ? "en" : "de";
            string fallback = Loc.English ? "de" : "en";
            if (notesNode.TryGetProperty(preferred, out var n) && n.ValueKind == JsonValueKind.String)
                notes = n.GetString() ?? "";
            else if (notesNode.TryGetProperty(fallback, out n) && n.ValueKind == JsonValueKind.String)
                notes = n.GetString() ?? "";
        }
        // Notes longer than 4000 characters are cut and marked with an ellipsis, so a long feed
        // entry can't flood the dialog.
        if (notes.Length > 4000) notes = notes[..4000] + " …";
        if (date.Length > 20) date = date[..20];
        return new Info(Normalize(latest), date, notes);
    }

    /// <summary>
    /// Version leaves unset Minor or Build at -1, so "2.1" and "2.1.0" would compare unequal;
    /// clamping to 0 makes them equal and drops Revision from the comparison.
    /// </summary>
    private static Version Normalize(Version v)
        => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));

    /// <summary>Eine neuere Version ist verfügbar.</summary>
    public sealed record Info(Version Version, string Date, string Notes);
}
