// Stand-in for Revit's API (Autodesk.Revit.DB): a text note.
namespace Autodesk.Revit.DB;

public partial class TextNote : Element
{
    protected TextNote() { }
}
