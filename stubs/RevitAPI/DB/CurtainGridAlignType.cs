// Stand-in for Revit's API (Autodesk.Revit.DB): where a curtain grid's layout starts.
namespace Autodesk.Revit.DB;

public enum CurtainGridAlignType
{
    Beginning = 0,
    Center = 1,
    End = 2,
}
