// Stand-in for Revit's API (Autodesk.Revit.Creation): the application's curve-array factory.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation;

public partial class Application
{
    public CurveArray NewCurveArray() => new();
}
