// Stand-in for Revit's API (Autodesk.Revit.UI): a ribbon item; its text, tooltip and states show through on the AdWindows item.
namespace Autodesk.Revit.UI;

public abstract partial class RibbonItem
{
    private protected RibbonItem(RibbonItemData data, global::Autodesk.Windows.RibbonItem native, RibbonItemType itemType)
    {
        Name = data.Name;
        Native = native;
        ItemType = itemType;
        native.Name = data.Name;
        native.Text = data.Text;
        native.ToolTip = data.ToolTip;
    }

    /// <summary>The AdWindows item this item shows as.</summary>
    internal global::Autodesk.Windows.RibbonItem Native { get; }

    public string Name { get; }

    public RibbonItemType ItemType { get; }

    public string? ItemText
    {
        get => Native.Text;
        set => Native.Text = value;
    }

    public string? ToolTip
    {
        get => Native.ToolTip as string;
        set => Native.ToolTip = value;
    }

    public bool Enabled
    {
        get => Native.IsEnabled;
        set => Native.IsEnabled = value;
    }

    public bool Visible
    {
        get => Native.IsVisible;
        set => Native.IsVisible = value;
    }
}
