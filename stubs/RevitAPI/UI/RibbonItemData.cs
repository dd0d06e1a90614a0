// Stand-in for Revit's API (Autodesk.Revit.UI): what a ribbon item is created from.
namespace Autodesk.Revit.UI;

public abstract partial class RibbonItemData
{
    protected RibbonItemData(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        Name = name;
    }

    public string Name { get; }

    public string? Text { get; set; }

    public string? ToolTip { get; set; }

    public string? LongDescription { get; set; }
}
