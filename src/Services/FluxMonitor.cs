namespace RetroFluxer.Services;

/// <summary>
/// Raises <see cref="TrackRead"/> after each read track; handler errors are ignored.
/// </summary>
public static class FluxMonitor
{
    public static event Action<int, int, FluxTrack>? TrackRead;

    internal static FluxTrack Report(int cyl, int head, FluxTrack t)
    {
        // A negative cylinder suppresses the event; handler exceptions never reach the reader.
        if (cyl >= 0)
            try { TrackRead?.Invoke(cyl, head, t); } catch { /* GUI */ }
        return t;
    }
}
