/*
 * Gates native drawing creation. Refusal checks the publication and the model's activity state,
 * and Validate checks the drawing specification itself. Both return null to allow and a
 * human-readable reason to refuse, and each stops at the first failing check. Validate runs the
 * shared source and purpose check, then dispatches on Kind to one per-kind rule; plans and
 * elevations first pass the shared view rule in View. The records at the end carry the publication
 * identity, the request together with its JSON settings, and the permit.
 */
namespace RevitAddin.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

public static partial class NativeDrawingPolicy
{
    public static string? Validate(NativeDrawingSpec drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        // The common identity check runs before kind dispatch, so a drawing lacking SourceId or
        // Purpose is refused with that message even when its Kind is unknown.
        if (ValidateCommon(drawing) is { } common) return common;
        return drawing.Kind switch
        {
            "floor_plan" or "ceiling_plan" => Plan(drawing), "elevation" => Elevation(drawing), "three_d_view" => ThreeD(drawing), "text_note" => TextNote(drawing),
            "tag" => Tag(drawing), "dimension" => Dimension(drawing), "sheet" => Sheet(drawing), "viewport" or "schedule_placement" => Placement(drawing),
            _ => "This native drawing kind is not supported."
        };
    }

    /// <summary>
    /// Every drawing names the element that owns it and its purpose, within the same 256 limit as
    /// the publication's identities.
    /// </summary>
    private static string? ValidateCommon(NativeDrawingSpec drawing)
        => Text(drawing.SourceId, 256) && Text(drawing.Purpose, 256)
            ? null : "A native drawing requires a source identity and a purpose.";

    /// <summary>
    /// Text is capped at 4000 characters. Origin must be present and finite, and each coordinate is
    /// limited to ±1,000,000.
    /// </summary>
    private static string? TextNote(NativeDrawingSpec drawing)
        => drawing.ViewUniqueId is not null && drawing.TextTypeUniqueId is not null && Text(drawing.Text, 4000) && FinitePoint(drawing.Origin)
            ? null : "A text note requires native view and text type identities, finite project position and bounded text.";

    private static string? Tag(NativeDrawingSpec drawing)
        => drawing.ViewUniqueId is not null && drawing.TagTypeUniqueId is not null && drawing.TargetUniqueId is not null && FinitePoint(drawing.Origin)
            ? null : "A tag requires native view, tag type, target element identities and a finite project position.";

    private static string? Sheet(NativeDrawingSpec drawing)
        => Text(drawing.Name, 250) && Text(drawing.SheetNumber, 250) && drawing.TitleBlockTypeUniqueId is not null
            ? null : "A sheet requires name, number and a loaded titleblock type identity.";

    /// <summary>
    /// Paper coordinates are bounded to ±100 in X and Y, far tighter than the ±1,000,000 model
    /// bound. Point's Z is not checked.
    /// </summary>
    private static string? Placement(NativeDrawingSpec drawing)
        => drawing.ViewUniqueId is not null && drawing.SheetUniqueId is not null && drawing.Point is { } p && Finite(p.X, 100) && Finite(p.Y, 100)
            ? null : "A placement requires native sheet/view identities and a finite paper position in meters.";

    /// <summary>
    /// Returns null only when every gate passes, checked in this order: a complete identity with a
    /// non-negative revision, a match with the current accepted publication, completed
    /// verification, then an idle, unheld model with no unread human edits.
    /// </summary>
    public static string? Refusal(
        NativeDrawingPublication requested,
        NativeDrawingPublication? accepted,
        NativeDrawingActivity activity,
        bool completeNativeAcceptance)
    {
        ArgumentNullException.ThrowIfNull(requested);
        ArgumentNullException.ThrowIfNull(activity);
        if (!Text(requested.ProjectId, 256) || !Text(requested.BranchId, 256)
            || !Text(requested.BaseHash, 256) || !Text(requested.OperationId, 256)
            || requested.ContentRevision < 0)
            return "A complete verified publication is required.";
        // Records compare by value, so every field must match, ContentRevision included. A null
        // accepted publication never equals requested and is refused here.
        if (accepted != requested || activity.CurrentPublication != requested)
            return "The requested publication is not the current accepted native design.";
        if (!completeNativeAcceptance) return "The native design has not completed verification.";
        if (activity.Busy) return "Native model work must settle before drawing creation.";
        if (activity.Held) return "Native changes are currently held.";
        return activity.HumanEditsUnread
            ? "Native human changes must be read before drawing creation."
            : null;
    }

