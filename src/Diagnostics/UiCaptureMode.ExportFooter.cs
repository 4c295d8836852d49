/*
 * Checks the export dialog after layout and throws InvalidOperationException at the first broken
 * rule, writing its measurements as JSON files under _output, with name as the file prefix.
 * AssertExportFooter reads element positions relative to root and compares them with fixed pixel
 * rules: alignment, baselines, styles, row pitch and button height. It writes a pitch file only
 * while the advanced panel is visible, and it writes a footer file once every check passes.
 * AssertCrfBindingAsync moves the quality slider and types into the numeric field in turn,
 * awaiting SettleAsync before each read of vm.Export.Settings.Crf. Its finally block restores the
 * original CRF so that the encode fingerprints before and after can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MeltaVik.Controls;
using MeltaVik.Services;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace MeltaVik.Diagnostics;

internal static partial class UiCaptureMode
{
    private static void AssertExportFooter(
        FrameworkElement root,
        ContentDialog dialog,
        string name)
    {
        // Layout runs first so that the ActualWidth, ActualHeight and transformed positions read
        // below reflect the current state.
        dialog.UpdateLayout();
        var duration = Descendants(dialog).OfType<TextBlock>()
            .Single(t => t.Name == "OutputDurationText");
        // The parent of the duration text is cast to the footer grid, and the cast throws if it is
        // any other kind of element.
        var columns = (Grid)VisualTreeHelper.GetParent(duration);
        if (columns.ColumnDefinitions[0].ActualWidth != 148)
            throw new InvalidOperationException(
                "Export estimate column must keep its fixed width.");
        // Columns 0 and 1 must each hold exactly one TextBlock in row 0 (label) and one in row 1
        // (value); Single throws on none or on duplicates.
        var values = Enumerable.Range(0, 2).Select(column =>
        {
            var label = columns.Children.OfType<TextBlock>()
                .Single(t => Grid.GetColumn(t) == column && Grid.GetRow(t) == 0);
            var value = columns.Children.OfType<TextBlock>()
                .Single(t => Grid.GetColumn(t) == column && Grid.GetRow(t) == 1);
            // Transforming the origin gives the element's top-left corner in root coordinates, so
            // both columns are measured in one space.
            var labelPoint = label.TransformToVisual(root)
                .TransformPoint(default);
            var valuePoint = value.TransformToVisual(root)
                .TransformPoint(default);
            // Values are compared by their vertical centre, so texts of different heights can
            // still count as one row.
            var valueCenter = valuePoint.Y + value.ActualHeight / 2;
            // Label and value must start within 0.1 px of each other horizontally, the value must
            // begin at or below the label's bottom edge, and the label must use the exact MetaText
            // resource.
            if (Math.Abs(labelPoint.X - valuePoint.X) > 0.1 ||
                valuePoint.Y < labelPoint.Y + label.ActualHeight ||
                label.Style != Application.Current.Resources["MetaText"])
                throw new InvalidOperationException(
                    "Export footer columns must align labels and values.");
            return new
            {
                label = label.Text,
                value = value.Text,
                fontSize = value.FontSize,
                weight = value.FontWeight.Weight,
                fontFamily = value.FontFamily.Source,
                color = ((SolidColorBrush)value.Foreground).Color.ToString(),
                x = labelPoint.X,
                labelY = labelPoint.Y,
                valueY = valuePoint.Y,
                valueCenter
            };
        }).ToArray();
        // Labels must share a top within 0.1 px and values a centre within 1 px; the message adds
        // the row 1 height and the column 0 value height for diagnosis.
        if (Math.Abs(values[0].labelY - values[1].labelY) > 0.1 ||
            Math.Abs(values[0].valueCenter - values[1].valueCenter) > 1)
            throw new InvalidOperationException(
                "Export footer must share label and value rows: " +
                JsonSerializer.Serialize(values) +
                ", slot " + columns.RowDefinitions[1].ActualHeight +
                ", estimate height " +
                columns.Children.OfType<TextBlock>()
                    .Single(t => Grid.GetColumn(t) == 0 &&
                                 Grid.GetRow(t) == 1)
                    .ActualHeight + ".");
        var estimate = Descendants(dialog).OfType<TextBlock>()
            .Single(t => t.Name == "EstimatedSizeText");
        // While any NumericValue reports invalid input, the baseline check is skipped and the
        // estimate is expected at 13 px weight 400 instead of 16 px weight 600.
        var invalidNumeric = Descendants(dialog).OfType<NumericValue>()
            .Any(n => n.IsInvalid);
        // Both values must use the same font family, and their baseline plus top padding must
        // agree within 0.5 px.
        if (!invalidNumeric &&
            (estimate.FontFamily.Source != duration.FontFamily.Source ||
             Math.Abs(
                (estimate.BaselineOffset + estimate.Padding.Top) -
                (duration.BaselineOffset + duration.Padding.Top)) > .5))
            throw new InvalidOperationException(
                "Export values must share a numeric baseline: " +
                $"{estimate.BaselineOffset}/{duration.BaselineOffset}.");
        if (duration.FontSize != 16 ||
            duration.FontWeight.Weight != 600 ||
            estimate.FontSize != (invalidNumeric ? 13 : 16) ||
            estimate.FontWeight.Weight != (invalidNumeric ? 400 : 600) ||
            new[] { estimate, duration }.Any(t =>
                t.Foreground != Application.Current.Resources["TextPrimary"]))
            throw new InvalidOperationException(
                "Export values must retain numeric emphasis and use body text for errors.");
        var summary = Descendants(dialog).OfType<Grid>()
            .Single(g => g.Name == "PresetSummary");
        // The summary's rows are checked only while its parent is visible: 32 px rows plus 6 px
        // spacing give the 38 px pitch.
        if (((FrameworkElement)VisualTreeHelper.GetParent(summary)).Visibility ==
                Visibility.Visible &&
            (summary.RowSpacing != 6 ||
             summary.RowDefinitions.Any(r => r.ActualHeight != 32)))
            throw new InvalidOperationException(
                "Preset summary rows must use the 38px field pitch.");
        var advanced = (StackPanel)VisualTreeHelper.GetParent(summary);
        if (advanced.Visibility == Visibility.Visible)
        {
            // The last Grid in the advanced panel holds the audio row, and its single TextBlock
            // gives the third Y position.
            var audioRow = advanced.Children.OfType<Grid>().Last();
            var format = summary.Children.OfType<TextBlock>()
                .First(t => t.Text == "Format").TransformToVisual(root)
                .TransformPoint(default).Y;
            var quality = summary.Children.OfType<TextBlock>()
                .First(t => t.Text == "Quality").TransformToVisual(root)
                .TransformPoint(default).Y;
            var audio = audioRow.Children.OfType<TextBlock>().Single()
                .TransformToVisual(root).TransformPoint(default).Y;
            // Each step must be 38 px within 0.1 px; Format at Y 100 requires Quality at 138 and
            // audio at 176.
            if (Math.Abs(quality - format - 38) > .1 ||
                Math.Abs(audio - quality - 38) > .1)
                throw new InvalidOperationException(
                    "Preset format, quality and audio must share the 38px pitch.");
            File.WriteAllText(Path.Combine(_output!, name + "-preset-pitch.json"),
                JsonSerializer.Serialize(new { formatY = format, qualityY = quality, audioY = audio }));
        }
        var encode = Descendants(dialog).OfType<Grid>()
            .Single(g => g.Name == "EncodeRow");
        // A fixed 32 px height and a 6 px top margin keep the encode row on the same 38 px pitch.
        if (encode.Height != 32 ||
            encode.Margin.Top != 6 ||
            !encode.Children.OfType<TextBlock>().Any(t =>
                t.Text == "Encode" &&
                t.Style == Application.Current.Resources["FieldLabel"]))
            throw new InvalidOperationException(
                "Encode needs a field label and the 38px field pitch.");
        var note = Descendants(dialog).OfType<TextBlock>()
            .Single(t => t.Name == "PlanLimitNote");
        // The note must sit in row 2 of a Grid parent, below the label and value rows.
        if (note.Style != Application.Current.Resources["MetaText"] ||
            VisualTreeHelper.GetParent(note) is not Grid ||
            Grid.GetRow(note) != 2)
            throw new InvalidOperationException(
                "The plan limit belongs with the footer estimate.");
        // Buttons are found by name, so exactly two must match and each must be 36 px tall within
        // 0.1 px.
        var buttons = Descendants(dialog).OfType<Button>()
            .Where(b => b.Name is "CancelButton" or "ExportPrimaryButton").ToArray();
        if (values.Length != 2 ||
            buttons.Length != 2 ||
            buttons.Any(b => Math.Abs(b.ActualHeight - 36) > .1))
            throw new InvalidOperationException(
                "Export footer needs two columns and equal buttons.");
        File.WriteAllText(Path.Combine(_output!, name + "-footer.json"),
            JsonSerializer.Serialize(values));
    }

    /// <summary>
    /// Quality is read as 51 minus CRF, and the CRF slider, the quality slider, the typed value and
    /// the settings must all agree.
    /// </summary>
    private static async Task AssertCrfBindingAsync(ContentDialog dialog,
        ViewModels.MainViewModel vm, string name)
    {
        var crfSlider = Descendants(dialog).OfType<Slider>()
            .Single(s => s.Name == "CrfSlider");
        var quality = Descendants(dialog).OfType<Slider>()
            .Single(s => s.Name == "CrfQualitySlider");
        // The NumericValue is matched by its TargetSlider, so exactly one must target the CRF
        // slider.
        var numeric = Descendants(dialog).OfType<NumericValue>()
            .Single(n => n.TargetSlider == crfSlider);
        var original = vm.Export.Settings.Crf;
        // The fingerprint is captured before any change, so that it can be compared after the
        // finally block restores Crf.
        var before = EncodeFingerprint(vm.Export.Settings);
        var rows = new List<object>();
        try
        {
            // The values cover both ends of the 0 to 51 range and two points between them.
            foreach (var crf in new[] { 0, 18, 26, 51 })
            {
                // CRF 18 puts the quality slider at 33.
                quality.Value = 51 - crf;
                await SettleAsync();
                if (vm.Export.Settings.Crf != crf || crfSlider.Value != crf)
                    throw new InvalidOperationException("Quality thumb changed encoder CRF.");
                // The thumb first moves one CRF step away, so the typed value must move it back;
                // for CRF 51, (52 % 52) = 0 puts quality at 51.
                quality.Value = 51 - ((crf + 1) % 52);
                await SettleAsync();
                // Edit mode starts before the inner TextBox is set, and Finish must accept any
                // value in range.
                numeric.BeginCaptureEdit();
                Descendants(numeric).OfType<TextBox>().Single().Text = crf.ToString();
                if (!numeric.Finish(commit: true))
                    throw new InvalidOperationException("Valid CRF rejected.");
                await SettleAsync();
                if (quality.Value != 51 - crf || vm.Export.Settings.Crf != crf)
                    throw new InvalidOperationException("Typed CRF changed thumb position.");
                // Both positions are fractions of 51: CRF 18 gives 33/51 from each side, and a
                // reversed slider fails either way.
                var decodedCrf = (51.0 - crf) / 51.0;
                var decodedQuality = quality.Value / 51.0;
                if (decodedCrf != decodedQuality || quality.IsDirectionReversed)
                    throw new InvalidOperationException(
                        "Quality must increase toward the right.");
                rows.Add(new
                {
                    crf,
                    sliderValue = quality.Value,
                    oldPosition = decodedCrf,
                    newPosition = decodedQuality
                });
            }
            // Quality 25 means CRF 26; one StepFrequency to the right must reach 26 and CRF 25, so
            // the step must be 1.
            quality.Value = 25;
            await SettleAsync();
            quality.Value += quality.StepFrequency;
            await SettleAsync();
            if (quality.Value != 26 || vm.Export.Settings.Crf != 25)
                throw new InvalidOperationException(
                    "Rightward quality step must reduce CRF.");
        }
        finally
        {
            // This runs even after a failed check: it cancels any open edit, restores the original
            // CRF and settles before the fingerprint is compared.
            numeric.Finish(commit: false);
            vm.Export.Settings.Crf = original;
            await SettleAsync();
        }
        var restored = EncodeFingerprint(vm.Export.Settings);
        if (before != restored)
            throw new InvalidOperationException("CRF roundtrip changed encode arguments.");
        // rightStepCrf records the value the step check expects, not a reading from the slider.
        File.WriteAllText(Path.Combine(_output!, name + "-crf-binding.json"),
            JsonSerializer.Serialize(new
            {
                rows,
                original,
                before,
                after = restored,
                rightStepCrf = 25
            }));
    }
}
