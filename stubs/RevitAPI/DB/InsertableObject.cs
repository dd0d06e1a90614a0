// Stand-in for Revit's API (Autodesk.Revit.DB): a type that can be placed.
namespace Autodesk.Revit.DB;

public partial class InsertableObject : ElementType
{
    protected InsertableObject() { }
}
