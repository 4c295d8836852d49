/*
 * Shows a slider's value as a clickable readout that turns into a text box for typed entry.
 * Clicking the readout starts an edit, and every keystroke is checked against the slider's range.
 * Enter commits, Escape cancels, and losing focus commits or else cancels; all three paths run
 * through Finish. Finish checks the text with TryValue, snaps it with Constrain and swaps the
 * readout back in. The `_editing` flag gates all of this, while IsInvalid and ValidationChanged
 * report the current validation state to outside code.
 */
using System;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace MeltaVik.Controls;

public sealed class NumericValue : UserControl
{
    /// <summary>
    /// The readout box is 24 high inside a 28-high control, which leaves 4 to spare; Loaded keeps
    /// that same +4 gap when it resizes to ReadoutHeight.
    /// </summary>
    private const double NumericValueHeight = 24;
    private const double NumericControlHeight = 28;

    private readonly Button _readout;
    private readonly TextBox _entry;
    private readonly Border _outline;
    /// <summary>
    /// True from BeginEdit until a Finish call that returns true; UpdateTyped and Finish do nothing
    /// while it is false.
    /// </summary>
    private bool _editing;
    /// <summary>
    /// Filled from ErrorTarget on the first failed commit and kept from then on, so a later
    /// ErrorTarget change is not picked up.
    /// </summary>
    private TextBlock _inlineError;
    /// <summary>
    /// Holds the local BeginEdit so BeginCaptureEdit can start the same edit that a click starts.
    /// </summary>
    private readonly Action _beginEdit;
    /// <summary>
    /// Changing the slider runs TargetChanged, which moves the ValueChanged subscription to the new
    /// slider.
    /// </summary>
    public static readonly DependencyProperty TargetSliderProperty = DependencyProperty.Register(
        nameof(TargetSlider), typeof(Slider), typeof(NumericValue), new(default(Slider), TargetChanged));
    public static readonly DependencyProperty ErrorTargetProperty = DependencyProperty.Register(
        nameof(ErrorTarget), typeof(TextBlock), typeof(NumericValue), new(default(TextBlock)));
    public static readonly DependencyProperty IsModifiedProperty = DependencyProperty.Register(
        nameof(IsModified), typeof(bool), typeof(NumericValue), new(false,
            static (d, _) => ((NumericValue)d).Refresh()));

    /// <summary>
    /// Set only through SetInvalid, so ValidationChanged fires once per real change of state.
    /// </summary>
    public bool IsInvalid { get; private set; }

    public event EventHandler ValidationChanged;

    private void SetInvalid(bool invalid)
    {
        if (IsInvalid == invalid) return;
        IsInvalid = invalid;
        ValidationChanged?.Invoke(this, EventArgs.Empty);
    }

    public Slider TargetSlider
    {
        get => (Slider)GetValue(TargetSliderProperty);
        set => SetValue(TargetSliderProperty, value);
    }

    /// <summary>
    /// Read only in the Loaded handler, like EntryMaxLength; setting either one after load has no
    /// effect until the next Loaded.
    /// </summary>
    public double ReadoutHeight { get; set; } = NumericValueHeight;

    public int EntryMaxLength { get; set; }

    /// <summary>
    /// Multiplies the slider value for display and divides typed text back; for example a slider
    /// value of 0.25 with scale 100 reads "25%".
    /// </summary>
    public double DisplayScale { get; set; } = 1;

    public TextBlock ErrorTarget
    {
        get => (TextBlock)GetValue(ErrorTargetProperty);
        set => SetValue(ErrorTargetProperty, value);
    }

    public bool IsModified
    {
        get => (bool)GetValue(IsModifiedProperty);
        set => SetValue(IsModifiedProperty, value);
    }

