// STAND-IN for the online archive's web server (the Turran archive on grandis.nu), which this
// machine cannot reach. It serves a local folder as the archive's listing pages and answers its
// search page over the file names in that folder, in the page form OnlineArchives.ParseTurran
// reads. Only what the program asks for is served: listings and search, not the files (the
// program downloads them over FTP).
using System.Net;
using System.Text;

namespace RetroFluxer.Stubs;

public sealed class ArchiveServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;

    /// <summary>Address the server listens on, e.g. http://127.0.0.1:50123/.</summary>
    public Uri Address { get; }

    public ArchiveServer(string root, int port = 0)
    {
        _root = Path.GetFullPath(root);
        if (port == 0)
        {
            // A free port: bind a listener socket to 0 and take the port it got.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext c;
            try { c = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Answer(c); }
            catch (Exception) { c.Response.StatusCode = 500; }
            finally { c.Response.Close(); }
        }
    }

    private void Answer(HttpListenerContext c)
    {
        var path = Uri.UnescapeDataString(c.Request.Url!.AbsolutePath);
        string? html = null;
        if (path == "/turransearch/search.php")
            html = Search(c.Request.QueryString["search"] ?? "", int.TryParse(c.Request.QueryString["limit"], out var n) ? n : 100);
        else if (path.StartsWith("/turran/FTP/") && path.EndsWith('/'))
            html = Listing(path["/turran/FTP/".Length..]);
        if (html == null) { c.Response.StatusCode = 404; return; }
        var bytes = Encoding.UTF8.GetBytes(html);
        c.Response.ContentType = "text/html; charset=utf-8";
        c.Response.OutputStream.Write(bytes);
    }

    /// <summary>A folder listing: the parent, then sub folders with a trailing slash, then files,
    /// each linked relative to the page.</summary>
    private string? Listing(string folder)
    {
        var dir = Path.GetFullPath(Path.Combine(_root, folder));
        if (!dir.StartsWith(_root) || !Directory.Exists(dir)) return null;
        var sb = new StringBuilder($"<html><head><title>Index of /turran/FTP/{WebUtility.HtmlEncode(folder)}</title></head><body>\n<table>\n");
        sb.Append("<tr><td><a href=\"../\">Parent Directory</a></td></tr>\n");
        foreach (var d in Directory.GetDirectories(dir).Order(StringComparer.Ordinal))
            Row(sb, Uri.EscapeDataString(Path.GetFileName(d)) + "/", Path.GetFileName(d) + "/", "-");
        foreach (var f in Directory.GetFiles(dir).Order(StringComparer.Ordinal))
            Row(sb, Uri.EscapeDataString(Path.GetFileName(f)), Path.GetFileName(f), new FileInfo(f).Length.ToString());
        return sb.Append("</table></body></html>\n").ToString();
    }

    /// <summary>The files whose name holds every word of the search, linked from the archive's
    /// root, at most limit of them.</summary>
    private string Search(string text, int limit)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder("<html><head><title>Search</title></head><body>\n<table>\n");
        var hits = Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(_root, f).Replace('\\', '/'))
            .Where(r => words.All(w => Path.GetFileName(r).Contains(w, StringComparison.OrdinalIgnoreCase)))
            .Order(StringComparer.Ordinal).Take(limit).ToList();
        foreach (var r in hits)
            Row(sb, "/turran/FTP/" + string.Join('/', r.Split('/').Select(Uri.EscapeDataString)), r, new FileInfo(Path.Combine(_root, r)).Length.ToString());
        return sb.Append($"</table>\n<p>({hits.Count} files found)</p></body></html>\n").ToString();
    }

    private static void Row(StringBuilder sb, string href, string text, string size) =>
        sb.Append($"<tr><td><a href=\"{WebUtility.HtmlEncode(href)}\">{WebUtility.HtmlEncode(text)}</a></td><td>{size}</td></tr>\n");

    public void Dispose() => _listener.Close();
}
