// Stand-in for Revit's API (Autodesk.Revit.DB): a fill pattern definition, an element of the document.
namespace Autodesk.Revit.DB;

public partial class FillPatternElement : Element
{
    protected FillPatternElement() { }
}
