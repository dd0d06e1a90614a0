// Stand-in for Revit's API (Autodesk.Revit.DB): the top, bottom and side faces of host elements.
namespace Autodesk.Revit.DB;

public static partial class HostObjectUtils
{
    public static IList<Reference> GetTopFaces(HostObject hostObject) => FacesBy(hostObject, n => n.Z > 0.5);
    public static IList<Reference> GetBottomFaces(HostObject hostObject) => FacesBy(hostObject, n => n.Z < -0.5);

    public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType side)
    {
        XYZ exterior = hostObject is Wall wall ? wall.Orientation : XYZ.BasisX;
        return FacesBy(hostObject, n => side == ShellLayerType.Exterior ? n.DotProduct(exterior) > 0.5 : n.DotProduct(exterior) < -0.5);
    }

    private static IList<Reference> FacesBy(HostObject host, Func<XYZ, bool> keep)
    {
        GeometryElement? geometry = host.get_Geometry(new Options());
        if (geometry is null) return new List<Reference>();
        // Each returned reference names only the element and is the same for every face, whereas
        // Revit gives each face its own distinct reference.
        return geometry.OfType<Solid>().SelectMany(s => s.PlanarFaces).Where(f => keep(f.FaceNormal))
            .Select(_ => new Reference(host.Id, host.UniqueId, ElementReferenceType.REFERENCE_TYPE_SURFACE)).ToList();
    }
}
