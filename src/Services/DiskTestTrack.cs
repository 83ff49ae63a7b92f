using System.Text.Json;
using System.Text.Json.Serialization;

namespace RetroFluxer.Services;

/// <summary>Eine Spur im Testbericht.</summary>
public sealed record DiskTestTrack(int Cyl, int Head, string Name, double Found, int WeakSpots, TrackState State, string Detail);
