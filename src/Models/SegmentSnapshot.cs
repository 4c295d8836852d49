/*
 * The saved-session form of one timeline segment: the media file it plays from, where it sits on
 * the track and its source in and out points, all in seconds, plain settable properties so the
 * session file round-trips through System.Text.Json.
 */
namespace MeltaVik.Models;

public class SegmentSnapshot
{
    public string SourcePath { get; set; } = "";
    public double TrackPositionSeconds { get; set; }
    public double SourceInSeconds { get; set; }
    public double SourceOutSeconds { get; set; }
}
