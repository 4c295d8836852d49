// PLACEHOLDER: replaced by the real UpdateService at merge.
namespace MeltaVik.Services;

public class UpdateService
{
    public static Version CurrentVersion => throw new NotImplementedException();
}
