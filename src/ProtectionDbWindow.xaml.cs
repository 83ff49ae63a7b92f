using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RetroFluxer.Services;

namespace RetroFluxer
{
    /// <summary>
    /// The local protection database as a list, opened beside the other windows. An entry given by
    /// its id or title is selected first.
    /// </summary>
    public partial class ProtectionDbWindow : Window
    {
        public ProtectionDbWindow(string? titleOrId)
        {
            InitializeComponent();
            HelpViewer.Register(this, "ref-protection");
            var all = ProtectionDb.Load();
            List.ItemsSource = all;
            CountText.Text = all.Count == 1 ? Loc.Tr("1 Eintrag") : Loc.TrF($"{all.Count} Einträge");
            // The id wins; a title is compared the way the database compares titles (case, articles
            // and disk suffixes do not count).
            var pick = string.IsNullOrWhiteSpace(titleOrId) ? null
                : all.FirstOrDefault(e => e.Id == titleOrId)
                  ?? all.FirstOrDefault(e => ProtectionDb.Norm(e.Title) == ProtectionDb.Norm(titleOrId));
            if (pick != null)
            {
                List.SelectedItem = pick;
                List.ScrollIntoView(pick);
            }
            ShowEntry(pick);
        }

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowEntry(List.SelectedItem as ProtectionEntry);

        private void ShowEntry(ProtectionEntry? e)
        {
            EntryTitle.Text = e == null ? Loc.Tr("Kein Eintrag gewählt") : e.Title + " · " + e.SystemName;
            if (e == null) { EntryText.Text = ""; return; }
            var lines = new List<string>();
            if (e.Reason.Length > 0) lines.Add(Loc.Tr("Erkannt an: ") + Loc.TrText(e.Reason));
            if (e.Features.Length > 0) lines.Add(Loc.Tr("Merkmale: ") + Loc.TrText(e.Features));
            if (e.Notes.Length > 0) lines.Add(Loc.Tr("Zusatzinfos: ") + e.Notes);
            if (e.ImagePath.Length > 0) lines.Add(Loc.Tr("Abbild: ") + e.ImagePath);
            // Each copy attempt with its method, drive and outcome, newest first.
            foreach (var r in e.Runs.OrderByDescending(r => r.When))
                lines.Add(Loc.TrF($"{r.When:d} · {Loc.TrText(r.Method)} · Laufwerk {r.Drive} · {Loc.Tr(r.Result)}"));
            EntryText.Text = string.Join("\n", lines);
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
