// Stand-in for Revit's API (Autodesk.Revit.DB): printing of a document.
namespace Autodesk.Revit.DB;

public partial class PrintManager
{
    public PrintSetup PrintSetup { get; } = new();
}
