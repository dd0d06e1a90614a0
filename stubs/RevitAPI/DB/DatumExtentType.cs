// Stand-in for Revit's API (Autodesk.Revit.DB): whether a datum's extent is the model's or the view's.
namespace Autodesk.Revit.DB;

public enum DatumExtentType
{
    Model = 0,
    ViewSpecific = 1,
}
