// Stand-in for Revit's API (Autodesk.Revit.DB): the void and solid cuts between elements, kept on the cut element.
namespace Autodesk.Revit.DB;

public static partial class InstanceVoidCutUtils
{
    /// <summary>Host elements (walls, floors, roofs, ceilings) and family instances can be cut by a void instance.</summary>
    public static bool CanBeCutWithVoid(Element element) =>
        element is Wall or Floor or RoofBase or Ceiling or FamilyInstance;

    /// <summary>The void instances cutting the element, as recorded on it.</summary>
    public static ICollection<ElementId> GetCuttingVoidInstances(Element element) =>
        element.Get<List<ElementId>>("CuttingVoidInstances") is { } cuts
            ? cuts.Where(id => element.Document.GetElement(id) is not null).ToList()
            : new List<ElementId>();
}

public static partial class SolidSolidCutUtils
{
    /// <summary>The solids cutting the element, as recorded on it.</summary>
    public static ICollection<ElementId> GetCuttingSolids(Element element) =>
        element.Get<List<ElementId>>("CuttingSolids") is { } cuts
            ? cuts.Where(id => element.Document.GetElement(id) is not null).ToList()
            : new List<ElementId>();
}

public static partial class AdaptiveComponentInstanceUtils
{
    /// <summary>An instance whose family placed it by adaptive points.</summary>
    public static bool IsAdaptiveComponentInstance(FamilyInstance instance) =>
        GetInstancePlacementPointElementRefIds(instance).Count > 0;

    public static IList<ElementId> GetInstancePlacementPointElementRefIds(FamilyInstance instance) =>
        instance.Get<List<ElementId>>("AdaptivePlacementPoints") ?? new List<ElementId>();

    public static IList<ElementId> GetInstanceShapeHandlePointElementRefIds(FamilyInstance instance) =>
        instance.Get<List<ElementId>>("AdaptiveShapeHandlePoints") ?? new List<ElementId>();
}
