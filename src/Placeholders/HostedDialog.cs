// PLACEHOLDER: replaced by the real HostedDialog at merge.
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Views;

public class HostedDialog : ContentDialog
{
    public void CloseFromHost() => throw new NotImplementedException();
}
