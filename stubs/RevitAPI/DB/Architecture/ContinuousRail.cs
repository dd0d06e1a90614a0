// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): a continuous rail (top rail, handrail) of a railing.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Architecture;

public partial class ContinuousRail : Element
{
    protected ContinuousRail() { }

    internal static T Make<T>(Document document, Railing host) where T : ContinuousRail
    {
        var rail = (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
        document.AddElement(rail, BuiltInCategory.OST_RailingSupport);
        rail.Data["Name"] = typeof(T).Name;
        rail.Data["HostId"] = host.Id;
        return rail;
    }

    public ElementId HostRailingId => Get<ElementId>("HostId") ?? ElementId.InvalidElementId;

    /// <summary>The rail's path: its railing's path raised to the rail height.</summary>
    public IList<Curve> GetPath()
    {
        if (Document.GetElement(HostRailingId) is not Railing railing) return new List<Curve>();
        double height = (Document.GetElement(railing.GetTypeId()) as RailingType)?.TopRailHeight ?? 3.0;
        return railing.GetPath().Select(c => c.CreateTransformed(Transform.CreateTranslation(XYZ.BasisZ * height))).ToList();
    }

    /// <summary>
    /// Both extension paths are always empty in this stub, while Revit returns the curves of any
    /// extension the rail has.
    /// </summary>
    public IList<Curve> GetStartExtensionPath() => new List<Curve>();
    public IList<Curve> GetEndExtensionPath() => new List<Curve>();
    internal override bool DependsOn(ElementId id) => id == HostRailingId;
}

public partial class TopRail : ContinuousRail
{
    protected TopRail() { }
}

public partial class HandRail : ContinuousRail
{
    protected HandRail() { }
}
