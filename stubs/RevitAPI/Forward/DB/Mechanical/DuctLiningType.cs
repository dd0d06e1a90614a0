// Stand-in for Revit's API (Autodesk.Revit.DB.Mechanical): a duct lining type.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Mechanical;

public partial class DuctLiningType : ElementType
{
    protected DuctLiningType() { }
}
