/*
 * The preview player: one LibVLC instance and MediaPlayer, made on the first media load with the
 * swap-chain options the VideoView hands over, whose events come back through the dispatcher to
 * the OnPlayer* handlers. The position timer moves the playhead from the anchored playback clock
 * across segments and gaps; timeline seeks while paused run as a scrub (cached frames from the
 * frame cache shown at once, a decode stream filling the cache around the scrub position until
 * the scrub ends, at most one native seek per 33 ms, the native frame revealed once it has
 * settled). Segments whose audio was edited play a preview mix that FFmpegService renders into
 * this window's session folder; the player takes it as an extra audio track.
 */
using System.ComponentModel;
using LibVLCSharp.Platforms.Windows;
using LibVLCSharp.Shared;
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace MeltaVik;

public sealed partial class MainWindow : Window
{
    private LibVLC? _libVlc;
    private MediaPlayer? _player;
    private string[] _swapChainOptions;
    private string? _currentMediaPath;
    private bool _openingMedia;
    private long _pendingInitialSourceMs;
    private bool _resumePlaybackAfterOpen;
    private long _initialFramePauseMs;
    private long _firstFrameFence = -1;
    private long _firstFrameDeadline;
    private bool _syncingFromMedia;

    private readonly DispatcherTimer _positionTimer;
    private readonly DispatcherTimer _scrubSeekTimer;
    private readonly DispatcherTimer _scrubEndTimer;
    private readonly DispatcherTimer _scrubOverlayHideTimer;
    private readonly DispatcherTimer _smoothScrubTimer;

    private readonly System.Diagnostics.Stopwatch _playbackClock;
    private ClipSegment? _playbackSegmentValue;
    private long _playbackAnchorSourceMs;
    private long _playbackAnchorClockMs;
    private long _lastActualPlaybackSourceMs;
    private long _lastDisplayedPlaybackSourceMs;
    private long _playbackResumeGraceUntilMs;
    private bool _playbackAwaitingFirstAdvance;
    private long _playbackFirstAdvanceHoldUntilMs;
    private long _pendingResumeSeekMs;
    private long _pendingResumeSeekDeadline;

    private bool _playbackTransitionBridgeActive;
    private long _playbackTransitionBridgeDeadline;
    private long _playbackTransitionBridgePictures;
    private long _playbackTransitionBridgeSourceMs;
    private long _lastPlaybackTransitionFrameMs;
    private byte[]? _playbackCacheBuffer;

    private bool _playingThroughGap;
    private bool _pausedPositionInGap;
    private long _gapStartClockMs;
    private double _gapStartTrackSec;
    private ClipSegment? _gapTargetSegment;

    private bool _normalPausePending;
    private long _normalPauseDisplaySourceMs;
    private ClipSegment? _normalPauseSegment;
    private long _nativePausedSourceMs;
    private long _latestPausedSeekMs;

    private bool _scrubbing;
    private bool _scrubSeekDirty;
    private bool _scrubStreaming;
    private long _scrubTargetMs;
    private long _pendingQuickScrubSeekMs;
    private long _pendingNativeRevealMs;
    private long _pendingNativeRevealDeadline;
    private long _pendingNativeRevealPictures;
    private long _lastRevealPictureSample;
    private long _smoothScrubDisplayedMs;
    private long _smoothScrubTargetMs;
    private byte[]? _scrubCacheBuffer;
    private WriteableBitmap? _scrubCacheBitmap;
    private int _cacheFrameWidth;
    private int _cacheFrameHeight;
    /// <summary>Cached-frame size last given to each source's frame cache.</summary>
    private readonly Dictionary<string, (int Width, int Height)> _previewCacheSizes =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly string _previewMixFolder;
    /// <summary>Preview mix file per segment audio state (see PreviewMixKey).</summary>
    private readonly Dictionary<string, string> _previewMixes;
    /// <summary>The chain of mix renders; one ffmpeg mix runs at a time.</summary>
    private Task _previewMixTask;
    /// <summary>The mix attached to the loaded media; null plays the file's own audio.</summary>
    private string? _appliedPreviewMix;

    private void VideoView_Initialized(object? sender, InitializedEventArgs e)
    {
        _swapChainOptions = e.SwapChainOptions;
    }

