using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Views;

public sealed partial class UpdateAvailableDialog : HostedDialog
{
    /// <summary>
    /// Shows the installed and offered versions; null or whitespace-only release notes hide the
    /// whole notes section.
    /// </summary>
    public UpdateAvailableDialog(System.Version currentVersion, System.Version latestVersion, string? releaseNotes)
    {
        InitializeComponent();
        CurrentVersionText.Text = $"v{currentVersion}";
        LatestVersionText.Text = $"v{latestVersion}";
        // Trimming first means notes of only blank lines count as empty.
        var notes = releaseNotes?.Trim() ?? string.Empty;
        ReleaseNotesText.Text = notes;
        ReleaseNotesSection.Visibility = string.IsNullOrEmpty(notes)
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Both the header X and Later route to Dismiss_Click; only this button accepts.
    /// </summary>
    private void UpdateNow_Click(object sender, RoutedEventArgs e) => AcceptAndClose();

    /// <summary>Close the dialog without updating.</summary>
    private void Dismiss_Click(object sender, RoutedEventArgs e) => Hide();
}
