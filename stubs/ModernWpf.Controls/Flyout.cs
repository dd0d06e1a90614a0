// Stand-in for the ModernWpf UI library (ModernWpf.Controls): a flyout with content.
namespace ModernWpf.Controls;

[System.Windows.Markup.ContentProperty(nameof(Content))]
public class Flyout : ModernWpf.Controls.Primitives.FlyoutBase
{
    public object? Content { get; set; }
}