    /// <summary>
    /// Opens the media at startMs; the first call creates the LibVLC instance and the player.
    /// OnPlayerPlaying finishes the open: it seeks, then plays on or holds the first frame.
    /// </summary>
    private void LoadPlaybackMedia(string path, long startMs, bool autoplay)
    {
        if (_libVlc is null || _player is null)
        {
            using (StartupProfiler.Measure("LibVLC player create"))
            {
                _libVlc = new LibVLC(_swapChainOptions);
                _player = new MediaPlayer(_libVlc)
                {
                    EnableHardwareDecoding = _settingsService.Load().HardwareAcceleration,
                };
            }
            _player.Playing += (_, _) => Ui.TryEnqueue(OnPlayerPlaying);
            _player.Paused += (_, _) => Ui.TryEnqueue(OnPlayerPaused);
            _player.EncounteredError += (_, _) => Ui.TryEnqueue(OnPlayerError);
            _player.EndReached += (_, _) => Ui.TryEnqueue(OnPlayerEndReached);
            VideoView.MediaPlayer = _player;
        }

        if (!MediaPathEquals(path, _currentMediaPath))
        {
            // Another file: the segment opened on it takes its own mix if one is ready (else it renders).
            _appliedPreviewMix = null;
            if (_playbackSegment is { } segment && MediaPathEquals(GetSegmentMediaPath(segment), path))
                _appliedPreviewMix = GetPreviewMix(segment);
        }
        _currentMediaPath = path;
        _openingMedia = true;
        _pendingInitialSourceMs = Math.Max(0, startMs);
        _resumePlaybackAfterOpen = autoplay;
        _nativePausedSourceMs = -1;
        using var media = new Media(_libVlc, new Uri(path));
        if (_appliedPreviewMix is not null)
        {
            // The mix is added after the file's own audio tracks and selected in their place.
            media.AddSlave(MediaSlaveType.Audio, 4, new Uri(_appliedPreviewMix).AbsoluteUri);
            media.AddOption($":audio-track={SourceOf(_playbackSegment)?.AudioTrackCount ?? 1}");
        }
        SetActivePlayerVolume(0.0);
        _player.Play(media);
        // Armed after Play so the fence counts the new media's pictures.
        ArmFirstFrameWatcher();
        UpdatePreviewViewportCacheSizing();
    }

    private ClipProject? SourceOf(ClipSegment? segment) =>
        segment is null ? _vm.Clip : _vm.Timeline.GetSource(segment) ?? _vm.Clip;

    /// <summary>
    /// Watches for the next picture the player presents: marks the first video frame and, when
    /// the open was not meant to play, holds that frame paused. Media that shows no picture
    /// within two seconds (no video track) is held all the same.
    /// </summary>
    private void ArmFirstFrameWatcher()
    {
        if (_firstFrameFence < 0)
            CompositionTarget.Rendering += OnFirstFrameWatch;
        _firstFrameFence = GetDisplayedPictureCount();
        _firstFrameDeadline = Environment.TickCount64 + 2000L;
    }

    private void OnFirstFrameWatch(object? sender, object e)
    {
        if (_openingMedia)
        {
            // The two seconds run from the end of the open.
            _firstFrameDeadline = Environment.TickCount64 + 2000L;
            return;
        }
        bool presented = GetDisplayedPictureCount() > _firstFrameFence;
        if (!presented && Environment.TickCount64 < _firstFrameDeadline)
            return;
        CompositionTarget.Rendering -= OnFirstFrameWatch;
        _firstFrameFence = -1;
        if (presented)
            PerfTrace.Mark("first_video_frame", new { sourceMs = GetActivePlayerTimeMs() });
        if (_initialFramePauseMs < 0)
            return;
        long heldMs = _initialFramePauseMs;
        // Cleared even when playback started meanwhile, or later paused seeks would wait for it.
        _initialFramePauseMs = -1;
        if (_vm.Timeline.IsPlaying)
            return;
        _player?.SetPause(true);
        _nativePausedSourceMs = heldMs;
        _latestPausedSeekMs = heldMs;
        if (_pendingQuickScrubSeekMs >= 0 && _pendingQuickScrubSeekMs != heldMs)
        {
            // A seek made while the media was opening lands now.
            SetActivePlayerTime(_pendingQuickScrubSeekMs);
            _nativePausedSourceMs = -1;
        }
        _pendingQuickScrubSeekMs = -1;
        RevealNativePausedFrame();
    }

    private void CancelQuickScrubFrameRequest()
    {
        _pendingQuickScrubSeekMs = -1;
        _vm.ShowScrubFallbackFrame = false;
        _vm.ScrubFallbackFrame = null;
    }

    /// <summary>
    /// Source time of the timeline playhead in the segment under (or next after) it.
    /// </summary>
    private long GetDesiredSourceTimeMs()
    {
        var mapped = _vm.Timeline.MapTrackToSource(_vm.Timeline.CurrentPosition);
        return NormalizePausedSourceMs(mapped.SourceTime, mapped.Segment);
    }

