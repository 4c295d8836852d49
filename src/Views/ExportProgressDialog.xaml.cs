/*
 * Shows export progress for the shared view model and turns a user close into a cancel request
 * while an export runs.
 */
using Microsoft.UI.Xaml.Controls;
using MeltaVik.ViewModels;

namespace MeltaVik.Views;

public sealed partial class ExportProgressDialog : HostedDialog
{
    private readonly ExportViewModel _vm;

    public ExportProgressDialog(ExportViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    protected override void OnUserClosing(ContentDialogClosingEventArgs args)
    {
        // Once exporting has stopped, closing goes ahead.
        if (!_vm.IsExporting) return;
        args.Cancel = true;
        _vm.CancelExportCommand.Execute(null);
    }
}
