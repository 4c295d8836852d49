/*
 * Checks a rendered WinUI window against fixed layout rules, writes metrics, and saves a PNG of
 * the window with its open popups. RunAsync first awaits SettleAsync and
 * WaitForEffectsClosedAsync. It then runs assertions that depend on the capture name's suffix and
 * throws InvalidOperationException on the first broken rule. Each check group writes a JSON file
 * into _output. Only after the checks does it render the root, composite each open popup's own
 * render into that pixel buffer, reject near-uniform images, encode the PNG, and append records to
 * PopupLayers and Files.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading.Tasks;
using MeltaVik.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;

namespace MeltaVik.Diagnostics;

internal static partial class UiCaptureMode
{
    /// <summary>
    /// renderScale 1 renders at the default size; any other value requests explicit pixel
    /// dimensions, for example a 1000×700 root at 1.5 gives 1500×1050.
    /// </summary>
    public static async Task RunAsync(FrameworkElement root, string name, double renderScale = 1)
    {
        await SettleAsync();
        await WaitForEffectsClosedAsync(root);
        var effects = (Button)root.FindName("EffectsToolbarButton");
        // The casts and Single expect a Grid whose first child is a StackPanel holding exactly one
        // TextBlock; any other shape throws before the label text is compared.
        if (effects.Padding.Left != 8 || effects.Padding.Right != 8 ||
            ((StackPanel)((Grid)effects.Content).Children[0]).Children.OfType<TextBlock>().Single().Text != "Effects")
            throw new InvalidOperationException("Effects requires symmetric insets and a stable label.");
        // Inside the lambda, name is the button name being measured, while the file name outside
        // it still uses the capture name.
        File.WriteAllText(Path.Combine(_output, $"{name}-menu-layout.json"), JsonSerializer.Serialize(
            new[] { "FileMenuButton", "EffectsToolbarButton", "SettingsMenuButton" }.Select(name => {
                var button = (Button)root.FindName(name);
                return new { button = name, actualWidth = button.ActualWidth, contentWidth = ((FrameworkElement)button.Content).ActualWidth,
                    horizontalPadding = button.Padding.Left + button.Padding.Right };
            })));

        // Only these capture suffixes run the timeline scrollbar, ruler and playhead checks.
        if (name.EndsWith("-15-zoomed") || name.EndsWith("-15-zoomed-left") ||
            name.EndsWith("-02-editor") || name.EndsWith("-02-editor-small") ||
            name.EndsWith("-16-editor-960x600"))
        {
            var timeline = Descendants(root).OfType<TimelineView>().Single();
            // Contains matches both the -15-zoomed and -15-zoomed-left captures.
            if (name.Contains("-15-zoomed", StringComparison.Ordinal))
            {
                var playhead = (Button)timeline.FindName("OffscreenPlayheadButton");
                var chip = Descendants(playhead).OfType<Border>().Single(b => b.Name == "Chip");
                // TransformPoint of the default point maps each element's top-left corner into
                // root coordinates, so the three tops can be compared directly.
                var targetTop = playhead.TransformToVisual(root).TransformPoint(new()).Y;
                var chipTop = chip.TransformToVisual(root).TransformPoint(new()).Y;
                var rulerTop = ((Canvas)timeline.FindName("RulerCanvas"))
                    .TransformToVisual(root).TransformPoint(new()).Y;
                // The chip top must sit 2 ±0.5 below the ruler top, and the 32px target must end
                // within 20px of the ruler top. For example, with the ruler at 100, a chip at 102
                // passes and a target top of 88 passes (88+32=120), while 89 fails.
                if (playhead.ActualHeight != 32 || chip.ActualHeight != 16 ||
                    Math.Abs(chipTop - rulerTop - 2) > 0.5 || targetTop + 32 > rulerTop + 20)
                    throw new InvalidOperationException("Playhead target must preserve the chip and clear clips.");
                // GoToState returns false when a state is missing; Normal is visited last, so the
                // target is left in its resting state for the render.
                foreach (var state in new[] { "PointerOver", "Pressed", "Normal" })
                    if (!VisualStateManager.GoToState(playhead, state, false))
                        throw new InvalidOperationException("Playhead target state missing: " + state);
                File.WriteAllText(Path.Combine(_output, $"{name}-playhead-target.json"),
                    JsonSerializer.Serialize(new
                    {
                        targetHeight = playhead.ActualHeight,
                        chipHeight = chip.ActualHeight,
                        targetTop,
                        chipTop,
                        rulerTop
                    }));
            }
            var scroller = (ScrollViewer)timeline.FindName("TimelineScroller");
            var bar = (ScrollBar)timeline.FindName("TimelineScrollBar");
            var canvas = (Canvas)timeline.FindName("TimelineCanvas");
            // These positions are taken relative to the timeline, not the root; barTop is the
            // bar's top edge and clipBottom is the bottom edge of the clip canvas.
            var barTop = bar.TransformToVisual(timeline).TransformPoint(new()).Y;
            var clipBottom = canvas.TransformToVisual(timeline).TransformPoint(new()).Y + canvas.ActualHeight;
            var barLeft = bar.TransformToVisual(timeline).TransformPoint(new()).X;
            var scrollerLeft = scroller.TransformToVisual(timeline).TransformPoint(new()).X;
            if (bar.Visibility == Visibility.Visible && Math.Abs(barLeft - scrollerLeft) > 0.5)
                throw new InvalidOperationException("Timeline scrollbar must align with the lane content.");
            var rulerCanvas = (Canvas)timeline.FindName("RulerCanvas");
            // The comparison uses the set Width of the ruler canvas, each ruler Rectangle and the
            // clip canvas, not their ActualWidth.
            if (Math.Abs(rulerCanvas.Width - canvas.Width) > 0.5 ||
                rulerCanvas.Children.OfType<Rectangle>().Any(r => Math.Abs(r.Width - canvas.Width) > 0.5))
                throw new InvalidOperationException("Ruler bands must span the canvas.");
            // When there is effectively nothing to scroll, the canvas must be exactly as wide as
            // the viewport.
            if (scroller.ScrollableWidth <= 0.5 && Math.Abs(canvas.Width - scroller.ViewportWidth) > 0.5)
                throw new InvalidOperationException("Fit timeline must use both equal scroller gutters.");
            // A label's width is estimated as characters × FontSize × 0.55. The label must be
            // hidden exactly when that span overlaps 9px on either side of headLeft. Example:
            // headLeft 200 and "00:10" at size 11 gives a width of 30.25; at x=170 it ends at
            // 200.25, which is past 191 and starts before 209, so its Opacity must be 0.
            var headLeft = Canvas.GetLeft((Canvas)timeline.FindName("PlayheadCanvas")) + 1;
            foreach (var label in rulerCanvas.Children.OfType<TextBlock>())
            {
                var x = Canvas.GetLeft(label);
                var renderedWidth = label.Text.Length * label.FontSize * 0.55;
                var overlapsHead = x < headLeft + 9 && x + renderedWidth > headLeft - 9;
                if (label.Opacity != (overlapsHead ? 0 : 1))
                    throw new InvalidOperationException("Ruler labels must clear the full head plus four pixels.");
            }
            // == and != bind left to right, so the first clause requires the bar to be visible
            // exactly when ScrollableWidth exceeds 0.5. The bar's value and maximum must follow
            // the scroller. A visible bar must not start above the clip bottom.
            if (bar.Visibility == Visibility.Visible != (scroller.ScrollableWidth > 0.5) ||
                Math.Abs(bar.Value - scroller.HorizontalOffset) > 0.5 ||
                Math.Abs(bar.Maximum - scroller.ScrollableWidth) > 0.5 ||
                bar.Visibility == Visibility.Visible && barTop < clipBottom - 0.5)
            {
                throw new InvalidOperationException(
                    $"Timeline scrollbar {name}: {bar.Visibility}, offset {bar.Value}/{scroller.HorizontalOffset}, max {bar.Maximum}/{scroller.ScrollableWidth}, top {barTop}, clip bottom {clipBottom}.");
            }
            File.WriteAllText(Path.Combine(_output, $"{name}-scrollbar.json"),
                System.Text.Json.JsonSerializer.Serialize(new
                {
                    visible = bar.Visibility == Visibility.Visible,
                    bar.Value,
                    bar.Maximum,
                    bar.ViewportSize,
                    barTop,
                    clipBottom,
                    barLeft,
                    laneLeft = scrollerLeft,
                    hiddenLabels = rulerCanvas.Children.OfType<TextBlock>().Count(t => t.Opacity == 0),
                    clipHeight = canvas.ActualHeight
                }));
        }

        // Only these suffixes select a slider whose keyboard focus visual is checked; every other
        // capture skips the focus block.
        string? focusSlider = name.EndsWith("-12-effects-middle") ? "VibranceSlider" :
            name.EndsWith("-03c-effects-text-small") ? "TextSizeSlider" :
            name.EndsWith("-21-export-bitrate") ? "BitrateSlider" : null;
        if (focusSlider is not null)
        {
            // The search covers the root and the child of every open popup, so a slider inside a
            // flyout is found. Single requires exactly one laid-out slider with that name.
            var roots = VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot).Select(p => p.Child)
                .OfType<DependencyObject>().Prepend(root);
            var slider = roots.SelectMany(Descendants).OfType<Slider>()
                .Single(s => s.Name == focusSlider && s.ActualWidth > 0);
            // Focus runs first; because && short-circuits, the brush, thickness and corner checks
            // are reached only after it returns true. The brush must be the same instance as the
            // AccentText resource, not just an equal color.
            if (!(slider.Focus(FocusState.Keyboard) &&
                ReferenceEquals(slider.FocusVisualPrimaryBrush, Microsoft.UI.Xaml.Application.Current.Resources["AccentText"]) &&
                slider.FocusVisualPrimaryThickness == new Thickness(2) && slider.FocusVisualSecondaryThickness == new Thickness(1) &&
                slider.CornerRadius.TopLeft != 0))
            {
                throw new InvalidOperationException("Slider focus must use the rounded accent treatment.");
            }
            // Controls.DefaultSlider must also have a zero focus margin.
            if (slider is Controls.DefaultSlider && slider.FocusVisualMargin != new Thickness(0))
            {
                throw new InvalidOperationException("Effects focus must stay inside the content column.");
            }
            await SettleAsync();
            // thickness and separation are written as the constants the checks above enforced. The
            // cast requires the focus brush to be a SolidColorBrush.
            File.WriteAllText(Path.Combine(_output, $"{name}-focus.json"),
                JsonSerializer.Serialize(new
                {
                    slider = slider.Name,
                    color = ((SolidColorBrush)slider.FocusVisualPrimaryBrush).Color.ToString(),
                    thickness = 2,
                    separation = 1,
                    radius = slider.CornerRadius.TopLeft
                }));
        }

        // A layout pass runs before the interaction-target and clip-label checks so they read
        // current sizes.
        root.UpdateLayout();
        AssertInteractionTargets(root, name);
        if (name.EndsWith("-02-editor-small") || name.EndsWith("-02-editor") || name.EndsWith("-07-segment") ||
            name.EndsWith("-16-editor-960x600"))
        {
            var timeline = Descendants(root).OfType<TimelineView>().Single();
            // Clip canvases are those tagged "dyn" that hold a TextBlock at Left 6. The Select
            // runs, and may throw, during the final ToArray.
            var labels = Descendants(timeline).OfType<Canvas>()
                .Where(c => c.Tag is "dyn" && c.Children.OfType<TextBlock>().Any(t => Canvas.GetLeft(t) == 6)).ToArray()
                .Select(c => {
                    var label = c.Children.OfType<TextBlock>().First(t => Canvas.GetLeft(t) == 6);
                    var icon = c.Children.OfType<Image>().First();
                    // The top gap is the label top minus 3; the bottom gap is the space between
                    // the label bottom and the first Image. Example: label top 6, height 16 and
                    // icon top 26 give gaps of 3 and 4, which pass. The clip must be exactly 93
                    // tall.
                    var top = Canvas.GetTop(label) - 3;
                    var bottom = Canvas.GetTop(icon) - Canvas.GetTop(label) - label.ActualHeight;
                    if (top < 2 || bottom < 2 || c.ActualHeight != 93)
                        throw new InvalidOperationException("Clip label padding is too tight.");
                    return new { topGap = top, bottomGap = bottom, labelHeight = label.ActualHeight, clipHeight = c.ActualHeight,
                        timelineHeight = timeline.ActualHeight };
                }).ToArray();
            if (labels.Length == 0) throw new InvalidOperationException("No clip label metrics.");
            File.WriteAllText(Path.Combine(_output, $"{name}-labels.json"),
                System.Text.Json.JsonSerializer.Serialize(labels));
        }

        var bitmap = new RenderTargetBitmap();
        if (renderScale == 1) await bitmap.RenderAsync(root);
        else await bitmap.RenderAsync(root,
            (int)Math.Round(root.ActualWidth * renderScale), (int)Math.Round(root.ActualHeight * renderScale));
        var (width, height) = (bitmap.PixelWidth, bitmap.PixelHeight);
        var pixels = (await bitmap.GetPixelsAsync()).ToArray();
        // renderResolution is pixels per layout unit, for example 1500/1000 = 1.5. It scales popup
        // origins into bitmap coordinates.
        var renderResolution = (width / root.ActualWidth, height / root.ActualHeight);
        var popups = VisualTreeHelper.GetOpenPopupsForXamlRoot(root.XamlRoot);
        // Popups are rendered and composited from the last enumeration index to the first, and
        // each record keeps its index.
        for (var layer = popups.Count - 1; layer >= 0; layer--)
        {
            var popup = popups[layer];
            // Closed popups, popups whose child is not a FrameworkElement, and zero-width popups
            // are skipped.
            if (!popup.IsOpen || popup.Child is not FrameworkElement content || content.ActualWidth <= 0)
                continue;
            // For a flyout, its first visual child is rendered instead of the presenter.
            if (content is FlyoutPresenter && VisualTreeHelper.GetChildrenCount(content) > 0)
                content = (FrameworkElement)VisualTreeHelper.GetChild(content, 0);
            // DropDownGlyph icons have their Source cleared for the popup render. The finally
            // block restores it even if rendering throws.
            var iconAssignments = Descendants(content).OfType<AnimatedIcon>()
                .Where(icon => icon.Name == "DropDownGlyph")
                .Select(icon => (icon, icon.Source)).ToArray();
            foreach (var assignment in iconAssignments) assignment.icon.Source = null;
            content.UpdateLayout();
            var popupBitmap = new RenderTargetBitmap();
            byte[] popupPixels;
            try
            {
                // Only a ContentDialog is re-rendered, up to four attempts with SettleAsync
                // between them, while its centre pixel's alpha byte is 0. For 200×100 pixels that
                // byte is at ((50×200)+100)×4+3 = 40403. After the fourth attempt the last capture
                // is used as it is.
                var attempt = 0;
                do
                {
                    if (attempt++ > 0) await SettleAsync();
                    if (renderScale == 1) await popupBitmap.RenderAsync(content);
                    else await popupBitmap.RenderAsync(content,
                        (int)Math.Round(content.ActualWidth * renderScale),
                        (int)Math.Round(content.ActualHeight * renderScale));
                    popupPixels = (await popupBitmap.GetPixelsAsync()).ToArray();
                }
                while (content is ContentDialog && attempt < 4 &&
                    popupPixels[((popupBitmap.PixelHeight / 2 * popupBitmap.PixelWidth) +
                        popupBitmap.PixelWidth / 2) * 4 + 3] == 0);
            }
            finally
            {
                foreach (var assignment in iconAssignments)
                    assignment.icon.Source = assignment.Source;
            }

            // The popup's root-space origin is scaled by renderResolution and rounded, giving the
            // pixel offset passed to Composite.
            var origin = content.TransformToVisual(root).TransformPoint(new Point());
            UiCaptureMode.PopupLayers.Add(new
            {
                capture = name,
                enumerationIndex = layer,
                child = content.GetType().Name,
                content.Name,
                x = origin.X,
                y = origin.Y,
                width = popupBitmap.PixelWidth,
                height = popupBitmap.PixelHeight,
                smoke = Descendants(content).Prepend(content).OfType<Rectangle>()
                    .Where(r => r.Name == "SmokeLayerBackground")
                    .Select(r => new { r.Name, r.Opacity }).ToArray(),
                centerBgra = popupPixels.Skip((popupBitmap.PixelHeight / 2 * popupBitmap.PixelWidth +
                    popupBitmap.PixelWidth / 2) * 4).Take(4).ToArray(),
                glyphs = Descendants(content).OfType<IconElement>().Select(icon => new
                {
                    icon.Name,
                    kind = icon.GetType().Name,
                    x = (double)icon.ActualOffset.X,
                    y = (double)icon.ActualOffset.Y,
                    width = icon.ActualWidth,
                    height = icon.ActualHeight,
                    glyph = (icon as FontIcon)?.Glyph
                }).ToArray()
            });
            UiCaptureMode.Composite(pixels, width, height, popupPixels, popupBitmap.PixelWidth, popupBitmap.PixelHeight,
                (int)Math.Round(origin.X * renderResolution.Item1), (int)Math.Round(origin.Y * renderResolution.Item2));
        }
        // The weights are applied in BGRA order, so blue gets 0.0722 and red 0.2126. The variance
        // is mean(L²) − mean(L)². A uniform image gives 0 and is rejected. A zero-pixel bitmap
        // gives NaN, which IsFinite also rejects.
        double sum = 0, sumSquared = 0;
        var count = pixels.Length / 4;
        for (var p = 0; p < pixels.Length; p += 4)
        {
            var luminance = 0.0722 * pixels[p] + 0.7152 * pixels[p + 1] + 0.2126 * pixels[p + 2];
            sum += luminance;
            sumSquared += luminance * luminance;
        }
        var variance = sumSquared / count - Math.Pow(sum / count, 2);
        if (!double.IsFinite(variance) || variance < 5)
            throw new InvalidOperationException($"Blank PNG: {name}, variance {variance}");
        // The PNG is written with a fixed 96 DPI whatever renderScale was; the premultiplied BGRA
        // format matches the buffer RenderTargetBitmap returned.
        var path = Path.Combine(_output, name + ".png");
        var file = await StorageFile.GetFileFromPathAsync(await CreateFileAsync(path));
        using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            (uint)width, (uint)height, 96, 96, pixels);
        await encoder.FlushAsync();
        // The checks from here on run after the PNG is on disk, so a failure leaves the image
        // written but adds no Files entry.
        UiCaptureMode.AssertZoomSpan(root, name);
        var transport = Descendants(root).OfType<Grid>().Single(g => g.Name == "TransportGrid");
        var play = Descendants(transport).OfType<Button>().Single(b => b.Name == "PlayPauseBtn");
        // centerOffset is the play button's centre minus the transport grid's centre. For example,
        // a 40-wide button at x 180 in a 400-wide grid gives 200 − 200 = 0, meaning it is centred.
        var centerOffset = play.TransformToVisual(transport).TransformPoint(new()).X +
            play.ActualWidth / 2 - transport.ActualWidth / 2;
        var buttons = Descendants(transport).OfType<ButtonBase>().Select(b => new {
            b.Name, renderedWidth = b.ActualWidth, renderedHeight = b.ActualHeight
        }).ToArray();
        // Every ButtonBase in the transport grid must be 32 ±0.1 tall, not only the play button.
        if (buttons.Any(b => Math.Abs(b.renderedHeight - 32) > 0.1))
            throw new InvalidOperationException("Transport buttons must render at 32px.");
        var layout = Descendants(root).OfType<FrameworkElement>().Where(e =>
            e.Name is "FiltersPanel" or "TextSection" or "EffectsScroller" or "TextYSlider" or "SaturationSlider" or
            "TextColorGroup").Select(e =>
            {
                var point = e.TransformToVisual(root).TransformPoint(new());
                return new { e.Name, x = point.X, y = point.Y, e.DesiredSize, e.ActualWidth, e.ActualHeight };
            }).ToArray();
        // Thumbnails are recognised as Images with a set Height of 69 whose parent is a Canvas.
        var thumbnailMetrics = Descendants(root).OfType<Image>()
            .Where(i => i.Height == 69 && i.Parent is Canvas).ToArray()
            .Select(i => new { i.Width, i.Height, left = Canvas.GetLeft(i) }).ToArray();
        UiCaptureMode.Files.Add(new {
            path, width, height, luminanceVariance = variance, layout, thumbnailMetrics,
            transport = new { playOffset = centerOffset, buttons }
        });
    }
}
