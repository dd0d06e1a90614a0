// Stand-in for Revit's API (Autodesk.Revit.DB): a material.
namespace Autodesk.Revit.DB;

public partial class Material : Element
{
    protected Material() { }
}
