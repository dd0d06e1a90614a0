// Stand-in for Revit's API (Autodesk.Revit.DB): the sketch (profile) of a sketch-based element.
namespace Autodesk.Revit.DB;

public partial class Sketch : Element
{
    protected Sketch() { }
}
