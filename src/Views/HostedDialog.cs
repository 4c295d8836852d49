/*
 * Provides a ContentDialog base whose Accepted flag is set only by AcceptAndClose. Its Closing
 * handler forwards closes to OnUserClosing unless CloseFromHost has raised its flag first. Two
 * attached properties hook events. SmokeBrush adds an Opened handler that paints the dialog body
 * and tints the smoke popup. ThemeDropdown adds a DropDownOpened handler that restyles the
 * drop-down popup after a deferral. All theming walks the visual tree recursively, matches
 * template parts by name and reads brushes from application resources.
 */
#nullable enable
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace MeltaVik.Views
{
    /// <summary>
    /// Base for the app's dialogs. Records whether the dialog was accepted, separates user-initiated
    /// closing from closing by the host, and offers attached properties that re-theme the smoke layer,
    /// the dialog body and combo-box drop-downs.
    /// </summary>
    public class HostedDialog : ContentDialog
    {
        /// <summary>
        /// Each change of the value adds another Opened handler and none is removed. The brush is
        /// read again at every opening, so a later value takes effect on the next open. Elements
        /// that are not ContentDialogs ignore the property.
        /// </summary>
        public static readonly DependencyProperty SmokeBrushProperty =
            DependencyProperty.RegisterAttached("SmokeBrush", typeof(Brush), typeof(HostedDialog),
                new PropertyMetadata(null, static (sender, args) =>
                {
                    if (sender is ContentDialog dialog)
                    {
                        dialog.Opened += (_, _) =>
                        {
                            // This walks the dialog's own tree for the body grid. The smoke
                            // rectangle sits in a separate popup, so it needs the XamlRoot popup
                            // search below.
                            ApplyDialogBody(dialog);
                            // The smoke layer is an open popup of its own; tint it with the attached brush.
                            foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(dialog.XamlRoot))
                            {
                                if (popup.Child is Rectangle { Name: "SmokeLayerBackground" } smoke)
                                {
                                    // If the attached brush is null, the fill is cleared.
                                    smoke.Fill = GetSmokeBrush(dialog);
                                }
                            }
                        };
                    }
                }));

        /// <summary>
        /// The callback runs only when the value changes, so one ComboBox holds at most one
        /// subscription. Elements other than ComboBox are ignored.
        /// </summary>
        public static readonly DependencyProperty ThemeDropdownProperty =
            DependencyProperty.RegisterAttached("ThemeDropdown", typeof(bool), typeof(HostedDialog),
                new PropertyMetadata(false, static (sender, args) =>
                {
                    if (sender is ComboBox combo)
                    {
                        if ((bool)args.NewValue)
                        {
                            combo.DropDownOpened += ThemeDropdownOpened;
                        }
                        else
                        {
                            combo.DropDownOpened -= ThemeDropdownOpened;
                        }
                    }
                }));

        /// <summary>
        /// CloseFromHost sets this before Hide so the Closing handler can skip OnUserClosing. It is
        /// never reset, so every later close of this instance is also treated as a host close.
        /// </summary>
        private bool _closingFromHost;

        private static void ThemeDropdownOpened(object? sender, object args)
        {
            if (sender is not ComboBox combo)
            {
                return;
            }
            // The drop-down popup is not in the tree yet when the event fires; defer the re-theme.
            combo.DispatcherQueue.TryEnqueue(() =>
            {
                // Every open popup for this XamlRoot is restyled, not only this combo's, so any
                // other open popup containing a PopupBorder is repainted as well.
                foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(combo.XamlRoot))
                {
                    if (popup.Child is not null)
                    {
                        ApplyThemedContrastPopup(popup.Child);
                    }
                }
            });
        }

        /// <summary>Colors every drop-down glyph AnimatedIcon under <paramref name="root"/> with the
        /// TextSecondary brush and keeps it colored when its Foreground changes.</summary>
        internal static void ApplyDropdownGlyphBrush(DependencyObject root, ComboBox? owner = null)
        {
            // The nearest ComboBox on the path down becomes the owner passed to descendants, so
            // each glyph's enabled check follows its own combo box.
            owner = root as ComboBox ?? owner;
            if (root is ComboBox combo)
            {
                // Applying the template creates its parts, including the glyph, as children the
                // walk below can visit even before the control is shown.
                combo.ApplyTemplate();
            }
            if (root is AnimatedIcon { Name: "DropDownGlyph" } icon)
            {
                // The brush is captured once per glyph, so a later replacement of the
                // TextSecondary resource does not reach glyphs already hooked.
                var textSecondaryBrush = (Brush)Application.Current.Resources["TextSecondary"]!;
                // The brush is re-applied whenever anything else sets Foreground. Each call of
                // this method on the same tree registers another callback.
                icon.RegisterPropertyChangedCallback(IconElement.ForegroundProperty, (_, _) => ApplyGlyphForeground());
                ApplyGlyphForeground();

                void ApplyGlyphForeground()
                {
                    // Owner is null when the walk starts below any ComboBox, and then the glyph is
                    // always tinted.
                    if (owner?.IsEnabled == false)
                    {
                        return; // leave the glyph of a disabled combo box alone
                    }
                    // The reference check keeps the callback's own assignment from triggering
                    // itself again without end.
                    if (!ReferenceEquals(icon.Foreground, textSecondaryBrush))
                    {
                        icon.Foreground = textSecondaryBrush;
                    }
                    // The fallback icon source carries its own Foreground; tint it too.
                    if (icon.FallbackIconSource is FontIconSource { } fs)
                    {
                        fs.Foreground = textSecondaryBrush;
                    }
                }
            }
            // The walk always covers the whole subtree, including the glyph's own children.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                ApplyDropdownGlyphBrush(VisualTreeHelper.GetChild(root, i), owner);
            }
        }

        /// <summary>
        /// This is the Loaded handler for combo boxes in derived dialogs; the sender is both the
        /// root and the owner.
        /// </summary>
        protected void ComboBox_Loaded(object sender, RoutedEventArgs e)
            => ApplyDropdownGlyphBrush((DependencyObject)sender);

        /// <summary>
        /// Starts false and is set true only by AcceptAndClose. Nothing here resets it, so it is
        /// read after the dialog has closed.
        /// </summary>
        public bool Accepted { get; private set; }

        protected HostedDialog()
        {
            // Subscribing in the constructor routes every derived dialog's closes through
            // OnUserClosing without each one subscribing itself.
            Closing += (_, args) =>
            {
                // Closes started by CloseFromHost are not user closes.
                if (!_closingFromHost)
                {
                    OnUserClosing(args);
                }
            };
        }

        /// <summary>Re-themes the popup surface for open drop-downs (operates on the popup root, outside any dialog tree).</summary>
        internal static void ApplyThemedContrastPopup(DependencyObject root)
        {
            // Both brushes are read from application resources at each call, so a changed resource
            // is picked up on the next drop-down open.
            if (root is Border { Name: "PopupBorder" } border)
            {
                border.Background = (Brush)Application.Current.Resources["PanelBg"]!;
                border.BorderBrush = (Brush)Application.Current.Resources["Border"]!;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                ApplyThemedContrastPopup(VisualTreeHelper.GetChild(root, i));
            }
        }

        /// <summary>Paints the content grid inside the dialog's ContentScrollViewer with the theme's PanelBg brush.</summary>
        private static void ApplyDialogBody(DependencyObject root)
        {
            // Only a Grid set directly as the scroll viewer's Content is painted; other content
            // types are left unchanged.
            if (root is ScrollViewer { Name: "ContentScrollViewer" } scroll && scroll.Content is Grid content)
            {
                content.Background = (Brush)Application.Current.Resources["PanelBg"]!;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                ApplyDialogBody(VisualTreeHelper.GetChild(root, i));
            }
        }

        public static Brush? GetSmokeBrush(DependencyObject control) => (Brush?)control.GetValue(SmokeBrushProperty);

        public static void SetSmokeBrush(DependencyObject control, Brush? value) => control.SetValue(SmokeBrushProperty, value);

        public static bool GetThemeDropdown(DependencyObject control) => (bool)control.GetValue(ThemeDropdownProperty);

        public static void SetThemeDropdown(DependencyObject control, bool value) => control.SetValue(ThemeDropdownProperty, value);

        /// <summary>Hides the dialog without reporting a user close; Accepted is left unchanged.</summary>
        public void CloseFromHost()
        {
            // The flag is set before Hide so the Closing handler sees it when the close runs.
            _closingFromHost = true;
            Hide();
        }

        protected void AcceptAndClose()
        {
            // Accepted is set before Hide so it is already true when the Closing handler and the
            // caller's await see the result.
            Accepted = true;
            Hide();
        }

        /// <summary>Called when the dialog closes other than through <see cref="CloseFromHost"/>.</summary>
        protected virtual void OnUserClosing(ContentDialogClosingEventArgs args)
        {
        }
    }
}
