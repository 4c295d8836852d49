// PLACEHOLDER: replaced by the real FrameCachePool at merge.
namespace MeltaVik.Services;

public sealed class FrameCachePool
{
}
