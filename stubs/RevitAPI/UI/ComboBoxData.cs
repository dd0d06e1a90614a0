// Stand-in for Revit's API (Autodesk.Revit.UI): what a ribbon combo box is created from.
namespace Autodesk.Revit.UI;

public partial class ComboBoxData : RibbonItemData
{
    public ComboBoxData(string name) : base(name)
    {
    }
}