    public NumericValue()
    {
        var resources = Application.Current.Resources;
        var value = new TextBlock
        {
            Style = (Style)resources["ValueText"],
            Foreground = (Brush)resources["TextPrimary"],
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The readout, the entry and the outline share one 56-wide grid cell; the 64-wide button
        // and text box use a -8 left margin to reach past its left edge.
        _readout = new NumericReadout
        {
            Style = (Style)resources["NumericReadoutButton"],
            Content = new Border
            {
                Child = value, Width = 56, Height = NumericValueHeight,
                Padding = new(5, 0, 10, 0), Background = new SolidColorBrush(Colors.Transparent),
                CornerRadius = new(4), HorizontalAlignment = HorizontalAlignment.Right
            },
            Width = 64, Height = NumericControlHeight, MinHeight = NumericControlHeight,
            Margin = new(-8, 0, 0, 0), Padding = new(0),
            Background = (Brush)resources["InputBg"], CornerRadius = new(4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center
        };
        _entry = new TextBox
        {
            Style = (Style)resources["CompactInlineTextBox"],
            MinWidth = 0, BorderThickness = new(0), BorderBrush = new SolidColorBrush(Colors.Transparent),
            Width = 64, Height = NumericControlHeight, MinHeight = NumericControlHeight,
            Margin = new(-8, 0, 0, 0), Padding = new(13, 0, 10, 0),
            Background = (Brush)resources["InputBg"], FontFamily = value.FontFamily,
            FontSize = value.FontSize, TextAlignment = TextAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        // Added last, so it draws over both the readout and the entry; because it ignores hit
        // tests, clicks pass through to them. Its brush and thickness mark the state: Accent at 2
        // while editing, Danger on error.
        _outline = new Border
        {
            BorderBrush = (Brush)resources["InputBorder"], BorderThickness = new(1),
            Width = 56, Height = NumericValueHeight, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new(4), IsHitTestVisible = false
        };
        var host = new Grid { Width = 56, Height = NumericControlHeight };
        host.Children.Add(_readout);
        host.Children.Add(_entry);
        host.Children.Add(_outline);
        Content = host;

        void BeginEdit()
        {
            if (TargetSlider == null) return;
            _editing = true;
            _outline.BorderBrush = (Brush)resources["Accent"];
            _outline.BorderThickness = new(2);
            // Seeds the box with the scaled value to at most three decimals; for example 0.5 at
            // scale 100 gives "50".
            _entry.Text = (TargetSlider.Value * DisplayScale).ToString("0.###", CultureInfo.CurrentCulture);
            _readout.Visibility = Visibility.Collapsed;
            _entry.Visibility = Visibility.Visible;
            _entry.Focus(FocusState.Programmatic);
            // Applies the template first so its parts exist; the found ContentElement is then
            // sized to the readout text's height so the text does not shift when the views swap.
            _entry.ApplyTemplate();
            var contentElement = FindContentElement(_entry);
            if (contentElement != null)
            {
                contentElement.MinHeight = 0;
                contentElement.Height = value.ActualHeight;
                contentElement.VerticalAlignment = VerticalAlignment.Center;
                contentElement.Margin = new(0);
            }
            // Selecting everything lets the first keystroke replace the old value.
            _entry.SelectAll();
        }

        void UpdateTyped()
        {
            if (!_editing || TargetSlider is not { } target) return;
            // On invalid text, Finish(true) fails validation, so it shows the error and outline
            // but leaves edit mode open; valid text only clears the error and does not commit
            // until Finish.
            if (!TryValue(_entry.Text, DisplayScale, target.Minimum, target.Maximum, out _))
            {
                Finish(true);
                // If the caret sits collapsed at the start of non-empty text, it is moved to the
                // end.
                if (_entry.SelectionStart == 0 && _entry.SelectionLength == 0 && _entry.Text.Length > 0)
                    _entry.Select(_entry.Text.Length, 0);
            }
            else
            {
                SetInvalid(false);
                if (_inlineError != null) _inlineError.Visibility = Visibility.Collapsed;
                _outline.BorderBrush = (Brush)resources["Accent"];
            }
        }

        _readout.Click += (_, _) => BeginEdit();
        _beginEdit = BeginEdit;
        // Registered with handledEventsToo set to true, so Enter and Escape reach EntryKeyDown
        // even when the TextBox has already handled them.
        _entry.AddHandler(KeyDownEvent, new KeyEventHandler(EntryKeyDown), true);
        // On blur, a failed commit falls back to a cancel, which closes the editor without
        // touching the slider.
        _entry.LostFocus += (_, _) => { if (_editing && !Finish(true)) Finish(false); };
        _entry.TextChanged += (_, _) => UpdateTyped();
        Loaded += (_, _) =>
        {
            ((Border)_readout.Content).Height = _outline.Height = ReadoutHeight;
            // For example, a ReadoutHeight of 24 gives a host, button and text box 28 high.
            host.Height = _readout.Height = _readout.MinHeight = _entry.Height = _entry.MinHeight = ReadoutHeight + 4;
            _entry.MaxLength = EntryMaxLength;
            Refresh();
        };
    }

    internal void BeginCaptureEdit() => _beginEdit();

    /// <summary>
    /// Depth-first search of the visual tree that returns the first element named "ContentElement",
    /// or null if there is none.
    /// </summary>
    private static FrameworkElement FindContentElement(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement { Name: "ContentElement" } element) return element;
            var nested = FindContentElement(child);
            if (nested != null) return nested;
        }
        return null;
    }

    private static void TargetChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var numeric = (NumericValue)sender;
        // Unhooking the old slider stops its value changes from repainting this readout.
        if (e.OldValue is Slider oldSlider) oldSlider.ValueChanged -= numeric.ValueChanged;
        if (e.NewValue is Slider newSlider) newSlider.ValueChanged += numeric.ValueChanged;
        numeric.Refresh();
    }

