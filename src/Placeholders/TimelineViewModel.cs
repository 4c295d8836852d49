// PLACEHOLDER: replaced by the real TimelineViewModel at merge.
using System.Collections.ObjectModel;
using MeltaVik.Core;
using MeltaVik.Models;
using MeltaVik.Services;

namespace MeltaVik.ViewModels;

public sealed class TimelineViewModel : ObservableObject
{
    public ClipProject? Clip { get; set; }
    public bool HasMedia => Clip is not null;
    public ObservableCollection<ClipSegment> Segments { get; } = new();
    public ObservableCollection<ThumbnailItem> Thumbnails { get; } = new();
    public double TrackDuration => 0;
    public TimeSpan CurrentPosition { get; set; }
    public string OutputFileName { get; set; } = "";
    public FrameCachePool? FrameCachePool { get; set; }
    public ClipProject? GetSource(ClipSegment segment) => null;
    public void StopPlayback() { }
    public ClipSegment AddClip(ClipProject source) => new();
    public void SetSourceThumbnails(string path, IReadOnlyList<ThumbnailItem> thumbnails) { }
    public void SetAudioPeaks(string path, float[][] peaks) { }
    public void NotifySegmentsChanged() { }
}
