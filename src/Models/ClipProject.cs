/*
 * What FFmpegService.ProbeAsync read from one media file: its path, duration, frame size, frame
 * rate and audio streams (one timeline audio lane per stream, named by the stream's title).
 */
namespace MeltaVik.Models;

public sealed class ClipProject
{
    public string FilePath { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double FrameRate { get; set; }
    public int AudioTrackCount { get; set; }
    public string[] AudioTrackNames { get; set; } = [];
}
