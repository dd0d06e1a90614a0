// Stand-in for Revit's API (Autodesk.Revit.DB.Electrical): how a panel schedule shows phase loads.
namespace Autodesk.Revit.DB.Electrical;

public enum PanelSchedulePhaseLoadType
{
    AllPhases = 0,
    PerPhase = 1,
}
