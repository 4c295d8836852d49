/*
 * Binds the dialog to its feedback view model, focuses the subject box when it loads and opens,
 * and hands the view model a close callback while it is open.
 */
using MeltaVik.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Views;

public sealed partial class FeedbackDialog : HostedDialog
{
    public FeedbackDialog(FeedbackViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        SubjectInput.Loaded += (_, _) => SubjectInput.Focus(FocusState.Programmatic);
        Opened += (_, _) =>
        {
            viewModel.RequestClose = CloseFromHost;
            SubjectInput.Focus(FocusState.Programmatic);
        };
        // Clearing the callback on close keeps the view model from closing a dialog that is no
        // longer shown.
        Closed += (_, _) => viewModel.RequestClose = null;
    }
}
