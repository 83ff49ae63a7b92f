using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RetroFluxer.Services;

/// <summary>
/// Sidecar with image metadata: the decision that was made, the alternatives,
/// and possibly a manual override.
/// </summary>
public sealed class ImageInfo
{
    /// <summary>"auto" = decide from the evidence, otherwise fixed
    /// ("plain" | "info" | "i10" | "fag" | "gentle").</summary>
    public string Protection { get; set; } = "auto";

    /// <summary>What the auto decision saw - for transparency.</summary>
    public string Source { get; set; } = "";
    /// <summary>
    /// Empty unless the auto decision recorded what it found.
    /// </summary>
    public List<string> Detections { get; set; } = new();

    /// <summary>Manually set index offsets per side (Shrink tool).</summary>
    public Dictionary<int, int>? IndexOffsets { get; set; }

    /// <summary>Damaged tracks, recorded while writing (damage-labels mode). When this sidecar
    /// exists it wins; for images without one we fall back to the A1200 vendor sector.
    /// </summary>
    public List<int>? DamagedTracks { get; set; }

    /// <summary>
    /// Local time of the first creation; Load replaces it with the stored value when the field is
    /// present.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;

    /// <summary>New sidecars are written as "&lt;name&gt;.rfinfo.json". We still read the old
    /// "&lt;name&gt;.dwinfo.json" ones, so existing images keep their settings.</summary>
    private static string PathFor(string image) => image + ".rfinfo.json";
    private static string LegacyPathFor(string image) => image + ".dwinfo.json";

    public static ImageInfo? Load(string image)
    {
        // Any read or parse failure also yields null, so a corrupt sidecar behaves like a missing
        // one.
        try
        {
            // The new name wins when both sidecars exist; with neither present the empty path
            // makes Load return null.
            string file = File.Exists(PathFor(image)) ? PathFor(image)
                        : File.Exists(LegacyPathFor(image)) ? LegacyPathFor(image) : "";
            return string.IsNullOrEmpty(file) ? null
                : JsonSerializer.Deserialize<ImageInfo>(File.ReadAllText(file));
        }
        catch { return null; }
    }

    public void Save(string image)
    {
        try
        {
            // Indented output keeps the sidecar readable and editable by hand.
            var opts = new JsonSerializerOptions { WriteIndented = true };
            // Saving always writes the new name, so a legacy sidecar stays beside it but is no
            // longer read.
            File.WriteAllText(PathFor(image), JsonSerializer.Serialize(this, opts));
        }
        catch { /* sidecar is informational; reading a card must not fail over it */ }
    }
}
