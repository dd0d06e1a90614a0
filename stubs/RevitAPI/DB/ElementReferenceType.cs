// Stand-in for Revit's API (Autodesk.Revit.DB): what a reference points at.
namespace Autodesk.Revit.DB;

public enum ElementReferenceType
{
    REFERENCE_TYPE_NONE = 0,
    REFERENCE_TYPE_LINEAR = 1,
    REFERENCE_TYPE_SURFACE = 2,
    REFERENCE_TYPE_FOREIGN = 3,
    REFERENCE_TYPE_INSTANCE = 4,
    REFERENCE_TYPE_CUT_EDGE = 5,
    REFERENCE_TYPE_MESH = 6,
}
