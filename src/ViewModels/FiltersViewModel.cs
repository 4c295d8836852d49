/*
 * Holds a clip's editable effects, which are a colour preset, a crop region with aspect presets
 * and a list of text layers. Every change to them funnels into RaiseFiltersChanged, which
 * refreshes the derived properties and fires FiltersChanged. The constructor subscribes to preset,
 * crop and collection events, and each text layer is subscribed on its own when added and
 * unsubscribed when removed, tracked through _attachedOverlays. BuildVfChain hands the current
 * state and the probed source size to FilterService to produce the -vf string. For preview it can
 * leave out the crop and the selected text layer while they are being edited. IsEnabled gates
 * everything: when it is off the chain is empty and the popout closes.
 */
using MeltaVik.Core;
using MeltaVik.Models;
using MeltaVik.Services;
using System.Collections.ObjectModel;

namespace MeltaVik.ViewModels;

/// <summary>
/// Pairs the label a picker shows with the value stored for it.
/// </summary>
public record PresetOption(string Display, string Value);
public record UploadHostOption(string Display, string Value);

/// <summary>
/// Editing state for clip filters - the Adjust popout: adjustments, crop and
/// text. Drives the export and preview filter chains.
/// </summary>
public class FiltersViewModel : ObservableObject
{
    private readonly FilterService _filterService;
    private bool _isEnabled;
    private bool _isVisible;
    private Microsoft.UI.Xaml.Media.Imaging.BitmapImage? _previewFrame;
    private TextOverlay? _selectedText;
    /// <summary>
    /// Used by CropSizeLabel and the filter chain until SetSourceSize reports the probed size.
    /// </summary>
    private int _sourceWidth = 1920;
    private int _sourceHeight = 1080;
    /// <summary>
    /// Holds the layers that currently have OnTextOverlayPropertyChanged attached, so each is
    /// subscribed at most once and detached after it leaves TextOverlays.
    /// </summary>
    private readonly HashSet<TextOverlay> _attachedOverlays = new();

    public FiltersViewModel(FilterService filterService)
    {
        _filterService = filterService;
        ResetCommand = new AsyncRelayCommand(ResetAllAsync);
        CloseCommand = new RelayCommand(() => IsVisible = false);
        ResetSaturationCommand = new RelayCommand(Preset.ResetSaturation);
        ResetVibranceCommand = new RelayCommand(Preset.ResetVibrance);
        ResetBrightnessCommand = new RelayCommand(Preset.ResetBrightness);
        ResetContrastCommand = new RelayCommand(Preset.ResetContrast);
        ResetSharpnessCommand = new RelayCommand(Preset.ResetSharpness);
        ResetGammaCommand = new RelayCommand(Preset.ResetGamma);
        // CropAspectIndex is announced explicitly so the aspect selector moves back after the
        // reset.
        ResetCropCommand = new RelayCommand(() => { Crop.Reset(); OnPropertyChanged(nameof(CropAspectIndex)); });
        AddTextCommand = new RelayCommand(AddText);
        // Removal is enabled only while a layer is selected; the SelectedText setter re-queries
        // this.
        RemoveTextCommand = new RelayCommand(RemoveSelectedText, () => _selectedText != null);
        // Any preset property change rebuilds the chain and refreshes the status properties.
        Preset.PropertyChanged += (_, _) => RaiseFiltersChanged();
        Crop.PropertyChanged += OnCropPropertyChanged;
        TextOverlays.CollectionChanged += OnTextOverlaysChanged;
    }

    public FilterPreset Preset { get; } = new();
    public CropSettings Crop { get; } = new();
    public ObservableCollection<TextOverlay> TextOverlays { get; } = new();

    public event Action? FiltersChanged;

