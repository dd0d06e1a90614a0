// Stand-in for Revit's API (Autodesk.Revit.DB): an axis-aligned box in model coordinates.
namespace Autodesk.Revit.DB;

public partial class Outline : IDisposable
{
    public Outline(XYZ minimumPoint, XYZ maximumPoint)
    {
        MinimumPoint = minimumPoint;
        MaximumPoint = maximumPoint;
    }

    public Outline(Outline other) : this(other.MinimumPoint, other.MaximumPoint) { }

    public XYZ MinimumPoint { get; set; }
    public XYZ MaximumPoint { get; set; }
    public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
    public bool IsValidObject => true;

    public void AddPoint(XYZ point)
    {
        MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
        MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
    }

    public bool Contains(XYZ point, double tolerance)
        => point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance
           && point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance
           && point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;

    public bool ContainsOtherOutline(Outline other, double tolerance)
        => Contains(other.MinimumPoint, tolerance) && Contains(other.MaximumPoint, tolerance);

    public bool Intersects(Outline other, double tolerance)
        => MinimumPoint.X <= other.MaximumPoint.X + tolerance && other.MinimumPoint.X <= MaximumPoint.X + tolerance
           && MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && other.MinimumPoint.Y <= MaximumPoint.Y + tolerance
           && MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && other.MinimumPoint.Z <= MaximumPoint.Z + tolerance;

    public double GetDiagonalLength() => MinimumPoint.DistanceTo(MaximumPoint);
    public void Dispose() { }
}
