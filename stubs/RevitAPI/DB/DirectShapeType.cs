// Stand-in for Revit's API (Autodesk.Revit.DB): a direct shape type.
namespace Autodesk.Revit.DB;

public partial class DirectShapeType : ElementType
{
    protected DirectShapeType() { }
}
