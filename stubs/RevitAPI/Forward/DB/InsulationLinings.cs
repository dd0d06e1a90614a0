// Stand-in for Revit's API (Autodesk.Revit.DB): the shared making of insulation and lining on a duct or pipe.
namespace Autodesk.Revit.DB;

internal static class InsulationLinings
{
    /// <summary>A covering of the given type and thickness hosted by the curve (or a fitting).</summary>
    internal static TCovering Make<TCovering, THost, TType>(Document document, ElementId hostId, ElementId typeId, double thickness, bool lining)
        where TCovering : InsulationLiningBase
        where THost : MEPCurve
        where TType : ElementType
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.GetElement(hostId) is not (THost or FamilyInstance))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The host is not a curve or fitting that takes this covering.");
        if (document.GetElement(typeId) is not TType) throw new Autodesk.Revit.Exceptions.ArgumentException("The type id is not of the covering's type.");
        if (thickness <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("The thickness must be positive.");
        bool taken = lining
            ? InsulationLiningBase.GetLiningIds(document, hostId).Count > 0
            : InsulationLiningBase.GetInsulationIds(document, hostId).Count > 0;
        if (taken) throw new Autodesk.Revit.Exceptions.ArgumentException("The host already has this covering.");
        var covering = document.AddElement((TCovering)Activator.CreateInstance(typeof(TCovering), nonPublic: true)!);
        covering.Data["HostId"] = hostId;
        covering.Data["TypeId"] = typeId;
        covering.Data["IsLining"] = lining;
        covering.Thickness = thickness;
        return covering;
    }
}
