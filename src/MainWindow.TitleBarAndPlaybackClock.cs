/*
 * Runs the main window's custom title bar and the playback control for the timeline. The first
 * group of methods turns window geometry into physical-pixel resize bands, passthrough rectangles
 * and hit-test codes, and insets the content when the window is maximized. The second group keeps
 * a monotonic playback clock anchored to VLC's reported source time, so the displayed position
 * moves smoothly and does not step backward on stale reports. Segment changes either chain in
 * place on the same file, pass through timeline gaps, or cover the reload with a muted frame-cache
 * "transition bridge". Closing asks for confirmation and then closes again once `_confirmedClose`
 * is set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using MeltaVik.Models;
using MeltaVik.Services;

namespace MeltaVik;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a resize hit-test code for a screen point, or zero when the point is not on a resize
    /// edge and other handling should continue. It uses the same thickness rule as the border
    /// regions built in UpdateNonClientRegions.
    /// </summary>
    private IntPtr HitTestResizeBorder(IntPtr hwnd, IntPtr lParam)
    {
        // A maximized, fixed-size or non-overlapped window gets no resize edges at all.
        if (AppWindow.Presenter is not OverlappedPresenter presenter || !presenter.IsResizable || presenter.State == OverlappedPresenterState.Maximized)
        {
            return IntPtr.Zero;
        }

        if (!GetWindowRect(hwnd, out WindowRect rect))
        {
            return IntPtr.Zero;
        }

        int resizeBorder = GetResizeBorderThickness(hwnd);
        // The point arrives as two signed 16-bit halves of lParam. Sign extension matters on
        // monitors left of or above the primary one, where screen coordinates are negative.
        int xPhys = GetSignedLoWord(lParam);
        int yPhys = GetSignedHiWord(lParam);

        // Caption buttons win over the edge bands, so a button touching the top-right corner still
        // receives its click instead of starting a resize.
        if (IsOverInteractiveTitleBarControl(xPhys, yPhys, rect, captionOnly: true))
        {
            return IntPtr.Zero;
        }

        // Each band is half-open and lies inside the window rect. For example, with rect.Left 100
        // and a border of 12, x values 100 through 111 count as the left edge.
        bool onLeft = xPhys >= rect.Left && xPhys < rect.Left + resizeBorder;
        bool onRight = xPhys < rect.Right && xPhys >= rect.Right - resizeBorder;
        bool onTop = yPhys >= rect.Top && yPhys < rect.Top + resizeBorder;
        bool onBottom = yPhys < rect.Bottom && yPhys >= rect.Bottom - resizeBorder;

        if (!(onLeft || onRight || onTop || onBottom))
        {
            return IntPtr.Zero;
        }

        // Corners are tested before single edges, so a point inside two bands resizes diagonally.
        if (onTop && onLeft) return HtTopLeft;
        if (onTop && onRight) return HtTopRight;
        if (onBottom && onLeft) return HtBottomLeft;
        if (onBottom && onRight) return HtBottomRight;
        if (onLeft) return HtLeft;
        if (onRight) return HtRight;
        if (onTop) return HtTop;
        return HtBottom;
    }

    private static int GetResizeBorderThickness(IntPtr hwnd)
    {
        // Scales 8 px at 96 DPI and never goes below 6. For example, 144 DPI gives 12, and 48 DPI
        // gives 4, which is raised to 6.
        return Math.Max(6, (int)Math.Round(8d * GetDpiForWindow(hwnd) / 96d));
    }

    /// <summary>
    /// With captionOnly set, only the caption buttons panel is tested; otherwise the menu panel and
    /// the window controls panel are. A non-positive rasterization scale falls back to 1 so the
    /// DIP-to-pixel conversion stays valid.
    /// </summary>
    private bool IsOverInteractiveTitleBarControl(int xPhys, int yPhys, WindowRect windowRect, bool captionOnly = false)
    {
        XamlRoot xamlRoot = RootLayout.XamlRoot;
        if (xamlRoot == null)
        {
            return false;
        }

        double scale = xamlRoot.RasterizationScale;
        if (scale <= 0)
        {
            scale = 1.0;
        }

        if (captionOnly)
        {
            if (HitTestInteractiveTitleBarControls(CaptionButtonsPanel, ref windowRect, xPhys, yPhys, scale))
            {
                return true;
            }

            return false;
        }

        if (HitTestInteractiveTitleBarControls(MenuButtonsPanel, ref windowRect, xPhys, yPhys, scale) ||
            HitTestInteractiveTitleBarControls(WindowControlsPanel, ref windowRect, xPhys, yPhys, scale))
        {
            return true;
        }

        return false;
    }
    /// <summary>
    /// Converts the root layout to physical pixels, then pushes the four resize border strips and
    /// the passthrough rectangles for the title bar buttons to InputNonClientPointerSource. Each
    /// kind is pushed only when its inputs differ from what was last applied.
    /// </summary>
    private void UpdateNonClientRegions()
    {
        XamlRoot xamlRoot = RootLayout.XamlRoot;
        if (xamlRoot == null)
        {
            return;
        }

        // Runs on every call, before the size and cache checks below.
        InstallContentIslandResizeHitTest();

        double scale = xamlRoot.RasterizationScale;
        if (scale <= 0)
        {
            scale = 1.0;
        }

        // Pixel sizes round up. For example, 1280.4 DIP at scale 1.5 is 1920.6, which becomes 1921
        // px.
        int width = Math.Max(0, (int)Math.Ceiling(RootLayout.ActualWidth * scale));
        int height = Math.Max(0, (int)Math.Ceiling(RootLayout.ActualHeight * scale));
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Falls back to asking for the handle when the cached `_windowHwnd` is still zero.
        IntPtr hwnd = _windowHwnd != 0 ? _windowHwnd : WindowNative.GetWindowHandle(this);
        bool resizeRegionsEnabled = false;
        if (hwnd != 0)
        {
            OverlappedPresenter? presenter = AppWindow.Presenter as OverlappedPresenter;
            resizeRegionsEnabled = presenter != null && presenter.IsResizable && presenter.State != OverlappedPresenterState.Maximized;
        }

        int resizeBorder = resizeRegionsEnabled ? GetResizeBorderThickness(hwnd) : 0;
        // Captures every input that affects the regions, including the maximized margin. Tuple
        // `==` compares element by element, so an unchanged layout returns before any rectangles
        // are built.
        var nonClientLayout = (
            RootLayout.ActualWidth,
            RootLayout.ActualHeight,
            scale,
            RootLayout.Margin,
            LayoutInformation.GetLayoutSlot(MenuButtonsPanel),
            LayoutInformation.GetLayoutSlot(WindowControlsPanel),
            resizeRegionsEnabled,
            resizeBorder);
        if (_nonClientLayout == nonClientLayout)
        {
            return;
        }

        // Passthrough rectangles let pointer input reach the menu and window control buttons even
        // though they sit in the caption area.
        List<RectInt32> passthroughRects = new List<RectInt32>(2);

        AppendInteractiveTitleBarControls(MenuButtonsPanel, passthroughRects, scale);
        AppendInteractiveTitleBarControls(WindowControlsPanel, passthroughRects, scale);

        // Border strips and passthrough rectangles are tracked separately, so moving a button does
        // not resend the borders and resizing does not resend unchanged passthrough rectangles.
        bool surfaceChanged =
            width != _appliedNonClientWidth ||
            height != _appliedNonClientHeight ||
            resizeBorder != _appliedResizeBorder ||
            resizeRegionsEnabled != _appliedResizeRegionsEnabled;
        bool controlRegionsChanged = !PassthroughRectsEqual(passthroughRects, _appliedPassthroughRects);
        if (!surfaceChanged && !controlRegionsChanged)
        {
            return;
        }

        try
        {
            InputNonClientPointerSource nonClient = InputNonClientPointerSource.GetForWindowId(AppWindow.Id);

            // An empty rectangle clears that region kind instead of registering a zero-size
            // rectangle.
            void SetRegion(NonClientRegionKind kind, RectInt32 rect)
            {
                if (rect.Width > 0 && rect.Height > 0)
                {
                    nonClient.SetRegionRects(kind, new[] { rect });
                }
                else
                {
                    nonClient.ClearRegionRects(kind);
                }
            }

            if (surfaceChanged)
            {
                if (resizeRegionsEnabled)
                {
                    // The strips stop short of the corners. For example, a width of 1920 with a
                    // border of 12 gives a top strip starting at x 12 that is 1896 wide, so the
                    // four corner squares belong to no strip.
                    int innerWidth = Math.Max(0, width - (2 * resizeBorder));
                    int innerHeight = Math.Max(0, height - (2 * resizeBorder));

                    SetRegion(NonClientRegionKind.TopBorder, new RectInt32(resizeBorder, 0, innerWidth, resizeBorder));
                    SetRegion(NonClientRegionKind.BottomBorder, new RectInt32(resizeBorder, height - resizeBorder, innerWidth, resizeBorder));
                    SetRegion(NonClientRegionKind.LeftBorder, new RectInt32(0, resizeBorder, resizeBorder, innerHeight));
                    SetRegion(NonClientRegionKind.RightBorder, new RectInt32(width - resizeBorder, resizeBorder, resizeBorder, innerHeight));
                }
                else
                {
                    nonClient.ClearRegionRects(NonClientRegionKind.TopBorder);
                    nonClient.ClearRegionRects(NonClientRegionKind.BottomBorder);
                    nonClient.ClearRegionRects(NonClientRegionKind.LeftBorder);
                    nonClient.ClearRegionRects(NonClientRegionKind.RightBorder);
                }
            }

            if (controlRegionsChanged)
            {
                nonClient.SetRegionRects(NonClientRegionKind.Passthrough, passthroughRects.ToArray());
            }
            // The applied state is recorded only after every call above has succeeded. If one
            // throws, nothing is cached and the next call retries the whole update.
            _appliedPassthroughRects = passthroughRects.ToArray();
            _appliedNonClientWidth = width;
            _appliedNonClientHeight = height;
            _appliedResizeBorder = resizeBorder;
            _appliedResizeRegionsEnabled = resizeRegionsEnabled;
            _nonClientLayout = nonClientLayout;
        }
        catch
        {
            // Region support can be unavailable on down-level composition surfaces.
        }
    }
    /// <summary>
    /// Order-sensitive comparison: the same rectangles in a different order count as a change.
    /// </summary>
    private static bool PassthroughRectsEqual(List<RectInt32> a, RectInt32[] b)
    {
        if (a.Count != b.Length)
        {
            return false;
        }

        for (int i = 0; i < b.Length; i++)
        {
            if (a[i].X != b[i].X || a[i].Y != b[i].Y || a[i].Width != b[i].Width || a[i].Height != b[i].Height)
            {
                return false;
            }
        }
        return true;
    }
    private bool IsWindowMaximized()
    {
        return AppWindow.Presenter is OverlappedPresenter presenter && presenter.State == OverlappedPresenterState.Maximized;
    }

    /// <summary>
    /// The inset runs first because the margin it sets is part of the layout tuple that
    /// UpdateNonClientRegions compares.
    /// </summary>
    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // The caption button shows Restore while maximized, as the system's does.
        MaximizeGlyph.Glyph = IsWindowMaximized() ? "\uE923" : "\uE922";
        UpdateMaximizedContentInset();
        UpdateNonClientRegions();
    }

    /// <summary>
    /// Insets workspace content by the visible border Windows reserves around
    /// maximized windows so it remains on the current monitor and reachable.
    /// </summary>
    private void UpdateMaximizedContentInset()
    {
        // A window that is not maximized, or any failed handle, rect or monitor lookup, leaves the
        // content with no margin.
        if (!IsWindowMaximized())
        {
            RootLayout.Margin = new Thickness(0);
            return;
        }

        IntPtr hwnd = _windowHwnd != 0 ? _windowHwnd : WindowNative.GetWindowHandle(this);
        if (hwnd == IntPtr.Zero || !GetWindowRect(hwnd, out WindowRect windowRect))
        {
            RootLayout.Margin = new Thickness(0);
            return;
        }

        IntPtr monitor = MonitorFromWindow(hwnd, 2u);
        var monitorInfo = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref monitorInfo))
        {
            RootLayout.Margin = new Thickness(0);
            return;
        }

        WindowRect workArea = monitorInfo.WorkArea;
        // When XamlRoot gives no usable scale, the window DPI over 96 is used, and 1.0 if that is
        // zero too.
        double scale = RootLayout.XamlRoot?.RasterizationScale ?? 0.0;
        if (scale <= 0.0)
        {
            uint dpi = GetDpiForWindow(hwnd);
            scale = dpi > 0 ? dpi / 96.0 : 1.0;
        }

        // Each side's margin is how far the window rect extends past the monitor work area,
        // converted to DIPs. For example, a window left of -8, a work area left of 0 and scale
        // 1.25 give a left margin of 6.4.
        RootLayout.Margin = new Thickness(
            Math.Max(0, workArea.Left - windowRect.Left) / scale,
            Math.Max(0, workArea.Top - windowRect.Top) / scale,
            Math.Max(0, windowRect.Right - workArea.Right) / scale,
            Math.Max(0, windowRect.Bottom - workArea.Bottom) / scale);
    }

    /// <summary>
    /// Both helpers cast through short so that values of 0x8000 and above become negative
    /// coordinates.
    /// </summary>
    private static int GetSignedLoWord(IntPtr value) => unchecked((short)((long)value & 0xffff));
    private static int GetSignedHiWord(IntPtr value) => unchecked((short)(((long)value >> 16) & 0xffff));
    /// <summary>
    /// Inverse of the two word readers. Each coordinate is masked to 16 bits before packing, so a
    /// negative x keeps only its low half.
    /// </summary>
    private static IntPtr PackScreenPoint(int x, int y)
    {
        return ((y & 0xffff) << 16) | (x & 0xffff);
    }

    /// <summary>
    /// Picks the 64-bit or 32-bit native entry point from the pointer size of the running process.
    /// </summary>
    private static IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr newLong)
    {
        return IntPtr.Size == 8
            ? SetWindowLongPtr64(hwnd, index, newLong)
            : SetWindowLongPtr32(hwnd, index, newLong);
    }
    /// <summary>
    /// Yielding first lets the window shell show before startup work runs. InitializeAsync starts
    /// alongside HandleStartupAsync; a startup failure becomes a warning dialog, and a failure of
    /// the dependency task is awaited but discarded.
    /// </summary>
    private async Task RunPostShellStartupAsync()
    {
        await Task.Yield();

        Task dependencyTask = _vm.InitializeAsync();
        try
        {
            await _vm.HandleStartupAsync();
        }
        catch (Exception ex)
        {
            await DialogService.ShowWarningAsync("Startup error", ex.Message);
        }

        try { await dependencyTask; } catch { }

        StartupProfiler.FlushSoon("post-shell startup");
    }

    /// <summary>
    /// Handles the player's Playing event. On the first Playing after a media open, it seeks to the
    /// pending position, anchors the clock and then either keeps playing or records the position to
    /// hold.
    /// </summary>
    private void OnPlayerPlaying()
    {
        StartupProfiler.Mark("Player Playing event");
        if (PerfTrace.Enabled)
        {
            PerfTrace.Mark("playing", new { sourceMs = GetActivePlayerTimeMs() });
        }
        StartupProfiler.FlushSoon("player playing");
        if (!_scrubbing)
            UpdateMediaVolume();
        // While the bridge overlay covers the surface, the new media stays muted so no audio plays
        // under a cached frame.
        if (_playbackTransitionBridgeActive && ActivePlayerExists)
            SetActivePlayerVolume(0.0);
        UpdateVideoViewSize();
        if (_openingMedia)
        {
            _openingMedia = false;
            // A pending initial source time from the load takes priority over the position derived
            // from the timeline.
            long desiredMs = _pendingInitialSourceMs >= 0
                ? _pendingInitialSourceMs
                : GetDesiredSourceTimeMs();
            bool resumePlayback = _resumePlaybackAfterOpen || _vm.Timeline.IsPlaying;
            // A zero or negative target skips the seek, since the media is already at its start.
            if (desiredMs > 0)
            {
                if (_player != null)
                    _player.Time = Math.Max(0L, desiredMs);
                ArmFirstFrameWatcher();
            }

            if (_playbackTransitionBridgeActive)
            {
                // Re-fences the bridge at the picture count reported now that the media has
                // opened.
                _playbackTransitionBridgePictures = GetDisplayedPictureCount();
            }

            // Anchoring and the resume grace run whether or not playback resumes, so a later play
            // starts from this position.
            AnchorPlaybackClock(desiredMs);
            BeginPlaybackResumeGrace();
            if (resumePlayback)
            {
                _playbackSegment = _vm.Timeline.MapTrackToSource(_vm.Timeline.CurrentPosition).Segment;
                _positionTimer.Start();
            }
            else
            {
                // When not resuming, the opened position is kept in `_initialFramePauseMs` and the
                // position timer stays stopped.
                _initialFramePauseMs = desiredMs;
            }
            _pendingInitialSourceMs = -1;
            _resumePlaybackAfterOpen = false;
        }

        if (!_playingThroughGap)
            _vm.ShowGapPreview = false;

        if (!_playbackTransitionBridgeActive)
            _vm.SuppressVideoSurface = false;
    }

    /// <summary>
    /// This async void handler catches everything so that a failing dialog cannot escape as an
    /// unhandled exception. Playback stops only after the warning has been shown.
    /// </summary>
    private async void OnPlayerError()
    {
        try
        {
            _vm.SuppressVideoSurface = false;
            ResetPlaybackClock();
            CancelQuickScrubFrameRequest();
            await DialogService.ShowWarningAsync("Playback error", "Media failed to load. The file format may not be supported.");
            _vm.Timeline.StopPlayback();
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync("Playback failed", ex.Message);
        }
    }

    /// <summary>
    /// Completes a pending normal pause once VLC reports Paused. It reads the native time, clamps
    /// it to the pause segment, records it as the native paused position and moves the timeline
    /// cursor there. Any other state, such as playing again, scrubbing or a gap, leaves the pending
    /// capture untouched.
    /// </summary>
    private void OnPlayerPaused()
    {
        if (!_normalPausePending || _vm.Timeline.IsPlaying || !ActivePlayerExists
            || _scrubbing || _playingThroughGap || _normalPauseSegment == null)
        {
            return;
        }

        ClipSegment segment = _normalPauseSegment;
        long sourceMs = NormalizePausedSourceMs(GetActivePlayerTimeMs(), segment);
        _normalPausePending = false;
        _normalPauseDisplaySourceMs = -1;
        _normalPauseSegment = null;
        _nativePausedSourceMs = sourceMs;
        _latestPausedSeekMs = sourceMs;
        // The flag is raised only for the duration of the position write, the same pattern used
        // wherever the position is set from playback.
        _syncingFromMedia = true;
        _vm.Timeline.CurrentPosition = _vm.Timeline.MapSourceToTrack(
            TimeSpan.FromMilliseconds(sourceMs),
            segment);
        _syncingFromMedia = false;
    }

    // VLC native timestamps can briefly lag the monotonic clock right after a
    // pause or seek. Preserve a forward clock only while it agrees with VLC;
    // once observed time is ahead, normal playback may go backward after a jump.
    private void AnchorPlaybackClock(long sourceMs)
    {
        // Pairs a source time with the current clock reading; a negative source is clamped to 0.
        // Resetting `_lastActualPlaybackSourceMs` means only reports beyond this point count as
        // new.
        long clampedMs = Math.Max(0, sourceMs);
        _playbackAnchorSourceMs = clampedMs;
        _playbackAnchorClockMs = _playbackClock.ElapsedMilliseconds;
        _lastActualPlaybackSourceMs = clampedMs;
    }

    /// <summary>
    /// Compares each native time report against the clock prediction and re-anchors only on a real
    /// break. A missing anchor (-1) is seeded from the report.
    /// </summary>
    private void RefreshPlaybackAnchor(long actualSourceMs)
    {
        long clampedActual = Math.Max(0, actualSourceMs);
        if (_playbackAnchorSourceMs < 0)
        {
            AnchorPlaybackClock(clampedActual);
            return;
        }

        // A report that is not newer than the last accepted one is ignored, so a stale repeat
        // cannot pull the clock backward.
        if (clampedActual <= _lastActualPlaybackSourceMs)
        {
            return;
        }

        if (_playbackAwaitingFirstAdvance)
        {
            // A display surface can report an older buffered frame when play
            // resumes a few milliseconds before immediate-timestamp playback
            // starts. Keep that pause frame frozen for a short settling window;
            // anchor only after a plausible first resumed advance.
            if (clampedActual <= _playbackAnchorSourceMs + 1500)
            {
                // Accepts the first advance only within 1500 ms of the anchor. For example, with
                // an anchor of 10000, a report of 10040 anchors there, while 12000 is ignored and
                // waiting continues.
                _playbackAwaitingFirstAdvance = false;
                AnchorPlaybackClock(clampedActual);
            }
            return;
        }

        // Reanchor only when the native clock breaks from the observed cadence.
        // Short timeout/visibility/video-frame stalls are gaps, not permission
        // for the display cursor to walk backward to the clock's last value.
        long predictedMs = _playbackAnchorSourceMs +
            Math.Max(0, _playbackClock.ElapsedMilliseconds - _playbackAnchorClockMs);
        long tolerance = Math.Max(
            24,
            (long)Math.Round(GetFrameDurationMs() * 1.5));
        long reportConfirmationTolerance = Math.Max(
            250,
            (long)Math.Round(GetFrameDurationMs() * 4.0));

        if (clampedActual > predictedMs + tolerance ||
            clampedActual < predictedMs - reportConfirmationTolerance)
        {
            // During the resume grace a break is ignored rather than re-anchored, so early jittery
            // reports cannot move the clock.
            if (_playbackClock.ElapsedMilliseconds < _playbackResumeGraceUntilMs)
            {
                return;
            }

            AnchorPlaybackClock(clampedActual);
            return;
        }

        _lastActualPlaybackSourceMs = clampedActual;
    }

    /// <summary>
    /// Opens a 700 ms window that ignores clock breaks and, unless the bridge is active, a 300 ms
    /// first-advance hold. With the bridge active, the cache overlay already covers stale frames,
    /// so no freeze is needed.
    /// </summary>
    private void BeginPlaybackResumeGrace()
    {
        _playbackResumeGraceUntilMs = _playbackClock.ElapsedMilliseconds + 700;
        _playbackAwaitingFirstAdvance = !_playbackTransitionBridgeActive;
        _playbackFirstAdvanceHoldUntilMs =
            _playbackAwaitingFirstAdvance ? _playbackClock.ElapsedMilliseconds + 300 : 0;
        // The first UI sample after resume can report a pre-anchor VLC frame
        // before the native media-player boundary has actually advanced.
        _lastDisplayedPlaybackSourceMs = -1;
    }

    /// <summary>
    /// Ends any bridge first so that volume and overlays are restored, then marks every anchor
    /// field as unset with -1 or 0.
    /// </summary>
    private void ResetPlaybackClock()
    {
        EndPlaybackTransitionBridge();
        _playbackAnchorClockMs = 0;
        _playbackAnchorSourceMs = -1;
        _lastActualPlaybackSourceMs = -1;
        _playbackResumeGraceUntilMs = 0;
        _playbackAwaitingFirstAdvance = false;
        _playbackFirstAdvanceHoldUntilMs = 0;
        _lastDisplayedPlaybackSourceMs = -1;
        _pendingResumeSeekMs = -1;
    }

    /// <summary>
    /// Covers a segment switch or a large seek: it mutes the player and shows the cached frame at
    /// sourceMs, or the fallback frame if the cache misses. If neither is visible, the video
    /// surface is suppressed. The deadline is set 2500 ms ahead.
    /// </summary>
    private void BeginPlaybackTransitionBridge(ClipSegment segment, long sourceMs)
    {
        _playbackTransitionBridgeActive = true;
        _playbackTransitionBridgeDeadline =
            Environment.TickCount64 + 2500L;
        // Use the latest rendered count as the fence, then cover the video
        // surface from the frame cache.
        _playbackTransitionBridgePictures = GetDisplayedPictureCount();
        _playbackTransitionBridgeSourceMs = sourceMs;
        _lastPlaybackTransitionFrameMs = -1;

        _vm.SuppressVideoSurface = false;
        _vm.ShowPausedPreviewFrame = false;
        _vm.ShowGapPreview = false;
        if (ActivePlayerExists)
        {
            SetActivePlayerVolume(0.0);
        }

        byte[]? cacheFrame = CanUseFrameCache(segment)
            ? CopyCachedFrame(segment, sourceMs, ref _playbackCacheBuffer)
            : null;
        if (cacheFrame != null)
        {
            UpdateScrubCacheOverlay(cacheFrame);
            _lastPlaybackTransitionFrameMs = sourceMs;
            return;
        }

        // Falls back to a decoded frame when the cache cannot supply one. Only if that also fails
        // to show is the video surface hidden.
        ShowScrubFallbackFrame(TimeSpan.FromMilliseconds(sourceMs), segment);
        if (!_vm.ShowScrubFallbackFrame)
        {
            _vm.SuppressVideoSurface = true;
        }
    }

    /// <summary>
    /// Ends the bridge, and does nothing when none is active, so callers such as ResetPlaybackClock
    /// can call it freely. It clears all overlays and restores volume.
    /// </summary>
    private void EndPlaybackTransitionBridge()
    {
        if (!_playbackTransitionBridgeActive)
        {
            return;
        }

        _playbackTransitionBridgeActive = false;
        _playbackTransitionBridgeDeadline = 0;
        _playbackTransitionBridgePictures = 0;
        _playbackTransitionBridgeSourceMs = -1;
        _lastPlaybackTransitionFrameMs = -1;

        _vm.ShowScrubCache = false;
        _vm.ShowScrubFallbackFrame = false;
        _vm.ScrubFallbackFrame = null;
        _vm.SuppressVideoSurface = false;
        UpdateMediaVolume();
    }

    /// <summary>
    /// Keeps the bridge overlay following playback. It skips work when the clamped time equals the
    /// last shown frame or the cache has no frame, in which case the previous overlay stays.
    /// </summary>
    private void UpdatePlaybackTransitionBridge(long sourceMs)
    {
        if (!_playbackTransitionBridgeActive ||
            _playbackSegment == null ||
            !CanUseFrameCache(_playbackSegment))
        {
            return;
        }

        long clampedMs = NormalizePausedSourceMs(sourceMs, _playbackSegment);
        if (clampedMs == _lastPlaybackTransitionFrameMs)
        {
            return;
        }

        byte[]? frame = CopyCachedFrame(_playbackSegment, clampedMs, ref _playbackCacheBuffer);
        if (frame == null)
        {
            return;
        }

        UpdateScrubCacheOverlay(frame);
        _lastPlaybackTransitionFrameMs = clampedMs;
    }

    private void ClearGapPlaybackState()
    {
        _playingThroughGap = false;
        _gapStartClockMs = 0;
        _gapStartTrackSec = 0;
        _gapTargetSegment = null;
    }

    private void CancelNormalPauseCapture()
    {
        _normalPausePending = false;
        _normalPauseDisplaySourceMs = -1;
        _normalPauseSegment = null;
    }

    /// <summary>
    /// Gap playback pauses the player and records the clock and the track position at the gap
    /// start, so the position timer can advance the cursor through empty track time towards
    /// `_gapTargetSegment`.
    /// </summary>
    private void BeginGapPlayback(ClipSegment targetSegment)
    {
        CancelNormalPauseCapture();
        ResetPlaybackClock();
        _playingThroughGap = true;
        _gapStartClockMs = _playbackClock.ElapsedMilliseconds;
        _gapStartTrackSec = _vm.Timeline.CurrentPosition.TotalSeconds;
        _gapTargetSegment = targetSegment;
        _playbackSegment = null;
        if (!ActivePlayerIsUnavailable) PauseActivePlayer();
        _nativePausedSourceMs = -1;
        ShowGapPreview();
        _positionTimer.Start();
    }

    /// <summary>
    /// Used when a segment has no media path. It stops playback but keeps the gap state and
    /// preview, so the cursor remains a gap position with no target.
    /// </summary>
    private void StopPlaybackPreservingGap()
    {
        _playingThroughGap = true;
        _gapTargetSegment = null;
        ShowGapPreview();
        _vm.Timeline.StopPlayback();
    }

    /// <summary>
    /// Decides how to start a segment. A missing file stops playback; other media uses the bridge
    /// and a load; a pending space-pause on this segment resumes with no seek; a paused player
    /// within a frame of the target resumes. A paused player elsewhere seeks and defers the resume;
    /// a playing player seeks only if it is off by more than the tolerance.
    /// </summary>
    private void EnterSegmentPlayback(ClipSegment segment, TimeSpan sourceTime)
    {
        string? mediaPath = GetSegmentMediaPath(segment);
        if (mediaPath == null)
        {
            StopPlaybackPreservingGap();
            return;
        }

        ClearGapPlaybackState();
        _pausedPositionInGap = false;
        _vm.ShowGapPreview = false;
        _playbackSegment = segment;
        long normalizedSourceMs = NormalizePausedSourceMs(sourceTime, segment);
        _syncingFromMedia = true;
        _vm.Timeline.CurrentPosition = _vm.Timeline.MapSourceToTrack(
            TimeSpan.FromMilliseconds(normalizedSourceMs), segment);
        _syncingFromMedia = false;

        if (ActivePlayerIsUnavailable || !IsSegmentOnLoadedMedia(segment))
        {
            BeginPlaybackTransitionBridge(segment, normalizedSourceMs);
            LoadPlaybackMedia(mediaPath, normalizedSourceMs, autoplay: true);
            return;
        }
        // Audio edited while paused: the mix it needs reopens the media here, playing, covered
        // like a load (a mix still rendering goes in when ready).
        if (TryApplyPreviewMix(normalizedSourceMs, playing: true))
        {
            CancelNormalPauseCapture();
            BeginPlaybackTransitionBridge(segment, normalizedSourceMs);
            return;
        }

        if (_normalPausePending && ReferenceEquals(_normalPauseSegment, segment))
        {
            // Space-pause is intentionally non-blocking, so VLC may still be
            // decoding the pause frame. Resume from the exact UI timestamp
            // without touching media.time to discard that in-flight decode.
            long pauseDisplayMs = _normalPauseDisplaySourceMs >= 0
                ? _normalPauseDisplaySourceMs
                : normalizedSourceMs;
            CancelNormalPauseCapture();
            AnchorPlaybackClock(pauseDisplayMs);
            BeginPlaybackResumeGrace();
            ResumeActivePlayer();
            _nativePausedSourceMs = -1;
            UpdateMediaVolume();
            _positionTimer.Start();
            return;
        }

        if (ActivePlayerIsPaused)
        {
            // For example, at 25 fps (40 ms frames) the tolerance is max(33, 60) = 60. A player
            // paused at 12000 with a target of 12050 simply resumes.
            long frameTolerance = Math.Max(
                33,
                (long)Math.Round(GetFrameDurationMs() * 1.5));
            if (_nativePausedSourceMs >= 0 &&
                Math.Abs(_nativePausedSourceMs - normalizedSourceMs) <= frameTolerance)
            {
                AnchorPlaybackClock(normalizedSourceMs);
                BeginPlaybackResumeGrace();
                ResumeActivePlayer();
                _nativePausedSourceMs = -1;
                UpdateMediaVolume();
                _positionTimer.Start();
                return;
            }

            // Seeks while still paused and leaves the actual resume to ResumeAfterSeekSettled
            // through `_pendingResumeSeekMs`. The recorded deadline is 700 ms ahead.
            SetActivePlayerTime(normalizedSourceMs);
            _nativePausedSourceMs = -1;
            _pendingResumeSeekMs = normalizedSourceMs;
            _pendingResumeSeekDeadline = Environment.TickCount64 + 700L;
            AnchorPlaybackClock(normalizedSourceMs);
            BeginPlaybackResumeGrace();
            _positionTimer.Start();
            return;
        }

        long playerMs = GetActivePlayerTimeMs();
        long tolerance = Math.Max(24, (long)Math.Round(GetFrameDurationMs() * 1.5));
        if (Math.Abs(playerMs - normalizedSourceMs) > tolerance)
        {
            // A seek during playback can leave the previous picture on screen
            // while the timestamp advances, so cover the surface until the
            // new position is displayed.
            BeginPlaybackTransitionBridge(segment, normalizedSourceMs);
            SetActivePlayerTime(normalizedSourceMs);
            // Re-fences after the seek so that pictures counted before the seek do not count as
            // the new position being shown.
            _playbackTransitionBridgePictures = GetDisplayedPictureCount();
        }
        AnchorPlaybackClock(normalizedSourceMs);
        BeginPlaybackResumeGrace();
        if (_player?.State != VLCState.Playing)
            ResumeActivePlayer();
        _nativePausedSourceMs = -1;
        UpdateMediaVolume();
        _positionTimer.Start();
    }

    /// <summary>
    /// Consumes a pending resume seek exactly once. If playback stopped while the seek settled, the
    /// pending time is cleared without resuming, and an active bridge gets its deadline pushed to
    /// 1200 ms from now.
    /// </summary>
    private void ResumeAfterSeekSettled()
    {
        PerfTrace.Mark("resume_seek_settled");
        if (_pendingResumeSeekMs < 0 || !ActivePlayerExists)
            return;
        long resumeMs = _pendingResumeSeekMs;
        _pendingResumeSeekMs = -1;
        if (!_vm.Timeline.IsPlaying)
            return;
        AnchorPlaybackClock(resumeMs);
        BeginPlaybackResumeGrace();
        if (_playbackTransitionBridgeActive)
            _playbackTransitionBridgeDeadline = Environment.TickCount64 + 1200L;
        ResumeActivePlayer();
        _nativePausedSourceMs = -1;
        UpdateMediaVolume();
    }

    /// <summary>
    /// Keeps the displayed time within the segment, ending one frame before SourceOut. For example,
    /// SourceIn 2000 and SourceOut 10000 at 25 fps clamp to 2000 through 9960; a segment shorter
    /// than a frame clamps to SourceIn.
    /// </summary>
    private long ClampPlaybackDisplaySourceMs(long sourceMs)
    {
        if (_playbackSegment == null)
            return Math.Max(0L, sourceMs);

        long min = (long)Math.Round(
            _playbackSegment.SourceIn.TotalMilliseconds);
        long max = (long)Math.Round(
            _playbackSegment.SourceOut.TotalMilliseconds);

        // Stay on the final actual picture until the native boundary
        // arrives. A failed media-end notification then recovers through the
        // normal segment/gap handling instead of stranding Play.
        long lastFramePosition = Math.Max(
            min,
            max - Math.Max(1L, (long)Math.Round(GetFrameDurationMs())));
        return Math.Clamp(sourceMs, min, lastFramePosition);
    }

    /// <summary>
    /// Derives the display time from the anchor plus elapsed clock time, ignoring the actual report
    /// once anchored. For example, an anchor of 4000 taken at clock 1000 gives 4250 at clock 1250.
    /// </summary>
    private long GetInterpolatedPlaybackSourceMs(long actualSourceMs)
    {
        if (_playbackAnchorSourceMs < 0)
            return Math.Max(0L, actualSourceMs);

        // After play resumes, VLC can briefly report the old buffered frame
        // before the first video-clock advance. Keep that pause image frozen
        // instead of walking forward across the display frame interval.
        if (_playbackAwaitingFirstAdvance)
            return _playbackAnchorSourceMs;

        long elapsedMs = Math.Max(
            0L,
            _playbackClock.ElapsedMilliseconds - _playbackAnchorClockMs);
        return Math.Max(0L, _playbackAnchorSourceMs + elapsedMs);
    }

    /// <summary>
    /// Returns 0 when there is no player and the raw native time when there is no anchor. Otherwise
    /// it returns the interpolated time clamped to the segment.
    /// </summary>
    private long GetPauseDisplaySourceMs()
    {
        if (!ActivePlayerExists)
        {
            return 0L;
        }

        long actualMs = GetActivePlayerTimeMs();
        if (_playbackAnchorSourceMs < 0)
        {
            return actualMs;
        }

        // The display surface can hold an older picture while MediaPlayer.Time
        // has already advanced. Use the same anchored clock as repaint fallback
        // so pausing keeps the visibly current range frame, not the latest
        // control callback.
        return ClampPlaybackDisplaySourceMs(
            GetInterpolatedPlaybackSourceMs(actualMs));
    }

    /// <summary>
    /// On reaching a segment end it stops if there is no next segment and plays through a gap if
    /// the next segment starts more than 0.05 s after this one ends. Otherwise it chains in place
    /// when possible, or enters the next segment.
    /// </summary>
    private void AdvanceToNextSegment()
    {
        if (_playbackSegment == null)
            return;

        ClipSegment currentSegment = _playbackSegment;
        ClipSegment? next = _vm.Timeline.GetNextSegment(currentSegment);
        if (next == null)
        {
            StartupProfiler.Mark($"Playback reached final segment boundary: source={GetActivePlayerTimeMs()} ms, out={currentSegment.SourceOut.TotalMilliseconds:F0} ms");
            ResetPlaybackClock();
            _vm.Timeline.StopPlayback();
            return;
        }

        if (next.TrackPosition > currentSegment.TrackEnd + 0.05)
        {
            _syncingFromMedia = true;
            _vm.Timeline.CurrentPosition = TimeSpan.FromSeconds(currentSegment.TrackEnd);
            _syncingFromMedia = false;
            BeginGapPlayback(next);
            return;
        }

        double toleranceMs = Math.Max(
            GetFrameDurationMs(currentSegment),
            GetFrameDurationMs(next)) * 1.5;
        // Chaining needs the same file and a cut within 1.5 of the longer frame duration. For
        // example, at 30 fps on both sides the tolerance is 50 ms, so a SourceOut of 8000 and a
        // SourceIn of 8030 in the same file chain.
        bool canChainInPlace = MediaPathEquals(
            GetSegmentMediaPath(currentSegment),
            GetSegmentMediaPath(next)) &&
            Math.Abs((currentSegment.SourceOut - next.SourceIn).TotalMilliseconds) <= toleranceMs;
        if (canChainInPlace)
        {
            // Same physical file continuing past a split point — switch
            // mappings without reloading or losing what VLC has buffered.
            _playbackSegment = next;
            UpdateMediaVolume();
            long inPosition = (long)Math.Round(next.SourceIn.TotalMilliseconds);
            _syncingFromMedia = true;
            _vm.Timeline.CurrentPosition = TimeSpan.FromSeconds(next.TrackPosition);
            _syncingFromMedia = false;
            AnchorPlaybackClock(inPosition);
            // Playback is continuous here, so there is a shorter 500 ms grace and no first-advance
            // hold. Seeding the last displayed time keeps the cursor on the new in-point.
            _playbackResumeGraceUntilMs = _playbackClock.ElapsedMilliseconds + 500;
            _lastDisplayedPlaybackSourceMs = inPosition;
            return;
        }

        EnterSegmentPlayback(next, next.SourceIn);
    }

    /// <summary>
    /// Ignores the end event while stopped, in a gap, opening, bridging or inside the resume grace,
    /// so a stale end from a previous media or seek cannot skip a segment.
    /// </summary>
    private void OnPlayerEndReached()
    {
        StartupProfiler.Mark($"Player EndReached event: source={GetActivePlayerTimeMs()} ms, playing={_vm.Timeline.IsPlaying}, graceRemaining={_playbackResumeGraceUntilMs - _playbackClock.ElapsedMilliseconds} ms");
        StartupProfiler.FlushSoon("player end reached");
        if (!_vm.Timeline.IsPlaying)
            return;
        if (_playingThroughGap)
            return;
        if (_openingMedia)
            return;
        if (_playbackTransitionBridgeActive)
            return;
        if (_playbackClock.ElapsedMilliseconds < _playbackResumeGraceUntilMs)
            return;

        if (_playbackSegment is not null && _vm.Timeline.GetNextSegment(_playbackSegment) is not null)
        {
            AdvanceToNextSegment();
            return;
        }

        _vm.Timeline.StopPlayback();
    }

    /// <summary>
    /// Setting `_confirmedClose` before Close makes the closing handler return without prompting.
    /// </summary>
    internal void CloseForUpdate()
    {
        _confirmedClose = true;
        SaveWindowBounds();
        Close();
    }

    internal void CloseForScenario()
    {
        _confirmedClose = true;
        SaveWindowBounds();
        Close();
    }

    /// <summary>
    /// Cancel must be set before the first await, because the event completes when the handler
    /// yields. A confirmed close then calls Close again, and that second pass returns early through
    /// `_confirmedClose`.
    /// </summary>
    private async void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs e)
    {
        if (_confirmedClose)
            return;

        if (_vm.ShouldConfirmClose)
        {
            e.Cancel = true;
            bool confirmed = await DialogService.ConfirmAsync(
                "Unsaved work",
                "You have a clip loaded that hasn't been exported yet.\n\nAre you sure you want to close?",
                "Close",
                "Cancel");

            if (confirmed)
            {
                _confirmedClose = true;
                SaveWindowBounds();
                Close();
            }

            return;
        }

        SaveWindowBounds();
    }
}
