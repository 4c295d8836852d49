using Microsoft.UI.Xaml.Media.Imaging;

namespace MeltaVik.ViewModels;

/// <summary>
/// One thumbnail shown in the timeline thumbnail strip.
/// </summary>
public record ThumbnailItem(int Index, double PositionRatio, BitmapImage Image);
