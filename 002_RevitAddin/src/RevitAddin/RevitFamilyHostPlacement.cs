using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RevitAddin
{
    /// <summary>
    /// Places hosted family instances on walls and ceilings through
    /// <c>Document.Create.NewFamilyInstance</c>, and orients the placed instances afterwards.
    /// </summary>
    internal static class RevitFamilyHostPlacement
    {
        /// <summary>Places a hosted family instance on a <see cref="Wall"/> or
        /// <see cref="Ceiling"/> host. A family that is not
        /// <see cref="FamilyPlacementType.WorkPlaneBased"/> is given the host and the level
        /// directly. A work-plane-based family is placed on a face <see cref="Reference"/> of the
        /// host instead: a side face of a wall, or a bottom face of a ceiling, chosen by
        /// projecting the click point onto the host's faces.
        /// The family's own placement type (<see cref="FamilySymbol.Family"/>) decides which
        /// of the two cases applies.</summary>
        internal static FamilyInstance Place(
            Document document, FamilySymbol symbol, HostObject host,
            Level level, XYZ point, double rotation)
        {
            // Any host other than a wall or ceiling throws here instead of falling back to an
            // unhosted placement.
            return host switch
            {
                Wall wall => PlaceOnWall(document, symbol, wall, level, point, rotation),
                Ceiling ceiling => PlaceOnCeiling(document, symbol, ceiling, level, point, rotation),
                _ => throw new InvalidOperationException(
                    $"Unsupported host element type '{host.GetType().Name}'.")
            };
        }

        /// <summary>
        /// Places a <see cref="FamilyPlacementType.WorkPlaneBased"/> family symbol along a line path
        /// lying on an existing wall or ceiling. The line is projected onto the host face
        /// nearest to its midpoint, and the instance is created on that face
        /// <see cref="Reference"/>. Any other family placement type is rejected.
        /// </summary>
        internal static FamilyInstance PlaceCurve(
            Document document, FamilySymbol symbol, HostObject host, Level level, Line curve)
        {
            // The placement type is checked before the host type, so a family that is not
            // work-plane-based is rejected even on an unsupported host.
            if (symbol.Family.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased)
            {
                throw new InvalidOperationException(
                    $"Curve-based hosted placement on a {host.GetType().Name} " +
                    "requires a WorkPlaneBased family; " +
                    $"{symbol.Family.Name} / {symbol.Name} is {symbol.Family.FamilyPlacementType}.");
            }

            return host switch
            {
                Wall wall => PlaceCurveOnWall(document, symbol, wall, level, curve),
                Ceiling ceiling => PlaceCurveOnCeiling(document, symbol, ceiling, level, curve),
                _ => throw new InvalidOperationException(
                    $"Unsupported host element type '{host.GetType().Name}'.")
            };
        }

        private static FamilyInstance PlaceCurveOnWall(
            Document document, FamilySymbol symbol, Wall wall, Level level, Line curve)
        {
            XYZ midpoint = curve.Evaluate(0.5, true);
            // Evaluate(0.5, true) uses the normalized parameter, so this is the midpoint whatever
            // the line's length. Faces are matched against this single point, not the whole line.
            var faces = new[] { ShellLayerType.Exterior, ShellLayerType.Interior }
                .SelectMany(side => HostObjectUtils.GetSideFaces(wall, side))
                .Select(reference => (Reference: reference, Face: (Face)wall.GetGeometryObjectFromReference(reference)))
                .Select(row => (row.Reference, row.Face, Project: row.Face.Project(midpoint)))
                .Where(row => row.Project is not null && row.Face.IsInside(row.Project.UVPoint))
                .Select(row => (row.Reference, Point: row.Project.XYZPoint,
                                Normal: row.Face.ComputeNormal(row.Project.UVPoint)))
                .Where(row => Math.Abs(row.Normal.Z) < 1e-6)
                .OrderBy(row => row.Point.DistanceTo(midpoint))
                .ToArray();
            if (faces.Length == 0)
                throw new InvalidOperationException(
                    "The selected wall has no upright face at the family path midpoint.");

            return PlaceCurveOnFace(document, symbol, level, curve,
                faces[0].Reference, faces[0].Point, faces[0].Normal);
        }

        private static FamilyInstance PlaceCurveOnCeiling(
            Document document, FamilySymbol symbol, Ceiling ceiling, Level level, Line curve)
        {
            XYZ midpoint = curve.Evaluate(0.5, true);
            var faces = HostObjectUtils.GetBottomFaces(ceiling)
                .Select(reference => (Reference: reference, Face: (Face)ceiling.GetGeometryObjectFromReference(reference)))
                .Select(row => (row.Reference, row.Face, Project: row.Face.Project(midpoint)))
                .Where(row => row.Project is not null && row.Face.IsInside(row.Project.UVPoint))
                .Select(row => (row.Reference, Point: row.Project.XYZPoint,
                                Normal: row.Face.ComputeNormal(row.Project.UVPoint)))
                .OrderBy(row => row.Point.DistanceTo(midpoint))
                .ToArray();
            if (faces.Length == 0)
                throw new InvalidOperationException(
                    "The selected ceiling has no bottom face at the family path midpoint.");

            return PlaceCurveOnFace(document, symbol, level, curve,
                faces[0].Reference, faces[0].Point, faces[0].Normal);
        }

        private static FamilyInstance PlaceCurveOnFace(
            Document document, FamilySymbol symbol, Level level, Line curve,
            Reference faceReference, XYZ planeOrigin, XYZ faceNormal)
        {
            XYZ unitNormal = faceNormal.Normalize();
            // Removes the part of the offset from the face point that lies along the normal. For a
            // normal of (0,0,1) and a face point at z = 3, a point at z = 5 lands at z = 3.
            XYZ ProjectOntoPlane(XYZ point) =>
                point - unitNormal.Multiply((point - planeOrigin).DotProduct(unitNormal));

            XYZ sketchStart = ProjectOntoPlane(curve.GetEndPoint(0));
            XYZ sketchEnd = ProjectOntoPlane(curve.GetEndPoint(1));
            // A path running along the face normal shrinks to almost a point. The tolerance is in
            // the model's internal length units.
            if (sketchStart.DistanceTo(sketchEnd) <= 1e-4)
                throw new InvalidOperationException(
                    "The family path collapses to a point when projected onto its host face.");

            FamilyInstance instance = document.Create.NewFamilyInstance(
                faceReference, Line.CreateBound(sketchStart, sketchEnd), symbol);
            // The level is written only when the parameter exists, is writable and holds an
            // element id; otherwise the instance keeps the level it was created with.
            Parameter reference = instance.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
            if (reference != null && !reference.IsReadOnly && reference.StorageType == StorageType.ElementId)
                reference.Set(level.Id);

            return instance;
        }

        private static FamilyInstance PlaceOnWall(Document document, FamilySymbol symbol,
            Wall wall, Level level, XYZ point, double rotation)
        {
            // A non-WorkPlaneBased hosted family type takes the wall host plus a host level.
            if (symbol.Family.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased)
                return document.Create.NewFamilyInstance(
                    point, symbol, wall, level, StructuralType.NonStructural);

            // A WorkPlaneBased family type is placed on an upright side face of the wall,
            // preferring a face whose normal agrees with the requested facing, then the face
            // nearest to the click point.
            XYZ facing = new XYZ(-Math.Sin(rotation), Math.Cos(rotation), 0.0);
            // Faces whose normal points with the requested facing come first (true sorts before
            // false), then the nearest face, then the best-aligned one. With rotation 0 the facing
            // is (0,1,0); with rotation π/2 it is (-1,0,0).
            var faces = new[] { ShellLayerType.Exterior, ShellLayerType.Interior }
                .SelectMany(side => HostObjectUtils.GetSideFaces(wall, side))
                .Select(reference => (Reference: reference, Face: (Face)wall.GetGeometryObjectFromReference(reference)))
                .Select(pair => (pair.Reference, pair.Face,
                                 Result: pair.Face.Project(point)))
                .Where(pair => pair.Result is not null && pair.Face.IsInside(pair.Result.UVPoint))
                .Select(pair => (pair.Reference,
                                 PointOnFace: pair.Result.XYZPoint,
                                 Normal: pair.Face.ComputeNormal(pair.Result.UVPoint)))
                .Where(f => Math.Abs(f.Normal.Z) < 1e-6)
                .OrderByDescending(f => f.Normal.DotProduct(facing) > 1e-6)
                .ThenBy(f => f.PointOnFace.DistanceTo(point))
                .ThenByDescending(f => f.Normal.DotProduct(facing))
                .ToArray();
            if (faces.Length == 0)
                throw new InvalidOperationException(
                    "The selected wall has no upright face at the family insertion point.");

            var (faceReference, pointOnFace, outward) = faces[0];

            // Both branches give a horizontal direction along the face, in opposite senses. For
            // outward (0,-1,0), outward × Z is (-1,0,0) and Z × outward is (1,0,0).
            XYZ direction = IsAlwaysVertical(symbol)
                ? outward.CrossProduct(XYZ.BasisZ)
                : XYZ.BasisZ.CrossProduct(outward);

            FamilyInstance instance = document.Create.NewFamilyInstance(
                faceReference, pointOnFace, direction, symbol);

            Parameter levelReference = instance.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
            if (levelReference != null
                && !levelReference.IsReadOnly
                && levelReference.StorageType == StorageType.ElementId)
            {
                levelReference.Set(level.Id);
            }

            return instance;
        }

        private static FamilyInstance PlaceOnCeiling(Document document, FamilySymbol symbol,
            Ceiling ceiling, Level level, XYZ point, double rotation)
        {
            // This overload takes no rotation; for these families the rotation is applied
            // afterwards by OrientOnCeiling.
            if (symbol.Family.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased)
                return document.Create.NewFamilyInstance(
                    point, symbol, ceiling, level, StructuralType.NonStructural);

            // A WorkPlaneBased family type is placed on the bottom face nearest to the click point.
            var faces = HostObjectUtils.GetBottomFaces(ceiling)
                .Select(reference => (Reference: reference, Face: (Face)ceiling.GetGeometryObjectFromReference(reference)))
                .Select(pair => (pair.Reference, pair.Face,
                                 Result: pair.Face.Project(point)))
                .Where(pair => pair.Result is not null && pair.Face.IsInside(pair.Result.UVPoint))
                .Select(pair => (pair.Reference,
                                 PointOnFace: pair.Result.XYZPoint,
                                 Normal: pair.Face.ComputeNormal(pair.Result.UVPoint)))
                .OrderBy(f => f.PointOnFace.DistanceTo(point))
                .ToArray();
            if (faces.Length == 0)
                throw new InvalidOperationException(
                    "The selected ceiling has no bottom face at the family insertion point.");

            var (faceReference, point2, outward) = faces[0];

            // A downward normal reverses the reference direction unless the family is always
            // vertical. With rotation 0 and a downward face normal, startPoint is (-1,0,0).
            double upDown = IsAlwaysVertical(symbol)
                ? 1
                : outward.Z < 0 ? -1 : 1;

            XYZ startPoint = new XYZ(
                upDown * Math.Cos(rotation),
                upDown * Math.Sin(rotation),
                0);

            FamilyInstance instance = document.Create.NewFamilyInstance(
                faceReference, point2, startPoint, symbol);

            Parameter levelReference = instance.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
            if (levelReference != null
                && !levelReference.IsReadOnly
                && levelReference.StorageType == StorageType.ElementId)
            {
                levelReference.Set(level.Id);
            }

            return instance;
        }

        /// <summary>
        /// A missing parameter gives null, which compares unequal to 1, so it counts as not always
        /// vertical.
        /// </summary>
        private static bool IsAlwaysVertical(FamilySymbol symbol) =>
            symbol.Family.get_Parameter(BuiltInParameter.FAMILY_ALWAYS_VERTICAL)?.AsInteger() == 1;

        /// <summary>
        /// Applies the requested mirroring and rotation to a placed instance: a work-plane-based
        /// family is only mirrored, a ceiling-hosted one is mirrored and rotated about its origin,
        /// and a wall-hosted one is flipped to the requested facing and hand.
        /// </summary>
        internal static void Orient(
            Document doc, FamilyInstance instance, FamilySymbol placed,
            double rotationZRadians, bool mirrored, Func<XYZ> fallbackOrigin)
        {
            // The work-plane-based check comes first, so these instances are never rotated here,
            // whatever their host.
            if (placed.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased)
                OrientWorkPlaneBased(doc, instance, mirrored, fallbackOrigin);
            else if (instance.Host is Ceiling)
                OrientOnCeiling(doc, instance, rotationZRadians, mirrored, fallbackOrigin);
            else
                OrientOnWall(doc, instance, rotationZRadians, mirrored, fallbackOrigin);
        }

        /// <summary>
        /// The fallback is called only when the instance has no point location.
        /// </summary>
        private static XYZ ResolveOrigin(FamilyInstance instance, Func<XYZ> fallbackOrigin) =>
            (instance.Location as LocationPoint)?.Point ?? fallbackOrigin();

        /// <summary>Mirrors the element once about its own origin, with the mirror plane's
        /// normal taken from the instance's <c>HandOrientation</c>; no copy is kept.</summary>
        private static void MirrorInPlace(Document doc, FamilyInstance instance, XYZ origin)
        {
            ElementTransformUtils.MirrorElements(
                doc,
                new[] { instance.Id },
                Plane.CreateByNormalAndOrigin(instance.HandOrientation, origin),
                false);
        }

        private static void OrientWorkPlaneBased(Document doc, FamilyInstance instance, bool mirrored,
            Func<XYZ> fallbackOrigin)
        {
            if (!mirrored) return;
            // Regenerating first makes HandOrientation match the placed geometry before the mirror
            // plane is built from it.
            doc.Regenerate(); // instance.HandOrientation is what the mirror plane is built from
            MirrorInPlace(doc, instance, ResolveOrigin(instance, fallbackOrigin));
        }

        private static void OrientOnCeiling(Document doc, FamilyInstance instance,
            double rotationZRadians, bool mirrored, Func<XYZ> fallbackOrigin)
        {
            bool needsRotation = Math.Abs(rotationZRadians) > 1e-9;
            if (!mirrored && !needsRotation)
                return;

            // Mirroring comes before rotation, so the mirror plane uses the hand orientation as
            // placed. The rotation then turns the element about a vertical axis through the same
            // origin.
            doc.Regenerate();
            XYZ origin = ResolveOrigin(instance, fallbackOrigin);

            if (mirrored)
                MirrorInPlace(doc, instance, origin);

            if (needsRotation)
                ElementTransformUtils.RotateElement(doc, instance.Id,
                    Line.CreateBound(origin, origin + XYZ.BasisZ), rotationZRadians);
        }

        private static void OrientOnWall(Document doc, FamilyInstance instance, double rotationZRadians,
            bool mirrored, Func<XYZ> fallbackOrigin)
        {
            doc.Regenerate(); // required before FacingOrientation gives a stable answer

            XYZ desiredFacing = new XYZ(-Math.Sin(rotationZRadians), Math.Cos(rotationZRadians), 0.0);
            // Flips only when the facing points more than 90° away from the target. A facing at
            // right angles to the target (dot near 0) is left alone. With rotation π the target is
            // (0,-1,0), so a facing of (0,1,0) gives -1 and is flipped.
            if (instance.FacingOrientation.DotProduct(desiredFacing) < -1e-6)
            {
                // Falls back to rotating PI about the element's own Z axis if the facing
                // cannot be flipped.
                bool flipped = instance.CanFlipFacing && instance.flipFacing();
                if (!flipped)
                {
                    XYZ origin = ResolveOrigin(instance, fallbackOrigin);

                    ElementTransformUtils.RotateElement(doc, instance.Id,
                        Line.CreateBound(origin, origin + XYZ.BasisZ), Math.PI);
                }

                // Regenerate before reading Mirrored.
                doc.Regenerate();
            }

            // flipHand is tried only when the mirrored state differs from the request. Mirroring
            // is used only when the hand cannot be flipped or the flip reports failure.
            if (instance.Mirrored != mirrored
                && !(instance.CanFlipHand && instance.flipHand()))
            {
                // The hand cannot be flipped, so the element is mirrored instead.
                MirrorInPlace(doc, instance, ResolveOrigin(instance, fallbackOrigin));
            }
        }
    }
}
