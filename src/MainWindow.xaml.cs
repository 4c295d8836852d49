/*
 * Runs the editor's main window: the constructor sets the many millisecond fields to the -1 "no
 * value" sentinel, builds the custom title bar and DWM frame, hooks view-model events and creates
 * the playback and scrubbing timers that share those fields. Edge resizing works through two
 * native hooks that answer resize hit tests: one replaces the main window procedure and one
 * subclasses WinUI's content child window. Startup display can be staged by calling
 * PrepareForFirstPaint to cloak and activate, then awaiting WaitForFirstPaintAsync, then
 * ShowForHandoff to uncloak; Reveal is the direct path. Player helpers wrap a possibly null LibVLC
 * player so callers never need their own null checks.
 */
using MeltaVik.Helpers;
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.ViewModels;
using LibVLCSharp.Shared;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using WinRT.Interop;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using MeltaVik.Diagnostics;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
namespace MeltaVik;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The setter ignores a reassignment of the same object and refreshes volume only when neither
    /// scrubbing nor the transition bridge is active, so those modes keep control of the volume
    /// themselves.
    /// </summary>
    private ClipSegment? _playbackSegment
    {
        get => _playbackSegmentValue;
        set
        {
            if (ReferenceEquals(_playbackSegmentValue, value))
                return;
            _playbackSegmentValue = value;
            if (!_scrubbing && !_playbackTransitionBridgeActive)
                UpdateMediaVolume();
        }
    }

    public MainWindow(MainViewModel vm, SettingsService settingsService, FFmpegService ffmpeg)
    {
        // Each window gets its own session folder, for example LocalAppFolder\preview-mixes\
        // followed by the Guid's 32 hex digits with no hyphens.
        _previewMixFolder = Path.Combine(AppPaths.LocalAppFolder, "preview-mixes", Guid.NewGuid().ToString("N"));
        _previewMixes = new(StringComparer.Ordinal);
        // Starting from a completed task means anything awaiting the mix task before the first mix
        // is queued continues at once.
        _previewMixTask = Task.CompletedTask;

        AppVersionText = $"v{UpdateService.CurrentVersion}";
        _playbackClock = Stopwatch.StartNew();
        _swapChainOptions = Array.Empty<string>();
        // These fields use -1 as "nothing pending"; checks such as _pendingNativeRevealMs >= 0 in
        // the overlay timer depend on it, so new code must compare against the sentinel rather
        // than 0.
        _pendingQuickScrubSeekMs = -1;
        _scrubTargetMs = -1;
        _pendingNativeRevealMs = -1;
        _lastRevealPictureSample = -1;
        _pendingResumeSeekMs = -1;
        _nativePausedSourceMs = -1;
        _normalPauseDisplaySourceMs = -1;
        _latestPausedSeekMs = -1;
        _pendingInitialSourceMs = -1;
        _smoothScrubDisplayedMs = -1;
        _smoothScrubTargetMs = -1;
        _playbackAnchorSourceMs = -1;
        _lastActualPlaybackSourceMs = -1;
        _lastDisplayedPlaybackSourceMs = -1;
        _playbackTransitionBridgeSourceMs = -1;
        _lastPlaybackTransitionFrameMs = -1;
        // Continuations run asynchronously so completing this from the Loaded handler does not run
        // WaitForFirstPaintAsync's continuation inline inside that handler.
        _loadedCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _initialFramePauseMs = -1;
        _appliedPassthroughRects = Array.Empty<RectInt32>();
        _appliedNonClientWidth = -1;
        _appliedNonClientHeight = -1;
        _appliedResizeBorder = -1;
        // Named elements such as RootLayout, TitleBarGrid and TimelineControl exist only after
        // this call, so everything below must stay after it.
        using (StartupProfiler.Measure("MainWindow InitializeComponent"))
            InitializeComponent();

        _vm = vm;
        _settingsService = settingsService;
        _ffmpeg = ffmpeg;
        RootLayout.DataContext = vm;

        Title = AppTitleText;
        AppTitleTextBlock.Text = AppTitleText;
        ShellVersionText.Text = AppVersionText;
        LoadPreferenceItems();
        // The icon is applied only when the file is present in the app's Assets folder; otherwise
        // the default icon stays.
        string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        if (File.Exists(iconPath))
            AppWindow.SetIcon(iconPath);
        // Content is extended at both the Window and AppWindow level, and the collapsed height
        // option drops the system caption strip so the XAML title bar fills that space.
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Collapsed;
        // Fully transparent (alpha 0) backgrounds for active, inactive and caption-button states
        // let the XAML content show through.
        Color transparentLikeShell = Color.FromArgb(0, 0, 0, 0);
        AppWindow.TitleBar.BackgroundColor = transparentLikeShell;
        AppWindow.TitleBar.InactiveBackgroundColor = transparentLikeShell;
        AppWindow.TitleBar.ButtonBackgroundColor = transparentLikeShell;
        AppWindow.TitleBar.ButtonInactiveBackgroundColor = transparentLikeShell;
        // TitleBarGrid becomes the drag region; the window-procedure hook later turns interactive
        // controls inside it back into client area.
        SetTitleBar(TitleBarGrid);
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // The border is kept for the DWM frame while the system title bar is hidden; the
            // window cannot be sized below 960 by 600.
            presenter.SetBorderAndTitleBar(hasBorder: true, hasTitleBar: false);
            presenter.PreferredMinimumWidth = 960;
            presenter.PreferredMinimumHeight = 600;
        }
        _vm.Export.SetOutputFileName = SetOutputFileName;
        ApplyDwmWindowFrameAttributes();
        AppWindow.Changed += OnAppWindowChanged;
        // Taskbar progress is bound to the native handle, which already exists at this point.
        _taskbarProgress = new(WindowNative.GetWindowHandle(this));
        _vm.Export.PropertyChanged += ExportPropertyChanged;

        RootLayout.Loaded += RootLayout_Loaded;
        RootLayout.KeyDown += OnKeyDown;

        // Pressing space while a Button is focused triggers that button's Click twice in WinUI 3
        // (once from the accelerator, once from the button's own space handling). Handling the
        // accelerator globally ourselves and suppressing it while a TextBox has focus avoids
        // both problems: the toggle runs exactly once, and typing spaces in the title still works.
        var playPause = new KeyboardAccelerator { Key = VirtualKey.Space };
        // Hidden placement stops the accelerator from showing a "Space" tooltip on elements.
        RootLayout.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        playPause.Invoked += SpaceAccelerator_Invoked;
        RootLayout.KeyboardAccelerators.Add(playPause);

        // Right after a menu item is clicked, focus returns to the menu button and the highlight lingers.
        ((MenuFlyout)FileMenuButton.Flyout).Closed += FocusEditorSink;
        ((MenuFlyout)SettingsMenuButton.Flyout).Closed += FocusEditorSink;

        // A preview area resize only affects cache sizing; a window resize also changes the
        // maximized inset and the title bar regions.
        PreviewArea.SizeChanged += PreviewViewport_SizeChanged;
        SizeChanged += Window_SizeChanged;
        MenuButtonsPanel.SizeChanged += TitleBar_SizeChanged;
        WindowControlsPanel.SizeChanged += CaptionButtons_SizeChanged;
        // This runs after every layout pass, so title bar regions follow any control that moves
        // without its own size changing.
        RootLayout.LayoutUpdated += TitleBar_LayoutUpdated;
        AppWindow.Closing += OnAppWindowClosing;
        Closed += OnClosed;

        // LibVLC native libraries must be loaded before any player or media object is created.
        using (StartupProfiler.Measure("LibVLC Core.Initialize"))
            LibVLCSharp.Shared.Core.Initialize();
        // 16ms ≈ 60Hz, in step with a typical display refresh.
        _positionTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
        _positionTimer.Tick += OnPositionTimerTick;
        // Drag updates only record _scrubTargetMs and mark it dirty; this 33ms tick performs at
        // most one seek, so many pointer moves between ticks collapse into a single seek to the
        // latest target.
        _scrubSeekTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
        _scrubSeekTimer.Tick += ScrubSeekTimer_Tick;
        // A one-shot delay: the tick stops the timer and ends scrub mode only if scrubbing is
        // still active.
        _scrubEndTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
        _scrubEndTimer.Tick += ScrubEndTimer_Tick;
        _scrubOverlayHideTimer = new() { Interval = TimeSpan.FromMilliseconds(60) };
        _scrubOverlayHideTimer.Tick += ScrubOverlayHideTimer_Tick;
        _smoothScrubTimer = new() { Interval = TimeSpan.FromMilliseconds(16) };
        _smoothScrubTimer.Tick += SmoothScrubTimer_Tick;
        vm.PropertyChanged += VmPropertyChanged;
        vm.Timeline.PropertyChanged += TimelinePropertyChanged;
        vm.FrameCachePool.CacheChanged += OnPreviewCacheChanged;
        vm.Timeline.SegmentAudioChanged += UpdateMediaVolume;
        TimelineControl.AddMediaRequested += OpenMedia;
        TimelineControl.MediaFilesDropped += AddClipsToTimeline;
    }

    private DispatcherQueue Ui => DispatcherQueue;

    private bool ActivePlayerExists => _player is not null;

    private bool ActivePlayerHasMedia
    {
        get
        {
            using Media? media = _player?.Media;
            return media is not null;
        }
    }

    private bool ActivePlayerIsPaused => _player?.State == VLCState.Paused;

    /// <summary>
    /// The null-forgiving access is reached only after media was found, which requires a player.
    /// An ended player counts too: LibVLC 3 neither plays nor seeks its ended input again, so the
    /// callers load the media afresh (which releases that input) instead of playing or seeking it.
    /// </summary>
    private bool ActivePlayerIsUnavailable =>
        !ActivePlayerHasMedia || _player!.State is VLCState.Error or VLCState.Ended;

    /// <summary>
    /// A missing player and any negative reported time both read as 0.
    /// </summary>
    private long GetActivePlayerTimeMs() => Math.Max(0, _player?.Time ?? 0);

    private long GetDisplayedPictureCount()
    {
        using Media? media = _player?.Media;
        // Without a player or media the count is 0, which the reveal check treats as no picture
        // shown.
        return media?.Statistics.DisplayedPictures ?? 0;
    }

    private void SetActivePlayerTime(long sourceMs)
    {
        // When a preview mix takes the seek, the player's time is not set directly.
        if (TryApplyPreviewMix(sourceMs, _vm.Timeline.IsPlaying))
            return;
        if (_player is null)
            return;
        _player.Time = Math.Max(0, sourceMs);
    }

    private void PauseActivePlayer()
    {
        _player?.SetPause(true);
        // After pausing, the preview mix is brought in line with the paused position.
        TryApplyPreviewMix(GetActivePlayerTimeMs(), playing: false);
    }

    private void ResumeActivePlayer()
    {
        if (_player is null)
            return;
        // From idle or stopped states the player needs Play; otherwise unpausing continues from the
        // current position. An ended player never gets here: it counts as unavailable and reloads.
        if (_player.State is VLCState.NothingSpecial or VLCState.Stopped)
            _player.Play();
        else
            _player.SetPause(false);
    }

    private void StopActivePlayer()
    {
        _player?.Stop();
    }

    private void SetActivePlayerVolume(double volume)
    {
        if (_player is null)
            return;
        // Volume is clamped to 0..1 and scaled to 0..100, so 0.456 becomes 46; 0 or less also
        // mutes, and UI capture mode always forces 0.
        double v = Math.Clamp(volume, 0, 1);
        _player.Mute = v <= 0;
        _player.Volume =
            UiCaptureMode.Active ? 0 : (int)Math.Round(v * 100);
    }

    /// <summary>
    /// Paths are compared case-insensitively, so two spellings of the same file count as one loaded
    /// media.
    /// </summary>
    private static bool MediaPathEquals(string? a, string? b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private string? GetSegmentMediaPath(ClipSegment? segment)
    {
        // A null segment, or a segment without a source project, falls back to the main clip's
        // path.
        if (segment is null)
            return _vm.Clip?.FilePath;

        ClipProject? source = _vm.Timeline.GetSource(segment) ?? _vm.Clip;
        return source?.FilePath;
    }

    private bool IsSegmentOnLoadedMedia(ClipSegment? segment) =>
        MediaPathEquals(GetSegmentMediaPath(segment), _currentMediaPath);

    /// <summary>
    /// The frame cache is allowed whenever some media path resolves, whether or not that media is
    /// loaded in the player.
    /// </summary>
    private bool CanUseFrameCache(ClipSegment? segment) => GetSegmentMediaPath(segment) is not null;

    private void ApplyDwmWindowFrameAttributes()
    {
        ApplyDwmWindowCornerPreference();
        ApplyDwmWindowBorderColor();
    }

    private void ApplyDwmWindowCornerPreference()
    {
        IntPtr hwnd = WindowNative.GetWindowHandle(this);
        if (hwnd == IntPtr.Zero) return;
        int preference = 2; // DWMWCP_ROUND
        _ = DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref preference, sizeof(int));
    }

    private void ApplyDwmWindowBorderColor()
    {
        IntPtr hwnd = WindowNative.GetWindowHandle(this);
        if (hwnd == IntPtr.Zero) return;
        // This fallback is used when no ToolbarBg brush resource exists.
        uint colorRef = 0x0013130Fu;
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("ToolbarBg", out object? value)
            && value is SolidColorBrush brush)
            colorRef = ToColorRef(brush.Color);
        _ = DwmSetWindowAttribute(hwnd, DwmwaBorderColor, ref colorRef, sizeof(uint));
    }

    /// <summary>
    /// COLORREF holds red in the low byte, then green, then blue: R=0x12, G=0x34, B=0x56 gives
    /// 0x00563412.
    /// </summary>
    private static uint ToColorRef(Color color) => color.R | ((uint)color.G << 8) | ((uint)color.B << 16);

    private void InstallResizeHitTest()
    {
        // Installation is idempotent; the delegate is kept in a field so the garbage collector
        // cannot free it while native code still calls the pointer.
        if (_originalWndProc != IntPtr.Zero) return;
        _windowHwnd = WindowNative.GetWindowHandle(this);
        if (_windowHwnd == IntPtr.Zero) return;
        _resizeWndProc = OnWindowMessage;
        _originalWndProc = SetWindowLongPtr(
            _windowHwnd,
            -4, // GWLP_WNDPROC
            Marshal.GetFunctionPointerForDelegate(_resizeWndProc));
        // A zero previous procedure means the replacement failed; otherwise the frame-changed
        // SetWindowPos makes Windows resend WM_NCCALCSIZE through the new procedure.
        if (_originalWndProc == IntPtr.Zero)
            _resizeWndProc = null;
        else
            // SWP_FRAMECHANGED | SWP_NOMOVE | SWP_NOSIZE | SWP_NOOWNERZORDER | SWP_NOZORDER
            SetWindowPos(_windowHwnd, IntPtr.Zero, 0, 0, 0, 0, 0x0227u);
    }

    private void RestoreWindowProc()
    {
        // The child subclass is removed first because its hit tests use _windowHwnd, which is
        // cleared below.
        RemoveContentIslandResizeHitTest();
        if (_windowHwnd == IntPtr.Zero || _originalWndProc == IntPtr.Zero) return;
        SetWindowLongPtr(_windowHwnd, -4, _originalWndProc);
        _originalWndProc = IntPtr.Zero;
        _windowHwnd = IntPtr.Zero;
        _resizeWndProc = null;
    }

    private void InstallContentIslandResizeHitTest()
    {
        if (_windowHwnd == IntPtr.Zero) return;
        // A live existing hook is kept; a handle to a destroyed child is cleared so a new one can
        // be found.
        if (_contentIslandHwnd != 0)
        {
            if (IsWindow(_contentIslandHwnd)) return;
            _contentIslandHwnd = 0;
            _contentIslandWndProc = null;
        }

        nint contentIsland = 0;
        // Returning false stops enumeration at the first child with the bridge class.
        EnumChildWindows(_windowHwnd, (hwnd, _) =>
        {
            var className = new StringBuilder(128);
            GetClassName(hwnd, className, className.Capacity);
            if (className.ToString() == "Microsoft.UI.Content.DesktopChildSiteBridge")
            {
                contentIsland = hwnd;
                return false;
            }
            return true;
        }, 0);
        if (contentIsland == 0) return;

        _contentIslandWndProc = OnContentIslandWindowMessage;
        // Subclass id 1 must match the id passed to RemoveWindowSubclass; the delegate field keeps
        // the callback alive.
        if (SetWindowSubclass(contentIsland, _contentIslandWndProc, 1, 0))
        {
            _contentIslandHwnd = contentIsland;
            return;
        }
        _contentIslandWndProc = null;
    }

    private void RemoveContentIslandResizeHitTest()
    {
        if (_contentIslandHwnd != 0 && _contentIslandWndProc is not null && IsWindow(_contentIslandHwnd))
            RemoveWindowSubclass(_contentIslandHwnd, _contentIslandWndProc, 1);
        _contentIslandHwnd = 0;
        _contentIslandWndProc = null;
    }

    // WinUI hosts the client area in a "Microsoft.UI.Content.DesktopChildSiteBridge" child
    // window, which receives the mouse input near the window edges. Answer resize hits for it
    // so those edges still resize the main window.
    private nint OnContentIslandWindowMessage(
        nint hwnd,
        uint msg,
        nuint wParam,
        nint lParam,
        nuint subclassId,
        nuint refData)
    {
        // WM_MOUSEMOVE or WM_LBUTTONDOWN
        if ((msg == WmMouseMove || msg == WmMouseMove + 1) && GetCursorPos(out PointInt32 cursor))
        {
            // Mouse messages are hit-tested against the main window's border using the screen
            // cursor position.
            int hit = (int)HitTestResizeBorder(_windowHwnd, PackScreenPoint(cursor.X, cursor.Y));
            if (IsResizeHit(hit))
            {
                if (msg == WmMouseMove)
                {
                    SetResizeCursor(hit);
                }
                else
                {
                    // Hand the press to the main window's native size loop for the matching edge (SC_SIZE).
                    ReleaseCapture();
                    // hit - HtLeft + 1 numbers the edges from 1, so HtLeft becomes SC_SIZE + 1 and
                    // each later edge adds one more.
                    SendMessage(_windowHwnd, WmSysCommand, (uint)(0xF000 | (hit - HtLeft + 1)), 0);
                }
                // Returning 0 keeps the child from handling the move or press itself.
                return 0;
            }
        }

        if (msg == WmNcHitTest)
        {
            // A nonzero border hit from the main window wins over the child's own answer.
            nint main = HitTestResizeBorder(_windowHwnd, lParam);
            if (main != 0) return main;
        }

        if (msg == WmSetCursor)
        {
            HiddenCursor.Trace($"WM_SETCURSOR hwnd={hwnd} wParam={wParam:x} lParam={lParam:x} active={HiddenCursor.Active}");
            // The low word of lParam holds the hit code; when the cursor position is available it
            // is replaced by a fresh border test.
            int hit = GetSignedLoWord(lParam);
            if (GetCursorPos(out PointInt32 cursorPos))
                hit = (int)HitTestResizeBorder(_windowHwnd, PackScreenPoint(cursorPos.X, cursorPos.Y));
            if (SetResizeCursor(hit))
                return 1;
            // Returning 1 marks the cursor as set so the child does not replace the hidden cursor.
            if (HiddenCursor.Active)
            {
                HiddenCursor.Apply();
                return 1;
            }
        }
        else if (msg == WmNcLButtonDown && IsResizeHit((int)wParam))
        {
            // This press is posted rather than sent, so the size loop starts after this handler
            // returns.
            ReleaseCapture();
            _ = PostMessage(_windowHwnd, WmSysCommand, (uint)(0xF000 | ((int)wParam - HtLeft + 1)), 0);
            return 0;
        }
        else if (msg == WmNcDestroy)
        {
            // The child is destroyed when WinUI tears its island down; remove the hook with it.
            nint prior = DefSubclassProc(hwnd, msg, wParam, lParam);
            RemoveWindowSubclass(hwnd, _contentIslandWndProc, subclassId);
            _contentIslandHwnd = 0;
            _contentIslandWndProc = null;
            return prior;
        }

        nint previous = DefSubclassProc(hwnd, msg, wParam, lParam);

        // The child may reset the cursor while handling the message; re-assert the hidden cursor.
        if (msg is WmMouseMove or WmPointerUpdate && HiddenCursor.Active)
            HiddenCursor.Apply();

        return previous;
    }

    private static bool IsResizeHit(int hit) => hit is >= HtLeft and <= HtBottomRight;

    /// <summary>
    /// Non-resize hit codes load no cursor and return false, letting callers fall through to other
    /// handling.
    /// </summary>
    private static bool SetResizeCursor(int hit)
    {
        IntPtr cursor = hit switch
        {
            HtLeft or HtRight => LoadCursor(IntPtr.Zero, IdcSizeWe),
            HtTop or HtBottom => LoadCursor(IntPtr.Zero, IdcSizeNs),
            HtTopLeft or HtBottomRight => LoadCursor(IntPtr.Zero, IdcSizeNwSe),
            HtTopRight or HtBottomLeft => LoadCursor(IntPtr.Zero, IdcSizeNeSw),
            _ => IntPtr.Zero,
        };
        if (cursor == IntPtr.Zero) return false;
        SetCursor(cursor);
        return true;
    }

    private IntPtr OnWindowMessage(IntPtr hwnd, uint msg, nuint wParam, nint lParam)
    {
        // The first show of the window is intercepted: SWP_SHOWWINDOW is removed from the
        // structure written back to lParam, and the reveal is queued to show the window later.
        if (msg == WmWindowPosChanging && _suppressInitialShow && lParam != IntPtr.Zero)
        {
            WindowPos pos = Marshal.PtrToStructure<WindowPos>(lParam);
            if ((pos.Flags & SwpShowWindow) != 0)
            {
                pos.Flags &= ~SwpShowWindow;
                Marshal.StructureToPtr(pos, lParam, false);
                _suppressInitialShow = false;
                _pendingInitialShow = true;
                QueueInitialWindowReveal();
            }
        }
        if (msg == WmNcCalcSize)
        {
            // Only the rectangle form (nonzero wParam) is adjusted, and never while maximized.
            if (wParam != 0 && lParam != IntPtr.Zero && !IsWindowMaximized())
            {
                // Extend the client area 1px above the default top edge.
                NcCalcSizeParams ncParams = Marshal.PtrToStructure<NcCalcSizeParams>(lParam);
                ncParams.ClientRect.Top -= 1;
                Marshal.StructureToPtr(ncParams, lParam, false);
            }
            // Returning zero without the original procedure keeps the proposed rectangle as the
            // client area, so no standard frame is drawn.
            return IntPtr.Zero;
        }
        if (msg == WmNcHitTest)
        {
            // The app's own border test runs first, so edges resize even where the original
            // procedure would answer differently.
            IntPtr resizeHit = HitTestResizeBorder(hwnd, lParam);
            if (resizeHit != IntPtr.Zero)
                return resizeHit;

            nint hit = CallWindowProc(_originalWndProc, hwnd, msg, wParam, lParam);
            // 2 = HTCAPTION
            if (hit == 2 || hit == HtTop || hit == HtRight || hit == HtTopRight)
            {
                int x = GetSignedLoWord(lParam);
                int y = GetSignedHiWord(lParam);
                if (GetWindowRect(hwnd, out WindowRect rect)
                    && IsOverInteractiveTitleBarControl(x, y, rect, hit != 2))
                {
                    return 1; // HTCLIENT
                }
            }

            return hit;
        }
        return CallWindowProc(_originalWndProc, hwnd, msg, wParam, lParam);
    }

    private void QueueInitialWindowReveal()
    {
        // A one-shot flag; low priority lets higher-priority dispatcher work run before the window
        // appears.
        if (!_pendingInitialShow)
            return;

        _pendingInitialShow = false;
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            if (_windowHwnd == IntPtr.Zero)
                return;

            ShowWindow(_windowHwnd, 5); // SW_SHOW
            SetForegroundWindow(_windowHwnd);
        });
    }

    /// <summary>
    /// Cloaks the window through DWM and activates it, so WinUI can build its content
    /// before the window becomes visible.
    /// </summary>
    public bool PrepareForFirstPaint()
    {
        // The handle is stored here because ShowForHandoff and the hooks all use _windowHwnd.
        _windowHwnd = WindowNative.GetWindowHandle(this);
        int cloak = 1;
        // 13 = DWMWA_CLOAK
        if (DwmSetWindowAttribute(_windowHwnd, 13, ref cloak, sizeof(int)) >= 0)
        {
            _startupCloaked = true;
            // The procedure is installed before Activate so the first show passes through
            // OnWindowMessage, which holds that show back until the dispatcher's low-priority work.
            _suppressInitialShow = true;
            InstallResizeHitTest();
            Activate();
            return true;
        }
        // A false result means the cloak could not be applied and the window was neither hooked
        // nor activated here.
        return false;
    }

    /// <summary>
    /// Waits (at most one second in total) for the root layout to load and then for one
    /// rendered frame.
    /// </summary>
    public async Task WaitForFirstPaintAsync()
    {
        // One timeout task serves both waits, so the whole call finishes within about one second
        // and returns quietly if loading is late.
        Task timeout = Task.Delay(1000);
        Task bootstrapped = await Task.WhenAny(_loadedCompletion.Task, timeout);
        if (bootstrapped != _loadedCompletion.Task)
            return;

        var rendered = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnRendering(object? s, object e) => rendered.TrySetResult(null);
        CompositionTarget.Rendering += OnRendering;
        try
        {
            _ = await Task.WhenAny(rendered.Task, timeout);
        }
        finally
        {
            // The handler is removed in every case so it does not fire on later frames.
            CompositionTarget.Rendering -= OnRendering;
        }
    }

    /// <summary>
    /// Reveals the window still cloaked by <see cref="PrepareForFirstPaint"/>.
    /// </summary>
    public void ShowForHandoff()
    {
        if (_startupCloaked)
        {
            int notCloaked = 0;
            // A failing HRESULT throws here, leaving _startupCloaked true and the window not
            // shown.
            Marshal.ThrowExceptionForHR(DwmSetWindowAttribute(_windowHwnd, 13, ref notCloaked, sizeof(int)));
            _startupCloaked = false;
        }
        _ = ShowWindow(_windowHwnd, 5);
    }

    public void Reveal()
    {
        // The handle is fetched lazily when PrepareForFirstPaint did not run.
        if (_windowHwnd == IntPtr.Zero)
            _windowHwnd = WindowNative.GetWindowHandle(this);

        if (_windowHwnd != IntPtr.Zero)
        {
            ShowWindow(_windowHwnd, 5);
            SetForegroundWindow(_windowHwnd);
        }
        Activate();
        // If the procedure is already installed, this call does nothing.
        InstallResizeHitTest();
        ArmMainWindowVisibleMarker();
    }

    /// <summary>
    /// Hooks the next Rendering callback to mark the main window as visible, when perf
    /// tracing is enabled; only arms once.
    /// </summary>
    private void ArmMainWindowVisibleMarker()
    {
        // The flag keeps the Rendering handler from being attached more than once.
        if (!PerfTrace.Enabled || _perfMainVisibleArmed) return;
        _perfMainVisibleArmed = true;
        CompositionTarget.Rendering += OnFirstFrameRendered;
    }
}
