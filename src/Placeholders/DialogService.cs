// PLACEHOLDER: replaced by the real DialogService at merge.
using Microsoft.UI.Xaml;

namespace MeltaVik.Services;

public static class DialogService
{
    public static XamlRoot? XamlRoot { get; set; }
    public static Func<Task>? PrepareToShowAsync { get; set; }
    public static Task ShowWarningAsync(string title, string message) => throw new NotImplementedException();
    public static Task ShowErrorAsync(string title, string message) => throw new NotImplementedException();
    public static Task<bool> ConfirmAsync(string title, string message, string affirmativeText = "Yes", string negativeText = "No") => throw new NotImplementedException();
}
