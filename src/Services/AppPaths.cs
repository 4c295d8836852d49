/*
 * Resolves the per-user folders the app writes to. With no data-root environment variable they sit
 * under the system roaming, local and temp folders; with one, they all move into Roaming, Local
 * and Temp subfolders of that root.
 */
using System.IO;

namespace MeltaVik.Services;

public static class AppPaths
{
    /// <summary>
    /// Read once at type initialization, so later changes to the variable are not seen.
    /// NormalizeRoot strips whitespace and quotes, and an unusable value counts as no override.
    /// </summary>
    private static readonly string? OverriddenRoot = NormalizeRoot(
        Environment.GetEnvironmentVariable("QUATEFEN_DATA_ROOT"));

    public static bool IsDataRootOverridden => OverriddenRoot is not null;
    public static string? DataRoot => OverriddenRoot;

    private static string RoamingRoot =>
        OverriddenRoot is null
            ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : Path.Combine(OverriddenRoot, "Roaming");
    private static string LocalRoot =>
        OverriddenRoot is null
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Path.Combine(OverriddenRoot, "Local");

    public static string RoamingAppFolder =>
        Path.Combine(RoamingRoot, "MeltaVik");
    public static string LocalAppFolder =>
        Path.Combine(LocalRoot, "MeltaVik");
    public static string LogsFolder => Path.Combine(LocalAppFolder, "logs");
    public static string ThumbnailCacheFolder =>
        Path.Combine(LocalAppFolder, "thumbnail-cache");
    public static string FfmpegFolder => Path.Combine(LocalAppFolder, "ffmpeg");
    public static string TempFolder =>
        OverriddenRoot is null ? Path.GetTempPath() : Path.Combine(OverriddenRoot, "Temp");

    /// <summary>
    /// Always false without an override. The trailing separator stops a sibling folder whose name
    /// merely starts with the app folder's name from matching, and the app folder itself, given
    /// without a trailing separator, does not match.
    /// </summary>
    public static bool IsInsideIsolatedLocalFolder(string path)
    {
        if (OverriddenRoot is null || string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var root = Path.GetFullPath(LocalAppFolder) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(
                root, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static string? NormalizeRoot(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try { return Path.GetFullPath(value.Trim().Trim('"')); }
        catch { return null; }
    }
}