    /// <summary>Whether filters are applied.</summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (!SetProperty(ref _isEnabled, value)) return;
            if (!value) IsVisible = false; // disabling closes the popout
            OnPropertyChanged(nameof(HasFilters));
            OnPropertyChanged(nameof(EffectsStatus));
            OnPropertyChanged(nameof(IsTextEditing));
            OnPropertyChanged(nameof(ChangesGeometry));
            // Listeners rebuild at once, and BuildVfChain returns an empty string while disabled.
            FiltersChanged?.Invoke();
        }
    }

    /// <summary>Whether the Adjust popout is open.</summary>
    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (!SetProperty(ref _isVisible, value)) return;
            // Closing the popout ends any crop edit, so preview chains include the crop again.
            if (!value) Crop.IsEditing = false; // crop editing lives in the popout
            OnPropertyChanged(nameof(IsTextSelected));
            OnPropertyChanged(nameof(IsTextEditing));
            // IsTextEditing decides whether the selected layer is hidden from the preview chain,
            // so opening or closing requires a rebuild only when a layer is selected.
            if (_selectedText != null) RaiseFiltersChanged();
        }
    }

    /// <summary>Latest video frame for the preview.</summary>
    public Microsoft.UI.Xaml.Media.Imaging.BitmapImage? PreviewFrame
    {
        get => _previewFrame;
        set => SetProperty(ref _previewFrame, value);
    }

    /// <summary>Selected text layer, if any; drives the text controls.</summary>
    public TextOverlay? SelectedText
    {
        get => _selectedText;
        set
        {
            if (!SetProperty(ref _selectedText, value)) return;
            OnPropertyChanged(nameof(IsTextSelected));
            OnPropertyChanged(nameof(IsTextEditing));
            RemoveTextCommand.RaiseCanExecuteChanged();
            // Also refreshes TextSizePercent, TextXPercent and TextYPercent for the newly selected
            // layer.
            RaiseFiltersChanged(); // selection ring follows the selection
        }
    }

    public bool IsTextSelected => _selectedText != null;

    /// <summary>Reports the actual source dimensions once probed.</summary>
    public void SetSourceSize(int width, int height)
    {
        // Non-positive sizes are ignored, which keeps the previous size and avoids dividing by
        // zero below.
        if (width <= 0 || height <= 0) return;
        _sourceWidth = width;
        _sourceHeight = height;
        // For example, 1920 × 1080 gives about 1.778.
        Crop.SourceAspect = (double)width / height;
        OnPropertyChanged(nameof(CropSizeLabel));
    }

    /// <summary>Pixel size of the current crop region (even numbers for chroma).</summary>
    public string CropSizeLabel
    {
        get
        {
            // Truncating to int, halving and doubling rounds down to an even count: 1080 × 0.333 =
            // 359.64 → 359 → 358, while 1920 × 0.5 = 960 stays 960.
            var w = (int)(_sourceWidth * Crop.W) / 2 * 2;
            var h = (int)(_sourceHeight * Crop.H) / 2 * 2;
            return $"{w} × {h}";
        }
    }

    /// <summary>Crop aspect presets in selector order.</summary>
    public string[] CropAspectOptions { get; } =
        ["Free", "16:9", "9:16", "1:1", "4:5", "4:3"];

    /// <summary>
    /// Indexed in step with CropAspectOptions, with the Free entry holding 0.
    /// </summary>
    private static readonly double[] AspectValues =
        [0, 16.0 / 9, 9.0 / 16, 1, 4.0 / 5, 4.0 / 3];

    /// <summary>The crop selector's current preset (Free when no preset matches).</summary>
    public int CropAspectIndex
    {
        get
        {
            // Doubles are compared with a tolerance. A Crop.Aspect of 0.5625 matches 9.0 / 16 at
            // index 2, while 2.0 matches nothing.
            var idx = Array.FindIndex(AspectValues, v => Math.Abs(v - Crop.Aspect) < 0.0001);
            return idx >= 0 ? idx : 0; // any non-preset selection reads as Free
        }
        set
        {
            // Out-of-range indexes, such as -1 from a selector with nothing chosen, are ignored.
            if (value < 0 || value >= AspectValues.Length) return;
            Crop.Aspect = AspectValues[value];
        }
    }

    public AsyncRelayCommand ResetCommand { get; }
    public RelayCommand CloseCommand { get; }
    public RelayCommand ResetSaturationCommand { get; }
    public RelayCommand ResetVibranceCommand { get; }
    public RelayCommand ResetBrightnessCommand { get; }
    public RelayCommand ResetContrastCommand { get; }
    public RelayCommand ResetSharpnessCommand { get; }
    public RelayCommand ResetGammaCommand { get; }
    public RelayCommand ResetCropCommand { get; }
    public RelayCommand AddTextCommand { get; }
    public RelayCommand RemoveTextCommand { get; }

    /// <summary>Whether a text layer is selected while the popout is open.</summary>
    public bool IsTextEditing => _isVisible && _selectedText != null;

    /// <summary>
    /// With no selection these read 0.
    /// </summary>
    public double TextSizePercent => (_selectedText?.Size ?? 0) * 100;
    public double TextXPercent => (_selectedText?.X ?? 0) * 100;
    public double TextYPercent => (_selectedText?.Y ?? 0) * 100;

    /// <summary>
    /// Unlike HasFilters, this ignores IsEnabled, so a reset is still offered while effects are
    /// switched off.
    /// </summary>
    public bool HasEffectsToReset => !Preset.IsDefault || !Crop.IsDefault || HasText;

    public string EffectsStatus => HasFilters ? "Effects applied" : "Effects";

    public bool HasFilters => IsEnabled && (!Preset.IsDefault || !Crop.IsDefault || HasText);

    public bool HasMultipleTextLayers => TextOverlays.Count > 1;

    public bool HasText => TextOverlays.Count > 0;

    /// <summary>Whether an applied crop changes the output frame size.</summary>
    public bool ChangesGeometry => IsEnabled && !Crop.IsDefault && !Crop.IsEditing;

    /// <summary>Opens or closes the popout while filters are enabled.</summary>
    public void Toggle()
    {
        // Does nothing while disabled, so the popout cannot open over inactive filters.
        if (IsEnabled) IsVisible = !IsVisible;
    }

    /// <summary>
    /// Resets every filter, crop and text layer. Asks first when there is
    /// something to reset.
    /// </summary>
    internal async Task ResetAllAsync()
    {
        // The confirmation is asked only when there is something to reset; cancelling leaves
        // everything as it was.
        if (HasEffectsToReset && !await DialogService.ConfirmAsync(
                "Reset all effects?",
                "Crop, adjustments and text will be reset.",
                "Reset", "Cancel"))
            return;
        Preset.Reset();
        Crop.Reset();
        OnPropertyChanged(nameof(CropAspectIndex));
        // Clear fires CollectionChanged, and OnTextOverlaysChanged then detaches every layer.
        TextOverlays.Clear();
        SelectedText = null;
        RaiseFiltersChanged();
    }

    private void OnCropPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(CropSettings.IsDefault) or nameof(CropSettings.IsEditing))
            OnPropertyChanged(nameof(ChangesGeometry));
        if (e.PropertyName is nameof(CropSettings.W) or nameof(CropSettings.H))
            OnPropertyChanged(nameof(CropSizeLabel));
        if (e.PropertyName == nameof(CropSettings.Aspect))
            OnPropertyChanged(nameof(CropAspectIndex));        // selector tracks dragging
        // Raised for every crop change, even during an edit, so the reset button follows the crop
        // while the chain is not being rebuilt.
        OnPropertyChanged(nameof(HasEffectsToReset));
        // During a crop edit, only the change of edit mode itself refreshes
        // the filter chain.
        if (Crop.IsEditing && e.PropertyName != nameof(CropSettings.IsEditing))
            return;
        RaiseFiltersChanged();
    }

    /// <summary>
    /// Reconciles subscriptions against the whole collection instead of the event's item lists, so
    /// a Clear, which reports a reset without old items, still detaches every layer. The stale list
    /// is copied with ToArray before the set is changed inside the loop.
    /// </summary>
    private void OnTextOverlaysChanged(object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Detach removed layers and attach new ones so their edits refresh
        // the filter chain.
        foreach (var stale in _attachedOverlays.Where(t => !TextOverlays.Contains(t)).ToArray())
        {
            stale.PropertyChanged -= OnTextOverlayPropertyChanged;
            _attachedOverlays.Remove(stale);
        }
        foreach (var overlay in TextOverlays)
        {
            // HashSet.Add returns false for a layer that is already attached, so a layer that is
            // only moved is not subscribed twice.
            if (!_attachedOverlays.Add(overlay)) continue;
            overlay.PropertyChanged += OnTextOverlayPropertyChanged;
        }

        OnPropertyChanged(nameof(HasText));
        OnPropertyChanged(nameof(HasMultipleTextLayers));
        RaiseFiltersChanged();
    }

    private void OnTextOverlayPropertyChanged(object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any edit to any layer rebuilds the chain, including the selected layer that preview
        // leaves out.
        RaiseFiltersChanged();
    }

    /// <summary>Adds a text layer with defaults and selects it for editing.</summary>
    private void AddText()
    {
        var overlay = new TextOverlay();
        TextOverlays.Add(overlay);
        // Selecting the new layer makes IsTextEditing true while the popout is open, so the fresh
        // layer is left out of preview until it is deselected.
        SelectedText = overlay;
    }

    /// <summary>Removes the text layer currently being edited, if any.</summary>
    private void RemoveSelectedText()
    {
        if (_selectedText == null) return;
        // The selection is cleared first, so the rebuild triggered by the removal no longer treats
        // the layer as the one being edited.
        var victim = _selectedText;
        SelectedText = null;
        TextOverlays.Remove(victim);
    }

    private void RaiseFiltersChanged()
    {
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(EffectsStatus));
        OnPropertyChanged(nameof(HasEffectsToReset));
        // Text geometry is edited in percent while the model stores 0..1.
        OnPropertyChanged(nameof(TextSizePercent));
        OnPropertyChanged(nameof(TextXPercent));
        OnPropertyChanged(nameof(TextYPercent));
        FiltersChanged?.Invoke();
    }

    /// <summary>
    /// Builds the filter section of the -vf chain for exports/previews: crop +
    /// text + preset adjustments. Empty when filters are off. <paramref
    /// name="forPreview"/> skips the crop while a crop session is being edited,
    /// and the selected text layer while it is being edited.
    /// </summary>
    public string BuildVfChain(bool forPreview = false)
    {
        if (!IsEnabled) return string.Empty;
        // Null is passed instead of Crop while a crop is edited in preview.
        var crop = forPreview && Crop.IsEditing ? null : Crop;
        // While a text layer is being edited, leave it out of the preview chain.
        var overlays = !forPreview || !IsTextEditing
            ? TextOverlays
            : TextOverlays.Where(t => !ReferenceEquals(t, _selectedText));
        // Export calls, where forPreview is false, always include the crop and every text layer.
        return _filterService.BuildVfChain(Preset, crop, overlays, _sourceWidth, _sourceHeight);
    }
}
