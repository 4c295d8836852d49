/*
 * Binds the dialog to an upload view model and gives that view model Hide as its close callback.
 * The Closing handler cancels a still-running upload on any close, and the Closed handler reopens
 * export only when the back-to-export flag was set.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MeltaVik.ViewModels;

namespace MeltaVik.Views;

// Shows the progress of an upload. Every way of closing it cancels the upload
// unless it has already finished or failed; "Back to Export" additionally
// reopens the export window once the dialog has closed.

public sealed partial class UploadProgressDialog : ContentDialog
{
    private readonly UploadProgressViewModel _vm;

    // True only when "Back to Export" was clicked, so the export window is
    // reopened after this dialog closes.
    private bool _backToExport;

    public UploadProgressDialog(UploadProgressViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Lets the view model close this dialog, and that close also passes through Closing, so
        // the cancel check still runs.
        vm.CloseRequested = Hide;

        Closing += (_, _) => CancelIfRunning();

        // Only "Back to Export" reopens the export window; a plain close does not.
        Closed += (_, _) =>
        {
            if (_backToExport)
            {
                // If the view model supplies no ReopenExport, nothing is reopened.
                _vm.ReopenExport?.Invoke();
            }
        };
    }

    private void OnBackToExportClicked(object sender, RoutedEventArgs args)
    {
        // The flag is set before Hide so it is already true when the Closed handler runs.
        _backToExport = true;
        Hide();
    }

    private void OnCopyClicked(object sender, RoutedEventArgs args) => _vm.CopyUrlCommand.Execute(null);

    private void OnCloseClicked(object sender, RoutedEventArgs args) => Hide();

    // A failure shows its lines in FailureRows instead of the status sentence.
    private Visibility StatusVisibility(bool isError) => isError ? Visibility.Collapsed : Visibility.Visible;

    private string[] FailureLines(string message, bool isError) => isError ? message.Split('\n') : [];

    // Shared by every dismissal path: cancels the upload unless it has
    // already finished or failed.
    private void CancelIfRunning()
    {
        if (!_vm.IsDone && !_vm.IsError)
        {
            _vm.CancelCommand.Execute(null);
        }
    }
}
