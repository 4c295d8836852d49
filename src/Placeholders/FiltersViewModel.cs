// PLACEHOLDER: replaced by the real FiltersViewModel at merge.
using MeltaVik.Core;
using MeltaVik.Models;

namespace MeltaVik.ViewModels;

public class FiltersViewModel : ObservableObject
{
    public FilterPreset Preset { get; } = null!;
    public CropSettings Crop { get; } = null!;
    public bool IsEnabled { get; set; }
    public bool IsVisible { get; }
    public TextOverlay? SelectedText { get; }
    public bool HasFilters { get; }
    public bool ChangesGeometry { get; }
    public void Toggle() => throw new NotImplementedException();
}
