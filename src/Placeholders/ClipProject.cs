// PLACEHOLDER: replaced by the real ClipProject at merge.
namespace MeltaVik.Models;

public class ClipProject
{
    public string FilePath { get; } = "";
    public TimeSpan Duration { get; }
    public int Width { get; }
    public int Height { get; }
    public double FrameRate { get; }
    public int AudioTrackCount { get; }
}
