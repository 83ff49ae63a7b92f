/*
 * Bundles device, format, action, log, settings and track range for a report.
 */
namespace RetroFluxer
{
    public sealed record ReportSource(string Device, string Format, string Action,
        string Log, Services.SystemSettings Settings,
        int FirstTrack, int LastTrack, int Heads, int Step);
}
