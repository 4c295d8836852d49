/*
 * Turns the Effects state into an ffmpeg -vf chain in source pixels: crop first (from the
 * normalised CropSettings rectangle, rounded down to even sizes as CropSizeLabel shows), then the
 * colour adjustments (eq, vibrance, unsharp) that differ from neutral, then one drawtext per text
 * layer placed as the preview draws it. Text passes three escaping levels: drawtext's own
 * expansion, the filter option parser and the filtergraph parser.
 */
using System.Globalization;
using System.Text;
using MeltaVik.Models;

namespace MeltaVik.Services;

public class FilterService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Returns the -vf chain for the given state, or "" when nothing applies.</summary>
    public string BuildVfChain(FilterPreset preset, CropSettings? crop, IEnumerable<TextOverlay> overlays, int srcW, int srcH)
    {
        var filters = new List<string>();
        int frameW = srcW, frameH = srcH;
        if (crop is { IsDefault: false })
        {
            frameW = (int)(srcW * crop.W) / 2 * 2;
            frameH = (int)(srcH * crop.H) / 2 * 2;
            filters.Add($"crop={frameW}:{frameH}:{(int)(srcW * crop.X)}:{(int)(srcH * crop.Y)}");
        }

        var eq = new List<string>();
        if (preset.Brightness != FilterPreset.NeutralBrightness) eq.Add("brightness=" + Num(preset.Brightness));
        if (preset.Contrast != FilterPreset.NeutralContrast) eq.Add("contrast=" + Num(preset.Contrast));
        if (preset.Saturation != FilterPreset.NeutralSaturation) eq.Add("saturation=" + Num(preset.Saturation));
        if (preset.Gamma != FilterPreset.NeutralGamma) eq.Add("gamma=" + Num(preset.Gamma));
        if (eq.Count > 0) filters.Add("eq=" + string.Join(':', eq));
        if (preset.Vibrance != FilterPreset.NeutralVibrance) filters.Add("vibrance=intensity=" + Num(preset.Vibrance));
        if (preset.Sharpness != FilterPreset.NeutralSharpness) filters.Add("unsharp=5:5:" + Num(preset.Sharpness));

        foreach (var overlay in overlays)
        {
            if (string.IsNullOrWhiteSpace(overlay.Text)) continue;
            filters.Add("drawtext=" + EscapeGraph(DrawTextOptions(overlay, frameH)));
        }
        return string.Join(',', filters);
    }

    /// <summary>
    /// Size is a fraction of the frame height; X and Y are fractions of the free travel, so 0 is
    /// flush left/top and 1 flush right/bottom, as PreviewOverlay draws the caption.
    /// </summary>
    private static string DrawTextOptions(TextOverlay overlay, int frameH)
    {
        int fontSize = Math.Max(6, (int)Math.Round(frameH * overlay.Size));
        var options = new StringBuilder()
            .Append("text=").Append(EscapeOption(overlay.Text.Replace("\\", "\\\\").Replace("%", "\\%")))
            .Append(":fontsize=").Append(fontSize)
            .Append(":fontcolor=").Append(FfmpegColor(overlay.Color))
            .Append(":x=(w-text_w)*").Append(Num(overlay.X))
            .Append(":y=(h-text_h)*").Append(Num(overlay.Y));
        if (overlay.HasOutline)
            options.Append(":borderw=").Append(Math.Max(1, (int)Math.Round(fontSize * 0.07))).Append(":bordercolor=black@0.85");
        if (overlay.HasBox)
            options.Append(":box=1:boxcolor=black@0.45:boxborderw=").Append((int)Math.Round(fontSize * 0.25));
        if (overlay.IsTimed)
            options.Append(":enable=between(t,").Append(Num(overlay.Start)).Append(',').Append(Num(overlay.End)).Append(')');
        return options.ToString();
    }

    /// <summary>#RRGGBB or #AARRGGBB to ffmpeg's 0xRRGGBB[AA]; anything else is white.</summary>
    private static string FfmpegColor(string color)
    {
        string hex = color.Trim().TrimStart('#');
        if (!uint.TryParse(hex, NumberStyles.HexNumber, Inv, out _)) return "white";
        return hex.Length switch
        {
            6 => "0x" + hex,
            8 => "0x" + hex[2..] + hex[..2],
            _ => "white",
        };
    }

    private static string Num(double value) => value.ToString("0.####", Inv);

    // Option level: the option parser splits on ':' and honours quotes and backslashes.
    private static string EscapeOption(string value) => Escape(value, "\\':");

    // Graph level: the filtergraph parser splits on , ; [ ] and honours quotes and backslashes.
    private static string EscapeGraph(string value) => Escape(value, "\\'[],;");

    private static string Escape(string value, string special)
    {
        var sb = new StringBuilder(value.Length);
        foreach (char c in value)
        {
            if (special.Contains(c)) sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }
}
