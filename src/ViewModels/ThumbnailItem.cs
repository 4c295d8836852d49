/*
 * Immutable timeline thumbnail pairing an index and relative position with its image.
 */
using Microsoft.UI.Xaml.Media.Imaging;

namespace MeltaVik.ViewModels;

public record ThumbnailItem(int Index, double PositionRatio, BitmapImage Image);
