// Stand-in for Revit's API (Autodesk.Revit.DB): the status of an element in a phase.
namespace Autodesk.Revit.DB;

public enum ElementOnPhaseStatus
{
    None = 0,
    Past = 1,
    Existing = 2,
    Demolished = 3,
    New = 4,
    Future = 5,
    Temporary = 6,
    NotApplicable = 7,
}
