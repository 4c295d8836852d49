/*
 * Checks a failed upload's recovery dialog by walking its visual tree, throwing
 * InvalidOperationException at the first rule broken, and writes two palette-named JSON files of
 * measurements into _output. The recovery JSON is written before the status, layout and style
 * checks run, so it still exists when one of those checks throws. The method ends by invoking
 * "Back to export" and awaiting SettleAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MeltaVik.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Diagnostics;

internal static partial class UiCaptureMode
{
    private static async Task CaptureUploadRecoveryAsync(ContentDialog dialog, string palette,
        UploadProgressViewModel progress, string[] providerLines)
    {
        // Single throws unless exactly one descendant matches, so a missing or duplicated Close
        // button also fails here.
        Button single(Func<Button, bool> match) => Descendants(dialog).OfType<Button>().Single(match);
        if (single(b => b.Content as string == "Close").Visibility != Visibility.Collapsed ||
            progress.ShowFooterClose)
            throw new InvalidOperationException("Upload recovery must hide the duplicate Close action.");

        // Only buttons whose Content is exactly one of these strings count; content that is not a
        // string never matches.
        var buttons = Descendants(dialog).OfType<Button>().Where(b =>
            b.Content as string is "Show exported file" or "Back to export" or "Retry upload").ToArray();
        // The height test is exact, so a button at 35.9 or 36.5 fails.
        if (buttons.Length != 3 || buttons.Any(b => b.Visibility != Visibility.Visible || b.ActualHeight != 36))
            throw new InvalidOperationException("Upload recovery buttons must share 36px height.");
        File.WriteAllText(Path.Combine(_output, $"{palette}-upload-recovery.json"), JsonSerializer.Serialize(new
        {
            heights = buttons.Select(b => b.ActualHeight),
            providerLines,
            progress.CanOpenFolder
        }));

        if (Descendants(dialog).OfType<TextBlock>().Single(t => t.Name == "StatusMessageText").Visibility != Visibility.Collapsed)
            throw new InvalidOperationException("Upload failures must hide the running status sentence.");
        var rows = Descendants(dialog).OfType<ItemsControl>().Single(c => c.Name == "FailureRows");
        var failureIcons = Descendants(rows).OfType<FontIcon>().ToArray();
        var failureLines = Descendants(rows).OfType<TextBlock>()
            .Where(t => providerLines.Contains(t.Text)).ToArray();
        var footer = Descendants(dialog).OfType<Border>().Single(b => b.Name == "UploadFooter");
        // Each bound is mapped into the dialog's coordinates, so the check below can compare it
        // with 0 and the dialog's ActualWidth.
        var actionBounds = buttons.Select(b => b.TransformToVisual(dialog).TransformBounds(
            new global::Windows.Foundation.Rect(0, 0, b.ActualWidth, b.ActualHeight))).ToArray();
        File.WriteAllText(Path.Combine(_output, $"{palette}-upload-layout.json"), JsonSerializer.Serialize(new
        {
            iconCount = failureIcons.Length,
            messageCount = failureLines.Length,
            texts = failureLines.Select(t => t.Text),
            buttons = actionBounds.Select(b => new { b.X, b.Y, b.Width, b.Height })
        }));
        // The || chain stops at the length test, so failureLines[0] and [1] are read only when
        // exactly two lines exist. The left edges may differ by at most 0.1: 48.0 against 48.05
        // passes. Styles are compared by reference to the application resources.
        if (providerLines.Any(line => line.EndsWith('.')) ||
            failureIcons.Length != 2 || failureLines.Length != 2 ||
            Math.Abs(failureLines[0].TransformToVisual(dialog).TransformPoint(new()).X -
                     failureLines[1].TransformToVisual(dialog).TransformPoint(new()).X) > 0.1 ||
            actionBounds.Any(b => b.Left < 0 || b.Right > dialog.ActualWidth) ||
            !progress.RetryCommand.CanExecute(null) ||
            buttons.Single(b => b.Content as string == "Back to export").Style != Application.Current.Resources["NeutralButton"] ||
            buttons.Single(b => b.Content as string == "Retry upload").Style != Application.Current.Resources["PrimaryButton"])
            throw new InvalidOperationException("Upload failures need compact messages and upload recovery actions.");
        // The click goes through the automation Invoke pattern, so no pointer input is needed.
        var recover = new ButtonAutomationPeer(buttons.Single(b => b.Content as string == "Back to export"));
        ((IInvokeProvider)recover.GetPattern(PatternInterface.Invoke)!).Invoke();
        await SettleAsync();
    }
}
