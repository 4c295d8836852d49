/*
 * Fills the recovery prompt and reports which choice the user made. The constructor shows the file
 * name and two optional caption lines, and the static formatters build those captions from a save
 * time and a segment list. Restore calls AcceptAndClose. Discard sets Discarded and hides the
 * prompt, and the close button only hides it, leaving Discarded false.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using MeltaVik.Models;
using MeltaVik.Services;

namespace MeltaVik.Views;

public sealed partial class RestoreSessionDialog : HostedDialog
{
    public RestoreSessionDialog(string fileName, string? savedText = null, string? summaryText = null)
    {
        InitializeComponent();
        // Also feeds the tooltip, which shows the untrimmed name.
        RecoveryFileNameText.Text = fileName;
        Show(RecoverySavedText, savedText);
        Show(RecoverySummaryText, summaryText);
    }

    /// <summary>
    /// A null or empty caption collapses its block, so no blank row takes up space.
    /// </summary>
    private static void Show(TextBlock block, string? text)
    {
        block.Text = text ?? "";
        block.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// "Saved 14:32" / "Saved yesterday 22:14" / "Saved Mar 3 09:40".
    /// </summary>
    public static string? FormatSaved(DateTime? saved, DateTime now)
    {
        if (saved is not DateTime at) return null;
        // This counts calendar days, not elapsed hours: a save at 23:50 seen at 00:10 gives 1, so
        // it reads "yesterday". A future save gives zero or less and shows only the time.
        int days = (now.Date - at.Date).Days;
        string time = at.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture);
        if (days <= 0) return "Saved " + time;
        if (days == 1) return "Saved yesterday " + time;
        return $"Saved {at:MMM d} {time}";
    }

    /// <summary>
    /// "5 segments, 4:31". Falls back to the whole-file runtime as a
    /// single segment when there is no segment table to summarise.
    /// </summary>
    public static string? FormatSummary(
        IReadOnlyList<SegmentSnapshot>? segments, double fallbackSeconds)
    {
        int count;
        double seconds;
        if (segments is { Count: > 0 })
        {
            count = segments.Count;
            // Segments whose out point is before their in point count as zero instead of
            // subtracting from the total.
            seconds = segments.Sum(s => Math.Max(0, s.SourceOutSeconds - s.SourceInSeconds));
        }
        else if (fallbackSeconds > 0)
        {
            count = 1;
            seconds = fallbackSeconds;
        }
        else return null;

        // Seconds are rounded before splitting: 271.4 gives "4:31", and 3725 gives "1:02:05".
        var runtime = TimeSpan.FromSeconds(Math.Round(seconds));
        string length = runtime.TotalHours >= 1
            ? $"{(int)runtime.TotalHours}:{runtime.Minutes:00}:{runtime.Seconds:00}"
            : $"{runtime.Minutes}:{runtime.Seconds:00}";
        return $"{count} {(count == 1 ? "segment" : "segments")}, {length}";
    }

    void Restore_Click(object sender, RoutedEventArgs e) => AcceptAndClose();

    public bool Discarded { get; private set; }

    void Close_Click(object sender, RoutedEventArgs e) => Hide();

    void Discard_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set before Hide so the caller can read it once the prompt closes.
        Discarded = true;
        Hide();
    }
}
