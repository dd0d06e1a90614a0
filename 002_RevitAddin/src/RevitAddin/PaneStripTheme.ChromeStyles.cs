/*
 * Builds shared pieces of the pane's chrome: a close button that shows only its glyph, a ListBox
 * row style with hover and selection fills, and a thin scroll bar style. Each builder takes a
 * palette, so ink and borders follow the active theme. The row and scroll bar templates and styles
 * are sealed before they are returned, so one instance can back many controls. The scroll bar uses
 * the RoundedThumb template and the PageButton builder that this class defines next to the
 * dropdown styles.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RevitAddin.Core;
using RevitAddin.Loader;
using static RevitAddin.PaneStripTheme;

namespace RevitAddin;

internal static partial class PaneStripTheme
{
    // The close X shows only its glyph: fill and border stay transparent at rest.
    public static Button NewCloseButton(Palette palette)
    {
        // The 1px transparent border gives this button the same box as the action buttons, which
        // do get a painted border. The top margin pairs with the right padding that
        // ShapeDialogHeader gives the header, so the X sits CloseButtonInset from both the top
        // edge and the right edge.
        Button close = new()
        {
            Template = FlatButton,
            Content = new Image
            {
                Source = RibbonIcon.Close(palette.Ink),
                Width = NativeControlMetrics.IconSize,
                Height = NativeControlMetrics.IconSize
            },
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Width = NativeControlMetrics.IconButtonSize,
            Height = NativeControlMetrics.IconButtonSize,
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = Cursors.Hand,
            ToolTip = "Close (Esc).",
            Margin = new Thickness(0, NativeControlMetrics.CloseButtonInset, 0, 0),
            FocusVisualStyle = FocusRing(palette.Ink)
        };
        // The content is only an image, so without this name assistive tools have no text to
        // announce for the button.
        AutomationProperties.SetName(close, "Close");
        return close;
    }

    // ListBoxItem template with rounded corners: transparent at rest, card-border tint on hover,
    // primary fill with white ink when selected. Built as a template so the default row's hover
    // tint does not show.
    public static Style SelectableRowStyle(Palette palette)
    {
        // Background and padding are template-bound, so the style's setters and triggers below
        // reach the rounded border. The ContentPresenter takes the item's content through the
        // template's target type.
        FrameworkElementFactory pill = new(typeof(Border));
        pill.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        pill.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        pill.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        FrameworkElementFactory content = new(typeof(ContentPresenter));
        pill.AppendChild(content);

        ControlTemplate row = new(typeof(ListBoxItem)) { VisualTree = pill };
        // Sealing makes the template read-only, so every row can share it. Any later change to it
        // throws.
        row.Seal();

        Style rowStyle = new(typeof(ListBoxItem));
        rowStyle.Setters.Add(new Setter(Control.TemplateProperty, row));
        rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, palette.Ink));
        rowStyle.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));

        Trigger hover = new() { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Control.BackgroundProperty, palette.CardBorder));
        Trigger selected = new() { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, PrimaryFill));
        selected.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        // Trigger order settles overlap: selected is added after hover, so a selected row under
        // the mouse keeps the primary fill and white ink instead of the hover tint.
        rowStyle.Triggers.Add(hover);
        rowStyle.Triggers.Add(selected);

        rowStyle.Seal();
        return rowStyle;
    }

    // Thin scroll bar: an 8px-wide track with a rounded thumb over invisible page buttons.
    public static Style ThinScrollBarStyle(Palette palette)
    {
        // The PART_Track name lets the ScrollBar find the track and wire thumb dragging to it.
        // Reversing the direction puts the minimum at the top, as a vertical bar needs.
        FrameworkElementFactory track = new(typeof(System.Windows.Controls.Primitives.Track), "PART_Track");
        track.SetValue(
            System.Windows.Controls.Primitives.Track.IsDirectionReversedProperty,
            true);
        // Thumb and the two page buttons are plain properties on Track, not dependency properties,
        // so the factory cannot set them. They are assigned on each live track when it loads,
        // using the palette captured by this closure.
        track.AddHandler(
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                System.Windows.Controls.Primitives.Track live =
                    (System.Windows.Controls.Primitives.Track)sender;
                if (live.Thumb != null) return; // Loaded re-fires on re-parent; first time wins
                live.Thumb = new System.Windows.Controls.Primitives.Thumb
                {
                    Template = RoundedThumb,
                    Background = palette.ControlBorder
                };
                // The page buttons raise the ScrollBar page commands, which the owning scroll bar
                // handles. Because the direction is reversed, the decrease button sits above the
                // thumb.
                live.DecreaseRepeatButton = PageButton(
                    System.Windows.Controls.Primitives.ScrollBar.PageUpCommand);
                live.IncreaseRepeatButton = PageButton(
                    System.Windows.Controls.Primitives.ScrollBar.PageDownCommand);
            }));
        ControlTemplate template = new(typeof(System.Windows.Controls.Primitives.ScrollBar))
        {
            VisualTree = track
        };
        template.Seal();

        Style style = new(typeof(System.Windows.Controls.Primitives.ScrollBar));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        // Width and MinWidth are both 8, so a larger minimum from the theme's own scroll bar style
        // cannot widen the bar.
        style.Setters.Add(new Setter(FrameworkElement.WidthProperty, 8d));
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 8d));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(2)));
        style.Seal();
        return style;
    }
}
