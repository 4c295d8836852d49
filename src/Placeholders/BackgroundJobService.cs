// PLACEHOLDER: replaced by the real BackgroundJobService at merge.
namespace MeltaVik.Services;

public sealed class BackgroundJobService
{
    public Task<IDisposable> EnqueueAsync(string title, CancellationToken ct) => throw new NotImplementedException();
    public void Report(string title, string detail, double percent, bool indeterminate) { }
}
