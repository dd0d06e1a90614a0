// Stand-in for Revit's API (Autodesk.Revit.DB): the vertical justification of a framing member.
namespace Autodesk.Revit.DB;

public enum ZJustification
{
    Top = 0,
    Center = 1,
    Origin = 2,
    Bottom = 3,
}
