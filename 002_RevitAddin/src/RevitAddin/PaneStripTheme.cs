/*
 * Holds the class's shared state plus the public factory and paint methods the pane calls. Static
 * fields build the two palettes once and keep caches for tinted glyphs and dropdown styles, and
 * Current picks a palette from RevitUiTheme.IsLight. Buttons are created by the New methods and
 * then repainted in place by the Paint methods. Those methods depend on the content layout the
 * factory built: for action buttons, a horizontal StackPanel with the glyph Image at index 0 and
 * the label TextBlock at index 1. Card, text button and focus shaping mostly forward to
 * NativeControlTheme.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RevitAddin.Core;
using RevitAddin.Loader;

namespace RevitAddin;

internal static partial class PaneStripTheme
{
    /// <summary>
    /// Initializers run in textual order within this file, so both palettes are built before
    /// TintedGlyphs and Dropdowns exist. BuildDark and BuildLight must not use those caches.
    /// </summary>
    private static readonly Palette DarkPalette = BuildDark();
    private static readonly Palette LightPalette = BuildLight();

    private static readonly ControlTemplate FlatButton = NativeControlTheme.ButtonTemplate;
    private static readonly SolidColorBrush PrimaryFill = NativeControlTheme.PrimaryFill;
    private static readonly Dictionary<(OperationControlAction, Brush), ImageSource> TintedGlyphs = new();
    private static readonly ControlTemplate RoundedThumb = BuildRoundedThumb();
    /// <summary>
    /// Keyed by palette. Because For hands out the same two instances, repeated DropdownStyle calls
    /// for one theme reuse a single style.
    /// </summary>
    private static readonly Dictionary<Palette, Style> Dropdowns = new();

    public static Palette Current()
    {
        return For(RevitUiTheme.IsLight());
    }

    public static Palette For(bool light)
    {
        // Returns the shared instance rather than a new palette, which keeps the glyph and
        // dropdown caches hitting.
        return light ? LightPalette : DarkPalette;
    }

    public static void ShapeCard(Border card)
    {
        NativeControlTheme.ShapeCard(card);
    }

    // Header bar geometry: only a minimum height, never a fixed height, so it grows when its
    // content wraps at narrow widths. BarHeight is the minimum.
    public static void ShapeHeader(Border header)
    {
        header.MinHeight = NativeControlMetrics.BarHeight;
        header.Padding = new Thickness(0);
        header.SnapsToDevicePixels = true;
    }

    // The dialog header bleeds back to the card edge: the bleed undoes the card's padding; the
    // close button gets its own gutter back so its position holds across dialogs.
    public static void ShapeDialogHeader(Border header, double bodyPadding)
    {
        ShapeHeader(header);
        // For example, with bodyPadding 12 the margin becomes (-12, 0, -12, bottom) to reach the
        // card edges, and the padding becomes (12, 0, CloseButtonInset, 0). Header content then
        // lines up with the body, the close button keeps its CloseButtonInset gutter, and the
        // existing bottom margin is kept.
        header.Margin = new Thickness(-bodyPadding, 0, -bodyPadding, header.Margin.Bottom);
        header.Padding = new Thickness(bodyPadding, 0, NativeControlMetrics.CloseButtonInset, 0);
    }

    public static void PaintCard(Border card, Brush surface, Brush border)
    {
        card.Background = surface;
        card.BorderBrush = border;
    }

    public static Button NewActionButton()
    {
        // Starts as a square icon button. The label TextBlock exists but stays collapsed until
        // SetActionLabelVisibility shows it.
        Button button = new()
        {
            Template = FlatButton,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0),
            Width = NativeControlMetrics.IconButtonSize,
            Height = NativeControlMetrics.IconButtonSize,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(NativeControlMetrics.IconButtonGap, 0, 0, 0),
            Cursor = Cursors.Hand
        };

        // The child order is a contract: glyph at index 0, label at index 1. PaintActionButton,
        // SetActionLabelVisibility, PaintFooterAction and PaintDisclosureButton all cast by these
        // indexes.
        StackPanel stack = new() { Orientation = Orientation.Horizontal };
        stack.Children.Add(NewGlyph(new Thickness(0)));
        stack.Children.Add(new TextBlock
        {
            FontSize = NativeControlMetrics.ControlFontSize,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(NativeControlMetrics.IconButtonGap, 0, 0, 0),
            Visibility = Visibility.Collapsed
        });
        button.Content = stack;
        return button;
    }

    public static void PaintActionButton(
        Button button,
        OperationControlAction action,
        Brush ink,
        Brush border,
        Brush? labelInk = null)
    {
        button.BorderBrush = border;
        button.ToolTip = OperationControlPrompts.Tooltip(action);
        // The label text doubles as the automation name, since the visible label is often
        // collapsed.
        AutomationProperties.SetName(button, OperationControlPrompts.Label(action));
        StackPanel stack = (StackPanel)button.Content;
        ((Image)stack.Children[0]).Source = TintedGlyph(action, ink);
        TextBlock label = (TextBlock)stack.Children[1];
        label.Text = OperationControlPrompts.Label(action);
        // With no labelInk, the label takes the glyph's ink.
        label.Foreground = labelInk ?? ink;
    }

    // Switchable pane action buttons get readable names in reduced-width layouts without widening
    // every icon-only control.
    public static void SetActionLabelVisibility(Button button, bool visible)
    {
        // The transparent background and the glyph's visibility are reapplied on every call,
        // whatever state the button was in before.
        button.Background = Brushes.Transparent;
        ((StackPanel)button.Content).Children[0].Visibility = Visibility.Visible;
        TextBlock label = (TextBlock)((StackPanel)button.Content).Children[1];
        label.Margin = new Thickness(NativeControlMetrics.IconButtonGap, 0, 0, 0);
        ((StackPanel)button.Content).Children[1].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Showing the label sets Width to NaN, so the button sizes to glyph plus text with 8px
        // side padding. Hiding it returns the square IconButtonSize box with no padding.
        button.Width = visible ? double.NaN : NativeControlMetrics.IconButtonSize;
        button.Height = NativeControlMetrics.IconButtonSize;
        button.Padding = visible ? new Thickness(8, 2, 8, 2) : new Thickness(0);
    }

    public static void PaintFooterAction(
        Button button,
        OperationControlAction action,
        Palette palette)
    {
        // Example: Stop gives a transparent fill, a Destructive border, Ink text and a Destructive
        // glyph. Resume gives PrimaryFill for both fill and border, and white for both text and
        // glyph.
        var (background, border, ink) = FooterActionBrushes(action, palette);
        button.Background = background;
        button.BorderBrush = border;

        StackPanel stack = (StackPanel)button.Content;
        Brush glyphInk = action == OperationControlAction.Stop
            ? palette.Destructive
            : ink;
        ((Image)stack.Children[0]).Source = TintedGlyph(action, glyphInk);
        ((TextBlock)stack.Children[1]).Foreground = ink;
    }

    // Resume and reconnect are filled with the primary tone; stop and pause stay transparent with
    // a signal-colored border.
    private static (Brush Background, Brush Border, Brush Ink) FooterActionBrushes(
        OperationControlAction action,
        Palette palette)
    {
        // The default arm covers Pause and every other action not named above, giving them the
        // PauseInk border.
        return action switch
        {
            OperationControlAction.Resume or OperationControlAction.Reconnect => (
                PrimaryFill,
                PrimaryFill,
                Brushes.White),
            OperationControlAction.Stop => (Brushes.Transparent, palette.Destructive, palette.Ink),
            _ => (Brushes.Transparent, palette.PauseInk, palette.Ink)
        };
    }

    public static Button NewDialogButton(string label, bool primary, Palette palette)
    {
        Button button = NewTextButton();
        // The same button can be repainted later with PaintTextButton, for example with another
        // palette.
        PaintTextButton(button, label, palette, primary);
        return button;
    }

    public static Button NewTextButton()
    {
        Button button = NativeControlTheme.NewTextButton();
        button.Content = new TextBlock
        {
            FontSize = NativeControlMetrics.ControlFontSize,
            VerticalAlignment = VerticalAlignment.Center
        };
        return button;
    }

    public static void PaintTextButton(Button button, string label, Palette palette, bool primary)
    {
        // The native painter sets the button's own brushes for the primary or secondary look.
        NativeControlTheme.PaintTextButton(
            button,
            palette.Ink,
            palette.ControlBorder,
            primary);
        AutomationProperties.SetName(button, label);
        TextBlock text = (TextBlock)button.Content;
        text.Text = label;
        // This reads Foreground after the native painter ran, so it must stay after that call. As
        // a local value on the TextBlock, it does not follow later changes to the button's
        // foreground until PaintTextButton runs again.
        text.Foreground = button.Foreground;
    }

    public static Style FocusRing(Brush ink)
    {
        return NativeControlTheme.FocusRing(ink);
    }

    public static Border Rounded(UIElement child, Brush border)
    {
        // Uses the same 6px corner radius and 2px padding as the dropdown popup panel.
        return new Border
        {
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2),
            Child = child
        };
    }

}
