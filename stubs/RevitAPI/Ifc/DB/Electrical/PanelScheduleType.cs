// Stand-in for Revit's API (Autodesk.Revit.DB.Electrical): the kinds of panel schedule.
namespace Autodesk.Revit.DB.Electrical;

public enum PanelScheduleType
{
    Unknown = -1,
    Branch = 0,
    Switchboard = 1,
    Data = 2,
}
