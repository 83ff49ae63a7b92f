/*
 * Collects helpers and nested types for the main window: a composite drive key, a JSON string
 * lookup, sorting of directory entries by their type label, a snow overlay and small records for
 * flux devices, drives, boot repair and IPF analysis results. The snow layer never takes mouse
 * input. It refills its flakes on every resize, moves them on each rendering frame while started,
 * and draws them as circles, three-line stars or small floppy shapes. IpfAnalysis gathers results
 * as they are found and derives its Ok, Complete and Special values from them.
 */
using Microsoft.Win32;
using RetroFluxer.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace RetroFluxer
{
    public partial class MainWindow : Window, IDriveHost
    {
        /// <summary>
        /// Joins the three parts with '|', so ("COM3", "A", "DD") gives "COM3|A|DD".
        /// </summary>
        internal static string DriveKey(string port, string drive, string type) =>
            $"{port}|{drive}|{type}";

        /// <summary>
        /// Yields null when the property is absent. GetString also returns null for a JSON null and
        /// throws for any non-string value.
        /// </summary>
        static string? JsonString(JsonElement item, string key) =>
            item.TryGetProperty(key, out var value) ? value.GetString() : null;

        /// <summary>
        /// Folders are recognized only by these two exact type labels.
        /// </summary>
        internal static bool IsFolderEntry(DirEntry e) =>
            e.Type is "Schublade" or "Ordner";

        /// <summary>
        /// Programs match two exact labels or any label starting with either prefix.
        /// </summary>
        internal static bool IsProgramEntry(DirEntry e) =>
            e.Type is "Symbol" or "System" || e.Type.StartsWith("Programm") || e.Type.StartsWith("Binär");

        // ── Schneefall über Live-Welt und Welt-Info ───────────────────────────────
        private sealed class SnowLayer : FrameworkElement
        {
            private sealed class Flake
            {
                /// <summary>
                /// Per flake: position, radius, vertical and horizontal speed, sway phase, rotation
                /// and rotation speed, and opacity.
                /// </summary>
                public double X, Y, R, Vy, Vx, Ph, Rot, Vr, A;
                public bool Floppy, Star;
            }

            private readonly List<Flake> _flakes = [];
            private readonly Random _rnd = new();
            /// <summary>
            /// Scales every new flake's speeds: 1.0 with animations, 0.6 without.
            /// </summary>
            private readonly double _calm;
            private readonly bool _full;
            private bool _running;
            private TimeSpan _last;

            public SnowLayer(bool animations)
            {
                // Lets clicks fall through to the content underneath.
                IsHitTestVisible = false;
                _full = animations;
                _calm = animations ? 1.0 : 0.6;
                // Each resize recomputes how many flakes fit.
                SizeChanged += (_, _) => Fill();
            }

            public void Start()
            {
                // The guard stops a second subscription, which would call OnFrame twice per frame.
                if (_running) return;
                _running = true;
                CompositionTarget.Rendering += OnFrame;
            }

            public void Stop()
            {
                if (!_running) return;
                _running = false;
                CompositionTarget.Rendering -= OnFrame;
                // Forces one more OnRender, which sees _running false and draws nothing, so the
                // snow disappears.
                InvalidateVisual();
            }

            void Fill()
            {
                double w = ActualWidth, h = ActualHeight;
                if (w <= 0 || h <= 0) return;
                // Density is one flake per 11000 square pixels, capped at 110. For example,
                // 800×600 gives 43.6, so 43 flakes, or 30 at the reduced 0.7 factor.
                int want = (int)(Math.Min(110, w * h / 11000) * (_full ? 1.0 : 0.7));
                while (_flakes.Count < want) _flakes.Add(Make(anywhere: true));
                // Shrinking drops flakes from the end of the list.
                if (_flakes.Count > want) _flakes.RemoveRange(want, _flakes.Count - want);
            }

            Flake Make(bool anywhere)
            {
                // The floor of 1 keeps the random ranges valid before layout gives a size.
                double w = Math.Max(1, ActualWidth), h = Math.Max(1, ActualHeight);
                // About 2.5% of flakes are floppies, and 18% of the rest are stars.
                bool floppy = _rnd.NextDouble() < 0.025;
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

            void OnFrame(object? sender, EventArgs e)
            {
                var t = ((RenderingEventArgs)e).RenderingTime;
                // Skips frames under 32 ms apart, so flakes update about 30 times per second.
                // _last starts at zero, so the first frame always updates.
                if (t - _last < TimeSpan.FromMilliseconds(32)) return;
                _last = t;
                double w = ActualWidth, h = ActualHeight;
                foreach (var f in _flakes)
                {
                    f.Ph += 0.02;
                    // Each update moves twice the stored speed.
                    f.Y += f.Vy * 2;
                    // A sine sway of amplitude 0.35 is added to the horizontal drift.
                    f.X += (f.Vx + Math.Sin(f.Ph) * 0.35) * 2;
                    f.Rot += f.Vr * 2;
                    // Flakes past the bottom or more than 30 px off either side are reseeded in
                    // place above the top, so the list length stays the same.
                    if (f.Y > h + 20 || f.X < -30 || f.X > w + 30)
                    {
                        var n = Make(anywhere: false);
                        (f.X, f.Y, f.R, f.Vy, f.Vx, f.Ph, f.Rot, f.Vr, f.A, f.Floppy, f.Star) =
                            (n.X, n.Y, n.R, n.Vy, n.Vx, n.Ph, n.Rot, n.Vr, n.A, n.Floppy, n.Star);
                    }
                }
                InvalidateVisual();
            }

            static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
            // Diskettenfarben eingefroren: sie ändern sich nie zur Laufzeit.
            static readonly Brush FloppyBody = Frozen(Color.FromRgb(0x63, 0x66, 0xf1));
            static readonly Brush FloppyShutter = Frozen(Color.FromRgb(0xc9, 0xcc, 0xff));
            static readonly Brush FloppyLabel = Frozen(Color.FromRgb(0xf4, 0xf7, 0xff));

            protected override void OnRender(DrawingContext dc)
            {
                if (!_running) return;
                // The colour is chosen on every render, so a theme switch applies on the next
                // frame.
                var con = Theme.Dark ? Color.FromRgb(0xf4, 0xf7, 0xff) : Color.FromRgb(0x8f, 0xa3, 0xc8);
                foreach (var f in _flakes)
                {
                    if (f.Floppy)
                    {
                        double s = f.R * 2;
                        dc.PushTransform(new TranslateTransform(f.X, f.Y));
                        // 57.3 converts the rotation from radians to degrees for RotateTransform.
                        dc.PushTransform(new RotateTransform(f.Rot * 57.3));
                        dc.PushOpacity(0.85);
                        dc.DrawRectangle(FloppyBody, null, new Rect(-s / 2, -s / 2, s, s));
                        dc.DrawRectangle(FloppyShutter, null, new Rect(-s * 0.28, -s / 2, s * 0.56, s * 0.34));
                        dc.DrawRectangle(FloppyLabel, null, new Rect(-s * 0.36, s * 0.05, s * 0.72, s * 0.4));
                        // Pops the opacity, rotation and translation pushed above.
                        dc.Pop(); dc.Pop(); dc.Pop();
                        continue;
                    }
                    // A ranges from 0.4 to 0.9, giving alpha bytes from 102 to 229.
                    var b = new SolidColorBrush(Color.FromArgb((byte)(f.A * 255), con.R, con.G, con.B));
                    if (f.Star)
                    {
                        var pen = new Pen(b, 1.0);
                        double arm = f.R * 2.4;
                        for (int i = 0; i < 3; i++)
                        {
                            double a = f.Rot + i * Math.PI / 3;
                            double dx = Math.Cos(a) * arm, dy = Math.Sin(a) * arm;
                            dc.DrawLine(pen, new Point(f.X - dx, f.Y - dy), new Point(f.X + dx, f.Y + dy));
                        }
                    }
                    else
                    {
                        dc.DrawEllipse(b, null, new Point(f.X, f.Y), f.R, f.R);
                    }
                }
            }
        }

        // ── Flux-Steuerung ────────────────────────────────────────────────────
        internal sealed record FluxDeviceInfo(string Port, string Label, string Info);

        internal sealed record ProbedDrive(string Port, string Drive, string Type);

        sealed record VirusSource(string Port, string Drive, MfmFormat Format, MfmDisk.Options Options);
        sealed record BootRepair(byte[] Image, string Path, VirusSource Source);

        // ── IPF-Analyse ──
        sealed class IpfAnalysis
        {
            /// <summary>
            /// Stays -1 until a result code is stored. Ok needs it to be 0.
            /// </summary>
            public int Code = -1;
            public bool FileOk;
            public List<(string Track, string Note)> Ranges = [];
            public int UnknownTracks, EmptyTracks;
            public SortedDictionary<string, int> Formats = new(StringComparer.OrdinalIgnoreCase);
            public List<string> MissingSectors = [];
            public List<TrackEvent> Events = [];
            public string? Game;

            public bool Ok => Code == 0 && FileOk;
            /// <summary>
            /// Complete also needs no unknown tracks and no missing sectors.
            /// </summary>
            public bool Complete => Ok && UnknownTracks == 0 && MissingSectors.Count == 0;
            /// <summary>
            /// Lists every recorded format except AmigaDOS, matched without regard to case.
            /// </summary>
            public List<string> Special => Formats.Keys.Where(k => !k.Equals("AmigaDOS", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        readonly partial record struct TrackRange(int Lo, int Hi, int Heads, bool OneBased)
        {
            public int Lo { get; init; } = Lo;
            public int Hi { get; init; } = Hi;
            public int Heads { get; init; } = Heads;
            public bool OneBased { get; init; } = OneBased;
            /// <summary>
            /// (0, 79, 2, false) gives "0-79-2-False".
            /// </summary>
            public string Key => $"{Lo}-{Hi}-{Heads}-{OneBased}";
        }
    }
}
