// Stand-in for Revit's AdWindows (Autodesk.Windows): the base of every ribbon item, with its layout values.
using System.Windows.Media;

namespace Autodesk.Windows;

public partial class RibbonItem
{
    public string Id { get; set; } = string.Empty;

    public string? Name { get; set; }

    public string? Text { get; set; }

    public object? ToolTip { get; set; }

    public bool IsVisible { get; set; } = true;

    public bool IsEnabled { get; set; } = true;

    public bool ShowText { get; set; } = true;

    public bool ShowImage { get; set; } = true;

    public ImageSource? Image { get; set; }

    public ImageSource? LargeImage { get; set; }

    public double Width { get; set; } = double.NaN;

    public double MinWidth { get; set; }

    public double Height { get; set; } = double.NaN;

    public double MinHeight { get; set; }

    public double MaxHeight { get; set; } = double.PositiveInfinity;
}
