// Stand-in for Revit's API (Autodesk.Revit.DB): where a wall is attached.
namespace Autodesk.Revit.DB;

public enum AttachmentLocation
{
    Top = 0,
    Base = 1,
}
