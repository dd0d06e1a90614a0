/*
 * Supplies the smaller parts that the scroll bar and pane buttons reuse: the rounded thumb
 * template, transparent page buttons for the track, a repaint for a disclosure chevron, and
 * fixed-size glyph images. The disclosure painter relies on the button's content being a
 * StackPanel with an Image as its first child, which is the layout NewActionButton builds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitAddin.Core;
using RevitAddin.Loader;
using static RevitAddin.PaneStripTheme;

namespace RevitAddin;

internal static partial class PaneStripTheme
{
    /// <summary>
    /// Built once into RoundedThumb. The background is template-bound, so the ControlBorder brush
    /// the scroll bar assigns to each thumb shows through the pill.
    /// </summary>
    private static ControlTemplate BuildRoundedThumb()
    {
        FrameworkElementFactory pill = new(typeof(Border));
        pill.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        pill.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        ControlTemplate template = new(typeof(System.Windows.Controls.Primitives.Thumb)) { VisualTree = pill };
        template.Seal();
        return template;
    }

    private static System.Windows.Controls.Primitives.RepeatButton PageButton(
            System.Windows.Input.RoutedCommand command)
    {
        // A transparent background, unlike no background, is hit-testable, so clicks on the empty
        // track still reach the button and page the view.
        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        // Not focusable, so paging with the mouse leaves keyboard focus where it was.
        System.Windows.Controls.Primitives.RepeatButton repeat = new()
        {
            Command = command,
            Focusable = false
        };
        ControlTemplate template = new(typeof(System.Windows.Controls.Primitives.RepeatButton))
        { VisualTree = border };
        repeat.Template = template;
        return repeat;
    }

    /// <summary>
    /// The casts throw InvalidCastException if the content is not a StackPanel with an Image first.
    /// Whatever border or size the button had before, it ends up borderless in a square
    /// IconButtonSize box.
    /// </summary>
    public static void PaintDisclosureButton(
        Button button,
        Brush ink,
        bool expanded)
    {
        ((Image)((StackPanel)button.Content).Children[0]).Source = RibbonIcon.Chevron(ink, expanded);
        button.BorderThickness = new Thickness(0);
        button.Width = NativeControlMetrics.IconButtonSize;
        button.Height = NativeControlMetrics.IconButtonSize;
    }

    // Leading glyph slot with a gap to the text that follows it.
    public static Image NewGlyph()
    {
        // The right margin leaves IconButtonGap before the text that follows. NewActionButton uses
        // the zero-margin overload because its label carries that gap as its own left margin.
        return NewGlyph(new Thickness(0, 0, NativeControlMetrics.IconButtonGap, 0));
    }

    private static Image NewGlyph(Thickness margin)
    {
        return new Image
        {
            Width = NativeControlMetrics.IconSize,
            Height = NativeControlMetrics.IconSize,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = margin
        };
    }

}
