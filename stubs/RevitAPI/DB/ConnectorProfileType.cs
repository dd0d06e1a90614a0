// Stand-in for Revit's API (Autodesk.Revit.DB): the shape of a connector.
namespace Autodesk.Revit.DB;

public enum ConnectorProfileType
{
    Invalid = -1,
    Round = 0,
    Rectangular = 1,
    Oval = 2,
}
