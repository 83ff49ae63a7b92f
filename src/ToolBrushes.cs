using System.Windows.Media;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer
{
    /// <summary>
    /// The colours of a result in the tool windows (convert, collection): the same as on the track
    /// map, so good, faulty and doubtful read alike everywhere.
    /// </summary>
    internal static class ToolBrushes
    {
        public static Brush Good => TrackMap.BrushFor(TrackState.Good);
        public static Brush Bad => TrackMap.BrushFor(TrackState.Bad);
        public static Brush Warn => TrackMap.BrushFor(TrackState.Warning);
        /// <summary>Nothing to rate: a grey that stays readable as text on light and dark.</summary>
        public static Brush None => TrackMap.BrushFor(TrackState.Skipped);
    }
}
