// PLACEHOLDER: replaced by the real UploadService at merge.
using MeltaVik.Models;

namespace MeltaVik.Services;

public readonly record struct UploadProgress(UploadStage Stage, UploadHost Host, double Percent);

public sealed record UploadResult(string Url, UploadHost Host, bool UsedFallback);

public sealed class UploadService
{
    public UploadService(FFmpegService ffmpeg, AccountService account) { }
    public Task<UploadResult> UploadAsync(string filePath, UploadHost host,
        IProgress<UploadProgress>? progress = null, CancellationToken ct = default) => throw new NotImplementedException();
}
