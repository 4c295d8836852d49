/*
 * Runs an unattended capture pass over the editor window. It validates the command-line options,
 * requires a non-primary display, builds the services and the main view model by hand, and shows
 * the window without activating it. It then repeats one long script for each palette: reset state,
 * load the sample, force visual states, resize, open panels, dialogs and menus, and save named
 * captures. Each layout, focus or accessibility rule that fails throws, which ends the whole run.
 * A 20 ms dispatcher timer checks the foreground window throughout, and the finally block always
 * writes capture-report.json and exits the process.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.Views;
using MeltaVik.ViewModels;

namespace MeltaVik.Diagnostics;

internal static partial class UiCaptureMode
{
    /// <summary>
    /// Never returns normally to its caller. The early return for playback verification, normal
    /// completion and any exception all reach the finally block, which ends with Environment.Exit.
    /// </summary>
    private static async Task Run()
    {
        // Holds the first exception's text. A non-null value makes the report fail and sets exit
        // code 1.
        string? error = null;
        // Stays null if setup throws before the window exists, so the finally block closes it with
        // a null-conditional call.
        MainWindow? window = null;
        FrameworkElement? root = null;
        // Polls CheckFocus every 20 ms while the script runs. It starts only after _hwnd is
        // stored, and the finally block stops it after one last explicit check.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        timer.Tick += (_, _) => CheckFocus();
        try
        {
            try
            {
                // With no --palettes option the run covers four palettes. The report repeats the
                // same default, so the two strings must change together.
                var palettes = Option("--palettes") ?? "Dark,Light,Discord,OLED";
                // TrimEntries and RemoveEmptyEntries turn " Dark, ,Light " into ["Dark", "Light"].
                // An input of "," becomes an empty array, which the next check rejects.
                var list = palettes.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var valid = new[] { "Dark", "Light", "Discord", "OLED", "MintDark", "RedDark", "PremierePro", "TwilightBlurple", "YouTube", "Noodles", "Vepox" };
                // The Contains check is exact and case-sensitive, so "dark" is rejected even
                // though "Dark" is valid. All names are checked before any window is created.
                if (list.Length == 0 || list.Any(p => !valid.Contains(p))) throw new ArgumentException("Unknown or empty palette list.");
                // "1600x900" splits into ["1600", "900"]. A value without an 'x' throws
                // IndexOutOfRangeException, and non-numeric text throws FormatException; both
                // reach the catch and are reported as the error.
                var size = Option("--size") ?? "1600x900"; var part = size.Split('x'); var width = int.Parse(part[0]); var height = int.Parse(part[1]);
                if (width < 800 || height < 600) throw new ArgumentException("Minimum capture size is 800x600.");
                // Takes the first display that is not primary. The loop only proves that one
                // exists and throws otherwise.
                DisplayArea? display = null; var displays = DisplayArea.FindAll(); for (var i = 0; i < displays.Count; i++) if (!displays[i].IsPrimary) { display = displays[i]; break; }
                if (display is null) throw new InvalidOperationException("A secondary monitor is required.");
                var ffmpeg = new FFmpegService();
                // Prepends the per-user ffmpeg folder to this process's PATH so it is searched
                // before any system copy. This must happen before EnsureFfmpegAvailableAsync runs.
                var bin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaVik", "ffmpeg"); Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
                await ffmpeg.EnsureFfmpegAvailableAsync();
                var settings = new SettingsService();
                var account = new AccountService();
                var uploads = new UploadService(ffmpeg, account);
                // The whole dependency graph is built here rather than taken from the app's normal
                // startup. The same FFmpegService instance is shared by the upload service, the
                // view model, the frame cache pool and the window.
                var vm = new MainViewModel(ffmpeg, new FilterService(), uploads, account, settings, new UpdateService(), new FeedbackService(), new BackgroundJobService(), new FrameCachePool(ffmpeg));
                // Switches the account into its signed-in capture state. The Pro and Effects
                // checks in the palette loop depend on this.
                account.ApplyAccountForCapture(true);
                // Starts silent. Later volume captures change Volume and set it back to 0
                // afterwards.
                vm.Timeline.Volume = 0; vm.Timeline.IsMuted = true;
                window = new MainWindow(vm, settings, ffmpeg);
                App.MainWindowInstance = window;
                // The native handle is kept in a static field so the timer's focus checks and the
                // final report can compare it with the foreground window.
                _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
                // WS_EX_APPWINDOW | WS_EX_NOACTIVATE
                SetWindowLongPtrW(_hwnd, -20, GetWindowLongPtrW(_hwnd, -20) | 0x08040000);
                // Turns off hit testing on the whole content tree so pointer input cannot reach
                // the controls during capture. The resize and the focus timer both start before
                // the window is shown.
                root = (FrameworkElement)window.Content; root.IsHitTestVisible = false; Resize(width, height); timer.Start();
                // Show(false) shows the window without activating it, which pairs with the
                // no-activate extended style set just above.
                window.AppWindow.Show(false); await SettleAsync();
                // First throws if no control named FocusSink exists. Flyout handling later returns
                // focus here after each menu.
                var focusSink = root.Descendants().OfType<Microsoft.UI.Xaml.Controls.Control>().First(c => c.Name == "FocusSink");
                focusSink.Focus(FocusState.Programmatic);
                // --sample is checked only after the window is shown. A missing value still ends
                // the run through the catch. The full path is resolved once and reused for every
                // palette.
                var sample = Option("--sample") ?? throw new ArgumentException("--sample is required."); var sampleFull = Path.GetFullPath(sample);
                foreach (var palette in list)
                {
                    // Re-applies the signed-in state because each palette pass ends by signing out
                    // for the locked Effects captures.
                    account.ApplyAccountForCapture(true);
                    if (!account.IsSignedIn || !vm.IsPro || !vm.Filters.IsEnabled || vm.EffectsButtonText != "Effects") throw new InvalidOperationException("Editor capture requires a signed-in Pro account.");
                    // Clears text overlays, preset and crop and hides Effects, so every palette
                    // starts from the same defaults regardless of the previous pass.
                    vm.Filters.TextOverlays.Clear(); vm.Filters.Preset.Reset(); vm.Filters.Crop.Reset(); vm.Filters.IsVisible = false;
                    if (vm.HasMedia) window.CaptureClearMedia();
                    // The theme is applied before the empty-state capture, so the "-01-empty"
                    // image shows the new palette with no media loaded.
                    vm.SetTheme(palette); await SaveAsync(root, palette + "-01-empty");
                    await vm.LoadFileAsync(sampleFull);
                    if (!vm.HasMedia) throw new InvalidOperationException("Sample did not load.");
                    // In playback-verification mode only the first palette is loaded and verified.
                    // The return then runs the finally block, which writes the report and exits.
                    if (VerifyPlayback) { await window.VerifyPlaybackAsync(_output); return; }
                    // Seeks to the middle of the clip, for example 10 s for a 20 s sample. The
                    // 1800 ms delay gives the frame time to arrive before CaptureFrameAsync.
                    vm.Timeline.CurrentPosition = TimeSpan.FromSeconds(vm.Clip.Duration.TotalSeconds / 2);
                    await Task.Delay(1800);
                    await window.CaptureFrameAsync(); await SaveAsync(root, palette + "-02-editor");
                    var mute = root.Descendants().OfType<Microsoft.UI.Xaml.Controls.Button>().Single(b => b.Name == "MuteBtn");
                    // Drives the mute button through PointerOver and Pressed and ends with Normal,
                    // so the button is left at rest. A false result from GoToState means the
                    // template lacks that state.
                    foreach (var state in new[] { "PointerOver", "Pressed", "Normal" })
                    { if (!VisualStateManager.GoToState(mute, state, false)) throw new InvalidOperationException("Mute state missing: " + state); await SettleAsync(); await SaveAsync(root, palette + "-02-muted-" + state); }
                    var snap = root.Descendants().OfType<Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>().Single(t => t.Name == "SnapToggleBtn");
                    var wasChecked = snap.IsChecked;
                    // Unchecks snap first so the forced Pressed state is not mixed with the
                    // checked look. The original value is restored afterwards.
                    snap.IsChecked = false; await SettleAsync();
                    if (!VisualStateManager.GoToState(snap, "Pressed", false)) throw new InvalidOperationException("Snap pressed state is missing.");
                    await SaveAsync(root, palette + "-02-snap-pressed");
                    var snapLabel = snap.Descendants().OfType<Microsoft.UI.Xaml.Controls.ContentPresenter>().Single(t => t.Name == "Content");
                    // ReferenceEquals requires the very TextPrimary brush object from application
                    // resources. A different brush with the same colour still fails.
                    if (!ReferenceEquals(snapLabel.Foreground, Microsoft.UI.Xaml.Application.Current.Resources["TextPrimary"])) throw new InvalidOperationException("Snap pressed label must use TextPrimary.");
                    // Puts snap back to its original checked value and the matching visual state.
                    // The GoToState result is not checked here.
                    snap.IsChecked = wasChecked; VisualStateManager.GoToState(snap, wasChecked == true ? "Checked" : "Normal", false);
                    // --round9-only runs a short path per palette: a signed-out small export
                    // dialog and the progress states. The continue then skips the rest of the
                    // script, and the next palette signs in again.
                    if (Array.IndexOf(Environment.GetCommandLineArgs(), "--round9-only") >= 0)
                    {
                        vm.Export.Settings.EmbedUpload = false;
                        account.ApplyAccountForCapture(false); Resize(1100, 700);
                        await DialogAsync(root, new ExportDialog(vm.Export), palette + "-04a-export-small");
                        account.ApplyAccountForCapture(true); Resize(width, height);
                        await CaptureProgressStatesAsync(root, vm, new UploadProgressViewModel(uploads, UploadHost.Catbox), palette);
                        continue;
                    }
                    (int W, int H)[] viewports = [(width, height), (960, 600), (1100, 700)];
                    foreach (var viewport in viewports)
                    {
                        Resize(viewport.W, viewport.H);
                        double[] volumes = [0, .75, 1];
                        foreach (var volume in volumes)
                        {
                            vm.Timeline.Volume = volume;
                            await SaveAsync(root, $"{palette}-r63-volume-{viewport.W}-{volume * 100:0}");
                        }
                    }
                    // Puts back the silent volume and the requested size before the editor-state
                    // helper, which also receives Resize and the base size.
                    vm.Timeline.Volume = 0; Resize(width, height);
                    await CaptureEditorStatesAsync(root, vm, window, palette, Resize, width, height);
                    Resize(1100, 700);
                    await SaveAsync(root, palette + "-02-editor-small");
                    Resize(width, height);
                    // Opening Effects through the view model flag, then closing it through
                    // CloseCommand, captures both directions. The closed capture waits until the
                    // panel has actually closed.
                    vm.Filters.IsVisible = true; await SaveAsync(root, palette + "-03-open-effects");
                    AssertEffectsRows(root, palette + "-03-open");
                    vm.Filters.CloseCommand.Execute(null);
                    await WaitForEffectsClosedAsync(root);
                    await SaveAsync(root, palette + "-02b-effects-closed");
                    vm.Filters.IsVisible = true; await SettleAsync();
                    // Crop editing is turned on only for the crop captures and the toolbar button
                    // state captures, then turned off before the reset-default capture.
                    vm.Filters.Crop.IsEditing = true;
                    window.CaptureScrollEffects(0);
                    await SaveAsync(root, palette + "-03a-effects-crop");
                    await ButtonStatesAsync(root, root, palette + "-03a-effects-crop", ("EffectsToolbarButton", Array.Empty<string>()));
                    AssertEffectsNav(root, 0, palette + "-03a");
                    vm.Filters.Crop.IsEditing = false;
                    await CaptureEffectsResetAsync(root, false, palette + "-03f-effects-reset-default");
                    await AssertEffectsResetConfirmationAsync(root, vm.Filters, palette);
                    // Saturation stays at 1.2 through the reset capture further down. It is set
                    // back to 1 only after the invalid-input check.
                    vm.Filters.Preset.Saturation = 1.2;
                    root.Descendants().OfType<FiltersPanel>().Single().ScrollToSection(1);
                    vm.Filters.Preset.Vibrance = -.25; vm.Filters.Preset.Brightness = .25;
                    await window.CaptureFrameAsync();
                    await SaveAsync(root, palette + "-03b-effects-adjustments");
                    // Vibrance and brightness are zeroed right after their capture. The later
                    // reset capture therefore shows only the saturation change.
                    AssertEffectsRows(root, palette + "-03b"); vm.Filters.Preset.Vibrance = 0; vm.Filters.Preset.Brightness = 0;
                    await SettleAsync(); AssertEffectsNav(root, 1, palette + "-03b");
                    await CaptureEffectsResetAsync(root, true, palette + "-03f-effects-reset");
                    // Finds the saturation editor by its target slider's name. The
                    // null-conditional access skips editors without a slider instead of throwing.
                    var saturation = root.Descendants().OfType<MeltaVik.Controls.NumericValue>().First(n => n.TargetSlider?.Name == "SaturationSlider");
                    ((IInvokeProvider)new ButtonAutomationPeer(((Grid)saturation.Content).Children.OfType<Microsoft.UI.Xaml.Controls.Button>().Single()).GetPattern(PatternInterface.Invoke)).Invoke();
                    // The button is pressed through its UI Automation Invoke pattern rather than
                    // pointer input, which fits the window having hit testing turned off.
                    await SettleAsync();
                    // Stores the vibrance slider's Y position before the error appears. It is the
                    // baseline for the shift check below.
                    var vibranceY = root.Descendants().OfType<Slider>().Single(s => s.Name == "VibranceSlider").TransformToVisual(root).TransformPoint(default).Y;
                    saturation.Descendants().OfType<TextBox>().Single().Text = "999";
                    // Finish(true) must return false for the out-of-range text "999". A true
                    // result means the value was accepted and the run fails.
                    if (saturation.Finish(true)) throw new InvalidOperationException("Effects accepted invalid input.");
                    await SaveAsync(root, palette + "-03b-numeric-invalid");
                    var forcedVibranceY = root.Descendants().OfType<Slider>().Single(s => s.Name == "VibranceSlider").TransformToVisual(root).TransformPoint(default).Y;
                    AssertNumericError(saturation, root, palette + "-saturation");
                    // The slider below must move down by exactly the error height plus 8 px,
                    // within 0.1 px. For example, a 20 px error must shift vibrance by 28 px.
                    if (Math.Abs(forcedVibranceY - vibranceY - saturation.ErrorTarget.ActualHeight - 8) > .1) throw new InvalidOperationException("Effects must shift by the error height.");
                    saturation.Finish(false); vm.Filters.Preset.Saturation = 1;
                    // After Finish(false), saturation is set back to its default before the
                    // effects list is scrolled to 110.
                    window.CaptureScrollEffects(110);
                    await SaveAsync(root, palette + "-12-effects-middle");
                    // Adds a text overlay and sets its caption. The 500 ms delay lets the rendered
                    // frame include the text before CaptureFrameAsync.
                    vm.Filters.AddTextCommand.Execute(null); vm.Filters.SelectedText.Text = "Capture preview";
                    await Task.Delay(500);
                    await window.CaptureFrameAsync(); await SaveAsync(root, palette + "-03c-effects-text");
                    AssertEffectsRows(root, palette + "-03c");
                    AssertEffectsNav(root, 2, palette + "-03c");
                    // Jumps to sections 0, 1 and 2 in turn. After each settle, the navigation
                    // highlight and the row layout must match the section.
                    var panelController = root.Descendants().OfType<FiltersPanel>().Single();
                    panelController.ScrollToSection(0); await SettleAsync();
                    AssertEffectsNav(root, 0, palette + "-03c-nav-crop"); AssertEffectsRows(root, palette + "-03c-nav-crop");
                    panelController.ScrollToSection(1); await SettleAsync();
                    AssertEffectsNav(root, 1, palette + "-03c-nav-adjustments");
                    AssertEffectsRows(root, palette + "-03c-nav-adjustments"); await SaveAsync(root, palette + "-03e-effects-nav-adjustments");
                    panelController.ScrollToSection(2); await SettleAsync();
                    AssertEffectsNav(root, 2, palette + "-03c-nav-text"); AssertEffectsRows(root, palette + "-03c-nav-text");
                    var textNumbers = root.Descendants().OfType<MeltaVik.Controls.NumericValue>().Where(n => n.TargetSlider?.Name is "TextSizeSlider" or "TextXSlider" or "TextYSlider").ToArray();
                    // Exactly three text editors must exist, and none may show a modified cue
                    // while the text is at its default values.
                    if (textNumbers.Length != 3 || textNumbers.Any(n => n.IsModified)) throw new InvalidOperationException("Default text values show modified cues.");
                    var text = vm.Filters.SelectedText;
                    // Stores the starting size and position, then moves all three away from them.
                    // The later restore returns them, and the modified cues must then clear.
                    var before = (text.Size, text.X, text.Y); text.Size = .09; text.X = .6; text.Y = .7;
                    await SaveAsync(root, palette + "-03c-text-modified");
                    await ButtonStatesAsync(root, root, palette + "-03c-text-modified", ("EffectsToolbarButton", Array.Empty<string>()));
                    // Each modified editor's button text must use the AccentText brush object
                    // itself, compared by reference just like the snap label check.
                    if (textNumbers.Any(n => !n.IsModified || !ReferenceEquals(((Grid)n.Content).Children.OfType<Microsoft.UI.Xaml.Controls.Button>().Single().Descendants().OfType<TextBlock>().Single().Foreground, Application.Current.Resources["AccentText"]))) throw new InvalidOperationException("Modified text values lack accent cues.");
                    var textMetrics = new List<object>();
                    foreach (var number in textNumbers)
                    {
                        // The editor's parent Grid is the row. Its height is recorded so the reset
                        // can be shown not to change the row layout.
                        var editor = VisualTreeHelper.GetParent(number) as Grid; var editorHeight = editor!.ActualHeight;
                        var reset = editor.Children.OfType<Microsoft.UI.Xaml.Controls.Button>().Single();
                        var textSlider = number.TargetSlider as MeltaVik.Controls.DefaultSlider; var originalText = (text.Size, text.X, text.Y);
                        ((IInvokeProvider)new ButtonAutomationPeer(reset).GetPattern(PatternInterface.Invoke)).Invoke();
                        await SettleAsync();
                        // Since && binds tighter than ||, each of the last three clauses reads
                        // "this slider is not X and X changed". A reset must change only its own
                        // property, restore the slider's default, disable its button and keep the
                        // row height.
                        if (textSlider!.Value != textSlider.DefaultValue || reset.IsEnabled || editor.ActualHeight != editorHeight || textSlider.Name != "TextSizeSlider" && text.Size != originalText.Item1 || textSlider.Name != "TextXSlider" && text.X != originalText.Item2 || textSlider.Name != "TextYSlider" && text.Y != originalText.Item3) throw new InvalidOperationException($"Text reset {textSlider.Name}: value {textSlider.Value:R}, default {textSlider.DefaultValue:R}, enabled {reset.IsEnabled}, row {editorHeight}/{editor.ActualHeight}, before {originalText}, after {(text.Size, text.X, text.Y)}.");
                        textMetrics.Add(new { textSlider.Name, rowHeight = editorHeight, textSlider.ActualWidth, textSlider.Value });
                    }
                    // All three text sliders must share one width; a single distinct ActualWidth
                    // is required.
                    if (textNumbers.Select(n => n.TargetSlider.ActualWidth).Distinct().Count() != 1) throw new InvalidOperationException("Text slider widths differ.");
                    File.WriteAllText(Path.Combine(_output, palette + "-text-reset-metrics.json"), JsonSerializer.Serialize(textMetrics));
                    // Restores the starting values. These were shown above to be unmodified, so
                    // every modified cue must disappear after the settle.
                    text.Size = before.Size; text.X = before.X; text.Y = before.Y;
                    await SettleAsync();
                    if (textNumbers.Any(n => n.IsModified)) throw new InvalidOperationException("Restored text values retain modified cues.");
                    var textSection = root.Descendants().OfType<StackPanel>().Single(p => p.Name == "TextSection");
                    var scroller = root.Descendants().OfType<ScrollViewer>().Single(v => v.Name == "EffectsScroller");
                    var textTop = textSection.TransformToVisual(scroller).TransformPoint(default).Y;
                    // The section top must lie from -1 up to just below the viewport height. If
                    // the section is at least as tall as the viewport, its top plus 46 px must
                    // also fit; for example, a top of 4 in a 500 px viewport passes.
                    if (textSection.MinHeight != 0 || textTop < -1 || textTop >= scroller.ViewportHeight || textSection.ActualHeight >= scroller.ViewportHeight && textTop + 46 > scroller.ViewportHeight)
                        throw new InvalidOperationException("Text heading did not reveal within the viewport.");
                    // Item1 is compared with positions and Item1 plus Item2 with the viewport
                    // height. The first row at or below the heading must be fully visible, within
                    // 1 px.
                    var firstAtomicRow = panelController.AtomicRows().First(row => row.Item1 >= textTop);
                    // The heading itself must sit 4 px below the scroller's top, within 1 px,
                    // after ScrollToSection(2).
                    if (Math.Abs(textTop - 4) > 1 || firstAtomicRow.Item1 < -1 || firstAtomicRow.Item1 + firstAtomicRow.Item2 > scroller.ViewportHeight + 1)
                        throw new InvalidOperationException("Text heading and its first control are not fully visible.");
                    var textHeader = textSection.Descendants().OfType<TextBlock>().Single(t => t.Name == "TextSectionHeader");
                    var textFirstRow = textSection.Descendants().OfType<TextBlock>().Single(t => t.Text == "Caption");
                    var textHeaderRow = VisualTreeHelper.GetParent(textHeader) as Grid;
                    var textFirstRowTop = textFirstRow.TransformToVisual(textSection).TransformPoint(default).Y;
                    // The gap runs from the header row's bottom to the caption's top. For example,
                    // a header at 0 with height 24 and a caption at 28 give a 4 px gap, which must
                    // match within 0.1 px.
                    var textHeaderGap = textFirstRowTop - (textHeaderRow!.TransformToVisual(textSection).TransformPoint(default).Y + textHeaderRow.ActualHeight);
                    if (Math.Abs(textHeaderGap - 4) > .1)
                    {
                        throw new InvalidOperationException("Caption gap must be 4px.");
                    }
                    File.WriteAllText(Path.Combine(_output, palette + "-text-spacing.json"), JsonSerializer.Serialize(new { captionGap = textHeaderGap }));
                    var textHorizontal = root.Descendants().OfType<MeltaVik.Controls.NumericValue>().Single(n => n.TargetSlider?.Name == "TextXSlider");
                    ((IInvokeProvider)new ButtonAutomationPeer(((Grid)textHorizontal.Content).Children.OfType<Microsoft.UI.Xaml.Controls.Button>().Single()).GetPattern(PatternInterface.Invoke)).Invoke();
                    await SettleAsync();
                    // As with saturation, "999" must be rejected before the horizontal-position
                    // capture.
                    textHorizontal.Descendants().OfType<TextBox>().Single().Text = "999"; if (textHorizontal.Finish(true)) throw new InvalidOperationException("Position accepted invalid input.");
                    await SaveAsync(root, $"{palette}-03c-horizontal-invalid");
                    var horizontalEditor = VisualTreeHelper.GetParent(textHorizontal) as Microsoft.UI.Xaml.Controls.Grid;
                    var horizontalLabel = horizontalEditor!.Children.OfType<TextBlock>().First(t => t.Text == "Horizontal position");
                    var horizontalError = textHorizontal.ErrorTarget;
                    var horizontalLabelRight = horizontalLabel.TransformToVisual(horizontalEditor).TransformPoint(default).X + horizontalLabel.ActualWidth;
                    var horizontalErrorLeft = horizontalError.TransformToVisual(horizontalEditor).TransformPoint(default).X;
                    AssertNumericError(textHorizontal, root, palette + "-horizontal");
                    // The error must start at or below the bottom of the editor row, with 0.1 px
                    // slack, and stay within the row's left and right edges.
                    if (horizontalError.TransformToVisual(horizontalEditor).TransformPoint(default).Y < horizontalEditor.ActualHeight - .1
                        || horizontalErrorLeft < 0 || horizontalErrorLeft + horizontalError.ActualWidth > horizontalEditor.ActualWidth)
                        throw new InvalidOperationException("Position error overlaps its label or exceeds its row.");
                    // The gap is measured from the label's right edge to the error's left edge. It
                    // can be negative because the error sits below the label, not beside it.
                    File.WriteAllText(Path.Combine(_output, palette + "-position-metrics.json"), JsonSerializer.Serialize(new { labelWidth = horizontalLabel.ActualWidth, errorWidth = horizontalError.ActualWidth, columnWidth = horizontalEditor.ColumnDefinitions[0].ActualWidth, rowWidth = horizontalEditor.ActualWidth, labelRight = horizontalLabelRight, errorLeft = horizontalErrorLeft, gap = horizontalErrorLeft - horizontalLabelRight }));
                    textHorizontal.Finish(false);
                    // Repeats the invalid-input check for every numeric editor in the tree, not
                    // only the text ones. Each error must be collapsed again after Finish(false).
                    foreach (var number in root.Descendants().OfType<MeltaVik.Controls.NumericValue>())
                    {
                        number.BeginCaptureEdit();
                        number.Descendants().OfType<TextBox>().Single().Text = "999"; await SettleAsync();
                        AssertNumericError(number, root, palette + "-" + number.TargetSlider.Name);
                        number.Finish(false); await SettleAsync();
                        if (number.ErrorTarget.Visibility != Visibility.Collapsed) throw new InvalidOperationException("Numeric error did not collapse.");
                    }
                    // At 1100x700 the Text section must still show 4 px from the scroller's top,
                    // within 1 px.
                    Resize(1100, 700); await SaveAsync(root, palette + "-03c-effects-text-small");
                    AssertEffectsRows(root, palette + "-03c-small");
                    textTop = textSection.TransformToVisual(scroller).TransformPoint(default).Y;
                    if (Math.Abs(textTop - 4) > 1) throw new InvalidOperationException("Small Text section reveal failed.");
                    var textY = root.Descendants().OfType<Slider>().Single(slider => slider.Name == "TextYSlider");
                    // Keyboard focus on the vertical-position slider must bring its whole row into
                    // view at full opacity. Rows that are only partly visible fail.
                    textY.Focus(FocusState.Programmatic); await SettleAsync();
                    var textFocusY = textY.TransformToVisual(scroller).TransformPoint(default).Y;
                    if (textY.Opacity != 1 || textFocusY < 0 || textFocusY + textY.ActualHeight > scroller.ViewportHeight) throw new InvalidOperationException("Keyboard focus must reveal the complete Effects row.");
                    AssertEffectsRows(root, palette + "-03-small-keyboard");
                    // Repeats the section navigation checks at the small size, saving one capture
                    // per section.
                    for (var targetNav = 0; targetNav < 3; targetNav++)
                    {
                        panelController.ScrollToSection(targetNav);
                        await SettleAsync();
                        var targetNavName = $"{palette}-03-small-nav-{targetNav}";
                        await SaveAsync(root, targetNavName);
                        AssertEffectsNav(root, targetNav, targetNavName);
                        AssertEffectsRows(root, targetNavName);
                    }
                    var colorPanel = root.Descendants().OfType<StackPanel>().Single(p => p.Name == "TextColorGroup");
                    colorPanel.Descendants().OfType<Microsoft.UI.Xaml.Controls.Button>().First().Focus(FocusState.Programmatic);
                    await SettleAsync();
                    // Focusing the first swatch must scroll the whole color group into view
                    // together, with 1 px slack at the bottom.
                    var colorTop = colorPanel.TransformToVisual(scroller).TransformPoint(default).Y;
                    if (colorTop < 0 || colorTop + colorPanel.ActualHeight > scroller.ViewportHeight + 1)
                        throw new InvalidOperationException("Color heading and swatches must be visible together.");
                    var swatchModes = colorPanel.Descendants().OfType<Microsoft.UI.Xaml.Controls.Primitives.ToggleButton>().Select(Microsoft.UI.Xaml.Automation.AutomationProperties.GetName).ToArray();
                    // The two appearance toggles must carry exactly these automation names in this
                    // order.
                    if (!swatchModes.SequenceEqual(new[] { "Outline", "Background box" }))
                        throw new InvalidOperationException("Appearance toggles need accessible names.");
                    var hex = colorPanel.Descendants().OfType<TextBox>().Single();
                    var hexRight = hex.TransformToVisual(colorPanel).TransformPoint(default).X + hex.ActualWidth;
                    // The hex box needs a 5 px left margin and must end within 1 px of the panel's
                    // right edge.
                    if (hex.Margin.Left != 5 || hexRight > colorPanel.ActualWidth + 1)
                        throw new InvalidOperationException("Text color entry must retain its gap and fit inside the panel.");
                    await SaveAsync(root, palette + "-03d-effects-color-small");
                    // ContentElement is the ScrollViewer inside the TextBox template. Its offset
                    // within the box is compared before and after focus.
                    var input = hex.Descendants().OfType<ScrollViewer>().Single(v => v.Name == "ContentElement");
                    var rest = input.TransformToVisual(hex).TransformPoint(default);
                    hex.Focus(FocusState.Programmatic);
                    await SettleAsync();
                    await SaveAsync(root, palette + "-03d-hex-focused");
                    var focused = input.TransformToVisual(hex).TransformPoint(default);
                    // Point equality is exact, so any sub-pixel movement of the text on focus
                    // fails.
                    if (rest != focused) throw new InvalidOperationException("Hex text must retain its position on focus.");
                    // A horizontal scroll range above 0.5 px means the text does not fit. The box
                    // also needs 4 px side padding and a height of exactly 32.
                    if (input.ScrollableWidth > .5 || hex.Padding.Left != 4 || hex.Padding.Right != 4 || hex.ActualHeight != 32)
                        throw new InvalidOperationException("Focused hex must fit with 4px padding in a 32px row.");
                    File.WriteAllText(Path.Combine(_output, palette + "-03d-hex-fit.json"), JsonSerializer.Serialize(new { hex.ActualWidth, hex.ActualHeight, input.ExtentWidth, input.ViewportWidth, input.ScrollableWidth, input.HorizontalOffset, restX = rest.X, restY = rest.Y, focusedX = focused.X, focusedY = focused.Y }));
                    AssertEffectsRows(root, palette + "-03d-color-small");
                    // Skips the first button of the color group, which took focus above, and
                    // forces the second through its visual states, ending at Normal.
                    var swatch = colorPanel.Descendants().OfType<Microsoft.UI.Xaml.Controls.Button>().Skip(1).First();
                    foreach (var state in new[] { "PointerOver", "Pressed", "Normal" })
                    { if (!VisualStateManager.GoToState(swatch, state, false)) throw new InvalidOperationException("Swatch state missing: " + state); await SettleAsync(); await SaveAsync(root, palette + "-03d-swatch-" + state); }
                    Resize(width, height);
                    vm.Export.Settings.EmbedUpload = false;
                    // Embedding upload off and CRF mode set the state the first export dialog
                    // captures show.
                    vm.Export.Settings.BitrateMode = BitrateMode.Crf;
                    // The callback casts the dialog content to ScrollViewer, so an export dialog
                    // with other content throws InvalidCastException and fails the run.
                    await DialogAsync(root, new ExportDialog(vm.Export), palette + "-04-export", dialog =>
                    {
                        var view = (ScrollViewer)dialog.Content;
                        view.ScrollToElement((FrameworkElement)view.Content, alignTop: false);
                        return Task.CompletedTask;
                    });
                    var advanced = new ExportDialog(vm.Export);
                    // A separate dialog instance is used for the advanced captures, so expanding
                    // it does not affect the other dialog instances.
                    advanced.ExpandAdvancedForCapture();
                    await DialogAsync(root, advanced, palette + "-04-export-advanced", dialog =>
                    {
                        var view = (ScrollViewer)dialog.Content;
                        view.ScrollToElement((FrameworkElement)view.Content, alignTop: false);
                        return Task.CompletedTask;
                    });
                    Resize(1100, 700);
                    await DialogAsync(root, new ExportDialog(vm.Export), palette + "-04a-export-small-signed-in", dialog =>
                    {
                        var view = (ScrollViewer)dialog.Content;
                        view.ScrollToElement((FrameworkElement)view.Content, alignTop: false);
                        return Task.CompletedTask;
                    });
                    Resize(width, height);
                    // A signed-out small export capture is taken between two resizes back to the
                    // base size, then the account is signed in again.
                    account.ApplyAccountForCapture(false);
                    Resize(1100, 700);
                    await DialogAsync(root, new ExportDialog(vm.Export), palette + "-04a-export-small");
                    Resize(width, height);
                    account.ApplyAccountForCapture(true);
                    var signIn = vm.Export.SignIn;
                    // Swaps in a delegate that throws, so running SignInCommand while signed in
                    // fails the run if it tries to sign in. The original delegate is put back
                    // after the command returns.
                    vm.Export.SignIn = () => { throw new InvalidOperationException("Capture invoked sign-in."); };
                    vm.Export.SignInCommand.Execute(null);
                    vm.Export.SignIn = signIn;
                    // Export settings are snapshotted as JSON. Applying the signed-in state again
                    // must keep upload available and leave every serialized setting unchanged.
                    var accountSettings = JsonSerializer.Serialize(vm.Export.Settings);
                    account.ApplyAccountForCapture(true);
                    if (!vm.Export.CanUpload || JsonSerializer.Serialize(vm.Export.Settings) != accountSettings)
                        throw new InvalidOperationException("Account transition changed export settings.");
                    await DialogAsync(root, new ExportDialog(vm.Export), palette + "-04b-export-signed-in");
                    var preUploadSettings = JsonSerializer.Serialize(vm.Export.Settings);
                    vm.Export.Settings.EmbedUpload = true;
                    // Calls the non-public CreateDiscordOptimizedSettings through reflection to
                    // get the effective preset settings. The result is checked against the text
                    // the dialog shows.
                    var discordSettings = (ExportSettings)typeof(ExportViewModel).GetMethod("CreateDiscordOptimizedSettings", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(vm.Export, null)!;
                    var summaryFormat = vm.Export.DiscordPresetFormat;
                    var summaryQuality = vm.Export.DiscordPresetQuality;
                    // Words are split on spaces, so a quality summary of nine or more words fails.
                    if (summaryQuality.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > 8)
                        throw new InvalidOperationException("Discord summary exceeds eight words.");
                    // A bitrate of 7500 formats as "7.5 Mbps" followed by the mode in capitals,
                    // and a MaxHeight of 720 must appear as "720p". The format line must contain
                    // the container in capitals.
                    if (!vm.Export.ShowsDiscordPreset || vm.Export.ExportActionText != "Export and upload"
                        || !summaryFormat.Contains(discordSettings.Container.ToUpperInvariant())
                        || !summaryQuality.Contains($"{discordSettings.Bitrate / 1000.0:0.##} Mbps {discordSettings.BitrateMode.ToString().ToUpperInvariant()}")
                        || !summaryQuality.Contains($"{discordSettings.MaxHeight}p"))
                        throw new InvalidOperationException("Discord summary differs from effective encode settings.");
                    await DialogAsync(root, new ExportDialog(vm.Export), palette + "-04c-export-upload", dialog =>
                    {
                        var view = (ScrollViewer)dialog.Content;
                        view.ScrollToElement((FrameworkElement)view.Content, alignTop: false);
                        return Task.CompletedTask;
                    });
                    // With upload still on, turning the preset off must hide the Discord summary
                    // but keep the upload action text.
                    vm.Export.Settings.DiscordOptimized = false;
                    if (vm.Export.ShowsDiscordPreset || vm.Export.ExportActionText != "Export and upload")
                        throw new InvalidOperationException("Manual upload presentation did not return.");
                    vm.Export.Settings.DiscordOptimized = true;
                    vm.Export.Settings.EmbedUpload = false;
                    // With the preset on but upload off, the action must read plain "Export" and
                    // the settings JSON must equal the snapshot taken before upload was turned on.
                    if (vm.Export.ShowsDiscordPreset || vm.Export.ExportActionText != "Export" || JsonSerializer.Serialize(vm.Export.Settings) != preUploadSettings)
                        throw new InvalidOperationException("Discord preset changed manual selections.");
                    // Visits every button that owns a MenuFlyout and opens it transiently.
                    // "SettingsMenuButton" becomes the name part "settings" and "FileMenuButton"
                    // becomes "file".
                    foreach (var b in root.Descendants().OfType<Microsoft.UI.Xaml.Controls.Button>().Where(b => b.Flyout is MenuFlyout))
                    {
                        b.Flyout.ShowAt(b, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { ShowMode = Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowMode.Transient });
                        await SaveAsync(root, palette + "-05-" + b.Name.Replace("MenuButton", "").Replace("Button", "").ToLowerInvariant());
                        if (b.Name == "SettingsMenuButton")
                        {
                            var menu = (MenuFlyout)b.Flyout;
                            var preferences = menu.Items.OfType<Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem>().Single(i => i.Text == "Preferences");
                            // The top level of the settings menu may hold no toggle items.
                            // Preferences must hold exactly four, and none may be "Mix audio
                            // tracks".
                            if (menu.Items.OfType<Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>().Any() || preferences.Items.OfType<Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>().Count() != 4
                                || preferences.Items.OfType<Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem>().Any(i => i.Text == "Mix audio tracks"))
                                throw new InvalidOperationException("Persistent settings must be grouped without duplicate mixing.");
                            // The Preferences submenu is expanded through its automation
                            // ExpandCollapse pattern for one capture, then collapsed again.
                            var preferencePeer = Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer.CreatePeerForElement(preferences);
                            var expansion = (Microsoft.UI.Xaml.Automation.Provider.IExpandCollapseProvider)preferencePeer.GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.ExpandCollapse);
                            expansion.Expand(); await SaveAsync(root, palette + "-05-preferences"); expansion.Collapse();
                        }
                        if (b.Name == "FileMenuButton")
                        {
                            // The file menu is closed, the window resized to 1100x700 and the menu
                            // reopened, so its small capture reflects the new size. The base size
                            // is restored afterwards.
                            AssertEffectsRows(root, palette + "-05-file"); b.Flyout.Hide(); Resize(1100, 700); await SettleAsync();
                            b.Flyout.ShowAt(b, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { ShowMode = Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowMode.Transient });
                            await SaveAsync(root, palette + "-05-file-small"); AssertEffectsRows(root, palette + "-05-file-small"); Resize(width, height);
                        }
                        // Each flyout is closed and focus goes back to FocusSink before the next
                        // button, so one open menu never appears in another's capture.
                        b.Flyout.Hide(); focusSink.Focus(FocusState.Programmatic); await SettleAsync();
                    }
                    await DialogAsync(root, new FeedbackDialog(vm.Feedback), palette + "-06-feedback");
                    // Names use only the width, giving "-r64-feedback-1100" and
                    // "-r64-feedback-960" for each palette.
                    foreach (var viewport in new[] { (W: 1100, H: 700), (W: 960, H: 600) })
                    {
                        Resize(viewport.W, viewport.H);
                        await DialogAsync(root, new FeedbackDialog(vm.Feedback), $"{palette}-r64-feedback-{viewport.W}");
                        await DialogAsync(root, new ExportDialog(vm.Export), $"{palette}-r64-export-{viewport.W}", dialog =>
                        {
                            var view = (ScrollViewer)dialog.Content;
                            view.ScrollToElement((FrameworkElement)view.Content, alignTop: false); return Task.CompletedTask;
                        });
                    }
                    Resize(width, height); vm.Filters.IsVisible = false;
                    // Splits the first segment at the clip's midpoint and selects the last segment
                    // for the segment and trim captures.
                    var segment = vm.Timeline.Segments[0]; vm.Timeline.SplitSegmentAt(segment, TimeSpan.FromSeconds(vm.Clip.Duration.TotalSeconds / 2), true);
                    vm.Timeline.SelectedSegment = vm.Timeline.Segments.Last();
                    await SaveAsync(root, palette + "-07-segment");
                    var timeline = root.Descendants().OfType<TimelineView>().Single();
                    // Shows the trim readout for the selected segment in the two modes passed as
                    // true and false. Passing null then clears it.
                    timeline.CaptureTrimReadout(vm.Timeline.SelectedSegment, true);
                    await SaveAsync(root, palette + "-07-trim-drag-in");
                    timeline.CaptureTrimReadout(vm.Timeline.SelectedSegment, false);
                    await SaveAsync(root, palette + "-07-trim-drag-out");
                    timeline.CaptureTrimReadout(null, false);
                    await DialogAsync(root, new UpdateAvailableDialog(UpdateService.CurrentVersion, new Version(1, 1), "Capture fixture release notes."), palette + "-08-update");
                    foreach (var discard in new[] { false, true })
                        await DialogAsync(root, new RestoreSessionDialog("sample.mp4", "Saved 14:32", "2 segments, 0:20"), palette + "-09-restore" + (discard ? "-discard" : ""),
                            dialog => DismissRestoreAsync(root, palette, discard, dialog));
                    // Fixture values named IsExporting, ExportProgress and ExportStatus prepare
                    // the export view model for the progress dialog capture. IsExporting is
                    // cleared right after.
                    SetFixture(vm.Export, "IsExporting", true); SetFixture(vm.Export, "ExportProgress", 42d); SetFixture(vm.Export, "ExportStatus", "Encoding capture fixture");
                    await DialogAsync(root, new ExportProgressDialog(vm.Export), palette + "-10-export-progress");
                    SetFixture(vm.Export, "IsExporting", false);
                    var upload = new UploadProgressViewModel(uploads, UploadHost.Catbox);
                    // A fresh upload view model with fixture values at 42 is used both for the
                    // upload dialog and for the progress-state captures.
                    SetFixture(upload, "Stage", UploadStage.Uploading); SetFixture(upload, "ProgressPercent", 42d); SetFixture(upload, "StatusMessage", "Uploading capture fixture");
                    await DialogAsync(root, new UploadProgressDialog(upload), palette + "-11-upload-progress");
                    await CaptureProgressStatesAsync(root, vm, upload, palette);
                    // Signing out must disable Effects entirely: not signed in, not Pro, filters
                    // disabled and hidden, effects unavailable, while the button label stays
                    // "Effects".
                    vm.Filters.IsVisible = false; account.ApplyAccountForCapture(false);
                    if (account.IsSignedIn || vm.IsPro || vm.Filters.IsEnabled || vm.Filters.IsVisible || vm.CanUseEffects || vm.EffectsButtonText != "Effects")
                        throw new InvalidOperationException("Locked capture must be signed out with Effects closed.");
                    await SaveAsync(root, palette + "-30-effects-locked");
                    await ButtonStatesAsync(root, root, palette + "-30-effects-locked", ("EffectsToolbarButton", Array.Empty<string>()));
                    window.ShowLockedEffectsFlyout();
                    // The locked flyout is found in the toolbar button's resources and closed, so
                    // the next palette starts without it.
                    await SaveAsync(root, palette + "-30b-effects-locked-flyout");
                    ((Flyout)((Microsoft.UI.Xaml.Controls.Button)root.FindName("EffectsToolbarButton")).Resources["LockedEffectsFlyout"])
                        .Hide();
                }
            }
            catch (Exception e) { error = e.ToString(); }
        }
        finally
        {
            // One last foreground check runs before the timer stops, so a focus change during the
            // final steps still counts toward _focusViolation.
            CheckFocus();
            timer.Stop();
            var foreground = GetForegroundWindow();
            // Success needs both no exception and no recorded focus violation. A run that finishes
            // every palette can still fail on focus alone.
            var success = error is null && !_focusViolation;
            var path = Path.Combine(_output, "capture-report.json");
            // The report records the foreground window before and after, the app handle, and
            // whether the app itself took the foreground. The warning is null when the foreground
            // is unchanged or already counted as a violation.
            var report = JsonSerializer.Serialize(new
            {
                success,
                error,
                palettes = Option("--palettes") ?? "Dark,Light,Discord,OLED",
                files = Files,
                skipped = Skipped,
                popupLayers = PopupLayers,
                foreground = new
                {
                    before = _foreground,
                    after = foreground,
                    app = _hwnd,
                    appBecameForeground = _focusViolation,
                    unchanged = foreground == _foreground,
                    warning = foreground == _foreground || _focusViolation ? null : "Foreground changed outside the capture app."
                },
                video = VerifyPlayback ? "Live LibVLC verification; all players forced silent." : "FFmpeg decoded sample frame in the existing ScrubFallbackFrame image layer; LibVLC is not started."
            }, new JsonSerializerOptions { WriteIndented = true });
            // The report is written before the window closes, so it exists even when the run
            // failed during setup.
            await File.WriteAllTextAsync(path, report);
            // Null when setup threw before the window was created. Otherwise CloseForUpdate closes
            // it.
            window?.CloseForUpdate();
            // Exit code 0 only on full success, 1 otherwise. Exiting here also means an exception
            // caught above is never rethrown.
            Environment.Exit(success ? 0 : 1);
        }
    }
}
