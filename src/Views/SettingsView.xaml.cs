/*
 * Turns a swatch's current hex string and a preset hex, passed as the converter parameter, into a
 * selection marker: a text tag for string targets or a visibility for other targets. It works for
 * one-way bindings only.
 */
#nullable enable
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace MeltaVik.Views
{
    /// <summary>
    /// Swatch marker highlights the preset whose hex matches the current swatch hex.
    /// The bound value is the current hex and <c>parameter</c> is the preset's hex; a leading '#' is ignored
    /// and the match is case-insensitive. String targets get "Selected" or "", other targets a Visibility.
    /// </summary>
    public sealed class SwatchSelectionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // Only the bound value is trimmed of whitespace, so a parameter with surrounding
            // spaces never matches. Example: value " #1A2b3C" and parameter "1a2B3c" match. A
            // non-string value or parameter is never selected.
            bool selected = value is string current && parameter is string hex &&
                            string.Equals(current.Trim().TrimStart('#'), hex.TrimStart('#'), StringComparison.OrdinalIgnoreCase);
            if (targetType == typeof(string))
            {
                return selected ? "Selected" : "";
            }
            return selected ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
            => throw new NotSupportedException();
    }
}
