/*
 * Runs one dialog through a capture pass. It shows the dialog, waits for Opened, then runs checks
 * chosen by dialog type on brushes, initial focus, header alignment, close-button visual states
 * and control heights. Screenshots go through SaveAsync and JSON measurements go under _output.
 * Any failure is caught, the dialog is closed and its ShowAsync task awaited, and only then is the
 * failure rethrown with its original stack.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using MeltaVik.Services;
using MeltaVik.ViewModels;
using MeltaVik.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace MeltaVik.Diagnostics;

internal static partial class UiCaptureMode
{
    private static async Task CaptureDialogAsync(
        FrameworkElement root,
        ContentDialog dialog,
        string name,
        Func<ContentDialog, Task>? additional = null)
    {
        // Vertical centre in root coordinates: the element's top Y plus half its ActualHeight, so
        // a top of 40 with a height of 32 gives 56.
        double CenterY(FrameworkElement element) =>
            element.TransformToVisual(root).TransformPoint(default).Y + element.ActualHeight / 2d;

        dialog.XamlRoot = root.XamlRoot;
        // The scope stays held for the whole method, including closing the dialog and the final
        // settle.
        using var dialogScope = DialogCoordinator.BeginScope();
        var opened = new TaskCompletionSource();
        // The handler is attached before ShowAsync so Opened cannot be missed, and TrySetResult
        // ignores any repeat raise.
        dialog.Opened += (_, _) => opened.TrySetResult();
        // Not awaited here: it completes only when the dialog closes, which happens after the
        // checks.
        var result = dialog.ShowAsync();
        Exception? failure = null;
        try
        {
            // After 10 seconds WaitAsync throws a TimeoutException, which is caught like any check
            // failure, so the dialog is still closed.
            await opened.Task.WaitAsync(TimeSpan.FromSeconds(10));
            if (dialog is UploadProgressDialog { DataContext: UploadProgressViewModel progress })
            {
                await SettleAsync();
                dialog.UpdateLayout();
                var bar = Descendants(dialog).OfType<ProgressBar>().Single();
                // The percent label is found as the only TextBlock with font size 22, and Single
                // throws if there is none or more than one.
                var percent = Descendants(dialog).OfType<TextBlock>().Single(t => t.FontSize == 22d);
                // Because && binds tighter than ||, a shown percent fails when the bar value
                // differs from ProgressPercent, or when ProgressPercent is 42 but the text lacks
                // "42".
                if ((bar.Visibility == Visibility.Visible) != progress.ShowProgressBar
                    || (percent.Visibility == Visibility.Visible) != progress.ShowPercent
                    || (progress.ShowPercent && (bar.Value != progress.ProgressPercent || !percent.Text.Contains("42")
                        && progress.ProgressPercent == 42)))
                    throw new InvalidOperationException("Upload progress visibility or value changed.");
            }
            await SettleAsync();
            // The body brush is compared by reference with the PanelBg resource, so an
            // equal-coloured but different brush also fails.
            if (Descendants(dialog).OfType<ScrollViewer>().Single(static s => s.Name == "ContentScrollViewer").Content is not Grid body
                || body.Background != Application.Current.Resources["PanelBg"])
                throw new InvalidOperationException("Dialog body must use PanelBg without the SDK overlay tint.");
            // Taken before the focus and hover checks so the image shows the dialog's resting
            // state.
            await SaveAsync(root, name);
            if (dialog is FeedbackDialog or UpdateAvailableDialog)
            {
                await SettleAsync();
                var expected = dialog is FeedbackDialog ? "SubjectInput" : "NotNowButton";
                var focused = FocusManager.GetFocusedElement(root.XamlRoot) as FrameworkElement;
                if (focused?.Name != expected) throw new InvalidOperationException(
                    $"Dialog initial focus: {focused?.GetType().Name}/{focused?.Name}, expected {expected}.");
                // focused cannot be null here, because its Name already matched expected.
                File.WriteAllText(Path.Combine(_output, $"{name}-focus.json"), JsonSerializer.Serialize(new { focused = focused!.Name }));
            }
            if (dialog is ExportDialog or FeedbackDialog or UpdateAvailableDialog or RestoreSessionDialog)
            {
                var buttons = Descendants(dialog).OfType<Button>();
                var close = buttons.Single(static b => AutomationProperties.GetName(b) == "Close");
                var title = Descendants(dialog).OfType<TextBlock>().Single(static t => t.Style == Application.Current.Resources["DialogTitleText"]);
                // Allows 1 pixel of difference, so centres of 24.0 and 24.8 pass.
                if (Math.Abs(CenterY(title) - CenterY(close)) > 1d) throw new InvalidOperationException("Dialog title and close must share a vertical center.");
                File.WriteAllText(Path.Combine(_output, $"{name}-header-centers.json"), JsonSerializer.Serialize(new { title = CenterY(title), close = CenterY(close), closeHeight = close.ActualHeight }));
                var glyph = (FontIcon)close.Content;
                var normal = ((SolidColorBrush)glyph.Foreground).Color;
                // Each state is applied without transitions and captured, and the glyph colour
                // must then differ from the one read before any state change.
                foreach (var state in new[] { "PointerOver", "Pressed" })
                {
                    VisualStateManager.GoToState(close, state, false);
                    await SaveAsync(root, $"{name}-close-{state}");
                    if (((SolidColorBrush)glyph.Foreground).Color == normal) throw new InvalidOperationException("Dialog close glyph did not brighten.");
                }
                // Restores the resting look so later screenshots and checks do not see a hover or
                // pressed state.
                VisualStateManager.GoToState(close, "Normal", false);
            }
            if (additional is not null) await additional(dialog);
            if (dialog is ExportDialog)
            {
                AssertExportFooter(root, dialog, name);
                // Only visible, laid-out controls with an explicit Height are checked, and each
                // must render within 0.5 of that height.
                foreach (var control in Descendants(dialog).OfType<Control>().Where(static c => c.Visibility == Visibility.Visible && c.ActualHeight > 0 && !double.IsNaN(c.Height)))
                    if (Math.Abs(control.ActualHeight - control.Height) > .5) throw new InvalidOperationException($"Export control height changed: {control.GetType().Name}.");
                if (name.EndsWith("04a-export-small"))
                {
                    var viewport = Descendants(dialog).OfType<ScrollViewer>().FirstOrDefault(static s => s.Name == "MainScrollViewer");
                    var button = Descendants(dialog).OfType<Button>().FirstOrDefault(static b => b.Name == "SignInUploadButton");
                    if (viewport is null || button is null) throw new InvalidOperationException("Small export viewport or sign-in control missing.");
                    if (button.Visibility != Visibility.Visible) throw new InvalidOperationException("Small export fit fixture must be signed out.");
                    var top = button.TransformToVisual(viewport).TransformPoint(default).Y;
                    // The button must be 36 tall and lie fully inside the viewport. For example, a
                    // top of 300 in a 320 viewport gives a bottom of 336 and fails.
                    if (Math.Abs(button.ActualHeight - 36d) > .5 || top < 0 || top + button.ActualHeight > viewport.ViewportHeight)
                        throw new InvalidOperationException("Small export sign-in button is clipped.");
                    var hint = Descendants(dialog).OfType<TextBlock>().FirstOrDefault(static t => t.Name == "UploadAccessHint")
                        ?? throw new InvalidOperationException("Account hint missing.");
                    // The hint's bottom must stay at least 8 pixels above the viewport's bottom
                    // edge.
                    if (hint.TransformToVisual(viewport).TransformPoint(default).Y + hint.ActualHeight > viewport.ViewportHeight - 8d)
                        throw new InvalidOperationException("Small export account hint is clipped.");
                    File.WriteAllText(Path.Combine(_output, $"{name}-sign-in-fit.json"), JsonSerializer.Serialize(new
                    {
                        top,
                        height = button.ActualHeight,
                        bottom = top + button.ActualHeight,
                        viewportHeight = viewport.ViewportHeight,
                        hintBottom = hint.TransformToVisual(viewport).TransformPoint(default).Y + hint.ActualHeight
                    }));
                }
            }
        }
        catch (Exception ex) { failure = ex; }
        // Runs whether or not a check failed, so a failure never leaves the dialog open.
        if (dialog is HostedDialog hosted) hosted.CloseFromHost();
        else dialog.Hide();
        await result;
        // Rethrown only after the dialog has closed, keeping the original stack trace.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        await SettleAsync();
    }
}