    private long NormalizePausedSourceMs(TimeSpan sourceTime, ClipSegment segment) =>
        NormalizePausedSourceMs((long)Math.Round(sourceTime.TotalMilliseconds), segment);

    /// <summary>
    /// Clamps a paused position into the segment, no later than its last frame. For example,
    /// SourceIn 2000 and SourceOut 10000 at 25 fps keep 1500 at 2000 and 12000 at 9960.
    /// </summary>
    private long NormalizePausedSourceMs(long sourceMs, ClipSegment segment)
    {
        long min = (long)Math.Round(segment.SourceIn.TotalMilliseconds);
        long max = (long)Math.Round(segment.SourceOut.TotalMilliseconds);
        long last = Math.Max(min, max - Math.Max(1L, (long)Math.Round(GetFrameDurationMs(segment))));
        return Math.Clamp(sourceMs, min, last);
    }

    private double GetFrameDurationMs() => GetFrameDurationMs(_playbackSegment);

    /// <summary>
    /// One frame of the segment's source; 30 fps when the rate is unknown.
    /// </summary>
    private double GetFrameDurationMs(ClipSegment? segment)
    {
        ClipProject? source = SourceOf(segment);
        double fps = source?.FrameRate > 0 ? source.FrameRate : 30.0;
        return 1000.0 / fps;
    }

    private void OnPositionTimerTick(object? sender, object e)
    {
        if (_playingThroughGap)
        {
            AdvanceThroughGap();
            return;
        }
        if (!_vm.Timeline.IsPlaying)
        {
            _positionTimer.Stop();
            return;
        }
        if (_playbackSegment is null || !ActivePlayerExists || _openingMedia)
            return;

        long actualMs = GetActivePlayerTimeMs();
        if (_pendingResumeSeekMs >= 0)
        {
            // The paused seek resumes once the player reports the target, or at its deadline.
            long tolerance = Math.Max(24, (long)Math.Round(GetFrameDurationMs() * 1.5));
            if (Math.Abs(actualMs - _pendingResumeSeekMs) <= tolerance
                || Environment.TickCount64 >= _pendingResumeSeekDeadline)
                ResumeAfterSeekSettled();
            return;
        }

        if (_playbackTransitionBridgeActive)
        {
            bool presented = GetDisplayedPictureCount() > _playbackTransitionBridgePictures
                && actualMs + (long)Math.Round(GetFrameDurationMs()) >= _playbackTransitionBridgeSourceMs;
            if (presented || Environment.TickCount64 >= _playbackTransitionBridgeDeadline)
                EndPlaybackTransitionBridge();
        }

        if (_playbackAwaitingFirstAdvance
            && _playbackClock.ElapsedMilliseconds >= _playbackFirstAdvanceHoldUntilMs)
        {
            // The player never reported a first advance within the hold; let the clock run.
            _playbackAwaitingFirstAdvance = false;
            AnchorPlaybackClock(_playbackAnchorSourceMs);
        }
        RefreshPlaybackAnchor(actualMs);

        // Right after a seek or resume the player may still report where it was, so the native
        // boundary counts only once the resume grace is over.
        long outMs = (long)Math.Round(_playbackSegment.SourceOut.TotalMilliseconds);
        if (_playbackClock.ElapsedMilliseconds >= _playbackResumeGraceUntilMs
            && (actualMs >= outMs || _player!.State == VLCState.Ended))
        {
            AdvanceToNextSegment();
            return;
        }

        long displayMs = ClampPlaybackDisplaySourceMs(GetInterpolatedPlaybackSourceMs(actualMs));
        // The playhead never walks back on a stale report.
        if (_lastDisplayedPlaybackSourceMs >= 0 && displayMs < _lastDisplayedPlaybackSourceMs)
            displayMs = _lastDisplayedPlaybackSourceMs;
        _lastDisplayedPlaybackSourceMs = displayMs;
        UpdatePlaybackTransitionBridge(displayMs);

        _syncingFromMedia = true;
        _vm.Timeline.CurrentPosition =
            _vm.Timeline.MapSourceToTrack(TimeSpan.FromMilliseconds(displayMs), _playbackSegment);
        _syncingFromMedia = false;
    }

