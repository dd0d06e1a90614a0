// Stand-in for Revit's API (Autodesk.Revit.DB.PlanViewRange): disposable like every API object.
namespace Autodesk.Revit.DB;

public partial class PlanViewRange : IDisposable
{
    public void Dispose() { }
}
