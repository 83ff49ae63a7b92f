using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using RetroFluxer.Controls;
using static RetroFluxer.Services.FluxImages;

namespace RetroFluxer.Services;

/// <summary>One finished write - the line in the result dialog.</summary>
public sealed record SeriesWriteResult(bool Ok, bool Cancelled, string Text);

/// <summary>
/// One line of the large-series window: an image path, its format, copy label, number,
/// state and note, raised through INotifyPropertyChanged so the grid renders itself.
/// </summary>
public sealed class SeriesWriteItem : INotifyPropertyChanged
{
    private int _no;
    private string _format;
    private SeriesWriteState _state;

    public SeriesWriteItem(string path)
    {
        Path = path;
        // The format is read once here. Call Refresh to pick up changes to the file.
        _format = SeriesWrite.FormatText(path);
    }

    public string Path { get; }
    public string Name => System.IO.Path.GetFileName(Path);

    /// <summary>With more than one copy, "1 / 80" - which copy this is.</summary>
    public string Copy { get; init; } = "";

    private string _note = "";

    /// <summary>The path, followed by the note when there is one.</summary>
    public string Tip => Note.Length > 0 ? Path + "\n" + Note : Path;

    public int No { get => _no; set { _no = value; Raise("No"); } }
    public string Format => _format;
    /// <summary>
    /// Raises with a null name because StateText and Brush both derive from State, so every binding
    /// has to re-read.
    /// </summary>
    public SeriesWriteState State { get => _state; set { _state = value; Raise(null); } }
    public string Note { get => _note; set { _note = value; Raise("Note"); } }

    public string StateText => State switch
    {
        SeriesWriteState.Writing => Loc.Tr("wird geschrieben"),
        SeriesWriteState.Good    => Loc.Tr("in Ordnung"),
        SeriesWriteState.Failed  => Loc.Tr("fehlgeschlagen"),
        SeriesWriteState.Skipped => Loc.Tr("übersprungen"),
        _                        => Loc.Tr("offen"),
    };

    /// <summary>The tape's colours already mean this: busy, good, bad, skipped.</summary>
    public Brush Brush => TrackMap.BrushFor(State switch
    {
        SeriesWriteState.Writing => TrackState.Busy,
        SeriesWriteState.Good    => TrackState.Good,
        SeriesWriteState.Failed  => TrackState.Bad,
        SeriesWriteState.Skipped => TrackState.Skipped,
        _                        => TrackState.Erased,
    });

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string? name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>Re-reads the format and refreshes every binding.</summary>
    public void Refresh()
    {
        _format = SeriesWrite.FormatText(Path);
        Raise(null);
    }
}

/// <summary>
/// The helpers for the large-series dialog: finding images, ordering them and planning the
/// write list.
/// </summary>
public static class SeriesWrite
{
    /// <summary>All image files of the given files and folders in natural path order; a
    /// Kryoflux stream set counts once.</summary>
    public static List<string> Find(IEnumerable<string> paths)
        => Sort(paths.SelectMany(p => Directory.Exists(p)
                    ? Directory.EnumerateFiles(p, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                    : new[] { p })
                .Where(f => Profiles.AllImageTypes.Contains(Path.GetExtension(f).ToLowerInvariant())), f => f)
            .DistinctBy(f => f.EndsWith(".raw", StringComparison.OrdinalIgnoreCase)
                ? Kryoflux.BaseName(f) : f, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Path order: folder, then file name, numbers by value, so "Rev12" comes after
    /// "Rev9".</summary>
    public static IEnumerable<T> Sort<T>(IEnumerable<T> items, Func<T, string> path)
        => items.OrderBy(i => Key(Path.GetDirectoryName(path(i)) ?? ""), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(i => Key(Path.GetFileNameWithoutExtension(path(i))), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(path, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Pads every digit run to 12 places so the text comparison orders numbers by value: "Rev9"
    /// becomes "Rev000000000009" and sorts before "Rev000000000012". "Rev7" and "Rev007" get the
    /// same key, and the final ThenBy on the full path decides between them.
    /// </summary>
    private static string Key(string s)
        => Regex.Replace(s, @"\d+", m => m.Value.PadLeft(12, '0'));

    /// <summary>The write list: with sets, one full pass over all images per copy; without,
    /// every copy of an image before the next image.</summary>
    public static List<SeriesWriteItem> Plan(IReadOnlyList<string> images, int copies, bool sets)
    {
        // Path, copy number and the "1 / 80" label in one helper for both orders.
        SeriesWriteItem One(string p, int c) => new(p) { Copy = copies > 1 ? $"{c} / {copies}" : "" };
        // With images A and B and two copies, sets gives A 1, B 1, A 2, B 2, and without sets A 1,
        // A 2, B 1, B 2. Zero copies gives an empty list, and a negative count makes
        // Enumerable.Range throw.
        var list = (sets ? Enumerable.Range(1, copies).SelectMany(c => images.Select(p => One(p, c)))
            : images.SelectMany(p => Enumerable.Range(1, copies).Select(c => One(p, c)))).ToList();
        // The numbers are 1-based and assigned after flattening, so they follow the write order
        // and not the image order.
        for (int i = 0; i < list.Count; i++) list[i].No = i + 1;
        return list;
    }

    /// <summary>The extension, followed by the guessed format's text when one is known.</summary>
    public static string FormatText(string path)
    {
        string ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        // Only I/O and access errors while guessing fall back to the bare extension. Any other
        // exception reaches the caller.
        try
        {
            string? key = Profiles.GuessFormat(path);
            return key is null || key == "c64.g64" ? ext : ext + " · " + Loc.TrText(Profiles.TextOf(key));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ext; }
    }
}
