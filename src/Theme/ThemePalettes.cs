/*
 * Recolours the whole interface at runtime from fixed hex palettes. Apply resolves a theme name,
 * falling back to the system light or dark setting. It then writes each palette entry into the
 * app-wide brush stored under the matching key, so the brushes are changed in place rather than
 * replaced. Keys and every palette array are matched purely by position. Adding a brush means
 * adding its key and one entry at the same index in all eleven arrays. ParseColor turns each
 * "#RRGGBB" or "#AARRGGBB" string into a Color.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace MeltaVik.Theme;

/// <summary>
/// Static color palettes for each selectable theme.
/// <see cref="Apply"/> overwrites the SolidColorBrush instances in Application.Resources at runtime.
/// </summary>
public static partial class ThemePalettes
{
    // Brush keys, ORDER-SYNCED with each palette array below.
    private static readonly string[] Keys =
    {
        "AppBg", "ToolbarBg", "PanelBg", "TimelineBg", "DropZoneBg", "InputBg", "HoverBg", "ActiveBg",
        "Accent", "AccentHover", "AccentPressed", "AccentAlphaBrush",
        "TextPrimary", "TextSecondary", "TextDisabled", "TextOnAccent",
        "Border", "BorderSubtle", "Separator", "Danger", "Success", "MediaGapBg", "AccentText", "InputBorder",
        "SliderTrack", "ToggleThumbOn", "Waveform", "TransportPrimaryBg",
        "TrimGrip", "NumericSelectionBg", "NumericSelectionText", "PreviewBg", "DisabledPrimaryBg", "DropZoneOutline",
        "SelectedToolBg", "TimelineScrollThumb", "DisabledButtonBorder", "ToggleThumbOff"
    };

    /// <summary>
    /// Each array holds 38 entries, the same count as Keys. An array shorter than Keys makes Apply
    /// throw IndexOutOfRangeException partway through the loop, leaving some brushes already
    /// recoloured. Entries with eight digits, such as the AccentAlphaBrush slot, carry partial
    /// transparency.
    /// </summary>
    private static readonly Dictionary<string, string[]> Palettes = new()
    {
        ["Dark"] = new[]
        { "#1A1A1A","#212121","#252525","#111111","#0F0F0F","#2C2C2C","#333333","#3E3E3E",
          "#00C8D4","#00E5F5","#009BAA","#3300C8D4",
          "#F0F0F0","#A0A0A0","#555555","#0A0A0A","#505050","#2A2A2A","#2E2E2E","#E77979","#4EC94E","#000000","#00C8D4","#808080","#808080","#0A0A0A",
          "#348489","#1D484A","#F0F0F0","#005055",
          "#FFFFFF","#0F0F0F","#2C2C2C","#505050",
          "#3300C8D4","#808080","#505050","#F0F0F0" },
        ["Light"] = new[]
        { "#F0F0F0","#DCDCDC","#E8E8E8","#D8D8D8","#E8E8E8","#FFFFFF","#D8D8D8","#C8C8C8",
          "#17808A","#14717A","#11626A","#3319858C",
          "#1A1A1A","#555555","#8C8C8C","#FFFFFF","#B0B0B0","#D0D0D0","#CCCCCC","#C82121","#2A8C2A","#000000","#006B73","#808080","#808080","#FFFFFF",
          "#568184","#A3C4C7","#F0F0F0","#0A3538",
          "#FFFFFF","#0F0F0F","#D0D0D0","#808080",
          "#6619858C","#747474","#B0B0B0","#555555" },
        ["OLED"] = new[]
        { "#000000","#0A0A0A","#111111","#000000","#000000","#1A1A1A","#222222","#2E2E2E",
          "#FFFFFF","#E0E0E0","#BBBBBB","#33FFFFFF",
          "#FFFFFF","#888888","#444444","#000000","#3C3C3C","#1C1C1C","#1C1C1C","#FF4444","#44FF44","#000000","#C8C8C8","#686868","#686868","#000000",
          "#707070","#343434","#F0F0F0","#666666",
          "#FFFFFF","#000000","#1A1A1A","#3C3C3C",
          "#33FFFFFF","#686868","#3C3C3C","#FFFFFF" },
        ["Noodles"] = new[]
        { "#191715","#211E1B","#26221E","#121110","#100F0E","#2D2925","#37322D","#433D36",
          "#FF8A1F","#FFA64D","#D96A0B","#33FF8A1F",
          "#F2EEE9","#AAA096","#665F57","#1A0D03","#554D45","#302C28","#38332E","#EE7070","#5AC05A","#000000","#FF8A1F","#8B8075","#8B8075","#1A0D03",
          "#9E6D3F","#57391E","#F0F0F0","#66370C",
          "#FFFFFF","#100F0E","#2D2925","#554D45",
          "#33FF8A1F","#8B8075","#554D45","#F2EEE9" },
        ["MintDark"] = new[]
        { "#0D1117","#161B22","#1C2128","#090C10","#0D1117","#21262D","#30363D","#3A4148",
          "#00E5A0","#00FFC0","#00B880","#3300E5A0",
          "#E6EDF3","#858D97","#484F58","#0A0A0A","#444B55","#21262D","#21262D","#F9645D","#3FB950","#000000","#00E5A0","#77818C","#77818C","#0A0A0A",
          "#25836C","#17463E","#F0F0F0","#005C40",
          "#FFFFFF","#0D1117","#21262D","#444B55",
          "#3300E5A0","#77818C","#444B55","#E6EDF3" },
        ["RedDark"] = new[]
        { "#1A1010","#200D0D","#241414","#120808","#140B0B","#2C1A1A","#3A2020","#472B2B",
          "#DE3434","#CA2F2F","#B02020","#33E03434",
          "#F0E8E8","#AA8888","#664444","#FFFFFF","#623B3B","#331A1A","#3A1E1E","#FF8659","#4EC94E","#000000","#E55454","#987474","#987474","#FFFFFF",
          "#A65959","#5E2727","#F0F0F0","#591515",
          "#FFFFFF","#140B0B","#2C1A1A","#623B3B",
          "#33E03434","#987474","#623B3B","#F0E8E8" },
        ["PremierePro"] = new[]
        { "#1E1E1E","#2C2C2C","#252525","#141414","#1A1A1A","#2D2D2D","#3D3D3D","#484848",
          "#3079C2","#2C6EB0","#2864A1","#333E9EFD",
          "#FFFFFF","#AAAAAA","#666666","#FFFFFF","#505050","#383838","#3C3C3C","#E77979","#4EC94E","#000000","#3E9EFD","#818181","#818181","#FFFFFF",
          "#5E7C99","#2B445C","#F0F0F0","#13304E",
          "#FFFFFF","#1A1A1A","#2D2D2D","#505050",
          "#333E9EFD","#818181","#505050","#FFFFFF" },
        ["Discord"] = new[]
        { "#36393F","#202225","#2A2C31","#18191C","#202225","#1E1F22","#3D4047","#484B51",
          "#5865F2","#505CDB","#4752C4","#335865F2",
          "#DCDDDE","#AEB0B4","#4F5660","#FFFFFF","#4F545C","#3A3D44","#3A3D44","#F37E81","#57F287","#000000","#A8B0FF","#858992","#858992","#FFFFFF",
          "#787FBA","#43475A","#F0F0F0","#232861",
          "#FFFFFF","#202225","#2B2C32","#4F545C",
          "#335865F2","#858992","#4F545C","#DCDDDE" },
        ["TwilightBlurple"] = new[]
        { "#1E1F22","#111214","#2A2C31","#0D0E10","#111214","#1E1F22","#35373D","#404249",
          "#5865F2","#505CDB","#4752C4","#335865F2",
          "#DBDEE1","#A0A3AA","#41434A","#FFFFFF","#50545C","#282A2E","#282A2E","#F37E81","#57F287","#000000","#949CF7","#858992","#858992","#FFFFFF",
          "#757CB7","#42465F","#F0F0F0","#232861",
          "#FFFFFF","#111214","#2B2C32","#50545C",
          "#335865F2","#858992","#50545C","#DBDEE1" },
        ["YouTube"] = new[]
        { "#0F0F0F","#212121","#181818","#0A0A0A","#121212","#272727","#2F2F2F","#3D3D3D",
          "#EE0000","#D90000","#CC0000","#33FF0000",
          "#F1F1F1","#AAAAAA","#555555","#FFFFFF","#494949","#272727","#2A2A2A","#FF8659","#00C853","#000000","#FF4A4A","#7C7C7C","#7C7C7C","#FFFFFF",
          "#B15151","#5E2727","#F0F0F0","#5F0000",
          "#FFFFFF","#121212","#272727","#494949",
          "#33FF0000","#7C7C7C","#494949","#F1F1F1" },
        ["Vepox"] = new[]
        { "#121212","#181818","#1C1C1C","#0A0A0A","#0C0C0C","#222222","#2C2C2C","#363636",
          "#9D3BFF","#8E36E7","#7C1FE6","#339D3BFF",
          "#F0F0F0","#A0A0A0","#555555","#FFFFFF","#444444","#242424","#2E2E2E","#E3687F","#4EC98C","#000000","#AF60FF","#727272","#727272","#FFFFFF",
          "#8860AF","#48305F","#F0F0F0","#3F1866",
          "#FFFFFF","#0C0C0C","#222222","#444444",
          "#339D3BFF","#727272","#444444","#F0F0F0" }
    };

    /// <summary>Light when the resolved key is Light.</summary>
    public static bool IsLightPalette(string resolved) => resolved == "Light";
}