    /// <summary>
    /// A view counts as template-controlled only when a template identity is given and
    /// ApplyTemplateOnce is null or false. A one-time template application does not exempt the view
    /// from explicit settings.
    /// </summary>
    private static bool TemplateBound(NativeDrawingSpec drawing) => drawing.TemplateUniqueId is not null && drawing.ApplyTemplateOnce != true;

    private static string? Plan(NativeDrawingSpec drawing)
    {
        if (View(drawing) is { } known) return known;
        if (drawing.LevelUniqueId is null) return "A plan requires an explicit native level identity.";
        // A missing view range is allowed only under a bound template. Otherwise the heights must
        // satisfy top >= cut >= bottom, and floor plans also need bottom >= depth. For example, 3,
        // 1.2, 0 and -1 pass; a ceiling plan skips the depth comparison.
        switch (drawing.ViewRange)
        {
            case null when TemplateBound(drawing):
                break;
            case { Top: var top, Cut: var cut, Bottom: var bottom, Depth: var depth }
                when Finite(top, 1_000_000) && Finite(cut, 1_000_000) && Finite(bottom, 1_000_000) && Finite(depth, 1_000_000) &&
                     top >= cut && cut >= bottom && (drawing.Kind != "floor_plan" || bottom >= depth):
                break;
            default:
                return "The plan requires an ordered finite view range relative to its level.";
        }

        return null;
    }

    private static string? Elevation(NativeDrawingSpec drawing)
    {
        if (View(drawing) is { } known) return known;
        if (drawing.HostPlanUniqueId is null)
            return "An elevation requires an explicit hosting plan.";
        // A marker identity takes priority: the elevation then needs only a slot from 0 to 3, and
        // origin and direction are not required. Without a marker, it needs a finite origin and a
        // non-null direction.
        switch (drawing)
        {
            case { MarkerUniqueId: not null }:
                if (drawing.MarkerSlot is not { } marker || marker is < 0 or > 3)
                    return "A shared-marker elevation requires marker_slot 0..3.";
                break;
            case { Origin: var origin, Direction: not null } when FinitePoint(origin):
                break;
            default:
                return "An elevation requires an explicit hosting plan, finite marker origin and direction.";
        }

        // Applies in both cases whenever a direction is supplied. Z must be within 1e-8 of zero
        // and X²+Y² within 1e-6 of 1, so (0.6, 0.8, 0) passes while (1, 1, 0) does not.
        if (drawing.Direction is { } direction
            && (!FinitePoint(direction) || Math.Abs(direction.Z) > 1e-8 || Math.Abs(direction.X * direction.X + direction.Y * direction.Y - 1d) > 1e-6))
            return "An elevation requires a horizontal unit view direction.";

        // View has already required the planar crop bounds, so this adds only depth clipping. Both
        // depths may be omitted under a bound template; otherwise near must be at least zero and
        // far strictly greater.
        return drawing.Crop switch
        {
            { Near: null, Far: null } when TemplateBound(drawing) => null,
            { Near: { } near, Far: { } far } when Finite(near, 1_000_000) && Finite(far, 1_000_000) && near >= 0 && far > near => null,
            _ => "An elevation requires finite ordered near and far clip depths."
        };
    }

    private static string? ThreeD(NativeDrawingSpec drawing)
    {
        if (!Text(drawing.Name, 250) || drawing.ViewTypeUniqueId is null)
            return "A 3D view requires a name and explicit native 3D view family type.";
        // For a number this pattern can never match, because no value is both below 1 and above
        // 10000. It therefore only refuses a missing scale when no template is bound; the next
        // check enforces the range.
        if (TemplateBound(drawing) is not true && drawing.Scale is not >= 1 and not <= 10000)
            return "A 3D view requires a scale between 1 and 10000 when not template-controlled.";
        // The section box is checked before the camera, and the first non-null message from either
        // is returned.
        return drawing.Scale is not (null or >= 1 and <= 10000)
        ? "A 3D view requires a scale between 1 and 10000 when not template-controlled."
        : ThreeDSectionBox(drawing.SectionBox) ?? ThreeDCamera(drawing.Eye, drawing.Direction);
    }

    /// <summary>
    /// An absent section box is accepted. A present one needs every bound finite and each maximum
    /// strictly above its minimum, so a flat box is refused.
    /// </summary>
    private static string? ThreeDSectionBox(DrawingBox3? sectionBox)
        => sectionBox switch
        {
            { MinX: var lowX, MinY: var lowY, MinZ: var lowZ, MaxX: var highX, MaxY: var highY, MaxZ: var highZ }
                when Finite(lowX, 1_000_000) && Finite(lowY, 1_000_000) && Finite(lowZ, 1_000_000) &&
                     Finite(highX, 1_000_000) && Finite(highY, 1_000_000) && Finite(highZ, 1_000_000) &&
                     highX > lowX && highY > lowY && highZ > lowZ => null,
            null => null,
            _ => "A 3D section box requires finite positive bounds."
        };

