// PLACEHOLDER: replaced by the real AccountService at merge.
namespace MeltaVik.Services;

public class AccountService
{
    public void ApplyProForScenario() { }
}
