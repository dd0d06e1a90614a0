// Stand-in for Revit's API (Autodesk.Revit.DB): a point in geometry.
namespace Autodesk.Revit.DB;

public partial class Point : GeometryObject
{
    private Point(XYZ coord) { Coord = coord; }

    public XYZ Coord { get; }

    public static Point Create(XYZ coord) => new(coord ?? throw new Autodesk.Revit.Exceptions.ArgumentNullException(nameof(coord)));
}
