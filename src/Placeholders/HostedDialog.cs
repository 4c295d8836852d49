// PLACEHOLDER: replaced by the real HostedDialog at merge.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Views;

public class HostedDialog : ContentDialog
{
    internal static void ApplyDropdownGlyphBrush(DependencyObject root, ComboBox? owner = null) { }
    protected void ComboBox_Loaded(object sender, RoutedEventArgs e) { }
    public void CloseFromHost() { }
    protected virtual void OnUserClosing(ContentDialogClosingEventArgs args) { }
}
