// PLACEHOLDER: replaced by the real FilterPreset at merge.
namespace MeltaVik.Models;

public class FilterPreset
{
    public double Brightness { get; set; }
}
