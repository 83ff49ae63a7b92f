using System.Text.Json.Serialization;

namespace RetroFluxer.Services
{
    /// <summary>
    /// A known copy protection, including the recommended Supercard
    /// parameters (track range, half tracks, revolutions, retries, flux).
    /// </summary>
    public sealed record CopyProtection(string Id, string Name, string Description, string Support,
        string[] Keywords, int StartTrack = 1, int EndTrack = 42, bool HalfTracks = false,
        bool ForceVorpal = false, bool Warp = false, int Revs = 5, int ReadRetries = 5,
        int WriteRetries = 5, bool DisableTrackFill = false, bool AddUnrecognised = true,
        bool UseFlux = true)
    {
        /// <summary>
        /// Returns only the name, so lists and combo boxes show the protection's display name.
        /// </summary>
        public override string ToString() => Name;
    }
}
