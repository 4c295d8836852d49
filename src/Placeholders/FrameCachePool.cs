// PLACEHOLDER: replaced by the real FrameCachePool at merge.
namespace MeltaVik.Services;

public sealed class FrameCachePool
{
    public event EventHandler? CacheChanged;
    public FrameCacheService? TryGet(string filePath) => throw new NotImplementedException();
    public FrameCacheService ConfigureMedia(string filePath, TimeSpan duration, double frameRate, int width, int height, bool padToFit = false) => throw new NotImplementedException();
    public void ConfigureRollingCache(bool enabled) => throw new NotImplementedException();
}
