namespace RetroFluxer.Services;

/// <summary>One image of the collection: the file it is in, the entry inside an archive, what it
/// holds and its files.</summary>
public sealed class CollectedImage
{
    public string Path = "";
    /// <summary>Entry inside an archive, "" for an image file of its own.</summary>
    public string Inner = "";
    public long FileSize, FileTime, Size;
    public string System = "";
    public string DiskName = "";
    public string Hash = "";
    public bool Blank;
    public CollectedFile[] Files = [];
    /// <summary>Size and checksums for the lists of known images; null when not taken.</summary>
    public List<ImageSum>? Sums;

    /// <summary>The image's own file name: the archive entry's, or the file's.</summary>
    public string ImageName => global::System.IO.Path.GetFileName(Inner != "" ? Inner : Path);
}

public sealed record CollectedFile(string Name, string Folder, long Size);

/// <summary>Images that are likely the same: bit-identical, or holding the same files.</summary>
public sealed record DuplicateGroup(bool Exact, List<CollectedImage> Images);
