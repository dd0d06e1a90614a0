// Stand-in for Revit's API (Autodesk.Revit.DB): a physical or thermal property set of materials, an element of the document.
namespace Autodesk.Revit.DB;

public partial class PropertySetElement : Element
{
    protected PropertySetElement() { }
}
