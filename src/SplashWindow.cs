using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RetroFluxer.Services;

namespace RetroFluxer
{
    public partial class SplashWindow : Window
    {
        private readonly AppSettings _s;
        /// <summary>
        /// Ticks only when autoClose is set; each tick moves one page, so going from page 0 to the
        /// final close takes five ticks, twenty seconds.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(4) };
        public const int SlideCount = 5;
        /// <summary>
        /// Holds the five elements whose content changes per page; they are captured for the
        /// fade-out and faded in together.
        /// </summary>
        private readonly FrameworkElement[] _slideContent;
        // aktuelle Seite; 0 behaelt den Inhalt aus dem Layout
        private int _slideIndex;

        public SplashWindow(AppSettings s, bool autoClose = true, int slideIndex = 0)
        {
            InitializeComponent();
            _s = s;
            // Inhalte, die pro Seite wechseln
            _slideContent = new FrameworkElement[] { SlideTitle, FirstTile, SecondTile, ThirdTile, FourthTile };
            // Out-of-range start pages are clamped, so 9 becomes 4 and -2 becomes 0.
            _slideIndex = Math.Clamp(slideIndex, 0, SlideCount - 1);
            ShowSlide();
            VersionRun.Text = "v" + MainWindow.AppVersion;
            // Anzahl der Titel in der Kopierschutz-Datenbank anzeigen
            try
            {
                // A load failure or a count of zero leaves DbLine with its layout text.
                int dbCount = ProtectionDb.Load().Count;
                if (dbCount > 0)
                    DbLine.Text = Loc.TrF($"Kopierschutz-DB · {dbCount:N0} Titel");
            }
            catch { }
            CopyrightLine.Text = Loc.TrF($"© {DateTime.Now.Year:0000} quabetro · Lizenz CC BY-NC-ND 4.0");
            ShowAgainCheck.IsChecked = s.ShowSplash;
            // The initial IsChecked is set before these handlers are attached, so only user
            // toggles save, and each toggle saves at once.
            ShowAgainCheck.Checked += (_, _) => Remember();
            ShowAgainCheck.Unchecked += (_, _) => Remember();
            KeyDown += (_, e) =>
            {
                if (e.Key is Key.Escape or Key.Return or Key.Space)
                    Close();
            };
            MouseLeftButtonDown += (_, e) =>
            {
                // Clicks on the checkbox are left to the checkbox; DragMove can throw, and that is
                // swallowed.
                if (e.OriginalSource is System.Windows.Controls.CheckBox) return;
                try { DragMove(); } catch { }
            };
            // Without autoClose there is no timer and no pulse; the window stays on its page until
            // a key, the Go button or the caller closes it.
            if (autoClose)
            {
                _timer.Tick += AdvanceSlide;
                Loaded += (_, _) =>
                {
                    _timer.Start();
                    StartFluxPulse();
                };
            }
            // Stopping the timer keeps AdvanceSlide from running after close; removing the endless
            // pulse and dropping the bitmap lets them be released.
            Closed += (_, _) =>
            {
                _timer.Stop();
                FluxCapacitorIcon.BeginAnimation(OpacityProperty, null);
                OutgoingSlide.BeginAnimation(OpacityProperty, null);
                OutgoingSlide.Source = null;
            };
        }

