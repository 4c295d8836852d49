// PLACEHOLDER: replaced by the real NumericValue at merge.
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Controls;

public sealed class NumericValue : UserControl
{
    public bool IsInvalid { get; private set; }
    public event EventHandler? ValidationChanged;
    public Slider TargetSlider { get; set; } = null!;
    public TextBlock ErrorTarget { get; set; } = null!;
    public int EntryMaxLength { get; set; }
    public double DisplayScale { get; set; } = 1;
    public bool TryCommit() => true;
}
