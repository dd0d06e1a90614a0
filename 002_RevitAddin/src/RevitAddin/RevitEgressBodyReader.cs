/*
 * Reads a wall's fine-detail solid geometry into a StoryEgressFingerprint.Body of edges measured
 * in meters. Read collects positive-volume solids, including solids nested in geometry instances,
 * and ReadSolidEdges keeps each non-coplanar edge as a line or as an arc with a midpoint. An
 * unsupported face or curve, an empty result, or a Revit or .NET argument or operation exception
 * makes Refuse log a warning and return null. The null means no routed snapshot is certified for
 * the story.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitEgressBodyReader
{
    internal static bool IsSeparateFinish(Wall wall) =>
        StoryEgressBodyGeometry.IsSeparateFinish(
            wall.LookupParameter("FennoRa_WallAssembly_SemanticEntity")?.AsString(),
            wall.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS)?.AsString());

    internal static StoryEgressFingerprint.Body? Read(Wall wall, string id, Serilog.ILogger log)
    {
        try
        {
            Solid[] solids = Solids(wall.get_Geometry(
                new Options { DetailLevel = ViewDetailLevel.Fine })).ToArray();
            if (solids.Length == 0)
            {
                return Refuse(wall, log, "no measurable closed solid");
            }
            var edges = new List<StoryEgressBodyGeometry.Edge>();
            // One unacceptable solid refuses the whole wall, and edges gathered from earlier
            // solids are discarded.
            foreach (Solid solid in solids)
            {
                if (!ReadSolidEdges(solid, edges, out string? refusal))
                {
                    return Refuse(wall, log, refusal!);
                }
            }
            // The list can still be empty when every edge was skipped as coplanar.
            return edges.Count == 0
                ? Refuse(wall, log, "no measurable boundary edges")
                : new StoryEgressFingerprint.Body(id, edges);
        }
        catch (Exception exception) when (
            exception is Autodesk.Revit.Exceptions.ArgumentException
                or Autodesk.Revit.Exceptions.InvalidOperationException
                or ArgumentException
                or InvalidOperationException)
        {
            return Refuse(wall, log, exception.Message);
        }
    }

    private static bool ReadSolidEdges(
        Solid solid,
        List<StoryEgressBodyGeometry.Edge> edges,
        out string? refusal)
    {
        refusal = null;
        // Faces are checked before any edge, so a single non-planar, non-cylindrical face refuses
        // the solid.
        if (solid.Faces.Cast<Face>().Any(face =>
            face is not PlanarFace && face is not CylindricalFace))
        {
            refusal = "a surface outside the measured planar/circular fingerprint contract";
            return false;
        }
        foreach (Edge edge in solid.Edges)
        {
            // Edges whose two planar faces have normals judged coplanar are skipped and add
            // nothing to the fingerprint.
            if (Coplanar(edge))
            {
                continue;
            }
            StoryEgressBodyGeometry.Edge? measured = ReadEdge(edge.AsCurve());
            if (measured is null)
            {
                refusal = "an unbound or unsupported boundary curve";
                return false;
            }
            edges.Add(measured.Value);
        }
        return true;
    }

    private static StoryEgressFingerprint.Body? Refuse(
        Wall wall,
        Serilog.ILogger log,
        string detail)
    {
        log.Warning(
            "routed-distance fingerprint: wall/finish {Id} has {Detail}; no routed snapshot is certified for this story",
            wall.Id.Value,
            detail);
        return null;
    }

    private static bool Coplanar(Edge edge)
    {
        // Only edges between two planar faces can be skipped; edges touching a cylindrical face
        // are always measured.
        if (edge.GetFace(0) is PlanarFace first
            && edge.GetFace(1) is PlanarFace second)
        {
            return StoryEgressBodyGeometry.CoplanarNormals(
                new PointXYZ(first.FaceNormal.X, first.FaceNormal.Y, first.FaceNormal.Z),
                new PointXYZ(second.FaceNormal.X, second.FaceNormal.Y, second.FaceNormal.Z));
        }
        return false;
    }

    private static StoryEgressBodyGeometry.Edge? ReadEdge(Curve curve)
    {
        if (!curve.IsBound)
        {
            return null;
        }
        PointXYZ start = Meters(curve.GetEndPoint(0));
        PointXYZ end = Meters(curve.GetEndPoint(1));
        // Lines carry no middle point. Arcs carry the point at normalized parameter 0.5, which
        // separates arcs with the same endpoints. Any other curve type returns null and refuses
        // the solid.
        return curve switch
        {
            Autodesk.Revit.DB.Line => new StoryEgressBodyGeometry.Edge(start, end, null),
            Autodesk.Revit.DB.Arc => new StoryEgressBodyGeometry.Edge(
                start,
                end,
                Meters(curve.Evaluate(0.5, true))),
            _ => null
        };
    }

    private static PointXYZ Meters(XYZ point) => new(
        RevitLengthUnits.ToMeters(point.X),
        RevitLengthUnits.ToMeters(point.Y),
        RevitLengthUnits.ToMeters(point.Z));

    /// <summary>
    /// Recurses into geometry instances and skips solids whose volume is not positive.
    /// </summary>
    private static IEnumerable<Solid> Solids(GeometryElement? geometry)
    {
        if (geometry is null)
        {
            yield break;
        }
        foreach (GeometryObject item in geometry)
        {
            if (item is Solid solid && solid.Volume > 0)
            {
                yield return solid;
            }
            else if (item is GeometryInstance instance)
            {
                foreach (Solid nested in Solids(instance.GetInstanceGeometry()))
                {
                    yield return nested;
                }
            }
        }
    }
}
