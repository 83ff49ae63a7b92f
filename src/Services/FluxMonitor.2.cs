namespace RetroFluxer.Services;

// Process-wide hook: each track read is reported here. Handlers run on the reading
// thread; their exceptions are swallowed.
public static class FluxMonitor
{
    public static event Action<int, int, FluxTrack>? TrackRead;

    internal static FluxTrack Report(int cyl, int head, FluxTrack t)
    {
        // Reporting cannot break the read: a throwing handler is ignored and the track is returned
        // either way.
        if (cyl >= 0) // negative cylinder: not reported
            try { TrackRead?.Invoke(cyl, head, t); } catch { }
        return t;
    }
}
