/*
 * Drives the effects panel on top of its XAML layout: it opens and closes the panel from a
 * FiltersViewModel's IsVisible, keeps the section tabs in step with scrolling, and scrolls so rows
 * are never cut at the viewport edges. AtomicGroups measures the content into whole rows, such as
 * a label with its optional validation message and control, or a section heading with its first
 * row, and every scroll decision works on those rows. ScrollToSection and RevealGroup run later on
 * the dispatcher, rebuild the layout, pick an offset through SectionOffset, RevealOffset and
 * WholeRowsOffset, and jump there without animation. After a tab jump the tab stays pinned until
 * the user scrolls away, and while a text overlay is selected the Text section is revealed again
 * as sizes settle.
 */
using MeltaVik.Controls;
using MeltaVik.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Windows.Foundation;

namespace MeltaVik.Views;

/// <summary>Floating Effects panel with Crop, Adjustments and Text sections.</summary>
public sealed partial class FiltersPanel : UserControl
{
    /// <summary>
    /// The bound view model, kept so its PropertyChanged subscription can be removed when the
    /// DataContext changes or the control unloads.
    /// </summary>
    private FiltersViewModel _viewModel;
    /// <summary>
    /// The running slide-and-fade storyboard; it is stopped before any new transition so two never
    /// drive Opacity and the slide offset at once.
    /// </summary>
    private Storyboard _transition;
    /// <summary>
    /// True while ScrollToSection or RevealGroup is changing margins and layout, so the SizeChanged
    /// these changes raise does not start another Text reveal.
    /// </summary>
    private bool _revealing;
    /// <summary>
    /// Section chosen by a tab jump (0 Crop, 1 Adjustments, 2 Text), or -1 when the tabs follow the
    /// scroll position.
    /// </summary>
    private int _pinnedSection = -1;
    /// <summary>
    /// Offset the pinned jump scrolled to; it stays NaN until PinWhenSettled records it after the
    /// scroll has settled.
    /// </summary>
    private double _pinnedOffset;
    /// <summary>
    /// Set once the scroll position comes within 2 px of the pinned offset; after that, moving 2 px
    /// or more away releases the pin.
    /// </summary>
    private bool _pinReached;

    public FiltersPanel()
    {
        InitializeComponent();
        // Values the Reset buttons restore, on the text sliders' 0 to 1 range.
        TextSizeSlider.DefaultValue = 0.07;
        TextXSlider.DefaultValue = 0.5;
        TextYSlider.DefaultValue = 0.88;
        // Focus moving into a partly hidden row scrolls that whole row into view.
        EffectsScroller.GettingFocus += (_, args) =>
        {
            // Rows are measured fresh on every focus change, and their Top is relative to the
            // scroller's viewport, so 0 to ViewportHeight means on screen.
            var atomicGroups = AtomicGroups();
            DependencyObject focused = args.NewFocusedElement;
            // Walks up the visual tree from the newly focused element until one belongs to a row;
            // it stops at the scroller itself.
            while (focused is not null && focused != EffectsScroller)
            {
                var group = atomicGroups.FirstOrDefault(row => focused is FrameworkElement element && row.Elements.Contains(element));
                // FirstOrDefault on a tuple array yields a default tuple when nothing matches, so
                // a null Elements list means no row owns this element.
                if (group.Elements is not null)
                {
                    if (group.Top >= 0 && group.Top + group.Height <= EffectsScroller.ViewportHeight)
                    {
                        return;
                    }

                    // The full row height is passed because a label row reaches down through its
                    // slider, below its first element.
                    RevealGroup(group.Elements[0], group.Height);
                    return;
                }

                focused = VisualTreeHelper.GetParent(focused);
            }

        };
        // A DataContext change before loading is picked up by the Loaded handler, so the second
        // handler rebinds only once loaded.
        Loaded += (_, _) => AttachVisibility();
        DataContextChanged += (_, _) => { if (IsLoaded) AttachVisibility(); };
        // Unloading drops the subscription and the view model reference and stops any transition;
        // loading again rebinds through AttachVisibility.
        Unloaded += (_, _) => { if (_viewModel is not null) _viewModel.PropertyChanged -= ViewModelChanged; _viewModel = null; _transition?.Stop(); };
    }

