// PLACEHOLDER: replaced by the real UploadProgressDialog at merge.
using MeltaVik.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Views;

public sealed partial class UploadProgressDialog : ContentDialog
{
    public UploadProgressDialog(UploadProgressViewModel vm) => throw new NotImplementedException();
}
