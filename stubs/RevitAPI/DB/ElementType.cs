// Stand-in for Revit's API (Autodesk.Revit.DB): a type of elements (its instances share its parameters).
namespace Autodesk.Revit.DB;

public partial class ElementType : Element
{
    protected ElementType() { }
}
