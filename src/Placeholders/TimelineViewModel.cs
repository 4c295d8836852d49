// PLACEHOLDER: replaced by the real TimelineViewModel at merge.
using System.Collections.ObjectModel;
using MeltaVik.Core;
using MeltaVik.Models;

namespace MeltaVik.ViewModels;

public class TimelineViewModel : ObservableObject
{
    public TimeSpan CurrentPosition { get; set; }
    /// <summary>Track length in seconds.</summary>
    public double TrackDuration { get; }
    public bool IsPlaying { get; }
    public bool IsMuted { get; }
    /// <summary>0..1.</summary>
    public double Volume { get; }
    public string OutputFileName { get; set; } = "";
    public ObservableCollection<ClipSegment> Segments { get; } = new();
    public event Action? SegmentAudioChanged;
    public ClipProject? GetSource(ClipSegment segment) => throw new NotImplementedException();
    public ClipSegment? GetNextSegment(ClipSegment segment) => throw new NotImplementedException();
    /// <summary>The segment under the track time (or the next one after it, when the time falls in a gap) and the source time there.</summary>
    public (ClipSegment Segment, TimeSpan SourceTime) MapTrackToSource(TimeSpan trackTime) => throw new NotImplementedException();
    public TimeSpan MapSourceToTrack(TimeSpan sourceTime, ClipSegment segment) => throw new NotImplementedException();
    public IReadOnlyList<ThumbnailItem> GetSegmentThumbnailList(ClipSegment segment) => throw new NotImplementedException();
    public void TogglePlayback() => throw new NotImplementedException();
    public void StopPlayback() => throw new NotImplementedException();
}
