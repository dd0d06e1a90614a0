// Stand-in for Revit's API (Autodesk.Revit.DB): model text.
namespace Autodesk.Revit.DB;

public partial class ModelText : Element
{
    protected ModelText() { }
}
