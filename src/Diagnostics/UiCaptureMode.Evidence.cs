/*
 * Measures the rendered editor and its dialogs against fixed layout rules, throwing
 * InvalidOperationException as soon as a measurement breaks one. Each probe locates controls by
 * name, style resource or content, converts their origins into root coordinates with
 * TransformToVisual, and compares positions, sizes and styles. Passing probes return or write
 * positional evidence records, serialized with JsonSerializer into files under _output named by
 * palette. The feedback probe mutates the view model in a fixed order and awaits SettleAsync
 * between steps, so each check reads the layout that follows that change.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using MeltaVik.Models;
using MeltaVik.ViewModels;
using MeltaVik.Views;
using AutomationProperties = Microsoft.UI.Xaml.Automation.AutomationProperties;

namespace MeltaVik.Diagnostics;

internal static partial class UiCaptureMode
{
    /// <summary>
    /// Positional record parameters become the JSON property names exactly as written, so renaming
    /// one changes the keys in the evidence files.
    /// </summary>
    private record ClipLabelEvidence(double topGap, double bottomGap, double labelHeight, double clipHeight, double timelineHeight);
    private record ExportFooterColumnEvidence(string label, string value, double fontSize, ushort weight, string fontFamily, string color, double x, double labelY, double valueY, double valueCenter);
    private record FeedbackReadinessEvidence(double beforeX, double beforeY, double afterX, double afterY, double sendHeight, double cancelHeight, double hintFontSize);
    private record UpdateGutterEvidence(double gap, double notesWidth, double ScrollableHeight);

    #region Editor and timeline

    /// <summary>
    /// Picks the TextBlock at left 6 (First throws if none) and takes padding as its top minus 3.
    /// For example, label top 7, height 16 and waveform top 27 give padding 4 and below 4, which
    /// passes only if the clip is exactly 93 high.
    /// </summary>
    private static ClipLabelEvidence CaptureClipLabels(Canvas clip, TimelineView timeline)
    {
        var label = clip.Children.OfType<TextBlock>().First(t => Canvas.GetLeft(t) == 6);
        var waveform = clip.Children.OfType<Image>().First();
        var padding = Canvas.GetTop(label) - 3;
        var below = Canvas.GetTop(waveform) - Canvas.GetTop(label) - label.ActualHeight;
        if (padding < 2 || below < 2 || clip.ActualHeight != 93)
        {
            throw new InvalidOperationException("Clip label padding is too tight.");
        }
        return new ClipLabelEvidence(padding, below, label.ActualHeight, clip.ActualHeight, timeline.ActualHeight);
    }

    /// <summary>
    /// Both the main view model and the timeline's DataContext must report no media, and the cast
    /// throws if that DataContext is not a TimelineViewModel.
    /// </summary>
    private static Task AssertEmptyEditorAsync(ContentDialog dialog, MainViewModel vm, TimelineView timeline)
    {
        if (vm.HasMedia || ((TimelineViewModel)timeline.DataContext).HasMedia)
        {
            throw new InvalidOperationException("No-media warning requires an empty editor.");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies the seven-item tuple and replaces only the sixth item, so the item order must stay in
    /// step with every caller.
    /// </summary>
    private static (TimeSpan, TimeSpan, ClipProject, string, string, ObservableCollection<ClipSegment>, double) WithSegments(
        (TimeSpan, TimeSpan, ClipProject, string, string, ObservableCollection<ClipSegment>, double) context,
        ObservableCollection<ClipSegment> trimmed)
        => (context.Item1, context.Item2, context.Item3, context.Item4, context.Item5, trimmed, context.Item7);

    /// <summary>
    /// True when the swatch's accessible name differs from colorNames[i], or when its item status
    /// is not "Selected" for the swatch whose Tag matches the selected text color ignoring case and
    /// empty for every other swatch.
    /// </summary>
    private static bool SwatchStateDiffers(Button b, int i, string[] colorNames, MainViewModel vm)
        => AutomationProperties.GetName(b) != colorNames[i]
            || AutomationProperties.GetItemStatus(b) != (string.Equals((string)b.Tag, vm.Filters.SelectedText.Color, StringComparison.OrdinalIgnoreCase) ? "Selected" : "");

    #endregion

    #region Dialog and update evidence

    /// <summary>
    /// Y of the element's top-left corner in root coordinates.
    /// </summary>
    private static double Top(FrameworkElement e, FrameworkElement root)
        => e.TransformToVisual(root).TransformPoint(new Point()).Y;

    /// <summary>
    /// X of the element's right edge in root coordinates, its origin plus ActualWidth.
    /// </summary>
    private static double Right(FrameworkElement e, FrameworkElement root)
    {
        return e.TransformToVisual(root).TransformPoint(new Point()).X + e.ActualWidth;
    }

    /// <summary>
    /// CrfSlider pairs with CrfCaptions, and every other slider name maps to BitrateCaptions.
    /// </summary>
    private static bool IsCaptionsFor(Grid g, Slider slider)
        => g.Name == (slider.Name == "CrfSlider" ? "CrfCaptions" : "BitrateCaptions");

    /// <summary>
    /// Row 0 holds the label and row 1 the value in the given column, and Single throws on zero or
    /// several matches. The value center is its top plus half its height, so a value at Y 40 that
    /// is 20 high gives 50, and the foreground cast throws for any brush that is not a
    /// SolidColorBrush.
    /// </summary>
    private static ExportFooterColumnEvidence CaptureExportFooterColumn(Grid columns, FrameworkElement root, int column)
    {
        TextBlock Cell(int row) =>
            columns.Children.OfType<TextBlock>()
                .Single(t => Grid.GetColumn(t) == column && Grid.GetRow(t) == row);
        var label = Cell(0);
        var value = Cell(1);
        var labelOrigin = label.TransformToVisual(root).TransformPoint(new Point());
        var valueOrigin = value.TransformToVisual(root).TransformPoint(new Point());
        if (Math.Abs(labelOrigin.X - valueOrigin.X) > 0.1 || valueOrigin.Y < labelOrigin.Y + label.ActualHeight || !ReferenceEquals(label.Style, Application.Current.Resources["MetaText"]))
        {
            throw new InvalidOperationException("Export footer columns must align labels and values.");
        }
        return new ExportFooterColumnEvidence(label.Text, value.Text, value.FontSize, value.FontWeight.Weight, value.FontFamily.Source, ((SolidColorBrush)value.Foreground).Color.ToString(), labelOrigin.X, labelOrigin.Y, valueOrigin.Y, valueOrigin.Y + value.ActualHeight / 2);
    }

    /// <summary>
    /// Returns twelve numbers, X, Y, width and height for the layout grid, the title and the
    /// primary button in that order, so readers index the result by position.
    /// </summary>
    private static double[] CaptureDialog(ContentDialog dialog, FrameworkElement root)
    {
        var layout = Descendants(dialog).OfType<Grid>().Single(g => g.Name == "DialogLayout");
        var title = Descendants(dialog).OfType<TextBlock>().Single(t => ReferenceEquals(t.Style, Application.Current.Resources["DialogTitleText"]));
        var primary = Descendants(dialog).OfType<Button>().Single(b => b.Name == "ExportPrimaryButton");
        return new FrameworkElement[] { layout, title, primary }.SelectMany(e =>
        {
            var origin = e.TransformToVisual(root).TransformPoint(new Point());
            return new[] { origin.X, origin.Y, e.ActualWidth, e.ActualHeight };
        }).ToArray();
    }

    /// <summary>
    /// The gutter is the scrollbar's left edge minus the notes' right edge: text at X 24 and 400
    /// wide with the bar at X 436 gives 12. The check requires overflowing notes and no right
    /// padding on the viewer or its panel, and it writes the evidence before settling.
    /// </summary>
    private static async Task SettleUpdateNotesAsync(ContentDialog dialog, FrameworkElement root, string palette)
    {
        var notes = Descendants(dialog).OfType<TextBlock>().Single(t => t.Name == "ReleaseNotesText");
        var scroll = Descendants(dialog).OfType<ScrollViewer>().Single(s => s.Content is StackPanel panel && panel.Children.Contains(notes));
        var bar = Descendants(scroll).OfType<Microsoft.UI.Xaml.Controls.Primitives.ScrollBar>().Single(b => b.Orientation == Orientation.Vertical);
        var textOrigin = notes.TransformToVisual(root).TransformPoint(new Point());
        var barOrigin = bar.TransformToVisual(root).TransformPoint(new Point());
        var gutter = barOrigin.X - textOrigin.X - notes.ActualWidth;
        if (scroll.ScrollableHeight <= 0 || scroll.Padding.Right != 0 || ((StackPanel)scroll.Content).Padding.Right != 0)
        {
            throw new InvalidOperationException("Release notes scrollbar must overlay the equal content gaps.");
        }
        File.WriteAllText(Path.Combine(_output, palette + "-update-gutter.json"), JsonSerializer.Serialize(new UpdateGutterEvidence(gutter, notes.ActualWidth, scroll.ScrollableHeight)));
        await SettleAsync();
    }

    /// <summary>
    /// Compares instances, not values, so an equal but rebuilt settings object does not count as
    /// reopened.
    /// </summary>
    private static bool IsReopened(ExportSettings settings, MainViewModel vm)
        => ReferenceEquals(settings, vm.Export.Settings);

    #endregion

    #region Feedback evidence

    /// <summary>
    /// First checks the resting hint text, size, brush instance and vertical centering, and that
    /// Send is disabled and as tall as Cancel. It then sets the subject alone and the body last,
    /// and the Send origin after both must equal the first one exactly.
    /// </summary>
    private static async Task VerifyFeedbackAsync(ContentDialog dialog, MainViewModel vm, FrameworkElement root, string palette)
    {
        var hint = (TextBlock)dialog.FindName("RequiredFieldsHint");
        var send = Descendants(dialog).OfType<Button>().Single(b => b.Content as string == "Send");
        var cancel = Descendants(dialog).OfType<Button>().Single(b => b.Content as string == "Cancel");
        static double Center(FrameworkElement e, FrameworkElement root) =>
            e.TransformToVisual(root).TransformPoint(new Point()).Y + e.ActualHeight / 2;
        var origin = send.TransformToVisual(root).TransformPoint(new Point());
        if (hint.Text != "Add a subject and description" || send.IsEnabled || hint.FontSize != 12 || !ReferenceEquals(hint.Foreground, Application.Current.Resources["TextSecondary"]) || Math.Abs(Center(hint, root) - Center(send, root)) > 0.1 || send.ActualHeight != cancel.ActualHeight)
        {
            throw new InvalidOperationException("Feedback resting hint or footer alignment changed.");
        }
        // A subject without a body must leave Send disabled and the hint visible.
        vm.Feedback.Subject = "Capture fixture";
        await SettleAsync();
        if (send.IsEnabled || hint.Text.Length == 0)
        {
            throw new InvalidOperationException("Feedback description must be required.");
        }
        vm.Feedback.Body = "Capture fixture";
        await SettleAsync();
        var after = send.TransformToVisual(root).TransformPoint(new Point());
        if (!send.IsEnabled || hint.Text.Length != 0 || origin != after)
        {
            throw new InvalidOperationException("Feedback readiness must clear the hint without moving buttons.");
        }
        // The screenshot is taken only after every readiness check has passed.
        await SaveAsync(root, palette + "-06b-feedback-ready", 1);
        File.WriteAllText(Path.Combine(_output, palette + "-feedback-hint.json"), JsonSerializer.Serialize(new FeedbackReadinessEvidence(origin.X, origin.Y, after.X, after.Y, send.ActualHeight, cancel.ActualHeight, hint.FontSize)));
    }

    #endregion
}
