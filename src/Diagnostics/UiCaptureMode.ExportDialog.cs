/*
 * Drives the export dialog through its states for one palette, saving screenshots and JSON
 * measurements and throwing InvalidOperationException at the first design check that fails. A
 * single async method walks a fixed order: disclosure spacing, duration and tooltip text,
 * swatches, focus and flyout captures, a trimmed timeline, the CRF numeric entry, the quality-mode
 * dropdown, CBR bitrate entry and a long output name. Each step that changes shared state restores
 * it in a finally block. This lets later steps and later palettes start from the dialog's normal
 * settings. Output files go under _output with the palette name as prefix, so each theme keeps its
 * own set.
 */
using System.Globalization;
using System.Text.Json;
using MeltaVik.Controls;
using MeltaVik.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace MeltaVik.Diagnostics;

internal static partial class UiCaptureMode
{
    /// <summary>
    /// Needs the export dialog already open inside root, because every lookup uses Single, which
    /// throws if a named part is missing or appears twice. The palette string only prefixes the
    /// output files.
    /// </summary>
    private static async Task MeasureExportDialogAsync(FrameworkElement root, ContentDialog dialog, ViewModels.MainViewModel vm, string palette)
    {
        var toggle = dialog.Descendants().OfType<ToggleButton>().Single(t => t.Name == "AdvancedToggle");
        var title = toggle.Descendants().OfType<ContentPresenter>().Single();
        var icon = toggle.Descendants().OfType<FontIcon>().Single(t => t.Name == "Chevron");
        var titleBounds = LayoutInformation.GetLayoutSlot(title);
        var iconBounds = LayoutInformation.GetLayoutSlot(icon);
        // The gap is the horizontal distance from the title's layout slot to the chevron's slot.
        // For example, a title ending at 120 and a chevron at 128 give 8, which is the only value
        // accepted within 0.1.
        var gap = iconBounds.X - titleBounds.Right;
        var toggleWidth = toggle.ActualWidth;
        File.WriteAllText(Path.Combine(_output, palette + "-advanced.json"), JsonSerializer.Serialize(new { gap, width = toggleWidth }));
        if (Math.Abs(gap - 8) > 0.1 || toggleWidth < 500) throw new InvalidOperationException($"Advanced disclosure spacing changed: {gap}/{toggleWidth}.");
        await AssertExportBoundsAsync(root, dialog, vm, palette + "-normal");
        var timeText = dialog.Descendants().OfType<TextBlock>().Single(t => t.Name == "OutputDurationText");
        var help = dialog.Descendants().OfType<Button>().Single(b => b.Name == "EncodingHelpButton");
        // The style is compared by reference, so an equal but separate Style object fails just as
        // a different style would.
        if (timeText.Style != Application.Current.Resources["ValueText"] ||
            !dialog.Descendants().OfType<TextBlock>().Any(t => t.Text == "Duration") ||
            ToolTipService.GetToolTip(help) as string != "About encoding settings")
            throw new InvalidOperationException("Export duration or encoding tooltip changed.");
        // Swatches are found as buttons whose Tag is a string starting with '#'. They are matched
        // to the names by position in tree order, so reordering them fails the check even if all
        // five names are present.
        var colors = root.Descendants().OfType<Button>().Where(b => b.Tag is string s && s.StartsWith('#')).ToArray();
        var names = new[] { "White", "Black", "Yellow", "Red", "Cyan" };
        if (colors.Length != names.Length || colors.Where((b, i) => b.AccessKey != names[i] || Microsoft.UI.Xaml.Automation.AutomationProperties.GetItemStatus(b) != (i == 0 ? "Selected" : "")).Any())
            throw new InvalidOperationException("Color swatch names or selected status are incorrect.");
        foreach (var scale in new[] { 1.25, 1.5 })
            await SaveAsync(root, $"{palette}-04-export-render-{scale * 100:0}", scale);
        dialog.Descendants().OfType<TextBox>().Single(t => t.Name == "ExportNameInput").Focus(FocusState.Keyboard);
        await SettleAsync();
        await SaveAsync(root, palette + "-04-export-name-focused", 1.0);
        var encodingButton = dialog.Descendants().OfType<Button>().Single(b => b.Name == "EncodingHelpButton");
        // With animations off, the flyout opens straight to its final state, so the capture after
        // settling does not catch a half-shown flyout.
        encodingButton.Flyout.AreOpenCloseAnimationsEnabled = false;
        encodingButton.Flyout.ShowAt(encodingButton, new FlyoutShowOptions { ShowMode = Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowMode.Transient });
        try
        {
            await SettleAsync();
            var popups = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot).Select(p => p.Child);
            var flyout = popups.OfType<FlyoutPresenter>().Single();
            var flyoutImage = new RenderTargetBitmap();
            // Renders the presenter's first visual child. A zero pixel width or height means
            // nothing was drawn, and the error lists the presenter's state to help explain why.
            await flyoutImage.RenderAsync((UIElement)Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(flyout, 0));
            if (flyoutImage.PixelWidth == 0 || flyoutImage.PixelHeight == 0)
                throw new InvalidOperationException($"Encoding help flyout did not render: {flyout.ActualWidth}x{flyout.ActualHeight}, loaded {flyout.IsLoaded}, opacity {flyout.Opacity}, visibility {flyout.Visibility}, children {Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(flyout)}, constrained {encodingButton.Flyout.IsConstrainedToRootBounds}.");
            // Counts space-separated words in each TextBlock's text. Any text with more than eight
            // words fails.
            if (flyout.Descendants().OfType<TextBlock>().Any(t => t.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 8))
                throw new InvalidOperationException("Encoding help exceeds eight words per line.");
            await SaveAsync(root, palette + "-04-export-encoding-help", 1.0);
        }
        finally { encodingButton.Flyout.Hide(); }
        // The context delegate is swapped for one that returns the same values with a trimmed
        // segment list. The original is restored in finally, and the estimate is recomputed there
        // so later captures show the real duration again.
        var originalContext = vm.Export.GetExportContext;
        var context = originalContext();
        try
        {
            var trimmed = new System.Collections.ObjectModel.ObservableCollection<ClipSegment>
            {
                new() { SourceIn = TimeSpan.FromSeconds(3), SourceOut = TimeSpan.FromSeconds(8) },
                new() { SourceIn = TimeSpan.FromSeconds(10), SourceOut = TimeSpan.FromSeconds(17) }
            };
            vm.Export.GetExportContext = () => (context.Duration, context.Position, context.Project, context.InputPath, context.OutputFileName, trimmed, context.Item7);
            vm.Export.UpdateEstimatedSize();
            // The two segments are 3–8 s, which is 5 s, and 10–17 s, which is 7 s, so the output
            // must read 0:12 rather than a figure based on the source duration.
            if (vm.Export.OutputDuration != "0:12") throw new InvalidOperationException("Output duration must sum trimmed segments.");
            await SaveAsync(root, palette + "-04-export-trimmed-duration", 1.0);
            AssertExportFooter(root, dialog, palette + "-04-export-trimmed-duration");
        }
        finally { vm.Export.GetExportContext = originalContext; vm.Export.UpdateEstimatedSize(); }

