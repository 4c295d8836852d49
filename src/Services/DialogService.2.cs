using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MeltaVik.Views;

namespace MeltaVik.Services;

public static class DialogService
{
    private static readonly SemaphoreSlim DialogGate = new(1, 1);

    public static XamlRoot? XamlRoot { get; set; }

    public static Func<Task>? PrepareToShowAsync { get; set; }

    public static Task ShowInfoAsync(string title, string message) => ShowAsync(title, message);

    public static Task ShowWarningAsync(string title, string message) => ShowAsync(title, message);

    public static Task ShowErrorAsync(string title, string message) => ShowAsync(title, message);

    public static async Task<bool> ConfirmAsync(string title, string message)
    {
        // With no XamlRoot, nothing can be shown, so the answer defaults to "No" rather than a
        // silent yes.
        if (XamlRoot is null)
        {
            return false;
        }

        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = "Yes",
            CloseButtonText = "No",
            DefaultButton = ContentDialogButton.Primary,
            PrimaryButtonStyle = AppButtonStyle("PrimaryButton"),
            CloseButtonStyle = AppButtonStyle("SecondaryButton"),
            XamlRoot = XamlRoot
        };

        Theme(dialog);
        var result = await ShowDialogAsync(dialog);
        return result == ContentDialogResult.Primary;
    }

    public static async Task<bool> ConfirmRestoreSessionAsync(string fileName)
    {
        if (XamlRoot is null)
        {
            return false;
        }

        var dialog = new RestoreSessionDialog(fileName)
        {
            XamlRoot = XamlRoot
        };
        // The result of ShowAsync is not used here; the custom dialog records the user's choice in
        // Accepted.
        await ShowDialogAsync(dialog);
        return dialog.Accepted;
    }

    public static async Task<bool> ConfirmUpdateAsync(Version currentVersion, Version latestVersion, string? releaseNotes)
    {
        if (XamlRoot is null)
        {
            return false;
        }

        var dialog = new UpdateAvailableDialog(currentVersion, latestVersion, releaseNotes)
        {
            XamlRoot = XamlRoot
        };
        await ShowDialogAsync(dialog);
        return dialog.Accepted;
    }

    private static async Task ShowAsync(string title, string message)
    {
        if (XamlRoot is null)
        {
            return;
        }

        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close,
            CloseButtonStyle = AppButtonStyle("SecondaryButton"),
            XamlRoot = XamlRoot
        };

        Theme(dialog);
        await ShowDialogAsync(dialog);
    }

    private static async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        // The gate lets only one dialog be open at a time, because WinUI allows a single
        // ContentDialog per XamlRoot. Later callers wait here until the earlier dialog closes.
        await DialogGate.WaitAsync();
        try
        {
            if (PrepareToShowAsync is not null)
            {
                // The hook runs inside the gate, so it is called once for each dialog, right
                // before that dialog shows.
                await PrepareToShowAsync();
            }

            // XamlRoot is read again after waiting, since it may have been cleared while this call
            // was queued. In that case the dialog is skipped and reported as None.
            if (XamlRoot is null)
            {
                return ContentDialogResult.None;
            }

            dialog.XamlRoot = XamlRoot;
            return await dialog.ShowAsync();
        }
        finally
        {
            // Released in finally so that a throwing hook or ShowAsync does not leave the gate
            // held and block every later dialog.
            DialogGate.Release();
        }
    }

    /// <summary>
    /// Each brush is applied only when its resource exists and is a Brush. The 1px border is set
    /// only together with the border brush.
    /// </summary>
    private static void Theme(ContentDialog dialog)
    {
        if (AppBrush("PanelBg") is Brush background)
        {
            dialog.Background = background;
        }

        if (AppBrush("TextPrimary") is Brush foreground)
        {
            dialog.Foreground = foreground;
        }

        if (AppBrush("Border") is Brush border)
        {
            dialog.BorderBrush = border;
            dialog.BorderThickness = new Thickness(1);
        }

        dialog.CornerRadius = new CornerRadius(8);
    }

    private static Style? AppButtonStyle(string key)
    {
        return AppResource(key) as Style;
    }

    private static Brush? AppBrush(string key)
    {
        return AppResource(key) as Brush;
    }

    /// <summary>
    /// App-level resources are checked first, then each merged dictionary in order, and the first
    /// match wins. Returns null when the key is missing, and callers then keep the platform default
    /// style or brush.
    /// </summary>
    private static object? AppResource(string key)
    {
        var resources = Application.Current.Resources;
        if (resources.TryGetValue(key, out var value))
        {
            return value;
        }

        foreach (var dictionary in resources.MergedDictionaries)
        {
            if (dictionary.TryGetValue(key, out value))
            {
                return value;
            }
        }

        return null;
    }
}
