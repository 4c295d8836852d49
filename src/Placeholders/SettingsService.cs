// PLACEHOLDER: replaced by the real SettingsService at merge.
using MeltaVik.Models;

namespace MeltaVik.Services;

public class SettingsService
{
    public AppSettings Load() => throw new NotImplementedException();
}
