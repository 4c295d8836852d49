// PLACEHOLDER: replaced by the real UpdateService at merge.
namespace MeltaVik.Services;

public sealed class UpdateService
{
    public static Version CurrentVersion => new(1, 0, 0);
    public Task<(Version Version, string? Notes)?> CheckForUpdateAsync(CancellationToken ct = default) => Task.FromResult<(Version, string?)?>(null);
    public Task DownloadAndInstallAsync(Version version, CancellationToken ct = default) => Task.CompletedTask;
}