    private void AttachVisibility()
    {
        // A live layout can retain the prior non-visible binding result after the view-model has opened.
        if (_viewModel is not null) _viewModel.PropertyChanged -= ViewModelChanged;
        _viewModel = DataContext as FiltersViewModel;
        // Clears any local Visibility value first; with no view model bound the panel keeps that
        // default state.
        ClearValue(UIElement.VisibilityProperty);
        if (_viewModel is null) return;
        _viewModel.PropertyChanged += ViewModelChanged;
        // animate: false matters only when closing, where it collapses at once instead of fading.
        AnimateVisibility(_viewModel.IsVisible, animate: false);
        // A text selection can exist before the view model is bound; reveal it once both are present.
        if (_viewModel.IsTextSelected) RevealTextSection();
    }

    /// <summary>
    /// Only IsVisible and IsTextSelected are handled; other property changes are ignored.
    /// </summary>
    private void ViewModelChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FiltersViewModel.IsVisible)) AnimateVisibility(_viewModel.IsVisible);
        if (e.PropertyName == nameof(FiltersViewModel.IsTextSelected))
        {
            // A new text selection scrolls to Text even if the user had scrolled elsewhere.
            if (_viewModel.IsTextSelected) RevealTextSection();
            else
            {
                // Revealing a group can leave an enlarged lower gutter installed after selection changes.
                EffectsScroller.Margin = new Thickness(0);
                ((StackPanel)EffectsScroller.Content).Margin = new Thickness(14, 4, 14, 14);
            }
        }
    }

    /// <summary>
    /// True only after a close has finished, when both the collapsed state and the zero width from
    /// AnimateVisibility or its completion handler are in place.
    /// </summary>
    internal bool IsLayoutClosed => Visibility == Visibility.Collapsed && Width == 0;

    private void AnimateVisibility(bool open, bool animate = true)
    {
        // Stopping first lets a reopen cancel a closing fade; the completion handler also rechecks
        // IsVisible for that case.
        _transition?.Stop();
        if (open)
        {
            // Normalise against an abrupt hide never followed by this storyboard's completion handler.
            Width = 270;
            Visibility = Visibility.Visible;
            // Clears any pin so the tabs follow the scroll again, then jumps to the top at once.
            _pinnedSection = -1;
            EffectsScroller.ChangeView(null, 0, null, disableAnimation: true);
            // Each opening starts at the Crop section unless a text overlay is selected.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                // Low priority lets the newly shown panel lay out first; it is skipped if the
                // panel was closed again or a text selection is taking the panel to Text.
                if (_viewModel?.IsVisible == true && !_viewModel.IsTextSelected) ScrollToSection(0);
            });
        }
        else if (!animate || Visibility != Visibility.Visible)
        {
            // Closing without animation, or closing a panel that is not showing, collapses
            // immediately with no storyboard.
            Width = 0;
            Visibility = Visibility.Collapsed;
            return;
        }

        // Opening always reaches here whatever animate says: the panel slides in from 18 px to the
        // right while fading in over 150 ms, and closing reverses both.
        var transition = new Storyboard();
        var slide = new DoubleAnimation
        {
            From = open ? 18 : 0,
            To = open ? 0 : 18,
            Duration = TimeSpan.FromMilliseconds(150),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            EnableDependentAnimation = true
        };
        // The slide moves PanelSlide's X and the fade changes PanelSurface's Opacity, so the
        // panel's width stays fixed during the transition.
        Storyboard.SetTarget(slide, PanelSlide);
        Storyboard.SetTargetProperty(slide, "X");
        var fade = new DoubleAnimation
        {
            From = open ? 0 : 1,
            To = open ? 1 : 0,
            Duration = TimeSpan.FromMilliseconds(150),
        };
        Storyboard.SetTarget(fade, PanelSurface);
        Storyboard.SetTargetProperty(fade, "Opacity");
        transition.Children.Add(slide);
        transition.Children.Add(fade);
        transition.Completed += (_, _) =>
        {
            // Collapses only if the view model still says hidden, so a reopen that arrived during
            // the fade keeps the panel shown.
            if (!open && _viewModel?.IsVisible != true) { Width = 0; Visibility = Visibility.Collapsed; }
        };
        _transition = transition;
        transition.Begin();
    }

    private void EffectsScroller_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateTextScrollSpacer();
        UpdateScrollIndicator();
        // Switching effect types changes the Adjustments/Text content height; follow the selection as the scroll range settles.
        if (_revealing) return;
        // Re-reveals Text only when no tab jump is pinned or the pin is already on Text, so a tab
        // choice elsewhere is not overridden.
        if (_viewModel?.IsTextSelected == true && (_pinnedSection < 0 || _pinnedSection == 2)) RevealTextSection();
    }

    private void TextSection_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateTextScrollSpacer();

    // Pads below the Text section so its heading can scroll up to the top of the viewport.
    private void UpdateTextScrollSpacer()
    {
        if (TextScrollSpacer is null || EffectsScroller.Content is not StackPanel panel) return;
        // Example: viewport 400, Text section 250 tall and bottom margin 14 give a 136 px spacer,
        // so content from the Text heading down is exactly 400 px and the heading can reach the
        // top.
        TextScrollSpacer.Height = Math.Max(0, EffectsScroller.ViewportHeight - TextSection.ActualHeight - panel.Margin.Bottom);
    }

    private void EffectsScroller_ViewChanged(object sender, ScrollViewerViewChangedEventArgs e)
    {
        UpdateScrollIndicator();
        UpdateSectionNav();
    }

    // Nav targets in scroll order.
    private FrameworkElement[] NavSections => new FrameworkElement[] { CropSection, AdjustmentsSection, TextSection };

    /// <summary>Marks the last section whose heading has reached the top of the viewport (or its upper half at the end of content) as current.</summary>
    private void UpdateSectionNav()
    {
        // The named tabs are unset until InitializeComponent has connected them.
        if (NavCrop is null) return;
        double offset = EffectsScroller.VerticalOffset;
        // Once the settled offset is known, arriving within 2 px of it marks the pin as reached.
        if (_pinnedSection >= 0 && !double.IsNaN(_pinnedOffset) && Math.Abs(offset - _pinnedOffset) < 2) _pinReached = true;
        // While the settle is pending, the target is not yet reached, or the view is still at it,
        // the pinned tab stays checked whatever heading is near the top.
        if (_pinnedSection >= 0 && (double.IsNaN(_pinnedOffset) || !_pinReached || Math.Abs(offset - _pinnedOffset) < 2)) { NavCrop.IsChecked = _pinnedSection == 0; NavAdjustments.IsChecked = _pinnedSection == 1; NavText.IsChecked = _pinnedSection == 2; return; }
        // The user has scrolled away from a reached pin, so it is dropped and the tabs follow the
        // headings.
        _pinnedSection = -1;
        int current = 0;
        var targets = NavSections;
        // At the end of content a section whose heading is in the upper half of the viewport counts as reached.
        bool atEnd = EffectsScroller.ScrollableHeight > 0 && offset >= EffectsScroller.ScrollableHeight - 0.5;
        // Later sections override earlier ones, so the last heading within 40 px of the top wins
        // and Crop is the fallback. Example: at the end of content in a 400 px viewport, a Text
        // heading at 150 is below 40 but above 200, so Text is checked.
        for (int section = 1; section < targets.Length; section++)
        {
            // Hidden or unmeasured sections never become current.
            if (targets[section].Visibility != Visibility.Visible || targets[section].ActualHeight <= 0) continue;
            double top = targets[section].TransformToVisual(EffectsScroller).TransformPoint(new Point(0, 0)).Y;
            if (top <= 40 || (atEnd && top < EffectsScroller.ViewportHeight / 2)) current = section;
        }
        NavCrop.IsChecked = current == 0;
        NavAdjustments.IsChecked = current == 1;
        NavText.IsChecked = current == 2;
    }

    private void SectionNav_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Sizes the three tab columns to each label's natural width plus an equal share of the
        // spare width, with boundaries on whole pixels.
        var buttons = new[] { NavCrop, NavAdjustments, NavText };
        double[] natural = buttons.Select(button =>
        {
            // Relies on the template's first visual child being a Grid holding exactly one
            // ContentPresenter; another template shape throws at the cast or at Single.
            button.ApplyTemplate();
            var root = (Grid)VisualTreeHelper.GetChild(button, 0);
            var label = root.Children.OfType<ContentPresenter>().Single();
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Natural width is the unconstrained label width plus the template root's padding and
            // border on both sides.
            return label.DesiredSize.Width + root.Padding.Left + root.Padding.Right + root.BorderThickness.Left + root.BorderThickness.Right;
        }).ToArray();
        double width = Math.Floor(SectionNav.ActualWidth);
        // Spare is negative when the tabs are narrower than their labels, which shrinks every
        // column by the same amount.
        double spare = (width - natural.Sum()) / buttons.Length;
        double left = 0, right = 0;
        for (int i = 0; i < buttons.Length; i++)
        {
            // Rounding each running boundary instead of each width keeps rounding errors from
            // adding up. Example: width 300 and natural widths 40, 100 and 40 leave 40 spare each,
            // giving boundaries 80 and 220 and columns of 80, 140 and 80.
            right += natural[i] + spare;
            // The last boundary owns the float remainder so the three controls occupy the divider inset exactly.
            double next = i == buttons.Length - 1 ? width : Math.Round(right);
            SectionNav.ColumnDefinitions[i].Width = new GridLength(next - left);
            left = next;
        }
    }

    /// <summary>
    /// Tags 0, 1 and 2 index NavSections.
    /// </summary>
    private void SectionNav_Click(object sender, RoutedEventArgs e) => ScrollToSection(int.Parse((string)((FrameworkElement)sender).Tag));

    /// <summary>Installs the shared reveal layout, then scrolls the heading to the top of the panel's clipping region.</summary>
    internal void ScrollToSection(int index) => DispatcherQueue.TryEnqueue(() =>
    {
        // Runs later on the dispatcher, after the caller's event has finished; _revealing spans
        // the pass because the margin and spacer changes raise SizeChanged.
        _revealing = true;
        try
        {
            _pinnedSection = index;
            // NaN keeps the tab pinned until PinWhenSettled records the target.
            _pinnedOffset = double.NaN;
            _pinReached = false;
            // Removes any lower gutter RevealGroup added, so the scroll range again ends at the
            // Text spacer.
            EffectsScroller.Margin = new Thickness(0);
            var panel = (StackPanel)EffectsScroller.Content;
            panel.Margin = new Thickness(14, 4, 14, 14);
            // The first layout pass settles the viewport height the spacer depends on; the second
            // applies the new spacer before rows and ScrollableHeight are read.
            EffectsScroller.UpdateLayout();
            UpdateTextScrollSpacer();
            EffectsScroller.UpdateLayout();
            var section = NavSections[index];
            double current = EffectsScroller.VerticalOffset;
            // Adding the current offset turns viewport-relative row tops into content positions,
            // the same coordinates ChangeView takes.
            var atomicRows = AtomicRows().Select(item => (Top: item.Top + current, item.Height)).ToArray();
            double viewport = EffectsScroller.ViewportHeight;
            double maximum = EffectsScroller.ScrollableHeight;
            // The heading row is the first atomic row at or below the section's top.
            double top = section.TransformToVisual(EffectsScroller).TransformPoint(new Point(0, 0)).Y + current;
            // AtomicGroups joins each heading to its first row, so this row starts at the heading.
            // A closed or never laid out panel has no rows; the pin is dropped, and the scroller's
            // SizeChanged reveals the selected text once the panel opens.
            var header = atomicRows.FirstOrDefault(row => row.Top >= top - 0.5);
            if (header.Height <= 0) { _pinnedSection = -1; return; }
            double headerBottom = header.Top + header.Height;
            // The requested offset sits 4 px above the section, the panel's top margin, so a
            // jumped-to heading lands where the first heading sits at offset 0.
            double target = SectionOffset(atomicRows, viewport, Math.Max(0, top - panel.Margin.Top), header.Top, headerBottom, maximum);
            EffectsScroller.ChangeView(null, target, null, disableAnimation: true);
            // The target is recorded only after the jump settles, so ViewChanged events from this
            // jump cannot release the pin early.
            PinWhenSettled(index, target);
            UpdateScrollIndicator();
        }
        finally
        {
            _revealing = false;
        }
    });

    // Once the scroll has settled, the pin holds the nav selection until the user scrolls away from the target.
    private void PinWhenSettled(int index, double target)
    {
        // Low priority lets the jump and its ViewChanged events run first.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // A newer jump or a cleared pin makes this one stale.
            if (_pinnedSection != index) return;
            _pinnedOffset = target;
            UpdateSectionNav();
        });
    }

    private void UpdateScrollIndicator()
    {
        if (EffectsScrollIndicator is null) return;
        double viewport = EffectsScroller.ViewportHeight;
        // The indicator is hidden when nothing scrolls.
        EffectsScrollIndicator.Visibility = EffectsScroller.ScrollableHeight > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Thumb height is viewport squared over extent, kept between 24 and the viewport. Example:
        // viewport 400 and extent 1000 give 160, and at offset 300 of 600 scrollable the top is
        // 240 × 0.5 = 120.
        double height = Math.Min(viewport, Math.Max(24, viewport * viewport / Math.Max(1, EffectsScroller.ExtentHeight)));
        EffectsScrollIndicator.Height = height;
        Canvas.SetTop(EffectsScrollIndicator, (viewport - height) * EffectsScroller.VerticalOffset / Math.Max(1, EffectsScroller.ScrollableHeight));
    }

    private void TextReset_Click(object sender, RoutedEventArgs e)
    {
        // Any tag other than Size or X resets the vertical position slider.
        DefaultSlider slider = (((Button)sender).Tag as string) switch { "Size" => TextSizeSlider, "X" => TextXSlider, _ => TextYSlider };
        slider.Value = slider.DefaultValue;
    }

    // Keyboard focus entering the colour group scrolls the whole group into view.
    private void TextColorGroup_GettingFocus(UIElement sender, Microsoft.UI.Xaml.Input.GettingFocusEventArgs args) => RevealGroup(TextColorGroup);

    // Shown by any text selection -- clicked, changed with selection alive, or still current when the view model first appears.
    private void RevealTextSection() => ScrollToSection(2);

    /// <summary>Scrolls the smallest distance that shows the whole group, snapped to whole-row boundaries where possible.</summary>
    private void RevealGroup(FrameworkElement group, double? atomicHeight = null) => DispatcherQueue.TryEnqueue(() =>
    {
            _revealing = true;
            try
            {
            // Reserve a lower gutter so even the last group can scroll up to the top of the viewport.
            EffectsScroller.Margin = new Thickness(0);
            EffectsScroller.UpdateLayout();
            // A caller-supplied height lets a row made of several elements, such as a label and
            // its slider, be revealed from its first element.
            double height = atomicHeight ?? group.ActualHeight;
            ((StackPanel)EffectsScroller.Content).Margin = new Thickness(14, 4, 14, Math.Max(14, EffectsScroller.ViewportHeight - height + 14));
            // Example: viewport 400 and a 60 px group set a 354 px bottom margin, enough for the
            // group to reach the top even at the end of the content.
            EffectsScroller.UpdateLayout();
            double current = EffectsScroller.VerticalOffset;
            double viewport = EffectsScroller.ViewportHeight;
            double top = group.TransformToVisual(EffectsScroller).TransformPoint(new Point(0, 0)).Y + current;
            // RevealOffset asks for the smallest move; clamping keeps it inside the scroll range
            // just rebuilt.
            double target = Math.Clamp(RevealOffset(top, height, viewport, current), 0, EffectsScroller.ScrollableHeight);
            // Then snaps to the nearest offset that cuts no row at either edge, falling back to
            // the unsnapped value.
            target = WholeRowsOffset(AtomicRows().Select(item => (Top: item.Top + current, item.Height)).ToArray(), viewport, target, top, top + height, EffectsScroller.ScrollableHeight);
            EffectsScroller.ChangeView(null, target, null, disableAnimation: true);
            UpdateScrollIndicator();
            }
            finally
            {
            _revealing = false;
            }
    });

    /// <summary>
    /// Row tops are relative to the scroller's viewport; callers add VerticalOffset to get content
    /// positions.
    /// </summary>
    internal (double Top, double Height)[] AtomicRows() =>
        AtomicGroups().Select(row => (row.Top, row.Height)).ToArray();

    /// <summary>
    /// Returns the visible content in layout order as rows that scrolling must not cut, each with
    /// its Top, Height and the elements it covers.
    /// </summary>
    private (double Top, double Height, List<FrameworkElement> Elements)[] AtomicGroups()
    {
        var rows = new List<(double Top, double Height, List<FrameworkElement> Elements)>();
        void Collect(StackPanel panel)
        {
            int start = rows.Count;
            // The spacer, collapsed elements and unmeasured ones are left out, so a hidden
            // validation message adds nothing and does not break the label and slider pairing.
            var children = panel.Children.OfType<FrameworkElement>().Where(e => e != TextScrollSpacer && e.Visibility == Visibility.Visible && e.ActualHeight > 0).ToArray();
            for (int c = 0; c < children.Length; c++)
            {
                var child = children[c];
                // Vertical sub-panels contribute their own rows; the colour group stays one whole row.
                if (child is StackPanel nested && nested.Orientation == Orientation.Vertical && child != TextColorGroup) { Collect(nested); continue; }
                double top = child.TransformToVisual(EffectsScroller).TransformPoint(new Point(0, 0)).Y;
                double bottom = top + child.ActualHeight;
                var elements = new List<FrameworkElement> { child };
                // A validation message between a label row and its slider joins the label's row.
                if (child is Grid && c + 2 < children.Length && children[c + 1] is TextBlock { Style: not null } validation
                    && Equals(validation.Style, Application.Current.Resources["NumericValidationText"]) && children[c + 2] is Slider)
                {
                    // The message joins only when a slider follows it and its style is the shared
                    // NumericValidationText resource.
                    elements.Add(children[++c]);
                }
                // A slider always joins the row before it, and a plain TextBlock also takes a
                // following TextBox or ComboBox, with the row's bottom moved to the paired
                // control's bottom. Example: a label at 100 with a collapsed message and a 32 px
                // slider at 128 gives a row at 100, 60 high.
                if (c + 1 < children.Length && (children[c + 1] is Slider || (child is TextBlock && children[c + 1] is TextBox or ComboBox)))
                {
                    var pair = children[++c];
                    elements.Add(pair);
                    bottom = pair.TransformToVisual(EffectsScroller).TransformPoint(new Point(0, 0)).Y + pair.ActualHeight;
                }
                rows.Add((top, bottom - top, elements));
            }

            // Only section panels merge, and only with at least two rows, so Crop with just its
            // heading stays one row.
            if (!NavSections.Contains(panel) || rows.Count <= start + 1) return;
            // A section's heading stays together with its first row.
            var heading = rows[start];
            var firstRow = rows[start + 1];
            // The merged row runs from the heading's top to the first row's bottom.
            rows[start] = (heading.Top, firstRow.Top + firstRow.Height - heading.Top, heading.Elements.Concat(firstRow.Elements).ToList());
            rows.RemoveAt(start + 1);
        }
        Collect((StackPanel)EffectsScroller.Content);
        return rows.ToArray();
    }

    /// <summary>
    /// Throws if any row element is translucent or not hit-testable; otherwise returns the viewport
    /// height, the height of the grid around the scroller and each row's top and height.
    /// </summary>
    internal object AssertNaturalClipping()
    {
        // Reports the row layout; every row must stay fully opaque and hit-testable.
        double viewport = EffectsScroller.ViewportHeight;
        var groups = AtomicGroups();
        if (groups.Any(row => row.Elements.Any(element => element.Opacity != 1 || !element.IsHitTestVisible)))
            throw new InvalidOperationException("Effects rows must remain visible and interactive during scrolling.");
        return new { viewport, availableHeight = ((FrameworkElement)EffectsScroller.Parent).ActualHeight, rows = groups.Select(r => new { top = r.Top, height = r.Height, visible = r.Elements.All(e => e.Opacity == 1) }).ToArray() };
    }

    /// <summary>
    /// Candidates are every row's top and bottom, aligned to either viewport edge, plus the target.
    /// A candidate must lie in the scroll range, keep the required span fully visible and leave
    /// each row wholly inside or outside at both edges within 0.5 px; the nearest to the target
    /// wins, else the target.
    /// </summary>
    private static double WholeRowsOffset((double Top, double Height)[] rows, double viewport, double target, double requiredTop, double requiredBottom, double max)
    {
        return rows
            .SelectMany(row => new[] { row.Top, row.Top + row.Height, row.Top - viewport, row.Top + row.Height - viewport })
            .Append(target)
            .Where(offset => offset >= 0 && offset <= max && offset <= requiredTop && requiredBottom <= offset + viewport && rows.All(row => (row.Top >= offset - .5 || row.Top + row.Height <= offset + .5) && (row.Top >= offset + viewport - .5 || row.Top + row.Height <= offset + viewport + .5)))
            .OrderBy(offset => Math.Abs(offset - target)).FirstOrDefault(target);
    }

    /// <summary>
    /// Candidates are every row edge plus the clamped heading and 0. Example: a section at content
    /// 504 asks for 500, which lies in the gap between rows, so the heading lands 4 px below the
    /// top; if the range ends at 420, start becomes 420, and a row cut there moves the result to
    /// the nearest uncut row edge under 420.
    /// </summary>
    internal static double SectionOffset((double Top, double Height)[] rows, double viewport, double heading, double headingRowTop, double headingBottom, double max)
    {
        // Navigation promises the label reaches the top; still-clipped content below may shrink the scroll range.
        double start = Math.Clamp(heading, 0, Math.Max(0, max));
        return new[] { rows.SelectMany(row => new[] { row.Top, row.Top + row.Height }), [start, 0.0] }
            .SelectMany(values => values)
            // Take the lowest whole-row boundary at or above the heading that still shows the heading row.
            .Where(offset => offset >= 0 && offset <= start && offset <= headingRowTop + .01 && headingBottom <= offset + viewport + .5 && rows.All(row => !(row.Top < offset - .5 && row.Top + row.Height > offset + .5)))
            .OrderByDescending(offset => offset).FirstOrDefault(start);
    }

    /// <summary>
    /// Example: top 500, height 60, current 200 and viewport 300 end below the view at 560, so the
    /// result is 560 − 300 = 260; a group above the view or taller than it gets its own top.
    /// </summary>
    internal static double RevealOffset(double top, double height, double viewport, double current)
    {
        // Give the label the top edge whenever even whole-row packing cannot make both label and control visible; otherwise reveal the minimum shift.
        return height >= viewport || top < current ? top : top + height > current + viewport ? top + height - viewport : current;
    }

    private void ColorSwatch_Click(object sender, RoutedEventArgs e)
    {
        // Acts only while a text overlay is selected in a bound FiltersViewModel; the swatch's Tag
        // string is assigned to that overlay's Color as is.
        if (sender is FrameworkElement { Tag: string argb } && DataContext is FiltersViewModel viewModel && viewModel.SelectedText is not null)
            viewModel.SelectedText.Color = argb;
    }
}
