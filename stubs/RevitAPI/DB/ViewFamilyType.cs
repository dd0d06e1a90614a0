// Stand-in for Revit's API (Autodesk.Revit.DB): a view family type.
namespace Autodesk.Revit.DB;

public partial class ViewFamilyType : ElementType
{
    protected ViewFamilyType() { }
}
