/*
 * Shows the app's dialogs one at a time and skips them during automated performance runs. Each
 * public helper returns a default when PerfScenarioRunner.Active is set or XamlRoot is unset.
 * Otherwise it hands its dialog to ShowDialogAsync, which holds a single-slot gate while it runs
 * the PrepareToShowAsync hook and shows the dialog inside a DialogCoordinator scope. Confirmation
 * answers are read from the dialog's own flags after it closes. Message and confirm dialogs take
 * the app palette through Theme (DialogService.Theme.cs).
 */
using MeltaVik.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Services;

/// <summary>
/// Centralized ContentDialog helpers.
/// </summary>
public static partial class DialogService
{
    /// <summary>
    /// ContentDialog.ShowAsync throws if another dialog appears while a previous
    /// one is open. Dialogs are therefore shown serially.
    /// </summary>
    private static readonly SemaphoreSlim DialogGate = new(1, 1);

    /// <summary>
    /// Main window XamlRoot.
    /// </summary>
    public static XamlRoot? XamlRoot { get; set; }

    /// <summary>
    /// Invoked before each dialog is shown.
    /// </summary>
    public static Func<Task>? PrepareToShowAsync { get; set; }

    public static Task ShowInfoAsync(string title, string message)
        => PerfScenarioRunner.Active ? Task.CompletedTask : ShowAsync(title, message);

    public static Task ShowWarningAsync(string title, string message)
        => PerfScenarioRunner.Active ? Task.CompletedTask : ShowAsync(title, message);

    public static Task ShowErrorAsync(string title, string message)
        => PerfScenarioRunner.Active ? Task.CompletedTask : ShowAsync(title, message);

    public static async Task<bool> ConfirmAsync(
        string title, string message, string affirmativeText = "Yes", string negativeText = "No")
    {
        // In a performance run nothing is shown and the answer counts as declined.
        if (PerfScenarioRunner.Active) return false;
        // With no XamlRoot, nothing can be shown, so the answer defaults to "No" rather than a
        // silent yes.
        if (XamlRoot is null) return false;

        var dialog = new MessageDialog(title, message, true, affirmativeText, negativeText);
        Theme(dialog);
        await ShowDialogAsync(dialog);
        return dialog.Accepted;
    }

    public static async Task<bool?> ConfirmRestoreSessionAsync(string fileName, string? savedText = null, string? summaryText = null)
    {
        if (PerfScenarioRunner.Active) return false;
        if (XamlRoot is null) return false;

        var dialog = new RestoreSessionDialog(fileName, savedText, summaryText)
        {
            XamlRoot = XamlRoot
        };
        await ShowDialogAsync(dialog);
        // True when accepted, false when discarded, and null when the dialog closed with neither
        // flag set; the skipped cases above also return false, the same as a discard.
        return dialog.Accepted ? true : dialog.Discarded ? false : null;
    }

    public static async Task<bool> ConfirmUpdateAsync(Version currentVersion, Version latestVersion, string? releaseNotes)
    {
        if (PerfScenarioRunner.Active) return false;
        if (XamlRoot is null) return false;

        var dialog = new UpdateAvailableDialog(currentVersion, latestVersion, releaseNotes)
        {
            XamlRoot = XamlRoot
        };
        await ShowDialogAsync(dialog);
        return dialog.Accepted;
    }

    // ---- Internals ----

    private static async Task ShowAsync(string title, string message)
    {
        if (XamlRoot is null) return;

        var dialog = new MessageDialog(title, message, false, null, null);
        Theme(dialog);
        await ShowDialogAsync(dialog);
    }

    private static async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        await DialogGate.WaitAsync();
        try
        {
            // Awaited while the gate is held, so the hook never overlaps another dialog.
            if (PrepareToShowAsync is not null)
                await PrepareToShowAsync();

            // Checked again because XamlRoot is a settable static and may have changed while
            // waiting on the gate or the hook.
            if (XamlRoot is null)
                return ContentDialogResult.None;

            using var scope = DialogCoordinator.BeginScope();
            dialog.XamlRoot = XamlRoot;
            return await dialog.ShowAsync();
        }
        finally
        {
            // Released in finally so a dialog that throws does not block every later one.
            DialogGate.Release();
        }
    }
}
