/*
 * Checks export-dialog and editor layout by changing view-model state, waiting for the UI to
 * settle, saving captures and JSON measurements, and throwing InvalidOperationException on the
 * first mismatch. The export check runs each bitrate mode in turn. It records the layout numbers
 * for a valid entry, then forces an out-of-range entry and requires those numbers to stay put. The
 * editor check steps through volume, lane, waveform, caption-button, button-state, tool,
 * zoom/playhead, size, job, loading and long-name fixtures in a fixed order. Most steps restore
 * the state they changed before the next step reads the view model.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using MediaBrush = Microsoft.UI.Xaml.Media.Brush;
using Windows.Storage.Streams;
using AppWindowing = Microsoft.UI.Windowing;

namespace MeltaVik.Diagnostics;

internal static partial class UiCaptureMode
{
    private static async Task AssertExportBoundsAsync(FrameworkElement root, ContentDialog dialog,
        ViewModels.MainViewModel vm, string name)
    {
        // The CRF binding is asserted before any mode is switched, so it sees the dialog's
        // starting mode.
        await AssertCrfBindingAsync(dialog, vm, name);
        var rates = new[] { Models.BitrateMode.Crf, Models.BitrateMode.Cbr };
        // The starting mode is remembered so the finally block can restore it even when a check
        // throws partway through the loop.
        var mode = vm.Export.Settings.BitrateMode;
        try
        {
            foreach (var rate in rates)
            {
                vm.Export.Settings.BitrateMode = rate;
                await SettleAsync();
                var valid = Bounds(vm);
                File.WriteAllText(Path.Combine(_output, $"{name}-{rate}-valid-bounds.json"),
                    JsonSerializer.Serialize(valid));
                // The fourth value returned by Bounds must be within 0.1 of 586 when PlanLimitText
                // has content and of 570 when it is null or empty, so 570.05 passes and 570.2
                // fails.
                if (Math.Abs(valid[3] - (string.IsNullOrEmpty(vm.Export.PlanLimitText) ? 570 : 586)) > 0.1)
                    throw new InvalidOperationException($"Valid export bounds must match the section rows: {rate} {valid[3]}.");
                var control = dialog.Descendants().OfType<Slider>().Single(s => s.Name == (rate == Models.BitrateMode.Crf ? "CrfSlider" : "BitrateSlider"));
                var captions = dialog.Descendants().OfType<Grid>().Single(g => g.Name == (rate == Models.BitrateMode.Crf ? "CrfCaptions" : "BitrateCaptions"));
                // The left delta is the captions grid's left X minus the slider's left X, both in
                // root coordinates. The right delta compares the two right edges. For a slider at
                // x 100 and width 300 and captions at x 101 and width 298, both deltas are 1 and 1
                // - 1 = -1, within the 2 px tolerance.
                var left = captions.TransformToVisual(root).TransformPoint(default).X - control.TransformToVisual(root).TransformPoint(default).X;
                var right = captions.TransformToVisual(root).TransformPoint(default).X + captions.ActualWidth
                    - control.TransformToVisual(root).TransformPoint(default).X - control.ActualWidth;
                if (!captions.Children.OfType<TextBlock>().Select(t => t.Text).SequenceEqual(["Smaller file", "Higher quality"])
                    || captions.Visibility is not Visibility.Visible
                    || Math.Abs(left) > 2 || Math.Abs(right) > 2)
                    throw new InvalidOperationException("Quality captions must span the slider.");
                // In CRF mode the direction check reads CrfQualitySlider rather than the slider
                // whose captions were measured. In CBR mode it reads the bitrate slider itself.
                var directionSlider = rate == Models.BitrateMode.Crf
                    ? dialog.Descendants().OfType<Slider>().Single(s => s.Name == "CrfQualitySlider") : control;
                if (directionSlider.IsDirectionReversed) throw new InvalidOperationException("Quality must increase toward the right.");
                File.WriteAllText(Path.Combine(_output, $"{name}-{rate}-caption-ends.json"),
                    JsonSerializer.Serialize(new { leftDelta = left, rightDelta = right, sliderWidth = control.ActualWidth }));
                // The NumericValue is matched by the name of its TargetSlider, so exactly one must
                // point at the current mode's slider or Single throws.
                var numeric = dialog.Descendants().OfType<Controls.NumericValue>().Single(n =>
                    n.TargetSlider?.Name == (rate == Models.BitrateMode.Crf ? "CrfSlider" : "BitrateSlider"));
                // An edit is started on the numeric control before its only TextBox receives the
                // out-of-range text 999999.
                numeric.BeginCaptureEdit();
                numeric.Descendants().OfType<TextBox>().Single().Text = "999999";
                await SaveAsync(root, $"{name}-{rate}-bounds-invalid");
                var invalid = Bounds(vm);
                // The invalid state passes only if ExportPrimaryButton is disabled and every value
                // in invalid lies within 0.1 of the matching value in valid. Zip stops at the
                // shorter array, so extra trailing values are not compared.
                if (dialog.Descendants().OfType<Button>()
                    .Single(b => b.Name == "ExportPrimaryButton").IsEnabled
                    || valid.Zip(invalid).Any(pair => Math.Abs(pair.Second - pair.First) > .1))
                    throw new InvalidOperationException($"Invalid export must preserve bounds: {rate}, valid {string.Join(',', valid)}, invalid {string.Join(',', invalid)}.");
                var estimate = dialog.Descendants().OfType<TextBlock>()
                    .Single(t => t.Name == "EstimatedSizeText");
                // Style and Foreground are compared by reference against the application
                // resources, so an equal-looking but separate brush or style fails the check.
                if (estimate.Style != Application.Current.Resources["BodyText"]
                    || estimate.FontSize != 13 || estimate.FontWeight.Weight != FontWeights.Normal.Weight
                    || estimate.Foreground != Application.Current.Resources["TextPrimary"])
                    throw new InvalidOperationException("Invalid estimates must use the 13px body style.");
                AssertNumericError(numeric, root, $"{name}-{rate}");
                File.WriteAllText(Path.Combine(_output, $"{name}-{rate}-bounds.json"),
                    JsonSerializer.Serialize(new { valid, invalid }));
                // The edit begun above is ended with false, then the UI settles so the next mode
                // starts without the invalid text.
                numeric.Finish(false);
                await SettleAsync();
            }
        }
        finally
        {
            vm.Export.Settings.BitrateMode = mode;
            await SettleAsync();
        }
        // Only captures whose name ends in "-small" check the scroll indicator, with the advanced
        // section expanded. The width must be exactly 3 and the top-left corner radius exactly
        // 1.5, and the toggle is unchecked again in finally.
        if (name.EndsWith("-small"))
        {
            var advanced = dialog.Descendants().OfType<ToggleButton>().Single(t => t.Name == "AdvancedToggle");
            advanced.IsChecked = true;
            try
            {
                await SaveAsync(root, name + "-export-scroll-indicator");
                var indicator = dialog.Descendants().OfType<Border>().Single(t => t.Name == "ScrollIndicator");
                if (indicator.Visibility is not Visibility.Visible || indicator.ActualWidth != 3 || indicator.CornerRadius.TopLeft != 1.5)
                    throw new InvalidOperationException("Export scroll indicator must use 3px shared geometry.");
            }
            finally
            {
                advanced.IsChecked = false;
                await SettleAsync();
            }
        }
    }

    /// <summary>
    /// An exact name match wins. Otherwise it takes the first visible control with nonzero
    /// ActualHeight whose Style is the same object as one of the listed resource keys. Keys missing
    /// from the resources are skipped, an empty style list can only match by name, and null is
    /// returned when nothing matches.
    /// </summary>
    private static Control Representative(DependencyObject root, string name, params string[] styles)
    {
        var controls = root.Descendants().OfType<Control>().ToArray();
        return controls.FirstOrDefault(c => c.Name == name)
            ?? controls.FirstOrDefault(c => c.Visibility == Visibility.Visible && c.ActualHeight > 0 && styles.Any(key =>
                Application.Current.Resources.TryGetValue(key, out var value) && ReferenceEquals(c.Style, value)));
    }

    private static async Task ButtonStatesAsync(FrameworkElement root, DependencyObject surface, string prefix,
        params (string Name, string[] Styles)[] targets)
    {
        foreach (var (name, styles) in targets)
        {
            var control = Representative(surface, name, styles);
            // A checked ToggleButton is driven through the checked variants, and anything else
            // through the plain pointer, press and focus states.
            var selected = control is ToggleButton { IsChecked: true };
            var states = selected
                ? new[] { "Checked", "CheckedPointerOver", "CheckedPressed", "Focused" }
                : new[] { "PointerOver", "Pressed", "Focused" };
            foreach (var pseudo in states)
            {
                var screenshot = $"{prefix}-{name}-{pseudo}";
                // A missing control records one skip entry per state name, so every expected
                // capture appears in Skipped.
                if (control is null) { Skipped.Add(new { capture = screenshot, reason = "Representative name and style missing." }); continue; }
                // The template is applied first so GoToState can find the template's visual
                // states. A false return means the state is absent, and that capture is skipped.
                control.ApplyTemplate();
                if (!VisualStateManager.GoToState(control, pseudo, useTransitions: true))
                {
                    Skipped.Add(new { capture = screenshot, reason = "Template has no " + pseudo + " visual state; native focus is never requested." });
                    continue;
                }
                try { await SaveAsync(root, screenshot); }
                finally
                {
                    // The control returns to Checked or Normal and to Unfocused without
                    // transitions, so each state starts from rest even if the save fails.
                    VisualStateManager.GoToState(control, selected ? "Checked" : "Normal", false);
                    VisualStateManager.GoToState(control, "Unfocused", false);
                }
            }
        }
    }

    private static async Task CaptureEditorStatesAsync(FrameworkElement root, ViewModels.MainViewModel vm, MainWindow window,
        string palette, Action<int, int> resize, int width, int height)
    {
        // Each tuple is volume, mute flag and expected icon key; volume 0 expects the mute icon
        // while unmuted. The capture name formats volume times 100 with no decimals plus the bool
        // text, for example "-02-volume-75-True".
        foreach (var (volume, muted, icon) in new[] { (0d, false, "MuteIcon"), (1d, false, "VolumeIcon"), (.75, false, "VolumeIcon"), (.75, true, "MuteIcon") })
        {
            vm.Timeline.IsMuted = muted;
            vm.Timeline.Volume = volume;
            await SaveAsync(root, $"{palette}-02-volume-{volume * 100:0}-{muted}");
            AssertTextFits(root.Descendants().OfType<TextBlock>().Single(t => t.Name == "VolumePercentReadout"),
                $"{palette}-volume-{volume * 100:0}");

            var glyph = root.Descendants().OfType<Control>().Single(c => c.Name == "MuteIconGlyph");
            var button = root.Descendants().OfType<Button>().Single(c => c.Name == "MuteBtn");
            // The glyph's Template must be the exact resource for the expected icon, and the
            // button's Foreground must be the Danger brush when muted and TextSecondary otherwise.
            if (!ReferenceEquals(glyph.Template, Application.Current.Resources[icon])
                || !ReferenceEquals(button.Foreground, Application.Current.Resources[muted ? "Danger" : "TextSecondary"]))
                throw new InvalidOperationException("Volume icon disagrees with silence state.");
        }

        var timeline = root.Descendants().OfType<Views.TimelineView>().Single();
        var originalNames = vm.Clip.AudioTrackNames;
        try
        {
            // Each case is label, names and exact expected header width. A whitespace or empty
            // name adds no label, so the mixed case expects A1, A2, V1 and Voice after sorting.
            // Both sides are sorted, so label order in the canvas does not matter.
            foreach (var (label, names, expectedWidth) in new (string Label, string[] Names, double Width)[]
            {
                ("unnamed", [], 30), ("named", ["Game", "Voice"], 100), ("mixed", ["", "Voice"], 100)
            })
            {
                vm.Clip.AudioTrackNames = names;
                // Headers are redrawn explicitly after each assignment so the canvas and column
                // match the names before the capture and the checks.
                timeline.DrawTrackHeaders();
                await SaveAsync(root, palette + "-02-lanes-" + label);
                var column = (ColumnDefinition)timeline.FindName("TrackHeaderColumn");
                var actual = ((Canvas)timeline.FindName("TrackHeaderCanvas")).Children
                    .OfType<TextBlock>().Select(t => t.Text).ToArray();
                var expected = new[] { "V1", "A1", "A2" }.Concat(names.Where(n => !string.IsNullOrWhiteSpace(n))).Order().ToArray();
                if (column.ActualWidth != expectedWidth || !actual.Order().SequenceEqual(expected))
                    throw new InvalidOperationException("Audio lane labels or width changed.");
                File.WriteAllText(Path.Combine(_output, palette + "-lanes-" + label + ".json"),
                    JsonSerializer.Serialize(new { width = column.ActualWidth, labels = actual }));
            }
        }
        finally
        {
            // The original names are put back and redrawn even if a lane check throws.
            vm.Clip.AudioTrackNames = originalNames;
            timeline.DrawTrackHeaders();
        }

        vm.Timeline.Volume = 0;
        vm.Timeline.IsMuted = true;
        // The loop polls every 100 ms for up to 15 seconds for peaks keyed by the clip's file
        // path. A timeout falls through to the check below, which then throws.
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!vm.Timeline.AudioPeaks.ContainsKey(vm.Clip.FilePath) && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        // The waveform data must hold exactly two tracks. Each track must be nonempty, have a
        // positive maximum and contain at least two distinct values.
        if (!vm.Timeline.AudioPeaks.TryGetValue(vm.Clip.FilePath, out var peaks)
            || peaks.Length != 2 || peaks.Any(track => track.Length == 0 || track.Max() <= 0 || track.Distinct().Count() < 2))
            throw new InvalidOperationException("Expected two nonconstant decoded audio waveforms.");

        var captionButtons = root.Descendants().OfType<StackPanel>().Single(p => p.Name == "CaptionButtonsPanel");
        var captionPosition = captionButtons.TransformToVisual(root).TransformPoint(default);
        // The panel's top must sit within 0.1 of the root's top, and its right edge within 0.1 of
        // the root's width. Each child button must also start at the top and match the panel's
        // height.
        if (Math.Abs(captionPosition.Y) > .1 || Math.Abs(captionPosition.X + captionButtons.ActualWidth - root.ActualWidth) > .1)
            throw new InvalidOperationException("Caption buttons must reach the top and right edges.");
        foreach (var button in captionButtons.Children.OfType<Button>())
            if (Math.Abs(button.TransformToVisual(root).TransformPoint(default).Y) > .1
                || Math.Abs(button.ActualHeight - captionButtons.ActualHeight) > .1)
                throw new InvalidOperationException("Each caption button must fill the panel height.");

        // SnapToggleBtn has no style keys, so it is found only by its name.
        await ButtonStatesAsync(root, root, palette + "-13-buttons",
            ("ExportButton", ["ToolbarPrimaryButton", "CompactPrimaryButton"]),
            ("SnapToggleBtn", []), ("SelectionToolBtn", ["ToolToggleButton"]),
            ("FeedbackButton", ["IconButton"]), ("CaptionClose", ["CloseButton"]), ("CaptionMinimize", ["WinControlButton"]));

        // The first segment is used as the fixture, so Segments must not be empty. After the
        // capture it is reattached, its audio tracks are cleared and the selection is reset before
        // the change is notified.
        var audioFixture = vm.Timeline.Segments[0];
        audioFixture.AudioDetached = true;
        audioFixture.GetAudioTrack(0).Volume = .3;
        timeline.CaptureSelectAudio(audioFixture, 0);
        await SaveAsync(root, palette + "-14-unlinked-audio");
        audioFixture.AudioDetached = false;
        audioFixture.AudioTracks.Clear();
        vm.Timeline.SelectedAudioTrack = -1;
        vm.Timeline.SelectedSegment = null;
        vm.Timeline.NotifySegmentAudioChanged();

        vm.Timeline.ActiveTool = Models.TimelineTool.Razor;
        await SaveAsync(root, palette + "-14-razor");
        // The tool is set back to Selection, whatever it was before the razor capture.
        vm.Timeline.ActiveTool = Models.TimelineTool.Selection;

        var zoom = vm.Timeline.ZoomLevel;
        vm.Timeline.ZoomLevel = 4.0;
        await SaveAsync(root, palette + "-15-zoomed");
        var scroller = (ScrollViewer)timeline.FindName("TimelineScroller");
        var marker = (Button)timeline.FindName("OffscreenPlayheadButton");
        var markerTime = (TextBlock)timeline.FindName("OffscreenPlayheadTime");
        // At 4x zoom the playhead marker must show right-aligned with 12 px text reading
        // 00:00:10.000.
        if (marker.Visibility is not Visibility.Visible || marker.HorizontalAlignment is not HorizontalAlignment.Right
            || markerTime.FontSize != 12 || markerTime.Text != "00:00:10.000")
            throw new InvalidOperationException("Right offscreen playhead marker missing.");
        AssertRulerLabels(timeline, palette + "-right");
        var originalOffset = scroller.HorizontalOffset;
        // Revealing the playhead must hide the marker and scroll strictly further right than the
        // offset recorded before.
        timeline.RevealPlayhead();
        await SettleAsync();
        if (marker.Visibility is not Visibility.Collapsed || scroller.HorizontalOffset <= originalOffset)
            throw new InvalidOperationException("Playhead reveal did not scroll into view.");
        vm.Timeline.CurrentPosition = TimeSpan.Zero;
        await SaveAsync(root, palette + "-15-zoomed-left");
        if (marker.Visibility is not Visibility.Visible || marker.HorizontalAlignment is not HorizontalAlignment.Left)
            throw new InvalidOperationException("Left offscreen playhead marker missing.");
        AssertRulerLabels(timeline, palette + "-left");
        timeline.RevealPlayhead();
        await SettleAsync();
        // Revealing a playhead at zero must hide the marker and scroll the timeline to exactly
        // offset 0.
        if (marker.Visibility is not Visibility.Collapsed || scroller.HorizontalOffset != 0)
            throw new InvalidOperationException("Left playhead reveal failed.");
        // The marker flags are written as literal true because execution reaches here only after
        // every marker check passed.
        File.WriteAllText(Path.Combine(_output, palette + "-playhead-marker.json"),
            JsonSerializer.Serialize(new { originalOffset, revealedOffset = scroller.HorizontalOffset, fontSize = markerTime.FontSize, rightMarker = true, leftMarker = true, revealHidesMarker = true }));
        vm.Timeline.CurrentPosition = TimeSpan.FromSeconds(10);
        root.Descendants().OfType<Views.TimelineView>().Single().CapturePastEnd();
        await SaveAsync(root, palette + "-15-past-end");
        // The zoom level saved before the zoom captures is restored only after the past-end
        // capture.
        vm.Timeline.ZoomLevel = zoom;

        // A fixed 960 by 600 capture is taken before the window returns to the size given by the
        // caller. The renders at 125 and 150 percent use that size.
        resize(960, 600);
        await SaveAsync(root, palette + "-16-editor-960x600");
        resize(width, height);
        foreach (var scale in new[] { 1.25, 1.50 }) await SaveAsync(root, $"{palette}-02-editor-render-{scale * 100:0}", scale);

        // The job handle is disposed when the using block ends, right after the capture at 42
        // percent determinate progress.
        using (await vm.Jobs.EnqueueAsync("Preparing preview", CancellationToken.None))
        {
            vm.Jobs.Report("Preparing preview", "Reading audio tracks", 42, false);
            await SaveAsync(root, palette + "-17-background-job");
        }

        // Loading values are set through SetFixture, and the overlay is hidden again in finally
        // even if the capture fails.
        SetFixture(vm, "LoadingStatus", "Preparing preview");
        SetFixture(vm, "LoadingDetail", "Reading audio tracks");
        SetFixture(vm, "LoadingProgress", 42d);
        SetFixture(vm, "IsLoadingIndeterminate", false);
        SetFixture(vm, "ShowLoadingOverlay", true);
        try { await SaveAsync(root, palette + "-18-loading"); }
        finally { SetFixture(vm, "ShowLoadingOverlay", false); }

        // The clip is copied into the output folder under a long name, overwriting any earlier
        // copy. It is then loaded, and the editor keeps this copy after the method returns.
        var longName = Path.Combine(_output,
            "Bigora waterfall natural landscape with flowing water and forest capture demonstration.mp4");
        File.Copy(vm.Clip.FilePath, longName, true);
        await vm.LoadFileAsync(longName);
        vm.Timeline.CurrentPosition = TimeSpan.FromSeconds(10);
        // The method waits 1.8 seconds and then calls CaptureFrameAsync before saving the
        // long-name capture.
        await Task.Delay(1800);
        await window.CaptureFrameAsync();
        await SaveAsync(root, palette + "-22-editor-long-name");
    }
}
