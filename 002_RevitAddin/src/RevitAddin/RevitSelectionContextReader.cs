using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Reads one selected element as the chat's selection context: its id, name and category, where it
/// stands (a point placement's position and rotation, a curve's midpoint), its level, type and
/// family, and its extents from its bounding box. Lengths in metres, the rotation in radians.
/// </summary>
internal static class RevitSelectionContextReader
{
    public static HostSelectionItem Build(Document document, Element element, string categoryName)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(element);
        double? x = null, y = null, z = null, rotation = null;
        switch (element.Location)
        {
            case LocationPoint point:
                (x, y, z) = (Meters(point.Point.X), Meters(point.Point.Y), Meters(point.Point.Z));
                rotation = point.Rotation;
                break;
            case LocationCurve { Curve: { } curve }:
                var middle = curve.Evaluate(0.5, true);
                (x, y, z) = (Meters(middle.X), Meters(middle.Y), Meters(middle.Z));
                break;
        }
        var level = document.GetElement(element.LevelId) as Level;
        var type = document.GetElement(element.GetTypeId()) as ElementType;
        var family = type is FamilySymbol symbol ? symbol.FamilyName : type?.FamilyName;
        var box = element.get_BoundingBox(null);
        return new HostSelectionItem(
            element.Id.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            element.Name,
            categoryName,
            x, y, z, rotation,
            level?.Name,
            type?.Name,
            string.IsNullOrEmpty(family) ? null : family,
            box is null ? null : Meters(box.Max.X - box.Min.X),
            box is null ? null : Meters(box.Max.Y - box.Min.Y),
            box is null ? null : Meters(box.Max.Z - box.Min.Z));
    }

    private static double Meters(double feet) => feet * RevitLengthUnits.MetersPerFoot;
}
