// Stand-in for Revit's API (Autodesk.Revit.DB): the kind of a category.
namespace Autodesk.Revit.DB;

public enum CategoryType
{
    Invalid = -1,
    Model = 1,
    Annotation = 2,
    Internal = 3,
    AnalyticalModel = 4,
}
