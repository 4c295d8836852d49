/*
 * Uploads an exported clip for the signed-in account and returns its link. Before sending, the
 * account's entitlements are fetched: signed out or with an expired session this throws the
 * account's own message, and with no uploads left today it throws the daily-limit message. The
 * chosen host is tried first and the other host is the fallback; when both fail, the error names
 * each host with its own reason ("Catbox: ...; qu.ax: ..."). Progress reports the stage, the host
 * being tried and the percent of the file sent. RemuxForUploadOnlyAsync is the remux that prepares
 * an upload-only export, done by FFmpegService without any network call.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using MeltaVik.Diagnostics;
using MeltaVik.Models;

namespace MeltaVik.Services;

public readonly record struct UploadProgress(UploadStage Stage, UploadHost Host, double Percent);

/// <summary>UsedFallback is true when the link comes from the other host than the one chosen.</summary>
public sealed record UploadResult(string Url, UploadHost Host, bool UsedFallback);

public sealed class UploadService
{
    private const string UploadEndpoint = AccountService.ProductionBaseUrl + "/api/clip/upload";

    /// <summary>
    /// Shared by every upload. The timeout covers a whole file, so it is long; the caller's token
    /// cancels sooner. In capture mode requests go through CaptureBlockedNetwork.
    /// </summary>
    private static readonly HttpClient Http = new(UiCaptureMode.Active
        ? new CaptureBlockedNetwork()
        : new HttpClientHandler())
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    private readonly FFmpegService _ffmpeg;
    private readonly AccountService _account;

    public UploadService(FFmpegService ffmpeg, AccountService account)
    {
        _ffmpeg = ffmpeg;
        _account = account;
    }

    public async Task RemuxForUploadOnlyAsync(string sourcePath, string destinationPath, CancellationToken ct)
    {
        await _ffmpeg.RemuxAsync(sourcePath, destinationPath, ct);
        // PerfScenarioRunner's upload-prep scenario waits for this marker.
        PerfTrace.Mark("upload_remux_done");
    }

    public async Task<UploadResult> UploadAsync(
        string filePath,
        UploadHost host,
        IProgress<UploadProgress>? progress = null,
        CancellationToken ct = default)
    {
        progress?.Report(new UploadProgress(UploadStage.Preparing, host, 0));
        var entitlements = await _account.GetEntitlementsAsync(ct);
        // A null remainder means no daily limit.
        if (entitlements.UploadsRemaining <= 0)
        {
            throw new InvalidOperationException(
                $"You have used all {entitlements.DailyUploadLimit} uploads for today. Try again tomorrow.");
        }

        await using var file = File.OpenRead(filePath);
        var failures = new List<string>();
        foreach (var candidate in Enum.GetValues<UploadHost>().OrderBy(h => h != host))
        {
            try
            {
                file.Position = 0;
                var url = await SendAsync(file, Path.GetFileName(filePath), candidate, progress, ct);
                return new UploadResult(url, candidate, candidate != host);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested &&
                ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                // Without the caller's cancellation, a cancelled send is the client timeout.
                failures.Add($"{HostName(candidate)}: " +
                    (ex is TaskCanceledException ? "the request timed out." : ex.Message));
            }
        }
        throw new InvalidOperationException(string.Join("; ", failures));
    }

    private async Task<string> SendAsync(
        FileStream file, string fileName, UploadHost host, IProgress<UploadProgress>? progress, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post,
            $"{AccountService.ApiUrl(UploadEndpoint)}?host={host.ToString().ToLowerInvariant()}" +
            $"&name={Uri.EscapeDataString(fileName)}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _account.Token);
        request.Content = new ProgressContent(file,
            percent => progress?.Report(new UploadProgress(UploadStage.Uploading, host, percent)));
        using var response = await Http.SendAsync(request, ct);
        // Error replies carry a short reason in JSON; anything else falls back to the status code.
        var reply = response.Content.Headers.ContentType?.MediaType == "application/json"
            ? await response.Content.ReadFromJsonAsync<UploadReply>(ct)
            : null;
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                reply?.Message ?? $"the server returned an error ({(int)response.StatusCode}).");
        }
        return reply?.Url ?? throw new InvalidOperationException("the server returned no link.");
    }

    internal static string HostName(UploadHost host) => host switch
    {
        UploadHost.Quax => "qu.ax",
        _ => host.ToString(),
    };

    private sealed record UploadReply(string? Url, string? Message);

    /// <summary>
    /// Streams the file as the request body and reports the percent sent after each chunk.
    /// </summary>
    private sealed class ProgressContent : HttpContent
    {
        private readonly FileStream _file;
        private readonly Action<double> _report;

        public ProgressContent(FileStream file, Action<double> report)
        {
            _file = file;
            _report = report;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context) =>
            SerializeToStreamAsync(stream, context, default);

        protected override async Task SerializeToStreamAsync(
            Stream stream, System.Net.TransportContext? context, CancellationToken cancellationToken)
        {
            var buffer = new byte[81920];
            long sent = 0;
            int read;
            while ((read = await _file.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                sent += read;
                _report(100.0 * sent / _file.Length);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _file.Length;
            return true;
        }
    }
}
