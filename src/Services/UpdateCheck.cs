using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace RetroFluxer.Services;

/// <summary>Update-Feed: eine schlanke JSON-Datei auf der eigenen Website,
/// KEIN Download, KEIN Auto-Update. Ausgewertete Felder:
///   { "version":"1.7.0",
///     "date":"2026-08-12",                                        // optional
///     "notes":{"de":"…","en":"…"},                                // optional
///     "files":{"setup":{"size":…,"sha256":"…"},
///              "portable":{…}},                                   // optional
///     "signature":"…"}                                            // optional
/// Fehlt der Paket-Block oder die Signatur, wird kein Paket angeboten; die
/// Ausgabe läuft dann rein browsergestützt.
/// </summary>
public static class UpdateCheck
{
    public const string Website = "https://www.retrofluxer.example";
    public const string DonateUrl = "https://paypal.me/CalmeDor";

    /// <summary>Feed-Adresse. Per Umgebungsvariable RETROFLUXER_UPDATE_URL
    /// lässt sich eine Testquelle zuschalten.
    /// Ohne gesetzten Eintrag gilt ausschließlich der eingebaute Pfad.</summary>
    public static string FeedUrl
    {
        get
        {
            var serv = Environment.GetEnvironmentVariable("RETROFLUXER_UPDATE_URL");
            // An empty variable counts as unset.
            return string.IsNullOrEmpty(serv) ? "https://www.retrofluxer.example/update/update.json" : serv;
        }
    }

    /// <summary>Öffnet eine Adresse im Standardbrowser.</summary>
    public static void Open(string url)
    {
        // UseShellExecute is needed so a URL opens in the default browser. Any failure is ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>Downloads-Seite der eingestellten Sprache (mit #downloads-Anker).</summary>
    public static string DownloadPage
    {
        get => Loc.English
            ? "https://www.retrofluxer.example/index-en.html#downloads"
            : "https://www.retrofluxer.example/#downloads";
    }

    /// <summary>Prüft den Feed und liefert, wenn neuer als der laufende Stand,
    /// dessen Angaben — sonst <c>null</c>. Bei <c>beta</c> <c>true</c> wird
    /// auch ein gleicher Versionsstand angeboten.</summary>
    public static async Task<Info?> CheckAsync(string currentVersion, bool beta = false, CancellationToken ct = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RetroFluxer/" + currentVersion);
        // ResponseHeadersRead leaves the body unbuffered, so the read loop below sets how much of
        // it is taken.
        using var resp = await http.GetAsync(FeedUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        // At most 65536 bytes are read. The parser sees only that prefix, so a longer feed is cut
        // off before parsing.
        var buf = new byte[65536];
        int len = 0, n;
        while (len < buf.Length && (n = await stream.ReadAsync(buf.AsMemory(len), ct)) > 0) len += n;
        return Parse(buf.AsSpan(0, len).ToArray(), currentVersion, beta);
    }

    /// <summary>Wertet die Feed-Datei aus — auch im Versuch testbar,
    /// ohne Netz.</summary>
    public static Info? Parse(byte[] json, string currentVersion, bool beta = false)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!Version.TryParse(root.GetProperty("version").GetString(), out var offered))
            throw new FormatException("Versionsangabe ungültig");
        // An unparseable running version counts as 0.0.0, so any valid feed version is treated as
        // newer.
        if (!Version.TryParse(currentVersion, out var current)) current = new Version(0, 0, 0);
        // Versions are compared after normalizing, so a feed "1.7" (Build -1) becomes 1.7.0 and
        // equals a running "1.7.0". It is then offered only when beta is true.
        if (Normalize(offered) < Normalize(current) || (!beta && Normalize(offered) == Normalize(current))) return null; // neuestes
        var date = root.TryGetProperty("date", out var d) && d.ValueKind == JsonValueKind.String
            ? d.GetString() ?? "" : "";
        var notes = "";
        if (root.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.Object)
        {
            var lang = Loc.English ? "en" : "de";
            var other = Loc.English ? "de" : "en";
            // Falls back to the other language when the current one has no string entry.
            if (n.TryGetProperty(lang, out var t) && t.ValueKind == JsonValueKind.String) notes = t.GetString() ?? "";
            else if (n.TryGetProperty(other, out t) && t.ValueKind == JsonValueKind.String) notes = t.GetString() ?? "";
        }
        // Longer notes end up at 4002 characters: 4000 kept plus " …".
        if (notes.Length > 4000) notes = notes[..4000] + " …";
        if (date.Length > 20) date = date[..20];
        // ToString(3) needs Build to be defined; Normalize always sets it to at least 0.
        return new Info(Normalize(offered), date, notes,
            ReadPackage(root, Normalize(offered).ToString(3)));
    }

    /// <summary>Liest den passenden Paket-Block (für diesen Weg: Setup
    /// oder portable) und prüft die Signatur. Ohne Installationsweg oder bei
    /// fehlendem/ unvollständigem Block bzw. ungültiger Signatur wird <c>null</c>
    /// geliefert — die Ausgabe läuft dann browsergestützt.</summary>
    static UpdateInstaller.Package? ReadPackage(JsonElement root, string version)
    {
        // Without an install kind, no package is returned, whatever the feed contains.
        if (UpdateInstaller.Current == UpdateInstaller.Kind.None) return null;
        try
        {
            // A missing key, a wrong JSON kind (for example a non-numeric size) or bad formatting
            // all end in the catch below and yield null.
            var files = root.GetProperty("files");
            UpdateInstaller.Package Get(string key, UpdateInstaller.Kind kind)
            {
                var name = UpdateInstaller.FileName(kind, version);
                var f = files.GetProperty(key);
                return new UpdateInstaller.Package(name, f.GetProperty("size").GetInt64(), f.GetProperty("sha256").GetString() ?? "");
            }
            // Both blocks are read even though only one is returned, because Verify signs over
            // both. If either is missing, GetProperty throws and no package is offered.
            var setup = Get("setup", UpdateInstaller.Kind.Setup);
            var portable = Get("portable", UpdateInstaller.Kind.Portable);
            // Signatur MUSS geprüft sein — sonst KEIN Paket anbieten;
            // der Weg fällt auf den Browser zurück. Diese Prüfung schützt vor einer gefälschten Update-Datei mit "plausiblen" Paketmaßen.
            var sig = root.GetProperty("signature").GetString() ?? "";
            if (!UpdateInstaller.Verify(version, setup, portable, sig)) return null;
            return UpdateInstaller.Current == UpdateInstaller.Kind.Setup ? setup : portable;
        }
        catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
        { return null; }
    }

    /// <summary>Normalisiert auf Major.Minor.Build (fehlende Teile als 0),
    /// damit Versionen vergleichbar sind.</summary>
    static Version Normalize(Version v) => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build));

    /// <summary>Ergebnis von <c>Parse</c>.</summary>
    public sealed record Info(Version Version, string Date, string Notes,
        UpdateInstaller.Package? Package = null);
}
