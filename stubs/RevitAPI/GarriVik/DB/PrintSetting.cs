// Stand-in for Revit's API (Autodesk.Revit.DB): a print setting.
namespace Autodesk.Revit.DB;

public partial class PrintSetting
{
    public PrintParameters PrintParameters { get; } = new();
}
