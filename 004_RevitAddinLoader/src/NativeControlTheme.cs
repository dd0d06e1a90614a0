using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RevitAddin.Loader;

/// <summary>
/// Palette + chrome for the loader's native WPF controls (the notice bar and the crash dialog),
/// colour-locked to the <c>shell.js</c> <c>CONTRAST</c> table so a native surface and a design surface
/// never disagree about what the brand looks like.
/// </summary>
internal static class NativeControlTheme
{
    // The same roles the shell.js STEEP_STYLE + LIGHT_OVERRIDES CONTRAST tables assign.
    private static readonly Palette Dark = new(
        Surface: Frozen(0x3A, 0x3A, 0x3C),
        CardBorder: Frozen(0x4E, 0x4E, 0x52),
        Ink: Frozen(0xE8, 0xE8, 0xEA),
        ControlBorder: Frozen(0x8E, 0x8E, 0x94));

    /// <summary>
    /// Brushes.White is a frozen system brush, so it can share this static palette with the Frozen
    /// brushes.
    /// </summary>
    private static readonly Palette Light = new(
        Surface: Brushes.White,
        CardBorder: Frozen(0xD8, 0xD8, 0xDC),
        Ink: Frozen(0x1F, 0x1F, 0x22),
        ControlBorder: Frozen(0x86, 0x86, 0x8E));

    /// <summary>
    /// One fill for both palettes. The primary button keeps the same hue in light and dark themes.
    /// </summary>
    internal static SolidColorBrush PrimaryFill { get; } = Frozen(0x9B, 0x45, 0xF1);

    /// <summary>
    /// Static initializers run in textual order and FocusRings is declared further down.
    /// BuildButtonTemplate must not call FocusRing, or it would see a null dictionary.
    /// </summary>
    internal static ControlTemplate ButtonTemplate { get; } = BuildButtonTemplate();

    internal static Palette For(bool light) => light ? Light : Dark;

    internal sealed record Palette(Brush Surface, Brush CardBorder, Brush Ink, Brush ControlBorder);

    /// <summary>
    /// The one notice/crash-dialog surface shape shared by the WPF notice bar and the native crash
    /// dialog, so the two native surfaces cannot drift apart in card geometry.
    /// </summary>
    internal static void ShapeCard(Border card)
    {
        card.CornerRadius = new CornerRadius(8);
        card.BorderThickness = new Thickness(1);
        card.Padding = new Thickness(10);
        card.Margin = new Thickness(6, 4, 6, 4);
        card.SnapsToDevicePixels = true;
    }

    /// <summary>A text <em>action</em> with the bounded archetype's footprint (<see cref="NativeControlMetrics.IconButtonSize"/> height).</summary>
    internal static Button NewTextButton() => new()
    {
        Template = ButtonTemplate,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(12, 4, 12, 4),
        MinHeight = NativeControlMetrics.IconButtonSize,
        MinWidth = 88,
        FontSize = NativeControlMetrics.ControlFontSize,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(NativeControlMetrics.IconButtonGap, 0, 0, 0),
        Cursor = System.Windows.Input.Cursors.Hand,
    };

    // Hover/press/disabled chrome is a *template* trigger, not handlers, and in high contrast
    // colour is advisory - the state itself must stay legible.
    internal static void PaintTextButton(Button button, Brush ink, Brush controlBorder, bool primary)
    {
        button.Background = primary ? PrimaryFill : Brushes.Transparent;
        button.BorderBrush = primary ? PrimaryFill : controlBorder;
        button.Foreground = primary ? Brushes.White : ink;
        // IsEnabled is read only when this runs, so the opacity reflects the state at paint time.
        button.Opacity = button.IsEnabled ? 1 : 0.45;
        button.FocusVisualStyle = FocusRing(ink);
    }

    // Focus rings are built per ink colour and cached.
    private static readonly Dictionary<Brush, Style> FocusRings = [];

    internal static Style FocusRing(Brush ink)
    {
        // Keyed by the brush passed in. Repeated paints with the same static palette brush reuse
        // one style.
        if (FocusRings.TryGetValue(ink, out var existing))
        {
            return existing;
        }

        // Frozen so the one dash array can be shared by every rectangle the sealed template
        // creates.
        var dash = new DoubleCollection { 2, 2 };
        dash.Freeze();
        var rectangle = new FrameworkElementFactory(typeof(Rectangle));
        rectangle.SetValue(Shape.StrokeProperty, ink);
        rectangle.SetValue(Shape.StrokeThicknessProperty, 1.0);
        rectangle.SetValue(Shape.StrokeDashArrayProperty, dash);
        // A negative margin draws the dashed ring 2 px outside the control, clear of its own
        // border.
        rectangle.SetValue(FrameworkElement.MarginProperty, new Thickness(-2));
        rectangle.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var template = new ControlTemplate(typeof(Control)) { VisualTree = rectangle };
        template.Seal();

        var style = new Style(typeof(Control));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        style.Seal();
        return FocusRings[ink] = style;
    }

    private static ControlTemplate BuildButtonTemplate()
    {
        // The "Chrome" name is what the hover, press and disabled trigger setters target.
        var background = new FrameworkElementFactory(typeof(Border), "Chrome");
        background.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        background.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        // Template bindings carry the Button's Background, BorderBrush, BorderThickness and
        // Padding into the Border. That is how NewTextButton and PaintTextButton values reach the
        // drawn chrome.
        background.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        background.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        background.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        background.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        background.AppendChild(content);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = background };
        template.Triggers.Add(OutlineChrome(UIElement.IsMouseOverProperty, 1.5, "Chrome"));
        // Pressed is added after hover. While both are true, the later trigger wins and the border
        // is 2, not 1.5.
        template.Triggers.Add(OutlineChrome(System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, 2, "Chrome"));
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "Chrome"));
        template.Triggers.Add(disabled);
        template.Seal();
        return template;
    }

    private static Trigger OutlineChrome(DependencyProperty when, double thickness, string chromeName)
    {
        var trigger = new Trigger { Property = when, Value = true };
        // A template trigger setter outranks the template-bound value, so the thickness overrides
        // the button's own BorderThickness only while the trigger holds.
        trigger.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(thickness), chromeName));
        return trigger;
    }

    /// <summary>
    /// Freezing makes the brush immutable, so it can be held in static fields and shared by every
    /// control.
    /// </summary>
    private static SolidColorBrush Frozen(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }
}
