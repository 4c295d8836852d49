// PLACEHOLDER: replaced by the real AccountService at merge.
namespace MeltaVik.Services;

public sealed class AccountService
{
    public event Action? Changed;
    public bool IsSignedIn => false;
    public bool IsPro { get; private set; }
    public Task RefreshAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task<bool> SignInAsync(CancellationToken ct = default) => Task.FromResult(false);
}
