/*
 * The saved-session form of one timeline segment: its source in and out points in seconds, plain
 * settable properties so the session file round-trips through System.Text.Json.
 */
namespace MeltaVik.Models;

public class SegmentSnapshot
{
    public double SourceInSeconds { get; set; }
    public double SourceOutSeconds { get; set; }
}
