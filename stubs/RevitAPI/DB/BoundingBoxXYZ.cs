// Stand-in for Revit's API (Autodesk.Revit.DB): a box given by Min/Max in the coordinates of its Transform.
namespace Autodesk.Revit.DB;

public partial class BoundingBoxXYZ : IDisposable
{
    public BoundingBoxXYZ() { }

    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
    public Transform Transform { get; set; } = Transform.Identity;
    public bool Enabled { get; set; } = true;
    public bool IsSet => true;
    /// <summary>
    /// The dimension and bound arguments are ignored, and one Enabled flag answers every query,
    /// whereas Revit keeps a separate flag for each bound and dimension.
    /// </summary>
    public bool get_MinEnabled(int dimension) => Enabled;
    public bool get_MaxEnabled(int dimension) => Enabled;
    public bool get_BoundEnabled(int bound, int dimension) => Enabled;
    public bool IsValidObject => true;
    public void Dispose() { }

    internal static BoundingBoxXYZ? Around(IEnumerable<XYZ> points)
    {
        List<XYZ> list = points.ToList();
        if (list.Count == 0) return null;
        return new BoundingBoxXYZ
        {
            Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
            Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z)),
        };
    }
}
