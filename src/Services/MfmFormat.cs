using System.Collections.Generic;

namespace RetroFluxer.Services;

/// <summary>One floppy disk geometry: cylinders, heads, sectors per track, bytes per
/// sector, and the wire bit rate and timing details used to read it.</summary>
public sealed record MfmFormat(
    string Id, bool Amiga,
    int Cyls, int Heads, int Secs, int Bps,
    double RateKbps,            // wire bit rate
    double Rpm = 300,           // rotation speed
    int FirstSector = 1,        // sector-ID base
    int[] HeaderHead = null,    // header H byte per head
    int MaxExtraCyls = 0,       // cylinders that may be scanned past Cyls
    int Gap3 = 84,              // gap between sectors
    bool Iam = true,            // index address mark present
    int CSkew = 0,              // sector-ID skew per cylinder
    int HSkew = 0,              // sector-ID skew per head
    int Gap4a = 80,             // 4E bytes before the first mark
    int Sync = 12)              // 00 bytes before each ID mark
{
    /// <summary>
    /// Example: 18 sectors of 512 bytes give 9216 bytes per track.
    /// </summary>
    public int TrackBytes => Secs * Bps;
    /// <summary>
    /// Example: 80 cylinders, 2 heads and 9216 bytes per track give 1474560 bytes.
    /// </summary>
    public int ImageBytes => Cyls * Heads * TrackBytes;
    /// <summary>
    /// MFM uses two cells per data bit; 500 kbps gives 1 microsecond cells.
    /// </summary>
    public double CellUs => 1000.0 / (2 * RateKbps);
}

/// <summary>What reading one physical track produced: how many of its expected
/// sectors were seen, and which were still missing.</summary>
public sealed record MfmTrackResult(
    int Cyl, int Head,
    int Found,                  // sectors read OK
    int Expected,               // total sectors the track holds
    int Attempts,               // number of read passes
    IReadOnlyList<int> Missing)// sector IDs still invalid after every attempt
{
    /// <summary>
    /// Depends on Found never counting a sector more than once.
    /// </summary>
    public bool Complete => Found == Expected;
}
