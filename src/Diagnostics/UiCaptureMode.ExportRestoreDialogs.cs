/*
 * Drives the export and restore-session dialogs into set states, measures their controls, throws
 * InvalidOperationException when a layout or behaviour rule fails, and writes screenshots and JSON
 * measurements under _output. Controls are found through Descendants by Name or visible text with
 * Single, so a missing or duplicated match throws before any check runs. Steps that change a
 * visual state await SettleAsync before SaveAsync so the capture shows the new state, then put the
 * control back in a resting state for later captures. The Describe helpers return anonymous
 * objects that serialize to size and position records.
 */
#pragma warning disable WMC0112
namespace MeltaVik.Diagnostics;

using System.Text;
using System.Text.Json;
using MeltaVik.Controls;
using MeltaVik.ViewModels;
using MeltaVik.Views;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Button = Microsoft.UI.Xaml.Controls.Button;

internal static partial class UiCaptureMode
{
    private static bool IsDialogActionButton(Button b)
    {
        return b.Name == "AffirmativeButton" || b.Name == "NegativeButton";
    }

    /// <summary>
    /// Uses default string equality, so the check is case-sensitive: with valid {"dark"}, "Dark"
    /// counts as unknown.
    /// </summary>
    private static bool IsUnknownPalette(string[] valid, string p) => !valid.Contains(p);

