// PLACEHOLDER: replaced by the real AccountService at merge.
namespace MeltaVik.Services;

public sealed class AccountService { }
