/*
 * Builds a read-only comparison window from precomputed compare rows: header texts, a verdict dot,
 * per-state counts, then sorted, localized display rows kept in _rows. The list is filled only by
 * Filter_Click, so _rows must exist before the first call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer
{
    /// <summary>
    /// Read-only view comparing the tracks of an original with those of its copy.
    /// </summary>
    public partial class CompareWindow : Window
    {
        /// <summary>
        /// Diff is true for every state except Good and drives the OnlyDiff filter.
        /// </summary>
        private sealed record Row(Brush Brush, string Name, string Src, string Copy, string Text, bool Diff);
        private readonly List<Row> _rows;

        public CompareWindow(string title, string sub, IReadOnlyList<TrackAnalysis.CompareRow> rows)
        {
            InitializeComponent();
            HelpViewer.Register(this, "ref-compare");
            TitleText.Text = Loc.TrText(title);
            SubText.Text   = Loc.TrText(sub);
            var (ok, verdict) = TrackAnalysis.Verdict(rows);
            VerdictText.Text = Loc.TrText(verdict);
            // Dot is Good when the verdict is ok, otherwise Bad if any row is lost, else Edited.
            VerdictDot.Background = TrackMap.BrushFor(
                ok ? TrackState.Good
                   : (rows.Any(r => r.Lost) ? TrackState.Bad : TrackState.Edited));
            int good = rows.Count(r => r.State == TrackState.Good),
                ret  = rows.Count(r => r.State == TrackState.Retried),
                bad  = rows.Count(r => r.State == TrackState.Bad);
            CountText.Text = Loc.TrF($"{good} Spuren gleich · {ret} kleine Abweichungen · {bad} Abweichungen bei Merkmalen des Originals");
            // Descending on a bool puts true first: Bad rows, then Retried, then the rest by
            // cylinder and head; a missing Src or Copy shows a dash.
            _rows = rows.OrderByDescending(r => r.State == TrackState.Bad)
                        .ThenByDescending(r => r.State == TrackState.Retried)
                        .ThenBy(r => r.Cyl).ThenBy(r => r.Head)
                        .Select(r => new Row(TrackMap.BrushFor(r.State), Loc.TrText(r.Name),
                                             Loc.TrText(r.Src?.Detail ?? "–"),
                                             Loc.TrText(r.Copy?.Detail ?? "–"), Loc.TrText(r.Text),
                                             r.State != TrackState.Good))
                        .ToList();
            // Initial fill; without it the list stays empty until the checkbox is clicked.
            Filter_Click(this, new RoutedEventArgs());
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
            => List.ItemsSource = OnlyDiff.IsChecked == true ? _rows.Where(r => r.Diff).ToList() : _rows;
    }
}
