/*
 * One clip on the timeline: the source range SourceIn..SourceOut placed at TrackPosition seconds
 * on the track, plus its audio state. Each audio lane of the clip has its own state from
 * GetAudioTrack (volume, mute, removal, offset) kept in AudioTracks; a lane state takes its timing
 * from the parent clip. Segments are compared by reference.
 */
namespace MeltaVik.Models;

public class ClipSegment
{
    public virtual double TrackPosition { get; set; }
    public virtual TimeSpan SourceIn { get; set; }
    public virtual TimeSpan SourceOut { get; set; }

    public TimeSpan SourceDuration => SourceOut - SourceIn;
    public double TrackEnd => TrackPosition + SourceDuration.TotalSeconds;

    public bool IsSelected { get; set; }
    /// <summary>Detached audio can be moved apart from the picture by AudioOffset.</summary>
    public bool AudioDetached { get; set; }
    public bool AudioRemoved { get; set; }
    public bool AudioMuted { get; set; }
    /// <summary>Gain 0..1.</summary>
    public double Volume { get; set; } = 1;
    /// <summary>Seconds the audio starts after (or, when negative, before) TrackPosition.</summary>
    public double AudioOffset { get; set; }

    public double AudioTrackPosition => TrackPosition + AudioOffset;
    public double AudioTrackEnd => AudioTrackPosition + SourceDuration.TotalSeconds;
    public double EffectiveAudioGain => AudioMuted || AudioRemoved ? 0 : Volume;
    /// <summary>A lane's gain or offset, or the detached audio's offset, differs from the file's own audio.</summary>
    public bool HasAudioEdits => (AudioDetached && AudioOffset != 0) ||
        AudioTracks.Values.Any(t => t.EffectiveAudioGain != 1 || t.AudioOffset != 0);

    /// <summary>Per-lane audio state by lane index; a lane not in here plays at full volume.</summary>
    public Dictionary<int, ClipSegment> AudioTracks { get; } = new();

    public ClipSegment GetAudioTrack(int lane)
    {
        if (!AudioTracks.TryGetValue(lane, out var track))
            AudioTracks[lane] = track = new AudioTrackState(this);
        return track;
    }

    /// <summary>A copy with the same range and audio state, lane states copied onto the copy.</summary>
    public ClipSegment Clone()
    {
        var copy = new ClipSegment();
        copy.CopyFrom(this);
        return copy;
    }

    /// <summary>Takes over another segment's range and audio state, lane states included.</summary>
    public void CopyFrom(ClipSegment other)
    {
        TrackPosition = other.TrackPosition;
        SourceIn = other.SourceIn;
        SourceOut = other.SourceOut;
        CopyAudioFrom(other);
        AudioTracks.Clear();
        foreach (var (lane, track) in other.AudioTracks)
            GetAudioTrack(lane).CopyAudioFrom(track);
    }

    private void CopyAudioFrom(ClipSegment other)
    {
        AudioDetached = other.AudioDetached;
        AudioRemoved = other.AudioRemoved;
        AudioMuted = other.AudioMuted;
        Volume = other.Volume;
        AudioOffset = other.AudioOffset;
    }

    /// <summary>Audio state of one lane; its clip timing always reads through to the parent.</summary>
    private sealed class AudioTrackState(ClipSegment parent) : ClipSegment
    {
        public override double TrackPosition { get => parent.TrackPosition; set => parent.TrackPosition = value; }
        public override TimeSpan SourceIn { get => parent.SourceIn; set => parent.SourceIn = value; }
        public override TimeSpan SourceOut { get => parent.SourceOut; set => parent.SourceOut = value; }
    }
}
