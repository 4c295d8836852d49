// PLACEHOLDER: replaced by the real ClipSegment at merge.
namespace MeltaVik.Models;

public class ClipSegment
{
    public virtual double TrackPosition { get; set; }
    public virtual TimeSpan SourceIn { get; set; }
    public virtual TimeSpan SourceOut { get; set; }
    public double AudioOffset { get; set; }
    public double EffectiveAudioGain => 1;
    public Dictionary<int, ClipSegment> AudioTracks { get; } = new();
}
