// Stand-in for Revit's API (Autodesk.Revit.UI): a toggle button of a radio button group; pressing it runs its command.
namespace Autodesk.Revit.UI;

public partial class ToggleButton : PushButton
{
    internal ToggleButton(ToggleButtonData data) : base(data, new global::Autodesk.Windows.RibbonButton()) { }
}
