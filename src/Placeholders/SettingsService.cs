// PLACEHOLDER: replaced by the real SettingsService at merge.
using MeltaVik.Models;

namespace MeltaVik.Services;

public class SettingsService
{
    private static AppSettings? _cached;
    public AppSettings Load() => _cached ??= new AppSettings();
    public void Save(AppSettings settings) => _cached = settings;
}
