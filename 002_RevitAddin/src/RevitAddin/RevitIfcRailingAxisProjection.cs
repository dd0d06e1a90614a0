/*
 * Collects the unhosted railings that stand in the export phase of a Revit document, keeping their
 * path curves and a height value, and later adds an "Axis" curve representation to the matching
 * products of a written IFC file. The constructor gathers per-railing facts and the exported
 * GlobalId of each element. Project must run next: it finds products by GlobalId, has
 * RailingAxisProjectionRules judge each railing, and either records an unmapped railing or writes
 * the geometry. Failures is derived from the railings judged unmapped during Project, so it stays
 * empty until Project has run. Points are raised along Z by the height value, scaled from feet to
 * file length units, and moved into each product's local placement.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.IFC;
using RevitAddin.Core;
using RevitAddin.Core.Wire;
using Line = Autodesk.Revit.DB.Line;
using Arc = Autodesk.Revit.DB.Arc;

namespace RevitAddin;

internal sealed partial class RevitIfcRailingAxisProjection
{
    private readonly List<NativeRailing> _railings = [];
    private readonly List<UnmappedRailing> _unmapped = [];
    /// <summary>
    /// Project position at the internal origin; ProductToInternal uses it to relate product
    /// placements to Revit internal coordinates.
    /// </summary>
    private readonly ProjectPosition _shared;

    internal RevitIfcRailingAxisProjection(
        Document document,
        IReadOnlyDictionary<string, long> exportedIds,
        IReadOnlySet<long> sharedIdentityElements)
    {
        _shared = document.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        ElementId exportPhaseId = RevitIfcExporter.ExportPhaseId(document);
        // Inverts the GlobalId-to-element map. SingleOrDefault below throws if one element has
        // several GlobalIds, and gives null if it has none.
        ILookup<long, string> exportedIdsByElement = exportedIds.ToLookup(pair => pair.Value, pair => pair.Key);
        foreach (Railing railing in new FilteredElementCollector(document)
                     .OfClass(typeof(Railing))
                     .Cast<Railing>()
                     .Where(railing => !railing.HasHost && RevitCreatorSupport.StandsIn(railing, exportPhaseId)))
        {
            long elementId = railing.Id.Value;
            IList<Curve> path = railing.GetPath();
            // A missing parameter yields null. The facts record whether it exists, and the stored
            // offset falls back to 0 through GetValueOrDefault.
            double? topHeight = railing.get_Parameter((BuiltInParameter)(-1008621))?.AsDouble();
            Element? railingType = document.GetElement(railing.GetTypeId());
            RailingExportFacts facts = new(
                elementId,
                sharedIdentityElements.Contains(elementId),
                railing.get_Parameter((BuiltInParameter)(-1019014))?.AsString(),
                railingType?.get_Parameter((BuiltInParameter)(-1019015))?.AsString(),
                path.Count > 0 && IsStatable(path),
                topHeight.HasValue);
            _railings.Add(new(
                facts,
                exportedIdsByElement[elementId].SingleOrDefault(),
                [.. path],
                topHeight.GetValueOrDefault()));
        }
    }

    internal bool HasRailings => _railings.Count > 0;
    internal IReadOnlyList<IfcExportFailure> Failures => RailingAxisProjectionRules.Failures(_unmapped);

    internal void Project(IFCFile file)
    {
        // Converts feet to file units, e.g. 0.3048 metres per foot over 0.001 metres per
        // millimetre gives 304.8.
        double unitsPerFoot = RevitLengthUnits.ToMeters(1) / RevitIfcFileProjection.MetersPerLengthUnit(file);
        // Single throws unless exactly one 3D representation context exists.
        IFCAnyHandle context = file
            .GetInstances("IfcGeometricRepresentationContext", false)
            .Single(item => item.GetAttribute("CoordinateSpaceDimension").AsInteger() == 3);
        // Axis points are expressed through that context's world frame, so any non-identity frame
        // is rejected rather than written.
        if (!RevitIfcPlacement.Frame(context.GetAttribute("WorldCoordinateSystem").AsInstance()).IsIdentity)
        {
            throw new InvalidOperationException("The IFC world context is not the qualified native frame.");
        }

        // Ordinal map from railing GlobalId to every IFC product carrying it. ToDictionary throws
        // if two railings share a GlobalId.
        Dictionary<string, List<IFCAnyHandle>> products = _railings
            .Where(railing => railing.GlobalId != null)
            .ToDictionary(railing => railing.GlobalId!, _ => new List<IFCAnyHandle>(), StringComparer.Ordinal);
        // The true argument includes subtypes, so every product with a matching GlobalId is
        // collected and Judge sees all same-GUID IFC types.
        foreach (IFCAnyHandle product in file.GetInstances("IfcProduct", true))
        {
            if (products.TryGetValue(RevitIfcFileProjection.Text(product, "GlobalId"), out List<IFCAnyHandle>? matches))
            {
                matches.Add(product);
            }
        }

        foreach (NativeRailing axis in _railings)
        {
            // A railing without a GlobalId is judged with no matches.
            List<IFCAnyHandle> matches = axis.GlobalId == null ? [] : products[axis.GlobalId];
            RailingExportFacts facts = axis.Facts;
            IReadOnlyCollection<string> sameGuidIfcTypes = [.. matches.Select(product => product.TypeName)];
            UnmappedRailing? unmapped = RailingAxisProjectionRules.Judge(facts, sameGuidIfcTypes);
            if (unmapped is { } failure)
            {
                _unmapped.Add(failure);
            }
            else
            {
                // A null verdict means the railing is accepted, and only the first matching
                // product receives the axis.
                Write(file, matches[0], axis, context, unitsPerFoot);
            }
        }
    }

    private void Write(
        IFCFile file,
        IFCAnyHandle product,
        NativeRailing axis,
        IFCAnyHandle context,
        double unitsPerFoot)
    {
        // The inverse maps scaled internal-coordinate points into the product's local placement.
        Transform toLocal = RevitIfcPlacement.ProductToInternal(product, _shared, unitsPerFoot).Inverse;
        IFCAnyHandle geometry;
        // The first curve decides the form. A leading Line writes the whole path as one polyline;
        // otherwise each curve is cast to Arc, and a single arc stands alone while several are
        // joined in a composite curve.
        if (axis.Curves[0] is Line)
        {
            geometry = Polyline(file, axis, toLocal, unitsPerFoot);
        }
        else
        {
            IFCAnyHandle[] arcs = [.. axis.Curves
                .Cast<Arc>()
                .Select(arc => Curve(file, arc, axis.OffsetFeet, toLocal, unitsPerFoot))];
            geometry = arcs.Length == 1 ? arcs[0] : Composite(file, arcs);
        }

        // Any existing Axis representations are dropped before the new one is appended, so the
        // product ends with a single Axis.
        IFCAnyHandle representation = product.GetAttribute("Representation").AsInstance();
        IFCAnyHandle[] representations = [.. RevitIfcFileProjection.Items(representation, "Representations")
            .Where(rep => RevitIfcFileProjection.Text(rep, "RepresentationIdentifier") != "Axis")];
        IFCAnyHandle axisRepresentation = file.CreateInstance("IfcShapeRepresentation");
        axisRepresentation.SetAttribute("ContextOfItems", context);
        axisRepresentation.SetAttribute("RepresentationIdentifier", "Axis");
        axisRepresentation.SetAttribute("RepresentationType", "Curve3D");
        axisRepresentation.SetAttribute("Items", new HashSet<IFCAnyHandle> { geometry });
        representation.SetAttribute("Representations", [.. representations, axisRepresentation]);
    }

    private static IFCAnyHandle Polyline(
        IFCFile file,
        NativeRailing axis,
        Transform local,
        double unitsPerFoot)
    {
        // Only endpoints are used: the start of the first curve, then the end of each curve. Lines
        // A→B and B→C give the points A, B, C.
        XYZ offset = XYZ.BasisZ * axis.OffsetFeet;
        List<XYZ> points = [axis.Curves[0].GetEndPoint(0)];
        points.AddRange(axis.Curves.Select(curve => curve.GetEndPoint(1)));

        IFCAnyHandle polyline = file.CreateInstance("IfcPolyline");
        // The offset is added in feet before scaling, then the scaled point is moved into local
        // coordinates.
        polyline.SetAttribute("Points", points
            .Select(point => Point(file, local.OfPoint((point + offset) * unitsPerFoot)))
            .ToArray());
        return polyline;
    }

    private static IFCAnyHandle Curve(
        IFCFile file,
        Arc arc,
        double offsetFeet,
        Transform local,
        double unitsPerFoot)
    {
        XYZ offset = XYZ.BasisZ * offsetFeet;
        XYZ Position(XYZ point) => local.OfPoint((point + offset) * unitsPerFoot);

        IFCAnyHandle placement = file.CreateInstance("IfcAxis2Placement3D");
        placement.SetAttribute("Location", Point(file, Position(arc.Center)));
        // The normal is X cross Y of the arc's frame, and RefDirection is its X axis, so the
        // circle is oriented like the Revit arc.
        placement.SetAttribute("Axis", Direction(file, local.OfVector(arc.XDirection.CrossProduct(arc.YDirection))));
        placement.SetAttribute("RefDirection", Direction(file, local.OfVector(arc.XDirection)));

        IFCAnyHandle circle = file.CreateInstance("IfcCircle");
        circle.SetAttribute("Position", placement);
        circle.SetAttribute("Radius", arc.Radius * unitsPerFoot);

        IFCAnyHandle trimmedCurve = file.CreateInstance("IfcTrimmedCurve");
        trimmedCurve.SetAttribute("BasisCurve", circle);
        // The trims are given as points, matching the CARTESIAN master representation.
        // SenseAgreement true runs the curve from start point to end point.
        trimmedCurve.SetAttribute("Trim1", new HashSet<IFCAnyHandle> { Point(file, Position(arc.GetEndPoint(0))) });
        trimmedCurve.SetAttribute("Trim2", new HashSet<IFCAnyHandle> { Point(file, Position(arc.GetEndPoint(1))) });
        trimmedCurve.SetAttribute("SenseAgreement", true);
        trimmedCurve.SetAttribute("MasterRepresentation", IFCData.CreateEnumeration("CARTESIAN"));
        return trimmedCurve;
    }

    private static IFCAnyHandle Composite(IFCFile file, IFCAnyHandle[] curves)
    {
        // Every segment is marked continuous and same-sense, so the arcs are taken in path order
        // as given.
        IFCAnyHandle[] segments = [.. curves.Select(curve =>
        {
            IFCAnyHandle segment = file.CreateInstance("IfcCompositeCurveSegment");
            segment.SetAttribute("ParentCurve", curve);
            segment.SetAttribute("Transition", IFCData.CreateEnumeration("CONTINUOUS"));
            segment.SetAttribute("SameSense", true);
            return segment;
        })];

        IFCAnyHandle composite = file.CreateInstance("IfcCompositeCurve");
        composite.SetAttribute("Segments", segments);
        composite.SetAttribute("SelfIntersect", IFCData.CreateLogical(IFCLogical.False));
        return composite;
    }

    private static IFCAnyHandle Point(IFCFile file, XYZ point)
    {
        IFCAnyHandle value = file.CreateInstance("IfcCartesianPoint");
        // The coordinates arrive already scaled and in local space.
        value.SetAttribute("Coordinates", new List<double> { point.X, point.Y, point.Z });
        return value;
    }

    private static IFCAnyHandle Direction(IFCFile file, XYZ vector)
    {
        IFCAnyHandle value = file.CreateInstance("IfcDirection");
        value.SetAttribute("DirectionRatios", new List<double> { vector.X, vector.Y, vector.Z });
        return value;
    }

    /// <summary>
    /// Per-railing data kept between construction and Project. OffsetFeet holds the height
    /// parameter in feet, or 0 when the parameter was absent.
    /// </summary>
    private sealed record NativeRailing(
        RailingExportFacts Facts,
        string? GlobalId,
        IReadOnlyList<Curve> Curves,
        double OffsetFeet);
}
