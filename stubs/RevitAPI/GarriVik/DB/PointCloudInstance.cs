// Stand-in for Revit's API (Autodesk.Revit.DB): a placed point cloud: its type and its transform (kept in the
// element's state, so undo and save keep it).
namespace Autodesk.Revit.DB;

public partial class PointCloudInstance : Instance
{
    protected PointCloudInstance() { }

    public static PointCloudInstance Create(Document document, ElementId typeId, Transform transform)
    {
        if (document?.GetElement(typeId) is not PointCloudType type)
            throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a point cloud type.");
        var instance = document.AddElement(new PointCloudInstance());
        instance.Set("TypeId", typeId.Value);
        instance.Set("Name", type.Name);
        instance.SetTransform(transform ?? Transform.Identity);
        return instance;
    }

    public new ElementId GetTypeId() => new(Get<long?>("TypeId") ?? -1L);

    public new bool Pinned
    {
        get => Get<bool>("Pinned");
        set => Set("Pinned", value);
    }

    public new Transform GetTransform()
    {
        var m = Get<double[]>("Transform") ?? new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        return new Transform(Transform.Identity)
        {
            Origin = new XYZ(m[0], m[1], m[2]),
            BasisX = new XYZ(m[3], m[4], m[5]),
            BasisY = new XYZ(m[6], m[7], m[8]),
            BasisZ = new XYZ(m[9], m[10], m[11]),
        };
    }

    /// <summary>The transform including the engine's units; the stand-in engines work in feet already.</summary>
    public new Transform GetTotalTransform() => GetTransform();

    public void SetTransform(Transform t) => Set("Transform", new[]
    {
        t.Origin.X, t.Origin.Y, t.Origin.Z, t.BasisX.X, t.BasisX.Y, t.BasisX.Z,
        t.BasisY.X, t.BasisY.Y, t.BasisY.Z, t.BasisZ.X, t.BasisZ.Y, t.BasisZ.Z,
    });
}
