using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer
{
    /// <summary>
    /// The analysis of every track of a disk: format, speed, length, density and weak bits per
    /// track, what stands out on the whole disk, and for the chosen track its height profile, the
    /// bit cell deviation over one revolution.
    /// </summary>
    public partial class TrackAnalysisWindow : Window
    {
        private sealed record Row(TrackReport R)
        {
            public Brush Brush => TrackMap.BrushFor(R.State);
            public string Name => Loc.TrText(R.Name);
            public string Format => Loc.TrText(R.Format);
            public string Rpm => R.Unformatted || R.Rpm <= 0 ? "" : R.Rpm.ToString("0.0", Loc.Culture);
            public string Length => R.Unformatted ? "" : R.LengthPct.ToString("+0.0;-0.0;0", Loc.Culture) + " %";
            public string Density => R.Unformatted ? "" : R.DensityDev.ToString("+0.0;-0.0;0", Loc.Culture) + " %";
            public string Weak => R.WeakBytes > 0 ? Loc.TrF($"{R.WeakBytes} Byte") : "";
            public string Detail => Loc.TrText(R.Detail);
        }

        private readonly List<Row> _rows;

        /// <summary>„Mit Kopie vergleichen“ was clicked; the owner reads the copy and compares.</summary>
        public event Action? CompareRequested;

        public TrackAnalysisWindow(string title, string sub, List<TrackReport> reports, string system)
        {
            InitializeComponent();
            TitleText.Text = Loc.TrText(title);
            SubText.Text = Loc.TrText(sub);
            var summary = TrackAnalysis.Summary(reports, system);
            SummaryText.Text = summary.Count > 0 ? string.Join("\n", summary.Select(Loc.TrText))
                : Loc.Tr("Alle Spuren im Standardformat.");
            _rows = reports.OrderBy(r => r.Cyl).ThenBy(r => r.Head).Select(r => new Row(r)).ToList();
            List.ItemsSource = _rows;
            ShowTrack(null);
        }

        /// <summary>Selects the track and brings it into view; nothing happens for a track that was not analysed.</summary>
        public void Select(int cyl, int head)
        {
            var row = _rows.FirstOrDefault(r => r.R.Cyl == cyl && r.R.Head == head);
            if (row == null) return;
            List.SelectedItem = row;
            List.ScrollIntoView(row);
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowTrack((List.SelectedItem as Row)?.R);

        private void Profile_SizeChanged(object sender, SizeChangedEventArgs e) => DrawProfile((List.SelectedItem as Row)?.R);

        private void ShowTrack(TrackReport? r)
        {
            TrackText.Text = r == null ? Loc.Tr("Spur in der Liste wählen") : Loc.TrText(r.Name) + " · " + Loc.TrText(r.Format)
                + (r.Revs > 0 ? " · " + Loc.TrF($"{r.Revs} Umdrehungen") : "");
            NotesText.Text = r == null ? "" : string.Join("\n", r.Notes.Select(Loc.TrText));
            DrawProfile(r);
        }

        /// <summary>
        /// The zones of another density as steps above (wider cells) or below (narrower) the middle
        /// line, across the revolution from the index on the left; the height is scaled to the
        /// largest deviation, at least 5 %.
        /// </summary>
        private void DrawProfile(TrackReport? r)
        {
            Profile.Children.Clear();
            double w = Profile.ActualWidth, h = Profile.ActualHeight;
            if (r == null || r.Unformatted || w <= 0 || h <= 0) return;
            var mid = h / 2;
            var scale = (mid - 4) / Math.Max(5, r.Zones.Select(z => Math.Abs(z.Dev)).DefaultIfEmpty(0).Max());
            var line = new Polyline { Stroke = TrackMap.BrushFor(r.State), StrokeThickness = 2 };
            line.Points.Add(new Point(0, mid));
            foreach (var z in r.Zones.OrderBy(z => z.Start))
            {
                double x0 = z.Start / 100 * w, x1 = z.End / 100 * w, y = mid - z.Dev * scale;
                line.Points.Add(new Point(x0, mid));
                line.Points.Add(new Point(x0, y));
                line.Points.Add(new Point(x1, y));
                line.Points.Add(new Point(x1, mid));
            }
            line.Points.Add(new Point(w, mid));
            Profile.Children.Add(new Line { X1 = 0, X2 = w, Y1 = mid, Y2 = mid, Stroke = Brushes.Gray, StrokeThickness = 0.5, StrokeDashArray = [2, 2] });
            Profile.Children.Add(line);
        }

        private void Compare_Click(object sender, RoutedEventArgs e) => CompareRequested?.Invoke();

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
