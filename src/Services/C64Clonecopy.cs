using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;

namespace RetroFluxer.Services;

/// <summary>
/// Fortschrittsmeldung eines Lesedurchlaufs für einen Halbtrack.
/// </summary>
public sealed record C64Progress(
    int HalfIndex, TrackState State, string Detail, double Percent,
    // Aktueller Lesekopf; -1 = nicht mitgeliefert.
    int Head = -1,
    // Bislang gefundene Datenblöcke dieser Spur; -1 = nicht mitgeliefert.
    int Found = -1);

/// <summary>
/// Collected result of a read run; the lists are filled while reading and evaluated afterwards.
/// </summary>
public sealed class C64ReadResult
{
    /// <summary>Abgebrochen?</summary>
    public bool Cancelled;
    /// <summary>Lesezeit des Laufs.</summary>
    public TimeSpan Duration;
    /// <summary>Nicht lesbare Datenspuren (1..35), ermittelt aus den gelesenen
    /// geraden Halbtracks.</summary>
    public List<int> DamagedTracks =>
        Tracks.Where(t => t.Key % 2 == 0 && t.Key < 70
            && C64Disk.StateOf(t.Value) == TrackState.Bad)
            .Select(t => t.Key / 2 + 1).OrderBy(t => t).ToList();

    /// <summary>
    /// Key is the half-track index, the same numbering as HalfIndex in C64Progress.
    /// </summary>
    public Dictionary<int, C64TrackRead> Tracks = new();
    public byte[] G64 = Array.Empty<byte>();
    /// <summary>Versatz je Datentrack.</summary>
    public Dictionary<int, int> IndexOffsets = new();
    /// <summary>Read with an artificial index, so the index offsets mean nothing.</summary>
    public bool NoIndex;
}
