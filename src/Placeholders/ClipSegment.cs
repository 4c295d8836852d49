// PLACEHOLDER: replaced by the real ClipSegment at merge.
namespace MeltaVik.Models;

public class ClipSegment
{
    public TimeSpan SourceIn { get; set; }
    public TimeSpan SourceOut { get; set; }
    /// <summary>Track seconds.</summary>
    public double TrackPosition { get; }
    public double TrackEnd { get; }
    public bool AudioDetached { get; }
    /// <summary>Seconds the audio is moved against the picture.</summary>
    public double AudioOffset { get; }
    /// <summary>0 when muted or removed.</summary>
    public double EffectiveAudioGain { get; }
    public List<ClipSegment> AudioTracks { get; } = new();
    public ClipSegment GetAudioTrack(int lane) => throw new NotImplementedException();
}