    /// <summary>
    /// Pins the window to the work area's top-left corner and clamps each side to the work area, so
    /// a 1100x700 request on a 1280x680 work area becomes 1100x680; a size can shrink here but
    /// never grow.
    /// </summary>
    private static void ResizeWithinWorkArea(MainWindow window, DisplayArea display, int w, int h)
    {
        window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            display.WorkArea.X, display.WorkArea.Y, Math.Min(w, display.WorkArea.Width), Math.Min(h, display.WorkArea.Height)));
    }

    /// <summary>
    /// Expects the advanced section to be open already: the panel must be visible and at least 100
    /// px tall. The label's left edge must sit 8 px (±0.1) right of the toggle's left edge, and the
    /// toggle must not start left of MainScrollViewer. For example, a toggle at X=24 with its label
    /// at 32 gives an inset of 8 and passes.
    /// </summary>
    private static async Task AssertAdvancedSectionAsync(FrameworkElement root, string palette, ContentDialog d)
    {
        StackPanel panel = Descendants(d).OfType<StackPanel>().Single(p => p.Name == "AdvancedPanel");
        if (panel.Visibility != Visibility.Visible || panel.ActualHeight < 100)
            throw new InvalidOperationException("Advanced section did not expand.");
        ToggleButton toggle = Descendants(d).OfType<ToggleButton>().Single(t => t.Name == "AdvancedToggle");
        if (Descendants(d).OfType<Border>().Any(b => b.Name == "AdvancedSeparator"))
            throw new InvalidOperationException("Advanced separator must stay removed.");
        // All bounds here are in dialog coordinates, so the toggle, its label and the scroll
        // viewer are compared in the same space.
        Rect toggleBounds = toggle.TransformToVisual(d).TransformBounds(new Rect(0, 0, toggle.ActualWidth, toggle.ActualHeight));
        TextBlock label = Descendants(toggle).OfType<TextBlock>().Single(t => t.Text == "Advanced");
        Rect labelBounds = label.TransformToVisual(d).TransformBounds(new Rect(0, 0, label.ActualWidth, label.ActualHeight));
        double inset = labelBounds.X - toggleBounds.X;
        double scrollLeft = Descendants(d).OfType<ScrollViewer>().Single(s => s.Name == "MainScrollViewer")
            .TransformToVisual(d).TransformPoint(default).X;
        if (toggleBounds.X < scrollLeft || Math.Abs(inset - 8) > 0.1)
            throw new InvalidOperationException($"Advanced label inset changed: {inset}.");
        File.WriteAllText(Path.Combine(_output, palette + "-advanced-edges.json"), JsonSerializer.Serialize(new
        {
            toggleLeft = toggleBounds.X,
            toggleWidth = toggleBounds.Width,
            labelLeft = labelBounds.X,
            inset
        }));
        // GoToState returns false when the template has no such state, which ends the run.
        // Afterwards the toggle goes back to Checked to match the expanded panel.
        if (!VisualStateManager.GoToState(toggle, "CheckedPointerOver", false))
            throw new InvalidOperationException("Advanced hover state unavailable.");
        await SettleAsync();
        await SaveAsync(root, palette + "-04-export-advanced-hover", 1);
        VisualStateManager.GoToState(toggle, "Checked", false);
    }

    /// <summary>
    /// Expects the collapsed layout in the small window, so ScrollableHeight must be exactly 0.
    /// </summary>
    private static async Task AssertSmallExportAsync(FrameworkElement root, MainViewModel vm, string palette, ContentDialog d)
    {
        StackPanel advanced = Descendants(d).OfType<StackPanel>().Single(p => p.Name == "AdvancedPanel");
        ScrollViewer scroller = Descendants(d).OfType<ScrollViewer>().Single(s => s.Name == "MainScrollViewer");
        if (advanced.Visibility != Visibility.Collapsed || scroller.ScrollableHeight > 0)
            throw new InvalidOperationException($"Collapsed export must fit 1100x700 without scrolling ({scroller.ScrollableHeight}).");
        await AssertExportBoundsAsync(root, d, vm, palette + "-small");
        NumericValue numeric = Descendants(d).OfType<NumericValue>().Single(n => n.TargetSlider?.Name == "CrfSlider");
        // The edit is opened before the text is replaced, and Finish(true) must return false for
        // 999, meaning the value was not accepted.
        numeric.BeginCaptureEdit();
        Descendants(numeric).OfType<TextBox>().Single().Text = "999";
        if (numeric.Finish(true))
            throw new InvalidOperationException("CRF accepted invalid input.");
        await SettleAsync();
        await SaveAsync(root, palette + "-04a-export-small-invalid", 1);
        AssertNumericError(numeric, root, palette + "-crf-small");
        Button primary = Descendants(d).OfType<Button>().Single(b => b.Name == "ExportPrimaryButton");
        TextBlock delivery = Descendants(d).OfType<TextBlock>().Single(t => t.Text == "Delivery");
        // Both positions are in root coordinates. The check passes only if the primary button is
        // disabled, its bottom fits inside the root, and the Delivery heading lies between the
        // root's top and that bottom.
        double primaryBottom = primary.TransformToVisual(root).TransformPoint(default).Y + primary.ActualHeight;
        double deliveryTop = delivery.TransformToVisual(root).TransformPoint(default).Y;
        if (primary.IsEnabled || primaryBottom > root.ActualHeight || deliveryTop < 0 || deliveryTop > primaryBottom)
            throw new InvalidOperationException("Invalid export must fit the small viewport.");
        // The edit is finished with false only after the checks, so the captured state still shows
        // the rejected input.
        numeric.Finish(false);
    }

    private static async Task AssertPresetValuesAsync(FrameworkElement root, string palette, ContentDialog d)
    {
        Button help = Descendants(d).OfType<Button>().Single(b => b.Name == "PresetEncodingHelpButton");
        // Exact size comparison: 32x32 with a flyout attached, or the run fails.
        if (help.ActualWidth != 32 || help.ActualHeight != 32 || help.Flyout is null)
            throw new InvalidOperationException("Preset encoding help must match the manual header.");
        Grid summary = Descendants(d).OfType<Grid>().Single(g => g.Name == "PresetSummary");
        // Column-1 text blocks of the summary; the first two are the Format and Quality values
        // named in the JSON rows below.
        TextBlock[] values = summary.Children.OfType<TextBlock>().Where(t => Grid.GetColumn(t) == 1).ToArray();
        Grid audioRow = ((StackPanel)summary.Parent).Children.OfType<Grid>()
            .Single(g => g.Children.OfType<TextBlock>().Any(t => t.Text == "Audio"));
        Grid uploadRow = (Grid)Descendants(d).OfType<TextBlock>().Single(t => t.Text == "Upload provider").Parent;
        Grid encodeRow = (Grid)Descendants(d).OfType<TextBlock>().Single(t => t.Text == "Encode").Parent;
        FrameworkElement[] cells =
        {
            values[0],
            values[1],
            audioRow.Children.OfType<ToggleButton>().Single(),
            uploadRow.Children.OfType<ComboBox>().Single(),
            encodeRow.Children.OfType<ToggleButton>().Single()
        };
        // All five cells must share one X within 0.1 px. The pitch comes from the first two rows
        // and must be 38 ±0.1, so Y values of 200 and 238 pass. The summary must also contain no
        // FontIcon.
        Point[] positions = cells.Select(f => f.TransformToVisual(root).TransformPoint(default)).ToArray();
        double pitch = positions[1].Y - positions[0].Y;
        if (positions.Any(p => Math.Abs(p.X - positions[0].X) > 0.1) || Math.Abs(pitch - 38) > 0.1
            || Descendants(summary).OfType<FontIcon>().Any())
            throw new InvalidOperationException("Preset values must align without locks and retain 38px pitch.");
        File.WriteAllText(Path.Combine(_output, palette + "-preset-values.json"), JsonSerializer.Serialize(new
        {
            pitch,
            rows = new[] { "Format", "Quality", "Audio", "Upload provider", "Encode" }
                .Select((row, i) => new { row, x = positions[i].X, y = positions[i].Y })
        }), new UTF8Encoding(false));
        // With animations off, one settle is enough for the flyout to be fully open when it is
        // read and captured.
        help.Flyout.AreOpenCloseAnimationsEnabled = false;
        help.Flyout.ShowAt(help, new FlyoutShowOptions { ShowMode = FlyoutShowMode.Transient });
        await SettleAsync();
        // Single requires exactly one open FlyoutPresenter among the popups of this XamlRoot.
        FlyoutPresenter presenter = VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot)
            .Select(p => p.Child).OfType<FlyoutPresenter>().Single();
        if (Descendants(presenter).OfType<TextBlock>().First().Text != "Discord preset sets format and quality.")
            throw new InvalidOperationException("Preset explanation must lead its click flyout.");
        await SaveAsync(root, palette + "-04c-export-upload-help", 1);
        help.Flyout.Hide();
    }

    /// <summary>
    /// Item1 is the row's top, with a 0.5 px tolerance: a top of 99.6 against a text top of 100
    /// still counts as below.
    /// </summary>
    private static bool IsBelowText(ValueTuple<double, double> row, double textTop) => row.Item1 >= textTop - 0.5;

    private static async Task SaveDisabledExportAsync(FrameworkElement root, string palette, ValueTuple<int, int> viewport, ContentDialog d)
    {
        Descendants(d).OfType<Button>().Single(b => b.Name == "ExportPrimaryButton").IsEnabled = false;
        // The viewport width goes into the file name, so (1100, 700) for palette "dark" saves
        // "dark-r64-export-disabled-1100".
        await SaveAsync(root, $"{palette}-r64-export-disabled-{viewport.Item1}", 1);
    }

    private static async Task DismissRestoreAsync(FrameworkElement root, string palette, bool discard, ContentDialog d)
    {
        // Before Discard is invoked, its hover and pressed states are forced and captured, then it
        // is reset to Normal.
        if (discard)
        {
            Button danger = Descendants(d).OfType<Button>().Single(b => b.Content as string == "Discard");
            foreach (string state in new[] { "PointerOver", "Pressed" })
            {
                if (!VisualStateManager.GoToState(danger, state, false))
                    throw new InvalidOperationException("Discard state unavailable.");
                await SettleAsync();
                await SaveAsync(root, palette + "-09-restore-discard-" + state, 1);
            }
            VisualStateManager.GoToState(danger, "Normal", false);
        }
        Button dismiss = Descendants(d).OfType<Button>()
            .Single(b => discard ? b.Content as string == "Discard" : AutomationProperties.GetName(b) == "Close");
        ((IInvokeProvider)new ButtonAutomationPeer(dismiss).GetPattern(PatternInterface.Invoke)).Invoke();
        // This cast throws InvalidCastException if d is not a RestoreSessionDialog. Either way the
        // dialog must not report Accepted, and Discarded must match the requested path.
        var restore = (RestoreSessionDialog)d;
        if (restore.Accepted || restore.Discarded != discard)
            throw new InvalidOperationException("Restore dismissal must preserve recovery unless Discard is chosen.");
    }

    private static TypedEventHandler<ContentDialog, ContentDialogOpenedEventArgs> CompleteOnOpened(TaskCompletionSource opened)
        => (_, _) => opened.TrySetResult();

    private static object DescribeButton(FrameworkElement root, string key)
    {
        // The cast throws if the named element is not a Button, and a missing name fails at the
        // first member access.
        var button = (Button)root.FindName(key);
        return new
        {
            key,
            button.ActualWidth,
            button.ActualHeight,
            x = button.TransformToVisual(root).TransformPoint(default).X
        };
    }

    private static bool IsFocusSlider(Slider s, string focusSlider) => s.Name == focusSlider;

    private static object DescribeButtonHeight(FrameworkElement root, ButtonBase b)
    {
        return new
        {
            name = AutomationProperties.GetName(b),
            b.ActualHeight,
            renderedHeight = b.TransformToVisual(root).TransformBounds(new Rect(0, 0, b.ActualWidth, b.ActualHeight)).Height
        };
    }

    private static object DescribeLayout(FrameworkElement root, FrameworkElement e)
    {
        return new
        {
            e.Name,
            e.ActualWidth,
            e.ActualHeight,
            e.DesiredSize,
            x = e.TransformToVisual(root).TransformPoint(default).X,
            y = e.TransformToVisual(root).TransformPoint(default).Y
        };
    }

    private static bool IsResizedRectangle(Microsoft.UI.Xaml.Shapes.Rectangle r, Canvas canvas)
        => Math.Abs(r.Width - canvas.Width) > 0.5;
}
