/*
 * Configures a Revit view from a NativeDrawingSpec and then checks that Revit kept every requested
 * setting. Configure applies the name, an optional view template (either linked or copied once),
 * the scale, the plan view range, the crop box and, for section views, the near and far clip
 * offsets. It regenerates the document between stages so later reads see current values, and it
 * ends by calling Verify, which rereads the view and throws InvalidOperationException on any
 * mismatch. When a linked template controls scale, range or far clipping, Configure skips that
 * write and Verify rejects a conflicting result. Spec lengths are in meters and are converted to
 * feet.
 */
using Autodesk.Revit.DB;
using RevitAddin.Core;

namespace RevitAddin;

internal static class RevitDrawingViewSettings
{
    /// <summary>
    /// Scale can be held by any of these three parameters, so the template counts as controlling
    /// scale if any one of them is controlled.
    /// </summary>
    private static readonly long[] ScaleParamIds =
    {
        (long)BuiltInParameter.VIEW_SCALE,
        (long)BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC,
        (long)BuiltInParameter.VIEW_SCALE_PULLDOWN_IMPERIAL
    };

    /// <summary>
    /// A parameter counts as template-controlled only when it is in the template's parameter set
    /// and absent from its non-controlled set. Configure uses the three flags to skip writes the
    /// template would override.
    /// </summary>
    internal static (bool Scale, bool Range, bool FarClip) ControlledBy(View template)
    {
        HashSet<long> nonControlled = template.GetNonControlledTemplateParameterIds()
            .Select(id => id.Value)
            .ToHashSet();
        HashSet<long> templateParams = template.GetTemplateParameterIds()
            .Select(id => id.Value)
            .ToHashSet();
        bool scale = ScaleParamIds.Any(id => templateParams.Contains(id) && !nonControlled.Contains(id));
        bool range = templateParams.Contains((long)BuiltInParameter.PLAN_VIEW_RANGE)
            && !nonControlled.Contains((long)BuiltInParameter.PLAN_VIEW_RANGE);
        // Far clipping is judged by the active-far-bound parameter alone; the offset parameters
        // are not consulted.
        bool farClip = templateParams.Contains((long)BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR)
            && !nonControlled.Contains((long)BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR);
        return (scale, range, farClip);
    }

    internal static void Configure(
        Document document,
        View view,
        NativeDrawingSpec drawing)
    {
        view.Name = drawing.Name;
        bool templateControlsScale = false;
        bool templateControlsRange = false;
        bool templateControlsFarClip = false;
        // With no template id, all three flags stay false and every requested setting is written
        // directly.
        if (drawing.TemplateUniqueId is not null)
        {
            View template = RevitDrawingCreator.Require<View>(document, drawing.TemplateUniqueId);
            // Applying once copies the template's values without linking, so the flags stay false
            // and the view can still be overridden. A null ApplyTemplateOnce fails the == true
            // test and links the template.
            if (drawing.ApplyTemplateOnce == true)
            {
                view.ApplyViewTemplateParameters(template);
            }
            else
            {
                view.ViewTemplateId = template.Id;
                (templateControlsScale, templateControlsRange, templateControlsFarClip) =
                    ControlledBy(template);
            }

            // Regenerate so the template's values are in place before the scale comparison below.
            document.Regenerate();
        }

        if (drawing.Scale is int scale)
        {
            // A controlled scale is not written. A template scale of 100 with a request of 100
            // passes, but a request of 50 throws.
            if (templateControlsScale)
            {
                if (view.Scale != scale)
                {
                    throw new InvalidOperationException(
                        "The view template controls scale to a different value; omit scale or set apply_template_once=true.");
                }
            }
            else if (view.Scale != scale)
            {
                view.Scale = scale;
            }
        }

        // The range is only written on plans whose template does not own it; Verify still compares
        // it, so a conflicting template range is reported there.
        if (view is ViewPlan plan && drawing.ViewRange is DrawingViewRange range && !templateControlsRange)
        {
            SetRange(plan, range);
        }

        // Regenerate before cropping, because CropPoints reads the crop box transform and, for
        // sections, the view origin.
        document.Regenerate();
        // SetCrop and CropPoints dereference drawing.Crop with !, so the spec must carry a crop on
        // this path.
        SetCrop(view, drawing);
        // Near and far offsets apply only to section views that request both values.
        if (view is ViewSection && drawing.Crop is
            {
                Near: double near,
                Far: double far
            })
        {
            if (!templateControlsFarClip)
            {
                Parameter active = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR)
                    ?? throw new InvalidOperationException(
                        "This elevation cannot express a finite clipping depth.");
                // A zero value is treated as far clipping off, so it is set to 1. A read-only
                // parameter or a failed Set throws instead.
                if (active.AsInteger() == 0
                    && (active.IsReadOnly || !active.Set(1)))
                {
                    throw new InvalidOperationException(
                        "The native elevation's far clipping is controlled by its view template; omit near/far or set apply_template_once=true.");
                }
            }

            // Offsets are written even when the template controls far clipping; SetDouble throws
            // if a differing value cannot be set.
            SetDouble(view, BuiltInParameter.VIEWER_BOUND_OFFSET_TOP, near);
            SetDouble(view, BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, far);
        }

