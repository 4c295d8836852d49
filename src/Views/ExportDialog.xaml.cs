/*
 * Hosts the export settings in a dialog that keeps its Export button, slider captions and size
 * estimate in step with the numeric entries and the view model. The constructor attaches handlers
 * on open and load and detaches them on close and unload, so each attach is paired with a detach.
 * Numeric entries are found by walking the visual tree rather than by name. Before exporting,
 * every entry must commit. The dialog also fits its height to the window and draws its own scroll
 * indicator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using MeltaVik.Controls;
using MeltaVik.Models;
using MeltaVik.Services;
using MeltaVik.ViewModels;

namespace MeltaVik.Views;

public sealed partial class ExportDialog : ContentDialog
{
    private XamlRoot? _subscribedRoot;

    /// <summary>The quality mode choices the markup lists.</summary>
    public BitrateMode[] BitrateModes { get; } = Enum.GetValues<BitrateMode>();

    public ExportDialog(ExportViewModel vm)
    {
        InitializeComponent();
        BitrateValue.DisplayScale = 0.001;
        DataContext = vm;
        CrfQualitySlider.Value = 51 - vm.Settings.Crf;
        // Computes the estimate before the dialog shows, so the size text is filled on first
        // display.
        vm.UpdateEstimatedSize();
        Opened += (_, _) =>
        {
            // Entries are found by walking the visual tree, so this waits until the dialog is open
            // and its children exist.
            foreach (var numeric in NumericEntries(this))
                numeric.ValidationChanged += NumericValidationChanged;
            vm.PropertyChanged += ExportStateChanged;
            UpdateExportEnabled();
            ExportNameInput.Focus(FocusState.Programmatic);
        };
        Closed += (_, _) =>
        {
            foreach (var numeric in NumericEntries(this))
                numeric.ValidationChanged -= NumericValidationChanged;
            vm.PropertyChanged -= ExportStateChanged;
        };
        Loaded += (_, _) =>
        {
            UpdateAvailableHeight();
            // Drops the handler on any earlier root first, so a repeated Loaded never leaves two
            // subscriptions.
            if (_subscribedRoot is not null) _subscribedRoot.Changed -= OnXamlRootChanged;
            _subscribedRoot = XamlRoot;
            _subscribedRoot.Changed += OnXamlRootChanged;
        };
        Unloaded += (_, _) =>
        {
            if (_subscribedRoot is not null) _subscribedRoot.Changed -= OnXamlRootChanged;
            _subscribedRoot = null;
        };
        // Passing true also receives wheel events that inner controls already handled, so the
        // wheel scrolls the dialog over any child.
        AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnPointerWheelChanged), true);
    }

    /// <summary>
    /// Depth-first, yielding a parent before its descendants, and also searching inside a
    /// NumericValue's own children.
    /// </summary>
    private static IEnumerable<NumericValue> NumericEntries(DependencyObject parent)
    {
        if (parent is NumericValue numeric) yield return numeric;
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            foreach (var child in NumericEntries(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i)))
                yield return child;
    }

    /// <summary>
    /// Stops at the first entry that fails to commit and returns false. It does not descend into a
    /// NumericValue. A tree with no entries returns true.
    /// </summary>
    internal static bool TryCommitNumericEntries(DependencyObject parent)
    {
        if (parent is NumericValue numeric) return numeric.TryCommit();
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            if (!TryCommitNumericEntries(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i))) return false;
        return true;
    }

    private static void SetContentElementOpacity(DependencyObject parent, bool focused)
    {
        // Hides every descendant named ContentElement while unfocused, so the preview text shows
        // in its place.
        if (parent is FrameworkElement { Name: "ContentElement" } element)
            element.Opacity = focused ? 1 : 0;
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            SetContentElementOpacity(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i), focused);
    }

    private void NumericValidationChanged(object? sender, EventArgs e) => UpdateExportEnabled();

    private void ExportStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "IsExporting" or "EstimatedSize") UpdateExportEnabled();
    }

    private void UpdateExportEnabled()
    {
        // Only the first invalid entry in tree order chooses the message shown below.
        var invalid = NumericEntries(this).FirstOrDefault(n => n.IsInvalid);
        ExportPrimaryButton.IsEnabled = DataContext is ExportViewModel vm &&
            !vm.IsExporting && invalid is null;
        // Each slider's captions hide while any entry bound to that slider is invalid.
        CrfCaptions.Visibility = NumericEntries(this).Any(n => n.TargetSlider == CrfSlider && n.IsInvalid) ? Visibility.Collapsed : Visibility.Visible;
        BitrateCaptions.Visibility = NumericEntries(this).Any(n => n.TargetSlider == BitrateSlider && n.IsInvalid) ? Visibility.Collapsed : Visibility.Visible;
        var text = invalid is null ? (DataContext as ExportViewModel)?.EstimatedSize ?? string.Empty
            : invalid.TargetSlider == BitrateSlider ? "Invalid bitrate" : "Invalid quality";
        // Clears local font values first, so the invalid message falls back to the default style.
        // Only a valid estimate copies the duration text's font.
        EstimatedSizeText.ClearValue(TextBlock.FontFamilyProperty);
        EstimatedSizeText.ClearValue(TextBlock.FontSizeProperty);
        EstimatedSizeText.ClearValue(TextBlock.FontWeightProperty);
        if (invalid is null)
        {
            EstimatedSizeText.FontFamily = OutputDurationText.FontFamily;
            EstimatedSizeText.FontSize = OutputDurationText.FontSize;
            EstimatedSizeText.FontWeight = OutputDurationText.FontWeight;
        }
        EstimatedSizeText.Text = text;
    }

    private bool TryCommitNumericEntries() => TryCommitNumericEntries(this);

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Commits typed values before running the command, so the export uses what was entered. A
        // failed commit cancels the export.
        if (!TryCommitNumericEntries()) return;
        // The window closes this dialog before the export opens its progress dialog.
        if (DataContext is ExportViewModel vm && vm.ExportCommand.CanExecute(null)) vm.ExportCommand.Execute(null);
    }

    private void ExportName_FocusChanged(object sender, RoutedEventArgs e)
    {
        // Focus events can fire before the preview element exists, so a null preview is ignored.
        if (ExportNamePreview is null) return;
        var focused = ExportNameInput.FocusState != FocusState.Unfocused;
        ExportNamePreview.Visibility = focused ? Visibility.Collapsed : Visibility.Visible;
        SetContentElementOpacity(ExportNameInput, focused);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Hide();

    // A cancelled pick returns null and keeps the folder.
    private async void PickFolder_Click(object sender, RoutedEventArgs e)
    {
        if (await PickerService.PickFolderAsync() is { } folder && DataContext is ExportViewModel vm)
            vm.OutputFolder = folder;
    }

    // The quality slider mirrors the CRF slider as 51 - CRF; setting an equal value raises no
    // further change, so the pair settles.
    private void CrfSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e) => CrfQualitySlider.Value = 51 - e.NewValue;

    private void CrfQualitySlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e) => CrfSlider.Value = 51 - e.NewValue;

    private Visibility CrfVisibility(BitrateMode mode) => mode == BitrateMode.Crf ? Visibility.Visible : Visibility.Collapsed;

    private Visibility BitrateVisibility(BitrateMode mode) => mode == BitrateMode.Cbr ? Visibility.Visible : Visibility.Collapsed;

    internal void ExpandAdvancedForCapture() => AdvancedToggle.IsChecked = true;

    private void Advanced_Changed(object sender, RoutedEventArgs e)
    {
        var expanded = AdvancedToggle.IsChecked == true;
        AdvancedPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        if (expanded) AdvancedPanel.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
    }

    private void ComboBox_Loaded(object sender, RoutedEventArgs e) => HostedDialog.ApplyDropdownGlyphBrush((DependencyObject)sender, null);

    private void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => UpdateAvailableHeight();

    private void UpdateAvailableHeight()
        => DialogLayout.MaxHeight = Math.Max(0, XamlRoot.Size.Height - 62);

    private void Scroll_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateScrollIndicator();

    private void Scroll_ViewChanged(object? sender, ScrollViewerViewChangedEventArgs e) => UpdateScrollIndicator();

    private void UpdateScrollIndicator()
    {
        if (ScrollIndicator is null) return;
        var viewport = MainScrollViewer.ViewportHeight;
        var range = MainScrollViewer.ScrollableHeight;
        ScrollIndicator.Visibility = range > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (range <= 0 || viewport <= 0) return;
        // Thumb height is proportional to the visible fraction, at least 24 and at most the
        // viewport. Example: viewport 400, extent 1000, range 600, offset 300 gives height 160 and
        // top margin 240*300/600 = 120.
        var height = Math.Min(viewport, Math.Max(24, viewport * viewport / MainScrollViewer.ExtentHeight));
        ScrollIndicator.Height = height;
        ScrollIndicator.Margin = new Thickness(0, (viewport - height) * MainScrollViewer.VerticalOffset / range, 6, 0);
    }

    private void OnPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        if (MainScrollViewer.ScrollableHeight <= 0) return;
        var delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;
        // A positive (upward) delta lowers the offset. The result is clamped to the scrollable
        // range, so scrolling stops at either end.
        var offset = Math.Clamp(MainScrollViewer.VerticalOffset - delta, 0, MainScrollViewer.ScrollableHeight);
        MainScrollViewer.ChangeView(null, offset, null, true);
        e.Handled = true;
    }
}
