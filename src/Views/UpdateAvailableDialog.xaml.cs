/*
 * Fills an update prompt from two versions and optional notes, collapses the notes block when it
 * is blank, and gives "Not now" the first focus; the click handlers then either accept and close
 * or only hide.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MeltaVik.Views;

// Tells the user that a newer version is available. "Not now" simply hides the
// dialog; "Update now" accepts and closes it.
public sealed partial class UpdateAvailableDialog : HostedDialog
{
    public UpdateAvailableDialog(System.Version currentVersion, System.Version latestVersion, string? releaseNotes)
    {
        InitializeComponent();

        // Give "Not now" the initial focus, both once it has loaded and once
        // the dialog has opened.
        void OnNotNowLoaded()
        {
            // Focus reports whether it succeeded, but the result is ignored because the Opened
            // hook tries again.
            _ = NotNowButton.Focus(FocusState.Programmatic);
        }

        void OnDialogOpened()
        {
            _ = NotNowButton.Focus(FocusState.Programmatic);
        }

        NotNowButton.Loaded += (_, _) => OnNotNowLoaded();
        Opened += (_, _) => OnDialogOpened();

        // Versions are shown as vMajor.Minor.Build.
        CurrentVersionText.Text = $"v{currentVersion.Major}.{currentVersion.Minor}.{Math.Max(0, currentVersion.Build)}";
        // Build is -1 when a version has only two parts, so version 2.1 shows as v2.1.0 rather
        // than v2.1.-1.
        LatestVersionText.Text = $"v{latestVersion.Major}.{latestVersion.Minor}.{Math.Max(0, latestVersion.Build)}";

        // Hide the release-notes section when there are no notes, so the
        // dialog doesn't show an empty gap.
        string notes = releaseNotes?.Trim() ?? string.Empty;
        // Trimming makes whitespace-only notes count as empty, so "  \n" collapses the section
        // just as null does.
        ReleaseNotesText.Text = notes;
        ReleaseNotesSection.Visibility = string.IsNullOrEmpty(notes)
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
    }

    private void UpdateNow_Click(object sender, RoutedEventArgs e) => AcceptAndClose();

    /// <summary>
    /// In the markup, both "Not now" and the ✕ button call this handler.
    /// </summary>
    private void Dismiss_Click(object sender, RoutedEventArgs e) => Hide();
}
