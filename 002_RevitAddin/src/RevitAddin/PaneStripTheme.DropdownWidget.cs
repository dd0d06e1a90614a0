/*
 * Skins ComboBox as a rounded field that opens a rounded popup list. DropdownStyle builds the
 * template from DropdownTree, which layers a press-to-open toggle, a value readout and a chevron
 * that ignore clicks, and the popup from DropdownPopup. The toggle's IsChecked and the popup's
 * IsOpen share one two-way binding to the ComboBox's IsDropDownOpen, so a change from any of the
 * three moves the other two. Rows in the list use DropdownRowStyle, and finished styles are kept
 * in the Dropdowns cache, keyed by palette.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RevitAddin.Loader;
using static RevitAddin.PaneStripTheme;

namespace RevitAddin;

internal static partial class PaneStripTheme
{
    // ComboBox skin: a templated toggle as the field, a read-only value presenter, a chevron and a
    // popup bound to IsDropDownOpen. Styles are cached per palette.
    public static Style DropdownStyle(Palette palette)
    {
        // A cache hit returns the style that is already sealed. On a miss the style is built,
        // sealed and stored at the end, so later calls with the same palette key skip the build.
        if (Dropdowns.TryGetValue(palette, out Style? cached)) return cached;
        ControlTemplate template = new(typeof(ComboBox)) { VisualTree = DropdownTree(palette) };
        // A disabled ComboBox fades the whole template to 45% opacity rather than swapping
        // brushes.
        Trigger dimmed = new() { Property = UIElement.IsEnabledProperty, Value = false };
        dimmed.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        template.Triggers.Add(dimmed);
        template.Seal();

        Style skin = new(typeof(ComboBox));
        skin.Setters.Add(new Setter(Control.TemplateProperty, template));
        skin.Setters.Add(new Setter(Control.BackgroundProperty, palette.Surface));
        skin.Setters.Add(new Setter(Control.ForegroundProperty, palette.Ink));
        skin.Setters.Add(new Setter(Control.BorderBrushProperty, palette.ControlBorder));
        skin.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, NativeControlMetrics.IconButtonSize));
        skin.Setters.Add(new Setter(Control.FontSizeProperty, NativeControlMetrics.ControlFontSize));
        // Each item container gets the row style, so the popup rows use this palette's ink and
        // fills.
        skin.Setters.Add(new Setter(ItemsControl.ItemContainerStyleProperty, DropdownRowStyle(palette)));
        skin.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, FocusRing(palette.Ink)));
        skin.Seal();
        Dropdowns[palette] = skin;
        return skin;
    }

    // Grid of a toggle that opens the popup on press, a value readout and a chevron that let
    // clicks pass through to the toggle, and the popup itself.
    private static FrameworkElementFactory DropdownTree(Palette palette)
    {
        // One binding object drives both the toggle and the popup. TwoWay lets a click on the
        // toggle write IsDropDownOpen back to the ComboBox, and the popup then opens through the
        // same binding.
        Binding open = new("IsDropDownOpen")
        {
            RelativeSource = RelativeSource.TemplatedParent,
            Mode = BindingMode.TwoWay
        };

        FrameworkElementFactory field = new(typeof(Border));
        field.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        field.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        field.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        field.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        ControlTemplate fieldTemplate = new(typeof(System.Windows.Controls.Primitives.ToggleButton))
        {
            VisualTree = field
        };
        fieldTemplate.Seal();

        // The field is a toggle whose template is just the rounded border, so the whole field is
        // clickable.
        FrameworkElementFactory toggle = new(typeof(System.Windows.Controls.Primitives.ToggleButton));
        toggle.SetValue(Control.TemplateProperty, fieldTemplate);
        toggle.SetValue(UIElement.FocusableProperty, false);
        // Press mode opens the list on mouse down rather than on release. Focus is kept off the
        // toggle (set just above), so it stays with the ComboBox.
        toggle.SetValue(System.Windows.Controls.Primitives.ButtonBase.ClickModeProperty, ClickMode.Press);
        toggle.SetValue(Control.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        toggle.SetValue(Control.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        toggle.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, open);
        toggle.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);

        // SelectionBoxItem is the ComboBox's display copy of the selected item. The right margin
        // of IconButtonSize plus IconButtonGap keeps the text out of the right-hand strip where
        // the chevron sits.
        FrameworkElementFactory display = new(typeof(ContentPresenter));
        display.SetValue(
            ContentPresenter.ContentProperty,
            new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
        display.SetValue(FrameworkElement.MarginProperty, new Thickness(
            left: 8,
            top: 4,
            right: NativeControlMetrics.IconButtonSize + NativeControlMetrics.IconButtonGap,
            bottom: 4));
        display.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Not hit-testable, like the chevron, so clicks fall through to the toggle beneath it in
        // the same grid cell.
        display.SetValue(UIElement.IsHitTestVisibleProperty, false);

        FrameworkElementFactory chevron = new(typeof(Image));
        chevron.SetValue(Image.SourceProperty, RibbonIcon.Chevron(palette.Ink, false));
        chevron.SetValue(FrameworkElement.WidthProperty, NativeControlMetrics.IconSize);
        chevron.SetValue(FrameworkElement.HeightProperty, NativeControlMetrics.IconSize);
        chevron.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Right);
        chevron.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        chevron.SetValue(
            FrameworkElement.MarginProperty,
            new Thickness(0, 0, NativeControlMetrics.IconButtonGap, 0));
        chevron.SetValue(UIElement.IsHitTestVisibleProperty, false);

        // All four children share the grid's single cell. The toggle is added first, so it lies
        // under the readout and the chevron. The popup's list renders outside the field's own
        // layout.
        FrameworkElementFactory grid = new(typeof(Grid));
        grid.AppendChild(toggle);
        grid.AppendChild(display);
        grid.AppendChild(chevron);
        grid.AppendChild(DropdownPopup(palette, open));
        return grid;
    }

    private static FrameworkElementFactory DropdownPopup(Palette palette, Binding open)
    {
        // Vertical scrolling appears only when the items outgrow the panel's MaxHeight. The
        // ItemsPresenter is where the ComboBox puts its item containers.
        FrameworkElementFactory scroller = new(typeof(ScrollViewer));
        scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        scroller.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));

        FrameworkElementFactory panel = new(typeof(Border));
        panel.SetValue(Border.BackgroundProperty, palette.Surface);
        panel.SetValue(Border.BorderBrushProperty, palette.ControlBorder);
        panel.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        panel.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        panel.SetValue(Border.PaddingProperty, new Thickness(2));
        // MaxHeight follows the ComboBox's MaxDropDownHeight. MinWidth follows its ActualWidth, so
        // the list is never narrower than the field.
        panel.SetValue(FrameworkElement.MaxHeightProperty, new TemplateBindingExtension(ComboBox.MaxDropDownHeightProperty));
        panel.SetBinding(
            FrameworkElement.MinWidthProperty,
            new Binding("ActualWidth") { RelativeSource = RelativeSource.TemplatedParent });
        panel.AppendChild(scroller);

        // PART_Popup is the template part name the ComboBox looks up for its dropdown. The popup
        // opens below the field through the shared binding.
        FrameworkElementFactory popup = new(typeof(System.Windows.Controls.Primitives.Popup), "PART_Popup");
        popup.SetBinding(System.Windows.Controls.Primitives.Popup.IsOpenProperty, open);
        popup.SetValue(System.Windows.Controls.Primitives.Popup.PlacementProperty, System.Windows.Controls.Primitives.PlacementMode.Bottom);
        // Transparency lets the area outside the rounded corners show through instead of being
        // filled.
        popup.SetValue(System.Windows.Controls.Primitives.Popup.AllowsTransparencyProperty, true);
        popup.SetValue(UIElement.FocusableProperty, false);
        popup.AppendChild(panel);
        return popup;
    }

    // Popup rows: card-border tint when selected, primary fill with white ink when highlighted.
    private static Style DropdownRowStyle(Palette palette)
    {
        // Same rounded-pill template idea as the list rows: the background is template-bound so
        // the triggers below recolor the border.
        FrameworkElementFactory row = new(typeof(Border));
        row.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        row.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        row.SetValue(Border.PaddingProperty, new Thickness(6, 4, 6, 4));
        row.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        ControlTemplate template = new(typeof(ComboBoxItem)) { VisualTree = row };
        template.Seal();

        Style item = new(typeof(ComboBoxItem));
        item.Setters.Add(new Setter(Control.TemplateProperty, template));
        item.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        item.Setters.Add(new Setter(Control.ForegroundProperty, palette.Ink));
        item.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        // ListBoxItem.IsSelectedProperty applies here because ComboBoxItem derives from
        // ListBoxItem.
        Trigger selected = new() { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, palette.CardBorder));
        Trigger highlighted = new() { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
        highlighted.Setters.Add(new Setter(Control.BackgroundProperty, PrimaryFill));
        highlighted.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        // Highlighted is added last, so a highlighted row shows the primary fill even when it is
        // also the selected row. Selection alone shows the card-border tint.
        item.Triggers.Add(selected);
        item.Triggers.Add(highlighted);
        item.Seal();
        return item;
    }
}
