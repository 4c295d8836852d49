// PLACEHOLDER: replaced by the real TimelineView at merge.
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Views;

public sealed partial class TimelineView : UserControl
{
    public event Action? AddMediaRequested;
    public event Action<IReadOnlyList<string>>? MediaFilesDropped;
}
