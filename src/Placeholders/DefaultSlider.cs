// PLACEHOLDER: replaced by the real DefaultSlider at merge.
namespace MeltaVik.Controls;

public class DefaultSlider : Microsoft.UI.Xaml.Controls.Slider { public double DefaultValue { get; set; } }
