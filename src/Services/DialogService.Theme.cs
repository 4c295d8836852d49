using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace MeltaVik.Services;

public static partial class DialogService
{
    /// <summary>
    /// Each brush is applied only when its resource exists and is a Brush. The 1px border is set
    /// only together with the border brush.
    /// </summary>
    private static void Theme(ContentDialog dialog)
    {
        if (AppBrush("PanelBg") is Brush background)
        {
            dialog.Background = background;
        }

        if (AppBrush("TextPrimary") is Brush foreground)
        {
            dialog.Foreground = foreground;
        }

        if (AppBrush("Border") is Brush border)
        {
            dialog.BorderBrush = border;
            dialog.BorderThickness = new Thickness(1);
        }

        dialog.CornerRadius = new CornerRadius(8);
    }

    private static Brush? AppBrush(string key)
    {
        return AppResource(key) as Brush;
    }

    /// <summary>
    /// App-level resources are checked first, then each merged dictionary in order, and the first
    /// match wins. Returns null when the key is missing, and callers then keep the platform default
    /// brush.
    /// </summary>
    private static object? AppResource(string key)
    {
        var resources = Application.Current.Resources;
        if (resources.TryGetValue(key, out var value))
        {
            return value;
        }

        foreach (var dictionary in resources.MergedDictionaries)
        {
            if (dictionary.TryGetValue(key, out value))
            {
                return value;
            }
        }

        return null;
    }
}
