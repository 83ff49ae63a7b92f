using System.Collections.Generic;

namespace RetroFluxer.Services;

/// <summary>
/// Outcome of a single cylinder write.
/// </summary>
public sealed record MfmWriteResult(
    int Cyl, int Head, bool Verified, int Attempts, IReadOnlyList<int> Bad)
{
    /// <summary>
    /// Verified alone is not enough; any listed bad sector also fails the write.
    /// </summary>
    public bool Ok => Verified && Bad.Count == 0;
}
