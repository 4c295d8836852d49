/*
 * Holds a crop rectangle as fractions of the video frame and keeps it valid. Every write to X, Y,
 * W or H goes through SetRect, which limits each side to between 5% and the full frame, snaps the
 * size to a locked ratio when Aspect is positive, and then keeps the origin inside the frame.
 */
using System;

namespace MeltaVik.Models;

public class CropSettings : MeltaVik.Core.ObservableObject
{
    // Minimum fraction of the video that must remain in frame along each axis.
    private const double MinSize = 0.05;

    private double _x = 0.0;
    private double _y = 0.0;
    private double _w = 1.0;
    private double _h = 1.0;
    private bool _isEditing = false;
    private double _aspect = 0.0; // 0 = freeform, else locked W/H ratio

    public double SourceAspect { get; set; } = 16.0 / 9.0;

    public double X
    {
        get => _x;
        set => SetRect(value, _y, _w, _h);
    }

    public double Y
    {
        get => _y;
        set => SetRect(_x, value, _w, _h);
    }

    public double W
    {
        get => _w;
        set => SetRect(_x, _y, value, _h);
    }

    public double H
    {
        get => _h;
        set => SetRect(_x, _y, _w, value);
    }

    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    public double Aspect
    {
        get => _aspect;
        set
        {
            if (!SetProperty(ref _aspect, value)) return;
            OnPropertyChanged(nameof(IsFreeAspect));
            if (value > 0) SetRect(_x, _y, _w, _h); // re-snap to new ratio
        }
    }

    public bool IsFreeAspect => _aspect <= 0;

    public bool IsDefault => _x <= 0.0005 && _y <= 0.0005 && _w >= 0.9995 && _h >= 0.9995;

    public void SetRect(double x, double y, double w, double h)
    {
        w = Math.Clamp(w, MinSize, 1.0);
        h = Math.Clamp(h, MinSize, 1.0);

        if (_aspect > 0 && SourceAspect > 0)
        {
            // In normalized space the crop's pixel aspect is (w/h) * sourceAspect,
            // so keep (w/h) pinned at _aspect / sourceAspect. Shrink the total
            // area to fit if either dimension would exceed the source.
            double wOverH = _aspect / SourceAspect;
            // With Aspect 1 and SourceAspect 16/9, wOverH is 0.5625; a request of w=1, h=1 has w/h
            // 1 > 0.5625, so w becomes 0.5625 and h stays 1, giving a square in pixels.
            if (w / h > wOverH)
                w = h * wOverH;
            else
                h = w / wOverH;

            if (w > 1.0) { w = 1.0; h = w / wOverH; }
            if (h > 1.0) { h = 1.0; w = h * wOverH; }
        }

        // The origin is clamped after sizing, so the right and bottom edges never pass 1.
        x = Math.Clamp(x, 0.0, 1.0 - w);
        y = Math.Clamp(y, 0.0, 1.0 - h);

        bool changed = false;
        if (SetProperty(ref _x, x, nameof(X))) changed = true;
        if (SetProperty(ref _y, y, nameof(Y))) changed = true;
        if (SetProperty(ref _w, w, nameof(W))) changed = true;
        if (SetProperty(ref _h, h, nameof(H))) changed = true;
        // IsDefault is announced only when at least one field actually moved.
        if (changed) OnPropertyChanged(nameof(IsDefault));
    }

    public void Reset()
    {
        // Writing the field skips the Aspect setter, so Aspect and IsFreeAspect are announced
        // here; SetRect then runs in freeform mode and restores the full frame.
        _aspect = 0.0;
        OnPropertyChanged(nameof(Aspect));
        OnPropertyChanged(nameof(IsFreeAspect));
        SetRect(0.0, 0.0, 1.0, 1.0);
    }
}
