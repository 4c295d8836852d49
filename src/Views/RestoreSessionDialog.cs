using Microsoft.UI.Xaml;

namespace MeltaVik.Views;

public sealed partial class RestoreSessionDialog : HostedDialog
{
    public RestoreSessionDialog(string fileName)
    {
        InitializeComponent();
        // Also feeds the tooltip, which shows the untrimmed name.
        RecoveryFileNameText.Text = fileName;
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        AcceptAndClose();
    }

    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        // The corner close button also routes here.
        Hide();
    }
}
