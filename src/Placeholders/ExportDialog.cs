// PLACEHOLDER: replaced by the real ExportDialog at merge.
using MeltaVik.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Views;

public sealed partial class ExportDialog : ContentDialog
{
    public ExportDialog(ExportViewModel vm) => throw new NotImplementedException();
}
