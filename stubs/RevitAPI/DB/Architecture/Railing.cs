// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a railing.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class Railing : Element
{
    protected Railing() { }
}
