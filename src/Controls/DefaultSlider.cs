/*
 * A Slider that knows the value it starts from, so a Reset button can put it back there.
 */
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Controls;

public sealed class DefaultSlider : Slider
{
    public double DefaultValue { get; set; }
}
