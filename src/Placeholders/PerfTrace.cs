// PLACEHOLDER: replaced by the real PerfTrace at merge.
namespace MeltaVik.Services;

public static class PerfTrace
{
    public static void Initialize() { }
    public static void Mark(string name, object? data = null) { }
}
