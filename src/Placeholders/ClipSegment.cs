// PLACEHOLDER: replaced by the real ClipSegment at merge.
namespace MeltaVik.Models;

public class ClipSegment
{
    public double TrackPosition { get; set; }
    public TimeSpan SourceIn { get; set; }
    public TimeSpan SourceOut { get; set; }
    public double EffectiveAudioGain { get; set; } = 1;
}
