/*
 * Mutable field holder for a report: System defaults to "c64", Headline and Recommendation to
 * empty strings, both lists start empty, other strings null.
 */
using System.Collections.Generic;

namespace RetroFluxer.Services;

public sealed class ProtectionReport
{
    public string System = "c64";
    public int Level;
    public string ProtectionId;
    public string Headline = "";
    public string Reason;
    public string Description;
    public string Recommendation = "";
    public List<string> Features = new();
    public List<(string Drive, string Track)> Tracks = new();
}
