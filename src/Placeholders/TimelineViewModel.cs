// PLACEHOLDER: replaced by the real TimelineViewModel at merge.
using System.Collections.ObjectModel;
using MeltaVik.Core;
using MeltaVik.Models;
using MeltaVik.Services;

namespace MeltaVik.ViewModels;

public class TimelineViewModel : ObservableObject
{
    public ClipProject? Clip { get; set; }
    public bool HasMedia { get; set; }
    public ObservableCollection<ClipSegment> Segments { get; } = new();
    public ObservableCollection<ThumbnailItem> Thumbnails { get; } = new();
    public double TrackDuration { get; set; }
    public TimeSpan CurrentPosition { get; set; }
    public string OutputFileName { get; set; } = "";
    public FrameCachePool? FrameCachePool { get; set; }
    public ClipProject? GetSource(ClipSegment segment) => null;
    public void StopPlayback() { }
    public ClipSegment AddSegment(ClipProject source, TimeSpan sourceIn, TimeSpan sourceOut, double trackPosition) => new();
    public void ClearMedia() { }
    public void SetSourceThumbnails(string path, IReadOnlyList<ThumbnailItem> items) { }
    public void SetAudioPeaks(string path, float[][] peaks) { }
}
