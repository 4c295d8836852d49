// PLACEHOLDER: replaced by the real FrameCachePool at merge.
namespace MeltaVik.Services;

public sealed class FrameCachePool
{
    public FrameCachePool(FFmpegService ffmpeg) { }
    public event EventHandler? CacheChanged;
    public FrameCacheService ConfigureMedia(string filePath, TimeSpan duration, double frameRate, int width, int height, bool padToFit = false) => new();
    public void UpdateBudget(int percent) { }
    public void ConfigureWarmupMode(string mode) { }
    public void ConfigureRollingCache(bool enabled) { }
    public void Retain(IEnumerable<string> filePaths) { }
}

public sealed class FrameCacheService
{
    public Task WarmupAsync(CancellationToken ct) => Task.CompletedTask;
}
