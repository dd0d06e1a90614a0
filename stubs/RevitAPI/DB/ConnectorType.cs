// Stand-in for Revit's API (Autodesk.Revit.DB): the kind of a connector.
namespace Autodesk.Revit.DB;

public enum ConnectorType
{
    Invalid = 0,
    End = 1,
    Curve = 2,
    Physical = 3,
    Family = 4,
    Logical = 5,
    Reference = 6,
}
