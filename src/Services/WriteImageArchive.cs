/*
 * Takes a disk image out of a ZIP, RAR or 7z archive so that the usual image loading can open it
 * from disk. List gives the entries that match the selected side, and tells apart entries with the
 * same name by how often that name has come before. Extract writes one chosen entry into a new
 * subfolder, which it creates. A non-solid archive that isn't 7z is opened directly at the entry;
 * any other archive is read in order until it reaches the entry. The archive stays open until
 * Dispose, which Extract depends on because it reads through _archive.
 */
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace RetroFluxer.Services;

/// <summary>
/// Schreibquellen unmittelbar aus ZIP, RAR oder 7z lesen. Der Benutzer waehlt die
/// Archivdatei wie bisher im Dateidialog; nur der ausgesuchte Eintrag verlaesst
/// den Container, bevor der bestehende G64-/WOZ+D64-IO-Pfad darauf arbeitet.
/// </summary>
internal sealed class WriteImageArchive : IDisposable
{
    private readonly IArchive _archive;

    public WriteImageArchive(string path) => _archive = ArchiveFactory.OpenArchive(path);

    public static bool Supports(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".zip" or ".rar" or ".7z";

    // Seite 2: nur G64-aehnliche Abbilder und D64; sonst alle bekannten Abbildtypen.
    // Gleichnamige Eintraege werden ueber ihr Vorkommen unterschieden.
    public List<Candidate> List(bool sideTwo)
    {
        var result = new List<Candidate>();
        var occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var entry in _archive.Entries)
        {
            // Directories and entries with no key are skipped, so each Candidate.Name that is
            // returned is non-empty.
            if (entry.IsDirectory)
                continue;
            string? key = entry.Key;
            if (string.IsNullOrEmpty(key))
                continue;
            string ext = Path.GetExtension(key).ToLowerInvariant();
            bool wanted = sideTwo
                ? Profiles.IsG64Like(key) || ext == ".d64"
                : Profiles.AllImageTypes.Contains(ext);
            if (!wanted)
                continue;
            // Counts how often each key has appeared so far. For example, a second "a.d64" gets
            // occurrence 1, which Extract matches on the sequential path.
            int occurrence = occurrences.GetValueOrDefault(key);
            occurrences[key] = occurrence + 1;
            result.Add(new Candidate(entry, occurrence));
        }
        return result;
    }

    /// <summary>Extrahiert nur den gewaehlten Eintrag in einen eigenen Unterordner des Sitzungsordners.</summary>
    public string Extract(Candidate candidate, string sessionFolder, Func<bool> cancelled)
    {
        // Backslashes are turned into slashes first, so a Windows-style entry path is also cut
        // down to just the file name.
        string name = Path.GetFileName(candidate.Name.Replace('\\', '/'));
        string safe = name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
            ? name : "Diskettenabbild" + Path.GetExtension(name);
        // A new GUID folder for each extraction keeps files with the same name apart.
        // FileMode.CreateNew below then fails instead of overwriting.
        string subfolder = Path.Combine(sessionFolder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(subfolder);
        string target = Path.Combine(subfolder, safe);

        void Copy(Stream input)
        {
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = input.Read(buffer)) > 0)
            {
                if (cancelled())
                    throw new OperationCanceledException();
                output.Write(buffer, 0, read);
            }
            // A result whose length differs from the size the entry declares is rejected as
            // incomplete.
            if (output.Length != candidate.Entry.Size)
                throw new InvalidDataException("Das Abbild im Archiv ist unvollständig.");
        }

        try
        {
            // Solide Archive und 7z werden sequenziell bis zum gewuenschten Eintrag gelesen.
            if (!_archive.IsSolid && _archive.Type != ArchiveType.SevenZip)
            {
                using var input = candidate.Entry.OpenEntryStream();
                Copy(input);
                return target;
            }
            using var reader = _archive.ExtractAllEntries();
            int occurrence = 0;
            while (reader.MoveToNextEntry())
            {
                if (cancelled()) throw new OperationCanceledException();
                // On the sequential path, entries with the same name are matched by counting them
                // in order, so this must use the same count as List.
                if (!reader.Entry.IsDirectory && reader.Entry.Key == candidate.Name &&
                    occurrence++ == candidate.Occurrence)
                {
                    using var input = reader.OpenEntryStream();
                    Copy(input);
                    return target;
                }
            }
            throw new InvalidDataException("Das gewählte Abbild fehlt im Archiv.");
        }
        catch
        {
            // On any failure, including cancellation, the partial file and its folder are removed
            // as far as possible, and the original exception is rethrown.
            try { File.Delete(target); Directory.Delete(subfolder); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    public void Dispose() => _archive.Dispose();

    internal sealed record Candidate(IArchiveEntry Entry, int Occurrence)
    {
        public string Name => Entry.Key ?? "";
    }
}
