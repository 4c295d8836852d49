// PLACEHOLDER: replaced by the real FeedbackDialog at merge.
using MeltaVik.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Views;

public sealed partial class FeedbackDialog : ContentDialog
{
    public FeedbackDialog(FeedbackViewModel vm) => throw new NotImplementedException();
}
