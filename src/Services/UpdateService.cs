/*
 * Checks the update server for a newer MeltaVik and installs it. CheckForUpdateAsync asks for the
 * latest version, its release notes and the installer link, and returns them only when that
 * version is newer than the running one (CurrentVersion, the assembly version). After the user
 * accepts (DialogService.ConfirmUpdateAsync), DownloadAndStartInstallerAsync fetches the installer
 * into the temp folder and starts it; the caller then closes the window (MainWindow.CloseForUpdate)
 * so the installer can replace the app.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using MeltaVik.Diagnostics;

namespace MeltaVik.Services;

public sealed record UpdateInfo(Version Version, string? Notes, string InstallerUrl);

public sealed class UpdateService
{
    private const string LatestEndpoint = AccountService.ProductionBaseUrl + "/api/meltavik/latest";

    /// <summary>
    /// The timeout also covers the installer download. In capture mode requests go through
    /// CaptureBlockedNetwork.
    /// </summary>
    private static readonly HttpClient Http = new(UiCaptureMode.Active
        ? new CaptureBlockedNetwork()
        : new HttpClientHandler())
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    public static Version CurrentVersion { get; } =
        typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0);

    /// <summary>Null when the server's latest version is not newer than CurrentVersion.</summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var latest = await Http.GetFromJsonAsync<LatestRelease>(AccountService.ApiUrl(LatestEndpoint), ct)
            ?? throw new InvalidOperationException("The update server returned an empty response.");
        var version = Version.Parse(latest.Version);
        return version > CurrentVersion ? new UpdateInfo(version, latest.Notes, latest.Url) : null;
    }

    public async Task DownloadAndStartInstallerAsync(UpdateInfo update, CancellationToken ct = default)
    {
        var folder = Path.Combine(AppPaths.TempFolder, "updates");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"MeltaVik-Setup-{update.Version}.exe");
        await using (var source = await Http.GetStreamAsync(update.InstallerUrl, ct))
        await using (var target = File.Create(path))
        {
            await source.CopyToAsync(target, ct);
        }
        using var installer = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private sealed record LatestRelease(string Version, string? Notes, string Url);
}
