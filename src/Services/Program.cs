/*
 * Declares a record of a drive string, FortyTrack and Drive525 flags, and Density.
 */
namespace RetroFluxer.Services;

public sealed record ProbeDrive(string Drive, bool FortyTrack, bool Drive525, string Density);
