// PLACEHOLDER: replaced by the real FiltersViewModel at merge.
using MeltaVik.Core;
using MeltaVik.Models;

namespace MeltaVik.ViewModels;

public sealed class FiltersViewModel : ObservableObject
{
    public CropSettings Crop { get; } = new();
    public TextOverlay? SelectedText { get; set; }
    public bool ChangesGeometry { get; }
    public bool IsVisible { get; set; }
}
