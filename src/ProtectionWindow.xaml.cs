/*
 * Shows the result of a copy-protection check in a window and lets the user record it in the
 * protection database. The constructor fills the headings, verdict dot, features and tracks from
 * the report. It shows the save button only when a save callback is supplied. Save_Click runs that
 * callback and keeps the returned path, which Add_Click later stores in the entry, so saving
 * before adding links the image. Add_Click either merges into a matching entry after confirmation
 * or appends a new one, then saves the whole list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RetroFluxer.Services;

namespace RetroFluxer
{
    public partial class ProtectionWindow : Window
    {
        /// <summary>
        /// The report passed to the constructor; Add_Click builds the database entry from it.
        /// </summary>
        private readonly ProtectionReport _r;
        /// <summary>
        /// Optional callback that returns the written path, or null when nothing was written; a
        /// null callback hides the save button.
        /// </summary>
        private readonly System.Func<string> _saveImage;
        /// <summary>
        /// Stays empty until a save succeeds, so adding without saving passes an empty path to
        /// FromReport.
        /// </summary>
        private string _imagePath = "";

        public ProtectionWindow(ProtectionReport r, string sub, string suggestedTitle,
                                System.Func<string> saveImage)
        {
            InitializeComponent();
            Services.HelpViewer.Register(this, "ref-protection");
            _r = r;
            _saveImage = saveImage;

            // Level 2 picks the protected heading and colour, 1 the anomalies heading with the
            // custom-track colour, and any other value the plain result.
            KindText.Text = r.Level == 2 ? Loc.Tr("Kopierschutz erkannt")
                          : r.Level == 1 ? Loc.Tr("Auffälligkeiten gefunden")
                          : Loc.Tr("Ergebnis");
            HeadText.Text = Loc.TrText(r.Headline);
            SubText.Text = Loc.TrText(sub);
            // Both the text and its visibility depend only on null, so an empty but non-null
            // reason still shows the prefix.
            ReasonText.Text = r.Reason != null ? Loc.Tr("Erkannt an: ") + Loc.TrText(r.Reason) : "";
            ReasonText.Visibility = r.Reason != null ? Visibility.Visible : Visibility.Collapsed;
            VerdictDot.Background = Controls.TrackMap.BrushFor(
                r.Level == 2 ? TrackState.Protected
                : r.Level == 1 ? TrackState.Custom : TrackState.Good);

            DescText.Text = Loc.TrText(r.Description ?? "");
            RecText.Text = Loc.TrText(r.Recommendation);
            // An empty feature list shows one placeholder item instead of a blank list.
            FeatList.ItemsSource = r.Features.Count > 0
                ? r.Features.Select(f => Loc.TrText(f)).ToList() : new List<string> { Loc.Tr("keine") };
            // Each track becomes an anonymous Id/Text pair for the list bindings.
            TrackList.ItemsSource = r.Tracks
                .Select(t => new { Id = Loc.TrText(t.Drive), Text = Loc.TrText(t.Track) }).ToList();

            // The heading and the list share one visibility, so an empty track list hides both.
            TracksHead.Visibility = TrackList.Visibility =
                r.Tracks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            SaveBtn.Visibility = saveImage != null ? Visibility.Visible : Visibility.Collapsed;
            // Only the atari8 and apple2 systems relabel the save button; any other system keeps
            // its default text.
            if (r.System == "atari8")
            {
                SaveText.Text = Loc.Tr("Als ATX speichern …");
                SaveBtn.ToolTip = Loc.Tr("Die gelesene Diskette als ATX (mit Sektorlage) speichern – "
                                       + "wird beim Eintragen als Abbild vermerkt");
            }
            if (r.System == "apple2")
            {
                SaveText.Text = Loc.Tr("Als WOZ speichern …");
                SaveBtn.ToolTip = Loc.Tr("Die gelesene Diskette als WOZ (bitgenau) speichern – "
                                       + "wird beim Eintragen als Abbild vermerkt");
            }
            TitleBox.Text = suggestedTitle;
        }

        /// <summary>
        /// A null result leaves the button enabled for another try; on success the button is
        /// disabled, so the first path is kept.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string path = _saveImage?.Invoke();
            if (path != null) { _imagePath = path; SaveBtn.IsEnabled = false; }
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            string title = TitleBox.Text.Trim();
            // A title that is blank or only whitespace is refused, and focus returns to the title
            // box.
            if (title.Length == 0)
            {
                MessageBox.Show(this, Loc.Tr("Bitte einen Titel angeben (z. B. den Namen des Spiels)."),
                    "Kopierschutz-Datenbank");
                TitleBox.Focus();
                return;
            }
            try
            {
                var db = ProtectionDb.Load();
                var entry = ProtectionDb.FromReport(_r, title, _imagePath);
                entry.Notes = NotesBox.Text.Trim();
                // A duplicate needs the same system and a title that matches ignoring case under
                // the current culture; the same title under another system becomes a separate
                // entry.
                var existing = db.FirstOrDefault(x => string.Equals(x.Title, title,
                                                  System.StringComparison.CurrentCultureIgnoreCase)
                                                  && x.System == entry.System);
                if (existing != null)
                {
                    if (MessageBox.Show(this, Loc.TrF($"„{title}“ steht schon in der Datenbank.\n\nEintrag mit dem neuen Prüfergebnis aktualisieren? ")
                            + Loc.Tr("(Zusatzinfos und Status bleiben erhalten, neue Zusatzinfos "
                                     + "werden angehängt.)"),
                            "Kopierschutz-Datenbank", MessageBoxButton.YesNo, MessageBoxImage.Question)
                        != MessageBoxResult.Yes) return;
                    // Only the check-result fields are overwritten; the existing entry's other
                    // fields stay as they were.
                    existing.Protection = entry.Protection;
                    existing.ProtectionId = entry.ProtectionId;
                    existing.Reason = entry.Reason;
                    existing.Features = entry.Features;
                    existing.CopyMode = entry.CopyMode;
                    // An empty new image path keeps the old one. New notes are appended after a
                    // newline, so "a" plus "b" gives "a\nb".
                    if (entry.ImagePath.Length > 0) existing.ImagePath = entry.ImagePath;
                    if (entry.Notes.Length > 0)
                        existing.Notes = (existing.Notes.Length > 0 ? existing.Notes + "\n" : "")
                                         + entry.Notes;
                    existing.Changed = System.DateTime.Now;
                }
                else db.Add(entry);
                // Both branches reach this save, and the add button is disabled only after it
                // returns, so a failed save leaves it enabled for a retry.
                ProtectionDb.Save(db);
                AddBtn.IsEnabled = false;
                MessageBox.Show(this, Loc.TrF($"„{title}“ ist in der Kopierschutz-Datenbank eingetragen."),
                    "Kopierschutz-Datenbank", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                // Any exception from loading, building or saving ends up here and is shown as a
                // warning.
                MessageBox.Show(this, Loc.Tr("Die Datenbank konnte nicht gespeichert werden:\n")
                    + ex.Message, "Kopierschutz-Datenbank", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Db_Click(object sender, RoutedEventArgs e)
        {
            // Opens the database window with the trimmed title and sets its owner to this window's
            // owner, or to this window when it has none.
            new ProtectionDbWindow(TitleBox.Text.Trim()) { Owner = Owner ?? this }.Show();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
