// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a railing type.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class RailingType : ElementType
{
    protected RailingType() { }
}
