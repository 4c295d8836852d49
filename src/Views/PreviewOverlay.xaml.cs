/*
 * Draws an editing overlay on the video preview and turns pointer drags into normalized crop and
 * caption positions. Attach subscribes to the main view model, its filters, the crop and the
 * selected caption. Their changes queue a Redraw, but not while a drag is running, because the
 * move handler redraws itself. Redraw rebuilds the whole canvas each time and caches the content,
 * crop and caption rectangles in control pixels, which the pointer handlers use for hit testing. A
 * press picks a handle index, captures the pointer and snapshots the start values; moves write
 * offsets from that snapshot back as fractions; release, cancel or capture loss ends the drag.
 */
using System;
using System.ComponentModel;
using MeltaVik.Models;
using MeltaVik.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace MeltaVik.Views;

/// <summary>
/// Interactive editing map. The dimmed frame outside, the crop area within the content and
/// the text placement are written to the VM's normalized coordinates.
/// </summary>
public sealed partial class PreviewOverlay : UserControl
{
    /// <summary>
    /// Set by Attach from DataContext; _filters keeps the exact Filters instance that was
    /// subscribed so Detach unsubscribes from that same object.
    /// </summary>
    private MeltaVik.ViewModels.MainViewModel? _vm;
    private FiltersViewModel? _filters;

    /// <summary>
    /// Control-pixel rectangles. Redraw recomputes them, resetting _cropRect and _textRect to
    /// default first and refilling only those it draws.
    /// </summary>
    private Rect _contentRect;
    private Rect _cropRect;
    private Rect _textRect;

    // 0..7 crop edge/corner, 8 crop move, 9 text move.
    private int _dragHandle = -1;
    /// <summary>
    /// Snapshot taken at press: the pointer position, the crop fractions and the caption X/Y. Each
    /// move is an offset from these, not a sum of small steps.
    /// </summary>
    private Point _dragStart;
    private Rect _dragStartRect;
    private double _dragStartX;
    private double _dragStartY;
    /// <summary>
    /// HandleSize is the drawn square's side. GrabSlop is half the hit square, so a handle can be
    /// grabbed within an 18 by 18 pixel square centred on its point.
    /// </summary>
    private const double HandleSize = 12;
    private const double GrabSlop = 9;

    /// <summary>
    /// Non-null only while a caption is drawn; the press handler treats the caption as draggable
    /// only then.
    /// </summary>
    private TextBlock? _textProxy;
    /// <summary>
    /// The caption whose PropertyChanged is subscribed, kept so that a new selection can
    /// unsubscribe the old one.
    /// </summary>
    private MeltaVik.Models.TextOverlay? _attachedText;

