// Stand-in for Revit's API (Autodesk.Revit.UI): what a split button is created from.
namespace Autodesk.Revit.UI;

public partial class SplitButtonData : RibbonItemData
{
    public SplitButtonData(string name, string text) : base(name) { Text = text; }
}
