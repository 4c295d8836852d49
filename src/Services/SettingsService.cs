/*
 * Loads and saves AppSettings as JSON in the roaming app folder, caching one instance per process
 * behind a static lock. Load reads the file only on the first call. A missing or unparsable file
 * yields defaults, and the unparsable case is flagged so the next Save first copies the old file
 * aside. Save replaces the cache and writes through a temporary file that is then moved into
 * place. While UiCaptureMode is active, Load returns that mode's settings and Save does nothing.
 */
using MeltaVik.Diagnostics;
using MeltaVik.Models;
using System.Text.Json;

namespace MeltaVik.Services
{
    public class SettingsService
    {
        private static readonly object CacheGate = new();
        /// <summary>
        /// Static, so it is shared by every SettingsService instance. Callers get the same object
        /// back, so changes made to it show up in later Load calls even before Save.
        /// </summary>
        private static AppSettings? CachedSettings;
        private static bool UnreadableSettings;
        private static readonly string SettingsFolder = AppPaths.RoamingAppFolder;
        private static readonly string SettingsPath = Path.Combine(SettingsFolder, "settings.json");
        private static readonly JsonSerializerOptions LoadOptions = new() { PropertyNameCaseInsensitive = true };
        private static readonly JsonSerializerOptions SaveOptions = new() { WriteIndented = true };

        public AppSettings Load()
        {
            if (UiCaptureMode.Active) return UiCaptureMode.Settings;

            lock (CacheGate)
            {
                if (CachedSettings != null) return CachedSettings;
                try
                {
                    if (!File.Exists(SettingsPath))
                        return CachedSettings = new AppSettings();
                    var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), LoadOptions);
                    // A file holding the JSON literal null is treated the same as an unparsable
                    // one.
                    if (settings == null)
                        throw new JsonException("Settings contain null.");
                    return CachedSettings = settings;
                }
                catch (Exception)
                {
                    UnreadableSettings = true;
                    return CachedSettings = new AppSettings();
                }
            }
        }

        public void Save(AppSettings settings)
        {
            if (UiCaptureMode.Active) return;
            lock (CacheGate)
            {
                if (UnreadableSettings)
                {
                    // Keep a copy of the unreadable file before it is overwritten.
                    var corrupt = Path.Combine(SettingsFolder, $"settings.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}.json");
                    // Names have one-second resolution, as in
                    // settings.corrupt-yyyyMMdd-HHmmss.json. If that name is already taken, a GUID
                    // suffix keeps both copies.
                    if (File.Exists(corrupt))
                        corrupt = Path.Combine(SettingsFolder, $"settings.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");
                    try
                    {
                        // If the settings file has gone there is nothing to keep, so that case is
                        // ignored. Other copy failures propagate and leave the flag set for the
                        // next Save.
                        File.Copy(SettingsPath, corrupt);
                    }
                    catch (FileNotFoundException)
                    {
                    }
                    UnreadableSettings = false;
                }

                CachedSettings = settings;
                Directory.CreateDirectory(SettingsFolder);
                var json = JsonSerializer.Serialize(settings, SaveOptions);
                var tmp = Path.Combine(SettingsFolder, $"settings.{Guid.NewGuid():N}.tmp");
                try
                {
                    File.WriteAllText(tmp, json);
                    // The settings file is replaced by a single move rather than written in place,
                    // so a failed write leaves the previous file intact.
                    File.Move(tmp, SettingsPath, overwrite: true);
                }
                finally
                {
                    // The temp file remains only if the move did not happen, so this removes it
                    // only in that case.
                    if (File.Exists(tmp)) File.Delete(tmp);
                }
            }
        }
    }
}