    /// <summary>
    /// Looks the brush up in application resources on every call.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    public PreviewOverlay()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        // Cancel and capture loss go to the release handler, so a drag still ends when the system
        // takes the pointer away.
        Root.PointerCanceled += Root_PointerReleased;
        Root.PointerCaptureLost += Root_PointerReleased;
        Loaded += (_, _) => Attach();
        // Unloading ends any drag and drops every subscription, so long-lived view models keep no
        // handlers on a removed control.
        Unloaded += (_, _) =>
        {
            _dragHandle = -1;
            Root.ReleasePointerCaptures();
            Detach();
        };
        // The content rectangle comes from ActualWidth/ActualHeight, so every resize must redraw.
        SizeChanged += (_, _) => Redraw();
    }

    /// <summary>
    /// Always detaches from the old context, but reattaches only when loaded, since Loaded will
    /// call Attach otherwise.
    /// </summary>
    private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        Detach();
        if (IsLoaded) Attach();
    }

    private void Attach()
    {
        // Detaching first means a second Attach, from Loaded and a context change, never
        // subscribes twice.
        Detach();
        _vm = DataContext as MainViewModel;
        if (_vm is not null)
        {
            _filters = _vm.Filters;
            _vm.PropertyChanged += OnVmPropertyChanged;
            _filters.PropertyChanged += OnFiltersPropertyChanged;
            // Crop and caption changes are subscribed directly because they are raised on those
            // objects, not on Filters.
            _filters.Crop.PropertyChanged += OnEffectPropertyChanged;
            AttachSelectedText(_filters.SelectedText);
        }
        // Runs even without a view model, so the overlay collapses.
        Redraw();
    }

    private void Detach()
    {
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        if (_filters is not null)
        {
            _filters.PropertyChanged -= OnFiltersPropertyChanged;
            _filters.Crop.PropertyChanged -= OnEffectPropertyChanged;
            AttachSelectedText(null);
        }
        _filters = null;
    }

    /// <summary>
    /// Passing null only unsubscribes the current caption.
    /// </summary>
    private void AttachSelectedText(MeltaVik.Models.TextOverlay? overlay)
    {
        if (_attachedText is not null)
            _attachedText.PropertyChanged -= OnEffectPropertyChanged;
        _attachedText = overlay;
        if (_attachedText is not null)
            _attachedText.PropertyChanged += OnEffectPropertyChanged;
    }

    /// <summary>
    /// Only clip and media changes alter the fitted picture or visibility; Redraw is queued on this
    /// control's dispatcher rather than run inside the handler.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.Clip) or nameof(MainViewModel.HasMedia))
            DispatcherQueue.TryEnqueue(Redraw);
    }

    private void OnFiltersPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The caption subscription is rebound before the drag check, so it stays correct even when
        // the selection changes mid-drag.
        if (e.PropertyName == nameof(FiltersViewModel.SelectedText))
            AttachSelectedText(_filters?.SelectedText);
        if (_dragHandle >= 0) return;
        DispatcherQueue.TryEnqueue(Redraw);
    }

    private void OnEffectPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_dragHandle >= 0) return;
        DispatcherQueue.TryEnqueue(Redraw);
    }

    private bool CropEditing => _filters?.Crop.IsEditing == true;
    /// <summary>
    /// Caption editing needs the filters to be visible and a caption to be selected.
    /// </summary>
    private bool TextEditing => _filters is { IsVisible: true, SelectedText: not null };

    /// <summary>
    /// Fits the clip aspect into the control, falling back to 16:9 without clip size. Example:
    /// control 1000x500, clip 1920x1080 gives 888.9x500 at x 55.6. When geometry changes, it fits
    /// again to the cropped aspect: crop W 0.5, H 1 gives 444.4x500 at x 277.8. Returns an empty
    /// rect before layout.
    /// </summary>
    private Rect GetContentRect()
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 0 || h <= 0) return default;

        var clip = _vm?.Clip;
        double aspect = (clip?.Width > 0 && clip.Height > 0)
            ? (double)clip.Width / clip.Height
            : 16.0 / 9;

        var baseRect = Fit(new Rect(0, 0, w, h), aspect);

        if (_filters?.ChangesGeometry == true)
        {
            var crop = _filters.Crop;
            double editAspect = aspect * (crop.W / crop.H);
            baseRect = Fit(baseRect, editAspect);
        }
        return baseRect;
    }

    /// <summary>
    /// Largest rectangle of the given aspect centred inside the container (letterboxing).
    /// Non-positive sizes or aspect return the container unchanged.
    /// </summary>
    private static Rect Fit(Rect container, double aspect)
    {
        if (container.Width <= 0 || container.Height <= 0 || aspect <= 0) return container;
        double fittedW = container.Width;
        double fittedH = container.Height;
        if (fittedW / fittedH > aspect)
            fittedW = fittedH * aspect;
        else
            fittedH = fittedW / aspect;
        return new Rect(
            container.X + (container.Width - fittedW) / 2,
            container.Y + (container.Height - fittedH) / 2,
            fittedW, fittedH);
    }

    /// <summary>
    /// Maps crop fractions onto the content rect. For example, content at x 100 and 400 wide with
    /// crop.X 0.25 starts at 200. _filters must be set.
    /// </summary>
    private Rect CropToPixels(Rect content)
    {
        var crop = _filters!.Crop;
        return new Rect(
            content.X + crop.X * content.Width,
            content.Y + crop.Y * content.Height,
            crop.W * content.Width,
            crop.H * content.Height);
    }

    private void Redraw()
    {
        // Each redraw starts from an empty canvas; nothing drawn earlier is reused.
        Layer.Children.Clear();
        _textProxy = null;
        _cropRect = default;
        _textRect = default;

        bool active = (CropEditing || TextEditing) && _vm?.HasMedia == true;
        // When nothing is being edited, the overlay collapses and stops hit testing, so clicks
        // reach the preview underneath.
        Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        Root.IsHitTestVisible = active;
        if (!active) return;

        _contentRect = GetContentRect();
        // Content of one pixel or less is not drawn; everything stays cleared.
        if (_contentRect.Width <= 1 || _contentRect.Height <= 1) return;

        if (CropEditing) DrawCrop();
        if (TextEditing) DrawTextProxy();
    }

    private void DrawCrop()
    {
        var content = _contentRect;
        _cropRect = CropToPixels(content);

        // Four bands: full-width above and below the crop, and crop-height left and right, so no
        // area is dimmed twice. AddDim skips zero-size bands, such as when the crop touches an
        // edge.
        AddDim(content.X, content.Y, content.Width, _cropRect.Y - content.Y);
        AddDim(content.X, _cropRect.Bottom, content.Width, content.Bottom - _cropRect.Bottom);
        AddDim(content.X, _cropRect.Y, _cropRect.X - content.X, _cropRect.Height);
        AddDim(_cropRect.Right, _cropRect.Y, content.Right - _cropRect.Right, _cropRect.Height);

        // Two lines each way split the crop into thirds at 30% opacity.
        for (int i = 1; i <= 2; i++)
        {
            AddLine(_cropRect.X + _cropRect.Width * i / 3, _cropRect.Y,
                _cropRect.X + _cropRect.Width * i / 3, _cropRect.Bottom, 0.3);
            AddLine(_cropRect.X, _cropRect.Y + _cropRect.Height * i / 3,
                _cropRect.Right, _cropRect.Y + _cropRect.Height * i / 3, 0.3);
        }

        // A wider dark stroke under the accent frame keeps the border visible on any picture.
        var underline = new Rectangle
        {
            Width = Math.Max(1, _cropRect.Width),
            Height = Math.Max(1, _cropRect.Height),
            Stroke = Res("MediaGapBg"),
            StrokeThickness = 4,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(underline, _cropRect.X);
        Canvas.SetTop(underline, _cropRect.Y);
        Layer.Children.Add(underline);

        // Unlike a null fill, a transparent fill is hit-testable. Root has no background, so
        // presses reach its handlers only through children such as this frame and the dim bands.
        var frame = new Rectangle
        {
            Width = Math.Max(1, _cropRect.Width),
            Height = Math.Max(1, _cropRect.Height),
            Stroke = Res("Accent"),
            StrokeThickness = 1.5,
            Fill = new SolidColorBrush(Colors.Transparent),
        };
        Canvas.SetLeft(frame, _cropRect.X);
        Canvas.SetTop(frame, _cropRect.Y);
        Layer.Children.Add(frame);

        foreach (var (px, py) in HandlePoints(_cropRect))
        {
            var h = new Rectangle
            {
                Width = HandleSize,
                Height = HandleSize,
                RadiusX = 2,
                RadiusY = 2,
                Fill = Res("Accent"),
                Stroke = Res("MediaGapBg"),
                StrokeThickness = 2,
            };
            // Handles are clamped inside the content rect, so edge handles are drawn inward; hit
            // testing still uses the unclamped points.
            Canvas.SetLeft(h, Math.Clamp(px - HandleSize / 2, content.X, Math.Max(content.X, content.Right - HandleSize)));
            Canvas.SetTop(h, Math.Clamp(py - HandleSize / 2, content.Y, Math.Max(content.Y, content.Bottom - HandleSize)));
            Layer.Children.Add(h);
        }
    }

    /// <summary>
    /// The order sets the handle indices: 0 to 3 are corners clockwise from the top-left, and 4 to
    /// 7 are the top, right, bottom and left midpoints. The switch in Root_PointerMoved depends on
    /// this order.
    /// </summary>
    private static (double X, double Y)[] HandlePoints(Rect r) =>
    [
        (r.X, r.Y), (r.Right, r.Y), (r.Right, r.Bottom), (r.X, r.Bottom),
        (r.X + r.Width / 2, r.Y), (r.Right, r.Y + r.Height / 2),
        (r.X + r.Width / 2, r.Bottom), (r.X, r.Y + r.Height / 2),
    ];

    private void AddDim(double x, double y, double w, double h)
    {
        // A non-positive width or height adds nothing.
        if (w <= 0 || h <= 0) return;
        var rect = new Rectangle { Width = w, Height = h, Fill = new SolidColorBrush(Colors.Black), Opacity = 0.55 };
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        Layer.Children.Add(rect);
    }

    private void AddLine(double x1, double y1, double x2, double y2, double opacity)
    {
        var line = new Microsoft.UI.Xaml.Shapes.Line
        {
            X1 = x1, Y1 = y1, X2 = x2, Y2 = y2,
            Stroke = Res("Accent"), StrokeThickness = 1, Opacity = opacity,
        };
        Layer.Children.Add(line);
    }

    /// <summary>
    /// Renders the selected caption as the export would place it. Whitespace-only text draws
    /// nothing and leaves _textProxy null, so there is nothing to drag.
    /// </summary>
    private void DrawTextProxy()
    {
        var overlay = _filters!.SelectedText!;
        if (string.IsNullOrWhiteSpace(overlay.Text)) return;

        var content = _contentRect;

        var proxy = new TextBlock
        {
            Text = overlay.Text,
            FontFamily = (FontFamily)Application.Current.Resources["OverlayFontFamily"],
            FontSize = Math.Max(6, content.Height * overlay.Size),
            FontWeight = FontWeights.Normal,
            Foreground = new SolidColorBrush(ParseColor(overlay.Color)),
            TextWrapping = TextWrapping.NoWrap,
            IsHitTestVisible = false,
        };
        // Measuring with infinite space gives the natural single-line size used for layout and hit
        // testing.
        proxy.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = proxy.DesiredSize;

        // X and Y are fractions of the free travel, not the width: 0 is flush left and 1 flush
        // right. Example: width 800, text 200 and X 0.5 give left = content.X + 300.
        double left = content.X + Math.Max(0, content.Width - size.Width) * overlay.X;
        double top = content.Y + Math.Max(0, content.Height - size.Height) * overlay.Y;
        _textRect = new Rect(left, top, size.Width, size.Height);

        if (overlay.HasBox)
        {
            // The box extends a quarter of the font size beyond the text on every side.
            double pad = proxy.FontSize * 0.25;
            var box = new Rectangle
            {
                Width = size.Width + pad * 2,
                Height = size.Height + pad * 2,
                Fill = new SolidColorBrush(Colors.Black),
                Opacity = 0.45,
            };
            Canvas.SetLeft(box, left - pad);
            Canvas.SetTop(box, top - pad);
            Layer.Children.Add(box);
        }

        if (overlay.HasOutline)
        {
            // The outline is faked with 16 copies offset around a circle of radius 7% of the font
            // size (at least 1). They are added before the proxy, so they sit beneath it.
            double width = Math.Max(1, proxy.FontSize * 0.07);
            var layer = new Canvas { Opacity = 0.85, IsHitTestVisible = false };
            for (int step = 0; step < 16; step++)
            {
                double angle = step * Math.PI / 8;
                var ghost = new TextBlock
                {
                    Text = proxy.Text,
                    FontFamily = proxy.FontFamily,
                    FontSize = proxy.FontSize,
                    FontWeight = proxy.FontWeight,
                    Foreground = Res("MediaGapBg"),
                    TextWrapping = TextWrapping.NoWrap,
                };
                Canvas.SetLeft(ghost, left + Math.Cos(angle) * width);
                Canvas.SetTop(ghost, top + Math.Sin(angle) * width);
                layer.Children.Add(ghost);
            }
            Layer.Children.Add(layer);
        }

        // Two dashed frames 8 px outside the text; the dash offset of 3 fills the accent frame's
        // gaps, so the border alternates colours.
        var neutral = new Rectangle
        {
            Width = size.Width + 16,
            Height = size.Height + 16,
            Stroke = Res("MediaGapBg"),
            StrokeThickness = 1,
            StrokeDashArray = [3, 3],
            StrokeDashOffset = 3,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(neutral, left - 8);
        Canvas.SetTop(neutral, top - 8);
        Layer.Children.Add(neutral);

        var accent = new Rectangle
        {
            Width = size.Width + 16,
            Height = size.Height + 16,
            Stroke = Res("Accent"),
            StrokeThickness = 1,
            StrokeDashArray = [3, 3],
            Fill = new SolidColorBrush(Colors.Transparent),
        };
        Canvas.SetLeft(accent, left - 8);
        Canvas.SetTop(accent, top - 8);
        Layer.Children.Add(accent);

        // Added last so the text sits above its box, outline and frame.
        Canvas.SetLeft(proxy, left);
        Canvas.SetTop(proxy, top);
        Layer.Children.Add(proxy);
        _textProxy = proxy;
    }

    /// <summary>
    /// Accepts six or eight hex digits with an optional leading '#', for example "#FF8000" gives R
    /// 255, G 128, B 0 at full alpha and "#80FF8000" the same at alpha 128; anything else gives
    /// white. The byte casts keep the low eight bits of each shift.
    /// </summary>
    private static Windows.UI.Color ParseColor(string hex)
    {
        if (!string.IsNullOrWhiteSpace(hex))
        {
            string text = hex.Trim().TrimStart('#');
            if (text.Length is 6 or 8 && uint.TryParse(text,
                    System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out uint value))
            {
                return ColorHelper.FromArgb(text.Length == 8 ? (byte)(value >> 24) : (byte)255,
                    (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            }
        }
        return Colors.White;
    }

    /// <summary>
    /// Priority order: crop handles, then the crop interior (8), then the caption (9) with a 6 px
    /// margin.
    /// </summary>
    private void Root_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_filters is null) return;
        var point = e.GetCurrentPoint(Root).Position;

        if (CropEditing)
        {
            var handles = HandlePoints(_cropRect);
            for (int i = 0; i < handles.Length; i++)
            {
                if (Math.Abs(point.X - handles[i].X) <= GrabSlop &&
                    Math.Abs(point.Y - handles[i].Y) <= GrabSlop)
                {
                    BeginDrag(i, point, e);
                    return;
                }
            }
            if (Contains(_cropRect, point))
            {
                BeginDrag(8, point, e);
                return;
            }
        }

        if (TextEditing && _textProxy is not null && Contains(Inflate(_textRect, 6), point))
            BeginDrag(9, point, e);
    }

    /// <summary>
    /// Both the crop and the caption are snapshotted whatever the handle. If capture fails, the
    /// release handler resets _dragHandle and the event stays unhandled.
    /// </summary>
    private void BeginDrag(int handle, Point point, PointerRoutedEventArgs e)
    {
        _dragHandle = handle;
        _dragStart = point;
        var crop = _filters!.Crop;
        _dragStartRect = new Rect(crop.X, crop.Y, crop.W, crop.H);
        if (_filters.SelectedText is { } overlay)
        {
            _dragStartX = overlay.X;
            _dragStartY = overlay.Y;
        }
        if (!Root.CapturePointer(e.Pointer))
        {
            Root_PointerReleased(Root, e);
            return;
        }
        e.Handled = true;
    }

    private void Root_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_dragHandle < 0 || _filters is null) return;
        var point = e.GetCurrentPoint(Root).Position;

        if (_contentRect.Width <= 0) return;
        // Pixel deltas become fractions of the content size, matching the crop's normalized units.
        double normalizedDX = (point.X - _dragStart.X) / _contentRect.Width;
        double normalizedDY = (point.Y - _dragStart.Y) / _contentRect.Height;

        if (_dragHandle == 9)
        {
            if (_filters is not { SelectedText: { } overlay })
                return;

            // Dividing by the free travel reverses the placement formula in DrawTextProxy, so the
            // caption follows the pointer one-to-one. Example: width 800 and text 200 give travel
            // 600, and 60 px adds 0.1.
            double travelX = Math.Max(1, _contentRect.Width - _textRect.Width);
            double travelY = Math.Max(1, _contentRect.Height - _textRect.Height);
            overlay.X = _dragStartX + (point.X - _dragStart.X) / travelX;
            overlay.Y = _dragStartY + (point.Y - _dragStart.Y) / travelY;
            Redraw();
            e.Handled = true;
            return;
        }

        // Each case moves only the edges its handle owns. A moved left or top edge shifts the
        // origin and shrinks the size by the same amount, so the opposite edge stays put. Example:
        // handle 0, DX 0.1, x 0.2, w 0.6 give x 0.3, w 0.5, right edge still 0.8.
        double x = _dragStartRect.X, y = _dragStartRect.Y;
        double w = _dragStartRect.Width, h = _dragStartRect.Height;

        switch (_dragHandle)
        {
            case 0: x += normalizedDX; y += normalizedDY; w -= normalizedDX; h -= normalizedDY; break;
            case 1: y += normalizedDY; w += normalizedDX; h -= normalizedDY; break;
            case 2: w += normalizedDX; h += normalizedDY; break;
            case 3: x += normalizedDX; w -= normalizedDX; h += normalizedDY; break;
            case 4: y += normalizedDY; h -= normalizedDY; break;
            case 5: w += normalizedDX; break;
            case 6: h += normalizedDY; break;
            case 7: x += normalizedDX; w -= normalizedDX; break;
            case 8: x += normalizedDX; y += normalizedDY; break;
        }

        // Values reach SetRect unbounded here. The redraw is direct because property-change
        // redraws are suppressed while _dragHandle is 0 or more.
        _filters.Crop.SetRect(x, y, w, h);
        Redraw();
        e.Handled = true;
    }

    private void Root_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Clearing _dragHandle before releasing capture makes the capture-lost call this may raise
        // return early. The final Redraw picks up any changes skipped during the drag.
        if (_dragHandle < 0) return;
        _dragHandle = -1;
        Root.ReleasePointerCapture(e.Pointer);
        Redraw();
        e.Handled = true;
    }

    /// <summary>
    /// Edges count as inside.
    /// </summary>
    private static bool Contains(Rect r, Point p) =>
        p.X >= r.X && p.X <= r.Right && p.Y >= r.Y && p.Y <= r.Bottom;

    /// <summary>
    /// Grows the rect by the amount on every side.
    /// </summary>
    private static Rect Inflate(Rect r, double amount) =>
        new(r.X - amount, r.Y - amount, r.Width + amount * 2, r.Height + amount * 2);
}
