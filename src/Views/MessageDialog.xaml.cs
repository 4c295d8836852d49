/*
 * Fills the heading, message and button captions from constructor arguments and maps clicks and
 * Enter or Escape onto HostedDialog's accept path or a plain Hide. The negative button is shown
 * only in confirm mode.
 */
#nullable enable
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace MeltaVik.Views
{
    /// <summary>
    /// Shows a message, or a yes/no question when <c>confirm</c> is set.
    /// <see cref="HostedDialog.Accepted"/> is true only when the affirmative choice was taken.
    /// </summary>
    public sealed partial class MessageDialog : HostedDialog
    {
        public MessageDialog(string title, string message, bool confirm = false, string? affirmativeText = null, string? negativeText = null)
        {
            this.InitializeComponent();
            Heading.Text = title;
            Message.Text = message;
            // Example: confirm false with no texts gives a single OK button; confirm true gives
            // Yes and No. The negative caption is set even when that button stays hidden.
            AffirmativeButton.Content = affirmativeText ?? (confirm ? "Yes" : "OK");
            NegativeButton.Content = negativeText ?? "No";
            NegativeButton.Visibility = confirm ? Visibility.Visible : Visibility.Collapsed;

            Opened += (_, _) => AffirmativeButton.Focus(FocusState.Programmatic); // Enter default affirmative
        }

        private void Affirmative_Click(object sender, RoutedEventArgs e) => AcceptAndClose();
        /// <summary>
        /// A plain Hide leaves Accepted false. The markup also wires the dismiss button to this
        /// handler.
        /// </summary>
        private void Negative_Click(object sender, RoutedEventArgs e) => Hide();

        // Enter and Escape pressed inside the content; Enter on the negative button declines.
        private void Content_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Other keys return before being marked handled, so their normal routing is unchanged.
            if (e.Key is not (VirtualKey.Enter or VirtualKey.Escape)) return;
            HandleDialogKey(e.Key, FocusManager.GetFocusedElement(this.XamlRoot) == NegativeButton);
            e.Handled = true;
        }

        /// <summary>Escape, or Enter while the negative button has focus, closes without accepting;
        /// Enter otherwise accepts. Internal so the host can route keys to this dialog.</summary>
        internal void HandleDialogKey(VirtualKey key, bool negativeFocused = false)
        {
            // Any key other than Enter or Escape falls through both branches and does nothing.
            if (key == VirtualKey.Escape || (key == VirtualKey.Enter && negativeFocused))
            {
                Hide();
            }
            else if (key == VirtualKey.Enter)
            {
                AcceptAndClose();
            }
        }
    }
}
