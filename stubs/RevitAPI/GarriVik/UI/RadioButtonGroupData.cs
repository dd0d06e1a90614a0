// Stand-in for Revit's API (Autodesk.Revit.UI): what a radio button group is created from.
namespace Autodesk.Revit.UI;

public partial class RadioButtonGroupData : RibbonItemData
{
    public RadioButtonGroupData(string name) : base(name) { }
}
