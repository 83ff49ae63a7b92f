/*
 * Finds Amiga disk images in an online collection by reading its HTML listing or search pages, and
 * downloads a chosen image over anonymous FTP. Search and browse both fetch a page, decode it and
 * pass it to ParseTurran, which turns anchor links below TurranRoot into folder or image entries,
 * removes duplicate addresses and sorts folders first. DownloadAsync streams an image entry into a
 * new subfolder made for each call, then returns that path or moves the file into the destination
 * under a free name. TurranRoot decides which links count, and its path is cut from each address
 * to give relative names and the FTP path.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace RetroFluxer.Services;

/// <summary>Reads the free online Turran collection of Amiga images.</summary>
internal sealed class OnlineArchives(HttpClient http)
{
    internal static readonly Uri TurranRoot = new("https://grandis.nu/turran/FTP/");

    /// <summary>
    /// Captures a double-quoted href and the trimmed link text; anchors with single-quoted or
    /// unquoted hrefs do not match.
    /// </summary>
    private static readonly Regex LinkPattern = new(
        @"<a\b[^>]*\bhref\s*=\s*""([^""]+)""[^>]*>\s*([^<]+?)\s*</a>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly string[] AmigaImages = [".adf", ".ipf", ".scp", ".hfe"];

    /// <summary>
    /// A name counts as an image if WriteImageArchive accepts it or its extension is one of the
    /// Amiga types, compared without case.
    /// </summary>
    private static bool IsImage(string name) =>
        WriteImageArchive.Supports(name) ||
        AmigaImages.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);

    internal async Task<List<Entry>> SearchTurranAsync(string text, CancellationToken token)
    {
        Uri search = new("https://grandis.nu/turransearch/search.php?_search_=1&limit=100&httplinks=1&filesonly=1&search=" +
                         Uri.EscapeDataString(text));
        // Search results are files only, so folder links are not returned.
        return await TurranEntriesAsync(search, false, token);
    }

    internal Task<List<Entry>> BrowseTurranAsync(Uri folder, CancellationToken token) =>
        TurranEntriesAsync(folder, true, token);

    private async Task<List<Entry>> TurranEntriesAsync(Uri uri, bool allowFolders, CancellationToken token)
    {
        byte[] bytes = await http.GetByteArrayAsync(uri, token);
        string html;
        try
        {
            // With throwOnInvalidBytes set, invalid UTF-8 raises an exception instead of producing
            // replacement characters, so the Latin-1 fallback can take over.
            html = new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Umlauts stay as the server has given them when it is not valid UTF-8.
            html = Encoding.Latin1.GetString(bytes);
        }
        return ParseTurran(html, uri, allowFolders);
    }

    internal static List<Entry> ParseTurran(string html, Uri uri, bool allowFolders)
    {
        Dictionary<Uri, Entry> found = [];
        foreach (Match match in LinkPattern.Matches(html))
        {
            string href = WebUtility.HtmlDecode(match.Groups[1].Value);
            string label = WebUtility.HtmlDecode(match.Groups[2].Value).Trim();

            // Skips empty labels, unresolvable hrefs, links outside the root, links with a query
            // or fragment, and links back to the page itself or the root.
            if (label.Length == 0 || !Uri.TryCreate(uri, href, out Uri? link) ||
                !TurranRoot.IsBaseOf(link) || link.Query.Length > 0 || link.Fragment.Length > 0 ||
                link == uri || link == TurranRoot)
                continue;

            string address = link.AbsolutePath;
            // AbsolutePath is still escaped, so the root prefix is cut first and the rest is then
            // unescaped.
            string relative = Uri.UnescapeDataString(address[TurranRoot.AbsolutePath.Length..]);
            if (label.StartsWith('(') || label == "Parent Directory")
                continue;

            if (allowFolders && href.EndsWith('/'))
            {
                found.TryAdd(link, new Entry(BaseName(relative.TrimEnd('/')), "", EntryKind.Folder, link));
                continue;
            }

            // These names are compared with the whole relative path, so they only match files
            // directly at the root.
            if (!IsImage(relative) || relative is "filelist.zip" or "filelist_md5.zip" or "lastfiles.zip")
                continue;

            string file = BaseName(relative);
            // For "Games/A/x.adf" the file is "x.adf", and cutting five characters and the
            // trailing slash leaves "Games/A".
            string folder = relative.Length > file.Length ? relative[..^file.Length].TrimEnd('/') : "";
            found.TryAdd(link, new Entry(file, folder, EntryKind.Image, link, file));
        }
        // Folder sorts before Image because of the enum order.
        return [.. found.Values.OrderBy(x => x.Kind).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    private static string BaseName(string name) => Path.GetFileName(name.Replace('\\', '/'));

    /// <summary>Downloads one image into a new folder below <paramref name="destination"/>; with
    /// <paramref name="keepInDestination"/> it is then moved into <paramref name="destination"/> itself.</summary>
    internal async Task<string> DownloadAsync(Entry entry, string destination, CancellationToken token,
        bool keepInDestination = false)
    {
        // Only image entries under the root have a file name and an address that the FTP path can
        // be built from.
        if (entry.Kind != EntryKind.Image || entry.FileName is null || !TurranRoot.IsBaseOf(entry.Address))
            throw new ArgumentException(nameof(entry));
        // Names with a ":" etc. can otherwise not be created on Windows.
        string name = new(entry.FileName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

        // An own temp folder so that same named results do not overwrite each other.
        string folder = Path.Combine(destination, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name);
        try
        {
            // CreateNew throws if the file already exists instead of overwriting it.
            await using (FileStream target = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                64 * 1024, useAsync: true))
            {
                await DownloadTurranAsync(entry.Address, target, token);
                // A download with no bytes is treated as a failure, so the catch removes the file.
                if (target.Length == 0)
                    throw new InvalidDataException("Der Download ist unvollständig.");
            }

            // A cancellation that arrives after the copy still counts, so nothing is moved or
            // returned.
            token.ThrowIfCancellationRequested();
            return keepInDestination ? MoveToDownloadFolder(path, destination, name) : path;
        }
        catch
        {
            // A half written file does not stay behind.
            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            throw;
        }
        finally
        {
            // The folder is removed once the file has been moved or was never kept; a returned
            // path inside it keeps it. A non-empty folder makes Delete throw, and that exception
            // is ignored.
            if (keepInDestination || !File.Exists(path))
                try
                {
                    Directory.Delete(folder);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
        }
    }

    /// <summary>Moves the file into the destination; a file with the same name gains the next number.</summary>
    private static string MoveToDownloadFolder(string path, string destination, string name)
    {
        string stem = Path.GetFileNameWithoutExtension(name);
        string extension = Path.GetExtension(name);
        for (int copy = 0;; copy++)
        {
            // For "Game.adf", the tries go "Game.adf", then "Game (1).adf", "Game (2).adf" and so
            // on.
            string target = Path.Combine(destination, copy == 0 ? name : $"{stem} ({copy}){extension}");
            try
            {
                // Only a clash with an existing file or folder leads to the next number; any other
                // IOException propagates.
                File.Move(path, target);
                return target;
            }
            catch (IOException) when (File.Exists(target) || Directory.Exists(target))
            {
            }
        }
    }

    private static async Task DownloadTurranAsync(Uri address, Stream target, CancellationToken token)
    {
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://ftp.grandis.nu/" +
                                                           address.AbsolutePath[TurranRoot.AbsolutePath.Length..]);
        request.Method = WebRequestMethods.Ftp.DownloadFile;
        // The server allows anonymous access.
        request.Credentials = new NetworkCredential("ftp", "anonymous");
        request.UseBinary = true;
        request.UsePassive = true;
        request.KeepAlive = false;
        // Abort is the only way to cancel a running FtpWebRequest.
        using CancellationTokenRegistration registration = token.Register(request.Abort);
        using FtpWebResponse response = (FtpWebResponse)await request.GetResponseAsync();
        await using Stream source = response.GetResponseStream();
        // Disposing the registration after the copy stops a later cancellation from aborting a
        // finished request.
        await source.CopyToAsync(target, token);
    }

    internal enum EntryKind { Folder, Image }

    /// <summary>One hit in the collection.</summary>
    internal sealed record Entry(string Name, string Detail, EntryKind Kind, Uri Address,
        string? FileName = null);
}
