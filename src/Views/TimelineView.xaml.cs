/*
 * Draws the timeline from the bound TimelineViewModel onto code-built canvases and turns pointer,
 * wheel, drop and menu input into view-model edits. View-model events are moved onto the
 * dispatcher and lead to DrawSegments, DrawRuler or the broader RefreshLayout, with bursts merged
 * by two timers. Seconds and pixels convert through _canvasWidth and EffectiveTrackDuration, so
 * UpdateCanvasWidth must run before any coordinate math after a zoom or resize. A drag is a press,
 * moves and a release that share the _dragging* flags and drag-start fields. The release applies a
 * pending reorder, pushes the undo snapshot taken at the press and redraws.
 */
using MeltaVik.Controls;
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;

namespace MeltaVik.Views;

public sealed partial class TimelineView : UserControl
{
    /// <summary>
    /// Which edge of a clip the drawn trim cursor is shown for; None means it is hidden and the
    /// system cursor is back.
    /// </summary>
    private enum TrimCursorSide
    {
        None,
        Left,
        Right
    }

    /// <summary>
    /// Four ruler spacings in track seconds, each strictly larger than the one before: minor ticks,
    /// medium ticks, major ticks and the spacing that earns a text label.
    /// </summary>
    private readonly record struct RulerScale(
        double MinorStep,
        double MediumStep,
        double MajorStep,
        double LabelStep)
    {
        public double MinorStep { get; init; } = MinorStep;
        public double MediumStep { get; init; } = MediumStep;
        public double MajorStep { get; init; } = MajorStep;
        public double LabelStep { get; init; } = LabelStep;
    }

    /// <summary>
    /// Null until a TimelineViewModel arrives as DataContext; nearly every method returns early
    /// while it is null.
    /// </summary>
    private TimelineViewModel? _vm;
    /// <summary>
    /// Pixel width spanning exactly the track duration. It leaves out the trailing headroom added
    /// to TimelineCanvas.Width, so track time 0 maps to x 0 and the track end maps to this value.
    /// </summary>
    private double _canvasWidth;
    private bool _draggingPlayhead;
    private bool _draggingSegment;
    private bool _draggingTrimLeft;
    private bool _draggingTrimRight;
    private ClipSegment? _dragSegment;
    private double _dragStartMouseX;
    /// <summary>
    /// Clip start at the press of a body move; _dragStartTrackPosition below serves the left-trim
    /// drag instead. A reordered clip is put back here before ReorderSegment runs.
    /// </summary>
    private double _moveStartTrackPosition;
    private TimeSpan _dragStartSourceIn;
    private TimeSpan _dragStartSourceOut;
    private double _dragStartTrackPosition;
    /// <summary>
    /// Bounds for a moved clip's TrackPosition, taken from GetNonOverlappingMoveRange at the press
    /// and fixed for the whole drag.
    /// </summary>
    private double _dragMinTrackPosition;
    private double _dragMaxTrackPosition = double.PositiveInfinity;
    /// <summary>
    /// Rank of the grabbed clip in track order at the press; a reorder is proposed only when the
    /// target index differs from it.
    /// </summary>
    private int _dragStartOrderIndex;
    /// <summary>
    /// Target index of a reorder proposed during a move drag, or null for a plain move. While set,
    /// the dragged clip draws at reduced opacity and the ghost and insertion line show.
    /// </summary>
    private int? _pendingReorderIndex;
    /// <summary>
    /// Trim limits from GetNonOverlappingTrimRange: the lowest start a left trim may reach and the
    /// highest end a right trim may reach.
    /// </summary>
    private double _trimMinTrackPosition;
    private double _trimMaxTrackEnd = double.PositiveInfinity;
    private double? _frozenTrackDuration;
    /// <summary>
    /// Snapshot from CaptureUndoState at the press of a volume, audio, trim or move drag; pushed on
    /// release only when the drag changed something, and cleared either way.
    /// </summary>
    private List<TimelineViewModel.SegmentUndoState>? _pendingUndoState;
    private bool _draggingVolume;
    private bool _draggingAudio;
    /// <summary>
    /// The clip whose audio was picked in an audio lane, or null when the pick came from the video
    /// lane. It decides whether the video or the audio outline is drawn for a clip with detached
    /// audio.
    /// </summary>
    private ClipSegment? _selectedDetachedAudio;
    /// <summary>
    /// Lane whose volume line is being dragged; the pointer Y is measured from this lane's top.
    /// </summary>
    private int _volumeDragLane;
    private double _volumeDragStartValue;
    private double _audioDragStartOffset;
    /// <summary>
    /// This timer delays DrawSegments after view-model bursts and throttles it during drags; the
    /// next one delays DrawCacheStrips after frame-cache changes.
    /// </summary>
    private readonly DispatcherTimer _drawDebounce;
    private readonly DispatcherTimer _cacheDebounce;
    /// <summary>
    /// Set once every audio lane has drawn a waveform, so the trace marks fire a single time per
    /// loaded clip.
    /// </summary>
    private bool _perfWaveformDone;
    private Line? _razorLine;
    private TrimCursorSide _trimCursorSide;
    /// <summary>
    /// Clip marked as being trimmed by CaptureTrimReadout outside a pointer drag; like a pointer
    /// trim, it hides that clip's duration label.
    /// </summary>
    private ClipSegment? _captureTrimSegment;

    /// <summary>
    /// Fits the transport bar to its width: collapses optional readouts of the right group until it
    /// fits its side column and, when a side still does not fit, gives the star width to the center
    /// column. Example: a 900 px bar with a 180 px center group leaves 360 px per side; a right
    /// group wanting 420 px first loses the Fit label, is measured again, then loses the total
    /// timecode, and so on.
    /// </summary>
    private void Transport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (LeftTransportGroup is null || CenterTransportGroup is null || RightTransportGroup is null)
            return;

        // Measuring with infinite size gives each group's natural width, independent of the column
        // it sits in now.
        var unconstrained = new Size(double.PositiveInfinity, double.PositiveInfinity);
        LeftTransportGroup.Measure(unconstrained);
        CenterTransportGroup.Measure(unconstrained);
        RightTransportGroup.Measure(unconstrained);

        var containerWidth = TransportGrid.ActualWidth;
        // Room left for each side column if the center group were exactly centered.
        var sideWidth = (containerWidth - CenterTransportGroup.DesiredSize.Width) / 2;

        // Optional items of the right group, in the order they give way when the
        // group cannot fit at its full desired size. Without media the value
        // readouts are hidden.
        FrameworkElement[] rightGroupOptional = [FitLabel, TotalTimecode, ZoomSpanReadout, VolumePercentReadout];
        foreach (var item in rightGroupOptional)
        {
            // Resets the optional items before fitting: the Fit label always shows again and the
            // three readouts show only with media, so a wider bar brings back items an earlier
            // narrow pass collapsed.
            item.Visibility = _vm?.HasMedia != true
                              && (item == TotalTimecode || item == ZoomSpanReadout || item == VolumePercentReadout)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
        PositionTimecode.Visibility = _vm?.HasMedia == true ? Visibility.Visible : Visibility.Collapsed;
        RightTransportGroup.Measure(unconstrained);
        // Collapses items in array order, measuring again after each, and stops once the right
        // group fits; if all four go and it still does not fit, the column switch below takes
        // over.
        foreach (var item in rightGroupOptional)
        {
            if (RightTransportGroup.DesiredSize.Width <= sideWidth)
                break;

            item.Visibility = Visibility.Collapsed;
            RightTransportGroup.Measure(unconstrained);
        }

        // Both sides must fit, since the two side columns share the star width equally.
        var sidesFit = sideWidth >= Math.Max(
            LeftTransportGroup.DesiredSize.Width,
            RightTransportGroup.DesiredSize.Width);

        // The center group stays centered when the sides fit, otherwise it
        // takes the stretched column so nothing is clipped.
        var sideColumn = sidesFit ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        var centerColumn = sidesFit ? GridLength.Auto : new GridLength(1, GridUnitType.Star);

        // Setting the widths triggers another layout and SizeChanged; leaving them alone when the
        // side column already has the wanted width ends that loop.
        if (TransportGrid.ColumnDefinitions[0].Width == sideColumn)
            return;

        TransportGrid.ColumnDefinitions[0].Width = sideColumn;
        TransportGrid.ColumnDefinitions[1].Width = centerColumn;
        TransportGrid.ColumnDefinitions[2].Width = sideColumn;
    }

    private const double RulerHeight = 20;
    private const double ClipColorBarH = 3;
    private const double ClipTop = 20;
    private const double ClipHeight = 93;
    private const double ThumbTopLocal = 24;
    private const double ThumbHeight = 69;
    private const double CacheStripHeight = 2;
    private const double HandleWidth = 6;
    private const double ClipCornerRadius = 6;
    private const double TrimCursorSize = 20;
    private const string DynTag = "dyn";
    private const string CacheTag = "cache";
    private const double AudioLaneHeight = 30;
    private const double AudioLaneGap = 3;
    private const double AudioTop = ClipTop + ClipHeight + AudioLaneGap;   // 116: first audio lane
    private const double TransportHeight = 46;

    private int LaneCount => _vm?.AudioLaneCount ?? 0;
    /// <summary>
    /// Video row plus audio lanes. Example: two lanes give 116 + 2 × 33 = 182; with no lane the
    /// canvas ends at the clip bottom, 20 + 93 = 113.
    /// </summary>
    private double CanvasHeight => LaneCount == 0 ? ClipTop + ClipHeight : AudioTop + LaneCount * (AudioLaneHeight + AudioLaneGap);

    /// <summary>
    /// Lanes are 30 px high with a 3 px gap, so lane 1 starts at 116 + 33 = 149.
    /// </summary>
    private static double AudioLaneTop(int laneIndex) => AudioTop + laneIndex * (AudioLaneHeight + AudioLaneGap);

    private const double VolumeTrackTop = 3;      // inset inside the lane
    private const double VolumeTrackHeight = 24;
    /// <summary>
    /// Vertical distance in pixels within which the pointer grabs a volume line.
    /// </summary>
    private const double VolumeGrabTolerance = 5;

    // Audio is a visual layer, so detaching it separates the combined action
    // outline rather than adding a second audio-only outline.
    private static bool ShouldOutlineVideo(bool selected, bool audioDetached, bool detachedAudioSelected)
        => selected && (!audioDetached || !detachedAudioSelected);

    /// <summary>
    /// Counterpart of ShouldOutlineVideo: with attached audio both outlines follow the selection;
    /// with detached audio exactly one of them is drawn, the audio one only when the detached audio
    /// itself was picked.
    /// </summary>
    private static bool ShouldOutlineAudio(bool selected, bool audioDetached, bool detachedAudioSelected)
        => selected && (!audioDetached || detachedAudioSelected);

    /// <summary>
    /// Selects one audio lane of a clip from outside the pointer handlers, as a click on that lane
    /// would: lane index, detached-audio pick and selected segment are set, then the canvas is
    /// redrawn so the outlines move at once. It expects a bound view model.
    /// </summary>
    internal void CaptureSelectAudio(ClipSegment segment, int lane)
    {
        _vm.SelectedAudioTrack = lane;
        _selectedDetachedAudio = segment;
        _vm.SelectedSegment = segment;
        DrawSegments();
    }

    /// <summary>
    /// Per-lane audio state of a clip. Without a lane it uses the selected audio track, and a
    /// negative index, such as the -1 set when no audio lane is picked, falls back to lane 0.
    /// </summary>
    private ClipSegment Audio(ClipSegment segment, int? lane = null)
        => segment.GetAudioTrack(Math.Max(0, lane ?? _vm?.SelectedAudioTrack ?? 0));

    // Timeline duration the canvas currently represents. While a drag that mutates the project
    // is in progress, it is pinned to the value captured when the drag started, so the canvas
    // width (and with it every clip's X) stays stable until the pointer is released.
    private double EffectiveTrackDuration
        => _frozenTrackDuration ?? _vm?.TrackDuration ?? 1;

    // Looks a brush up in Application.Resources by its key. The canvases are drawn
    // from code behind, so each draw picks up the brush that is current then.
    private static Brush Res(string key)
        => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <summary>
    /// Wires input, timers and lifecycle handlers. Nothing is drawn until a view model is attached
    /// and the control is loaded, since RefreshLayout returns early before that.
    /// </summary>
    public TimelineView()
    {
        InitializeComponent();
        // Registered with handledEventsToo, so wheel input still reaches the zoom and scroll
        // handler after the ScrollViewer has handled it.
        TimelineScroller.AddHandler(
            UIElement.PointerWheelChangedEvent,
            new PointerEventHandler(TimelineScroller_PointerWheelChanged),
            true);

        // The reorder ghost takes its clip shape from the same constants as clip drawing; only its
        // width and left change per drag.
        ReorderGhost.Height = ClipHeight;
        ReorderGhost.CornerRadius = new CornerRadius(ClipCornerRadius);

        DataContextChanged += OnDataContextChanged;
        SizeChanged += (_, _) => RefreshLayout();
        Loaded += (_, _) =>
        {
            // DataContextChanged does not reliably re-fire after navigation; re-subscribe
            // to whatever TimelineViewModel the DataContext carries now.
            DetachViewModelEvents(_vm);
            _vm = DataContext as TimelineViewModel;
            AttachViewModelEvents(_vm);
            RefreshLayout();
        };

        // A cancelled pointer or lost capture ends a drag through the release handler, so no drag
        // flag stays set when the button-up never arrives.
        TimelineCanvas.PointerCanceled += Canvas_PointerReleased;
        TimelineCanvas.PointerCaptureLost += Canvas_PointerReleased;

        // Bursts of view-model updates are coalesced by a short debounce timer: each
        // event restarts the timer and the canvas is redrawn once the burst settles.
        _drawDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _drawDebounce.Tick += (_, _) =>
        {
            _drawDebounce.Stop();
            DrawSegments();
        };

        // Cache changes get a longer window than segment changes, as the strips only mark which
        // frames are cached.
        _cacheDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _cacheDebounce.Tick += (_, _) =>
        {
            _cacheDebounce.Stop();
            DrawCacheStrips();
        };

        // Restores the system cursor and drops view-model handlers and pending timer ticks; Loaded
        // subscribes again if the view comes back.
        Unloaded += (_, _) =>
        {
            HideTrimCursor();
            DetachViewModelEvents(_vm);
            _drawDebounce.Stop();
            _cacheDebounce.Stop();
        };
    }

