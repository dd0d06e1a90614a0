// Stand-in for Revit's API (Autodesk.Revit.DB): a ceiling from a sketch of curve loops.
namespace Autodesk.Revit.DB;

public partial class Ceiling : HostObject
{
    protected Ceiling() { }
}
