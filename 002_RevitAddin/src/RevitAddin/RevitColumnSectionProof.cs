/*
 * Sizes a placed structural column from the command's requested width and depth, then checks that
 * size by measuring the instance's real geometry. SizeInstance writes the dimensions. Verify and
 * CreateRefusal both run the shared Measure, which first checks the I-section typing and profile
 * through StructuralSectionProof. It then builds an X/Y box in the column's own frame from solid
 * faces and exact cylinder tangent points, and compares that box with the request. Verify reports
 * every outcome to the sink and returns a pass flag, while CreateRefusal hands any refusal back to
 * its caller.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>
/// Gives a structural-column request a family that can prove its section.
/// </summary>
/// <remarks>
/// The verifier measures the placed instance's section; a profile that does
/// not produce the requested width and depth is refused.
/// </remarks>
internal static class RevitColumnSectionProof
{
    /// <summary>
    /// Unit steps along section X and Y. Scaled by a radius, they give the four points where an
    /// upright circular cylinder reaches its extreme X and Y.
    /// </summary>
    private readonly static (double X, double Y)[] CardinalOffsets =
    [
        (1, 0), (-1, 0), (0, 1), (0, -1),
    ];

    public static void SizeInstance(
        FamilyInstance column,
        CreateColumnCommand command)
    {
        foreach ((SymbolDimension dimension, double meters) in new[]
        {
            (SymbolDimension.Width, command.EffectiveSectionWidthMeters),
            (SymbolDimension.Depth, command.EffectiveSectionDepthMeters),
        })
        {
            // A value of zero or below means that axis was not requested, so the family's own size
            // is left alone. Whether the write succeeded is not checked here; measurement decides.
            if (meters > 0)
            {
                RevitFamilyParams.TrySetInstanceDimension(
                    column,
                    new SymbolParamWrite(dimension, meters));
            }
        }
    }

    public static bool Verify(
        Document document,
        FamilyInstance column,
        CreateColumnCommand command,
        IInapplicableIntentSink? sink)
    {
        InapplicableIntent? refusal = Measure(
            document,
            column,
            command,
            sink,
            "family_type_size");
        if (refusal is null)
        {
            // Clean results are logged under "family_type_size" no matter which field Measure was
            // given.
            sink?.ReportClean(command.SourceName, "family_type_size");
        }
        else
        {
            sink?.Report(refusal);
        }

        return refusal is null;
    }

    public static InapplicableIntent? CreateRefusal(
        Document document,
        FamilyInstance column,
        CreateColumnCommand command,
        IInapplicableIntentSink? sink)
    {
        InapplicableIntent? refusal = Measure(
            document,
            column,
            command,
            sink,
            "create");
        // A refusal is not reported here; the caller receives it and decides what to do with it.
        if (refusal is null)
        {
            sink?.ReportClean(command.SourceName, "family_type_size");
        }

        return refusal;
    }

    private static InapplicableIntent? Measure(
        Document document,
        FamilyInstance column,
        CreateColumnCommand command,
        IInapplicableIntentSink? sink,
        string field)
    {
        OpeningSymbolInfo symbolInfo = RevitFamilyParams.ToSymbolInfo(
            column.Symbol);
        InapplicableIntent? structuralRefusal = StructuralSectionProof
            .UntypedISectionRefusal(
                command.SourceName,
                command.Family,
                command.TypeName,
                command.ISection,
                symbolInfo,
                field);
        // An untyped I-section ends the check before the profile and size tests run.
        if (structuralRefusal is not null)
        {
            return structuralRefusal;
        }
        InapplicableIntent? profileFinding = StructuralSectionProof
            .ProfileFinding(command.SourceName, command.ISection, symbolInfo);
        // A profile finding is reported but does not refuse on its own; the size measurement still
        // runs.
        if (profileFinding is null)
        {
            sink?.ReportClean(command.SourceName, "family_type_profile");
        }
        else
        {
            sink?.Report(profileFinding);
        }

        double expectedWidth = command.EffectiveSectionWidthMeters;
        double expectedDepth = command.EffectiveSectionDepthMeters;
        // If only one axis is requested, measurement still runs and both sizes go to Matches.
        if (expectedWidth <= 0 && expectedDepth <= 0)
        {
            // Without a requested footprint there is no requested identity to
            // prove.
            return null;
        }

        // Regenerating makes the geometry reflect parameter writes such as those from
        // SizeInstance.
        document.Regenerate();
        Transform toColumn = column.GetTransform();
        // Model points are mapped into the column's local frame. The X and Y spans then give width
        // and depth however the column is rotated.
        Transform toSection = toColumn.Inverse;
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;

        // Recurses through nested instances. The transform accumulates the outer transform times
        // each nested instance's transform, so symbol geometry lands in model space.
        void Measure(GeometryElement objects, Transform transform)
        {
            foreach (GeometryObject item in objects)
            {
                if (item is GeometryInstance nested)
                {
                    Measure(
                        nested.GetSymbolGeometry(),
                        transform.Multiply(nested.Transform));
                    continue;
                }

                // Non-solids and zero-volume solids add nothing to the footprint.
                if (item is not Solid solid || solid.Volume <= 0)
                {
                    continue;
                }

                foreach (Face face in solid.Faces)
                {
                    // Triangulation vertices lie on the face, so on curved faces they can fall
                    // short of the true extent but never overshoot it.
                    foreach (XYZ point in face.Triangulate(1.0).Vertices)
                    {
                        XYZ local = toSection.OfPoint(transform.OfPoint(point));
                        minX = Math.Min(minX, local.X);
                        maxX = Math.Max(maxX, local.X);
                        minY = Math.Min(minY, local.Y);
                        maxY = Math.Max(maxY, local.Y);
                    }

                    // A cylinder's coarse facet vertices do not reach its
                    // exact edge. Add only tangent points that are certified
                    // by the surface projection.
                    if (face is CylindricalFace cylinder)
                    {
                        IncludeCylinderExtrema(cylinder, transform);
                    }
                }
            }
        }

        void IncludeCylinderExtrema(
            CylindricalFace cylinder,
            Transform transform)
        {
            Transform sectionTransform = toSection.Multiply(transform);
            XYZ sectionAxis = sectionTransform.OfVector(cylinder.Axis);
            // Cardinal offsets are extremes only when the cylinder axis runs along section Z.
            // Tilted or degenerate axes are skipped.
            if (sectionAxis.GetLength() <= 1e-9
                || Math.Abs(Math.Abs(sectionAxis.Normalize().Z) - 1) > 1e-6)
            {
                return;
            }

            double radiusXVector = sectionTransform
                .OfVector(cylinder.get_Radius(0))
                .GetLength();
            double radiusYVector = sectionTransform
                .OfVector(cylinder.get_Radius(1))
                .GetLength();
            // Unequal radius vectors mean an elliptical section, whose extremes are not at the
            // cardinal offsets.
            if (Math.Abs(radiusXVector - radiusYVector) > 1e-6
                || radiusXVector <= 0)
            {
                return;
            }

            BoundingBoxUV parameters = cylinder.GetBoundingBox();
            // The midpoint of the face's UV box is a point on the surface. Only its section Z is
            // used, giving the candidates a height within the face.
            XYZ axisPoint = cylinder.Evaluate(new UV(
                (parameters.Min.U + parameters.Max.U) / 2,
                (parameters.Min.V + parameters.Max.V) / 2));
            XYZ centerAtZero = sectionTransform.OfPoint(cylinder.Origin);
            double height = sectionTransform.OfPoint(axisPoint).Z;
            Transform sectionToModel = sectionTransform.Inverse;
            foreach (var (dx, dy) in CardinalOffsets)
            {
                // For example, center (2, 3) and radius 0.5 give candidates (2.5, 3), (1.5, 3),
                // (2, 3.5) and (2, 2.5).
                XYZ candidate = new(
                    centerAtZero.X + dx * radiusXVector,
                    centerAtZero.Y + dy * radiusXVector,
                    height);
                IntersectionResult? projection = cylinder.Project(
                    sectionToModel.OfPoint(candidate));
                // A candidate counts only if it projects onto the face within 1e-5 and lies inside
                // its trimmed boundary. A partial cylinder therefore adds only the tangent points
                // it actually contains.
                if (projection is null
                    || projection.Distance > 1e-5
                    || !cylinder.IsInside(projection.UVPoint))
                {
                    continue;
                }

                minX = Math.Min(minX, candidate.X);
                maxX = Math.Max(maxX, candidate.X);
                minY = Math.Min(minY, candidate.Y);
                maxY = Math.Max(maxY, candidate.Y);
            }
        }

        using Options options = new()
        {
            DetailLevel = ViewDetailLevel.Fine,
        };
        // Fine detail is requested so that the measured solids are the fully detailed ones.
        GeometryElement? geometry = column.get_Geometry(options);
        if (geometry is not null)
        {
            Measure(geometry, Transform.Identity);
        }

        // If no vertex was found, the infinite bounds remain and the axis measures 0. Otherwise
        // the span is converted from Revit's internal length units to meters.
        double actualWidth = double.IsFinite(minX)
            ? RevitLengthUnits.ToMeters(maxX - minX)
            : 0;
        double actualDepth = double.IsFinite(minY)
            ? RevitLengthUnits.ToMeters(maxY - minY)
            : 0;
        // Returns null on a match. Otherwise it returns a refusal carrying the expected and
        // measured sizes for the given field.
        return StructuralSectionProof.Matches(
                expectedWidth,
                expectedDepth,
                actualWidth,
                actualDepth)
            ? null
            : StructuralSectionProof.Refusal(
                command.SourceName,
                expectedWidth,
                expectedDepth,
                actualWidth,
                actualDepth,
                field);
    }
}
