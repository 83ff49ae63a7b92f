/*
 * Holds descriptive fields for one disk system and format, plus its image types.
 */
namespace RetroFluxer.Services;

public sealed record DiskProfile(string System, string Format, string Title, string Detail,
    string[] ImageTypes);
