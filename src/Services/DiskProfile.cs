/*
 * Immutable record grouping a disk's system, format, title, detail text and image types.
 */
using RetroFluxer.Formats;

namespace RetroFluxer.Services
{
    public sealed record DiskProfile(
        string System,
        string Format,
        string Title,
        string Detail,
        string[] ImageTypes
    );
}
