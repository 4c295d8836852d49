/*
 * Runs layout checks on the effects panel of a live window. Each Assert or Capture helper walks
 * the visual tree from a root element and compares measured sizes and positions against fixed
 * pixel expectations. It throws InvalidOperationException at the first mismatch and writes its
 * measurements as JSON into the _output folder. Configure must run first, because every writer
 * combines its paths with _output. SettleAsync is the shared wait between a UI change and its
 * inspection, and it also samples the foreground window into _focusViolation.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using MeltaVik.Controls;
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.ViewModels;
using MeltaVik.Views;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;

namespace MeltaVik.Diagnostics;

internal static partial class UiCaptureMode
{
    /// <summary>
    /// Only CheckFocus sets this, and nothing here clears it, so one sample in which this process
    /// owns the foreground keeps it true for the rest of the run.
    /// </summary>
    private static bool _focusViolation;
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern nint GetWindowLongPtrW(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern nint SetWindowLongPtrW(nint hwnd, int index, nint value);
    private static nint _hwnd;
    public static bool VerifyPlayback => false;

    /// <summary>
    /// The expected value is the tab index (0 crop, 1 adjustments, 2 text), and name prefixes both
    /// the JSON files and the error messages.
    /// </summary>
    private static void AssertEffectsNav(FrameworkElement root, int expected, string name)
    {
        // Sorts the three tabs into crop, adjustments, text order so their indices line up with
        // expected whatever order the tree holds them in.
        var tabs = root.Descendants().OfType<ToggleButton>()
            .Where(t => t.Name is "NavCrop" or "NavAdjustments" or "NavText")
            .OrderBy(t => t.Name == "NavCrop" ? 0 : t.Name == "NavAdjustments" ? 1 : 2).ToArray();
        // FindIndex returns -1 when no tab is checked, and that value fails the comparison below.
        int selected = Array.FindIndex(tabs, t => t.IsChecked == true);
        // Heights must equal 28 exactly. The message includes the scroller offset to show where
        // the panel sat when the wrong tab was selected.
        if (tabs.Length != 3 || selected != expected || tabs.Count(t => t.IsChecked == true) != 1 || tabs.Any(t => t.ActualHeight != 28))
            throw new InvalidOperationException($"Effects nav {name}: expected {expected}, selected {selected}, offset {root.Descendants().OfType<ScrollViewer>().Single(t => t.Name == "EffectsScroller").VerticalOffset}.");
        // Assumes each tab sits in a Grid whose parent is the Border rail; any other nesting
        // throws InvalidCastException.
        var rail = (Border)((Grid)tabs[0].Parent).Parent;
        var text = tabs[1].Descendants().OfType<TextBlock>().Single(t => t.Text == "Adjustments");
        // Reference padding comes from the Adjustments tab; for example, a 90-wide tab with a
        // 70-wide label gives 10 per side.
        double sidePadding = (tabs[1].ActualWidth - text.ActualWidth) / 2;
        // The cells file is written before the padding checks, so its measurements survive a
        // failure below.
        File.WriteAllText(Path.Combine(_output!, name + "-cells.json"), JsonSerializer.Serialize(tabs.Select(t => new
        {
            t.Name,
            t.ActualWidth,
            labelWidth = t.Descendants().OfType<TextBlock>().Single().ActualWidth,
            rootWidth = ((FrameworkElement)VisualTreeHelper.GetChild(t, 0)).ActualWidth
        })));
        // The rail must be 241 wide within 0.1, and every tab needs at least 8 of padding per
        // side, within 0.6 of the Adjustments padding.
        if (sidePadding < 8 || Math.Abs(rail.ActualWidth - 241) > 0.1 || tabs.Any(t =>
            { var label = t.Descendants().OfType<TextBlock>().Single(); var padding = (t.ActualWidth - label.ActualWidth) / 2; return padding < 8 || Math.Abs(padding - sidePadding) > 0.6; }))
            throw new InvalidOperationException($"Effects track: {rail.ActualWidth}, padding {sidePadding}.");
        var navGrid = (Grid)tabs[0].Parent;
        // Each width must be a whole pixel within .01, and no tab's right edge may pass the nav
        // grid's width.
        if (tabs.Any(t => Math.Abs(t.ActualWidth - Math.Round(t.ActualWidth)) > .01 || t.TransformToVisual(navGrid).TransformPoint(new()).X + t.ActualWidth > navGrid.ActualWidth + .01))
            throw new InvalidOperationException("Effects nav borders exceed the whole-pixel track.");
        var scroller = root.Descendants().OfType<ScrollViewer>().Single(t => t.Name == "EffectsScroller");
        var section = root.Descendants().OfType<StackPanel>().Single(t => t.Name == new[] { "CropSection", "AdjustmentsSection", "TextSection" }[expected]);
        var headingTop = section.TransformToVisual(scroller).TransformPoint(new()).Y;
        // Crop targets the top. Other sections target their heading's viewport top plus the
        // current offset, clamped to the scrollable range; a heading at 40 with offset 100 and max
        // 300 gives 140. The result is only logged.
        double target = Math.Clamp(expected == 0 ? 0 : headingTop + scroller.VerticalOffset, 0, scroller.ScrollableHeight);
        // The scroller must fill its parent's height within half a pixel and have no bottom
        // margin.
        double viewport = ((FrameworkElement)scroller.Parent).ActualHeight;
        if (Math.Abs(scroller.ActualHeight - viewport) > .5 || scroller.Margin.Bottom != 0)
            throw new InvalidOperationException("Effects viewport shortened: " + name + ".");
        var panel = root.Descendants().OfType<FiltersPanel>().Single();
        // The first row at or below the heading, with half a pixel of tolerance, must lie wholly
        // inside the viewport, measured in the same coordinates as headingTop.
        var firstRow = panel.AtomicRows().First(row => row.top >= headingTop - .5);
        if (firstRow.top < -.5 || firstRow.top + firstRow.height > scroller.ViewportHeight + .5)
            throw new InvalidOperationException("Effects heading and first control clipped: " + name + ".");
        File.WriteAllText(Path.Combine(_output!, name + "-nav.json"), JsonSerializer.Serialize(new
        {
            trackWidth = rail.ActualWidth,
            cellWidth = tabs[1].ActualWidth,
            labelWidth = text.ActualWidth,
            sidePadding,
            availableHeight = viewport,
            cells = tabs.Select(t => new { t.Name, t.ActualWidth, left = t.TransformToVisual(rail).TransformPoint(new()).X, right = t.TransformToVisual(rail).TransformPoint(new()).X + t.ActualWidth }).ToArray(),
            headingTop, offset = scroller.VerticalOffset, target, max = scroller.ScrollableHeight, viewport = scroller.ViewportHeight,
            topCut = panel.AtomicRows().Any(r => r.top < -.5 && r.top + r.height > .5),
            bottomCut = panel.AtomicRows().Any(r => r.top < scroller.ViewportHeight - .5 && r.top + r.height > scroller.ViewportHeight + .5)
        }));
    }

    /// <summary>
    /// Writes the panel's clipping report, then checks that every visible default slider draws its
    /// fill between the default tick and the thumb.
    /// </summary>
    private static void AssertEffectsRows(FrameworkElement root, string name)
    {
        var panel = root.Descendants().OfType<FiltersPanel>().Single();
        File.WriteAllText(Path.Combine(_output!, name + "-rows.json"), JsonSerializer.Serialize(panel.AssertNaturalClipping()));
        // Only sliders whose default lies above the minimum and that have a laid-out width are
        // checked.
        foreach (var slider in panel.Descendants().OfType<DefaultSlider>().Where(s => s.DefaultValue > s.Minimum && s.ActualWidth > 0))
        {
            bool visible = true;
            // Walks up through every UIElement ancestor; one non-visible ancestor skips the
            // slider.
            for (DependencyObject? e = slider; e is UIElement element; e = VisualTreeHelper.GetParent(e))
                visible &= element.Visibility == Visibility.Visible;
            if (!visible) continue;
            var canvas = slider.Descendants().OfType<Canvas>().Single();
            // The fill and the tick are told apart only by their heights, 2 and 8.
            var fill = canvas.Children.OfType<Rectangle>().Single(r => r.Height == 2);
            var tick = canvas.Children.OfType<Rectangle>().Single(r => r.Height == 8);
            var thumb = slider.Descendants().OfType<Thumb>().Single();
            // With the tick's left at 49.5, the reference point is 50; a thumb centre at 80 then
            // requires the fill to start at 50 and be 30 wide, within .6 each.
            double left = Canvas.GetLeft(tick) + .5;
            double center = thumb.TransformToVisual(canvas).TransformPoint(new()).X + thumb.ActualWidth / 2;
            if (Math.Abs(Canvas.GetLeft(fill) - Math.Min(left, center)) > .6 || Math.Abs(fill.Width - Math.Abs(center - left)) > .6)
                throw new InvalidOperationException("Default fill must join tick and thumb: " + slider.Name + ".");
        }
    }

    /// <summary>
    /// The screenshot is saved only after every header check passes, including IsEnabled matching
    /// expectEnabled.
    /// </summary>
    private static async Task CaptureEffectsResetAsync(FrameworkElement root, bool expectEnabled, string name)
    {
        var button = root.Descendants().OfType<Button>().Single(b => b.Name == "ResetAllEffectsButton");
        // The close button is the only other Button under the reset button's parent.
        var close = ((FrameworkElement)VisualTreeHelper.GetParent(button)).Descendants().OfType<Button>().Single(b => b != button);
        // Reset must be 30 high, match the close button's height, have no flyout, and have its
        // right edge 8 to the left of the close button.
        if (AutomationProperties.GetName(button) != "Reset all effects" || button.Content as string != "Reset all" ||
            button.Flyout != null || Math.Abs(button.ActualHeight - 30) > .1 || Math.Abs(button.ActualHeight - close.ActualHeight) > .1 ||
            Math.Abs(close.TransformToVisual(root).TransformPoint(new()).X - button.TransformToVisual(root).TransformPoint(new()).X - button.ActualWidth - 8) > .1 ||
            button.IsEnabled != expectEnabled)
            throw new InvalidOperationException("Effects header reset must be visible, match close height and reflect defaults.");
        await SaveAsync(root, name);
    }

    private static async Task AssertEffectsResetConfirmationAsync(FrameworkElement root, FiltersViewModel filters, string palette)
    {
        // Precondition: the loop below dirties effects itself and expects each accepted reset to
        // return to this state.
        if (filters.HasEffectsToReset) throw new InvalidOperationException("Reset capture must start at defaults.");
        await filters.ResetAllAsync();
        // Six rounds run: each kind is dirtied, then cancelled once and accepted once. An accepted
        // round clears everything, so the next kind starts clean.
        foreach (var kind in new[] { "adjustments", "crop", "text" })
        foreach (var accept in new[] { false, true })
        {
            // Only the text kind adds an overlay; it is remembered so the cancel round can confirm
            // it survives.
            if (kind == "text") filters.AddTextCommand.Execute(null);
            var overlay = filters.SelectedText;
            // Adjustments sets only saturation, crop only the crop rectangle, and text sets both
            // plus the overlay.
            if (kind != "crop") filters.Preset.Saturation = 1.2;
            if (kind != "adjustments") filters.Crop.SetRect(.1, .1, .8, .8);
            // Deliberately not awaited: the task must still be pending while the dialog is
            // inspected, and the IsCompleted check below enforces this.
            var resetting = filters.ResetAllAsync();
            await SettleAsync();
            // Searches each open popup's child and its descendants for exactly one MessageDialog.
            var dialog = VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot)
                .SelectMany(p => p.Child.Descendants().Prepend(p.Child)).OfType<MessageDialog>().Single();
            var buttons = dialog.Descendants().OfType<Button>().ToArray();
            var affirmative = buttons.Single(b => b.Name == "AffirmativeButton");
            var negative = buttons.Single(b => b.Name == "NegativeButton");
            if (affirmative.Content as string != "Reset" || negative.Content as string != "Cancel" ||
                affirmative.ActualHeight != 36 || negative.ActualHeight != 36 || resetting.IsCompleted)
                throw new InvalidOperationException("Reset confirmation controls changed.");
            await SaveAsync(root, $"{palette}-03f-effects-reset-confirm-{kind}-{(accept ? "accept" : "cancel")}");
            // Enter answers the dialog with the affirmative button and Escape with the negative
            // one.
            dialog.HandleDialogKey(accept ? VirtualKey.Enter : VirtualKey.Escape);
            await resetting;
            // After accepting, nothing may remain to reset and no text may be selected. After
            // cancelling, effects must remain and a created overlay must still be listed.
            if (accept ? filters.HasEffectsToReset || filters.SelectedText != null
                       : !filters.HasEffectsToReset || overlay != null && !filters.TextOverlays.Contains(overlay))
                throw new InvalidOperationException("Reset confirmation did not preserve or clear effects.");
        }
    }

    /// <summary>
    /// Sets a public property by reflection; an unknown name throws NullReferenceException, and a
    /// value of the wrong type throws ArgumentException.
    /// </summary>
    private static void SetFixture(object vm, string property, object? value)
        => vm.GetType().GetProperty(property)!.SetValue(vm, value);

    private static void CheckFocus()
    {
        // Compares the process that owns the current foreground window with this process.
        GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
        if (pid == Environment.ProcessId) _focusViolation = true;
    }

    private static async Task SettleAsync()
    {
        // Fixed 220 ms wait for layout and popups to catch up, followed by a focus sample after
        // every wait.
        await Task.Delay(220);
        CheckFocus();
    }
}
