// PLACEHOLDER: replaced by the real ThumbnailItem at merge.
using Microsoft.UI.Xaml.Media.Imaging;

namespace MeltaVik.ViewModels;

public record ThumbnailItem(int Index, double PositionRatio, BitmapImage Image);
