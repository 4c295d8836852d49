// PLACEHOLDER: replaced by the real FFmpegService at merge.
namespace MeltaVik.Services;

public sealed class FFmpegService
{
    public FFmpegService() {}
    public Task RemuxAsync(string inputPath, string outputPath, CancellationToken ct) => throw new NotImplementedException();
}
