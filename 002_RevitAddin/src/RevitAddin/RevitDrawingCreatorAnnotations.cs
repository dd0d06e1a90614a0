/*
 * Builds native 3D views, tags and linear dimensions from a drawing spec, then checks that Revit
 * kept what was asked. CreateThreeD applies the template, scale, section box and camera in that
 * order, regenerates, and hands the result to VerifyThreeD, which throws on any mismatch.
 * CreateDimension turns each referenced element into a Reference chosen by the dimension line's
 * direction: datum planes first, then family center references, then faces or lines from view
 * geometry. The remaining helpers convert sheet, title block and viewport extents from feet to
 * DrawingBox2 values and test containment with a small tolerance.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

/// <summary>Creates and confirms 3D views, tags, and dimensions.</summary>
internal static class RevitDrawingCreatorAnnotations
{
    internal static (Element Artifact, Element[] Children) CreateThreeD(Document document, NativeDrawingSpec drawing)
    {
        var threeDType = RevitDrawingCreator.Require<ViewFamilyType>(document, drawing.ViewTypeUniqueId);
        var view3d = View3D.CreateIsometric(document, threeDType.Id);
        view3d.Name = drawing.Name;
        // The template goes on before the scale, because a template that controls scale decides
        // whether the requested scale may be set at all.
        var templateOwnsScale = ApplyThreeDTemplate(document, view3d, drawing);
        ApplyThreeDScale(view3d, drawing.Scale, templateOwnsScale);
        ApplyThreeDSectionBox(view3d, drawing.SectionBox);
        ApplyThreeDOrientation(view3d, drawing.Eye, drawing.Direction);
        // Regeneration comes before verification so that the values read back reflect the template
        // and the settings just applied.
        document.Regenerate();
        VerifyThreeD(view3d, drawing);
        return (view3d, []);
    }

    private static bool ApplyThreeDTemplate(Document document, View3D view3d, NativeDrawingSpec drawing)
    {
        if (drawing.TemplateUniqueId is null)
            return false;
        var template = RevitDrawingCreator.Require<View>(document, drawing.TemplateUniqueId);
        var controlsScale = false;
        // Applying once copies the template's parameters without linking it, so the view's scale
        // stays free; only a linked template is asked whether it controls scale.
        if (drawing.ApplyTemplateOnce == true)
            view3d.ApplyViewTemplateParameters(template);
        else
        {
            view3d.ViewTemplateId = template.Id;
            controlsScale = RevitDrawingViewSettings.ControlledBy(template).Scale;
        }
        document.Regenerate();
        return controlsScale;
    }

    private static void ApplyThreeDScale(View3D view3d, int? requestedScale, bool controlsScale)
    {
        if (requestedScale is not { } scale)
            return;
        if (controlsScale)
        {
            // A controlling template cannot be overridden, so a differing value is an error rather
            // than a silent change.
            if (view3d.Scale != scale)
                throw new InvalidOperationException("The view template controls scale to a different value; omit scale or set apply_template_once=true.");
            return;
        }
        if (view3d.Scale != scale) view3d.Scale = scale;
    }

    private static void ApplyThreeDSectionBox(View3D view3d, DrawingBox3? sectionBox)
    {
        if (sectionBox is not { } box)
            return;
        view3d.IsSectionBoxActive = true;
        // Spec coordinates are converted to Revit's internal feet before the box is set.
        view3d.SetSectionBox(new BoundingBoxXYZ
        {
            Min = new XYZ(RevitLengthUnits.ToFeet(box.MinX), RevitLengthUnits.ToFeet(box.MinY), RevitLengthUnits.ToFeet(box.MinZ)),
            Max = new XYZ(RevitLengthUnits.ToFeet(box.MaxX), RevitLengthUnits.ToFeet(box.MaxY), RevitLengthUnits.ToFeet(box.MaxZ)),
        });
    }

    private static void ApplyThreeDOrientation(View3D view3d, DrawingPoint3? eye, DrawingPoint3? dir)
    {
        if (eye is null || dir is null)
            return;
        var direction = new XYZ(dir.X, dir.Y, dir.Z).Normalize();
        // With a look direction almost vertical, BasisZ as the up hint would make the cross
        // product nearly zero. Example: direction (0,0,-1) has |dot| = 1 > 0.99, so up is BasisY;
        // right = (0,0,-1)×(0,1,0) = (1,0,0), and upVector = (1,0,0)×(0,0,-1) = (0,1,0).
        var up = Math.Abs(direction.DotProduct(XYZ.BasisZ)) > 0.99 ? XYZ.BasisY : XYZ.BasisZ;
        var right = direction.CrossProduct(up).Normalize();
        var upVector = right.CrossProduct(direction).Normalize();
        view3d.SetOrientation(new ViewOrientation3D(RevitDrawingCreator.Point(eye), upVector, direction));
    }

    internal static void VerifyThreeD(View3D view3d, NativeDrawingSpec drawing)
    {
        // A scale is checked only when one was requested; a null requested scale always passes.
        if (view3d.Name != drawing.Name || drawing.Scale is { } scale && view3d.Scale != scale)
            throw new InvalidOperationException("The native 3D view or its template conflicts with the requested name or scale.");
        if (drawing.SectionBox is { } box)
            VerifyThreeDSectionBox(view3d, box);
        if (drawing.Eye is { } eye && drawing.Direction is { } direction)
            VerifyThreeDOrientation(view3d, eye, direction);
    }

    private static void VerifyThreeDSectionBox(View3D view3d, DrawingBox3 box)
    {
        if (!view3d.IsSectionBoxActive)
            throw new InvalidOperationException("The native 3D view did not retain its requested section box.");
        using var native = view3d.GetSectionBox();
        // The section box is stored in its own local frame, so both corners are mapped through its
        // Transform before they are compared with the requested model coordinates.
        var min = native.Transform.OfPoint(native.Min);
        var max = native.Transform.OfPoint(native.Max);
        var expectedMin = new XYZ(RevitLengthUnits.ToFeet(box.MinX), RevitLengthUnits.ToFeet(box.MinY), RevitLengthUnits.ToFeet(box.MinZ));
        var expectedMax = new XYZ(RevitLengthUnits.ToFeet(box.MaxX), RevitLengthUnits.ToFeet(box.MaxY), RevitLengthUnits.ToFeet(box.MaxZ));
        // The tolerance is 0.0002 ft per corner, measured as straight-line distance.
        if (min.DistanceTo(expectedMin) > 0.0002 || max.DistanceTo(expectedMax) > 0.0002)
            throw new InvalidOperationException("The native 3D view did not retain its requested section box bounds.");
    }

    private static void VerifyThreeDOrientation(View3D view3d, DrawingPoint3 eye, DrawingPoint3 dir)
    {
        var orientation = view3d.GetOrientation();
        var expectedEye = RevitDrawingCreator.Point(eye);
        var expectedDirection = new XYZ(dir.X, dir.Y, dir.Z).Normalize();
        // The eye must lie within 0.0001 ft, and a dot product of at least 0.999 lets the forward
        // direction differ by about 2.6 degrees.
        if (orientation.EyePosition.DistanceTo(expectedEye) > 0.0001
            || orientation.ForwardDirection.Normalize().DotProduct(expectedDirection) < 0.999)
            throw new InvalidOperationException("The native 3D view did not retain its requested camera orientation.");
    }

    internal static (Element Artifact, Element[] Children) CreateTag(Document document, NativeDrawingSpec drawing)
    {
        var view = RevitDrawingCreator.Require<View>(document, drawing.ViewUniqueId);
        var tagType = RevitDrawingCreator.Require<FamilySymbol>(document, drawing.TagTypeUniqueId);
        // A family symbol must be active before an instance of it can be placed.
        if (!tagType.IsActive) tagType.Activate();
        var target = RevitDrawingCreator.Require<Element>(document, drawing.TargetUniqueId);
        var point = RevitDrawingCreator.Point(drawing.Origin);
        if (target is Autodesk.Revit.DB.Architecture.Room room)
        {
            // Room tags take a 2D UV point, so the Z of the origin is dropped here.
            var roomTag = document.Create.NewRoomTag(new LinkElementId(room.Id), new UV(point.X, point.Y), view.Id) ?? throw new InvalidOperationException("Revit refused to create the room tag in this view.");
            if (roomTag.RoomTagType.Id != tagType.Id)
            {
                roomTag.ChangeTypeId(tagType.Id);
            }
            // The type is checked again after ChangeTypeId, so a type change that did not take
            // effect still ends in an error.
            if (roomTag.RoomTagType.Id != tagType.Id)
            {
                throw new InvalidOperationException("Revit refused to assign the requested room tag type.");
            }
            return (roomTag, Array.Empty<Element>());
        }
        // Every non-room target gets an independent tag, with no leader unless Leader is true.
        var tag = IndependentTag.Create(document, tagType.Id, view.Id, new Reference(target), drawing.Leader ?? false, TagOrientation.Horizontal, point);
        return (tag, []);
    }

    internal static (Element Artifact, Element[] Children) CreateDimension(Document document, NativeDrawingSpec drawing)
    {
        var view = RevitDrawingCreator.Require<View>(document, drawing.ViewUniqueId);
        var dimType = RevitDrawingCreator.Require<DimensionType>(document, drawing.DimensionTypeUniqueId);
        var line = Line.CreateBound(RevitDrawingCreator.Point(drawing.Origin), RevitDrawingCreator.Point(drawing.LineEnd));
        var lineDir = line.Direction;
        var refs = new ReferenceArray();
        // References are appended in the order of ReferenceUniqueIds, and the first element
        // without a usable reference stops the whole dimension.
        foreach (var uid in drawing.ReferenceUniqueIds)
        {
            var elem = RevitDrawingCreator.Require<Element>(document, uid);
            var reference = ResolveDimensionReference(elem, view, lineDir)
                ?? throw new InvalidOperationException($"Element '{elem.Name}' ({uid}) provides no dimensionable reference in this view.");
            refs.Append(reference);
        }
        var dim = document.Create.NewDimension(view, line, refs, dimType) ?? throw new InvalidOperationException("Revit refused to create the linear dimension.");
        return (dim, Array.Empty<Element>());
    }

    private static Reference? ResolveDimensionReference(Element element, View view, XYZ lineDir)
    {
        // Datum planes can be referenced directly, without a geometry search.
        if (element is DatumPlane plane)
            return new Reference(plane);
        if (element is FamilyInstance fi)
        {
            // A line closer to the facing direction than to the hand direction measures across the
            // front/back reference, any other across the left/right one; a missing one falls to the
            // geometry search.
            var familyReference = Math.Abs(fi.HandOrientation.DotProduct(lineDir)) < Math.Abs(fi.FacingOrientation.DotProduct(lineDir))
                ? CenterReference(fi, FamilyInstanceReferenceType.CenterFrontBack)
                : CenterReference(fi, FamilyInstanceReferenceType.CenterLeftRight);
            if (familyReference is not null) return familyReference;
        }
        // ComputeReferences is needed for faces and lines to carry references; non-visible objects
        // are included so that hidden reference geometry can be found, and the view limits the
        // search to what this view generates.
        var options = new Options { ComputeReferences = true, IncludeNonVisibleObjects = true, View = view };
        using var geom = element.get_Geometry(options);
        // Without geometry in this view the element has no reference, and the caller throws.
        return geom is null ? null : ResolveGeometryReference(geom, lineDir);
    }

    private static Reference? CenterReference(FamilyInstance fi, FamilyInstanceReferenceType type)
    {
        var references = fi.GetReferences(type);
        return references.Count > 0 ? references[0] : null;
    }

    private static Reference? ResolveGeometryReference(GeometryElement geom, XYZ lineDir)
    {
        // Only top-level objects are examined, and the first match in geometry order wins.
        foreach (var obj in geom)
        {
            if (obj is Solid s)
            {
                var face = FindAlignedPlanarFace(s, lineDir);
                if (face is not null) return face;
            }
            // A line counts only when it is nearly perpendicular to the dimension line (|dot| <
            // 0.1), so it can act as a measured edge.
            if (obj is Line l && l.Reference is not null && Math.Abs(l.Direction.DotProduct(lineDir)) < 0.1)
                return l.Reference;
        }
        return null;
    }

    private static Reference? FindAlignedPlanarFace(Solid solid, XYZ lineDir)
    {
        foreach (var f in solid.Faces)
        {
            // A face qualifies when its normal lies within about 25.8 degrees of the line (|dot| >
            // 0.9), either way along it, so the dimension measures across that face.
            if (f is PlanarFace pf && pf.Reference is not null && Math.Abs(pf.FaceNormal.DotProduct(lineDir)) > 0.9)
                return pf.Reference;
        }
        return null;
    }

    internal static DrawingBox2? SheetBoundsOf(Document document, ViewSheet sheet)
    {
        // The sheet's first dependent title block sets the bounds, and its bounding box is taken
        // in the sheet's view.
        var titleBlock = sheet.GetDependentElements(new ElementCategoryFilter(BuiltInCategory.OST_TitleBlocks))
            .Select(document.GetElement)
            .FirstOrDefault();
        using var box = titleBlock?.get_BoundingBox(sheet);
        if (box is not null)
            return new DrawingBox2(
                RevitLengthUnits.ToMeters(box.Min.X), RevitLengthUnits.ToMeters(box.Min.Y),
                RevitLengthUnits.ToMeters(box.Max.X), RevitLengthUnits.ToMeters(box.Max.Y));
        // Without a title block box, the sheet's UV outline is used, and null comes back when that
        // is missing too.
        var outline = sheet.Outline;
        return outline is null ? null : new DrawingBox2(
            RevitLengthUnits.ToMeters(outline.Min.U), RevitLengthUnits.ToMeters(outline.Min.V),
            RevitLengthUnits.ToMeters(outline.Max.U), RevitLengthUnits.ToMeters(outline.Max.V));
    }

    internal static DrawingBox2 ViewportBoundsOf(Viewport viewport)
    {
        var outline = viewport.GetBoxOutline();
        return new(
            RevitLengthUnits.ToMeters(outline.MinimumPoint.X), RevitLengthUnits.ToMeters(outline.MinimumPoint.Y),
            RevitLengthUnits.ToMeters(outline.MaximumPoint.X), RevitLengthUnits.ToMeters(outline.MaximumPoint.Y));
    }

    /// <summary>
    /// The default tolerance is 2 mm. Example: inner.MinX = -0.001 against outer.MinX = 0 is not
    /// less than -0.002, so it still counts as inside.
    /// </summary>
    internal static bool IsOutOfBounds(DrawingBox2 inner, DrawingBox2 outer, double toleranceMeters = 0.002) =>
        inner.MinX < outer.MinX - toleranceMeters || inner.MinY < outer.MinY - toleranceMeters
        || inner.MaxX > outer.MaxX + toleranceMeters || inner.MaxY > outer.MaxY + toleranceMeters;
}