        var numeric = dialog.Descendants().OfType<NumericValue>().First(n => n.TargetSlider?.Name == "CrfSlider");
        var readout = numeric.Descendants().OfType<Button>().Single();
        var entry = numeric.Descendants().OfType<TextBox>().Single();
        // The slider's value, left position and width are recorded before any editing, so the
        // error state can later be shown to leave them untouched.
        var originalValue = numeric.TargetSlider.Value;
        var origin = numeric.TargetSlider.TransformToVisual(root).TransformPoint(default);
        var originalSliderX = origin.X; var originalSliderWidth = numeric.TargetSlider.ActualWidth;
        await SaveAsync(root, palette + "-04-export-numeric-rest", 1.0);
        // Visual states are set directly, because no real pointer is present. The readout is
        // returned to Normal so the hover look does not carry into the next capture.
        VisualStateManager.GoToState(readout, "PointerOver", false);
        await SaveAsync(root, palette + "-04-export-readout-hover", 1.0);
        VisualStateManager.GoToState(readout, "Normal", false);
        numeric.BeginCaptureEdit();
        await SettleAsync();
        // Heights must be exactly 36, and the entry must be exactly as wide as the readout it
        // replaces, so switching to edit does not shift the layout.
        if (entry.Visibility != Visibility.Visible || entry.ActualHeight != 36.0 || readout.Height != 36.0 ||
            entry.ActualWidth != readout.ActualWidth)
            throw new InvalidOperationException("Numeric entry height or activation changed.");
        var readoutFrame = (Border)readout.Content;
        var readoutText = (TextBlock)readoutFrame.Child;
        if (entry.FontFamily.Source != readoutText.FontFamily.Source || entry.FontSize != readoutText.FontSize ||
            entry.TextAlignment != TextAlignment.Right ||
            (entry.Padding.Left != readoutFrame.Padding.Left + 8 || entry.Padding.Right != readoutFrame.Padding.Right || entry.Padding.Top != entry.Padding.Bottom))
            throw new InvalidOperationException("Numeric entry typography or inset differs from its readout.");
        await SaveAsync(root, palette + "-04-export-numeric-entry", 1.0);
        entry.Select(0, 0);
        await SaveAsync(root, palette + "-04-export-numeric-unselected", 1.0);
        VisualStateManager.GoToState(entry, "PointerOver", false);
        await SaveAsync(root, palette + "-04-export-numeric-hover", 1.0);
        VisualStateManager.GoToState(entry, "Focused", false);
        await SaveAsync(root, palette + "-04-export-numeric-focused", 1.0);
        // The outline is the single Border in the control's grid with a nonzero left thickness. It
        // must be 2 wide, the control must stay 56 by 36, and the entry's own border brush must be
        // fully transparent so only one outline is visible.
        var outline = ((Grid)numeric.Content).Children.OfType<Border>().Single(b => b.BorderThickness.Left > 0);
        if (outline.BorderThickness.Left != 2 || numeric.ActualWidth != 56 || numeric.ActualHeight != 36 ||
            ((SolidColorBrush)entry.BorderBrush).Color.A != 0)
            throw new InvalidOperationException("Numeric focus must have one inset 2px outline.");
        var parent = (Grid)Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(numeric);
        // The row height is taken before invalid text goes in, so the error can be checked not to
        // grow the row.
        var compositeHeight = parent.ActualHeight;
        entry.Text = "999";
        // Runs twice, moving focus away first with the keyboard and then with the pointer. Each
        // pass starts a new edit with 999 at the end, so after the loop an edit holding 999 is
        // still open for the checks that follow.
        foreach (var submitWithKeyboard in new[] { true, false })
        {
            dialog.Descendants().OfType<Slider>().Single(s => s.Name == "CrfQualitySlider").Focus(submitWithKeyboard ? FocusState.Keyboard : FocusState.Pointer);
            await SettleAsync();
            // Leaving the entry must drop the edit: the slider keeps its value, the entry
            // collapses, the error is cleared and focus is gone.
            if (numeric.TargetSlider.Value != originalValue || entry.Visibility != Visibility.Collapsed ||
                numeric.IsInvalid || numeric.ErrorTarget.Visibility != Visibility.Collapsed || entry.FocusState != FocusState.Unfocused)
                throw new InvalidOperationException("Leaving invalid numeric input must revert and clear the error.");
            File.WriteAllText(Path.Combine(_output, palette + "-numeric-exit-" + (submitWithKeyboard ? "keyboard" : "pointer") + ".json"),
                JsonSerializer.Serialize(new { originalCrf = originalValue, value = numeric.TargetSlider.Value,
                    numeric.IsInvalid, entryVisible = entry.Visibility == Visibility.Visible,
                    focusLeft = entry.FocusState == FocusState.Unfocused }));
            numeric.BeginCaptureEdit();
            entry.Text = "999";
        }
        await SettleAsync();
        var export = dialog.Descendants().OfType<Button>().Single(b => b.Name == "ExportPrimaryButton");
        // With the pending 999 edit, Export must be disabled, the slider must be unchanged and no
        // export may have started.
        if (export.IsEnabled || numeric.TargetSlider.Value != originalValue || vm.Export.IsExporting)
            throw new InvalidOperationException("Export must be disabled for invalid numeric input.");
        AssertExportFooter(root, dialog, palette + "-04-export-numeric-invalid");
        await SaveAsync(root, palette + "-04-export-numeric-invalid", 1.0);
        AssertNumericError(numeric, root, palette + "-crf");
        var errorBounds = numeric.ErrorTarget.TransformToVisual(parent).TransformPoint(default);
        var rightEdge = errorBounds.X + numeric.ErrorTarget.ActualWidth;
        var widget = numeric.TransformToVisual(parent).TransformPoint(default);
        var sliderPosition = numeric.TargetSlider.TransformToVisual(root).TransformPoint(default);
        // Slider position and width must stay within 0.1 of their values before the error. The row
        // height must be unchanged, the error must sit at or below the row's height, and no Popup
        // may be added to the control's grid.
        if (Math.Abs(originalSliderX - sliderPosition.X) > .1 ||
            Math.Abs(originalSliderWidth - numeric.TargetSlider.ActualWidth) > .1 ||
            parent.ActualHeight != compositeHeight || errorBounds.Y < compositeHeight ||
            ((Grid)numeric.Content).Children.OfType<Popup>().Any())
            throw new InvalidOperationException("Numeric error must preserve control geometry.");
        File.WriteAllText(Path.Combine(_output, palette + "-numeric-metrics.json"), JsonSerializer.Serialize(new
        { width = numeric.ActualWidth, height = numeric.ActualHeight, focusThickness = outline.BorderThickness.Left,
          rowHeight = compositeHeight, sliderLeft = originalSliderX, sliderWidth = originalSliderWidth, invalidSliderWidth = numeric.TargetSlider.ActualWidth,
          errorRight = rightEdge, entryLeft = widget.X, errorForeground = ((SolidColorBrush)numeric.ErrorTarget.Foreground).Color.ToString() }));
        entry.Text = "abc";
        // Finish(true) must return false for text that is not a number and must leave the slider
        // value as it was.
        if (numeric.Finish(true) || numeric.TargetSlider.Value != originalValue)
            throw new InvalidOperationException("Non-numeric input was accepted.");
        // Finish(false) cancels the edit. Focus then moves to the readout, and Export must be
        // enabled again with the entry collapsed.
        numeric.Finish(false);
        readout.Focus(FocusState.Programmatic);
        await SettleAsync();
        if (!export.IsEnabled || entry.Visibility != Visibility.Collapsed || numeric.TargetSlider.Value != originalValue)
            throw new InvalidOperationException("Numeric cancellation changed the model.");
        numeric.BeginCaptureEdit();
        await SettleAsync();
        // Export must become enabled as soon as valid text is typed, before any commit.
        entry.Text = "30";
        if (!export.IsEnabled)
            throw new InvalidOperationException("Valid entry must enable Export immediately.");
        // A successful commit must return true and push 30 into both the slider and Settings.Crf.
        if (!numeric.Finish(true) || numeric.TargetSlider.Value != 30 || vm.Export.Settings.Crf != 30)
            throw new InvalidOperationException($"Valid numeric input did not update the model: slider {numeric.TargetSlider.Value}, model {vm.Export.Settings.Crf}, entry {entry.Visibility}.");
        // Restores the CRF value so the later button and dropdown captures show the starting
        // value.
        numeric.TargetSlider.Value = originalValue;
        await ButtonStatesAsync(root, dialog, palette + "-19-buttons", ("ExportPrimaryButton", new[] { "PrimaryButton" }),
            ("CancelButton", new[] { "NeutralButton", "SecondaryButton" }));

