// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a continuous rail (top rail or handrail) of a
// railing: the railing it belongs to, its path with the start and end extensions, and its supports.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class ContinuousRail : Element
{
    protected ContinuousRail() { }

    public ElementId HostRailingId => Get<ElementId>("HostRailingId") ?? ElementId.InvalidElementId;

    public IList<Curve> GetPath() => CurvesOf("Path");
    public IList<Curve> GetStartExtensionPath() => CurvesOf("StartExtensionPath");
    public IList<Curve> GetEndExtensionPath() => CurvesOf("EndExtensionPath");

    public IList<ElementId> GetSupports() => (Get<ElementId[]>("Supports") ?? Array.Empty<ElementId>()).ToList();

    private IList<Curve> CurvesOf(string key) => (Get<LoopValue>(key)?.Curves ?? Array.Empty<Curve>()).Select(c => c.Clone()).ToList();

    internal override bool DependsOn(ElementId id) => id == HostRailingId;
}