    private void ValueChanged(object sender, RangeBaseValueChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        if (TargetSlider == null) return;
        var readoutText = (TextBlock)((Border)_readout.Content).Child;
        readoutText.Foreground = (Brush)Application.Current.Resources[IsModified ? "AccentText" : "TextPrimary"];
        double shown = TargetSlider.Value * DisplayScale;
        // With scale 1 and a step below 1, "F2" shows 0.5 as "0.50"; otherwise "0.#" shows 3.14 as
        // "3.1". The "%" is added only when the scale is exactly 100.
        readoutText.Text = shown.ToString(DisplayScale == 1 && TargetSlider.StepFrequency < 1 ? "F2" : "0.#", CultureInfo.CurrentCulture) + (DisplayScale == 100 ? "%" : "");
        // The readout and the entry take their accessible names from the slider's name.
        string name = AutomationProperties.GetName(TargetSlider);
        AutomationProperties.SetName(_readout, "Edit " + name);
        AutomationProperties.SetName(_entry, name);
    }

    private void EntryKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter && e.Key != Windows.System.VirtualKey.Escape) return;
        e.Handled = true;
        // Enter commits and Escape cancels; focus returns to the readout only when Finish
        // succeeds, so a rejected Enter keeps the entry open.
        if (Finish(e.Key == Windows.System.VirtualKey.Enter)) _readout.Focus(FocusState.Programmatic);
    }

    /// <summary>Commits any open edit while leaving the invalid entry in place when validation fails.</summary>
    public bool TryCommit()
    {
        // Returns true at once when no edit is open; on failure the invalid text stays and focus
        // goes back to the box.
        if (Finish(true)) return true;
        _entry.Focus(FocusState.Programmatic);
        return false;
    }

    internal bool Finish(bool commit)
    {
        // With no edit open there is nothing to close, so this counts as success.
        if (!_editing) return true;
        // A cancel, or a commit with no slider, skips validation and still closes the editor.
        if (commit && TargetSlider is { } target)
        {
            if (!TryValue(_entry.Text, DisplayScale, target.Minimum, target.Maximum, out double value))
            {
                _outline.BorderBrush = (Brush)Application.Current.Resources["Danger"];
                SetInvalid(true);
                // For example, min 0, max 1 and scale 100 give "Enter 0 to 100".
                string message = $"Enter {target.Minimum * DisplayScale:0.###} to {target.Maximum * DisplayScale:0.###}";
                AutomationProperties.SetHelpText(_entry, message);
                _inlineError ??= ErrorTarget;
                if (_inlineError != null) { _inlineError.Text = message; _inlineError.Visibility = Visibility.Visible; }
                return false;
            }
            target.Value = Constrain(value, target.Minimum, target.Maximum, target.StepFrequency);
        }
        if (_inlineError != null) _inlineError.Visibility = Visibility.Collapsed;
        SetInvalid(false);
        _editing = false;
        // Reset the outline to its resting color, thickness and automation text before the idle refresh.
        _outline.BorderBrush = (Brush)Application.Current.Resources["InputBorder"];
        _outline.BorderThickness = new(1);
        AutomationProperties.SetHelpText(_entry, "");
        _entry.Visibility = Visibility.Collapsed; _readout.Visibility = Visibility.Visible;
        Refresh();
        return true;
    }

    internal static bool TryValue(string text, double scale, double min, double max, out double value)
    {
        // Parses with the current culture, then divides by the scale so the range check uses
        // slider units; for example "50" at scale 100 becomes 0.5 before the check. Non-finite
        // results such as infinity are rejected.
        bool parsed = double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        value /= scale;
        return parsed && double.IsFinite(value) && value >= min && value <= max;
    }

    internal static double Constrain(double value, double min, double max, double step)
    {
        // Apply bounds before and after snapping: the step center can lie
        // outside a non-multiple range, and the outer clamp must still
        // win there.
        value = Math.Clamp(value, min, max);
        // For example, min 0, max 10, step 4 and value 10: 10/4 = 2.5 rounds away from zero to 3,
        // giving 12, and the outer clamp returns 10. A step of 0 or less skips snapping.
        return Math.Clamp(step > 0 ? min + Math.Round((value - min) / step, MidpointRounding.AwayFromZero) * step : value, min, max);
    }

    /// <summary>
    /// A Button whose only change is a SizeAll pointer cursor while hovering the readout.
    /// </summary>
    private sealed class NumericReadout : Button
    {
        public NumericReadout() => ProtectedCursor = Microsoft.UI.Input.InputSystemCursor.Create(Microsoft.UI.Input.InputSystemCursorShape.SizeAll);
    }
}
