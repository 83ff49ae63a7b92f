using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;

namespace RetroFluxer.Services;

/// <summary>
/// Lets RetroFluxer install a published update itself, in the variant it was
/// installed with. Nothing runs that the file does not prove to be the one that
/// was published: its SHA-256 has to match the signed update manifest.
///
/// The files are replaced while RetroFluxer itself is still running, so the
/// portable update is not done here: the new copy is extracted next to the
/// current one and started with <see cref="ApplyArg"/>, and at startup
/// <see cref="TryApply"/> waits for the old process to end, puts the new
/// version in its place and starts it.
/// </summary>
public static partial class UpdateInstaller
{
  /// <summary>
  /// None means neither marker file was found next to the executable, so this copy can update
  /// neither way.
  /// </summary>
  public enum Kind { None, Setup, Portable }

  /// <summary>
  /// Public part of the key with which the update manifest is signed, so a
  /// manifest put onto the server by a third party does not pass this check.
  /// </summary>
  private const string PublicKey = "rno07Z6syA9knswDKc7rfIm/Bm8ynrS3qocV1GQJlASmZxRHzdRzkAzMHmlY91VeaSK6HT7sMOGmPz+9zA8J+s57cj7kO0hFmUGIuR/bcsT9h5DXVruToR62BuaSS5lRFs97gwq+MxBgSXhun+gxL/jA3Xqnl1aBEYBG2IoHItOUwqrJbY6TZYN5p3p42MX8pbASOn4rN1pKi8AhKlF0JUVN6ejYjZJTPFt0wFRcn1CnKHbhA8uV9cX6L0WIZye781w46IZcCq8ribhekhzz+dUSHCvJq/3OEfyI9ZYfM6yqSL+QHZvIG2xpE1H2LD1/wGSV4QpYhogTZEuo7AhyoBNe5PZvWfgyipRe1gtt3gvSP9eaLtx05Iv1fiOmA4rUwA617vdhhoBdwwQGRB4eySg+tMuNcZwpQ0v529ZpKRT2+Pl5jrcBbkNUUJjsCRUb2kIO8VGxwP0X6H/Edfw5S35gFZXnkrbtGDfmtxWID/DnHVa+ZFLiRIQCtKjbimzh";

  private const string ApplyArg = "--apply-update";

  /// <summary>Largest file that may be taken over as an update.</summary>
  private const long MaxSize = 1L << 30;

  /// <summary>The text the signature covers; it has to match the signed text exactly.</summary>
  private static string SignedText(string version, Package setup, Package portable)
    => $"RetroFluxer-Update\n{version}\nsetup {setup.Size} {setup.Sha256}\nportable {portable.Size} {portable.Sha256}\n";

  /// <summary>The published archive by its plain file name, where the pages keep it too.</summary>
  public static string FileName(Kind kind, string version)
    => kind == Kind.Setup ? $"RetroFluxer-Setup-{version}.exe"
                          : $"RetroFluxer-Portable-{version}.zip";