    /// <summary>
    /// Moves the playhead through empty track time by the clock and enters the target segment
    /// when it starts.
    /// </summary>
    private void AdvanceThroughGap()
    {
        ClipSegment? target = _gapTargetSegment;
        double trackSec = _gapStartTrackSec + (_playbackClock.ElapsedMilliseconds - _gapStartClockMs) / 1000.0;
        if (target is null || !_vm.Timeline.IsPlaying)
        {
            _positionTimer.Stop();
            return;
        }
        if (trackSec >= target.TrackPosition)
        {
            ClearGapPlaybackState();
            _syncingFromMedia = true;
            _vm.Timeline.CurrentPosition = TimeSpan.FromSeconds(target.TrackPosition);
            _syncingFromMedia = false;
            EnterSegmentPlayback(target, target.SourceIn);
            return;
        }
        _syncingFromMedia = true;
        _vm.Timeline.CurrentPosition = TimeSpan.FromSeconds(trackSec);
        _syncingFromMedia = false;
    }

    private void TimelinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(TimelineViewModel.IsPlaying):
                if (_vm.Timeline.IsPlaying)
                    StartPlayback();
                else
                    StopPlaybackAtPause();
                break;
            case nameof(TimelineViewModel.CurrentPosition):
                if (_syncingFromMedia || !_vm.HasMedia)
                    return;
                if (_vm.Timeline.IsPlaying)
                    StartPlayback();
                else
                    SeekPaused();
                break;
            case nameof(TimelineViewModel.Volume):
            case nameof(TimelineViewModel.IsMuted):
                if (!_scrubbing && !_playbackTransitionBridgeActive)
                    UpdateMediaVolume();
                break;
        }
    }

    /// <summary>
    /// Starts (or re-seeks) playback at the playhead: in a gap it plays through the gap to the
    /// next segment, otherwise it enters the segment under the playhead.
    /// </summary>
    private void StartPlayback()
    {
        if (!_vm.HasMedia || _vm.Timeline.Segments.Count == 0)
        {
            _vm.Timeline.StopPlayback();
            return;
        }
        if (_scrubbing)
        {
            _scrubEndTimer.Stop();
            EndScrubMode();
        }
        _scrubOverlayHideTimer.Stop();
        _pendingNativeRevealMs = -1;
        _vm.IsScrubbing = false;
        _vm.ShowScrubCache = false;
        _vm.ShowScrubFallbackFrame = false;
        CancelQuickScrubFrameRequest();

        var mapped = _vm.Timeline.MapTrackToSource(_vm.Timeline.CurrentPosition);
        double trackSec = _vm.Timeline.CurrentPosition.TotalSeconds;
        if (trackSec < mapped.Segment.TrackPosition - 0.0005)
        {
            ClearGapPlaybackState();
            BeginGapPlayback(mapped.Segment);
            return;
        }
        EnterSegmentPlayback(mapped.Segment, mapped.SourceTime);
    }

    /// <summary>
    /// Pausing keeps the picture that was on screen: the playhead takes the anchored display time
    /// now and OnPlayerPaused settles it on the player's paused frame.
    /// </summary>
    private void StopPlaybackAtPause()
    {
        _positionTimer.Stop();
        // A load still opening holds its first frame instead of playing on.
        _resumePlaybackAfterOpen = false;
        if (_playingThroughGap)
        {
            ClearGapPlaybackState();
            _pausedPositionInGap = true;
            ResetPlaybackClock();
            return;
        }
        if (!ActivePlayerExists || _playbackSegment is null)
        {
            ResetPlaybackClock();
            return;
        }
        long displayMs = NormalizePausedSourceMs(
            _openingMedia && _pendingInitialSourceMs >= 0 ? _pendingInitialSourceMs : GetPauseDisplaySourceMs(),
            _playbackSegment);
        _normalPausePending = true;
        _normalPauseSegment = _playbackSegment;
        _normalPauseDisplaySourceMs = displayMs;
        ResetPlaybackClock();
        PauseActivePlayer();
        UpdateMediaVolume();
        _syncingFromMedia = true;
        _vm.Timeline.CurrentPosition =
            _vm.Timeline.MapSourceToTrack(TimeSpan.FromMilliseconds(displayMs), _playbackSegment);
        _syncingFromMedia = false;
    }

    /// <summary>
    /// A seek while paused. In a gap the gap preview shows; on other media the media loads paused
    /// there; otherwise the seek runs as a scrub that ends 80 ms after the last one.
    /// </summary>
    private void SeekPaused()
    {
        if (_vm.Timeline.Segments.Count == 0)
            return;
        CancelNormalPauseCapture();
        var mapped = _vm.Timeline.MapTrackToSource(_vm.Timeline.CurrentPosition);
        ClipSegment segment = mapped.Segment;
        if (_vm.Timeline.CurrentPosition.TotalSeconds < segment.TrackPosition - 0.0005
            || _vm.Timeline.CurrentPosition.TotalSeconds >= segment.TrackEnd)
        {
            _pausedPositionInGap = true;
            ShowGapPreview();
            return;
        }
        if (_pausedPositionInGap)
        {
            _pausedPositionInGap = false;
            _vm.ShowGapPreview = false;
        }

        long sourceMs = NormalizePausedSourceMs(mapped.SourceTime, segment);
        _latestPausedSeekMs = sourceMs;
        string? mediaPath = GetSegmentMediaPath(segment);
        if (mediaPath is null)
            return;
        if (_openingMedia && MediaPathEquals(mediaPath, _currentMediaPath))
        {
            _playbackSegment = segment;
            _pendingInitialSourceMs = sourceMs;
            ShowCachedFrameOrFallback(segment, sourceMs);
            return;
        }
        if (ActivePlayerIsUnavailable || !IsSegmentOnLoadedMedia(segment))
        {
            _playbackSegment = segment;
            ShowCachedFrameOrFallback(segment, sourceMs);
            LoadPlaybackMedia(mediaPath, sourceMs, autoplay: false);
            return;
        }
        if (_initialFramePauseMs >= 0)
        {
            // The opened media has not shown its first frame yet; the watcher seeks there.
            _pendingQuickScrubSeekMs = sourceMs;
            ShowCachedFrameOrFallback(segment, sourceMs);
            return;
        }

        _playbackSegment = segment;
        if (!_scrubbing)
            BeginScrubMode();
        _scrubTargetMs = sourceMs;
        _scrubSeekDirty = true;
        if (_vm.FrameCachePool.TryGet(mediaPath)
            ?.DecodeAroundAsync(TimeSpan.FromMilliseconds(sourceMs), CancellationToken.None) is { IsCompleted: false })
            _scrubStreaming = true;
        _smoothScrubTargetMs = sourceMs;
        if (!_smoothScrubTimer.IsEnabled)
            OnSmoothScrubTick();
        _scrubEndTimer.Stop();
        _scrubEndTimer.Start();
    }

    private void BeginScrubMode()
    {
        _scrubbing = true;
        _scrubOverlayHideTimer.Stop();
        _pendingNativeRevealMs = -1;
        _nativePausedSourceMs = -1;
        _smoothScrubDisplayedMs = -1;
        _vm.IsScrubbing = true;
        SetActivePlayerVolume(0.0);
        _scrubSeekTimer.Start();
        _smoothScrubTimer.Start();
    }

    /// <summary>
    /// Leaves scrub mode with a last seek to the target; the overlay stays until the overlay-hide
    /// timer sees the native frame settle there (or its deadline passes).
    /// </summary>
    private void EndScrubMode()
    {
        _scrubbing = false;
        _scrubSeekTimer.Stop();
        // Only a scrub that started a stream stops them, so a running warm-up is left alone.
        if (_scrubStreaming)
            _vm.FrameCachePool.StopAllScrubStreams();
        _scrubStreaming = false;
        if (_scrubTargetMs >= 0 && ActivePlayerHasMedia)
        {
            if (_scrubSeekDirty)
                SetActivePlayerTime(_scrubTargetMs);
            _scrubSeekDirty = false;
            _pendingNativeRevealMs = _scrubTargetMs;
            _pendingNativeRevealDeadline = Environment.TickCount64 + 700L;
            _pendingNativeRevealPictures = GetDisplayedPictureCount();
            _lastRevealPictureSample = -1;
        }
        _scrubOverlayHideTimer.Start();
    }

    /// <summary>
    /// Drops the overlays so the native paused frame shows, and records it as the frame the
    /// player holds.
    /// </summary>
    private void RevealNativePausedFrame()
    {
        _smoothScrubTimer.Stop();
        _smoothScrubDisplayedMs = -1;
        _vm.ShowScrubCache = false;
        _vm.ShowScrubFallbackFrame = false;
        _vm.ScrubFallbackFrame = null;
        _vm.SuppressVideoSurface = false;
        if (_latestPausedSeekMs >= 0 && ActivePlayerExists)
            _nativePausedSourceMs = _latestPausedSeekMs;
    }

    /// <summary>
    /// Eases the shown cached frame toward the scrub target, half the distance per tick and at
    /// least a frame, so a fast drag passes through the frames between.
    /// </summary>
    private void OnSmoothScrubTick()
    {
        if (_playbackSegment is null || _smoothScrubTargetMs < 0)
        {
            _smoothScrubTimer.Stop();
            return;
        }
        long target = _smoothScrubTargetMs;
        long shown = _smoothScrubDisplayedMs;
        long frame = Math.Max(1L, (long)Math.Round(GetFrameDurationMs()));
        if (shown < 0 || Math.Abs(target - shown) <= frame)
            shown = target;
        else
            shown += Math.Sign(target - shown) * Math.Max(frame, Math.Abs(target - shown) / 2);
        if (shown == _smoothScrubDisplayedMs)
        {
            if (!_scrubbing)
                _smoothScrubTimer.Stop();
            return;
        }
        _smoothScrubDisplayedMs = shown;
        ShowCachedFrameOrFallback(_playbackSegment, shown);
    }

    private void ShowCachedFrameOrFallback(ClipSegment segment, long sourceMs)
    {
        byte[]? frame = CanUseFrameCache(segment) ? CopyCachedFrame(segment, sourceMs, ref _scrubCacheBuffer) : null;
        if (frame is not null)
        {
            UpdateScrubCacheOverlay(frame);
            _vm.ShowScrubFallbackFrame = false;
            return;
        }
        _vm.ShowScrubCache = false;
        ShowScrubFallbackFrame(TimeSpan.FromMilliseconds(sourceMs), segment);
    }

    /// <summary>
    /// The cached BGRA frame at sourceMs of the segment's media, copied into buffer; null when
    /// the cache does not hold it.
    /// </summary>
    private byte[]? CopyCachedFrame(ClipSegment segment, long sourceMs, ref byte[]? buffer)
    {
        string? path = GetSegmentMediaPath(segment);
        FrameCacheService? cache = path is null ? null : _vm.FrameCachePool.TryGet(path);
        if (cache is null || cache.CopyFrame(TimeSpan.FromMilliseconds(sourceMs), ref buffer) is null)
            return null;
        _cacheFrameWidth = cache.FrameWidth;
        _cacheFrameHeight = cache.FrameHeight;
        return buffer;
    }

    private void UpdateScrubCacheOverlay(byte[] frame)
    {
        if (_cacheFrameWidth <= 0 || _cacheFrameHeight <= 0 || frame.Length < _cacheFrameWidth * _cacheFrameHeight * 4)
            return;
        if (_scrubCacheBitmap is null
            || _scrubCacheBitmap.PixelWidth != _cacheFrameWidth
            || _scrubCacheBitmap.PixelHeight != _cacheFrameHeight)
        {
            _scrubCacheBitmap = new WriteableBitmap(_cacheFrameWidth, _cacheFrameHeight);
            ScrubCacheImage.Source = _scrubCacheBitmap;
        }
        using (Stream pixels = System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions
            .AsStream(_scrubCacheBitmap.PixelBuffer))
            pixels.Write(frame, 0, _cacheFrameWidth * _cacheFrameHeight * 4);
        _scrubCacheBitmap.Invalidate();
        _vm.ShowScrubCache = true;
    }

    /// <summary>
    /// Without a cached frame, shows the segment's nearest timeline thumbnail; leaves the
    /// fallback hidden when there is none.
    /// </summary>
    private void ShowScrubFallbackFrame(TimeSpan sourceTime, ClipSegment segment)
    {
        ClipProject? source = SourceOf(segment);
        var thumbnails = _vm.Timeline.GetSegmentThumbnailList(segment);
        if (source is null || source.Duration <= TimeSpan.Zero || thumbnails is null || thumbnails.Count == 0)
        {
            _vm.ShowScrubFallbackFrame = false;
            return;
        }
        double ratio = sourceTime / source.Duration;
        ThumbnailItem nearest = thumbnails.MinBy(t => Math.Abs(t.PositionRatio - ratio))!;
        _vm.ScrubFallbackFrame = nearest.Image;
        _vm.ShowScrubFallbackFrame = true;
    }

    /// <summary>
    /// Timeline gaps show the empty frame, with the player silent.
    /// </summary>
    private void ShowGapPreview()
    {
        _vm.ShowScrubCache = false;
        _vm.ShowScrubFallbackFrame = false;
        _vm.ShowGapPreview = true;
        if (ActivePlayerExists)
            SetActivePlayerVolume(0.0);
    }

    private void OnPreviewCacheChanged(object? sender, EventArgs e)
    {
        Ui.TryEnqueue(() =>
        {
            // A frame cached while a fallback thumbnail shows replaces it.
            if (_scrubbing && _vm.ShowScrubFallbackFrame && _playbackSegment is not null
                && _smoothScrubDisplayedMs >= 0)
                ShowCachedFrameOrFallback(_playbackSegment, _smoothScrubDisplayedMs);
        });
    }

    /// <summary>
    /// Timeline volume and mute times the playing segment's gain (a preview mix has the lanes'
    /// gains in it already); silent unless the timeline plays, so opening media or holding a
    /// frame makes no sound.
    /// </summary>
    private void UpdateMediaVolume()
    {
        if (!ActivePlayerExists)
            return;
        double volume = _vm.Timeline.IsMuted || !_vm.Timeline.IsPlaying || _playingThroughGap
            ? 0.0
            : _vm.Timeline.Volume * (_appliedPreviewMix is null ? _playbackSegment?.EffectiveAudioGain ?? 1.0 : 1.0);
        SetActivePlayerVolume(volume);
    }

    /// <summary>
    /// Swaps the player's audio for the preview mix the playing segment needs (or back to the
    /// file's own audio) by reopening the media at sourceMs. Returns false when nothing changes,
    /// so the caller seeks as usual. A mix not rendered yet is queued and applied when ready.
    /// </summary>
    private bool TryApplyPreviewMix(long sourceMs, bool playing)
    {
        if (_playbackSegment is null || _currentMediaPath is null || _openingMedia
            || !IsSegmentOnLoadedMedia(_playbackSegment))
            return false;
        string? wanted = GetPreviewMix(_playbackSegment);
        if (string.Equals(wanted, _appliedPreviewMix, StringComparison.Ordinal))
            return false;
        _appliedPreviewMix = wanted;
        LoadPlaybackMedia(_currentMediaPath, sourceMs, playing);
        return true;
    }

    /// <summary>
    /// The rendered mix for the segment's audio, null when the file's own audio plays it as it
    /// is; while a mix renders, whatever is applied stays.
    /// </summary>
    private string? GetPreviewMix(ClipSegment segment)
    {
        ClipProject? source = SourceOf(segment);
        if (source is null || source.AudioTrackCount == 0)
            return null;
        bool edited = segment.HasAudioEdits;
        // Player volume covers a whole-segment gain; only lanes, offsets and a second track need a mix.
        if (!edited && source.AudioTrackCount < 2)
            return null;

        string key = PreviewMixKey(segment, source);
        if (_previewMixes.TryGetValue(key, out string? path))
            return File.Exists(path) ? path : _appliedPreviewMix;
        path = Path.Combine(_previewMixFolder, $"mix-{_previewMixes.Count + 1}.wav");
        _previewMixes[key] = path;
        _previewMixTask = RenderPreviewMixAsync(_previewMixTask, source, segment, path);
        return _appliedPreviewMix;
    }

    private static string PreviewMixKey(ClipSegment segment, ClipProject source)
    {
        var key = new System.Text.StringBuilder(source.FilePath);
        key.Append('|').Append(segment.AudioDetached)
            .Append('|').Append(segment.AudioOffset.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        for (int lane = 0; lane < source.AudioTrackCount; lane++)
        {
            ClipSegment track = segment.GetAudioTrack(lane);
            key.Append('|')
                .Append(track.EffectiveAudioGain.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                .Append(':').Append(track.AudioOffset.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        }
        return key.ToString();
    }

    private async Task RenderPreviewMixAsync(Task previous, ClipProject source, ClipSegment segment, string path)
    {
        try
        {
            await previous;
        }
        catch
        {
            // Waits only for the earlier mix to finish; its failure is not this one's.
        }
        try
        {
            Directory.CreateDirectory(_previewMixFolder);
            await _ffmpeg.RenderPreviewMixAsync(source.FilePath, segment, source.AudioTrackCount, path);
        }
        catch (Exception ex)
        {
            PerfTrace.MarkError("Preview mix failed: " + ex.Message);
            return;
        }
        // Back on the UI thread: the mix goes in at once if its segment is still the one playing.
        if (ReferenceEquals(_playbackSegment, segment) && !_scrubbing && ActivePlayerExists)
            TryApplyPreviewMix(GetActivePlayerTimeMs(), _vm.Timeline.IsPlaying);
    }

    private void VmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() => VmPropertyChanged(sender, e));
            return;
        }
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.ShowScrubCache):
                ScrubCacheImage.Visibility = _vm.ShowScrubCache ? Visibility.Visible : Visibility.Collapsed;
                break;
            case nameof(MainViewModel.ShowScrubFallbackFrame):
                ScrubFallbackImage.Visibility = _vm.ShowScrubFallbackFrame ? Visibility.Visible : Visibility.Collapsed;
                break;
            case nameof(MainViewModel.ShowGapPreview):
                GapPreview.Visibility = _vm.ShowGapPreview ? Visibility.Visible : Visibility.Collapsed;
                break;
            case nameof(MainViewModel.ShowPausedPreviewFrame):
                PausedPreviewImage.Visibility = _vm.ShowPausedPreviewFrame ? Visibility.Visible : Visibility.Collapsed;
                break;
            case nameof(MainViewModel.SuppressVideoSurface):
                VideoView.Opacity = _vm.SuppressVideoSurface ? 0 : 1;
                break;
            case nameof(MainViewModel.ShowLoadingOverlay):
                LoadingPanel.Visibility = _vm.ShowLoadingOverlay ? Visibility.Visible : Visibility.Collapsed;
                // The drop zone makes way for the loading progress, and comes back if nothing loaded.
                DropZoneButton.Visibility = _vm.HasMedia || _vm.ShowLoadingOverlay
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                break;
            case nameof(MainViewModel.HasMedia):
            case nameof(MainViewModel.Clip):
                DropZoneButton.Visibility = _vm.HasMedia ? Visibility.Collapsed : Visibility.Visible;
                if (!_vm.HasMedia)
                {
                    ClearPlaybackMedia();
                    break;
                }
                // A new clip may come with a cleared pool, so every source is sized again.
                if (e.PropertyName == nameof(MainViewModel.Clip))
                    _previewCacheSizes.Clear();
                UpdatePreviewViewportCacheSizing();
                // A newly loaded clip shows its frame at the playhead.
                if (_vm.Clip is not null && !_vm.Timeline.IsPlaying)
                    SeekPaused();
                break;
        }
    }

    private void ClearPlaybackMedia()
    {
        _positionTimer.Stop();
        ResetPlaybackClock();
        ClearGapPlaybackState();
        CancelNormalPauseCapture();
        CancelQuickScrubFrameRequest();
        StopActivePlayer();
        _currentMediaPath = null;
        _appliedPreviewMix = null;
        _playbackSegment = null;
        _vm.ShowScrubCache = false;
        _vm.ShowGapPreview = false;
    }

    /// <summary>
    /// Fits the video surface to the playing source's aspect inside the preview area, so the
    /// cached-frame overlays, which fit the same way, line up with it.
    /// </summary>
    private void UpdateVideoViewSize()
    {
        ClipProject? source = SourceOf(_playbackSegment);
        double areaWidth = PreviewArea.ActualWidth, areaHeight = PreviewArea.ActualHeight;
        if (source is null || source.Width <= 0 || source.Height <= 0 || areaWidth <= 0 || areaHeight <= 0)
            return;
        double aspect = (double)source.Width / source.Height;
        VideoView.Width = Math.Min(areaWidth, areaHeight * aspect);
        VideoView.Height = Math.Min(areaHeight, areaWidth / aspect);
    }

    /// <summary>
    /// Tells the frame caches the preview's size in pixels, so cached frames are decoded at the
    /// size they are shown (never above the source's own).
    /// </summary>
    private void UpdatePreviewViewportCacheSizing()
    {
        UpdateVideoViewSize();
        double scale = RootLayout.XamlRoot?.RasterizationScale ?? 0;
        if (scale <= 0 || _vm.Clip is null)
            return;
        var viewport = ((int)Math.Ceiling(PreviewArea.ActualWidth * scale),
            (int)Math.Ceiling(PreviewArea.ActualHeight * scale));
        if (viewport.Item1 <= 0 || viewport.Item2 <= 0)
            return;

        var sources = _vm.Timeline.Segments.Select(s => SourceOf(s)).Append(_vm.Clip)
            .OfType<ClipProject>().Where(s => s.Width > 0 && s.Height > 0)
            .DistinctBy(s => s.FilePath, StringComparer.OrdinalIgnoreCase);
        foreach (ClipProject source in sources)
        {
            double fit = Math.Min(1.0,
                Math.Min((double)viewport.Item1 / source.Width, (double)viewport.Item2 / source.Height));
            // Even sizes keep the decoder's scaler happy.
            int width = Math.Max(2, (int)Math.Round(source.Width * fit / 2) * 2);
            int height = Math.Max(2, (int)Math.Round(source.Height * fit / 2) * 2);
            if (_previewCacheSizes.TryGetValue(source.FilePath, out var applied) && applied == (width, height))
                continue;
            _previewCacheSizes[source.FilePath] = (width, height);
            _vm.FrameCachePool.ConfigureMedia(source.FilePath, source.Duration, source.FrameRate, width, height);
        }
    }
}
