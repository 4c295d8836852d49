// PLACEHOLDER: replaced by the real FrameCacheService at merge.
namespace MeltaVik.Services;

public sealed class FrameCacheService
{
    public int FrameWidth { get; }
    public int FrameHeight { get; }
    /// <summary>
    /// Copies the cached BGRA frame (FrameWidth x FrameHeight x 4 bytes) showing at time into
    /// buffer, reallocating it when its length differs; false when that frame is not cached.
    /// </summary>
    public bool TryCopyFrame(TimeSpan time, ref byte[]? buffer) => throw new NotImplementedException();
}
