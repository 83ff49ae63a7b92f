using System;
using System.Collections.Generic;

namespace RetroFluxer.Services;

/// <summary>One display line: name, type, size, extra.</summary>
public sealed record DirEntry(string Name, string Type, long Size,
                              int Indent = 0,   // nesting (Macintosh volumes)
                              string? Extra = null); // e.g. creator/type or modified date

/// <summary>
/// Structured result of a disk read - what the UI shows. Parsing is in Services/FileSystems/*,
/// this class is just the result container.
/// </summary>
public sealed class DiskContent
{
    public string Kind = "";                 // "Amiga DOS (OFS)"
    public string Title = "";                // "OFS track-image"
    public string Summary = "";              // short description
    public string? DiskName, DiskId, Note;
    /// <summary>
    /// Null means the free count is unknown, as distinct from zero free blocks.
    /// </summary>
    public int? FreeBlocks;
    public List<DirEntry> Entries = new();
    /// <summary>
    /// Key/value pairs kept in insertion order, so facts display as added.
    /// </summary>
    public List<(string Key, string Value)> Facts = new();
    /// <summary>
    /// Null when no per-track state is available; one tuple per cylinder with its state and sector
    /// count.
    /// </summary>
    public List<(int Cyl, TrackState State, string Data, int Sectors)>? TrackStates;
    public string? ProtectionId, ProtectionSource;
}
