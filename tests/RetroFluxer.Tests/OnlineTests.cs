using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using RetroFluxer.Services;
using RetroFluxer.Stubs;

namespace RetroFluxer.Tests;

/// <summary>The update check against a feed served on this machine, and the online archive through
/// its stand-in.</summary>
public class OnlineTests : IDisposable
{
    /// <summary>An installed copy (the setup's uninstaller beside it), so the update check also
    /// looks at the package block and its signature.</summary>
    [ModuleInitializer]
    internal static void InstalledCopy() => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "unins000.exe"), "");

    private readonly HttpListener _feed = new();
    private readonly string _url;
    private string _json = "";
    private (string Name, byte[] Data) _release = ("", []);
    private readonly string _dir = Directory.CreateTempSubdirectory("rf-arc").FullName;

    public OnlineTests()
    {
        // Binding port 0 lets the system pick a free loopback port; the probe is stopped so the
        // listener can take that port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _feed.Prefixes.Add(_url);
        _feed.Start();
        // Serves requests until the listener closes in Dispose; GetContextAsync then throws and
        // the loop ends.
        _ = Task.Run(async () =>
        {
            while (_feed.IsListening)
            {
                try
                {
                    var c = await _feed.GetContextAsync();
                    // _json and _release are read per request, so a test can change the feed
                    // between checks.
                    if (c.Request.Url!.AbsolutePath == "/release/" + _release.Name) c.Response.OutputStream.Write(_release.Data);
                    else if (c.Request.Url!.AbsolutePath != "/update/update.json") c.Response.StatusCode = 404;
                    else c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(_json));
                    c.Response.Close();
                }
                catch (Exception) { return; }
            }
        });
        // Points the update check at this local feed; Dispose clears it again.
        Environment.SetEnvironmentVariable("RETROFLUXER_UPDATE_URL", _url + "update/update.json");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RETROFLUXER_UPDATE_URL", null);
        _feed.Close();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task UpdateCheckOffersANewerVersionAndTheSameOnlyWithBeta()
    {
        // The two-part "1.4" must come back as 1.4.0. The German notes are the ones expected.
        // 1.3.9 gets the offer, an equal 1.4.0 only with beta, and a newer 2.0 none.
        _json = """{ "version": "1.4", "date": "2026-11-02", "notes": { "de": "Neu: Etiketten", "en": "New: labels" } }""";
        var info = await UpdateCheck.CheckAsync("1.3.9");
        Assert.Equal(new Version(1, 4, 0), info!.Version);
        Assert.Equal("Neu: Etiketten", info.Notes);
        Assert.Null(await UpdateCheck.CheckAsync("1.4.0"));
        Assert.NotNull(await UpdateCheck.CheckAsync("1.4.0", beta: true));
        Assert.Null(await UpdateCheck.CheckAsync("2.0"));
    }

    [Fact]
    public async Task ABrokenOrMissingFeedFailsTheCheck()
    {
        // A non-numeric version gives FormatException, non-JSON a JsonException or a subclass, and
        // a 404 an HttpRequestException.
        _json = """{ "version": "eins" }""";
        await Assert.ThrowsAsync<FormatException>(() => UpdateCheck.CheckAsync("1.0.0"));
        _json = "<html>";
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => UpdateCheck.CheckAsync("1.0.0"));
        Environment.SetEnvironmentVariable("RETROFLUXER_UPDATE_URL", _url + "missing.json");
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateCheck.CheckAsync("1.0.0"));
    }

    [Fact]
    public async Task APackageIsOfferedOnlyWithAValidSignature()
    {
        // Setup only because the module initializer put unins000.exe beside the binaries.
        Assert.Equal(UpdateInstaller.Kind.Setup, UpdateInstaller.Current);
        const string files = """ "files": { "setup": { "size": 1000, "sha256": "AB" }, "portable": { "size": 2000, "sha256": "CD" } } """;
        // Without a signature, and with one that does not hold for this block, the version is
        // still offered but carries no package.
        foreach (var sig in new[] { "", """, "signature": "c2lnbmF0dXJl" """ })
        {
            _json = "{ \"version\": \"9.0.0\", " + files + sig + " }";
            var info = await UpdateCheck.CheckAsync("1.0.0");
            Assert.NotNull(info);
            Assert.Null(info!.Package);
        }
    }

    // The update window's download (UpdateInstaller.DownloadAsync): the package from the release
    // folder beside the feed, kept only with the size and SHA-256 that the feed gave.
    [Fact]
    public async Task ADownloadOfAnotherSizeOrHashIsRefusedAndRemoved()
    {
        // The process id in the version keeps this name apart from files of other runs in the
        // shared work folder searched below.
        _release = (UpdateInstaller.FileName(UpdateInstaller.Kind.Setup, $"9.0.{Environment.ProcessId}"), Encoding.UTF8.GetBytes("setup"));
        var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(_release.Data));
        // Size 5 is the length of "setup". The lowercase hash must match the uppercase one from
        // ToHexString.
        var file = await UpdateInstaller.DownloadAsync(new(_release.Name, 5, sha.ToLowerInvariant()), null, default);
        Assert.Equal(_release.Data, File.ReadAllBytes(file));
        var work = Path.GetDirectoryName(Path.GetDirectoryName(file))!;
        // Removing the good download leaves only what the failed ones could leave behind.
        Directory.Delete(Path.GetDirectoryName(file)!, true);

        // One byte too many and a wrong hash must each be refused without leaving the file in the
        // work folder.
        foreach (var p in new UpdateInstaller.Package[] { new(_release.Name, 6, sha), new(_release.Name, 5, new string('0', 64)) })
            await Assert.ThrowsAsync<InvalidDataException>(() => UpdateInstaller.DownloadAsync(p, null, default));
        Assert.Empty(Directory.EnumerateFiles(work, _release.Name, SearchOption.AllDirectories));
    }

    // The portable update (UpdateInstaller.Replace): the new copy's program files, its runtime
    // description among them, take the old ones' place, and the user's own files stay.
    [Fact]
    public void APortableUpdateReplacesTheProgramFilesAndKeepsTheUserFiles()
    {
        string neu = Directory.CreateDirectory(Path.Combine(_dir, "neu")).FullName, app = Directory.CreateDirectory(Path.Combine(_dir, "app")).FullName;
        foreach (var name in new[] { "RetroFluxer.exe", "RetroFluxer.runtimeconfig.json", "RetroFluxer.settings.json" })
        {
            File.WriteAllText(Path.Combine(neu, name), "new");
            // The old program file is named RF.exe, and the new RetroFluxer.exe must take that
            // name.
            File.WriteAllText(Path.Combine(app, name == "RetroFluxer.exe" ? "RF.exe" : name), "old");
        }
        UpdateInstaller.Replace(neu, app, "RF.exe");
        Assert.Equal("new", File.ReadAllText(Path.Combine(app, "RF.exe")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(app, "RetroFluxer.runtimeconfig.json")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(app, "RetroFluxer.settings.json")));
    }

    /// <summary>Sends the archive's requests to the stand-in.</summary>
    private sealed class ToStandIn(Uri standIn) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // Keeps the path and query and swaps only the host, so the archive's real addresses
            // reach the local server.
            r.RequestUri = new Uri(standIn, r.RequestUri.PathAndQuery);
            return base.SendAsync(r, ct);
        }
    }

    [Fact]
    public async Task ArchiveBrowseListsFoldersFirstAndOnlyImagesAndSearchFindsByName()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "Amiga", "Games B"));
        File.WriteAllBytes(Path.Combine(_dir, "Amiga", "Zool (1992).adf"), [1]);
        File.WriteAllBytes(Path.Combine(_dir, "Amiga", "Alien Breed.ipf"), [1]);
        File.WriteAllText(Path.Combine(_dir, "Amiga", "readme.txt"), "x");
        File.WriteAllBytes(Path.Combine(_dir, "Amiga", "Games B", "Zool 2.zip"), [1]);
        using var server = new ArchiveServer(_dir);
        var archive = new OnlineArchives(new HttpClient(new ToStandIn(server.Address)));

        var list = await archive.BrowseTurranAsync(new Uri(OnlineArchives.TurranRoot, "Amiga/"), default);
        // Folders come before images and names are sorted; readme.txt is not an image and is left
        // out.
        Assert.Equal(["Games B", "Alien Breed.ipf", "Zool (1992).adf"], list.Select(e => e.Name));
        Assert.Equal(OnlineArchives.EntryKind.Folder, list[0].Kind);
        var sub = await archive.BrowseTurranAsync(list[0].Address, default);
        Assert.Equal("Amiga/Games B", Assert.Single(sub).Detail);

        var found = await archive.SearchTurranAsync("zool", default);
        // Order() because the search result order is not fixed. The search ignores case, reaches
        // subfolders and counts a .zip as an image.
        Assert.Equal(["Zool (1992).adf", "Zool 2.zip"], found.Select(e => e.Name).Order());
        Assert.All(found, e => Assert.Equal(OnlineArchives.EntryKind.Image, e.Kind));
        Assert.Empty(await archive.SearchTurranAsync("lemmings", default));
    }
}
