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
public static class ThemePalettes
{
    // Order MUST match the key order in every palette below.
    private static readonly string[] Keys =
    {
        "AppBg", "ToolbarBg", "PanelBg", "TimelineBg", "DropZoneBg", "InputBg",
        "HoverBg", "ActiveBg", "Accent", "AccentHover", "AccentPressed",
        "AccentAlphaBrush", "TextPrimary", "TextSecondary", "TextDisabled",
        "TextOnAccent", "Border", "BorderSubtle", "Separator", "Danger", "Success"
    };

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
        // Each palette needs at least Keys.Length (21) entries. A shorter one throws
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

    /// <summary>
    /// Entries are positional: entry i colours Keys[i]. The trailing comments in Dark name each
    /// slot for the compact palettes below.
    /// </summary>
    private static readonly Dictionary<string, string[]> Palettes = new()
    {
        // Dark editor — the default for a dark system theme.
        ["Dark"] = new[]
        {
            "#1A1A1A",   // AppBg
            "#212121",   // ToolbarBg
            "#252525",   // PanelBg
            "#111111",   // TimelineBg
            "#0F0F0F",   // DropZoneBg
            "#2C2C2C",   // InputBg
            "#333333",   // HoverBg
            "#3A3A3A",   // ActiveBg
            "#00C8D4",   // Accent
            "#00E5F5",   // AccentHover
            "#009BAA",   // AccentPressed
            "#3300C8D4", // AccentAlphaBrush
            "#F0F0F0",   // TextPrimary
            "#A0A0A0",   // TextSecondary
            "#555555",   // TextDisabled
            "#0A0A0A",   // TextOnAccent
            "#3A3A3A",   // Border
            "#2A2A2A",   // BorderSubtle
            "#2E2E2E",   // Separator
            "#E05555",   // Danger
            "#4EC94E"    // Success
        },
        ["Light"] = new[]
        {
            "#F0F0F0", "#E4E4E4", "#E8E8E8", "#D8D8D8", "#EAEAEA", "#FFFFFF",
            "#D8D8D8", "#CCCCCC", "#00A0AA", "#00C8D4", "#007880", "#3300A0AA",
            "#1A1A1A", "#555555", "#AAAAAA", "#FFFFFF", "#C0C0C0", "#D0D0D0",
            "#CCCCCC", "#CC2222", "#2A8C2A"
        },
        ["MintDark"] = new[]
        {
            "#0D1117", "#161B22", "#1C2128", "#090C10", "#0D1117", "#21262D",
            "#30363D", "#3A4148", "#00E5A0", "#00FFC0", "#00B880", "#3300E5A0",
            "#E6EDF3", "#7D8590", "#484F58", "#0A0A0A", "#30363D", "#21262D",
            "#21262D", "#F85149", "#3FB950"
        },
        ["RedDark"] = new[]
        {
            "#1A1010", "#200D0D", "#241414", "#120808", "#140B0B", "#2C1A1A",
            "#3A2020", "#442828", "#E03434", "#FF4A4A", "#B02020", "#33E03434",
            "#F0E8E8", "#AA8888", "#664444", "#FFFFFF", "#442222", "#331A1A",
            "#3A1E1E", "#FF3333", "#4EC94E"
        },
        // Premiere Pro style dark theme with a blue accent.
        ["PremierePro"] = new[]
        {
            "#1E1E1E", "#2C2C2C", "#252525", "#141414", "#1A1A1A", "#333333",
            "#3D3D3D", "#484848", "#3E9EFD", "#60B4FF", "#2B7FDD", "#333E9EFD",
            "#FFFFFF", "#AAAAAA", "#666666", "#FFFFFF", "#484848", "#383838",
            "#3C3C3C", "#E05555", "#4EC94E"
        },
        ["OLED"] = new[]
        {
            "#000000", "#0A0A0A", "#111111", "#000000", "#000000", "#1A1A1A",
            "#222222", "#2A2A2A", "#FFFFFF", "#E0E0E0", "#BBBBBB", "#33FFFFFF",
            "#FFFFFF", "#888888", "#444444", "#000000", "#333333", "#1C1C1C",
            "#1C1C1C", "#FF4444", "#44FF44"
        },
        // Discord dark theme — blurple accent, gray surfaces.
        ["Discord"] = new[]
        {
            "#36393F", "#202225", "#2F3136", "#18191C", "#202225", "#40444B",
            "#3D4047", "#42454C", "#5865F2", "#6C78F3", "#4752C4", "#335865F2",
            "#DCDDDE", "#96989D", "#4F5660", "#FFFFFF", "#4F545C", "#3A3D44",
            "#3A3D44", "#ED4245", "#57F287"
        },
        // Twilight Blurple — blurple accent, near-black chrome.
        ["TwilightBlurple"] = new[]
        {
            "#1E1F22", "#111214", "#2B2D31", "#0D0E10", "#111214", "#383A40",
            "#35373D", "#404249", "#5865F2", "#6C78F3", "#4752C4", "#335865F2",
            "#DBDEE1", "#80848E", "#41434A", "#FFFFFF", "#3F4147", "#282A2E",
            "#282A2E", "#ED4245", "#57F287"
        },
        // YouTube — dark surface with red accent.
        ["YouTube"] = new[]
        {
            "#0F0F0F", "#212121", "#181818", "#0A0A0A", "#121212", "#272727",
            "#2F2F2F", "#3D3D3D", "#FF0000", "#FF3333", "#CC0000", "#33FF0000",
            "#F1F1F1", "#AAAAAA", "#555555", "#FFFFFF", "#3D3D3D", "#272727",
            "#2A2A2A", "#FF4444", "#00C853"
        },
        // Noodles — warm dark UI with an orange accent.
        ["Noodles"] = new[]
        {
            "#191715", "#211E1B", "#26221E", "#121110", "#100F0E", "#2D2925",
            "#37322D", "#413A33", "#FF8A1F", "#FFA64D", "#D96A0B", "#33FF8A1F",
            "#F2EEE9", "#AAA096", "#665F57", "#1A0D03", "#403A34", "#302C28",
            "#38332E", "#E84040", "#5AC05A"
        },
        // Vepox — dark theme with violet accent.
        ["Vepox"] = new[]
        {
            "#121212", "#181818", "#1C1C1C", "#0A0A0A", "#0C0C0C", "#222222",
            "#2C2C2C", "#363636", "#9D3BFF", "#B264FF", "#7C1FE6", "#339D3BFF",
            "#F0F0F0", "#A0A0A0", "#555555", "#FFFFFF", "#3A3A3A", "#242424",
            "#2E2E2E", "#E0556F", "#4EC98C"
        }
    };

    /// <summary>
    /// Identifies a light palette by its resolved name alone.
    /// </summary>
    public static bool IsLightPalette(string resolved) => resolved == "Light";
}
