using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace RetroFluxer.Services;

/// <summary>Dateien von grandis.nu: IPF/SCP zum Lesen und Restaurationsbilder zum Schreiben.</summary>
internal sealed class OnlineArchives(HttpClient http)
{
    /// <summary>Turrans FTP-Wurzel; nur Adressen darunter werden angenommen.</summary>
    internal static readonly Uri TurranRoot = new("https://grandis.nu/turran/FTP/");

    /// <summary>Anker im Verzeichnislisting und in den Suchergebnissen: Ziel und Text.</summary>
    private static readonly Regex LinkPattern = new(@"<a\b[^>]*\bhref\s*=\s*""([^""]+)""[^>]*>\s*([^<]+?)\s*</a>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Amiga-Images, die zusätzlich zu den schreibbaren Formaten geladen werden.</summary>
    private static readonly string[] AmigaImages = [".adf", ".ipf", ".scp", ".hfe"];

    /// <summary>Ordner werden vor den Images einsortiert.</summary>
    internal enum EntryKind
    {
        /// <summary>
        /// Order matters: ParseTurran sorts by this value, so folders come first.
        /// </summary>
        Folder,
        Image
    }

    /// <summary><see cref="FileName"/> ist nur bei Images gesetzt und ist der Name, unter dem die Datei beim Download erscheint.</summary>
    internal sealed record Entry(string Name, string Detail, EntryKind Kind, Uri Address, string? FileName = null);

    /// <summary>Durchsucht Turrans Archiv nach Dateien; höchstens 100 Treffer.</summary>
    internal async Task<List<Entry>> SearchTurranAsync(string text, CancellationToken token)
    {
        var uri = new Uri("https://grandis.nu/turransearch/search.php?_search_=1&limit=100&httplinks=1&filesonly=1&search=" + Uri.EscapeDataString(text));
        return await TurranEntriesAsync(uri, false, token);
    }

    /// <summary>Listet einen Ordner mit seinen Unterordnern und Images.</summary>
    internal Task<List<Entry>> BrowseTurranAsync(Uri folder, CancellationToken token) => TurranEntriesAsync(folder, true, token);

    private async Task<List<Entry>> TurranEntriesAsync(Uri uri, bool allowFolders, CancellationToken token)
    {
        var bytes = await http.GetByteArrayAsync(uri, token);
        string html;
        // The decoder throws on invalid bytes, so a page that is not valid UTF-8 falls back to
        // Latin-1, which decodes every byte.
        try { html = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { html = Encoding.Latin1.GetString(bytes); }
        return ParseTurran(html, uri, allowFolders);
    }

    /// <summary>Imagedateien, die geschrieben werden können, und Amiga-Images.</summary>
    private static bool IsImage(string name) => WriteImageArchive.Supports(name) || AmigaImages.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

    /// <summary>Ordner zuerst, danach nach Namen sortiert; jedes Ziel zählt nur einmal.</summary>
    internal static List<Entry> ParseTurran(string html, Uri uri, bool allowFolders)
    {
        // Keyed by absolute address; with TryAdd the first anchor for an address wins.
        var entries = new Dictionary<Uri, Entry>();
        foreach (Match match in LinkPattern.Matches(html))
        {
            var link = WebUtility.HtmlDecode(match.Groups[1].Value);
            var text = WebUtility.HtmlDecode(match.Groups[2].Value).Trim();
            // Only links under the root count; links with a query or fragment, the page itself and
            // the root are dropped.
            if (text.Length == 0 || !Uri.TryCreate(uri, link, out var address) || !TurranRoot.IsBaseOf(address) || address.Query.Length > 0 || address.Fragment.Length > 0 || address == uri || address == TurranRoot)
                continue;
            // This is the path relative to the root, unescaped: ".../turran/FTP/Games/A%20B.adf"
            // gives "Games/A B.adf".
            var path = Uri.UnescapeDataString(address.AbsolutePath[TurranRoot.AbsolutePath.Length..]);
            if (text.StartsWith('(') || text == "Parent Directory")
                continue;
            // A folder is recognised by the trailing slash of the raw link; searches pass false,
            // so they yield images only.
            if (allowFolders && link.EndsWith('/'))
                entries.TryAdd(address, new Entry(BaseName(path.TrimEnd('/')), "", EntryKind.Folder, address));
            else if (IsImage(path) && path != "filelist.zip" && path != "filelist_md5.zip" && path != "lastfiles.zip")
            {
                var name = BaseName(path);
                // The folder is the path without its last part: "Games/A/x.adf" gives "Games/A",
                // and a file at the root gives "".
                var folder = path.Length > name.Length ? path[..^name.Length].TrimEnd('/') : "";
                entries.TryAdd(address, new Entry(name, folder, EntryKind.Image, address, name));
            }
        }
        // Relies on Folder being declared before Image.
        return entries.Values.OrderBy(x => x.Kind).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Lädt in einen eigenen Unterordner von <paramref name="destination"/>; ist <paramref name="keepInDestination"/> gesetzt, wird die Datei danach nach <paramref name="destination"/> verschoben.</summary>
    internal async Task<string> DownloadAsync(Entry entry, string destination, CancellationToken token, bool keepInDestination = false)
    {
        if (entry.Kind != EntryKind.Image || entry.FileName is null || !TurranRoot.IsBaseOf(entry.Address))
            throw new ArgumentException(nameof(entry));
        var name = new string(entry.FileName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        // Each download gets a fresh folder, so CreateNew cannot meet an existing file and two
        // downloads with the same name do not collide.
        var folder = Path.Combine(destination, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        try
        {
            // Geladen wird über FTP, nicht über HTTPS.
            await using (var target = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
            {
                await DownloadTurranAsync(entry.Address, target, token);
                // An empty file counts as a failed download.
                if (target.Length == 0)
                    throw new InvalidDataException("Der Download ist unvollständig.");
            }
            // Checked after the stream is closed, so a cancelled download is neither moved nor
            // returned.
            token.ThrowIfCancellationRequested();
            return keepInDestination ? MoveToDownloadFolder(path, destination, name) : path;
        }
        catch
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
        finally
        {
            // Directory.Delete removes only an empty folder; it stays while the returned path
            // still lies inside it.
            if (keepInDestination || !File.Exists(path))
                try { Directory.Delete(folder); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Eine weitere Datei desselben Namens bekommt " (1)", " (2)" usw.; File.Move überschreibt kein vorhandenes Ziel.</summary>
    private static string MoveToDownloadFolder(string path, string destination, string name)
    {
        var basePart = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var number = 0; ; number++)
        {
            // For example "game.adf", then "game (1).adf", then "game (2).adf".
            var candidate = Path.Combine(destination, number == 0 ? name : $"{basePart} ({number}){extension}");
            try { File.Move(path, candidate); return candidate; }
            catch (IOException) when (File.Exists(candidate) || Directory.Exists(candidate)) { }
        }
    }

    /// <summary>Lädt die Datei über anonymes FTP vom selben Pfad unter Turrans FTP-Wurzel.</summary>
    private static async Task DownloadTurranAsync(Uri address, Stream target, CancellationToken token)
    {
        var request = (FtpWebRequest)WebRequest.Create("ftp://ftp.grandis.nu/" + address.AbsolutePath[TurranRoot.AbsolutePath.Length..]);
        request.Method = WebRequestMethods.Ftp.DownloadFile;
        request.Credentials = new NetworkCredential("ftp", "anonymous");
        request.UseBinary = true;
        request.UsePassive = true;
        request.KeepAlive = false;
        // GetResponseAsync takes no token, so cancellation aborts the request instead.
        using var registration = token.Register(request.Abort);
        using var response = (FtpWebResponse)await request.GetResponseAsync();
        Stream source = response.GetResponseStream();
        try { await source.CopyToAsync(target, token); }
        finally { await source.DisposeAsync(); }
    }

    /// <summary>Letzter Pfadteil, auch bei '\'-Trennern.</summary>
    private static string BaseName(string name) => Path.GetFileName(name.Replace('\\', '/'));
}
