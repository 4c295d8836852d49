// PLACEHOLDER: replaced by the real ClipProject at merge.
namespace MeltaVik.Models;

public class ClipProject
{
    public string FilePath { get; set; } = "";
    public TimeSpan Duration { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double FrameRate { get; set; }
    public int AudioTrackCount { get; set; }
    public string[] AudioTrackNames { get; set; } = [];
}
