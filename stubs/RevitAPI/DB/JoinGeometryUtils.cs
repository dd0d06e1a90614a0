// Stand-in for Revit's API (Autodesk.Revit.DB): geometry joins between elements (kept as a symmetric relation).
namespace Autodesk.Revit.DB;

public static partial class JoinGeometryUtils
{
    private const string Key = "JoinedIds";

    public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement)
        => Joined(firstElement).Contains(secondElement.Id);

    public static ICollection<ElementId> GetJoinedElements(Document document, Element element)
        => Joined(element).Where(id => document.GetElement(id) is not null).ToList();

    public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
    {
        if (ReferenceEquals(firstElement, secondElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot join itself.");
        if (AreElementsJoined(document, firstElement, secondElement))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
        if (firstElement.get_BoundingBox(null) is not { } a || secondElement.get_BoundingBox(null) is not { } b
            || !new Outline(a.Min, a.Max).Intersects(new Outline(b.Min, b.Max), 1e-6))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not intersecting.");
        firstElement.Set(Key, Joined(firstElement).Append(secondElement.Id).ToArray());
        secondElement.Set(Key, Joined(secondElement).Append(firstElement.Id).ToArray());
    }

    public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
    {
        if (!AreElementsJoined(document, firstElement, secondElement))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
        firstElement.Set(Key, Joined(firstElement).Where(id => id != secondElement.Id).ToArray());
        secondElement.Set(Key, Joined(secondElement).Where(id => id != firstElement.Id).ToArray());
    }

    /// <summary>
    /// The lower id always cuts here; in Revit the cutting element follows the join order, which
    /// SwitchJoinOrder can flip.
    /// </summary>
    public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement)
        => AreElementsJoined(document, firstElement, secondElement) && firstElement.Id.Value < secondElement.Id.Value;

    private static ElementId[] Joined(Element element) => element.Get<ElementId[]>(Key) ?? Array.Empty<ElementId>();
}
