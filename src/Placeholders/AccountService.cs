// PLACEHOLDER: replaced by the real AccountService at merge.
namespace MeltaVik.Services;

public sealed class AccountService
{
    public event Action? Changed;
    public bool IsSignedIn => false;
    public Task<ClipEntitlements> GetEntitlementsAsync(CancellationToken ct = default) => throw new NotImplementedException();
}

public sealed class ClipEntitlements
{
    public bool IsPro { get; set; }
    public int? DailyUploadLimit { get; set; }
    public int? UploadsRemaining { get; set; }
}