        // Regenerate so Verify reads the final state of the view.
        document.Regenerate();
        Verify(view, drawing);
    }

    /// <summary>
    /// Any difference from the spec throws. The checks cover the name, the active crop, the scale,
    /// the crop bounds, the plan range and, on sections, far clipping.
    /// </summary>
    internal static void Verify(View view, NativeDrawingSpec drawing)
    {
        if (view.Name != drawing.Name
            || !view.CropBoxActive
            || (drawing.Scale is int requestedScale
                && view.Scale != requestedScale))
        {
            throw new InvalidOperationException(
                "The native view or its template conflicts with the requested name, scale or crop.");
        }

        DrawingCrop? crop = drawing.Crop;
        using BoundingBoxXYZ box = view.CropBox;
        (XYZ minimum, XYZ maximum) = CropPoints(view, box, drawing);
        if (!Near(box.Min.X, minimum.X) || !Near(box.Min.Y, minimum.Y)
            || !Near(box.Max.X, maximum.X) || !Near(box.Max.Y, maximum.Y))
        {
            throw new InvalidOperationException(
                "The native view did not retain its requested crop bounds.");
        }

        if (view is ViewPlan plan && drawing.ViewRange is DrawingViewRange range)
        {
            using PlanViewRange actual = plan.GetViewRange();
            foreach ((PlanViewPlane plane, double meters) in Range(range))
            {
                // Each plane must be tied to the plan's own GenLevel and offset by the requested
                // meters in feet, within the 1e-7 tolerance.
                if (actual.GetLevelId(plane) != plan.GenLevel.Id
                    || !Near(actual.GetOffset(plane), RevitLengthUnits.ToFeet(meters)))
                {
                    throw new InvalidOperationException(
                        "The native plan or its template conflicts with the requested view range.");
                }
            }
        }

        if (view is ViewSection && crop?.Near is double near && crop.Far is double far)
        {
            int? farClipState = view
                .get_Parameter(BuiltInParameter.VIEWER_BOUND_ACTIVE_FAR)
                ?.AsInteger();
            // Only 1 or 2 count as active far clipping; 0 or a missing parameter fails.
            if (farClipState is not (1 or 2))
            {
                throw new InvalidOperationException(
                    "The native elevation or its template disables the requested far clipping.");
            }

            VerifyDouble(view, BuiltInParameter.VIEWER_BOUND_OFFSET_TOP, near);
            VerifyDouble(view, BuiltInParameter.VIEWER_BOUND_OFFSET_FAR, far);
        }
    }

    /// <summary>
    /// All four planes are measured from the plan's GenLevel. Changes to the retrieved range take
    /// effect only when SetViewRange is called.
    /// </summary>
    private static void SetRange(ViewPlan plan, DrawingViewRange requested)
    {
        using PlanViewRange range = plan.GetViewRange();
        foreach ((PlanViewPlane plane, double meters) in Range(requested))
        {
            range.SetLevelId(plane, plan.GenLevel.Id);
            range.SetOffset(plane, RevitLengthUnits.ToFeet(meters));
        }
        plan.SetViewRange(range);
    }

    /// <summary>
    /// SetRange and Verify share this fixed top, cut, bottom, depth order.
    /// </summary>
    private static (PlanViewPlane Plane, double Meters)[] Range(DrawingViewRange range) =>
        new[]
        {
            (PlanViewPlane.TopClipPlane, range.Top),
            (PlanViewPlane.CutPlane, range.Cut),
            (PlanViewPlane.BottomClipPlane, range.Bottom),
            (PlanViewPlane.ViewDepthPlane, range.Depth)
        };

    /// <summary>
    /// The crop is activated before the bounds are set, and Verify later requires CropBoxActive.
    /// </summary>
    private static void SetCrop(View view, NativeDrawingSpec drawing)
    {
        view.CropBoxActive = true;
        using BoundingBoxXYZ box = view.CropBox;
        (XYZ minimum, XYZ maximum) = CropPoints(view, box, drawing);
        box.Min = minimum;
        box.Max = maximum;
        view.CropBox = box;
    }

    /// <summary>
    /// Converts the crop rectangle from meters to the crop box's local coordinates. Plans use model
    /// X and Y about the zero origin. Sections use Z as up and Z × direction as right: for
    /// direction (0,1,0), right is (-1,0,0).
    /// </summary>
    private static (XYZ Minimum, XYZ Maximum) CropPoints(
        View view,
        BoundingBoxXYZ box,
        NativeDrawingSpec drawing)
    {
        DrawingCrop crop = drawing.Crop!;
        double xMin = RevitLengthUnits.ToFeet(crop.MinX);
        double yMin = RevitLengthUnits.ToFeet(crop.MinY);
        double xMax = RevitLengthUnits.ToFeet(crop.MaxX);
        double yMax = RevitLengthUnits.ToFeet(crop.MaxY);
        var origin = XYZ.Zero;
        XYZ right = XYZ.BasisX;
        XYZ up = XYZ.BasisY;
        if (view is ViewSection)
        {
            origin = drawing.Origin is null
                ? view.Origin
                : RevitDrawingCreator.Point(drawing.Origin);
            var requestedDirection = drawing.Direction is null
                ? view.ViewDirection
                : new XYZ(drawing.Direction.X, drawing.Direction.Y, drawing.Direction.Z);
            up = XYZ.BasisZ;
            right = up.CrossProduct(requestedDirection);
            // The origin must lie in the view's plane and in the crop box's plane along the
            // direction, and the view's up must be vertical. Otherwise the rectangle would be
            // measured in a different plane.
            if (!Near((origin - view.Origin).DotProduct(requestedDirection), 0d)
                || !Near((origin - box.Transform.Origin).DotProduct(requestedDirection), 0d)
                || !view.UpDirection.IsAlmostEqualTo(up))
            {
                throw new InvalidOperationException(
                    "The native elevation clipping plane differs from the requested origin and direction.");
            }
        }
        Transform inverse = box.Transform.Inverse;
        // All four corners go through the inverse transform because the box may be rotated. Their
        // per-axis minimum and maximum give the bounds in box space.
        XYZ[] corners =
        {
            inverse.OfPoint(origin + right * xMin + up * yMin),
            inverse.OfPoint(origin + right * xMin + up * yMax),
            inverse.OfPoint(origin + right * xMax + up * yMin),
            inverse.OfPoint(origin + right * xMax + up * yMax)
        };
        // The depth range (Z) is kept from the existing box and never changed here.
        return (
            new XYZ(
                corners.Min(point => point.X),
                corners.Min(point => point.Y),
                box.Min.Z),
            new XYZ(
                corners.Max(point => point.X),
                corners.Max(point => point.Y),
                box.Max.Z));
    }
    /// <summary>
    /// A missing parameter is accepted only for a zero depth. A value already within tolerance is
    /// left as is, and otherwise a read-only parameter or a failed Set throws.
    /// </summary>
    private static void SetDouble(View view, BuiltInParameter id, double meters)
    {
        Parameter? parameter = view.get_Parameter(id);
        double feet = RevitLengthUnits.ToFeet(meters);
        if (parameter is null)
        {
            if (meters == 0d)
            {
                return;
            }
            throw new InvalidOperationException(
                "This view cannot express the requested clipping depth.");
        }

        if (!Near(parameter.AsDouble(), feet)
            && (parameter.IsReadOnly || !parameter.Set(feet)))
        {
            throw new InvalidOperationException(
                "The native view clipping depth is controlled.");
        }
    }

    private static void VerifyDouble(View view, BuiltInParameter id, double meters)
    {
        Parameter? parameter = view.get_Parameter(id);
        // Mirrors SetDouble: a missing parameter passes only for zero, and a present one must
        // match within tolerance.
        if ((parameter is null && meters != 0d)
            || (parameter is not null && !Near(parameter.AsDouble(), RevitLengthUnits.ToFeet(meters))))
        {
            throw new InvalidOperationException(
                "The native view did not retain its requested clipping depth.");
        }
    }
    /// <summary>
    /// The absolute tolerance is 1e-7 in the units passed, which are feet for lengths.
    /// </summary>
    private static bool Near(double first, double second) =>
        Math.Abs(first - second) <= 1e-07;
}
