// Stand-in for Revit's API (Autodesk.Revit.DB.Structure): an analytical element (member, panel) of the
// structural analytical model.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Structure;

public partial class AnalyticalElement : Element
{
    protected AnalyticalElement() { }
}
