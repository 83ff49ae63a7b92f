using System.Windows;
using System.Windows.Media;
using RetroFluxer.Services;

namespace RetroFluxer.Controls;

/// <summary>
/// The drive picture above the track map: the front of the drive that belongs to the chosen
/// machine (3.5-inch slot, 5.25-inch door, Commodore's beige case) with its activity light.
/// </summary>
public sealed class DriveView : FrameworkElement
{
    public DriveView()
    {
        Height = 64;
        Margin = new Thickness(0, 0, 0, 8);
        Theme.Changed += InvalidateVisual;
    }

    private DriveLed _led;
    private string _machine = "amiga";

    /// <summary>The light; Active lights green, Error red.</summary>
    public DriveLed Led { get => _led; set { _led = value; InvalidateVisual(); } }

    /// <summary>amiga, atari, atari8, c64, c64_1571, c64_1581, apple2 or other.</summary>
    public string Machine { get => _machine; set { _machine = value ?? "other"; InvalidateVisual(); } }

    protected override Size MeasureOverride(Size available) => new(Math.Min(available.Width, 240), 64);

    protected override void OnRender(DrawingContext dc)
    {
        double w = Math.Min(ActualWidth, 240), h = ActualHeight;
        if (w <= 0 || h <= 0) return;
        // 5.25-inch drives: the 8-bit Atari, the 1541/1571 and the Apple II; the rest are 3.5-inch.
        bool big = Machine is "atari8" or "c64" or "c64_1571" or "apple2";
        bool beige = Machine.StartsWith("c64") || Machine == "apple2";
        var body = new SolidColorBrush(beige ? Color.FromRgb(0xD8, 0xCF, 0xB8) : Theme.Dark ? Color.FromRgb(0x3A, 0x3E, 0x48) : Color.FromRgb(0xC9, 0xCD, 0xD4));
        var edge = new Pen(Theme.Brush("Line"), 1);
        dc.DrawRoundedRectangle(body, edge, new Rect(0.5, 0.5, w - 1, h - 1), 5, 5);
        var dark = new SolidColorBrush(Color.FromRgb(0x22, 0x24, 0x2A));
        if (big)
        {
            // the slot across the middle and the door lever
            dc.DrawRectangle(dark, null, new Rect(w * 0.12, h * 0.42, w * 0.62, h * 0.12));
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0x55, 0x58, 0x60)), null, new Rect(w * 0.38, h * 0.25, w * 0.1, h * 0.5), 2, 2);
        }
        else
        {
            // the narrow slot with its shutter and the eject button
            dc.DrawRoundedRectangle(dark, null, new Rect(w * 0.1, h * 0.4, w * 0.6, h * 0.1), 2, 2);
            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(0x70, 0x74, 0x7C)), null, new Rect(w * 0.74, h * 0.62, w * 0.1, h * 0.14), 2, 2);
        }
        var led = Led switch
        {
            DriveLed.Active => Color.FromRgb(0x22, 0xC5, 0x5E),
            DriveLed.Error => Color.FromRgb(0xEF, 0x44, 0x44),
            DriveLed.Idle => Color.FromRgb(0x16, 0x65, 0x34),
            _ => Color.FromRgb(0x4B, 0x50, 0x58),
        };
        dc.DrawEllipse(new SolidColorBrush(led), new Pen(dark, 0.5), new Point(w * 0.88, h * 0.28), 4, 4);
    }
}
