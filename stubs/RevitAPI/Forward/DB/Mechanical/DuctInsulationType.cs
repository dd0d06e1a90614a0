// Stand-in for Revit's API (Autodesk.Revit.DB.Mechanical): a duct insulation type.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Mechanical;

public partial class DuctInsulationType : ElementType
{
    protected DuctInsulationType() { }
}
