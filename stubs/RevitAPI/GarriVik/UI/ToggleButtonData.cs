// Stand-in for Revit's API (Autodesk.Revit.UI): a toggle button of a radio button group.
namespace Autodesk.Revit.UI;

public partial class ToggleButtonData : PushButtonData
{
    public ToggleButtonData(string name, string text, string assemblyName, string className)
        : base(name, text, assemblyName, className) { }
}
