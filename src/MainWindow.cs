/*
 * Holds part of the main window: static helpers that build a lookup key from port, drive and type
 * and classify directory entries by their type text, a snow layer drawn behind the content, and
 * small records and classes that carry state for device probing, virus and bootblock writing,
 * series writes and flux file checks. The snow layer works in a cycle. Start hooks OnFrame into
 * CompositionTarget.Rendering. OnFrame moves the flakes at most every 32 ms and requests a redraw.
 * OnRender draws them while the layer is running. Fill matches the flake count to the area
 * whenever the size changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using UserControl = System.Windows.Controls.UserControl;
using RetroFluxer.Services;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
    /// <summary>
    /// Joins the parts with '|', so Key("COM3", "A", "DD") gives "COM3|A|DD".
    /// </summary>
    internal static string Key(string port, string drive, string type) => $"{port}|{drive}|{type}";

    /// <summary>
    /// The match is exact and case-sensitive; any other spelling is not treated as a folder.
    /// </summary>
    internal static bool IsFolder(DirEntry e) => e.Type is "Schublade" or "Ordner";

    /// <summary>
    /// The last two tests match by prefix, so any type text beginning with "Programm" or "Binär"
    /// counts. A null Type fails the pattern test and then reaches StartsWith.
    /// </summary>
    internal static bool IsProgram(DirEntry e) =>
        e.Type is "Symbol" or "System" || e.Type.StartsWith("Programm") || e.Type.StartsWith("Binär");

    // ------------------------------------------------------------------
    // Schneefall im Hintergrund. Eine einzelne leichtgewichtige
    // Zeichenfläche, die über CompositionTarget.Rendering gezeichnet wird.
    // Bei reduzierten Animationen fallen die Flocken ruhiger (0.6) und es
    // sind weniger; das Intervall bleibt dasselbe.
    // ------------------------------------------------------------------
    private sealed class SnowLayer : FrameworkElement
    {
        private sealed class Flake
        {
            /// <summary>
            /// Holds position, radius, fall and drift speed, the sway phase Ph, the rotation Rot
            /// and its rate Vr, and the alpha A.
            /// </summary>
            public double X, Y, R, Vy, Vx, Ph, Rot, Vr, A;
            public bool Floppy, Star;
        }

        private readonly List<Flake> _flakes = new();
        private readonly Random _rnd = new();
        /// <summary>
        /// Scales the speeds set in Make, so a changed value would only reach flakes created
        /// afterwards.
        /// </summary>
        private readonly double _calm;
        private readonly bool _full;
        /// <summary>
        /// Guards against subscribing OnFrame twice, so repeated Start or Stop calls do nothing.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Starts at zero, so the first rendered frame always passes the 32 ms check.
        /// </summary>
        private TimeSpan _last;
        private static readonly Brush FloppyBody = Frozen(Color.FromRgb(0x63, 0x66, 0xF1));
        private static readonly Brush FloppyShutter = Frozen(Color.FromRgb(0xC9, 0xCC, 0xFF));
        private static readonly Brush FloppyLabel = Frozen(Color.FromRgb(0xF4, 0xF7, 0xFF));

        public SnowLayer(bool animations)
        {
            // Lets mouse input pass through to the controls beneath.
            IsHitTestVisible = false;
            _full = animations;
            _calm = animations ? 1 : 0.6;
            // Before the first layout the size is zero and Fill returns without adding flakes.
            SizeChanged += (_, _) => Fill();
        }

        public void Start()
        {
            if (_running) { return; }
            _running = true;
            CompositionTarget.Rendering += OnFrame;
        }

        public void Stop()
        {
            if (!_running) { return; }
            _running = false;
            CompositionTarget.Rendering -= OnFrame;
            InvalidateVisual();
        }

        private void Fill()
        {
            var w = ActualWidth;
            var h = ActualHeight;
            if (w <= 0 || h <= 0) { return; }
            // Flockenzahl: eine je ~11000 px², max. 110.
            var target = (int)(Math.Min(110, w * h / 11000) * (_full ? 1 : 0.7));
            while (_flakes.Count < target) { _flakes.Add(Make(anywhere: true)); }
            // When shrinking, flakes are dropped from the end of the list.
            if (_flakes.Count > target) { _flakes.RemoveRange(target, _flakes.Count - target); }
        }

        private Flake Make(bool anywhere)
        {
            // A minimum of 1 keeps the random ranges valid before layout.
            var w = Math.Max(1, ActualWidth);
            var h = Math.Max(1, ActualHeight);
            // About 2.5 % of flakes become floppies, and 18 % of the rest become stars.
            var floppy = _rnd.NextDouble() < 0.025;
            return new Flake
            {
                X = _rnd.NextDouble() * w,
                Y = anywhere ? _rnd.NextDouble() * h : -20,
                R = floppy ? 6 + _rnd.NextDouble() * 3 : 0.8 + _rnd.NextDouble() * 2.2,
                Vy = (floppy ? 0.6 + _rnd.NextDouble() * 0.4 : 0.4 + _rnd.NextDouble() * 1.0) * _calm,
                Vx = (-0.3 + _rnd.NextDouble() * 0.6) * _calm,
                Ph = _rnd.NextDouble() * 6.28,
                Rot = _rnd.NextDouble() * 6.28,
                Vr = -0.01 + _rnd.NextDouble() * 0.02,
                A = 0.4 + _rnd.NextDouble() * 0.5,
                Floppy = floppy,
                Star = !floppy && _rnd.NextDouble() < 0.18
            };
        }

        /// <summary>Aus: die Flocken stehen still (Fenster minimiert).</summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Neue Größe der Schicht: die Zahl der Flocken folgt der Fläche.</summary>
        public void Resize(double width, double height) => Fill();

        private void OnFrame(object? sender, EventArgs e)
        {
            if (!Enabled) { return; }
            var now = ((RenderingEventArgs)e).RenderingTime;
            // Limits updates to about 31 per second. Every step doubles the per-step speeds, so
            // movement is fixed per accepted frame rather than per elapsed time.
            if (now - _last < TimeSpan.FromMilliseconds(32)) { return; }
            _last = now;
            var w = ActualWidth;
            var h = ActualHeight;
            foreach (var f in _flakes)
            {
                f.Ph += 0.02;
                f.Y += f.Vy * 2;
                // The sine term adds a sideways sway of up to ±0.7 px per step.
                f.X += (f.Vx + Math.Sin(f.Ph) * 0.35) * 2;
                f.Rot += f.Vr * 2;
                // A flake leaving at the bottom or more than 30 px past a side is reset in place
                // by copying fields from a fresh flake. The list itself cannot be changed inside
                // the foreach.
                if (f.Y > h + 20 || f.X < -30 || f.X > w + 30)
                {
                    var n = Make(anywhere: false);
                    f.X = n.X; f.Y = n.Y; f.R = n.R; f.Vy = n.Vy; f.Vx = n.Vx;
                    f.Ph = n.Ph; f.Rot = n.Rot; f.Vr = n.Vr; f.A = n.A;
                    f.Floppy = n.Floppy; f.Star = n.Star;
                }
            }
            InvalidateVisual();
        }

        /// <summary>
        /// Frozen brushes can be shared by all instances and cannot be modified later.
        /// </summary>
        private static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The InvalidateVisual in Stop leads to this early return, which clears the drawn
            // flakes.
            if (!_running) { return; }
            var baseCol = RetroFluxer.Services.Theme.Dark
                ? Color.FromRgb(0xF4, 0xF7, 0xFF)   // hell, dezent im dunklen Grund
                : Color.FromRgb(0x8F, 0xA3, 0xC8);  // kühles Grau-Blau auf Hell
            foreach (var f in _flakes)
            {
                if (f.Floppy)
                {
                    // Floppy radii of 6 to 9 give a square of 12 to 18 px.
                    var s = f.R * 2;
                    dc.PushTransform(new TranslateTransform(f.X, f.Y));
                    // 57.3 converts radians to the degrees RotateTransform expects.
                    dc.PushTransform(new RotateTransform(f.Rot * 57.3));
                    dc.PushOpacity(0.85);
                    dc.DrawRectangle(FloppyBody, null, new Rect(-s / 2, -s / 2, s, s));
                    dc.DrawRectangle(FloppyShutter, null, new Rect(-s * 0.28, -s / 2, s * 0.56, s * 0.34));
                    dc.DrawRectangle(FloppyLabel, null, new Rect(-s * 0.36, s * 0.05, s * 0.72, s * 0.4));
                    // The three pops undo the translate, the rotate and the opacity pushed above.
                    dc.Pop(); dc.Pop(); dc.Pop();
                }
                else
                {
                    // A of 0.4 to 0.9 gives alpha bytes from 102 to 229.
                    var brush = new SolidColorBrush(Color.FromArgb((byte)(f.A * 255), baseCol.R, baseCol.G, baseCol.B));
                    if (f.Star)
                    {
                        var pen = new Pen(brush, 1.0);
                        var len = f.R * 2.4;
                        for (var k = 0; k < 3; k++)
                        {
                            var a = f.Rot + k * Math.PI / 3;
                            var dx = Math.Cos(a) * len;
                            var dy = Math.Sin(a) * len;
                            dc.DrawLine(pen, new Point(f.X - dx, f.Y - dy), new Point(f.X + dx, f.Y + dy));
                        }
                    }
                    else
                    {
                        dc.DrawEllipse(brush, null, new Point(f.X, f.Y), f.R, f.R);
                    }
                }
            }
        }
    }

    // Zustand eines schreibenden Serienlaufs: Stoppwunsch, letzter
    // Meldungstext und Ergebnis.
    private sealed class SeriesWriteJob
    {
        public bool Stop;        // Stoppwunsch der WPF-Seite
        public string Text = ""; // letzter Meldungsstand oder Ergebnis
        public bool Ok;
        /// <summary>
        /// Sets the result flag and its text together.
        /// </summary>
        public void Set(bool ok, string text) { Ok = ok; Text = text; }
    }

    // ------------------------------------------------------------------
    // Ablauf
    // ------------------------------------------------------------------
    // Ein angestecktes Flux-Gerät: Port, Anzeigetext und Info-Text.
    internal sealed record FluxDeviceInfo(string Port, string Label, string Info);

    // Ein beim Probelauf gefundenes Laufwerk: Port, Laufwerk und Typ.
    internal sealed record ProbedDrive(string Port, string Drive, string Type);

    // Quelle eines Virus-Schreibvorgangs: Anschluss, Laufwerk, Format und
    // Optionen der zuvor eingelesenen Disk.
    private sealed record VirusSource(string Port, string Drive, MfmFormat Format, MfmDisk.Options Options);

    // Eine Bootblock-Reparatur: bereinigtes Abbild samt Pfad und der Quelle
    // als Schreibziel.
    private sealed record BootRepair(byte[] Image, string Path, VirusSource Source);

    // Ergebnis der Prüfung einer eingelesenen Flux-Datei.
    private sealed class IpfAnalysis
    {
        public bool FileOk;
        public int UnknownTracks, EmptyTracks;
        public string? Game;
        /// <summary>
        /// Code starts at -1, so the analysis is not Ok until Code is set to 0 and FileOk is true.
        /// </summary>
        public bool Ok => Code == 0 && FileOk;
        /// <summary>
        /// Complete also requires no unknown tracks and no missing sectors.
        /// </summary>
        public bool Complete => Ok && UnknownTracks == 0 && MissingSectors.Count == 0;
        /// <summary>
        /// Lists every format except AmigaDOS, ignoring case, in the dictionary's sorted key order.
        /// </summary>
        public List<string> Special => Formats.Keys.Where(k => !k.Equals("AmigaDOS", StringComparison.OrdinalIgnoreCase)).ToList();
        public int Code = -1;
        public List<(string From, string To)> Ranges = new();
        public SortedDictionary<string, int> Formats = new(StringComparer.OrdinalIgnoreCase);
        public List<string> MissingSectors = new();
        public List<TrackEvent> Events = new();
    }

    // Ein Spurbereich: erste und letzte Spur, Köpfe und Zählweise der Blöcke.
    private readonly record struct TrackRange(int Lo, int Hi, int Heads, bool OneBased = false)
    {
        /// <summary>
        /// Uses all four fields, so TrackRange(0, 79, 2) gives "0-79-2-False".
        /// </summary>
        public string Key => $"{Lo}-{Hi}-{Heads}-{OneBased}";
    }
}
