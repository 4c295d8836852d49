// PLACEHOLDER: replaced by the real StartupProfiler at merge.
namespace MeltaVik.Services;

public static class StartupProfiler
{
    public static double ElapsedMilliseconds => throw new NotImplementedException();
    public static IDisposable Measure(string name) => throw new NotImplementedException();
    public static void Mark(string message) => throw new NotImplementedException();
    public static void FlushSoon(string reason) => throw new NotImplementedException();
}
