/*
 * The user's preferences, saved as JSON by SettingsService: update checks, hardware decoding, the
 * theme palette, the frame cache's share of RAM and warm-up behaviour, and the main window's
 * last bounds. Null window bounds mean the window has not been placed yet.
 */
namespace MeltaVik.Models;

public class AppSettings
{
    public bool AutoCheckUpdates { get; set; } = true;
    public bool HardwareAcceleration { get; set; } = true;
    /// <summary>A ThemePalettes name; any other value follows the system setting.</summary>
    public string Theme { get; set; } = "";
    /// <summary>Share of physical RAM the frame caches may use, 10 to 90.</summary>
    public int CacheRamPercent { get; set; } = 50;
    public string? CacheWarmupMode { get; set; }
    public bool RollingCache { get; set; }
    public int? WindowX { get; set; }
    public int? WindowY { get; set; }
    public int? WindowWidth { get; set; }
    public int? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
}
