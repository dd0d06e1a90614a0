// Stand-in for Revit's API (Autodesk.Revit.DB): the print setup of a document.
namespace Autodesk.Revit.DB;

public partial class PrintSetup
{
    public PrintSetting CurrentPrintSetting { get; set; } = new();
}
