// PLACEHOLDER: replaced by the real FFmpegService at merge.
using MeltaVik.Models;

namespace MeltaVik.Services;

public sealed class FFmpegService
{
    public Task EnsureFfmpegAvailableAsync() => Task.CompletedTask;
    public Task<ClipProject> ProbeAsync(string path, CancellationToken ct) => throw new NotImplementedException();
    public Task<IReadOnlyList<ThumbnailCacheService.CachedThumbnail>> ExtractThumbnailsAsync(ClipProject clip, int count, int width, CancellationToken ct) => throw new NotImplementedException();
    public Task<float[][]> ComputeAudioPeaksAsync(ClipProject clip, CancellationToken ct) => throw new NotImplementedException();
}