    private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        // Drop the old view model's handlers before swapping in the new one, so a
        // replaced view model does not keep firing into the view.
        DetachViewModelEvents(_vm);
        // Anything other than a TimelineViewModel leaves _vm null, which turns drawing and input
        // handling into no-ops.
        _vm = args.NewValue as TimelineViewModel;
        AttachViewModelEvents(_vm);
        RefreshLayout();
        // The size handler ignores its arguments, so it is called directly to refit the transport
        // bar for the new media state.
        Transport_SizeChanged(this, null!);
    }

    /// <summary>
    /// Mirror of AttachViewModelEvents. Removing a handler that was never added has no effect,
    /// which lets Loaded call both in a row and end with exactly one subscription.
    /// </summary>
    private void DetachViewModelEvents(TimelineViewModel? vm)
    {
        if (vm is null) return;
        vm.PropertyChanged -= VmPropertyChanged;
        if (vm.FrameCachePool is not null)
            vm.FrameCachePool.CacheChanged -= FrameCacheChanged;
        vm.SourceThumbnailsChanged -= OnSourceThumbnailsChanged;
        vm.Thumbnails.CollectionChanged -= OnThumbnailsCollectionChanged;
        vm.Segments.CollectionChanged -= OnSegmentsCollectionChanged;
        vm.AudioPeaksChanged -= OnAudioPeaksChanged;
        vm.SegmentAudioChanged -= OnSegmentAudioChanged;
    }

    private void AttachViewModelEvents(TimelineViewModel? vm)
    {
        if (vm is null) return;
        vm.PropertyChanged += VmPropertyChanged;
        if (vm.FrameCachePool is not null)
            vm.FrameCachePool.CacheChanged += FrameCacheChanged;
        vm.SourceThumbnailsChanged += OnSourceThumbnailsChanged;
        vm.Thumbnails.CollectionChanged += OnThumbnailsCollectionChanged;
        vm.Segments.CollectionChanged += OnSegmentsCollectionChanged;
        vm.AudioPeaksChanged += OnAudioPeaksChanged;
        vm.SegmentAudioChanged += OnSegmentAudioChanged;
    }

    private void OnSourceThumbnailsChanged()
    {
        // Stop then Start restarts the timer window, so one draw happens after the events stop
        // arriving.
        _drawDebounce.Stop();
        _drawDebounce.Start();
    }

    // Filmstrip thumbnails keep filling in after a source/project change. The
    // debounce keeps a growing collection from rebuilding the canvas once per thumbnail.
    private void OnThumbnailsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _drawDebounce.Stop();
        _drawDebounce.Start();
    }

    private void OnSegmentsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        _drawDebounce.Stop();
        _drawDebounce.Start();
    }

    private void OnAudioPeaksChanged()
        => DispatcherQueue.TryEnqueue(RefreshLayout);

    private void OnSegmentAudioChanged()
        => DispatcherQueue.TryEnqueue(() =>
        {
            // During a volume or audio-offset drag every move notifies a change; throttling keeps
            // those from rebuilding the canvas per pointer move, while other audio changes redraw
            // at once.
            if (_draggingVolume || _draggingAudio)
                QueueInteractiveDraw();
            else
                DrawSegments();
        });

    private void FrameCacheChanged(object? sender, EventArgs e)
    {
        // The pool fires this from a background task, so bounce onto the UI thread
        // before touching the canvas.
        DispatcherQueue.TryEnqueue(() =>
        {
            _cacheDebounce.Stop();
            _cacheDebounce.Start();
        });
    }

    private void VmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every property change is handled on a later dispatcher turn, so the view reads the view
        // model's state as it is then, not at the moment the event was raised.
        DispatcherQueue.TryEnqueue(() =>
        {
            switch (e.PropertyName)
            {
                case nameof(TimelineViewModel.HasMedia):
                case nameof(TimelineViewModel.Clip):
                    // A new clip restarts the waveform trace marks.
                    if (PerfTrace.Enabled) { _perfWaveformLanes.Clear(); _perfWaveformDone = false; }
                    RefreshLayout();
                    Transport_SizeChanged(this, null!);
                    break;
                case nameof(TimelineViewModel.OutPoint):
                case nameof(TimelineViewModel.TrackDuration):
                case nameof(TimelineViewModel.InPoint):
                case nameof(TimelineViewModel.TrimDuration):
                    UpdateTimecodeLabels();
                    // While a drag has the track duration frozen, the drag itself redraws.
                    if (_frozenTrackDuration is null)
                    {
                        DrawSegments();
                        DrawRuler();
                    }
                    break;
                case nameof(TimelineViewModel.SelectedSegment):
                    DrawSegments();
                    break;
                case nameof(TimelineViewModel.AudioLaneCount):
                    RefreshLayout();
                    break;
                case nameof(TimelineViewModel.CurrentPosition):
                    UpdatePlayhead();
                    UpdateTimecodeLabels();
                    break;
                case nameof(TimelineViewModel.ZoomLevel):
                    UpdateCanvasWidth();
                    RefreshLayout();
                    break;
                case nameof(TimelineViewModel.IsPlaying):
                    UpdatePlayhead();
                    UpdatePlayPauseIcon();
                    break;
                case nameof(TimelineViewModel.IsMuted):
                case nameof(TimelineViewModel.Volume):
                    UpdateTimecodeLabels();
                    UpdateMuteIcon();
                    break;
                case nameof(TimelineViewModel.ActiveTool):
                    UpdateToolButtons();
                    break;
                case nameof(TimelineViewModel.IsSnapEnabled):
                    UpdateSnapButton();
                    break;
            }
        });
    }

    // --- Coordinate conversion ---

    private double XToTrackTime(double x) => _canvasWidth > 0
        ? x / _canvasWidth * EffectiveTrackDuration
        : 0;

    /// <summary>
    /// Inverse of XToTrackTime, linear in _canvasWidth. Example: 2000 px over a 100 s track is 20
    /// px per second, so 12.5 s sits at 250 px and x 250 maps back to 12.5 s. Both return 0 when
    /// their divisor is not positive.
    /// </summary>
    private double TrackTimeToX(double trackSeconds) => EffectiveTrackDuration > 0
        ? trackSeconds / EffectiveTrackDuration * _canvasWidth
        : 0;

    /// <summary>
    /// Reads the live Shift state for the current thread at the moment of the call, so pointer
    /// handlers can test it without a key event.
    /// </summary>
    private static bool ShiftDown =>
        (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

    /// <summary>
    /// Playhead snapping while Shift is held: the time jumps to the nearest clip start or end
    /// within 12 canvas pixels, whatever the Snap toggle says. Example: at 20 px per second the
    /// threshold is 0.6 s, so a seek to 9.7 s beside a clip ending at 10 s lands on 10 s.
    /// </summary>
    private double GetPlayheadSnapTrackTime(double trackTime)
    {
        if (_vm is null || _canvasWidth <= 0 || !ShiftDown)
            return trackTime;

        var pixelsPerSecond = _canvasWidth / EffectiveTrackDuration;
        var threshold = 12 / pixelsPerSecond;
        var snappedTime = trackTime;
        var minDistance = double.MaxValue;

        foreach (var segment in _vm.Segments)
        {
            var distanceToStart = Math.Abs(trackTime - segment.TrackPosition);
            if (distanceToStart < minDistance)
            {
                minDistance = distanceToStart;
                snappedTime = segment.TrackPosition;
            }

            var distanceToEnd = Math.Abs(trackTime - segment.TrackEnd);
            if (distanceToEnd < minDistance)
            {
                minDistance = distanceToEnd;
                snappedTime = segment.TrackEnd;
            }
        }

        // Ties keep the earlier edge, because only a strictly smaller distance replaces the best
        // one.
        return minDistance <= threshold ? snappedTime : trackTime;
    }

    private void ApplyPlayheadPosition(double trackSeconds)
    {
        var lineX = TrackTimeToX(trackSeconds);
        // The line is 2 px wide, so one pixel to the left centers it on the time.
        Canvas.SetLeft(PlayheadCanvas, lineX - 1);
        // Set again each time so the playhead stays above clips, cache strips and reorder markers.
        Canvas.SetZIndex(PlayheadCanvas, 37);
        // Ruler labels under the line hide, and the off-screen chip is updated, redrawing the
        // ruler only if the chip changed.
        UpdateRulerLabelVisibility(lineX);
        UpdateOffscreenPlayhead(redrawRuler: true);
    }

    /// <summary>
    /// Width-to-height ratio for filmstrip cells: the clip's own source size when known, else the
    /// first thumbnail image, else 5:4 so the filmstrip still lays out without metadata.
    /// </summary>
    private double GetThumbnailAspectRatio(ClipSegment? segment = null)
    {
        var source = segment is not null ? _vm?.GetSource(segment) : _vm?.Clip;
        if (source is not null && source.Width > 0 && source.Height > 0)
            return (double)source.Width / source.Height;

        var image = _vm?.Thumbnails.FirstOrDefault()?.Image;
        if (image is not null && image.PixelWidth > 0 && image.PixelHeight > 0)
            return (double)image.PixelWidth / image.PixelHeight;

        return 5.0 / 4.0;
    }

    /// <summary>
    /// Picks the thumbnail whose PositionRatio is closest to the time as a fraction of the source
    /// duration, clamped to 0..1. Returns null for an empty list or a non-positive duration; on
    /// ties the earlier thumbnail wins.
    /// </summary>
    private static ThumbnailItem? GetNearestThumbnail(
        IReadOnlyList<ThumbnailItem> thumbnails,
        double sourceTimeSeconds,
        double clipDurationSeconds)
    {
        if (thumbnails.Count == 0 || clipDurationSeconds <= 0)
            return null;

        var normalizedPosition = Math.Clamp(sourceTimeSeconds / clipDurationSeconds, 0, 1);
        ThumbnailItem? nearest = null;
        var nearestDistance = double.MaxValue;

        foreach (var thumb in thumbnails)
        {
            var distance = Math.Abs(thumb.PositionRatio - normalizedPosition);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = thumb;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Samples maxCount thumbnails at the centers of equal slices of the clip's trimmed source
    /// range. Example: SourceIn 10 s, source duration 6 s and three cells sample 11, 13 and 15 s.
    /// One thumbnail can fill several cells when the source has few, and the list is empty when any
    /// input is missing.
    /// </summary>
    private List<ThumbnailItem> GetSegmentThumbnails(ClipSegment segment, double clipDurationSeconds, int maxCount)
    {
        var result = new List<ThumbnailItem>();
        var allThumbnails = _vm?.GetSegmentThumbnailList(segment);
        if (allThumbnails is null || allThumbnails.Count == 0 || clipDurationSeconds <= 0 || maxCount <= 0)
            return result;

        result.Capacity = maxCount;

        for (var index = 0; index < maxCount; index++)
        {
            var sourceTimeSeconds =
                segment.SourceIn.TotalSeconds + segment.SourceDuration.TotalSeconds * (index + 0.5) / maxCount;
            var thumb = GetNearestThumbnail(allThumbnails, sourceTimeSeconds, clipDurationSeconds);
            if (thumb != null)
                result.Add(thumb);
        }

        return result;
    }

    /// <summary>
    /// Video clip under an X coordinate; Y is not consulted, so a press anywhere in a clip's column
    /// hits it. Each clip covers [TrackPosition, TrackEnd), and the first in collection order wins.
    /// </summary>
    private ClipSegment? HitTestSegment(double canvasX)
    {
        if (_vm is null)
            return null;

        var trackTime = XToTrackTime(canvasX);

        foreach (var segment in _vm.Segments)
        {
            if (trackTime >= segment.TrackPosition && trackTime < segment.TrackEnd)
                return segment;
        }

        return null;
    }

    // Audio lane a Y coordinate falls in, or -1 outside every lane (the
    // gap between lanes, or past the last lane).
    private int LaneIndexAt(double canvasY)
    {
        if (canvasY < AudioTop) return -1;
        // Example: y 150 gives (150 - 116) / 33 = 1 and lies 1 px below lane 1's top, so lane 1; y
        // 147 gives lane 0 but lies 31 px below its top, inside the gap, so -1.
        var i = (int)((canvasY - AudioTop) / (AudioLaneHeight + AudioLaneGap));
        if (i < 0 || i >= LaneCount) return -1;
        return canvasY - AudioLaneTop(i) <= AudioLaneHeight ? i : -1;
    }

    // Clip on the given audio lane's canvas (its own source's track count).
    private ClipSegment? HitTestAudioSegment(double canvasX, int lane = 0)
    {
        if (_vm is null) return null;
        var trackTime = XToTrackTime(canvasX);
        foreach (var segment in _vm.Segments)
        {
            // Skips clips whose source has no track for this lane, then clips whose lane audio was
            // removed; the hit uses the lane's own audio range, which moves with AudioOffset apart
            // from the clip.
            if (lane >= (_vm.GetSource(segment)?.AudioTrackCount ?? 0)) continue;
            var laneAudio = Audio(segment, lane);
            if (laneAudio.AudioRemoved) continue;
            if (trackTime >= laneAudio.AudioTrackPosition && trackTime < laneAudio.AudioTrackEnd)
                return segment;
        }
        return null;
    }

    /// <summary>
    /// Maps gain 0..1 to a Y inside the lane: 1 is the top of the 24 px track at 3, 0 its bottom at
    /// 27, and 0.5 gives 15.
    /// </summary>
    private static double VolumeLineY(double volume)
        => VolumeTrackTop + (1 - Math.Clamp(volume, 0.0, 1.0)) * VolumeTrackHeight;

    /// <summary>
    /// Inverse of VolumeLineY, clamped so dragging above or below the lane pins the volume at 1 or
    /// 0; y 15 gives 0.5.
    /// </summary>
    private static double VolumeFromLaneY(double laneY)
        => Math.Clamp(1 - (laneY - VolumeTrackTop) / VolumeTrackHeight, 0.0, 1.0);

    // The clip on the lane currently being hovered, but only when the pointer is
    // within grabbing distance (vertically AND horizontally on that clip) of its
    // volume line.
    private ClipSegment? HitTestVolumeLine(double canvasX, double canvasY)
    {
        var lane = LaneIndexAt(canvasY);
        if (lane < 0) return null;
        var segment = HitTestAudioSegment(canvasX, lane);
        if (segment is null) return null;
        // The line sits at the lane's effective gain, so the 5 px tolerance tests the drawn line,
        // not the stored volume.
        return Math.Abs(canvasY - AudioLaneTop(lane) - VolumeLineY(Audio(segment, lane).EffectiveAudioGain))
               <= VolumeGrabTolerance
            ? segment
            : null;
    }

    // Trim-handle hit zones extend HandleWidth canvas px either side of each clip edge.
    private (ClipSegment? segment, bool left) HitTestTrimHandle(double canvasX)
    {
        if (_vm is null) return (null, false);

        // Prefer the currently selected clip: when clips are adjacent, one clip's right
        // edge sits right next to the next clip's left edge, and enumeration order alone
        // would always hand the shared spot to the first clip.
        var selected = _vm.SelectedSegment;
        if (selected is not null && _vm.Segments.Contains(selected))
        {
            var selLeftX = TrackTimeToX(selected.TrackPosition);
            var selRightX = TrackTimeToX(selected.TrackEnd);
            // The left edge is tested before the right, so on a clip narrower than twice the
            // handle zone a point near both edges trims the start.
            if (Math.Abs(canvasX - selLeftX) <= HandleWidth) return (selected, true);
            if (Math.Abs(canvasX - selRightX) <= HandleWidth) return (selected, false);
        }

        foreach (var segment in _vm.Segments)
        {
            if (ReferenceEquals(segment, selected)) continue; // already checked above
            var leftX = TrackTimeToX(segment.TrackPosition);
            var rightX = TrackTimeToX(segment.TrackEnd);
            if (Math.Abs(canvasX - leftX) <= HandleWidth) return (segment, true);
            if (Math.Abs(canvasX - rightX) <= HandleWidth) return (segment, false);
        }

        return (null, false);
    }

    /// <summary>
    /// Shows or hides the drawn trim cursor for a hover position and reports whether it is shown,
    /// which lets the move handler skip the thumbnail tooltip.
    /// </summary>
    private bool UpdateTrimCursor(double canvasX, double canvasY)
    {
        // The trim cursor only shows with the selection tool, inside the track area.
        // Over a detached audio clip it is suppressed: that audio is moved on its own.
        if (_vm?.Clip is null || !_vm.IsSelectionTool || canvasY < ClipTop || canvasY > CanvasHeight)
        {
            HideTrimCursor();
            return false;
        }

        // Math.Max turns a gap result of -1 into lane 0, so a point in a gap tests lane 0's audio.
        if (canvasY >= AudioTop && HitTestAudioSegment(canvasX, Math.Max(0, LaneIndexAt(canvasY))) is { AudioDetached: true })
        {
            HideTrimCursor();
            return false;
        }

        var (segment, left) = HitTestTrimHandle(canvasX);
        if (segment is null)
        {
            HideTrimCursor();
            return false;
        }

        ShowTrimCursor(canvasX, canvasY, left ? TrimCursorSide.Left : TrimCursorSide.Right);
        return true;
    }

    private void ShowTrimCursor(double canvasX, double canvasY, TrimCursorSide side)
    {
        if (side == TrimCursorSide.None)
        {
            HideTrimCursor();
            return;
        }

        _trimCursorSide = side;
        // For a left edge the path with its bar at x 1 shows, for a right edge the one with its
        // bar at x 19; the anchor below puts that bar exactly under the pointer X.
        LeftTrimCursorPath.Visibility = side == TrimCursorSide.Right ? Visibility.Visible : Visibility.Collapsed;
        RightTrimCursorPath.Visibility = side == TrimCursorSide.Left ? Visibility.Visible : Visibility.Collapsed;

        var anchorX = side == TrimCursorSide.Left ? 1 : TrimCursorSize - 1;
        Canvas.SetLeft(TrimCursorVisual, canvasX - anchorX);
        // Vertically centered on the pointer and kept inside the canvas height.
        Canvas.SetTop(TrimCursorVisual, Math.Clamp(canvasY - TrimCursorSize / 2, 0, Math.Max(0, TimelineCanvas.Height - TrimCursorSize)));
        TrimCursorVisual.Visibility = Visibility.Visible;
        // The system cursor is hidden while the drawn one replaces it; HideTrimCursor shows it
        // again.
        TimelineCanvas.SetNativeCursorHidden(true);
        HoverTooltip.Visibility = Visibility.Collapsed;
    }

    private void HideTrimCursor()
    {
        // Returns early when nothing is shown, so hovering far from any edge does not toggle the
        // native cursor on every move.
        if (_trimCursorSide == TrimCursorSide.None && TrimCursorVisual.Visibility == Visibility.Collapsed)
            return;

        _trimCursorSide = TrimCursorSide.None;
        TrimCursorVisual.Visibility = Visibility.Collapsed;
        TimelineCanvas.SetNativeCursorHidden(false);
    }

    // While Snap is enabled, a moved range whose start or end comes within a few
    // canvas pixels of a snap target is pulled onto it (the other edge follows).
    private double ApplySnap(double pos, double duration, ClipSegment? exclude)
    {
        if (_vm is null || !_vm.IsSnapEnabled) return pos;
        var pixelsPerSecond = _canvasWidth / EffectiveTrackDuration;
        var thresholdSec = 8.0 / pixelsPerSecond;          // 8 canvas px
        // Targets are checked in the order GetSnapTargets returns them and the first within the
        // threshold wins, not the nearest; per target the start is tried before the end. Example:
        // at 20 px per second the threshold is 0.4 s, so a 5 s clip moved to 14.8 s beside a
        // target at 20 s snaps by its end to 15 s.
        foreach (var target in _vm.GetSnapTargets(exclude))
        {
            if (Math.Abs(pos - target) < thresholdSec) return target;
            if (Math.Abs(pos + duration - target) < thresholdSec)
                return target - duration;
        }
        return pos;
    }

    // While Snap is enabled, snap a track time to the playhead.
    private double ApplyPlayheadSnap(double trackTime)
    {
        if (_vm is null || !_vm.IsSnapEnabled || EffectiveTrackDuration <= 0 || _canvasWidth <= 0)
            return trackTime;

        var pixelsPerSecond = _canvasWidth / EffectiveTrackDuration;
        var thresholdSec = 8.0 / pixelsPerSecond;
        var playheadSec = _vm.CurrentPosition.TotalSeconds;
        // Same 8 px threshold as ApplySnap, measured against the current playhead time.
        return Math.Abs(trackTime - playheadSec) <= thresholdSec ? playheadSec : trackTime;
    }

    // Magnetic edges for trimming: while Snap is enabled, a trimmed edge snaps to
    // the nearest snap target of the other clips.
    private double ApplyTrimEdgeSnap(ClipSegment segment, double trackTime)
    {
        if (_vm is null || !_vm.IsSnapEnabled || EffectiveTrackDuration <= 0 || _canvasWidth <= 0)
            return trackTime;

        var pixelsPerSecond = _canvasWidth / EffectiveTrackDuration;
        var thresholdSec = 8.0 / pixelsPerSecond;
        var snappedTime = trackTime;
        var minimumDistance = double.MaxValue;

        foreach (var target in _vm.GetSnapTargets(segment))
        {
            var distance = Math.Abs(trackTime - target);
            if (distance < minimumDistance)
            {
                minimumDistance = distance;
                snappedTime = target;
            }
        }

        // Unlike ApplySnap this finds the nearest target first and only then checks the threshold,
        // so among several close targets the closest wins.
        return minimumDistance <= thresholdSec ? snappedTime : trackTime;
    }

    // The razor tool cuts on a frame boundary of the source being cut, so each
    // half starts and ends on a real frame.
    private double GetRazorTrackTime(double canvasX, ClipSegment segment)
    {
        // Snaps to the playhead first, then lets the view model move the time onto a frame of that
        // segment's source; without a view model the unaligned time is used.
        var trackTime = ApplyPlayheadSnap(XToTrackTime(canvasX));
        return _vm?.AlignTrackTimeToFrame(segment, trackTime) ?? trackTime;
    }

    // Extends the canvas past the track end by one track duration and scrolls
    // there, so new content inserted past the end is visible immediately.
    internal void CapturePastEnd()
    {
        // Headroom of one track duration past the end; UpdateCanvasWidth turns it into pixels.
        _extraTimelineSeconds = EffectiveTrackDuration;
        UpdateCanvasWidth();
        DrawRuler();
        // Force the canvas/scroller to re-measure before changing the scroll offset,
        // otherwise the ChangeView lands on the stale scrollable width.
        TimelineCanvas.UpdateLayout();
        TimelineScroller.UpdateLayout();
        // Asks for an offset equal to the track end's X, bringing the area past the end into view.
        TimelineScroller.ChangeView(_canvasWidth, null, null, disableAnimation: true);
    }

    /// <summary>
    /// Track pixels are the viewport width (at least 200) times the zoom; the canvas adds one
    /// viewport of padding plus the extra seconds at that scale. Example: a 1000 px viewport at
    /// zoom 2 gives _canvasWidth 2000 and a 3000 px canvas; 30 extra seconds on a 60 s track add
    /// 1000 px more.
    /// </summary>
    private void UpdateCanvasWidth()
    {
        if (_vm is null) return;
        _canvasWidth = Math.Max(TimelineScroller.ActualWidth, 200) * _vm.ZoomLevel;
        TimelineCanvas.Width = _canvasWidth
                               + Math.Max(200, TimelineScroller.ActualWidth)
                               + _extraTimelineSeconds * _canvasWidth / Math.Max(EffectiveTrackDuration, 0.001);
        // The ruler spans the full canvas, headroom included, so ticks continue past the track
        // end.
        RulerCanvas.Width = TimelineCanvas.Width;
        UpdateZoomSpan();
    }

    // Size the canvas to the content — video lane plus however many audio lanes
    // the media needs.
    private void UpdateTrackHeights()
    {
        // With no media the control is just the transport strip.
        var canvasHeight = _vm?.HasMedia == true ? CanvasHeight : 0;
        // Canvas and playhead line follow the content height; the control's Height adds the 46 px
        // transport and a 10 px margin, or is just the transport without media.
        TimelineCanvas.Height = canvasHeight;
        PlayheadLine.Height = canvasHeight;
        Height = canvasHeight + TransportHeight + (canvasHeight > 0 ? 10 : 0);
        DrawTrackHeaders();
    }

    /// <summary>
    /// Rebuilds the header column: V1 beside the clip row and A1, A2 and so on beside each lane.
    /// When any shown lane has a name from the clip, the column widens to 100 px for it; otherwise
    /// it stays 30 px wide.
    /// </summary>
    internal void DrawTrackHeaders()
    {
        TrackHeaderCanvas.Children.Clear();
        var names = _vm?.Clip?.AudioTrackNames ?? [];
        TrackHeaderColumn.Width = new GridLength(names.Take(LaneCount).Any(name => !string.IsNullOrWhiteSpace(name))
            ? AudioHeaderWidth
            : AudioLaneHeight);
        AddTrackHeader("V1", ClipTop);
        for (var i = 0; i < LaneCount; i++)
        {
            AddTrackHeader($"A{i + 1}", AudioLaneTop(i));
            if (i < names.Length && !string.IsNullOrWhiteSpace(names[i]))
            {
                // Names sit right of the 30 px lane label and are trimmed with an ellipsis to the
                // 100 px column; the full name is the tooltip.
                var trackName = names[i];
                var nameLabel = new TextBlock
                {
                    Text = trackName,
                    FontSize = 12,
                    Foreground = Res("TextSecondary"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1,
                    Width = AudioHeaderWidth - 34
                };
                ToolTipService.SetToolTip(nameLabel, trackName);
                // Measured first so its height can center it in the lane.
                nameLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(nameLabel, 32);
                Canvas.SetTop(nameLabel, AudioLaneTop(i) + (AudioLaneHeight - nameLabel.DesiredSize.Height) / 2);
                TrackHeaderCanvas.Children.Add(nameLabel);
            }
        }
    }

    private void AddTrackHeader(string label, double top)
    {
        var text = new TextBlock
        {
            Text = label,
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["MetaText"],
            Foreground = Res("TextSecondary")
        };
        text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Centered in a 30 px column but never nearer than 2 px to its left edge; V1 is centered
        // on the 93 px clip row, lane labels on their 30 px lane.
        Canvas.SetLeft(text, Math.Max(2, (AudioLaneHeight - text.DesiredSize.Width) / 2));
        Canvas.SetTop(text, top + ((label == "V1" ? ClipHeight : AudioLaneHeight) - text.DesiredSize.Height) / 2);
        TrackHeaderCanvas.Children.Add(text);
    }

    /// <summary>
    /// Full rebuild in dependency order: heights and canvas width first, because ruler, clips and
    /// playhead convert through them, then the transport controls. It does nothing before the
    /// control is loaded, and Loaded calls it again.
    /// </summary>
    private void RefreshLayout()
    {
        if (_vm is null || !IsLoaded) return;

        // Without a clip there is nothing to trim, so never leave the trim cursor showing.
        if (_vm.Clip is null) HideTrimCursor();
        UpdateTrackHeights();
        UpdateCanvasWidth();
        DrawRuler();
        DrawSegments();
        UpdatePlayhead();
        UpdateTimecodeLabels();
        UpdatePlayPauseIcon();
        UpdateMuteIcon();
        UpdateToolButtons();
        UpdateSnapButton();
    }

    // --- Ruler ---

    private void DrawRuler()
    {
        // Runs first without redrawing, so label placement below sees the chip's current
        // visibility and side; the false argument keeps the two methods from calling each other in
        // a loop.
        UpdateOffscreenPlayhead(redrawRuler: false);
        RulerCanvas.Children.Clear();
        if (_vm?.Clip is null || _canvasWidth <= 0)
            return;

        var duration = EffectiveTrackDuration;
        if (duration <= 0)
            return;

        // Ruler background
        var background = new Rectangle { Width = RulerCanvas.Width, Height = RulerHeight, Fill = Res("PanelBg") };
        Canvas.SetLeft(background, 0);
        Canvas.SetTop(background, 0);
        RulerCanvas.Children.Add(background);
        // Ruler baseline
        var baseline = new Line
        {
            X1 = 0,
            Y1 = RulerHeight - 0.5,
            X2 = RulerCanvas.Width,
            Y2 = RulerHeight - 0.5,
            StrokeThickness = 1,
            Stroke = Res("BorderSubtle")
        };
        RulerCanvas.Children.Add(baseline);

        var pixelsPerSecond = _canvasWidth / duration;
        var fps = _vm.Clip.FrameRate > 0 ? _vm.Clip.FrameRate : 30;
        // A timecode of the whole duration approximates the widest label; its measured width, or
        // 0.55 em per character at 12 px, plus a 12 px gap sets the minimum label spacing.
        var timecodeLabel = new TextBlock
        {
            Text = FormatRulerTimecode(TimeSpan.FromSeconds(duration), fps),
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CompactValueText"]
        };
        timecodeLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var labelPixelWidth = Math.Max(timecodeLabel.DesiredSize.Width, timecodeLabel.Text.Length * 12 * 0.55);
        var scale = BuildRulerScale(pixelsPerSecond, fps, labelPixelWidth + RulerLabelGap);
        var minorStep = scale.MinorStep;
        var mediumStep = scale.MediumStep;
        var majorStep = scale.MajorStep;
        var labelStep = scale.LabelStep;
        // Tolerance for matching a tick to a coarser step: nearly half a minor step or 0.6 frame,
        // whichever is larger, so a multiple of the minor step still counts as a multiple of a
        // coarser step despite rounding.
        var boundaryEpsilon = Math.Max(minorStep * 0.45, 1d / fps * 0.6);
        // Seconds covered by the whole ruler, headroom included; ticks run to there, not only to
        // the track end.
        var visibleDuration = RulerCanvas.Width / pixelsPerSecond;
        var tickCount = (int)Math.Ceiling(visibleDuration / minorStep) + 1;
        // Labels only appear at whole-second multiples of the label step rounded up: a 0.5 s label
        // step labels every 1 s, a 5 s step every 5 s.
        var labelInterval = Math.Max(1, Math.Ceiling(labelStep));
        var lastLabelRight = double.NegativeInfinity;
        var lastTickX = double.NegativeInfinity;

        for (var tickIndex = 0; tickIndex <= tickCount; tickIndex++)
        {
            // The last tick is clamped onto the ruler end; ticks within half a pixel of the
            // previous one are skipped, which drops the duplicate that clamping can make.
            var seconds = Math.Min(tickIndex * minorStep, visibleDuration);
            var x = seconds * _canvasWidth / duration;
            if (Math.Abs(x - lastTickX) < 0.5)
                continue;

            lastTickX = x;

            // Track start, track end and label-step multiples count as labeled; the flags nest,
            // labeled implying major and major implying medium, and the first true one picks
            // height, thickness and color.
            var isLabeled = seconds == duration
                || tickIndex == 0
                || IsRulerBoundary(seconds, labelStep, boundaryEpsilon);
            var isMajor = isLabeled
                || IsRulerBoundary(seconds, majorStep, boundaryEpsilon);
            var isMedium = isMajor
                || IsRulerBoundary(seconds, mediumStep, boundaryEpsilon);
            // Ticks rise from the baseline at 20: labeled ones start at 15 (5 px tall), major at
            // 16, medium at 17 and minor at 18.
            var tickHeight = isLabeled ? 15 : isMajor ? 16 : isMedium ? 17 : 18;
            var tick = new Line
            {
                X1 = x,
                Y1 = RulerHeight,
                X2 = x,
                Y2 = tickHeight,
                StrokeThickness = isLabeled ? 1.15 : 1,
                Stroke = Res(isLabeled ? "TextPrimary" :
                    isMajor ? "TextSecondary" :
                    isMedium ? "Border" : "BorderSubtle")
            };
            RulerCanvas.Children.Add(tick);

            // A tolerance of at most 1 ms keeps text to ticks that lie on the label grid.
            if (!IsRulerBoundary(seconds, labelInterval, Math.Min(boundaryEpsilon, 0.001)))
                continue;

            var label = new TextBlock
            {
                Text = FormatRulerLabel(TimeSpan.FromSeconds(seconds), labelStep, fps),
                FontSize = 12,
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ValueText"],
                Foreground = Res("TextSecondary")
            };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The character estimate guards against a measured width that comes back too small.
            var labelWidth = Math.Max(label.DesiredSize.Width, label.FontSize * label.Text.Length * 0.55);
            var labelX = x + 4;
            var viewStart = TimelineScroller.HorizontalOffset;
            var viewEnd = viewStart + TimelineScroller.ViewportWidth;
            var labelRight = labelX + labelWidth;
            var overlapsOffscreen = false;
            // While the off-screen chip shows, its span in canvas coordinates is worked out from
            // its alignment and margins, so a label beneath it can be skipped.
            if (OffscreenPlayheadButton.Visibility == Visibility.Visible)
            {
                OffscreenPlayheadButton.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var offscreenPlayheadWidth = OffscreenPlayheadButton.DesiredSize.Width
                    - OffscreenPlayheadButton.Margin.Left - OffscreenPlayheadButton.Margin.Right;
                var offscreenPlayheadLeft = OffscreenPlayheadButton.HorizontalAlignment == HorizontalAlignment.Left
                    ? viewStart + OffscreenPlayheadButton.Margin.Left
                    : viewEnd - OffscreenPlayheadButton.Margin.Right - offscreenPlayheadWidth;
                overlapsOffscreen = labelX < offscreenPlayheadLeft + offscreenPlayheadWidth && labelRight > offscreenPlayheadLeft;
            }

            // A label is added only when it lies wholly inside the viewport, clear of the chip and
            // at least 12 px after the previous one; labels outside the view are not created and
            // appear on a later redraw.
            if (labelX >= viewStart && labelRight <= viewEnd && !overlapsOffscreen && labelX >= lastLabelRight + RulerLabelGap)
            {
                Canvas.SetLeft(label, labelX);
                Canvas.SetTop(label, 1);
                RulerCanvas.Children.Add(label);
                lastLabelRight = labelX + labelWidth;
            }
        }

        UpdateRulerLabelVisibility(TrackTimeToX(_vm.CurrentPosition.TotalSeconds));
    }

    // Hides every ruler label that the playhead currently overlaps.
    private void UpdateRulerLabelVisibility(double playheadX)
    {
        // Labels within 9 px either side of the playhead hide through opacity, staying in place
        // for the next check.
        var playheadHalf = 9.0;
        foreach (var label in RulerCanvas.Children.OfType<TextBlock>())
        {
            var labelLeft = Canvas.GetLeft(label);
            // Width is estimated from character count instead of measured, like the estimate used
            // when placing labels.
            var labelWidth = label.Text.Length * label.FontSize * 0.55;
            var overlaps = labelLeft < playheadX + playheadHalf && labelLeft + labelWidth > playheadX - playheadHalf;
            label.Opacity = overlaps ? 0 : 1;
        }
    }

    /// <summary>
    /// Each step is the smallest candidate larger than the previous class and at least a target
    /// width in pixels: 7 minor, 18 medium, 36 major and max(78, labelPixels) for labels. Example
    /// at 30 fps and 20 px per second: minor 0.5 s (10 px), medium 1 s, major 2 s (40 px), label 5
    /// s (100 px) when labelPixels is at most 100.
    /// </summary>
    private static RulerScale BuildRulerScale(double pixelsPerSecond, double frameRate, double labelPixels = 78)
    {
        var fps = frameRate > 0 ? frameRate : 30;
        var frame = 1 / fps;
        // Distinct merges frame-based entries that coincide with fixed ones, such as 15 frames at
        // 30 fps and 0.5 s; the sort lets the picker take the first that fits.
        var minorCandidates = new[]
        {
            frame,
            frame * 2,
            frame * 5,
            frame * 10,
            frame * 15,
            0.5,
            1,
            2,
            5,
            10,
            15,
            30,
            60,
            120,
            300,
            600
        }.Where(step => step > 0).Distinct().OrderBy(step => step).ToArray();

        var minor = PickRulerStep(minorCandidates, pixelsPerSecond, 7);
        var medium = PickRulerStep(minorCandidates, pixelsPerSecond, 18, minExclusive: minor);
        var major = PickRulerStep(minorCandidates, pixelsPerSecond, 36, minExclusive: medium);
        var label = PickRulerStep(minorCandidates, pixelsPerSecond, Math.Max(78, labelPixels), minExclusive: major);
        return new RulerScale(minor, medium, major, label);
    }

    /// <summary>
    /// When no candidate is wide enough, falls back to the largest candidate above the previous
    /// step, or to twice the previous step when none is above it. The 1e-6 margin keeps a candidate
    /// equal to minExclusive from being taken again through rounding.
    /// </summary>
    private static double PickRulerStep(
        IEnumerable<double> candidates,
        double pixelsPerSecond,
        double targetPixels,
        double minExclusive = 0)
    {
        foreach (var candidate in candidates)
        {
            if (candidate <= minExclusive + 0.000001)
                continue;

            if (candidate * pixelsPerSecond >= targetPixels)
                return candidate;
        }

        return candidates.LastOrDefault(step => step > minExclusive + 0.000001, minExclusive * 2);
    }

    /// <summary>
    /// True when value lies within the tolerance of a whole multiple of step; the tolerance is in
    /// units of step and never below 0.0001. Example: 10 s on a 5 s step gives a quotient of
    /// exactly 2; a non-positive step never matches.
    /// </summary>
    private static bool IsRulerBoundary(double value, double step, double epsilon)
    {
        if (step <= 0)
            return false;

        var quotient = value / step;
        return Math.Abs(quotient - Math.Round(quotient)) <= Math.Max(0.0001, epsilon / step);
    }

    /// <summary>
    /// Short clock labels: mm:ss, or hh:mm:ss from an hour on. With a label step of a minute or
    /// more and under an hour, the minutes shown are total minutes.
    /// </summary>
    private static string FormatRulerLabel(TimeSpan time, double labelStep, double frameRate)
    {
        var hours = (int)time.TotalHours;
        var minutes = (int)time.TotalMinutes % 60;
        var seconds = time.Seconds;

        return labelStep >= 60
            ? hours > 0
                ? $"{hours:D2}:{time.Minutes:D2}:{seconds:D2}"
                : $"{(int)time.TotalMinutes:D2}:{seconds:D2}"
            : hours > 0
                ? $"{hours:D2}:{minutes:D2}:{seconds:D2}"
                : $"{minutes:D2}:{seconds:D2}";
    }

    /// <summary>
    /// Clock time plus a frame count. Example at 30 fps: 65.5 s gives 01:05+15f; 65.99 s rounds to
    /// 30 frames, which carries into the next second as 01:06+00f. Under an hour the minutes are
    /// total minutes.
    /// </summary>
    private static string FormatRulerTimecode(TimeSpan time, double frameRate)
    {
        var fps = frameRate > 0 ? frameRate : 30;
        var framesPerSecond = (int)Math.Max(1, Math.Round(fps));
        var totalSeconds = (long)Math.Floor(time.TotalSeconds);
        var frames = (int)Math.Round((time.TotalSeconds - totalSeconds) * fps);
        if (frames >= framesPerSecond)
        {
            totalSeconds++;
            frames = 0;
        }

        var hours = (int)(totalSeconds / 3600);
        var minutes = (int)(totalSeconds / 60 % 60);
        var seconds = (int)(totalSeconds % 60);
        if (hours > 0)
            return $"{hours:D2}:{minutes:D2}:{seconds:D2}+{frames:D2}f";

        var wholeMinutes = (int)(totalSeconds / 60);
        return $"{wholeMinutes:D2}:{seconds:D2}+{frames:D2}f";
    }

    // Coalesces a flurry of trim / move mutations into a single draw. A 16 ms window
    // keeps the canvas responsive without rebuilding it on every mouse-move.
    private void QueueInteractiveDraw()
    {
        // A running timer is not restarted, so during a drag the canvas redraws at most once per
        // interval instead of waiting for the pointer to stop. The 16 ms interval set here stays
        // on the shared timer for later debounced restarts too.
        if (_drawDebounce.IsEnabled) return;
        _drawDebounce.Interval = TimeSpan.FromMilliseconds(16);
        _drawDebounce.Start();
    }

    // --- Segments ---

    private void DrawSegments()
    {
        // Rebuilds every clip and audio lane from scratch: elements tagged dyn by the last draw
        // are removed first, while markup overlays, the untagged razor line and the separately
        // tagged cache strips stay. ToList copies the matches so the collection can change while
        // they are removed.
        foreach (var element in TimelineCanvas.Children.OfType<FrameworkElement>()
                     .Where(e => DynTag.Equals(e.Tag)).ToList())
            TimelineCanvas.Children.Remove(element);

        // Even with nothing to draw the cache strips are refreshed, which clears strips left from
        // an earlier clip.
        if (_vm?.Clip is null || _canvasWidth <= 0 || EffectiveTrackDuration <= 0)
        {
            DrawCacheStrips();
            return;
        }

        foreach (var segment in _vm.Segments)
        {
            // Each segment draws with its own source; if none is found the project clip is used.
            var source = _vm.GetSource(segment) ?? _vm.Clip;
            var sourceDuration = source.Duration.TotalSeconds;
            var segLeft = TrackTimeToX(segment.TrackPosition);
            var segRight = TrackTimeToX(segment.TrackEnd);
            var segWidth = segRight - segLeft;
            // Clips narrower than a pixel at the current zoom are skipped, their audio lanes
            // included.
            if (segWidth < 1) continue;

            // --- Whole-clip container ---
            // Every child / decoration of the clip is parented to this Canvas, so the
            // whole group moves and clips as one unit.
            var clipContainer = new Canvas
            {
                Width = segWidth,
                Height = ClipHeight,
                Opacity = segment == _dragSegment && _pendingReorderIndex.HasValue ? 0.45 : 1,
                Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
                {
                    Rect = new Rect(0, 0, segWidth, ClipHeight)
                },
                Tag = DynTag,
                IsHitTestVisible = false
            };
            // Placed at the clip's track start below the ruler; its Clip geometry cuts off
            // filmstrip cells that run past the clip's right edge. A clip dragged toward a reorder
            // draws at 45 % opacity while the ghost shows its target.
            Canvas.SetLeft(clipContainer, segLeft);
            Canvas.SetTop(clipContainer, ClipTop);
            Canvas.SetZIndex(clipContainer, 0); // below cache strips (z=8) and playhead (z=37)
            TimelineCanvas.Children.Add(clipContainer);

            // --- Rounded panel behind the whole clip ---
            var roundedPanel = new Border
            {
                Width = segWidth,
                Height = ClipHeight,
                Background = Res("PanelBg"),
                CornerRadius = new CornerRadius(ClipCornerRadius),
                BorderThickness = new Thickness(1),
                BorderBrush = Res("BorderSubtle")
            };
            Canvas.SetLeft(roundedPanel, 0);
            Canvas.SetTop(roundedPanel, 0);
            clipContainer.Children.Add(roundedPanel);

            // --- Colour bar at the top ---
            var colorBar = new Border
            {
                Width = segWidth,
                Height = ClipColorBarH,
                CornerRadius = new CornerRadius(ClipCornerRadius, ClipCornerRadius, 0, 0),
                Background = Res("Border")
            };
            Canvas.SetLeft(colorBar, 0);
            Canvas.SetTop(colorBar, 0);
            Canvas.SetZIndex(colorBar, 2);
            clipContainer.Children.Add(colorBar);

            // --- File name at the left, duration at the right ---
            // The duration is shown only on the selected clip, when it is not being
            // trimmed and there is room for it; the file name truncates first.
            var durLabel = new TextBlock
            {
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["ValueText"],
                FontSize = 12,
                Foreground = Res("TextPrimary")
            };
            durLabel.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "Duration ", Foreground = Res("TextSecondary"), FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["AppFontFamily"] });
            // Tenths of a second appear from 40 px per second of zoom.
            durLabel.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = segment.SourceDuration.ToString(_canvasWidth / EffectiveTrackDuration >= 40 ? @"m\:ss\.f" : @"m\:ss") });
            durLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var durWidth = durLabel.DesiredSize.Width;

            // A trim, by pointer or through CaptureTrimReadout, hides the duration so it does not
            // sit beside the trim readout.
            var trimmed = (_draggingTrimLeft || _draggingTrimRight || _captureTrimSegment != null)
                && (ReferenceEquals(segment, _dragSegment) || ReferenceEquals(segment, _captureTrimSegment));
            var selected = segment.IsSelected;
            // The extra 131 px keeps room for the file name before the duration is allowed in.
            var showDuration = selected && !trimmed && segWidth >= durWidth + 131;

            // The name is limited to the clip width less a 12 px margin, and less the duration and
            // its spacing when that shows, but never below 10 px.
            var fileName = new TextBlock
            {
                Text = System.IO.Path.GetFileName(source.FilePath),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = Math.Max(segWidth - (showDuration ? durWidth + 18 + 5 + 12 : 12), 10),
                Foreground = Res(segment.IsSelected ? "TextPrimary" : "TextSecondary")
            };
            Canvas.SetLeft(fileName, 6);
            Canvas.SetTop(fileName, 5);
            Canvas.SetZIndex(fileName, 3); // above thumbnails
            clipContainer.Children.Add(fileName);

            if (showDuration)
            {
                // Right-aligned 17 px inside the clip's right edge.
                Canvas.SetLeft(durLabel, segWidth - durWidth - 17);
                Canvas.SetTop(durLabel, 5);
                Canvas.SetZIndex(durLabel, 3);
                clipContainer.Children.Add(durLabel);
            }

            // --- Filmstrip: source thumbnails sampled across the clip's trimmed source range ---
            if (sourceDuration > 0d && segment.SourceDuration.TotalSeconds > 0d)
            {
                // Cells are as wide as a thumbnail of the source's aspect at the 69 px filmstrip
                // height, and enough are taken to cover the clip. Example: 16:9 gives 122.7 px
                // cells, so a 300 px clip takes three and the container cuts the third.
                var thumbWidth = ThumbHeight * GetThumbnailAspectRatio(segment);
                var thumbCount = Math.Max(1, (int)Math.Ceiling(segWidth / thumbWidth));
                var selectedThumbs = GetSegmentThumbnails(segment, sourceDuration, thumbCount);
                var sampledCount = selectedThumbs.Count;
                if (sampledCount > 0)
                {
                    for (var i = 0; i < sampledCount; i++)
                    {
                        var thumb = selectedThumbs[i];
                        if (thumb?.Image is null) continue;
                        var imgX = i * thumbWidth;
                        // Each image is one pixel wider than its cell, so neighboring cells
                        // overlap and leave no hairline gap.
                        var img = new Microsoft.UI.Xaml.Controls.Image
                        {
                            Source = thumb.Image,
                            Width = thumbWidth + 1,
                            Height = ThumbHeight,
                            Stretch = Stretch.UniformToFill
                        };
                        Canvas.SetLeft(img, imgX);
                        Canvas.SetTop(img, ThumbTopLocal);
                        Canvas.SetZIndex(img, 1);
                        clipContainer.Children.Add(img);
                    }
                }
            }

            // --- Selection outline and trim handles ---
            if (ShouldOutlineVideo(segment.IsSelected, segment.AudioDetached, ReferenceEquals(_selectedDetachedAudio, segment)))
            {
                // Selected clips get the accent outline and accent handle pills, others dimmer
                // pills; pills are drawn only on clips at least 20 px wide, 3 px inside each edge.
                // The trim hit zone in HitTestTrimHandle does not depend on them.
                var outline = new Border
                {
                    Width = segWidth,
                    Height = ClipHeight,
                    Background = new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(ClipCornerRadius),
                    BorderBrush = Res("Accent")
                };
                Canvas.SetLeft(outline, 0);
                Canvas.SetTop(outline, 0);
                Canvas.SetZIndex(outline, 6); // above the colour bar (z=2) and the rest
                clipContainer.Children.Add(outline);

                // Handle pills, emphasised while the clip is selected.
                if (segWidth >= 20)
                {
                    foreach (var localLeft in new[] { 3.0, segWidth - 9 })
                    {
                        var handle = new Border
                        {
                            Width = HandleWidth,
                            Height = 22,
                            CornerRadius = new CornerRadius(2),
                            Background = Res("TrimGrip"),
                            BorderBrush = Res("MediaGapBg"),
                            BorderThickness = new Thickness(1)
                        };
                        Canvas.SetLeft(handle, localLeft);
                        Canvas.SetTop(handle, (ClipHeight - 22d) / 2);
                        Canvas.SetZIndex(handle, 7);
                        clipContainer.Children.Add(handle);
                    }
                }
            }
            else if (segWidth >= 20)
            {
                foreach (var localLeft in new[] { 3.0, segWidth - 9 })
                {
                    var handle = new Border
                    {
                        Width = HandleWidth,
                        Height = 22,
                        CornerRadius = new CornerRadius(2),
                        Background = Res("TextSecondary"),
                        BorderBrush = Res("MediaGapBg"),
                        BorderThickness = new Thickness(1),
                        Opacity = 0.6
                    };
                    Canvas.SetLeft(handle, localLeft);
                    Canvas.SetTop(handle, (ClipHeight - 22d) / 2);
                    Canvas.SetZIndex(handle, 7);
                    clipContainer.Children.Add(handle);
                }
            }

            // --- Audio lanes: waveform + volume line per source audio track ---
            DrawAudioLanes(segment, source, segLeft, segWidth);
        }

        DrawCacheStrips();

        // The playhead is repositioned after each rebuild so it matches the current scale.
        UpdatePlayhead();
    }

    /// <summary>
    /// Draws one lane canvas per audio lane for a clip, each at that lane's own audio position,
    /// which can sit away from the clip when the audio is detached and offset, but always as wide
    /// as the clip.
    /// </summary>
    private void DrawAudioLanes(ClipSegment seg, ClipProject source, double segLeft, double segWidth)
    {
        var laneCount = LaneCount;
        if (laneCount == 0 || _vm is null) return;
        // An attached segment whose audio was removed draws no audio lanes.
        if (!seg.AudioDetached && seg.AudioRemoved) return;

        // At most four source tracks are drawn as real lanes.
        var sourceTrackCount = Math.Min(source.AudioTrackCount, 4);
        for (var lane = 0; lane < laneCount; lane++)
        {
            // Lanes beyond the source's track count get only a dimmed background, with no
            // waveform, volume line or outline test of their own.
            var hostsSource = lane < sourceTrackCount;
            var laneAudio = Audio(seg, lane);

            // A removed track of this source leaves its lane empty. Lanes the source
            // has no track for still get a dimmed placeholder.
            if (hostsSource && laneAudio.AudioRemoved) continue;

            var laneX = TrackTimeToX(laneAudio.AudioTrackPosition);
            var laneCanvas = new Canvas
            {
                Width = segWidth,
                Height = AudioLaneHeight,
                Clip = new RectangleGeometry { Rect = new Rect(0, 0, segWidth, AudioLaneHeight) },
                Tag = DynTag,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(laneCanvas, laneX);
            Canvas.SetTop(laneCanvas, AudioLaneTop(lane));
            Canvas.SetZIndex(laneCanvas, 0);
            TimelineCanvas.Children.Add(laneCanvas);

            var laneBg = new Border
            {
                Width = segWidth,
                Height = AudioLaneHeight,
                CornerRadius = new CornerRadius(4),
                Background = Res("PanelBg"),
                BorderThickness = new Thickness(1),
                BorderBrush = Res("BorderSubtle"),
                Opacity = hostsSource ? 1 : 0.45
            };
            laneCanvas.Children.Add(laneBg);

            var waveform = hostsSource ? BuildWaveform(seg, source, segWidth, lane) : null;
            if (waveform is not null)
            {
                waveform.Opacity = laneAudio.AudioMuted ? 0.2 : 1;
                Canvas.SetZIndex(waveform, 1);
                laneCanvas.Children.Add(waveform);
                NotePerfWaveformLaneDrawn(lane);
            }
            else if (hostsSource)
            {
                // Without peaks a thin midline is drawn in place of the waveform.
                var midline = new Rectangle
                {
                    Width = Math.Max(1, segWidth - 2),
                    Height = 1,
                    Fill = Res("Border")
                };
                Canvas.SetLeft(midline, 1);
                Canvas.SetTop(midline, AudioLaneHeight / 2);
                laneCanvas.Children.Add(midline);
            }

            // Volume line of the lane being dragged.
            if (hostsSource && _draggingVolume && ReferenceEquals(_dragSegment, seg) && _volumeDragLane == lane)
                DrawVolumeRubberBand(laneAudio, laneCanvas, segWidth);

            // With detached audio only the lane picked by the last audio click is outlined, with a
            // 2 px border instead of 1.
            if (ShouldOutlineAudio(seg.IsSelected, seg.AudioDetached, ReferenceEquals(_selectedDetachedAudio, seg) && _vm.SelectedAudioTrack == lane))
            {
                var outline = new Border
                {
                    Width = segWidth,
                    Height = AudioLaneHeight,
                    Background = new SolidColorBrush(Colors.Transparent),
                    BorderThickness = new Thickness(seg.AudioDetached ? 2 : 1),
                    CornerRadius = new CornerRadius(4),
                    BorderBrush = Res("Accent")
                };
                Canvas.SetZIndex(outline, 6);
                laneCanvas.Children.Add(outline);
            }
        }
    }

    // Diagnostic: waveform-drawn progress markers.
    private readonly HashSet<int> _perfWaveformLanes = new();

    /// <summary>
    /// Emits a trace mark the first time each lane draws a waveform and a final mark once all
    /// expected lanes have, only while tracing is on; HashSet.Add returning false skips lanes
    /// already noted.
    /// </summary>
    private void NotePerfWaveformLaneDrawn(int lane)
    {
        if (!PerfTrace.Enabled || _perfWaveformDone) return;
        if (!_perfWaveformLanes.Add(lane)) return;
        PerfTrace.Mark($"waveform_done_{lane}", new { lane });
        var expected = _vm?.AudioLaneCount ?? 0;
        if (expected > 0 && _perfWaveformLanes.Count >= expected)
        {
            _perfWaveformDone = true;
            PerfTrace.Mark("waveform_done", new { lanes = expected });
        }
    }

    /// <summary>
    /// Draws the dragged lane's volume line at the effective gain and, on clips at least 44 px
    /// wide, a badge with the volume or "muted". No badge shows at exactly 100 % unmuted. The badge
    /// sits 11 px above the line, kept between 0 and 18 in the lane.
    /// </summary>
    private void DrawVolumeRubberBand(ClipSegment seg, Canvas laneCanvas, double segWidth)
    {
        var y = VolumeLineY(seg.EffectiveAudioGain);
        var line = new Rectangle
        {
            Width = segWidth,
            Height = 1.5,
            Fill = Res(seg.AudioMuted ? "Danger" : "TextPrimary"),
            Opacity = 0.85
        };
        Canvas.SetLeft(line, 0);
        Canvas.SetTop(line, y);
        Canvas.SetZIndex(line, 4);
        laneCanvas.Children.Add(line);

        // Percentage readout near the line, only when there's room to read it.
        if (segWidth < 44 || (!seg.AudioMuted && Math.Abs(seg.Volume - 1) < 0.001)) return;

        var badge = new TextBlock
        {
            Text = seg.AudioMuted ? "muted" : $"{(int)Math.Round(seg.Volume * 100)}%",
            FontSize = 12,
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            Foreground = Res(seg.AudioMuted ? "Danger" : "TextPrimary")
        };
        Canvas.SetLeft(badge, 4);
        Canvas.SetTop(badge, Math.Clamp(y - 11, 0, 18));
        Canvas.SetZIndex(badge, 4);
        laneCanvas.Children.Add(badge);
    }

    /// <summary>
    /// Builds a filled shape of the lane's peaks over the clip's trimmed source range: upper edge
    /// left to right, lower edge right to left, mirrored about the lane center at 15 px. Height
    /// scales with the lane's effective gain, up to 12 px each way at gain 1, so volume changes
    /// show in the shape.
    /// </summary>
    private Polygon? BuildWaveform(
        ClipSegment seg,
        ClipProject source,
        double segWidth,
        int laneIndex)
    {
        var peaks = _vm?.GetPeaks(seg, laneIndex);
        var durSec = source.Duration.TotalSeconds;
        if (peaks is null || peaks.Length == 0 || durSec <= 0 || segWidth < 1) return null;

        var startRatio = Math.Clamp(seg.SourceIn.TotalSeconds / durSec, 0, 1);
        var endRatio = Math.Clamp(seg.SourceOut.TotalSeconds / durSec, 0, 1);
        if (endRatio <= startRatio) return null;

        // One column per pixel, kept between 2 and 1200, so long clips do not build huge point
        // lists.
        var samplesAcross = Math.Clamp((int)segWidth, 2, 1200);
        const double centreY = AudioLaneHeight / 2;
        var maxAmp = 12 * Audio(seg, laneIndex).EffectiveAudioGain;

        // Per-column peak of the clip's trimmed source range, mapped to the display scale.
        var buckets = new double[samplesAcross + 1];
        for (var i = 0; i <= samplesAcross; i++)
        {
            // Each bucket takes the loudest peak over its slice of the ratio range mapped to peak
            // indices; hi is never below lo, so every bucket reads at least one peak.
            var a = startRatio + (endRatio - startRatio) * i / (samplesAcross + 1);
            var b = startRatio + (endRatio - startRatio) * (i + 1) / (samplesAcross + 1);
            var lo = Math.Clamp((int)(a * peaks.Length), 0, peaks.Length - 1);
            var hi = Math.Clamp((int)(b * peaks.Length), lo, peaks.Length - 1);
            var max = 0f;
            for (var j = lo; j <= hi; j++)
                if (peaks[j] > max) max = peaks[j];
            buckets[i] = WaveformDisplayMagnitude(max);
        }

        var points = new PointCollection();
        for (var i = 0; i <= samplesAcross; i++)
        {
            var x = segWidth * i / samplesAcross;
            points.Add(new Point(x, centreY - buckets[i] * maxAmp));
        }
        for (var i = samplesAcross; i >= 0; i--)
        {
            var x = segWidth * i / samplesAcross;
            points.Add(new Point(x, centreY + buckets[i] * maxAmp));
        }

        return new Polygon
        {
            Points = points,
            Fill = Res("Waveform")
        };
    }

    // Source peaks are linear amplitude; map them onto a -60..0 dB scale so quiet
    // passages stay visible.
    private static double WaveformDisplayMagnitude(float peak)
    {
        // Example: a peak of 0.1 is -20 dB and maps to (-20 + 60) / 60 ≈ 0.67; 1 maps to 1, and
        // anything at or below 0.001 (-60 dB) is silence.
        if (peak <= 0.001f) return 0;

        return Math.Clamp((20 * Math.Log10(peak) + 60) / 60, 0, 1);
    }

    /// <summary>
    /// Marks cached frame ranges of each clip as thin bars along its bottom, inset 2 px from each
    /// side. Example: a clip with source range 10–20 s drawn from x 102 to 302 is inset to 104–300
    /// (196 px); a cached 12–15 s becomes offsets 2–5 s, so a bar at 104 + 0.2 × 196 = 143.2 px,
    /// 58.8 px wide.
    /// </summary>
    private void DrawCacheStrips()
    {
        foreach (var element in TimelineCanvas.Children.OfType<FrameworkElement>()
                     .Where(e => CacheTag.Equals(e.Tag)).ToList())
            TimelineCanvas.Children.Remove(element);

        // A rolling cache only holds a window around the playhead, so availability
        // marks would be misleading; they are not drawn then.
        if (_vm?.Clip is null || _vm.FrameCachePool is null || _vm.FrameCachePool.UsesRollingCache
            || _canvasWidth <= 0 || EffectiveTrackDuration <= 0) return;

        var stripTop = ClipTop + ClipHeight - CacheStripHeight - 2;
        var brush = Res("Border");

        foreach (var segment in _vm.Segments)
        {
            double clipDuration = segment.SourceDuration.TotalSeconds;
            if (clipDuration <= 0) continue;
            var source = _vm.GetSource(segment) ?? _vm.Clip;
            if (source is null) continue;

            // Inset 2 px from each clip edge so the strip stays inside the clip.
            double clipLeft = TrackTimeToX(segment.TrackPosition) + 2;
            double clipRight = TrackTimeToX(segment.TrackEnd) - 2;
            double clipWidth = clipRight - clipLeft;
            if (clipWidth < 1) continue;

            // Each source has its own cached ranges; map them onto this clip's source range.
            var ranges = _vm.FrameCachePool.GetCachedRanges(source.FilePath, segment.SourceIn, segment.SourceOut);
            foreach (var (start, end) in ranges)
            {
                // Ranges are clamped to the clip's source window; bars are at least 1 px wide and
                // cut at the inset right edge.
                var stripStartSec = Math.Clamp((start - segment.SourceIn).TotalSeconds, 0, clipDuration);
                var stripEndSec = Math.Clamp((end - segment.SourceIn).TotalSeconds, 0, clipDuration);
                if (stripEndSec <= stripStartSec) continue;

                var stripX = clipLeft + (stripStartSec / clipDuration * clipWidth);
                var stripW = Math.Max(1, (stripEndSec - stripStartSec) / clipDuration * clipWidth);
                if (stripX + stripW > clipRight) stripW = Math.Max(0, clipRight - stripX);
                if (stripW <= 0) continue;

                var strip = new Rectangle { Width = stripW, Height = CacheStripHeight, Fill = brush, Tag = CacheTag, IsHitTestVisible = false };
                Canvas.SetLeft(strip, stripX);
                Canvas.SetTop(strip, stripTop);
                Canvas.SetZIndex(strip, 8); // above the clip's handles (z=7), below the playhead (z=37)
                TimelineCanvas.Children.Add(strip);
            }
        }
    }

    private void UpdatePlayhead()
    {
        if (_vm is null || _canvasWidth <= 0 || EffectiveTrackDuration <= 0)
        {
            return;
        }

        ApplyPlayheadPosition(_vm.CurrentPosition.TotalSeconds);
    }

    // --- Scroll ---

    // Scrolling changes which ruler labels are visible, so the ruler is redrawn.
    private void TimelineScroller_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        UpdateTimelineScrollBar();
        DrawRuler();
    }

    // Visible span of the timeline in track seconds, formatted for the transport readout.
    private static string FormatZoomSpan(double seconds)
        => seconds >= 3600 ? $"{seconds / 3600:0.#}h" : seconds >= 60 ? $"{seconds / 60:0.#}m" : $"{seconds:0.#}s";

    /// <summary>
    /// Shows how many track seconds the viewport covers, dividing by the full canvas width,
    /// headroom included. Example: a 1000 px viewport on a 3000 px canvas over a 90 s track reads
    /// 30s; 90 s reads 1.5m and 5400 s reads 1.5h. The text is assigned only when it changes.
    /// </summary>
    private void UpdateZoomSpan()
    {
        if (_vm is null || ZoomSpanReadout is null) return;
        var span = _vm.HasMedia && TimelineCanvas.Width > 0
            ? TimelineScroller.ViewportWidth / TimelineCanvas.Width * _vm.TrackDuration
            : 0;
        var value = FormatZoomSpan(span);
        if (ZoomSpanReadout.Text != value) ZoomSpanReadout.Text = value;
    }

    private void TimelineScroller_SizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateTimelineScrollBar();
        DrawRuler();
    }

    private void TimelineScroller_LayoutUpdated(object? sender, object e)
    {
        // SizeChanged alone sometimes fires before ScrollableWidth has settled, and
        // ViewChanged does not re-fire when that later resolves, so reconcile the
        // scroll bar on every layout pass.
        UpdateTimelineScrollBar();
    }

    /// <summary>
    /// Mirrors the ScrollViewer's offset, range and viewport onto the separate scroll bar, and
    /// hides it when there is less than half a pixel to scroll.
    /// </summary>
    private void UpdateTimelineScrollBar()
    {
        if (TimelineScrollBar is null) return;
        UpdateZoomSpan();
        TimelineScrollBar.Maximum = TimelineScroller.ScrollableWidth;
        TimelineScrollBar.ViewportSize = TimelineScroller.ViewportWidth;
        TimelineScrollBar.LargeChange = TimelineScroller.ViewportWidth;
        TimelineScrollBar.Value = TimelineScroller.HorizontalOffset;
        TimelineScrollBar.Visibility = TimelineScroller.ScrollableWidth > 0.5
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Drives the ScrollViewer from the bar; the ViewChanged that follows writes the value back.
    /// </summary>
    private void TimelineScrollBar_Scroll(object? sender, ScrollEventArgs e)
    {
        TimelineScroller.ChangeView(e.NewValue, null, null, disableAnimation: true);
    }

    // --- Offscreen playhead button ---
    // Arrow + timecode chip, shown only when the playhead is outside the viewport.
    // Clicking it scrolls back to the playhead. When the chip changes, the ruler is
    // redrawn so no ruler label collides with it.
    private void UpdateOffscreenPlayhead(bool redrawRuler = true)
    {
        if (OffscreenPlayheadButton is null) return;
        // Old visibility, side and text length are recorded so the ruler is redrawn only when the
        // chip's footprint may have changed.
        var hadVisibility = OffscreenPlayheadButton.Visibility;
        var hadAlignment = OffscreenPlayheadButton.HorizontalAlignment;
        var hadChipTextLength = OffscreenPlayheadTime.Text.Length;

        var playheadX = _vm is null ? 0 : TrackTimeToX(_vm.CurrentPosition.TotalSeconds);
        var viewStart = TimelineScroller.HorizontalOffset;
        var viewportWidth = TimelineScroller.ViewportWidth;
        // Shown only with media and a measured viewport, when the playhead lies left or right of
        // the visible area; the chip docks on that side with a matching glyph and the playhead
        // time.
        var isOffscreen = _vm?.HasMedia == true
            && viewportWidth > 0 && (playheadX < viewStart || playheadX > viewStart + viewportWidth);
        OffscreenPlayheadButton.Visibility = isOffscreen ? Visibility.Visible : Visibility.Collapsed;
        if (isOffscreen)
        {
            OffscreenPlayheadButton.HorizontalAlignment = playheadX < viewStart
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Right;
            OffscreenPlayheadChevron.Glyph = playheadX < viewStart ? "\uE76B" : "\uE76C";
            OffscreenPlayheadTime.Text = FormatTimecode(_vm!.CurrentPosition);
        }

        if (redrawRuler && (hadVisibility != OffscreenPlayheadButton.Visibility
            || hadAlignment != OffscreenPlayheadButton.HorizontalAlignment
            || hadChipTextLength != OffscreenPlayheadTime.Text.Length))
            DrawRuler();
    }

    /// <summary>
    /// Scrolls so the playhead sits mid-viewport, clamped to the scrollable range, so near either
    /// end of the track it lands off center.
    /// </summary>
    internal void RevealPlayhead()
    {
        if (_vm is null) return;
        var playheadX = TrackTimeToX(_vm.CurrentPosition.TotalSeconds);
        var target = playheadX - TimelineScroller.ViewportWidth / 2;
        TimelineScroller.ChangeView(
            Math.Clamp(target, 0, TimelineScroller.ScrollableWidth),
            null, null, disableAnimation: true);
    }

    private void OffscreenPlayhead_Click(object sender, RoutedEventArgs e) => RevealPlayhead();

    // --- UI sync ---

    private void UpdatePlayPauseIcon()
    {
        if (_vm is null) return;
        PlayPauseBtn.Background = Res(_vm.HasMedia ? "TransportPrimaryBg" : "PanelBg");
        PlayPauseBtn.Foreground = Res(_vm.HasMedia ? "AccentText" : "TextDisabled");
        // Icons are swapped by template key from the application resources.
        PlayPauseIcon.Template = (ControlTemplate)Application.Current.Resources[_vm.IsPlaying ? "PauseIcon" : "PlayIcon"];
    }

    private void UpdateMuteIcon()
    {
        if (_vm is null) return;
        // The mute glyph also shows at volume 0, but the red tint only when IsMuted is set.
        var templateKey = _vm.IsMuted || _vm.Volume == 0 ? "MuteIcon" : "VolumeIcon";
        MuteIconGlyph.Template = (ControlTemplate)Application.Current.Resources[templateKey];
        // A red accent flags the muted state specifically, and the disabled state dims the icon.
        MuteBtn.Foreground = Res(!_vm.HasMedia ? "TextDisabled" : _vm.IsMuted ? "Danger" : "TextSecondary");
    }

    private void UpdateTimecodeLabels()
    {
        if (_vm is null) return;
        // The ViewModel composes Timecode as "<current> / <total>"; split it into the two runs.
        var timecode = _vm.Timecode.Split(" / ", StringSplitOptions.None);
        // Two runs let the current and total times take different colors.
        CurrentTimeRun.Text = timecode[0];
        TotalTimeRun.Text = " / " + timecode[1];
        PositionTimecode.Foreground = Res(_vm.HasMedia ? "TextPrimary" : "TextDisabled");
        TotalTimeRun.Foreground = Res(_vm.HasMedia ? "TextSecondary" : "TextDisabled");
        VolumePercentReadout.Foreground = Res(_vm.HasMedia ? "TextSecondary" : "TextDisabled");
        VolumePercentReadout.Text = _vm.VolumePercent;
    }

    /// <summary>
    /// Hours come from TotalHours, so they keep counting past a day; minutes, seconds and
    /// milliseconds are the remainders.
    /// </summary>
    private static string FormatTimecode(TimeSpan t) => $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}.{t.Milliseconds:D3}";

    /// <summary>
    /// Clicking the active tool's ToggleButton would uncheck it; with media, UpdateToolButtons sets
    /// IsChecked back from the view model right away.
    /// </summary>
    private void SelectionTool_Click(object sender, RoutedEventArgs e)
    {
        if (_vm?.HasMedia == true)
        {
            _vm.ActiveTool = TimelineTool.Selection;
            UpdateToolButtons();
        }
    }

    private void RazorTool_Click(object sender, RoutedEventArgs e)
    {
        if (_vm?.HasMedia == true)
        {
            _vm.ActiveTool = TimelineTool.Razor;
            UpdateToolButtons();
        }
    }

    /// <summary>
    /// The button's checked state follows through the IsSnapEnabled change notification.
    /// </summary>
    private void SnapToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_vm?.HasMedia == true)
            _vm.IsSnapEnabled = !_vm.IsSnapEnabled;
    }

    /// <summary>
    /// Checked state and icon color follow the view model, and both tools show unchecked and dimmed
    /// without media. A tool change also clears the razor preview and the trim cursor left by the
    /// other tool.
    /// </summary>
    private void UpdateToolButtons()
    {
        if (_vm is null) return;
        SelectionToolBtn.IsChecked = _vm.HasMedia && _vm.IsSelectionTool;
        RazorToolBtn.IsChecked = _vm.HasMedia && _vm.IsRazorTool;
        SelectionToolIcon.Foreground = Res(!_vm.HasMedia ? "TextDisabled" : _vm.IsSelectionTool ? "AccentText" : "TextSecondary");
        RazorToolIcon.Foreground = Res(!_vm.HasMedia ? "TextDisabled" : _vm.IsRazorTool ? "AccentText" : "TextSecondary");

        HideRazorLine();
        HideTrimCursor();
    }

    private void UpdateSnapButton()
    {
        if (_vm is null) return;
        SnapToggleBtn.IsChecked = _vm.HasMedia && _vm.IsSnapEnabled;
        SnapToolIcon.Foreground = Res(!_vm.HasMedia ? "TextDisabled" : _vm.IsSnapEnabled ? "AccentText" : "TextSecondary");
    }

    // Razor preview line at the position the next click will cut.
    private void ShowRazorLine(double canvasX)
    {
        // One line is created on first use and reused; it is untagged, so DrawSegments keeps it,
        // and it spans from the clip top to the bottom of the last lane.
        _razorLine ??= new Line
        {
            StrokeThickness = 1.5,
            IsHitTestVisible = false,
            Opacity = 0.9,
            Stroke = Res("Accent")
        };

        _razorLine.X1 = _razorLine.X2 = canvasX;
        _razorLine.Y1 = ClipTop;
        _razorLine.Y2 = CanvasHeight;

        if (!TimelineCanvas.Children.Contains(_razorLine))
        {
            Canvas.SetZIndex(_razorLine, 25);
            TimelineCanvas.Children.Add(_razorLine);
        }
    }

    private void HideRazorLine()
    {
        if (_razorLine is not null && TimelineCanvas.Children.Contains(_razorLine))
            TimelineCanvas.Children.Remove(_razorLine);
    }

    // --- Timeline interactions ---

    private void Canvas_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (_vm is null)
            return;

        var position = e.GetPosition(TimelineCanvas);
        // Asks the host for media only on empty ground: always when no clip is loaded, otherwise
        // only below the ruler, off every clip and away from every trim zone. Being X-only, the
        // clip test also rejects the lane area beneath a clip.
        if (_vm.Clip is not null && (position.Y < ClipTop || HitTestSegment(position.X) is not null
            || HitTestTrimHandle(position.X).segment is not null)) return;

        e.Handled = true;
        AddMediaRequested?.Invoke();
    }

    private void Canvas_DragOver(object sender, DragEventArgs e)
    {
        // Only file-system items are offered as a copy; everything else is refused. Extensions are
        // checked at the drop, not here.
        if (e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Add to timeline";
        }
        else
        {
            e.AcceptedOperation = DataPackageOperation.None;
        }

        e.Handled = true;
    }

    private async void Canvas_Drop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            return;

        e.Handled = true;
        // The deferral keeps the drop open across the await and is completed in finally, even when
        // reading the items throws.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            // Keeps files whose extension is in VideoExtensions, ignoring case; folders and other
            // items drop out, and an empty result raises no event.
            var paths = items.OfType<StorageFile>()
                .Select(file => file.Path)
                .Where(path => VideoExtensions.Contains(System.IO.Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (paths.Count > 0)
                MediaFilesDropped?.Invoke(paths);
        }
        finally
        {
            deferral.Complete();
        }
    }

    private static readonly string[] VideoExtensions = [".mp4", ".mkv", ".mov", ".avi", ".webm", ".m4v", ".wmv"];

    /// <summary>
    /// Raised for a double-tap on empty timeline ground; the host decides how media is picked.
    /// </summary>
    public event Action? AddMediaRequested;
    /// <summary>
    /// Raised with the paths of dropped video files, in the order the drop supplied them.
    /// </summary>
    public event Action<IReadOnlyList<string>>? MediaFilesDropped;

    /// <summary>
    /// Seconds of headroom past the track end, set by CapturePastEnd and grown by wheel scrolling
    /// past the end.
    /// </summary>
    private double _extraTimelineSeconds;
    private const double AudioHeaderWidth = 100;
    private const double RulerLabelGap = 12;

    /// <summary>
    /// Routes a left press by where it lands and the tool: the ruler starts a playhead drag; with
    /// the selection tool an audio lane offers a volume-line drag, then a detached-audio move; the
    /// razor splits; otherwise a trim handle, then a clip body, starts a drag, and empty ground
    /// clears the selection. A failed capture goes straight through the release handler.
    /// </summary>
    private void Canvas_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_vm?.Clip is null)
            return;

        var point = e.GetCurrentPoint(TimelineCanvas);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        // Leftovers of an earlier press are cleared so an aborted drag cannot leak its undo
        // snapshot or reorder target into this one.
        _pendingUndoState = null;
        _pendingReorderIndex = null;
        HideReorderPreview();

        // Clamp once: a click can report an X outside the scrollable track.
        var x = Math.Clamp(point.Position.X, 0, _canvasWidth);
        var y = point.Position.Y;

        if (y < ClipTop)
        {
            _draggingPlayhead = true;
            if (!TimelineCanvas.CapturePointer(e.Pointer))
            {
                Canvas_PointerReleased(sender, e);
                return;
            }

            // Playback stops before the seek so the playhead follows the pointer instead of the
            // player.
            _vm.StopPlayback();
            SeekToTrackPosition(x);
            e.Handled = true;
            return;
        }

        if (_vm.IsSelectionTool && y >= AudioTop)
        {
            // Choose the lane before any drag behaviour, because a volume or audio
            // move operates on the selected audio track.
            _vm.SelectedAudioTrack = LaneIndexAt(y);

            var volumeSegment = HitTestVolumeLine(x, y);
            if (volumeSegment is not null)
            {
                _pendingUndoState = _vm.CaptureUndoState();
                // Grabbing a detached audio's line picks the audio; on attached audio the clip is
                // selected as a whole.
                _selectedDetachedAudio = volumeSegment.AudioDetached ? volumeSegment : null;
                _vm.SelectedSegment = volumeSegment;
                _draggingVolume = true;
                _dragSegment = volumeSegment;
                _volumeDragLane = LaneIndexAt(y);
                // Audio() uses the lane just stored in SelectedAudioTrack, so this is the grabbed
                // lane's volume; the release compares against it to decide whether an undo step is
                // needed.
                _volumeDragStartValue = Audio(volumeSegment).Volume;
                HideTrimCursor();

                if (!TimelineCanvas.CapturePointer(e.Pointer))
                {
                    Canvas_PointerReleased(sender, e);
                    return;
                }

                DrawSegments();
                ShowVolumeReadout(x, y, volumeSegment);
                e.Handled = true;
                return;
            }

            var audioLane = LaneIndexAt(y);
            var audioHit = audioLane >= 0 ? HitTestAudioSegment(x, audioLane) : null;
            // Only detached audio moves on its own; a press on attached audio falls through to the
            // video checks below, which test X only, so it grabs the clip.
            if (audioHit is not null && audioHit.AudioDetached)
            {
                _pendingUndoState = _vm.CaptureUndoState();
                _selectedDetachedAudio = audioHit;
                _vm.SelectedSegment = audioHit;
                _draggingAudio = true;
                _dragSegment = audioHit;
                _dragStartMouseX = x;
                _audioDragStartOffset = Audio(audioHit).AudioOffset;
                // Freezing the duration keeps pixels and seconds fixed while the move may lengthen
                // the track.
                _frozenTrackDuration = _vm.TrackDuration;
                HideTrimCursor();

                if (!TimelineCanvas.CapturePointer(e.Pointer))
                {
                    Canvas_PointerReleased(sender, e);
                    return;
                }

                DrawSegments();
                e.Handled = true;
                return;
            }
        }

        if (_vm.IsRazorTool)
        {
            var segment = HitTestSegment(x);
            if (segment is not null)
            {
                var trackTime = GetRazorTrackTime(x, segment);
                // Example: a clip at track 10 s whose source starts at 4 s, cut at 12.5 s, splits
                // at source time 6.5 s.
                var sourceRelative = trackTime - segment.TrackPosition;
                var sourceTime = segment.SourceIn + TimeSpan.FromSeconds(sourceRelative);
                _vm.SplitSegmentAt(segment, sourceTime, true);
                HideRazorLine();
            }

            // A razor press never starts a drag and is handled even when it misses every clip.
            e.Handled = true;
            return;
        }

        var (trimSegment, trimLeft) = HitTestTrimHandle(x);
        if (trimSegment is not null)
        {
            _pendingUndoState = _vm.CaptureUndoState();
            _vm.StopPlayback();
            // -1 clears the audio lane pick, so the clip is selected as a whole.
            _vm.SelectedAudioTrack = -1;
            _selectedDetachedAudio = null;
            _vm.SelectedSegment = trimSegment;
            DrawSegments();

            _dragSegment = trimSegment;
            _dragStartMouseX = x;
            _frozenTrackDuration = _vm.TrackDuration;

            // Limits from neighboring clips, fixed for the whole drag.
            var (minStart, maxEnd) = _vm.GetNonOverlappingTrimRange(trimSegment);
            _trimMinTrackPosition = minStart;
            _trimMaxTrackEnd = maxEnd;

            if (trimLeft)
            {
                _draggingTrimLeft = true;
                // A left trim keeps SourceIn and TrackPosition, a right trim only SourceOut; moves
                // measure from these and the release compares against them.
                _dragStartSourceIn = trimSegment.SourceIn;
                _dragStartTrackPosition = trimSegment.TrackPosition;
            }
            else
            {
                _draggingTrimRight = true;
                _dragStartSourceOut = trimSegment.SourceOut;
            }

            if (!TimelineCanvas.CapturePointer(e.Pointer))
            {
                Canvas_PointerReleased(sender, e);
                return;
            }

            ShowTrimCursor(x, y, trimLeft ? TrimCursorSide.Left : TrimCursorSide.Right);

            e.Handled = true;
            return;
        }

        var hit = HitTestSegment(x);
        if (hit is not null)
        {
            _pendingUndoState = _vm.CaptureUndoState();
            // A clip is grabbed in the video lane: drop any audio selection the
            // previous click left behind.
            _vm.SelectedAudioTrack = -1;
            _selectedDetachedAudio = null;
            _vm.SelectedSegment = hit;
            DrawSegments();
            
            _draggingSegment = true;
            _dragSegment = hit;
            _dragStartMouseX = x;
            _moveStartTrackPosition = hit.TrackPosition;

            // Limits come from the neighbors at the press. In the rank below, clips at equal track
            // positions are ordered by collection index, so each clip has a stable place.
            var (minPos, maxEnd) = _vm.GetNonOverlappingMoveRange(hit);
            _dragMinTrackPosition = minPos;
            _dragMaxTrackPosition = maxEnd;

            // Position of the grabbed clip in track order when the drag starts.
            _dragStartOrderIndex = _vm.Segments
                .OrderBy(s => s.TrackPosition)
                .ThenBy(s => _vm.Segments.IndexOf(s))
                .ToList()
                .IndexOf(hit);

            _frozenTrackDuration = _vm.TrackDuration;
            if (!TimelineCanvas.CapturePointer(e.Pointer))
            {
                Canvas_PointerReleased(sender, e);
                return;
            }
        }
        else
        {
            // Click in the media gap: nothing selected.
            _vm.SelectedAudioTrack = -1;
            _selectedDetachedAudio = null;
            _vm.SelectedSegment = null;
        }

        e.Handled = true;
    }

    /// <summary>
    /// During a drag it updates that drag and returns; otherwise it updates hover feedback: the
    /// razor preview, then the volume readout, trim cursor and thumbnail tooltip in that order of
    /// precedence. A captured pointer keeps sending moves outside the canvas.
    /// </summary>
    private void Canvas_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_vm?.Clip is null) return;

        var point = e.GetCurrentPoint(TimelineCanvas);
        // Clamp once so no branch below can go off the scrollable track while the
        // pointer is captured outside the canvas.
        var x = Math.Clamp(point.Position.X, 0, _canvasWidth);
        var y = point.Position.Y;

        if (_draggingPlayhead)
        {
            HideTrimCursor();
            _vm.StopPlayback();
            SeekToTrackPosition(x);
            HoverTooltip.Visibility = Visibility.Collapsed;
            HideRazorLine();
            return;
        }

        if (_draggingVolume && _dragSegment is not null)
        {
            // Volume follows the pointer's height within the dragged lane; any volume above 0 also
            // clears that lane's mute.
            var laneY = y - AudioLaneTop(_volumeDragLane);
            Audio(_dragSegment).Volume = VolumeFromLaneY(laneY);
            if (Audio(_dragSegment).Volume > 0)
                Audio(_dragSegment).AudioMuted = false;
            // The view model hears of the change at once, while the canvas redraw is throttled.
            _vm.NotifySegmentAudioChanged();

            QueueInteractiveDraw();
            ShowVolumeReadout(x, y, _dragSegment);
            HideRazorLine();
            return;
        }

        if (_draggingAudio && _dragSegment is not null)
        {
            HideTrimCursor();
            // Move only this segment's audio along the timeline; the picture stays put.
            var deltaX = EffectiveTrackDuration > 0
                ? (x - _dragStartMouseX) / _canvasWidth * EffectiveTrackDuration
                : 0;
            // New audio start is clip start plus starting offset plus pointer travel in seconds,
            // snapped by its start or end, then stored as an offset no lower than MinAudioOffset.
            // Example at 20 px per second: a clip at 10 s with offset 1 s dragged 40 px right
            // gives a raw start of 13 s and offset 3 s.
            var segmentDuration = _dragSegment.SourceDuration.TotalSeconds;
            var rawStart = _dragSegment.TrackPosition + _audioDragStartOffset + deltaX;
            var snapped = ApplySnap(rawStart, segmentDuration, exclude: null);
            Audio(_dragSegment).AudioOffset = Math.Max(
                TimelineViewModel.MinAudioOffset(_dragSegment),
                snapped - _dragSegment.TrackPosition);

            _vm.NotifySegmentAudioChanged();
            QueueInteractiveDraw();
            HoverTooltip.Visibility = Visibility.Collapsed;
            HideRazorLine();
            return;
        }

        if (_draggingSegment && _dragSegment is not null)
        {
            HideTrimCursor();
            var deltaX = x - _dragStartMouseX;
            var deltaTrack = EffectiveTrackDuration > 0
                ? deltaX / _canvasWidth * EffectiveTrackDuration
                : 0;
            // The clip cannot move before track time 0.
            var newTrack = Math.Max(0, _moveStartTrackPosition + deltaTrack);

            var currentTrackTime = XToTrackTime(x);
            // The reorder target comes from the pointer's track time, not the clip's new start, so
            // the pointer decides the insertion point.
            var (newOrderIndex, markerPos, segPos) = _vm.GetReorderTarget(_dragSegment, currentTrackTime);
            
            if (newOrderIndex >= 0 && newOrderIndex != _dragStartOrderIndex)
            {
                _pendingReorderIndex = newOrderIndex;
                // While a reorder is proposed the clip follows the pointer within its move limits
                // without snapping; the release puts it back and reorders instead.
                _dragSegment.TrackPosition = Math.Clamp(newTrack, _dragMinTrackPosition, _dragMaxTrackPosition);
                ShowReorderPreview(markerPos, segPos, _dragSegment);
                QueueInteractiveDraw();
                HoverTooltip.Visibility = Visibility.Collapsed;
                HideRazorLine();
                return;
            }

            _pendingReorderIndex = null;
            HideReorderPreview();

            // A plain move is snapped first and clamped after, so neighbor limits win over a snap
            // target.
            newTrack = ApplySnap(newTrack, _dragSegment.SourceDuration.TotalSeconds, _dragSegment);
            newTrack = Math.Clamp(newTrack, _dragMinTrackPosition, _dragMaxTrackPosition);
            _dragSegment.TrackPosition = newTrack;
            QueueInteractiveDraw();
            HoverTooltip.Visibility = Visibility.Collapsed;
            HideRazorLine();
            return;
        }

        if (_draggingTrimLeft && _dragSegment is not null)
        {
            ShowTrimCursor(x, y, TrimCursorSide.Left);
            var deltaX = x - _dragStartMouseX;
            var deltaSec = EffectiveTrackDuration > 0
                ? deltaX / _canvasWidth * EffectiveTrackDuration
                : 0;
            // The new start is worked out in track time from the press position, then snapped and
            // clamped, and SourceIn is derived from the final movement so the picture under the
            // clip's right edge stays put.
            var intendedTrackPos = _dragStartTrackPosition + deltaSec;
            
            // Snap to other clips' edges
            intendedTrackPos = ApplyTrimEdgeSnap(_dragSegment, intendedTrackPos);

            // Limits
            var minLeftTrackPos = _dragStartTrackPosition - _dragStartSourceIn.TotalSeconds;
            var minDuration = TimeSpan.FromMilliseconds(100);
            var sourceOutAtMinDur = _dragSegment.SourceOut - minDuration;
            var maxLeftTrackPos = _dragStartTrackPosition + (sourceOutAtMinDur - _dragStartSourceIn).TotalSeconds;

            // The start may not move before the source's first frame, before the neighbor limit,
            // or within 0.1 s of SourceOut. Example: a clip at 10 s with source 2–8 s and a
            // neighbor ending at 9 s may start between 9 and 15.9 s; dragging to 5 s stops at 9 s,
            // making SourceIn 1 s.
            var minDesiredBoundary = Math.Max(_trimMinTrackPosition, minLeftTrackPos);
            // Keeps the upper limit at or above the lower one, so Math.Clamp never gets an
            // inverted range.
            var limitRight = Math.Max(minDesiredBoundary, maxLeftTrackPos);

            intendedTrackPos = Math.Clamp(intendedTrackPos, minDesiredBoundary, limitRight);

            var newTrackDelta = intendedTrackPos - _dragStartTrackPosition;
            var newStart = _dragStartSourceIn + TimeSpan.FromSeconds(newTrackDelta);

            _dragSegment.SourceIn = newStart;
            _dragSegment.TrackPosition = intendedTrackPos;

            ShowTrimReadout(_dragSegment, left: true);

            QueueInteractiveDraw();
            HoverTooltip.Visibility = Visibility.Collapsed;
            HideRazorLine();
            return;
        }

        if (_draggingTrimRight && _dragSegment is not null)
        {
            ShowTrimCursor(x, y, TrimCursorSide.Right);
            var deltaX = x - _dragStartMouseX;
            var deltaSec = EffectiveTrackDuration > 0
                ? deltaX / _canvasWidth * EffectiveTrackDuration
                : 0;
            var newEnd = _dragStartSourceOut + TimeSpan.FromSeconds(deltaSec);

            // The end is turned into track time relative to the current clip start, snapped and
            // clamped, then turned back into SourceOut.
            var intendedTrackEnd = _dragSegment.TrackPosition + (newEnd - _dragSegment.SourceIn).TotalSeconds;
            
            // Snap to other clips' edges
            intendedTrackEnd = ApplyTrimEdgeSnap(_dragSegment, intendedTrackEnd);

            // Limits: at least 0.1 s long, no further than the source's end or the next clip.
            var source = _vm.GetSource(_dragSegment);
            var minRightTrackEnd = _dragSegment.TrackPosition + 0.1; 
            var maxRightTrackEnd = source is null ? double.PositiveInfinity : _dragSegment.TrackPosition + (source.Duration - _dragSegment.SourceIn).TotalSeconds;
            // The upper bound is the nearer of the neighbor limit and the source's end, but never
            // below the 0.1 s minimum.
            var limitRightBoundary = Math.Max(minRightTrackEnd, Math.Min(_trimMaxTrackEnd, maxRightTrackEnd));

            intendedTrackEnd = Math.Clamp(intendedTrackEnd, minRightTrackEnd, limitRightBoundary);

            newEnd = _dragSegment.SourceIn + TimeSpan.FromSeconds(intendedTrackEnd - _dragSegment.TrackPosition);

            _dragSegment.SourceOut = newEnd;

            ShowTrimReadout(_dragSegment, left: false);

            QueueInteractiveDraw();
            HoverTooltip.Visibility = Visibility.Collapsed;
            HideRazorLine();
            return;
        }

        // Razor hover preview: the line follows the pointer and sits where the click will cut.
        if (_vm.IsRazorTool)
        {
            if (y >= ClipTop)
            {
                var segment = HitTestSegment(x);
                if (segment is not null)
                    ShowRazorLine(TrackTimeToX(GetRazorTrackTime(x, segment)));
                else
                    HideRazorLine();
            }
            else
            {
                HideRazorLine();
            }
        }
        else
        {
            HideRazorLine();
        }

        // Hover feedback: volume line first, then trim handles, then the thumbnail tooltip.
        var volumeHoverSegment = _vm.IsSelectionTool ? HitTestVolumeLine(x, y) : null;
        if (volumeHoverSegment is not null)
        {
            HideTrimCursor();
            HoverTooltip.Visibility = Visibility.Collapsed;
            ShowVolumeReadout(x, y, volumeHoverSegment);
            return;
        }

        HideVolumeReadout();

        if (UpdateTrimCursor(x, y))
        {
            HoverTooltip.Visibility = Visibility.Collapsed;
            return;
        }

        if (y < ClipTop)
        {
            HoverTooltip.Visibility = Visibility.Collapsed;
            return;
        }

        var seg = HitTestSegment(x);
        if (seg is null)
        {
            HoverTooltip.Visibility = Visibility.Collapsed;
            return;
        }

        // Pointer track time minus the clip start is the offset into the clip, added to SourceIn
        // to find the source time shown.
        var trackTime = XToTrackTime(x) - seg.TrackPosition;
        var sourceTime = seg.SourceIn + TimeSpan.FromSeconds(trackTime);
        UpdateHoverTooltip(x, sourceTime, seg);
    }

    /// <summary>
    /// Ends any drag: applies a pending reorder, checks whether anything changed, clears all drag
    /// state, then pushes the press-time undo snapshot and redraws. Also reached through
    /// PointerCanceled, PointerCaptureLost and failed captures, and returns at once when no drag is
    /// active.
    /// </summary>
    private void Canvas_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_draggingPlayhead && !_draggingSegment && !_draggingTrimLeft && !_draggingTrimRight
            && !_draggingVolume && !_draggingAudio)
            return;

        // A drag's last QueueInteractiveDraw() may still be pending; without this stop the
        // stale draw would land after the committed one below.
        _drawDebounce.Stop();

        var point = e.GetCurrentPoint(TimelineCanvas);
        var finalSegment = _dragSegment;  // capture before the drag state is cleared
        var pendingReorder = _pendingReorderIndex;
        _pendingReorderIndex = null;
        HideReorderPreview();

        var reordered = false;
        if (_vm is not null && finalSegment is not null && _draggingSegment && pendingReorder.HasValue)
        {
            // The clip goes back to its start position before ReorderSegment, so the reorder works
            // from the original arrangement, not the preview position.
            finalSegment.TrackPosition = _moveStartTrackPosition;
            reordered = _vm.ReorderSegment(finalSegment, pendingReorder.Value);
        }

        // The 1e-6 tolerance treats a drag that moved a value only by rounding as no change, so a
        // plain click on a clip pushes no undo step.
        var pointerChanged = finalSegment is not null && (reordered
            || _draggingVolume && Math.Abs(Audio(finalSegment).Volume - _volumeDragStartValue) > 1e-6
            || _draggingAudio && Math.Abs(Audio(finalSegment).AudioOffset - _audioDragStartOffset) > 1e-6
            || _draggingSegment && Math.Abs(finalSegment.TrackPosition - _moveStartTrackPosition) > 1e-6
            || _draggingTrimLeft && (finalSegment.SourceIn != _dragStartSourceIn
                || Math.Abs(finalSegment.TrackPosition - _dragStartTrackPosition) > 1e-6)
            || _draggingTrimRight && finalSegment.SourceOut != _dragStartSourceOut);
        var wasDragging = _draggingSegment || _draggingTrimLeft || _draggingTrimRight || _draggingVolume || _draggingAudio;
        var wasRubberBand = _draggingVolume || _draggingAudio;

        _draggingPlayhead = false;
        _draggingSegment = false;
        _draggingTrimLeft = false;
        _draggingTrimRight = false;
        _draggingVolume = false;
        _draggingAudio = false;
        _dragSegment = null;
        HideVolumeReadout();
        HideTrimReadout();
        // Releasing the frozen duration lets the redraw below use the real track duration again.
        _frozenTrackDuration = null;
        // The flags are already cleared, so a PointerCaptureLost raised by this release finds no
        // drag and returns early.
        TimelineCanvas.ReleasePointerCapture(e.Pointer);

        // The undo state was captured at the pointer-down; pushing it now makes the drag undoable.
        if (wasDragging && _vm is not null)
        {
            if (pointerChanged && _pendingUndoState is not null)
            {
                _vm.PushUndoState(_pendingUndoState, true);
                // A drag is one undo step — notify the segment change once, on commit.
                // Volume/audio-offset drags have already notified their changes.
                if (!wasRubberBand)
                {
                    _vm.NotifySegmentsChanged();
                    _vm.RefreshFrameAtPlayhead();
                }
            }
            // Redrawn after every drag, changed or not, since drags draw only through the
            // throttled timer stopped above.
            DrawRuler();
            DrawSegments();
        }

        _pendingUndoState = null;

        // Refreshes the hover cursor for where the pointer now is, since the drag may end over a
        // handle.
        UpdateTrimCursor(
            Math.Clamp(point.Position.X, 0, _canvasWidth),
            point.Position.Y);
    }

    private void Canvas_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        HoverTooltip.Visibility = Visibility.Collapsed;
        HideRazorLine();
        HideTrimCursor();
        // A captured volume drag keeps delivering readings after the pointer leaves;
        // its readout is hidden on release instead.
        if (!_draggingVolume)
            HideVolumeReadout();
    }

    /// <summary>
    /// Shows the volume or "muted" 10 px right of and 20 px above the pointer, kept inside the
    /// track width.
    /// </summary>
    private void ShowVolumeReadout(double canvasX, double canvasY, ClipSegment segment)
    {
        VolumeReadoutText.Text = Audio(segment).AudioMuted
            ? "muted"
            : $"{(int)Math.Round(Audio(segment).Volume * 100)}%";
        VolumeReadout.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = Math.Max(30, VolumeReadout.DesiredSize.Width);
        Canvas.SetLeft(VolumeReadout, Math.Clamp(canvasX + 10, 0, Math.Max(0, _canvasWidth - width)));
        Canvas.SetTop(VolumeReadout, Math.Max(0, canvasY - 20));
        VolumeReadout.Visibility = Visibility.Visible;
    }

    private void HideVolumeReadout() => VolumeReadout.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Shows the source in or out time beside the trimmed edge: right of a left edge, left of a
    /// right edge, at a fixed top of 50 and kept inside the track width.
    /// </summary>
    private void ShowTrimReadout(ClipSegment segment, bool left)
    {
        TrimReadoutText.Inlines.Clear();
        TrimReadoutText.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = left ? "Source in " : "Source out ",
            Foreground = Res("TextSecondary")
        });
        TrimReadoutText.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
        {
            Text = FormatTimecode(left ? segment.SourceIn : segment.SourceOut),
            FontFamily = new FontFamily("Cascadia Mono, Consolas")
        });
        TrimReadout.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var width = TrimReadout.DesiredSize.Width;

        var trackTime = left ? segment.TrackPosition : segment.TrackEnd;
        var edgeX = TrackTimeToX(trackTime);
        var leftX = left ? edgeX + 10 : edgeX - 10 - width;
        Canvas.SetLeft(TrimReadout, Math.Clamp(leftX, 0, Math.Max(0, _canvasWidth - width)));
        Canvas.SetTop(TrimReadout, 50);
        TrimReadout.Visibility = Visibility.Visible;
    }

    private void HideTrimReadout() => TrimReadout.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Lets code outside the pointer handlers show or clear the trim state of a clip; null clears
    /// it. The redraw runs first so the clip's duration label hides before the readout appears.
    /// </summary>
    internal void CaptureTrimReadout(ClipSegment? segment, bool left)
    {
        _captureTrimSegment = segment;
        DrawSegments();
        if (segment is not null)
            ShowTrimReadout(segment, left);
        else
            HideTrimReadout();
    }

    /// <summary>
    /// The ghost is a translucent box the length of the clip at the slot it would take; the 3 px
    /// insertion line sits on the marker, centered by 1.5 px, from the clip top to the bottom of
    /// the last lane.
    /// </summary>
    private void ShowReorderPreview(double markerPosition, double segmentPosition, ClipSegment segment)
    {
        var ghostLeft = TrackTimeToX(segmentPosition);
        var ghostRight = TrackTimeToX(segmentPosition + segment.SourceDuration.TotalSeconds);
        ReorderGhost.Width = Math.Max(1, ghostRight - ghostLeft);
        Canvas.SetLeft(ReorderGhost, ghostLeft);
        ReorderGhost.Visibility = Visibility.Visible;

        ReorderInsertionLine.Height = Math.Max(1, CanvasHeight - ClipTop);
        var lineLeft = Math.Clamp(TrackTimeToX(markerPosition) - 1.5, 0, Math.Max(0, _canvasWidth - ReorderInsertionLine.Width));
        Canvas.SetLeft(ReorderInsertionLine, lineLeft);
        ReorderInsertionLine.Visibility = Visibility.Visible;
    }

    private void HideReorderPreview()
    {
        ReorderGhost.Visibility = Visibility.Collapsed;
        ReorderInsertionLine.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shared by ruler clicks and playhead drags: pixel to track time, Shift snapping, then the
    /// view model's position, which comes back through PropertyChanged to move the playhead.
    /// </summary>
    private void SeekToTrackPosition(double x)
    {
        if (_vm is null || _canvasWidth <= 0)
            return;

        var rawTrackTime = XToTrackTime(x);
        var trackTime = GetPlayheadSnapTrackTime(rawTrackTime);
        _vm.CurrentPosition = TimeSpan.FromSeconds(trackTime);
    }

    // --- Context menu ---
    // Right-click on a clip opens a MenuFlyout at the pointer position with
    // Cut at playhead (when the playhead lies strictly inside the clip), the
    // audio commands and Delete clip (disabled when only one segment remains).

    private void Canvas_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (_vm?.Clip is null)
            return;

        var position = e.GetPosition(TimelineCanvas);
        var y = position.Y;
        if (y < ClipTop)
            return;
        // In an audio lane the menu acts on that lane's clip and audio.
        var lane = y >= AudioTop ? LaneIndexAt(y) : -1;
        var segment = lane >= 0
            ? HitTestAudioSegment(position.X, lane)
            : HitTestSegment(position.X);
        if (segment is null)
            return;

        // Select the menu target right away so the menu commands act on it.
        e.Handled = true;
        // In a lane the lane is picked and the audio marked as picked, attached audio included; in
        // the video row the audio pick is cleared.
        _vm.SelectedAudioTrack = lane >= 0 ? lane : -1;
        _selectedDetachedAudio = lane >= 0 ? segment : null;
        _vm.SelectedSegment = segment;
        DrawSegments();
        // Clear transient hover states.
        HideTrimCursor();
        HideVolumeReadout();
        HoverTooltip.Visibility = Visibility.Collapsed;

        var menu = BuildSegmentMenu(segment);
        menu.ShowAt(TimelineCanvas, new FlyoutShowOptions { Position = position });
    }

    /// <summary>
    /// Built afresh on each right-click from the clip's state at that moment, so labels such as
    /// Separate audio or Link audio to video match it. It is reached only from the right-tap
    /// handler, after its view-model check.
    /// </summary>
    private MenuFlyout BuildSegmentMenu(ClipSegment segment)
    {
        var menu = new MenuFlyout();

        var cutItem = new MenuFlyoutItem
        {
            Text = "Cut at playhead",
        };
        // Disabled when the playhead is outside this clip.
        var playheadSeconds = _vm.CurrentPosition.TotalSeconds;
        // The playhead time is read when the menu is built and the cut uses it even if the
        // playhead moves before the click; strict comparisons keep the cut off the clip's own
        // edges.
        cutItem.IsEnabled = playheadSeconds > segment.TrackPosition
                            && playheadSeconds < segment.TrackEnd;
        cutItem.Click += (_, _) =>
            _vm.SplitSegmentAt(segment, segment.SourceIn + TimeSpan.FromSeconds(playheadSeconds - segment.TrackPosition), true);
        menu.Items.Add(cutItem);
        menu.Items.Add(new MenuFlyoutSeparator());

        var audio = Audio(segment);
        // Audio() inside the menu handlers reads the selected lane at click time, which the
        // right-tap handler has just set.
        if (audio.AudioRemoved)
        {
            var restore = new MenuFlyoutItem { Text = "Restore audio" };
            restore.Click += (_, _) => _vm.EditSegmentAudio(segment, s => Audio(s).AudioRemoved = false);
            menu.Items.Add(restore);
        }
        else
        {
            var volumeItem = new MenuFlyoutItem { Text = "Volume…" };
            volumeItem.Click += (_, _) => ShowVolumeSliderFlyout(segment);
            menu.Items.Add(volumeItem);

            var muteItem = new ToggleMenuFlyoutItem { Text = "Mute audio", IsChecked = Audio(segment).AudioMuted };
            muteItem.Click += (_, _) => _vm.EditSegmentAudio(segment, s => Audio(s).AudioMuted = !Audio(s).AudioMuted);
            menu.Items.Add(muteItem);

            var separateItem = new MenuFlyoutItem { Text = segment.AudioDetached ? "Link audio to video" : "Separate audio" };
            // Linking and separating both go through EditSegmentAudio, like the other audio
            // commands.
            separateItem.Click += (_, _) => _vm.EditSegmentAudio(segment, s =>
            {
                s.AudioDetached = !s.AudioDetached;
                if (!s.AudioDetached)
                {
                    // Linking puts the audio back in sync with the video and drops
                    // the per-track overrides.
                    s.AudioOffset = 0;
                    s.AudioTracks.Clear();
                }
            });
            menu.Items.Add(separateItem);

            if (segment.AudioDetached)
            {
                var deleteAudioItem = new MenuFlyoutItem { Text = "Delete audio" };
                deleteAudioItem.Click += (_, _) => _vm.EditSegmentAudio(segment, s => Audio(s).AudioRemoved = true);
                menu.Items.Add(deleteAudioItem);
            }
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        // Disabled with a single segment, so this menu never removes the last clip.
        var deleteItem = new MenuFlyoutItem { Text = "Delete clip", KeyboardAcceleratorTextOverride = "Delete", IsEnabled = _vm.Segments.Count > 1 };
        deleteItem.Click += (_, _) => DeleteClip(segment);
        menu.Items.Add(deleteItem);

        return menu;
    }

    /// <summary>
    /// The menu's Delete clip, which the window's Delete key runs on the selected clip too; like
    /// the disabled menu item, it leaves the last clip alone.
    /// </summary>
    internal void DeleteClip(ClipSegment segment)
    {
        if (_vm is null || _vm.Segments.Count <= 1)
            return;
        // With detached audio and a lane picked, only that lane's audio is removed and the
        // picture stays.
        if (segment.AudioDetached && _vm.SelectedAudioTrack >= 0)
            _vm.EditSegmentAudio(segment, s => Audio(s).AudioRemoved = true);
        else
            _vm.DeleteSegment(segment);
    }

    /// <summary>
    /// Opens a 0–100 slider for the selected lane's volume. One undo snapshot is saved as the
    /// flyout opens, before any change; each slider step writes the volume to the segment and
    /// notifies the view model, and a volume above 0 clears the mute. It opens at the audio's start
    /// X on the selected lane.
    /// </summary>
    private void ShowVolumeSliderFlyout(ClipSegment segment)
    {
        var readout = new TextBlock
        {
            Text = $"{(int)Math.Round(Audio(segment).Volume * 100)}%",
            FontFamily = new FontFamily("Cascadia Mono, Consolas"),
            FontSize = 12,
            MinWidth = 34,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res("TextSecondary")
        };

        var slider = new Slider
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CompactSlider"],
            Minimum = 0,
            Maximum = 100,
            StepFrequency = 1,
            Width = 150,
            Value = Math.Round(Audio(segment).Volume * 100),
            VerticalAlignment = VerticalAlignment.Center
        };

        _vm.SaveUndoState();
        slider.ValueChanged += (_, _) =>
        {
            Audio(segment).Volume = slider.Value / 100;
            if (Audio(segment).Volume > 0) Audio(segment).AudioMuted = false;
            readout.Text = $"{(int)slider.Value}%";
            _vm.NotifySegmentAudioChanged();
        };

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        panel.Children.Add(slider);
        panel.Children.Add(readout);

        var flyout = new Flyout { Content = panel };
        flyout.ShowAt(TimelineCanvas, new FlyoutShowOptions
        {
            Position = new Point(
                TrackTimeToX(Audio(segment).AudioTrackPosition),
                AudioLaneTop(Math.Max(0, _vm.SelectedAudioTrack)))
        });
    }

    // --- Hover tooltip ---

    private void UpdateHoverTooltip(double x, TimeSpan sourceTime, ClipSegment segment)
    {
        var items = _vm?.GetSegmentThumbnailList(segment);
        var source = _vm?.GetSource(segment);
        if (source is null || items is null || items.Count == 0 || _canvasWidth <= 0)
        {
            HoverTooltip.Visibility = Visibility.Collapsed;
            return;
        }

        var totalSeconds = source.Duration.TotalSeconds;
        // Normalized to 0..1 and passed with a duration of 1, so GetNearestThumbnail compares it
        // directly with each PositionRatio; without a match the previous image stays.
        var normalizedPosition = totalSeconds > 0 ? sourceTime.TotalSeconds / totalSeconds : 0;
        var nearest = GetNearestThumbnail(items, normalizedPosition, 1);
        if (nearest != null)
            HoverThumb.Source = nearest.Image;

        HoverTimecode.Text = FormatTimecode(sourceTime);

        // Center the tooltip over the pointer, clamped to the canvas.
        HoverTooltip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var tooltipWidth = HoverTooltip.DesiredSize.Width;
        var left = Math.Clamp(x - tooltipWidth / 2, 0, Math.Max(0, _canvasWidth - tooltipWidth));

        Canvas.SetLeft(HoverTooltip, left);
        Canvas.SetZIndex(HoverTooltip, 30);
        HoverTooltip.Visibility = Visibility.Visible;
    }

    // --- Zoom ---

    private void TimelineScroller_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        // Ctrl+wheel zooms; a plain wheel scrolls sideways and can add headroom past the end. Both
        // mark the event handled.
        if (_vm is null) return;

        var point = e.GetCurrentPoint(TimelineScroller);
        var delta = point.Properties.MouseWheelDelta;

        // Ctrl+Wheel: zoom, anchored at the pointer when it is over the timeline, otherwise
        // at the playhead.
        if (e.KeyModifiers.HasFlag(VirtualKeyModifiers.Control))
        {
            var oldCanvasWidth = _canvasWidth;
            var pos = point.Position;
            var anchorVisible = pos.X >= 0 && pos.X <= TimelineScroller.ActualWidth
                                && pos.Y >= 0 && pos.Y <= TimelineScroller.ActualHeight;
            double anchorViewportX, anchorCanvasX;
            if (anchorVisible)
            {
                anchorViewportX = pos.X;
                anchorCanvasX = TimelineScroller.HorizontalOffset + pos.X;
            }
            else
            {
                anchorCanvasX = TrackTimeToX(_vm.CurrentPosition.TotalSeconds);
                anchorViewportX = anchorCanvasX - TimelineScroller.HorizontalOffset;
            }
            // The anchor is kept as a fraction of the track width, since its canvas X scales with
            // zoom while its viewport X should stay put.
            var fraction = oldCanvasWidth > 0 ? anchorCanvasX / oldCanvasWidth : 0;

            var factor = delta > 0 ? 1.15 : 1 / 1.15;
            // Each notch multiplies or divides the zoom by 1.15, kept between 1 and 50.
            _vm.ZoomLevel = Math.Clamp(_vm.ZoomLevel * factor, 1, 50);

            // Updated now rather than through the ZoomLevel notification, which runs on a later
            // dispatcher turn, after the offset below is computed.
            UpdateCanvasWidth();
            // Force the canvas/scroller to re-measure with the new width before the
            // scroll-offset call, otherwise ChangeView runs against the stale ScrollableWidth.
            TimelineCanvas.UpdateLayout();
            TimelineScroller.UpdateLayout();

            // Example: 2000 px wide, anchor at canvas 500 and viewport 200 gives fraction 0.25; at
            // 2300 px the anchor sits at 575, so the offset becomes 375 and it stays at viewport
            // 200.
            var newOffset = fraction * _canvasWidth - anchorViewportX;
            TimelineScroller.ChangeView(Math.Max(0, newOffset), null, null, disableAnimation: true);
            e.Handled = true;
            return;
        }

        // Scroll wheel → scroll the timeline horizontally; the distance scales with
        // how many clicks the wheel turned.
        var clicks = delta / 120.0;
        // One notch is 120 units and scrolls 10 % of the viewport, at least 72 px; a positive
        // delta scrolls left because the step is subtracted from the offset.
        var scrollStep = Math.Max(72, TimelineScroller.ViewportWidth * 0.1) * clicks;

        // Scrolling right past the end grows the area past the track end instead of
        // stopping there, capped so the ruler stays usable.
        const double maxHeadroomFactor = 3; // max headroom = 3x the track
        const double wheelDownEpsilon = 1;
        // Scrolling right when the next step would reach the end adds one viewport's worth of
        // seconds of headroom, capped at three track durations, and lays out again so the new
        // ScrollableWidth is used below.
        if (delta < 0 && TimelineScroller.HorizontalOffset
            >= TimelineScroller.ScrollableWidth + scrollStep - wheelDownEpsilon)
        {
            var panSeconds = Math.Max(200, TimelineScroller.ViewportWidth)
                             * EffectiveTrackDuration / Math.Max(_canvasWidth, 1);
            _extraTimelineSeconds = Math.Min(_extraTimelineSeconds + panSeconds,
                EffectiveTrackDuration * maxHeadroomFactor);
            UpdateCanvasWidth();
            DrawRuler();
            TimelineScroller.UpdateLayout();
        }

        var target = Math.Clamp(
            TimelineScroller.HorizontalOffset - scrollStep,
            0,
            TimelineScroller.ScrollableWidth);
        TimelineScroller.ChangeView(target, null, null, disableAnimation: true);

        e.Handled = true;
    }

    // The zoom buttons zoom around the playhead.
    private void ZoomIn_Click(object sender, RoutedEventArgs e) => ZoomAroundPlayhead(1.3);
    // Inverse of the zoom-in factor.
    private void ZoomOut_Click(object sender, RoutedEventArgs e) => ZoomAroundPlayhead(5.0 / 6.5);

    /// <summary>
    /// Resets zoom and scrolls to the start; the canvas width follows when the ZoomLevel change is
    /// handled.
    /// </summary>
    private void ZoomReset_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        _vm.ZoomLevel = 1.0;
        TimelineScroller.ChangeView(0, null, null, disableAnimation: true);
    }

    // Zoom about the playhead: the playhead stays at the same screen position while
    // the track scales around it.
    private void ZoomAroundPlayhead(double factor)
    {
        if (_vm is null || _canvasWidth <= 0) return;
        var oldCanvasWidth = _canvasWidth;
        // Same anchoring as Ctrl+wheel, with the playhead as anchor even when it is off-screen.
        // Example: factor 1.3 from zoom 2 gives 2.6, and 5 / 6.5 (equal to 1 / 1.3) brings it
        // back.
        var playheadX = TrackTimeToX(_vm.CurrentPosition.TotalSeconds);
        var playheadViewportX = playheadX - TimelineScroller.HorizontalOffset;
        var fraction = oldCanvasWidth > 0 ? playheadX / oldCanvasWidth : 0;
        _vm.ZoomLevel = Math.Clamp(_vm.ZoomLevel * factor, 1, 50);
        UpdateCanvasWidth();
        TimelineCanvas.UpdateLayout();
        TimelineScroller.UpdateLayout();
        var newOffset = fraction * _canvasWidth - playheadViewportX;
        TimelineScroller.ChangeView(Math.Max(0, newOffset), null, null, disableAnimation: true);
    }

    // --- Mute / Volume ---

    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        // Only the global mute flag flips; the icon follows through PropertyChanged.
        if (_vm is not null) _vm.IsMuted = !_vm.IsMuted;
    }
}
