// PLACEHOLDER: replaced by the real DialogCoordinator at merge.
namespace MeltaVik.Services;

public static class DialogCoordinator
{
    public static IDisposable BeginScope() => throw new NotImplementedException();
    public static Task WaitForAllClosedAsync() => throw new NotImplementedException();
}
