// Stand-in for Revit's API (Autodesk.Revit.DB.Plumbing): a pipe insulation type.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Plumbing;

public partial class PipeInsulationType : ElementType
{
    protected PipeInsulationType() { }
}
