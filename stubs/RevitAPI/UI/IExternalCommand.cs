// Stand-in for Revit's API (Autodesk.Revit.UI): a command a ribbon push button runs.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}
