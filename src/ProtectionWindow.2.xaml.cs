/*
 * Shows the result of a copy-protection check for one read disk and lets the user save the disk
 * image and record the result in the protection database. The constructor fills the texts, lists
 * and verdict colour from a ProtectionReport, where Level 2 means protection detected and Level 1
 * means anomalies. Save_Click runs the supplied callback and keeps the returned path in
 * _imagePath. Add_Click later stores that path with the entry, so saving before adding is what
 * links an image to the record. Add_Click loads the database, merges into a matching entry or
 * appends a new one, and writes it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RetroFluxer.Controls;
using RetroFluxer.Services;

namespace RetroFluxer
{
    public partial class ProtectionWindow : Window
    {
        readonly ProtectionReport _r;
        /// <summary>
        /// Returns the path of the written image, or null when nothing was saved; the field itself
        /// may be null, in which case the save button is hidden.
        /// </summary>
        readonly Func<string> _saveImage;          // schreibt das gelesene Disk-Abbild
        /// <summary>
        /// Stays empty until a save succeeds, so an entry added without saving carries an empty
        /// image path.
        /// </summary>
        string _imagePath = "";

        public ProtectionWindow(ProtectionReport r, string sub, string suggestedTitle, Func<string> saveImage)
        {
            InitializeComponent();
            HelpViewer.Register(this, "ref-protection");
            _r = r; _saveImage = saveImage;

            // Any Level other than 1 or 2 gets the neutral heading here and the Good colour for
            // the verdict dot below.
            KindText.Text = r.Level == 1 ? Loc.Tr("Auffälligkeiten gefunden")
                          : r.Level == 2 ? Loc.Tr("Kopierschutz erkannt") : Loc.Tr("Ergebnis");
            HeadText.Text = Loc.TrText(r.Headline);
            SubText.Text = Loc.TrText(sub);
            ReasonText.Text = r.Reason != null ? Loc.Tr("Erkannt an: ") + Loc.TrText(r.Reason) : "";
            ReasonText.Visibility = r.Reason != null ? Visibility.Visible : Visibility.Collapsed;
            VerdictDot.Background = TrackMap.BrushFor(r.Level == 2 ? TrackState.Protected
                                                     : r.Level == 1 ? TrackState.Custom : TrackState.Good);
            DescText.Text = Loc.TrText(r.Description ?? "");
            RecText.Text = Loc.TrText(r.Recommendation);
            // With no features, a single translated "none" item is shown instead of an empty list.
            FeatList.ItemsSource = r.Features.Count > 0
                ? r.Features.Select(Loc.TrText).ToList() : new List<string> { Loc.Tr("keine") };
            // Each track is projected into an anonymous object holding its translated Title and
            // Detail.
            TrackList.ItemsSource = r.Tracks.Select(t => new { Title = Loc.TrText(t.Title), Detail = Loc.TrText(t.Detail) }).ToList();
            TracksHead.Visibility = TrackList.Visibility = r.Tracks.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            SaveBtn.Visibility = saveImage != null ? Visibility.Visible : Visibility.Collapsed;
            // Das Abbild wird je nach System als ATX (Atari 8-Bit) bzw. WOZ
            // (Apple II) gesichert.
            if (r.System == "atari8") { SaveText.Text = Loc.Tr("Als ATX speichern …");
                // For any other System value, the button keeps the text and tooltip set in the
                // markup.
                SaveBtn.ToolTip = Loc.Tr("Die gelesene Diskette als ATX (mit Sektorlage) speichern – wird beim Eintragen als Abbild vermerkt"); }
            if (r.System == "apple2") { SaveText.Text = Loc.Tr("Als WOZ speichern …");
                SaveBtn.ToolTip = Loc.Tr("Die gelesene Diskette als WOZ (bitgenau) speichern – wird beim Eintragen als Abbild vermerkt"); }
            TitleBox.Text = suggestedTitle;
        }

        void Save_Click(object sender, RoutedEventArgs e)
        {
            var p = _saveImage?.Invoke();
            // The button is disabled only after a successful save; a null result leaves it enabled
            // so the user can try again.
            if (p != null) { _imagePath = p; SaveBtn.IsEnabled = false; }
        }

        void Add_Click(object sender, RoutedEventArgs e)
        {
            var title = TitleBox.Text.Trim();
            // An empty title is rejected because the title is the key used below to find an
            // existing entry.
            if (title.Length == 0) {
                MessageBox.Show(this, Loc.Tr("Bitte einen Titel angeben (z. B. den Namen des Spiels)."), "Kopierschutz-Datenbank");
                TitleBox.Focus(); return;
            }
            try {
                var db = ProtectionDb.Load();
                var entry = ProtectionDb.FromReport(_r, title, _imagePath);
                entry.Notes = NotesBox.Text.Trim();
                // The title is matched case-insensitively under the current culture, but System
                // must match exactly, so the same title under atari8 and apple2 gives two separate
                // entries.
                var existing = db.FirstOrDefault(x => string.Equals(x.Title, title, StringComparison.CurrentCultureIgnoreCase)
                                                      && x.System == entry.System);
                if (existing != null) {
                    if (MessageBox.Show(this,
                        Loc.TrF($"„{title}“ steht schon in der Datenbank.\n\nEintrag mit dem neuen Prüfergebnis aktualisieren? ") +
                        Loc.Tr("(Zusatzinfos und Status bleiben erhalten, neue Zusatzinfos werden angehängt.)"),
                        "Kopierschutz-Datenbank", MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;
                    // Only the check results are overwritten; the image path and notes change only
                    // when the new values are non-empty, and the status is left as it was.
                    existing.Protection = entry.Protection;
                    existing.ProtectionId = entry.ProtectionId;
                    existing.Reason = entry.Reason;
                    existing.Features = entry.Features;
                    existing.CopyMode = entry.CopyMode;
                    if (entry.ImagePath.Length > 0) existing.ImagePath = entry.ImagePath;
                    if (entry.Notes.Length > 0)
                        existing.Notes = existing.Notes.Length > 0 ? existing.Notes + "\n" + entry.Notes : entry.Notes;
                    existing.Changed = DateTime.Now;
                } else {
                    db.Add(entry);
                }
                ProtectionDb.Save(db);
                // Reached only after a successful Save; if an exception is thrown, the button
                // stays enabled so the user can retry.
                AddBtn.IsEnabled = false;
                MessageBox.Show(this, Loc.TrF($"„{title}“ ist in der Kopierschutz-Datenbank eingetragen."),
                    "Kopierschutz-Datenbank", MessageBoxButton.OK, MessageBoxImage.Information);
            } catch (Exception ex) {
                // Failures from Load, FromReport or Save all end here and are shown as a warning;
                // if the failure happens before Save, the database file is not written.
                MessageBox.Show(this, Loc.Tr("Die Datenbank konnte nicht gespeichert werden:\n") + ex.Message,
                    "Kopierschutz-Datenbank", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        void Db_Click(object sender, RoutedEventArgs e)
        {
            // Opened without blocking and prefilled with the current title; when this window has
            // no owner, it becomes the owner itself.
            var w = new ProtectionDbWindow(TitleBox.Text.Trim()) { Owner = Owner ?? this };
            w.Show();
        }

        void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
