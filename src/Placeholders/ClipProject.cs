// PLACEHOLDER: replaced by the real ClipProject at merge.
namespace MeltaVik.Models;

public sealed class ClipProject
{
    public int Width { get; set; }
    public int Height { get; set; }
}
