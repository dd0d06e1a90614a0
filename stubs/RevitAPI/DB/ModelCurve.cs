// Stand-in for Revit's API (Autodesk.Revit.DB): a model line.
namespace Autodesk.Revit.DB;

public partial class ModelCurve : CurveElement
{
    protected ModelCurve() { }
}
