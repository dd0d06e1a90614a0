// Stand-in for Revit's API (Autodesk.Revit.DB): how a phase filter shows a status.
namespace Autodesk.Revit.DB;

public enum PhaseStatusPresentation
{
    DontShow = 0,
    ShowByCategory = 1,
    ShowOverriden = 2,
}
