using MeltaVik.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Views;

public sealed partial class UploadProgressDialog : ContentDialog
{
    private readonly UploadProgressViewModel _vm;

    public UploadProgressDialog(UploadProgressViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Lets the view model close the dialog without referencing the view.
        vm.CloseRequested = () => Hide();
    }

    /// <summary>
    /// Copying leaves the dialog open so the link can be copied again.
    /// </summary>
    private void OnCopyClicked(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Keep the dialog open — cancel the default close.
        args.Cancel = true;
        _vm.CopyUrlCommand.Execute(null);
    }

    /// <summary>
    /// After completion or an error, Close only hides; cancelling applies to a running upload.
    /// </summary>
    private void OnCloseClicked(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // If the upload is still in-flight, close button acts as Cancel.
        if (!_vm.IsDone && !_vm.IsError)
            _vm.CancelCommand.Execute(null);
    }
}