        // Flux-Icon pulsiert ueber die Opazitaet
        private void StartFluxPulse()
        {
            // Opacity runs from 0.35 to 1 in one second and back, a two-second cycle that never
            // ends on its own.
            FluxCapacitorIcon.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0.35, 1.0, TimeSpan.FromSeconds(1.0))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });
        }

        /// <summary>
        /// Page 0 returns early; pages 1 to 3 have their own text and page 4 falls to the default
        /// arm.
        /// </summary>
        private void ShowSlide()
        {
            // Seite 0 behaelt den Inhalt aus dem Layout
            if (_slideIndex == 0) return;
            (string title, (string, string) first, (string, string) second, (string, string) third,
                (string, string) fourth) =
                _slideIndex switch
                {
                    1 => (Loc.Tr("Direkt von Laufwerk zu Laufwerk"), (Loc.Tr("Quelle und Ziel wählen"), Loc.Tr("Laufwerke aller Geräte")),
                          (Loc.Tr("Laufwerke A und B"), Loc.Tr("Spur 0 prüft, wer antwortet")),
                          (Loc.Tr("Parallel kopieren"), Loc.Tr("Ein Gerät liest, eins schreibt")),
                          (Loc.Tr("Spur für Spur"), Loc.Tr("Direktkopie ohne Zwischenabbild"))),
                    2 => (Loc.Tr("Der Assistent führt zur Kopie"), (Loc.Tr("Original analysieren"), Loc.Tr("Spurformat und Schutzmerkmale")),
                          (Loc.Tr("Kopierart wählen"), Loc.Tr("Empfehlung passend zur Diskette")),
                          (Loc.Tr("Zieldiskette testen"), Loc.Tr("Schreib- und Lesetest")),
                          (Loc.Tr("Kopie prüfen"), Loc.Tr("Spur für Spur vergleichen"))),
                    3 => (Loc.Tr("Kopierschutz unter der Lupe"), (Loc.Tr("Kopierschutz-Datenbank"), Loc.Tr("Titel für C64 und Amiga")),
                          (Loc.Tr("C64-Schutzverfahren"), Loc.Tr("RapidLok und V-MAX!")),
                          (Loc.Tr("Prüfspuren finden"), Loc.Tr("Auch Spuren ohne Sync")),
                          (Loc.Tr("Spuren vergleichen"), Loc.Tr("Dichte, Länge und Weak Bits"))),
                    _ => (Loc.Tr("Vom Flux zum Diskettenabbild"), (Loc.Tr("Eigene Flux-Engine"), Loc.Tr("Greaseweazle direkt per USB")),
                          ("BruteFluxReader", Loc.Tr("C64-Bitstrom als G64 sichern")),
                          (Loc.Tr("Mehrere Umdrehungen"), Loc.Tr("Dichte je Spur und Weak Bits")),
                          (Loc.Tr("Position am Index"), Loc.Tr("Spurlage im Abbild erhalten"))),
                };
            // Only titles go through Capitalize; detail lines are shown as translated.
            SlideTitle.Text = Capitalize(title);
            FirstTitle.Text = Capitalize(first.Item1); FirstDetail.Text = first.Item2;
            SecondTitle.Text = Capitalize(second.Item1); SecondDetail.Text = second.Item2;
            ThirdTitle.Text = Capitalize(third.Item1); ThirdDetail.Text = third.Item2;
            FourthTitle.Text = Capitalize(fourth.Item1); FourthDetail.Text = fourth.Item2;

        }

        // zeichnet den Seitentext vom aktuell sichtbaren Stand in ein Bild, damit der alte
        // Inhalt beim Weiterwechseln abgeblendet werden kann
        private RenderTargetBitmap CaptureSlideText()
        {
            DrawingVisual dv = new();
            using (DrawingContext dc = dv.RenderOpen())
            {
                foreach (FrameworkElement el in _slideContent)
                {
                    // Maps each element's origin into canvas coordinates, so the bitmap lines up
                    // with the live layout when shown over it.
                    Point p = el.TranslatePoint(new Point(), SplashCanvas);
                    dc.DrawRectangle(new VisualBrush(el) { Stretch = Stretch.None }, null, new Rect(p, el.RenderSize));
                }
            }
            DpiScale dpi = VisualTreeHelper.GetDpi(SplashCanvas);
            // Size is in device pixels taken from the canvas's Width and Height; a 600-wide canvas
            // at 150 percent scaling gives 900 pixels.
            RenderTargetBitmap rtb = new((int)Math.Ceiling(SplashCanvas.Width * dpi.DpiScaleX),
                (int)Math.Ceiling(SplashCanvas.Height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            rtb.Render(dv);
            return rtb;
        }

        private void AdvanceSlide(object? sender, EventArgs e)
        {
            // With SlideCount 5, index 4 is the last page; while the mouse is over the window
            // nothing happens and the next tick retries.
            if (_slideIndex >= SlideCount - 1)
            {
                // letzte Seite: schliessen, sofern die Maus nicht ueber dem Fenster steht
                if (!IsMouseOver) Close();
                return;
            }
            // der alte Text wird als Bild ausgeblendet, die neue Seite eingeblendet
            OutgoingSlide.Source = CaptureSlideText();
            _slideIndex++;
            ShowSlide();
            TimeSpan dur = TimeSpan.FromMilliseconds(360);
            foreach (FrameworkElement el in _slideContent)
                el.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, dur) { FillBehavior = FillBehavior.Stop });
            var fade = new DoubleAnimation(1, 0, dur);
            // The bitmap is dropped once faded; the image's opacity stays at 0 until the next fade
            // starts it at 1 again.
            fade.Completed += (_, _) => OutgoingSlide.Source = null;
            OutgoingSlide.BeginAnimation(OpacityProperty, fade);
        }

        private void Remember()
        {
            // A null IsChecked counts as false.
            _s.ShowSplash = ShowAgainCheck.IsChecked == true;
            _s.Save();
        }

        private void Go_Click(object sender, RoutedEventArgs e) => Close();

        // großer Anfangsbuchstabe
        internal static string Capitalize(string s) => s.Length > 0 ? char.ToUpper(s[0]) + s[1..] : s;
    }
}
