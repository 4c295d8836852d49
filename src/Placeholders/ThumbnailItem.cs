// PLACEHOLDER: replaced by the real ThumbnailItem at merge.
namespace MeltaVik.ViewModels;

public record ThumbnailItem(int Index, double PositionRatio, Microsoft.UI.Xaml.Media.Imaging.BitmapImage Image);
