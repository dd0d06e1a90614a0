// Stand-in for Revit's API (Autodesk.Revit.DB): moving, rotating, mirroring and copying elements.
namespace Autodesk.Revit.DB;

public static partial class ElementTransformUtils
{
    public static void MoveElement(Document document, ElementId elementId, XYZ translation) => Apply(document, elementId, Transform.CreateTranslation(translation));

    public static void MoveElements(Document document, ICollection<ElementId> elementIds, XYZ translation)
    {
        foreach (ElementId id in elementIds) MoveElement(document, id, translation);
    }

    public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
    {
        if (axis.Direction.CrossProduct(XYZ.BasisZ).GetLength() > 1e-9 && document.GetElement(elementId)?.Get<XYZ>(LocationPoint.PointKey) is not null)
            throw new Autodesk.Revit.Exceptions.ArgumentException("Point-based elements rotate about a vertical axis only.");
        Element element = Require(document, elementId);
        if (element.Location is { } location && location.GetType() != typeof(Location)) location.Rotate(axis, angle);
        else Apply(document, elementId, Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin));
    }

    public static void RotateElements(Document document, ICollection<ElementId> elementIds, Line axis, double angle)
    {
        foreach (ElementId id in elementIds) RotateElement(document, id, axis, angle);
    }

    public static void MirrorElements(Document document, ICollection<ElementId> elementIds, Plane plane, bool mirrorCopies)
    {
        Transform reflection = Transform.CreateReflection(plane);
        foreach (ElementId id in elementIds)
        {
            ElementId target = mirrorCopies ? CopyElement(document, id, XYZ.Zero).First() : id;
            Apply(document, target, reflection);
            Element element = Require(document, target);
            if (element is FamilyInstance && element.Data.ContainsKey("HandOrientation")) element.Set("HandFlipped", !element.Get<bool>("HandFlipped"));
        }
    }

    public static bool CanMirrorElement(Document document, ElementId elementId) => document.GetElement(elementId) is { } e && e is not ElementType and not View;

    /// <summary>A copy of the element (with its hosted sketch when it has one), moved by the translation.</summary>
    public static ICollection<ElementId> CopyElement(Document document, ElementId elementId, XYZ translation)
    {
        Element source = Require(document, elementId);
        var copy = (Element)Activator.CreateInstance(source.GetType(), nonPublic: true)!;
        foreach (var (key, value) in source.Data)
            if (key is not "UniqueId" and not "VersionGuid" and not "Pinned" && !key.StartsWith("es:", StringComparison.Ordinal)) copy.Data[key] = value;
        document.AddElement(copy);
        var copied = new List<ElementId> { copy.Id };
        if (document.AllElements.OfType<Sketch>().FirstOrDefault(s => s.OwnerId == source.Id) is { } sketch)
            Sketch.Make(document, copy, sketch.Loops, XYZ.BasisZ, sketch.SketchPlane.GetPlane().Origin.Z);
        if (!translation.IsZeroLength()) Apply(document, copy.Id, Transform.CreateTranslation(translation));
        // Only the element's own copy is returned, not the sketch made with it; Revit returns
        // every element the copy creates.
        return copied;
    }

    public static ICollection<ElementId> CopyElements(Document document, ICollection<ElementId> elementIds, XYZ translation)
        => elementIds.SelectMany(id => CopyElement(document, id, translation)).ToList();

    private static Element Require(Document document, ElementId id)
        => document.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");

    /// <summary>Transforms an element's placement: its location curve or point, and its sketch.</summary>
    internal static void Apply(Document document, ElementId elementId, Transform transform)
    {
        Element element = Require(document, elementId);
        if (element.Pinned) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is pinned.");
        if (element.Get<Curve>(LocationCurve.CurveKey) is { } curve) element.Set(LocationCurve.CurveKey, curve.CreateTransformed(transform));
        if (element.Get<XYZ>(LocationPoint.PointKey) is { } point) element.Set(LocationPoint.PointKey, transform.OfPoint(point));
        foreach (string key in new[] { "HandOrientation", "FacingOrientation" })
            if (element.Get<XYZ>(key) is { } vector) element.Set(key, transform.OfVector(vector));
        if (element.Get<XYZ>("HandOrientation") is { } hand) element.Set(LocationPoint.RotationKey, Math.Atan2(hand.Y, hand.X));
        if (document.AllElements.OfType<Sketch>().FirstOrDefault(s => s.OwnerId == element.Id) is { } sketch)
            sketch.SetLoops(sketch.Loops.Select(l => CurveLoop.CreateViaTransform(l, transform)).ToList());
        element.OnLocationChanged();
    }
}