  /// <summary>
  /// Does the published update manifest name these packages? The signature is
  /// checked against the text built from the version and both packages.
  /// </summary>
  public static bool Verify(string version, Package setup, Package portable, string signature)
  {
    try
    {
      // The exponent is fixed at 65537, so only the modulus has to be stored. A manifest signed
      // with any other key fails VerifyData.
      using var key = System.Security.Cryptography.RSA.Create(new RSAParameters
      {
        Modulus  = Convert.FromBase64String(PublicKey),
        Exponent = new byte[] { 1, 0, 1 },
      });
      // The signature covers the UTF-8 bytes of SignedText, so one changed character, space or
      // line break in version, size or hash makes this false.
      return key.VerifyData(System.Text.Encoding.UTF8.GetBytes(SignedText(version, setup, portable)),
                            Convert.FromBase64String(signature),
                            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }
    catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
  }

  /// <summary>
  /// ToHexString yields upper case, so the manifest's hash may be written in either case.
  /// </summary>
  private static bool SameHash(byte[] hash, Package p)
    => Convert.ToHexString(hash).Equals(p.Sha256, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Every download gets its own folder under this one root, so CleanUp can remove all of them with
  /// a single delete.
  /// </summary>
  private static string WorkRoot => Path.Combine(Path.GetTempPath(), "RetroFluxer", "Update");

  /// <summary>The folder this copy runs from.</summary>
  private static string AppDir => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
  /// <summary>
  /// Evaluated once, when the type is first used. The setup marker is checked first, so a folder
  /// holding both markers counts as Setup.
  /// </summary>
  public static Kind Current { get; } =
    File.Exists(Path.Combine(AppDir, "unins000.exe"))       ? Kind.Setup :
    File.Exists(Path.Combine(AppDir, "README-DE.txt")) && Directory.Exists(Path.Combine(AppDir, "icons"))
                                                            ? Kind.Portable : Kind.None;

  /// <summary>
  /// One of the files RetroFluxer publishes in its own release folder. The
  /// address is built from the feed's own address, so a folder that was moved
  /// is moved here as well.
  /// </summary>
  public sealed record Package(string Name, long Size, string Sha256);

  public static async Task<string> DownloadAsync(Package p, IProgress<double>? progress, CancellationToken ct)
  {
    // Checked before anything touches the disk. Rejecting zero also keeps the progress division
    // below from dividing by zero.
    if (p.Size is <= 0 or > MaxSize)
      throw new InvalidDataException(Loc.Tr("Die Größe des Updates ist ungültig."));

    // A fresh GUID folder means the CreateNew below never meets an earlier file, and a failure can
    // drop the whole folder.
    string dir = Path.Combine(WorkRoot, Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(dir);
    string file = Path.Combine(dir, p.Name);

    // What stops the transfer is not the whole transfer taking longer than this
    // but the server sending nothing for that long: every block that arrives
    // puts the thirty seconds back.
    using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
    try
    {
      // The idle token takes over the timeout. HttpClient's default would cut off a long but
      // steady download.
      using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
      http.DefaultRequestHeaders.UserAgent.ParseAdd("RetroFluxer");
      idle.CancelAfter(TimeSpan.FromSeconds(30));
      using var resp = await http.GetAsync(new Uri(new Uri(UpdateCheck.FeedUrl), $"../release/{p.Name}"),
        HttpCompletionOption.ResponseHeadersRead, idle.Token);
      resp.EnsureSuccessStatusCode();

      // Only the headers were awaited, so the body is streamed here and never held whole in
      // memory.
      await using var src = await resp.Content.ReadAsStreamAsync(idle.Token);
      await using var dst = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
      using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

      var buf = new byte[128 * 1024];
      long done = 0;
      for (int n; (n = await src.ReadAsync(buf, idle.Token)) > 0;)
      {
        idle.CancelAfter(TimeSpan.FromSeconds(30));
        // The block that crosses the announced size is neither hashed nor written.
        if ((done += n) > p.Size) break; // more than was announced: stop, the check below fails
        sha.AppendData(buf, 0, n);
        await dst.WriteAsync(buf.AsMemory(0, n), ct);
        progress?.Report((double)done / p.Size);
      }
      // Size and hash must both match. A short transfer fails here even if the server closed
      // cleanly.
      if (done != p.Size || !SameHash(sha.GetHashAndReset(), p))
        throw new InvalidDataException(Loc.Tr("Die geladene Datei stimmt nicht mit der Prüfsumme überein. Es wurde nichts installiert."));
      return file;
    }
    catch (Exception ex)
    {
      // The partial file goes in every failure case, including cancellation by the caller.
      Drop(dir);
      // If the caller did not cancel, the linked token fired, meaning the server went silent for
      // thirty seconds.
      if (ex is OperationCanceledException && !ct.IsCancellationRequested)
        throw new TimeoutException(Loc.Tr("Der Server antwortet nicht mehr."));
      throw;
    }
  }

  /// <summary>Starting the installer now would pull the program folder out from under a second copy.</summary>
  public static bool OthersRunning()
  {
    // If ProcessPath is null, the lookup falls back to the plain product name.
    foreach (var other in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "RetroFluxer"))
    using (other)
    {
      try
      {
        // Only copies started from this very file count. A copy running from another folder does
        // not block the installer.
        if (other.Id != Environment.ProcessId
            && string.Equals(other.MainModule?.FileName, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
          return true;
      }
      catch { /* an instance that is going down on its own can neither be seen nor reached */ }
    }
    return false;
  }

  /// <summary>
  /// Readies a downloaded package for an update from this installation. The
  /// returned action has to run just before RetroFluxer quits: it hands the
  /// package over to the installer or to the new copy.
  /// </summary>
  public static Action Prepare(string file, Package p)
  {
    if (Current == Kind.Setup)
    {
      // /DIR is quoted because the program folder may contain spaces.
      string args = $"/SILENT /SP- /SUPPRESSMSGBOXES /NORESTART /RFUPDATE=1"
                  + $" /LANG={(Loc.English ? "en" : "de")} {InstallScope()} \"/DIR={AppDir}\"";
      return () =>
      {
        // The file stays open while the installer starts, so it cannot be
        // swapped between the check and the start.
        using (var gate = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
          // The hash is taken from the handle that stays open. FileShare.Read keeps writers out
          // until the installer has been started.
          if (!SameHash(SHA256.HashData(gate), p))
            throw new InvalidDataException(Loc.Tr("Die geladene Datei stimmt nicht mit der Prüfsumme überein. Es wurde nichts installiert."));
          Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() })?.Dispose();
        }
      };
    }

    // Fails early when the program folder cannot be written.
    var probe = Path.Combine(AppDir, "~rf-update.tmp");
    File.WriteAllText(probe, ""); File.Delete(probe);

    // "neu" sits inside the GUID folder, so CleanUp removes it together with the download.
    string neu = Path.Combine(Path.GetDirectoryName(file)!, "neu");
    ZipFile.ExtractToDirectory(file, neu);
    // The search goes through all subfolders, so an archive with a top-level folder works too. The
    // new copy's own folder becomes the source in Replace.
    string exe = Directory.EnumerateFiles(neu, "RetroFluxer.exe", SearchOption.AllDirectories)
                          .FirstOrDefault()
              ?? throw new InvalidDataException(Loc.Tr("Das Paket enthält kein RetroFluxer."));
    File.Delete(file); // the extracted files are all that this needs

    return () =>
    {
      // Nothing is told to RetroFluxer: the new copy only moves on once
      // this copy has gone on its own.
      var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
      // The order must match the indexes TryApply reads: folder, process id, exe name, language.
      // Five entries match its length check.
      foreach (var a in new[] { ApplyArg, AppDir, Environment.ProcessId.ToString(),
                                Path.GetFileName(Environment.ProcessPath), Loc.English ? "en" : "de" })
        psi.ArgumentList.Add(a);
      Process.Start(psi)?.Dispose();
    };
  }

  /// <summary>
  /// The installer switch for the scope this copy was installed in, found by
  /// its uninstall entry; empty when none matches.
  /// </summary>
  private static string InstallScope()
  {
    foreach (var (hive, switchName) in new[] { (Microsoft.Win32.RegistryHive.LocalMachine, "/ALLUSERS"),
                                               (Microsoft.Win32.RegistryHive.CurrentUser, "/CURRENTUSER") })
    {
      try
      {
        using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64);
        using var uninstall = root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");
        foreach (string name in uninstall?.GetSubKeyNames() ?? System.Array.Empty<string>())
        {
          if (!name.EndsWith("_is1")) continue;
          using var entry = uninstall!.OpenSubKey(name);
          if (entry?.GetValue("Inno Setup: App Path") is string path &&
              Path.TrimEndingDirectorySeparator(path).Equals(AppDir, StringComparison.OrdinalIgnoreCase))
            return switchName;
        }
      }
      catch { /* the scope is a detail; failing to read it must not stop the update */ }
    }
    return "";
  }

  /// <summary>Called at every start of the app: drops an update copy left over from a finished update.</summary>
  public static void CleanUp()
  {
    Drop(WorkRoot);
  }

  private static void Drop(string dir)
  {
    try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
    catch { /* the next start will try again */ }
  }

  /// <summary>
  /// Puts the copy in <paramref name="source"/> into <paramref name="target"/>,
  /// file by file. Every file of the new version is put in place first, under a
  /// temporary name; the per-user files are only taken over when the target
  /// has none of its own yet. Not atomic for the whole folder: if anything
  /// fails, the files that were already in place are taken back to where they were.
  /// </summary>
  internal static void Replace(string source, string target, string exeName)
  {
    var newFiles = new List<(string Src, string Dst)>();
    foreach (string f in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
    {
      string rel = Path.GetRelativePath(source, f);
      // The new executable takes on the installed file's name, but only at the top level of the
      // folder.
      string dst = Path.Combine(target, rel.Equals("RetroFluxer.exe", StringComparison.OrdinalIgnoreCase) ? exeName : rel);
      // For example, "RetroFluxer.settings.json" in the target is kept, not overwritten.
      if (IsUserFile(rel) && File.Exists(dst)) continue;
      newFiles.Add((f, dst));
    }

    var backups = new List<(string Dst, bool Had)>();
    try
    {
      foreach (var (src, dst) in newFiles)
      {
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        // Everything is copied before any original is touched. A copy that fails, for example on a
        // full disk, leaves the old version intact.
        File.Copy(src, dst + ".rf-neu", overwrite: true);
      }
      foreach (var (_, dst) in newFiles)
      {
        bool had = File.Exists(dst);
        if (had) Retry(() => File.Move(dst, dst + ".rf-alt", overwrite: true));
        // The entry is recorded before the new file moves in, so a failed move is still rolled
        // back.
        backups.Add((dst, had));
        Retry(() => File.Move(dst + ".rf-neu", dst));
      }
    }
    catch
    {
      // Going in reverse order restores the last moved file first.
      foreach (var (dst, had) in ((IEnumerable<(string, bool)>)backups).Reverse())
        try { if (had) File.Move(dst + ".rf-alt", dst, overwrite: true); else File.Delete(dst); } catch { }
      foreach (var (_, dst) in newFiles) try { File.Delete(dst + ".rf-neu"); } catch { }
      throw;
    }

    foreach (var (dst, had) in backups)
      if (had) try
      {
        // A read-only attribute would otherwise make the delete fail.
        File.SetAttributes(dst + ".rf-alt", FileAttributes.Normal);
        File.Delete(dst + ".rf-alt");
      }
      catch { /* stays behind */ }
  }

  /// <summary>
  /// Runs a file operation again for a few seconds while the file is still locked, e.g. by the
  /// copy of RetroFluxer that is just ending or by a virus scanner.
  /// </summary>
  private static void Retry(Action a)
  {
    for (int i = 0; ; i++)
    {
      try { a(); return; }
      catch (IOException) when (i < 20) { Thread.Sleep(250); }
      catch (UnauthorizedAccessException) when (i < 20) { Thread.Sleep(250); }
    }
  }

  /// <summary>
  /// Only top-level files match. "sub\RetroFluxer.json" does not, because rel then starts with
  /// "sub".
  /// </summary>
  private static bool IsUserFile(string rel)
    => rel.StartsWith("RetroFluxer.", StringComparison.OrdinalIgnoreCase)
    && !rel.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase)
    && !rel.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase)
    && Path.GetExtension(rel).ToLowerInvariant() is ".json" or ".dat";
}
