// Stand-in for Revit's API (Autodesk.Revit.DB): a line pattern definition, an element of the document.
namespace Autodesk.Revit.DB;

public partial class LinePatternElement : Element
{
    protected LinePatternElement() { }
}
