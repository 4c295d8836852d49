using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace MeltaVik.Theme;

/// <summary>
/// Retints the app's brush resources for a theme choice.  Every theme shares one
/// key set; changing a brush's Color here ripples through every binding at once,
/// because the UI already references semantic keys rather than literal colors.
/// </summary>
public static partial class ThemePalettes
{
    /// <summary>
    /// Applies the theme named by themeOverride; a known theme name forces it,
    /// anything else follows the OS and uses systemIsDark.
    /// Returns the theme actually applied so the caller can sync the title bar.
    /// </summary>
    public static string Apply(string themeOverride, bool systemIsDark)
    {
        // Names match case-sensitively. An unknown, misspelt or null override falls back to the OS
        // setting, so systemIsDark can only yield Dark or Light.
        var resolved = themeOverride switch
        {
            "Dark" or "OLED" or "Light" or "Vepox" or "MintDark"
                or "RedDark" or "Discord" or "YouTube" or "Noodles"
                or "PremierePro" or "TwilightBlurple" => themeOverride,
            _ => systemIsDark ? "Dark" : "Light"
        };

        // Every name the switch can yield has a palette, so this fallback is reached only if a
        // name is added there without a palette here. The requested name is still returned.
        if (!Palettes.TryGetValue(resolved, out var colors))
            colors = Palettes["Dark"];

        Microsoft.UI.Xaml.ResourceDictionary resources = Application.Current.Resources;
        // Each palette needs at least Keys.Length (38) entries. A shorter one throws
        // IndexOutOfRangeException partway through, after earlier brushes have already been
        // recoloured.
        for (var i = 0; i < Keys.Length; i++)
        {
            // A key that is absent or not a SolidColorBrush is skipped silently. The existing
            // brush is changed in place because elements that already resolved the resource keep
            // that instance; storing a new brush under the key would not reach them.
            if (resources.TryGetValue(Keys[i], out var resource)
                && resource is SolidColorBrush brush)
                brush.Color = ParseColor(colors[i]);
        }
        return resolved;
    }

    // "#RRGGBB" or "#AARRGGBB" — same formats XAML literals use.
    private static Color ParseColor(string hex)
    {
        // Every leading '#' is removed, so a string without one parses the same.
        hex = hex.TrimStart('#');
        byte a = 255;
        byte r, g, b;
        // Any length other than 8 is read as RRGGBB with opaque alpha. Characters past the sixth
        // are ignored, and fewer than six throw.
        if (hex.Length == 8)
        {
            // Example: "#3300C8D4" gives a = 0x33 (51, about 20% opacity), r = 0, g = 200, b =
            // 212.
            a = byte.Parse(hex[..2], NumberStyles.HexNumber);
            r = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
            g = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
            b = byte.Parse(hex.Substring(6, 2), NumberStyles.HexNumber);
        }
        else
        {
            r = byte.Parse(hex[..2], NumberStyles.HexNumber);
            g = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
            b = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
        }
        return Color.FromArgb(a, r, g, b);
    }
}
