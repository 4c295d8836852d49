// PLACEHOLDER: replaced by the real UploadService at merge.
using MeltaVik.Models;

namespace MeltaVik.Services;

public sealed class UploadService
{
    public UploadService(FFmpegService ffmpeg, AccountService account) { }
    public Task<(string Url, UploadHost Host)> UploadAsync(string filePath, UploadHost host,
        IProgress<(UploadStage Stage, double Percent)>? progress, CancellationToken ct) => throw new NotImplementedException();
}
