using System.Windows;
using System.Windows.Media;

namespace RetroFluxer.Services;

/// <summary>
/// Light and dark look of the whole program: the colour brushes that the windows ask for by key
/// (DynamicResource, SetResourceReference, FindResource) live in the application's resources and
/// are swapped here; the styles in App.xaml refer to them, so they follow.
/// </summary>
public static class Theme
{
    /// <summary>The dark look is in force.</summary>
    public static bool Dark { get; private set; }

    /// <summary>Raised after every Apply, for what draws its own colours (track map, notes).</summary>
    public static event Action? Changed;

    // key → (light, dark)
    private static readonly (string Key, uint Light, uint Dark)[] Colours =
    {
        ("Bg",         0xF3F4F7, 0x16181D),   // window ground
        ("Panel",      0xFAFBFC, 0x1B1E24),   // side panels
        ("Card",       0xFFFFFF, 0x1E2026),   // cards and boxes
        ("Well",       0xEEF1F6, 0x262A33),   // sunken fields
        ("Soft",       0xEEF1F6, 0x262A33),   // chips, quiet buttons
        ("Soft2",      0xF6F7FA, 0x20232A),   // read-only text fields
        ("CmdBg",      0x1E2026, 0x0F1115),   // command preview
        ("Ink",        0x1B1F27, 0xE8EAF0),   // text
        ("SoftInk",    0x3A4150, 0xC3C8D4),   // secondary text
        ("MutedInk",   0x6B7280, 0x9098A8),   // notes and labels
        ("Line",       0xDDE1E8, 0x343946),   // borders and separators
        ("Border",     0xDDE1E8, 0x343946),
        ("Accent",     0x2563EB, 0x5B8CFF),   // the program's blue
        ("Danger",     0xDC2626, 0xEF4444),   // destructive buttons
        ("PurpleBg",   0xF5F0FF, 0x2A2340),   // copy report call-out
        ("PurpleLine", 0xD8C8FA, 0x5B4A8F),
        ("PurpleHead", 0x5B21B6, 0xC4B5FD),
        ("PurpleInk",  0x4C1D95, 0xDDD6FE),
        // the X-ray window's grounds (B) and texts (T), darkest to lightest
        ("B0",         0xF3F4F7, 0x0E0F12),
        ("B1",         0xFFFFFF, 0x16181D),
        ("B2",         0xE5E8EE, 0x22252D),
        ("T1",         0x4B5563, 0xA3AAB8),
        ("T4",         0x111827, 0xF3F4F6),
    };

    /// <summary>Switches every window of the program to the light or dark look.</summary>
    public static void Apply(bool dark)
    {
        Dark = dark;
        var res = Application.Current?.Resources;
        if (res != null)
            foreach (var (key, light, dk) in Colours)
            {
                uint c = dark ? dk : light;
                var b = new SolidColorBrush(Color.FromRgb((byte)(c >> 16), (byte)(c >> 8), (byte)c));
                b.Freeze();
                res[key] = b;
            }
        Changed?.Invoke();
    }

    /// <summary>The brush of the current look under the key; transparent for an unknown key.</summary>
    public static Brush Brush(string key)
        => Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;
}
