/*
 * Runs the main window's shell: on first load it wires dialog, progress and sign-in callbacks into
 * the view model, and from then on it reacts to Space, resizes, scrub timers and file picks. Three
 * timers share the scrub fields. The seek timer applies the latest scrub target, the end timer
 * leaves scrub mode, and the overlay-hide timer waits until a settled native frame is shown before
 * revealing it. Two static helpers turn an element's layout bounds into physical window pixels,
 * one for cursor hit tests and one for collecting passthrough rectangles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.Diagnostics;
using MeltaVik.ViewModels;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.UI.Popups;
using WinRT.Interop;
namespace MeltaVik;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Read once at type initialisation, and true only when PerfTrace is enabled and the variable
    /// is exactly "1" under an ordinal compare.
    /// </summary>
    private static readonly bool PlaybackTraceEnabled = PerfTrace.Enabled
        && string.Equals(Environment.GetEnvironmentVariable("QUATEFEN_PLAYBACK_TRACE"), "1", StringComparison.Ordinal);

    private void SetOutputFileName(string name) => _vm.Timeline.OutputFileName = name;

    private void RootLayout_Loaded(object? sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so this flag keeps the callback wiring and the
        // post-shell startup from running again.
        if (_postShellStartupStarted)
            return;

        _postShellStartupStarted = true;
        // Wire the dialog helper to the live XamlRoot.
        DialogService.XamlRoot = RootLayout.XamlRoot;
        DialogService.PrepareToShowAsync = PrepareForServiceDialogAsync;
        // Wire modal progress into the MainWindow.
        _vm.Export.ShowUploadProgress = ShowUploadProgressAsync;
        _vm.Export.ShowExportProgressAsync = ShowExportProgressAsync;
        _vm.Export.CloseExportProgressAsync = CloseExportProgressAsync;
        // Lock-card actions open the Export overlay.
        _vm.Export.ReopenExport = () => Export_Click(this, new RoutedEventArgs());
        // The Export-card "Sign in" button runs the same sign-in command as the account menu.
        _vm.Export.SignIn = () =>
        {
            // In capture mode, or while the command refuses to execute, the button does nothing.
            if (!UiCaptureMode.Active && _vm.SignInCommand.CanExecute(null)) _vm.SignInCommand.Execute(null);
        };

        // Bounds are restored before the inset, cache sizing and non-client regions are computed,
        // so all three use the restored window size.
        using (StartupProfiler.Measure("MainWindow loaded shell setup"))
        {
            // Restore the last window bounds.
            if (!UiCaptureMode.Active)
                RestoreWindowBounds();
            UpdateMaximizedContentInset();
            UpdatePreviewViewportCacheSizing();
            UpdateNonClientRegions();
        }

        QueueInitialWindowReveal();

        // Signal that the shell has loaded.
        _loadedCompletion.TrySetResult(null);

        // Runs only after the loaded completion has been set, and never in capture mode.
        if (!UiCaptureMode.Active) RunPostShellStartupAsync();
    }

    /// <summary>
    /// Space-bar accelerator. Space toggles play/pause whenever focus is
    /// anywhere except inside a TextBox, where the input wins and the
    /// space is typed instead.
    /// </summary>
    private void SpaceAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        var focused = FocusManager.GetFocusedElement(RootLayout.XamlRoot);
        if (focused is Microsoft.UI.Xaml.Controls.TextBox) return;
        // Handled is set only after the TextBox check, so a space typed into a TextBox still
        // reaches the input.
        args.Handled = true;
        // A focused button would keep receiving later Space presses, so move
        // focus to the sink before toggling.
        if (focused is ButtonBase)
            FocusSink.Focus(FocusState.Programmatic);
        _vm.Timeline.TogglePlayback();
    }

    /// <summary>
    /// Give keyboard focus to the focus sink so the editor's key handling
    /// receives events.
    /// </summary>
    private void FocusEditorSink(object s, object e)
    {
        if (!UiCaptureMode.Active)
            FocusSink.Focus(FocusState.Programmatic);
    }

    private void PreviewViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdatePreviewViewportCacheSizing();
    }

    /// <summary>
    /// Repeats the load-time layout updates so the inset, preview cache size and title-bar hit
    /// regions follow every window resize.
    /// </summary>
    private void Window_SizeChanged(object sender, WindowSizeChangedEventArgs e)
    {
        UpdateMaximizedContentInset();
        UpdatePreviewViewportCacheSizing();
        UpdateNonClientRegions();
    }

    private void TitleBar_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateNonClientRegions();
    private void CaptionButtons_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateNonClientRegions();
    private void TitleBar_LayoutUpdated(object sender, object e) => UpdateNonClientRegions();

    /// <summary>
    /// Apply the pending scrub seek while a scrub is in progress.
    /// </summary>
    private void ScrubSeekTimer_Tick(object sender, object e)
    {
        // Pointer moves between ticks only overwrite _scrubTargetMs, so several moves collapse
        // into a single seek to the latest target. The seek is skipped while the active player has
        // no media.
        if (_scrubbing && _scrubSeekDirty && ActivePlayerHasMedia)
        {
            SetActivePlayerTime(_scrubTargetMs);
            // A seek makes any recorded paused source position stale, so it is reset to -1.
            _nativePausedSourceMs = -1;
            _scrubSeekDirty = false;
        }
    }

    /// <summary>
    /// Ends scrub mode once the scrub end timer fires.
    /// </summary>
    private void ScrubEndTimer_Tick(object sender, object e)
    {
        // Stopping first makes this a one-shot, even if scrub mode has already ended.
        _scrubEndTimer.Stop();
        if (_scrubbing)
            EndScrubMode();
    }

    /// <summary>
    /// Hides the scrub overlay once the native player has presented the
    /// settled frame, or once the reveal deadline has passed.
    /// </summary>
    private void ScrubOverlayHideTimer_Tick(object sender, object e)
    {
        // A new scrub has begun, so the overlay stays up and this timer stops without revealing
        // anything.
        if (_scrubbing)
        {
            _scrubOverlayHideTimer.Stop();
            return;
        }
        // With filters active, the flags are cleared at once, and the display-sample wait and
        // RevealNativePausedFrame are both skipped. The easing stops too, or its next tick would
        // show the cached frame (without effects) over the effects preview again.
        if (_vm.Filters.HasFilters)
        {
            _scrubOverlayHideTimer.Stop();
            _smoothScrubTimer.Stop();
            _vm.IsScrubbing = false;
            _vm.ShowScrubCache = false;
            _vm.ShowScrubFallbackFrame = false;
            return;
        }
        if (_pendingNativeRevealMs >= 0
            && Environment.TickCount64 < _pendingNativeRevealDeadline)
        {
            // Wait for an actual display sample and require the player time
            // to stay within one and a half frames of the target.
            long pictures = GetDisplayedPictureCount();
            // The count must rise above the baseline and then hold across two ticks. With a
            // baseline of 10, a tick that reads 11 only records it, and the next tick that reads
            // 11 counts as advanced.
            bool advanced = pictures > _pendingNativeRevealPictures
                && pictures == _lastRevealPictureSample;
            _lastRevealPictureSample = pictures;
            if (!advanced)
                return;
            // Tolerance is max(24, round(frame × 1.5)). A 33.3 ms frame gives 50 ms, while an 8.3
            // ms frame rounds to 12 and so falls back to 24.
            long tolerance = Math.Max(
                24L,
                (long)Math.Round(GetFrameDurationMs() * 1.5));
            if (Math.Abs(GetActivePlayerTimeMs() - _pendingNativeRevealMs) > tolerance)
                return;
        }

        // Reached when no reveal is pending, when the deadline has passed, or when both the sample
        // and time checks pass.
        _scrubOverlayHideTimer.Stop();
        _pendingNativeRevealMs = -1;
        _vm.IsScrubbing = false;
        RevealNativePausedFrame();
    }

    private void SmoothScrubTimer_Tick(object sender, object e) => OnSmoothScrubTick();

    /// <summary>
    /// Open-file picker. Adds the picked file to the timeline as a clip.
    /// </summary>
    private async void OpenMedia()
    {
        try
        {
            // A null or blank path means nothing was picked, and then no clip is added.
            var path = await PickerService.PickVideoFileAsync();
            if (!string.IsNullOrWhiteSpace(path))
                await _vm.AddClipToTimelineAsync(path);
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync("Couldn't open file", ex.Message);
        }
    }

    private async void AddClipsToTimeline(IReadOnlyList<string> paths)
    {
        try
        {
            // Clips are awaited one by one so they land in list order. The first failure skips the
            // remaining paths and shows a single error.
            foreach (var p in paths)
                await _vm.AddClipToTimelineAsync(p);
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync("Couldn't open file", ex.Message);
        }
    }

    private void OnFirstFrameRendered(object? sender, object e)
    {
        // Unsubscribing right away makes the visible mark fire only for the first rendered frame.
        // The shell_idle mark then waits until the dispatcher reaches low-priority work.
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnFirstFrameRendered;
        PerfTrace.Mark("main_window_visible", new { signal = "CompositionTarget.Rendering" });
        _ = DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, delegate { PerfTrace.Mark("shell_idle", new { priority = "low" }); });
    }

    private static bool CursorIsOverElement(FrameworkElement? element, ref TitleBarHitTestContext context)
    {
        if (element == null || element.ActualWidth <= 0 || element.ActualHeight <= 0)
            return false;

        // The element origin is in view units relative to the window content. It is scaled into
        // physical pixels and offset by the window rectangle, and the test treats the right and
        // bottom edges as outside.
        var origin = element.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(0, 0));
        double left = context.windowRect.Left + origin.X * context.scale;
        double top = context.windowRect.Top + origin.Y * context.scale;
        double right = left + element.ActualWidth * context.scale;
        double bottom = top + element.ActualHeight * context.scale;
        return context.xPhys >= left && context.xPhys < right && context.yPhys >= top && context.yPhys < bottom;
    }

    private static void CollectPassthroughRect(FrameworkElement? element, ref TitleBarPassthroughContext context)
    {
        if (element == null || element.ActualWidth <= 0 || element.ActualHeight <= 0) return;
        var origin = element.TransformToVisual(null)
            .TransformPoint(new Windows.Foundation.Point(0, 0));
        // Flooring the origin and ceiling the size keep partial pixels inside the rectangle. An
        // origin of 10.4 at scale 1.5 gives 15.6, which floors to 15.
        int left = (int)Math.Floor(origin.X * context.scale);
        int top = (int)Math.Floor(origin.Y * context.scale);
        int width = (int)Math.Ceiling(element.ActualWidth * context.scale);
        int height = (int)Math.Ceiling(element.ActualHeight * context.scale);
        // Keep the rect clear of the resize border on every client edge.
        int xl = Math.Max(left, context.resizeBorder);
        int yt = Math.Max(top, context.resizeBorder);
        int xr = Math.Min(left + width, context.width - context.resizeBorder);
        int yb = Math.Min(top + height, context.height - context.resizeBorder);
        if (xr <= xl || yb <= yt) return;
        context.rects.Add(new RectInt32(xl, yt, xr - xl, yb - yt));
    }
}
