namespace RetroFluxer.Services;

/// <summary>Per-track result of a read.</summary>
public sealed class C64TrackRead
{
    /// <summary>
    /// For example, track 18.5 has half index 35; odd values are half tracks.
    /// </summary>
    public int HalfIndex;                 // 0-based: 2*(track-1) + 1 half step
    public int Zone;                      // speed zone under the head for this track
    public int Side;                      // 0 or 1 (for double-sided drives)
    public bool HasData;
    /// <summary>
    /// Set only when HasData is true; readers check HasData first.
    /// </summary>
    public G64Track Info = null!;
    public int Revs, BestRev;             // revolutions read / best single revolution
    public int WeakBytes;                 // weak bytes union over all revolutions
    public double Rpm;                    // measured speed of this track
    public int IndexOffset;               // position of the index relative to the track data
    public bool NoSync;                   // no accepted sync: track kept as raw data
    public bool FixedDefect;              // the same error in every revolution → is on the disk
    public bool RawFormat;                // track found only as a raw format
    /// <summary>
    /// Whole tracks print as 18.0, half tracks as 18.5.
    /// </summary>
    public double Number => 1.0 + HalfIndex / 2.0;     // track number, e.g. 18.5
    public byte[] Data = Array.Empty<byte>();
    public string Note = "";
}
