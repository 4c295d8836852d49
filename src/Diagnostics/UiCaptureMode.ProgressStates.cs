/*
 * Runs scripted dialog and progress scenarios against the live window when the app is started with
 * --ui-capture. Each capture is named by a palette prefix plus a numbered scenario, and JSON
 * results go into the _output folder. CaptureProgressStatesAsync drives the sequence in order:
 * feedback, export and service dialogs, then the message-dialog contract checks, then upload
 * states built up on one shared UploadProgressViewModel. Each fixture change stays in place, so
 * later scenarios depend on earlier ones. The first broken rule throws InvalidOperationException
 * and stops the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.ViewModels;
using MeltaVik.Views;
using MessageDialog = MeltaVik.Views.MessageDialog;

namespace MeltaVik.Diagnostics;

internal static partial class UiCaptureMode
{
    private static readonly List<object> Files = [];
    private static readonly List<object> Skipped = [];
    private static readonly List<object> PopupLayers = [];
    private static async Task CheckMessageDialogAsync(FrameworkElement root, string palette)
    {
        await DialogAsync(root, new UpdateAvailableDialog(UpdateService.CurrentVersion, new(1, 1), string.Join('\n', Enumerable.Repeat("Improved clip editing and export reliability.", 24))), palette + "-08-update-long");
        // The third constructor argument is false only for "OK" and "CloseInfo"; every other
        // action gets true.
        foreach (var action in new[] { "Yes", "No", "Enter", "Escape", "EnterNo", "OK", "CloseInfo", "CloseConfirm" })
        {
            var dialog = new MessageDialog("Contract check", "Capture fixture", action is not ("OK" or "CloseInfo"));
            ContentDialogResult? closedResult = null;
            // closedResult stays null if Closed never fires. Because null is not equal to
            // ContentDialogResult.None, that also fails the Close check below.
            dialog.Closed += (_, e) => closedResult = e.Result;
            await DialogAsync(root, dialog, palette + "-29-contract-" + action);
            // For "CloseInfo" and "CloseConfirm", dismissing must give ContentDialogResult.None
            // and leave Accepted false. Any other outcome throws.
            if (action.StartsWith("Close", StringComparison.Ordinal) && (closedResult != ContentDialogResult.None || dialog.Accepted))
                throw new InvalidOperationException($"Message close must dismiss for {action}.");
            // Writes one result file per action, for example "p-29-result-Yes.json" for palette p.
            File.WriteAllText(Path.Combine(_output, palette + "-29-result-" + action + ".json"), System.Text.Json.JsonSerializer.Serialize(new { action, dialog.Accepted, result = closedResult.ToString() }));
        }
    }
    private static void AssertRulerLabels(TimelineView timeline, string name)
    {
        var canvas = (Canvas)timeline.FindName("RulerCanvas");
        var scroll = (ScrollViewer)timeline.FindName("TimelineScroller");
        var chip = (Button)timeline.FindName("OffscreenPlayheadButton");
        // The visible range is [HorizontalOffset, HorizontalOffset + ViewportWidth]. For example,
        // offset 200 and viewport 800 give the range 200 to 1000.
        var left = scroll.HorizontalOffset; var right = left + scroll.ViewportWidth;
        // A right-aligned chip is measured in from the viewport's right edge. With right 1000, a
        // right margin of 12 and a width of 90, chipLeft is 898.
        var chipLeft = chip.HorizontalAlignment == HorizontalAlignment.Left ? left + chip.Margin.Left : right - chip.Margin.Right - chip.ActualWidth;
        // Width is at least characters × FontSize × 0.55, so a label with no measured width still
        // takes space. For example, "00:05" at size 11 counts as 30.25.
        var labels = canvas.Children.OfType<TextBlock>().Select(t => new { t.Text, x = Canvas.GetLeft(t), width = Math.Max(t.ActualWidth, t.Text.Length * t.FontSize * .55) }).ToArray();
        // A label fails if it starts before the left edge or ends past the right edge. While the
        // chip is visible, it also fails if it overlaps the chip's span [chipLeft, chipLeft + chip
        // width].
        if (labels.Any(t => t.x < left || t.x + t.width > right || (chip.Visibility == Visibility.Visible && t.x < chipLeft + chip.ActualWidth && t.x + t.width > chipLeft)))
            throw new InvalidOperationException("Ruler labels overlap viewport edges or playhead chip.");
        File.WriteAllText(Path.Combine(_output, name + "-ruler.json"), System.Text.Json.JsonSerializer.Serialize(new { left, right, chipLeft, chipWidth = chip.ActualWidth, labels }));
    }
    private static async Task CaptureProgressStatesAsync(FrameworkElement root, MainViewModel vm, UploadProgressViewModel progress, string palette)
    {
        await DialogAsync(root, new FeedbackDialog(vm.Feedback), palette + "-06a-feedback-complete");
        vm.Feedback.Reset();
        await DialogAsync(root, new MessageDialog("Export failed", ExportViewModel.FormatExportFailure(new DirectoryNotFoundException("Output folder is unavailable.")), true, "Back to export", "Close"), palette + "-23-export-failure");
        var timeline = Descendants(root).OfType<TimelineView>().Single();
        // Keeps the original DataContext binding so the finally block can put it back.
        var timelineBinding = timeline.GetBindingExpression(FrameworkElement.DataContextProperty).ParentBinding;
        var effectsVisible = vm.Filters.IsVisible;
        var gapPreview = vm.ShowGapPreview;
        var fallback = vm.ShowScrubFallbackFrame;
        var cache = vm.ShowScrubCache;
        // These steps set up a no-media state for the warning capture. Effects are hidden,
        // HasMedia is false, and the timeline gets a fresh TimelineViewModel that keeps only mute
        // and volume.
        vm.Filters.IsVisible = false;
        SetFixture(vm, nameof(vm.HasMedia), false);
        timeline.DataContext = new TimelineViewModel { IsMuted = vm.Timeline.IsMuted, Volume = vm.Timeline.Volume };
        vm.ShowGapPreview = vm.ShowScrubFallbackFrame = vm.ShowScrubCache = false;
        try { await DialogAsync(root, new MessageDialog("Nothing to export", "No media loaded. Open a video, then export again.", false), palette + "-26-service-warning"); }
        finally
        {
            timeline.SetBinding(FrameworkElement.DataContextProperty, timelineBinding);
            SetFixture(vm, nameof(vm.HasMedia), true);
            vm.Filters.IsVisible = effectsVisible;
            vm.ShowGapPreview = gapPreview;
            vm.ShowScrubFallbackFrame = fallback;
            vm.ShowScrubCache = cache;
        }
        await DialogAsync(root, new MessageDialog("No updates", $"You're on the latest version (v{UpdateService.CurrentVersion}).", false), palette + "-27-service-info");
        await DialogAsync(root, new MessageDialog("Remux unavailable", "Remux only works on a single clip with no effects or audio edits.\n\nRe-encode instead?", true, "Re-encode", "Cancel"), palette + "-28-service-confirm");
        await CheckMessageDialogAsync(root, palette);
        // Builds the finished-upload state: 100 percent, a link, IsDone and a status text.
        SetFixture(progress, nameof(progress.ProgressPercent), 100.0);
        SetFixture(progress, nameof(progress.EmbedUrl), "https://example.invalid/capture-fixture");
        SetFixture(progress, nameof(progress.IsDone), true);
        SetFixture(progress, nameof(progress.StatusMessage), "Link ready");
        await DialogAsync(root, new UploadProgressDialog(progress), palette + "-24-upload-done");
        SetFixture(progress, nameof(progress.FallbackNotice), "qu.ax (fallback)");
        await DialogAsync(root, new UploadProgressDialog(progress), palette + "-24a-upload-fallback");
        // Clears the fallback notice and the done flag before switching the shared view model into
        // the error state.
        SetFixture(progress, nameof(progress.FallbackNotice), "");
        SetFixture(progress, nameof(progress.IsDone), false);
        SetFixture(progress, nameof(progress.IsError), true);
        SetFixture(progress, nameof(progress.StatusMessage), "Catbox: uploads are temporarily unavailable; qu.ax: the request timed out.");
        SetFixture(progress, nameof(progress.ShowHostSwitchHint), true);
        // LocalFilePath has not been set in this method yet. Open-folder and retry must therefore
        // both be unavailable.
        if (progress.CanOpenFolder || progress.CanRetry || progress.RetryCommand.CanExecute(null)) throw new InvalidOperationException("Missing local file exposed recovery.");
        SetFixture(progress, nameof(progress.ShowHostSwitchHint), false);
        await DialogAsync(root, new UploadProgressDialog(progress), palette + "-25a-upload-failure-no-file", dialog =>
        {
            // The footer Border named "UploadFooter" must show exactly one visible button. It must
            // read "Close" and be 36 px tall.
            var actions = Descendants(Descendants(dialog).OfType<Border>().Single(b => b.Name == "UploadFooter")).OfType<Button>().Where(b => b.Visibility == Visibility.Visible).ToArray();
            if (actions.Length != 1 || actions[0].Content is not "Close" || actions[0].ActualHeight != 36) throw new InvalidOperationException("Upload errors without recovery need a footer Close action.");
            return Task.CompletedTask;
        });
        SetFixture(progress, nameof(progress.ShowHostSwitchHint), true);
        // Using the loaded clip's path as the local file must turn folder recovery back on.
        SetFixture(progress, nameof(progress.LocalFilePath), vm.Clip.FilePath);
        if (!progress.CanOpenFolder) throw new InvalidOperationException("Existing local file lost recovery.");
        progress.OpenFolderCommand.Execute(null);
        // StatusMessage was set above as one semicolon-joined line. It passes only if it now reads
        // as two lines, each starting with its provider prefix and having at most eight
        // space-separated words.
        var providerLines = progress.StatusMessage.Split('\n');
        if (providerLines.Length != 2 || providerLines.Any(line => line.Split(' ').Length > 8) || !providerLines[0].StartsWith("Catbox:") || !providerLines[1].StartsWith("qu.ax:"))
            throw new InvalidOperationException("Provider failures must use separate compact lines.");
        // FormatFailure must drop each line's trailing period. It must also cut a nine-word
        // message down to eight words or fewer.
        if (UploadProgressViewModel.FormatFailure("Catbox: Failed.\nqu.ax: Failed.") != "Catbox: Failed\nqu.ax: Failed" || UploadProgressViewModel.FormatFailure("Catbox: one two three four five six seven eight nine").Split(' ').Length > 8) throw new InvalidOperationException("Upload failure exceeded eight words.");
        var reopened = false;
        var settings = vm.Export.Settings;
        // The callback checks whether the export Settings instance is still the same one when the
        // dialog reopens export. If it is never called, reopened stays false and the check below
        // throws.
        progress.ReopenExport = () => reopened = vm.Export.Settings == settings;
        await DialogAsync(root, new UploadProgressDialog(progress), palette + "-25-upload-failure");
        if (!reopened) throw new InvalidOperationException("Upload recovery did not retain export settings.");
    }
}
