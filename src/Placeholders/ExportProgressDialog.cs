// PLACEHOLDER: replaced by the real ExportProgressDialog at merge.
using MeltaVik.ViewModels;

namespace MeltaVik.Views;

public sealed partial class ExportProgressDialog : HostedDialog
{
    public ExportProgressDialog(ExportViewModel vm) => throw new NotImplementedException();
}
