// PLACEHOLDER: replaced by the real FiltersPanel at merge.
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Views;

public sealed partial class FiltersPanel : UserControl
{
}
