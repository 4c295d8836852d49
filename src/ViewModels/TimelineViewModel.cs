/*
 * The timeline's editing model, DataContext of TimelineView. Segments hold the clips on one video
 * track, each at its own TrackPosition in seconds; gaps between clips are allowed and play as
 * empty time. Added clips go end to end after the last one, and a reorder lays the clips end to
 * end again in their new order. Each segment keeps the source it came from (GetSource), and
 * thumbnails and audio peaks are kept per source file path. Edits that change several values
 * record a SegmentUndoState list first; Undo and Redo swap such lists with the current state.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using MeltaVik.Core;
using MeltaVik.Models;
using MeltaVik.Services;

namespace MeltaVik.ViewModels;

public sealed class TimelineViewModel : ObservableObject
{
    /// <summary>A segment and a copy of its values at capture time.</summary>
    public sealed record SegmentUndoState(ClipSegment Segment, ClipSegment Saved);

    /// <summary>Shortest clip a cut may leave, the same 0.1 s the view's trims keep.</summary>
    private const double MinSegmentSeconds = 0.1;

    private readonly Dictionary<ClipSegment, ClipProject> _sources = new();
    private readonly Dictionary<string, IReadOnlyList<ThumbnailItem>> _sourceThumbnails =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Stack<List<SegmentUndoState>> _undo = new();
    private readonly Stack<List<SegmentUndoState>> _redo = new();

    private ClipProject? _clip;
    private ClipSegment? _selectedSegment;
    private int _selectedAudioTrack = -1;
    private TimeSpan _currentPosition;
    private double _zoomLevel = 1;
    private bool _isPlaying;
    private bool _isMuted;
    private double _volume = 1;
    private TimelineTool _activeTool = TimelineTool.Selection;
    private bool _isSnapEnabled = true;
    private string _outputFileName = "";
    private FrameCachePool? _frameCachePool;

    public TimelineViewModel()
    {
        PlayPauseCommand = new RelayCommand(TogglePlayback);
    }

    public event Action? SourceThumbnailsChanged;
    public event Action? AudioPeaksChanged;
    public event Action? SegmentAudioChanged;

    public ObservableCollection<ClipSegment> Segments { get; } = new();
    /// <summary>Filmstrip thumbnails of the project clip.</summary>
    public ObservableCollection<ThumbnailItem> Thumbnails { get; } = new();
    /// <summary>Peaks per source file path, one array per audio track.</summary>
    public Dictionary<string, float[][]> AudioPeaks { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ICommand PlayPauseCommand { get; }

    /// <summary>
    /// The project clip. Setting it starts a new timeline holding the whole clip as one segment.
    /// </summary>
    public ClipProject? Clip
    {
        get => _clip;
        set
        {
            if (!SetProperty(ref _clip, value))
                return;
            StopPlayback();
            SelectedSegment = null;
            SelectedAudioTrack = -1;
            Segments.Clear();
            _sources.Clear();
            _undo.Clear();
            _redo.Clear();
            if (value is not null)
                AddClip(value);
            _currentPosition = TimeSpan.Zero;
            OnPropertyChanged(nameof(HasMedia));
            OnPropertyChanged(nameof(CurrentPosition));
            NotifySegmentsChanged();
        }
    }

    public bool HasMedia => _clip is not null;

    public ClipSegment? SelectedSegment
    {
        get => _selectedSegment;
        set
        {
            if (_selectedSegment is not null)
                _selectedSegment.IsSelected = false;
            if (value is not null)
                value.IsSelected = true;
            SetProperty(ref _selectedSegment, value);
        }
    }

    /// <summary>Audio lane picked in the timeline, -1 when none is.</summary>
    public int SelectedAudioTrack
    {
        get => _selectedAudioTrack;
        set => SetProperty(ref _selectedAudioTrack, value);
    }

    /// <summary>Lanes shown: the most audio tracks of any source on the track, at most four.</summary>
    public int AudioLaneCount =>
        Math.Min(4, Segments.Select(s => GetSource(s)?.AudioTrackCount ?? 0).DefaultIfEmpty(0).Max());

    /// <summary>Track length in seconds: the furthest clip or audio end.</summary>
    public double TrackDuration =>
        Segments.Select(s => Math.Max(s.TrackEnd, s.AudioDetached ? MaxAudioEnd(s) : 0)).DefaultIfEmpty(0).Max();

    public TimeSpan CurrentPosition
    {
        get => _currentPosition;
        set
        {
            if (value < TimeSpan.Zero)
                value = TimeSpan.Zero;
            if (SetProperty(ref _currentPosition, value))
                OnPropertyChanged(nameof(Timecode));
        }
    }

    /// <summary>"current / total" track time, as hh:mm:ss.fff.</summary>
    public string Timecode => $"{Format(_currentPosition)} / {Format(TimeSpan.FromSeconds(TrackDuration))}";

    /// <summary>Track time where the first clip starts.</summary>
    public TimeSpan InPoint => TimeSpan.FromSeconds(Segments.Select(s => s.TrackPosition).DefaultIfEmpty(0).Min());
    /// <summary>Track time where the last clip ends.</summary>
    public TimeSpan OutPoint => TimeSpan.FromSeconds(Segments.Select(s => s.TrackEnd).DefaultIfEmpty(0).Max());
    /// <summary>Length of all clips together, gaps left out: the length of the output.</summary>
    public string TrimDuration => Format(TimeSpan.FromTicks(Segments.Sum(s => s.SourceDuration.Ticks)));

    public double ZoomLevel
    {
        get => _zoomLevel;
        set => SetProperty(ref _zoomLevel, Math.Clamp(value, 1, 50));
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        set => SetProperty(ref _isPlaying, value);
    }

    public bool IsMuted
    {
        get => _isMuted;
        set => SetProperty(ref _isMuted, value);
    }

    /// <summary>Preview volume 0..1.</summary>
    public double Volume
    {
        get => _volume;
        set
        {
            if (SetProperty(ref _volume, Math.Clamp(value, 0, 1)))
                OnPropertyChanged(nameof(VolumePercent));
        }
    }

    public string VolumePercent => $"{(int)Math.Round(_volume * 100)}%";

    public TimelineTool ActiveTool
    {
        get => _activeTool;
        set
        {
            if (!SetProperty(ref _activeTool, value))
                return;
            OnPropertyChanged(nameof(IsSelectionTool));
            OnPropertyChanged(nameof(IsRazorTool));
        }
    }

    public bool IsSelectionTool => _activeTool == TimelineTool.Selection;
    public bool IsRazorTool => _activeTool == TimelineTool.Razor;

    public bool IsSnapEnabled
    {
        get => _isSnapEnabled;
        set => SetProperty(ref _isSnapEnabled, value);
    }

    public string OutputFileName
    {
        get => _outputFileName;
        set => SetProperty(ref _outputFileName, value);
    }

    public FrameCachePool? FrameCachePool
    {
        get => _frameCachePool;
        set => SetProperty(ref _frameCachePool, value);
    }

    public void TogglePlayback()
    {
        if (HasMedia)
            IsPlaying = !IsPlaying;
    }

    public void StopPlayback() => IsPlaying = false;

    /// <summary>Appends the whole of a source after the last clip and returns its segment.</summary>
    public ClipSegment AddClip(ClipProject source)
    {
        var segment = new ClipSegment
        {
            TrackPosition = Segments.Select(s => s.TrackEnd).DefaultIfEmpty(0).Max(),
            SourceOut = source.Duration
        };
        _sources[segment] = source;
        Segments.Add(segment);
        NotifySegmentsChanged();
        return segment;
    }

    public ClipProject? GetSource(ClipSegment segment) => _sources.GetValueOrDefault(segment);

    /// <summary>The clip after this one in track order, or null for the last.</summary>
    public ClipSegment? GetNextSegment(ClipSegment segment)
    {
        var order = TrackOrder();
        var index = order.IndexOf(segment);
        return index >= 0 && index + 1 < order.Count ? order[index + 1] : null;
    }

    /// <summary>
    /// The clip under a track time and the source time there. In a gap it gives the next clip at
    /// its SourceIn; past the end, the last clip at its SourceOut. A clip's last half millisecond
    /// goes to what follows: the window writes the playhead from whole milliseconds, so a clip
    /// entered at its in-point can put it up to that much before the clip.
    /// </summary>
    public (ClipSegment Segment, TimeSpan SourceTime) MapTrackToSource(TimeSpan trackTime)
    {
        var seconds = trackTime.TotalSeconds;
        var order = TrackOrder();
        foreach (var segment in order)
        {
            if (seconds < segment.TrackPosition)
                return (segment, segment.SourceIn);
            if (seconds < segment.TrackEnd - 0.0005)
                return (segment, segment.SourceIn + TimeSpan.FromSeconds(seconds - segment.TrackPosition));
        }
        return order.Count > 0 ? (order[^1], order[^1].SourceOut) : (null!, trackTime);
    }

    public TimeSpan MapSourceToTrack(TimeSpan sourceTime, ClipSegment segment)
        => TimeSpan.FromSeconds(segment.TrackPosition) + (sourceTime - segment.SourceIn);

    public IReadOnlyList<ThumbnailItem>? GetSegmentThumbnailList(ClipSegment segment)
    {
        var path = GetSource(segment)?.FilePath;
        if (path is null)
            return null;
        if (string.Equals(path, _clip?.FilePath, StringComparison.OrdinalIgnoreCase))
            return Thumbnails;
        return _sourceThumbnails.GetValueOrDefault(path);
    }

    /// <summary>Stores the filmstrip of a source other than the project clip.</summary>
    public void SetSourceThumbnails(string path, IReadOnlyList<ThumbnailItem> thumbnails)
    {
        _sourceThumbnails[path] = thumbnails;
        SourceThumbnailsChanged?.Invoke();
    }

    public void SetAudioPeaks(string path, float[][] peaks)
    {
        AudioPeaks[path] = peaks;
        AudioPeaksChanged?.Invoke();
    }

    /// <summary>Peaks of one audio track of the segment's source, or null when not loaded.</summary>
    public float[]? GetPeaks(ClipSegment segment, int lane)
    {
        var path = GetSource(segment)?.FilePath;
        return path is not null && AudioPeaks.TryGetValue(path, out var peaks) && lane >= 0 && lane < peaks.Length
            ? peaks[lane]
            : null;
    }

    /// <summary>
    /// Edges a moved or trimmed clip may snap to, checked in this order: the playhead, then the
    /// start and end of every other clip in track order, then the track start.
    /// </summary>
    public List<double> GetSnapTargets(ClipSegment? exclude)
    {
        var targets = new List<double> { _currentPosition.TotalSeconds };
        foreach (var segment in TrackOrder())
        {
            if (ReferenceEquals(segment, exclude))
                continue;
            targets.Add(segment.TrackPosition);
            targets.Add(segment.TrackEnd);
        }
        targets.Add(0);
        return targets;
    }

    /// <summary>Moves a track time inside a clip onto the nearest frame of its source.</summary>
    public double AlignTrackTimeToFrame(ClipSegment segment, double trackTime)
    {
        var fps = GetSource(segment)?.FrameRate is > 0 and var rate ? rate : 30;
        var sourceSeconds = segment.SourceIn.TotalSeconds + trackTime - segment.TrackPosition;
        var aligned = Math.Round(sourceSeconds * fps) / fps;
        return Math.Clamp(segment.TrackPosition + aligned - segment.SourceIn.TotalSeconds, segment.TrackPosition,
            segment.TrackEnd);
    }

    /// <summary>
    /// Cuts a clip at a source time into two that meet there; the right part goes after it and is
    /// returned. A cut leaving either part under 0.1 s does nothing and returns null.
    /// </summary>
    public ClipSegment? SplitSegmentAt(ClipSegment segment, TimeSpan sourceTime, bool saveUndo)
    {
        var index = Segments.IndexOf(segment);
        if (index < 0
            || (sourceTime - segment.SourceIn).TotalSeconds < MinSegmentSeconds
            || (segment.SourceOut - sourceTime).TotalSeconds < MinSegmentSeconds)
        {
            return null;
        }

        if (saveUndo)
            SaveUndoState();
        var right = segment.Clone();
        right.SourceIn = sourceTime;
        right.TrackPosition = segment.TrackPosition + (sourceTime - segment.SourceIn).TotalSeconds;
        segment.SourceOut = sourceTime;
        if (GetSource(segment) is { } source)
            _sources[right] = source;
        Segments.Insert(index + 1, right);
        NotifySegmentsChanged();
        RefreshFrameAtPlayhead();
        return right;
    }

    /// <summary>
    /// Lowest start and highest end a trim of the clip may reach: the neighbouring clips' edges
    /// (0 and infinity without one) and the ends of its source.
    /// </summary>
    public (double MinStart, double MaxEnd) GetNonOverlappingTrimRange(ClipSegment segment)
    {
        var (previousEnd, nextStart) = Neighbours(segment);
        var minStart = Math.Max(previousEnd, segment.TrackPosition - segment.SourceIn.TotalSeconds);
        var maxEnd = nextStart;
        if (GetSource(segment) is { } source)
            maxEnd = Math.Min(maxEnd, segment.TrackPosition + (source.Duration - segment.SourceIn).TotalSeconds);
        return (minStart, maxEnd);
    }

    /// <summary>Bounds on the clip's TrackPosition for a move that does not overlap a neighbour.</summary>
    public (double MinPosition, double MaxPosition) GetNonOverlappingMoveRange(ClipSegment segment)
    {
        var (previousEnd, nextStart) = Neighbours(segment);
        return (previousEnd, nextStart - segment.SourceDuration.TotalSeconds);
    }

    /// <summary>
    /// Where a dragged clip would go with the pointer at a track time: its index in track order
    /// (before every clip whose middle lies right of the pointer), the insertion line's track
    /// time, and the clip's start once ReorderSegment has laid the clips end to end. -1 when the
    /// clip is not on the track.
    /// </summary>
    public (int Index, double MarkerPosition, double SegmentPosition) GetReorderTarget(ClipSegment segment,
        double trackTime)
    {
        if (!Segments.Contains(segment))
            return (-1, 0, 0);
        var others = TrackOrder().Where(s => !ReferenceEquals(s, segment)).ToList();
        var index = others.Count(s => (s.TrackPosition + s.TrackEnd) / 2 < trackTime);
        var marker = index == 0
            ? others.Count > 0
                ? others[0].TrackPosition
                : 0
            : others[index - 1].TrackEnd;
        var position = others.Take(index).Sum(s => s.SourceDuration.TotalSeconds);
        return (index, marker, position);
    }

    /// <summary>
    /// Puts a clip at an index of the track order and lays all clips end to end from 0 in that
    /// order. Returns false when the index is out of range or the order would not change. Records
    /// no undo step itself.
    /// </summary>
    public bool ReorderSegment(ClipSegment segment, int index)
    {
        var order = TrackOrder();
        var from = order.IndexOf(segment);
        if (from < 0 || index < 0 || index >= order.Count || index == from)
            return false;

        order.RemoveAt(from);
        order.Insert(index, segment);
        var position = 0d;
        for (var i = 0; i < order.Count; i++)
        {
            order[i].TrackPosition = position;
            position += order[i].SourceDuration.TotalSeconds;
            Segments.Move(Segments.IndexOf(order[i]), i);
        }
        NotifySegmentsChanged();
        return true;
    }

    public void DeleteSegment(ClipSegment segment)
    {
        if (!Segments.Contains(segment))
            return;
        SaveUndoState();
        if (ReferenceEquals(_selectedSegment, segment))
            SelectedSegment = null;
        Segments.Remove(segment);
        NotifySegmentsChanged();
        RefreshFrameAtPlayhead();
    }

    /// <summary>Applies one audio edit to a clip as one undo step.</summary>
    public void EditSegmentAudio(ClipSegment segment, Action<ClipSegment> edit)
    {
        SaveUndoState();
        edit(segment);
        NotifySegmentAudioChanged();
    }

    public List<SegmentUndoState> CaptureUndoState()
        => Segments.Select(s => new SegmentUndoState(s, s.Clone())).ToList();

    /// <summary>Records a captured state as the newest undo step.</summary>
    public void PushUndoState(List<SegmentUndoState> state, bool clearRedo)
    {
        _undo.Push(state);
        if (clearRedo)
            _redo.Clear();
    }

    public void SaveUndoState() => PushUndoState(CaptureUndoState(), true);

    public bool Undo() => Restore(_undo, _redo);

    public bool Redo() => Restore(_redo, _undo);

    /// <summary>Announces a change of any clip's audio and the track length it may bring.</summary>
    public void NotifySegmentAudioChanged()
    {
        OnPropertyChanged(nameof(TrackDuration));
        OnPropertyChanged(nameof(Timecode));
        SegmentAudioChanged?.Invoke();
    }

    /// <summary>Announces every value computed from the segments after they changed.</summary>
    public void NotifySegmentsChanged()
    {
        OnPropertyChanged(nameof(TrackDuration));
        OnPropertyChanged(nameof(Timecode));
        OnPropertyChanged(nameof(InPoint));
        OnPropertyChanged(nameof(OutPoint));
        OnPropertyChanged(nameof(TrimDuration));
        OnPropertyChanged(nameof(AudioLaneCount));
    }

    /// <summary>Re-announces the playhead so the preview shows the frame under it again.</summary>
    public void RefreshFrameAtPlayhead() => OnPropertyChanged(nameof(CurrentPosition));

    /// <summary>Lowest offset that keeps the clip's audio from starting before track time 0.</summary>
    public static double MinAudioOffset(ClipSegment segment) => -segment.TrackPosition;

    private bool Restore(Stack<List<SegmentUndoState>> from, Stack<List<SegmentUndoState>> to)
    {
        if (from.Count == 0)
            return false;
        to.Push(CaptureUndoState());
        var state = from.Pop();
        if (_selectedSegment is not null && !state.Any(s => ReferenceEquals(s.Segment, _selectedSegment)))
            SelectedSegment = null;
        Segments.Clear();
        foreach (var (segment, saved) in state)
        {
            segment.CopyFrom(saved);
            Segments.Add(segment);
        }
        NotifySegmentsChanged();
        NotifySegmentAudioChanged();
        RefreshFrameAtPlayhead();
        return true;
    }

    private List<ClipSegment> TrackOrder()
        => Segments.OrderBy(s => s.TrackPosition).ThenBy(Segments.IndexOf).ToList();

    /// <summary>End of the clip before this one and start of the clip after it, in track order.</summary>
    private (double PreviousEnd, double NextStart) Neighbours(ClipSegment segment)
    {
        var order = TrackOrder();
        var index = order.IndexOf(segment);
        return (index > 0 ? order[index - 1].TrackEnd : 0,
            index >= 0 && index + 1 < order.Count ? order[index + 1].TrackPosition : double.PositiveInfinity);
    }

    private static double MaxAudioEnd(ClipSegment segment)
        => segment.AudioTracks.Values.Where(t => !t.AudioRemoved).Select(t => t.AudioTrackEnd)
            .Append(segment.AudioTrackEnd).Max();

    private static string Format(TimeSpan t) =>
        $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}.{t.Milliseconds:D3}";
}