    private static string? ThreeDCamera(DrawingPoint3? eye, DrawingPoint3? direction)
    {
        // Cases are tried in order. Neither value given reaches default and passes, while exactly
        // one given is refused. The direction tolerance of 0.0001 on the squared length is looser
        // than the elevation's 1e-6.
        switch (eye, direction)
        {
            case (null, not null) or (not null, null):
                return "3D eye and direction must be provided together.";
            case ({ } point, _) when !FinitePoint(point):
                return "3D eye must be finite.";
            case (_, { } ray) when !FinitePoint(ray) || Math.Abs(ray.X * ray.X + ray.Y * ray.Y + ray.Z * ray.Z - 1d) > 0.0001:
                return "3D direction must be a unit vector.";
            default:
                return null;
        }
    }

    private static string? Dimension(NativeDrawingSpec drawing)
    {
        if (drawing.ViewUniqueId is null || drawing.DimensionTypeUniqueId is null || drawing.ReferenceUniqueIds is not { Count: >= 2 } || !FinitePoint(drawing.Origin) || !FinitePoint(drawing.LineEnd))
            return "A dimension requires view, dimension type, 2+ references, and finite origin/line_end.";
        double dx = drawing.Origin!.X - drawing.LineEnd!.X, dy = drawing.Origin.Y - drawing.LineEnd.Y, dz = drawing.Origin.Z - drawing.LineEnd.Z;
        // A squared-length threshold of 1e-8 means the two points must be more than 0.0001 apart.
        // Shared or coincident points are refused.
        return dx * dx + dy * dy + dz * dz > 0.00000001 ? null : "A dimension requires distinct origin and line_end.";
    }

    /// <summary>
    /// Shared by plans and elevations before their own rules run. It requires a crop with finite
    /// MinX, MinY, MaxX and MaxY and a positive width and height, so a null crop is refused even
    /// under a template.
    /// </summary>
    private static string? View(NativeDrawingSpec drawing)
    {
        if (!Text(drawing.Name, 250) || drawing.ViewTypeUniqueId is null)
            return "A drawing view requires a name, explicit native view type and scale between 1 and 10000.";
        if (TemplateBound(drawing) is not true && drawing.Scale is not >= 1 and not <= 10000)
            return "A drawing view requires a name, explicit native view type and scale between 1 and 10000.";
        return drawing.Scale is not (null or >= 1 and <= 10000)
        ? "A drawing view requires a name, explicit native view type and scale between 1 and 10000."
        : drawing.Crop switch
        {
            { MinX: var lowX, MinY: var lowY, MaxX: var highX, MaxY: var highY } crop
                when Finite(lowX, 1_000_000) && Finite(lowY, 1_000_000) && Finite(highX, 1_000_000) && Finite(highY, 1_000_000) &&
                     highX > lowX && highY > lowY => null,
            _ => "A view requires finite crop bounds with positive width and height."
        };
    }

    private static bool FinitePoint(DrawingPoint3? point) => point is not null && Finite(point.X) && Finite(point.Y) && Finite(point.Z);
    /// <summary>
    /// Whitespace-only strings count as missing. The limit counts UTF-16 code units.
    /// </summary>
    private static bool Text(string? value, int limit) => !string.IsNullOrWhiteSpace(value) && value.Length <= limit;
    /// <summary>
    /// Infinities and NaN fail. Values within the limit pass, endpoints included.
    /// </summary>
    private static bool Finite(double value, double limit = 1_000_000) => double.IsFinite(value) && Math.Abs(value) <= limit;
}

public sealed record NativeDrawingPublication(string ProjectId, string BranchId, string BaseHash, string OperationId, long ContentRevision);

public sealed record NativeDrawingRequest(NativeDrawingPublication Publication, NativeDrawingSpec Drawing)
{
    /// <summary>
    /// A single shared instance. Members map to snake_case names, such as ViewUniqueId to
    /// view_unique_id, and an unknown JSON member makes deserialization fail.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
}

/// <summary>
/// JsonRequired makes deserialization fail when prior_attempt is absent, instead of quietly
/// defaulting to false.
/// </summary>
public sealed record NativeDrawingPermit(
    NativeDrawingPublication Publication,
    NativeDrawingSpec Drawing,
    string AttemptId,
    string RequestDigest,
    [property: JsonRequired] bool PriorAttempt,
    string ExpectedNativeUniqueId);
