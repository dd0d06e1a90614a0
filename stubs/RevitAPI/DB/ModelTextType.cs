// Stand-in for Revit's API (Autodesk.Revit.DB): a model text type.
namespace Autodesk.Revit.DB;

public partial class ModelTextType : ElementType
{
    protected ModelTextType() { }
}