        var mode = dialog.Descendants().OfType<ComboBox>().Single(c => c.Name == "QualityModeSelector");
        var expanded = palette + "-20-export-dropdown";
        // Both options must be present in exactly this order.
        if (!mode.IsEnabled || !mode.Items.Cast<string>().SequenceEqual(new[] { "Constant quality (CRF)", "Constant bitrate (CBR)" }))
            throw new InvalidOperationException("Quality mode options changed or became disabled.");
        mode.IsDropDownOpen = true;
        try
        {
            await SettleAsync();
            // Opening a ComboBox from code can be declined. That case is recorded in Skipped
            // instead of failing the run.
            if (mode.IsDropDownOpen)
            {
                // Searches every open popup root and all of its descendants for the border named
                // PopupBorder. Its Background must be the very same object as the PanelBg
                // resource.
                var popup = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot).SelectMany(p => p.Child.Descendants().Prepend(p.Child)).OfType<Border>()
                    .Single(b => b.Name == "PopupBorder");
                if (popup.Background != Application.Current.Resources["PanelBg"]) throw new InvalidOperationException("Dropdown surface must use the shared palette brush.");
                await SaveAsync(root, expanded, 1.0);
            }
            else Skipped.Add(new { capture = expanded, reason = "ComboBox declined to open without activation." });
        }
        finally { mode.IsDropDownOpen = false; }
        var originalItems = mode.ItemsSource;
        var originalSelected = mode.SelectedIndex;
        try
        {
            // Temporarily fills the selector with font names and a sample containing letters that
            // drop below the line, then selects the last one.
            mode.ItemsSource = new[] { "Segoe UI", "Georgia", "Papyrus", "Typography g p y q" };
            mode.SelectedIndex = 3;
            mode.IsDropDownOpen = true;
            await SaveAsync(root, palette + "-20a-font-glyphs-dropdown", 1.0);
        }
        finally
        {
            // Closes the dropdown first, then restores the items, then the index. Replacing
            // ItemsSource clears the selection, so the index has to be set again afterwards.
            mode.IsDropDownOpen = false;
            mode.ItemsSource = originalItems;
            mode.SelectedIndex = originalSelected;
        }

        // The bitrate control can be shown without changing the
        // default mode or leaving CBR selected for later shells.
        var originalMode = vm.Export.Settings.BitrateMode;
        // Switching to CBR is what brings the bitrate control into the dialog, so the captures
        // below depend on it.
        vm.Export.Settings.BitrateMode = BitrateMode.Cbr;
        try
        {
            await SaveAsync(root, palette + "-21-export-bitrate", 1.0);
            var bitrate = dialog.Descendants().OfType<NumericValue>().Single(n => n.TargetSlider?.Name == "BitrateSlider");
            var originalBitrate = vm.Export.Settings.Bitrate;
            // Tries both ends of the accepted range. The text is written in the current culture,
            // so the decimal separator matches what a user would type.
            foreach (var displayed in new[] { 0.5, 50.0 })
            {
                bitrate.BeginCaptureEdit();
                await SettleAsync();
                bitrate.Descendants().OfType<TextBox>().Single().Text = displayed.ToString(CultureInfo.CurrentCulture);
                var committed = bitrate.TryCommit();
                await SettleAsync();
                // Domain value remains kbps.
                if (!committed || vm.Export.Settings.Bitrate != displayed * 1000)
                    throw new InvalidOperationException($"Mbps entry must preserve kbps storage: {displayed}, scale {bitrate.DisplayScale}, committed {committed}, slider {bitrate.TargetSlider.Value}, stored {vm.Export.Settings.Bitrate}.");
            }
            // The stored bitrate is put back before the next edit, so the entry screenshot starts
            // from the original value.
            vm.Export.Settings.Bitrate = originalBitrate;
            bitrate.BeginCaptureEdit();
            await SaveAsync(root, palette + "-21-export-bitrate-entry", 1.0);
            var entryInvalid = bitrate.Descendants().OfType<TextBox>().Single();
            entryInvalid.Text = "9999";
            // 9999 is exactly four characters, so it fits the required MaxLength of 4 and still
            // reaches validation.
            if (entryInvalid.MaxLength != 4) throw new InvalidOperationException("Bitrate entry must limit keyboard input to four characters.");
            await SaveAsync(root, palette + "-21-export-bitrate-invalid", 1.0);
            AssertNumericError(bitrate, root, palette + "-bitrate");
            // The expected message is formatted with the current culture, so the lower bound reads
            // 0.5 or 0,5 to match the user's locale.
            if (bitrate.ErrorTarget.Text != $"Enter {0.5:0.###} to 50") throw new InvalidOperationException("Bitrate validation must use Mbps.");
            bitrate.Finish(false);
        }
        finally { vm.Export.Settings.BitrateMode = originalMode; }

        var originalOutput = vm.Timeline.OutputFileName;
        // A long name is set only for the layout capture and is put back in finally.
        vm.Timeline.OutputFileName = "Bigora waterfall natural landscape with flowing water and forest capture demonstration";
        try
        {
            await SaveAsync(root, palette + "-22-export-long-name", 1.0);
        }
        finally { vm.Timeline.OutputFileName = originalOutput; }
    }
}
