// PLACEHOLDER: replaced by the real PickerService at merge.
namespace MeltaVik.Services;

public static class PickerService
{
    public static Task<string?> PickVideoFileAsync() => throw new NotImplementedException();
}
