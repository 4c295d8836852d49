// PLACEHOLDER: replaced by the real ClipProject at merge.
namespace MeltaVik.Models;

public sealed class ClipProject
{
    public string FilePath { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public double FrameRate { get; set; }
}
