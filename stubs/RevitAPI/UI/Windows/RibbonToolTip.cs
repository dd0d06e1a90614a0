// Stand-in for Revit's AdWindows (Autodesk.Windows): a titled ribbon tooltip.
namespace Autodesk.Windows;

public partial class RibbonToolTip
{
    public string? Title { get; set; }

    public object? Content { get; set; }

    public override string ToString() => $"{Title}: {Content}";
}
