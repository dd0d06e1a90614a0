// Stand-in for Revit's API (Autodesk.Revit.DB): one placement point of a point-based family instance.
namespace Autodesk.Revit.DB;

public partial class FamilyPointPlacementReference : IDisposable
{
    public FamilyPointPlacementReference(Reference? pointReference, Transform location, string name)
    {
        PointReference = pointReference;
        Location = location;
        Name = name;
    }

    /// <summary>The reference to the point, null when the point is not exposed as a reference.</summary>
    public Reference? PointReference { get; }
    public Transform Location { get; }
    public string Name { get; }
    public bool IsValidObject => true;
    public void Dispose() { }
}
