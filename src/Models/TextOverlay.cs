/*
 * Holds one caption's text, normalized position and size, colour string, box and outline flags,
 * and an optional show window in seconds, raising a change notice for each. Setters clamp X and Y
 * to 0..1, Size to 0.01..0.5 and both times to zero or more, and announce the matching derived
 * property only when the stored value changes.
 */
using System;

namespace MeltaVik.Models;

public class TextOverlay : MeltaVik.Core.ObservableObject
{
    private const double DefaultX = 0.5;
    private const double DefaultY = 0.88;
    private const double DefaultSize = 0.07;

    private string _text = "New text";
    private double _x = DefaultX;
    private double _y = DefaultY;
    private double _size = DefaultSize;
    private string _color = "#FFFFFF";
    private bool _hasBox;
    private bool _hasOutline = true;

    // Optional timing, seconds; End <= Start means the overlay is always
    // visible.
    private double _start;
    private double _end;

    /// <summary>
    /// Id is set once per instance, so two overlays with identical settings still differ.
    /// </summary>
    public System.Guid Id { get; } = System.Guid.NewGuid();

    public string Text
    {
        get => _text;
        set { if (SetProperty(ref _text, value)) OnPropertyChanged(nameof(DisplayName)); }
    }

    public double X
    {
        get => _x;
        set { if (SetProperty(ref _x, Math.Clamp(value, 0.0, 1.0))) OnPropertyChanged(nameof(IsXDefault)); }
    }

    public double Y
    {
        get => _y;
        set { if (SetProperty(ref _y, Math.Clamp(value, 0.0, 1.0))) OnPropertyChanged(nameof(IsYDefault)); }
    }

    public double Size
    {
        get => _size;
        // A requested size of 0.8 is stored as 0.5, and 0 is stored as 0.01.
        set { if (SetProperty(ref _size, Math.Clamp(value, 0.01, 0.5))) OnPropertyChanged(nameof(IsSizeDefault)); }
    }

    public string Color { get => _color; set => SetProperty(ref _color, value); }

    public bool HasBox { get => _hasBox; set => SetProperty(ref _hasBox, value); }

    public bool HasOutline { get => _hasOutline; set => SetProperty(ref _hasOutline, value); }

    /// <summary>Show time (seconds); negative values are clamped to zero.</summary>
    public double Start
    {
        get => _start;
        set { if (SetProperty(ref _start, Math.Max(0.0, value))) OnPropertyChanged(nameof(IsTimed)); }
    }

    public double End
    {
        get => _end;
        set { if (SetProperty(ref _end, Math.Max(0.0, value))) OnPropertyChanged(nameof(IsTimed)); }
    }

    /// <summary>
    /// These compare exactly, which holds because clamping leaves the in-range default constants
    /// unchanged when they are written back.
    /// </summary>
    public bool IsSizeDefault => Size == DefaultSize;
    public bool IsXDefault => X == DefaultX;
    public bool IsYDefault => Y == DefaultY;
    /// <summary>True once the show window has an actual end, i.e. the
    /// overlay is limited to part of the clip.</summary>
    public bool IsTimed => _end > _start;
    /// <summary>
    /// Null or whitespace-only text shows as "(empty)"; otherwise leading and trailing spaces are
    /// trimmed.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(_text) ? "(empty)" : _text.Trim();
}
