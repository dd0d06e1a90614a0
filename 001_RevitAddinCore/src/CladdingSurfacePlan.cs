using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace RevitAddin.Core;

/// <summary>
/// How a wall-hosted covering is placed in the host wall's frame (DESIGN §3.4): the finish wall runs parallel to the host's
/// location line, shifted out to the host's finish face plus the patch's normal offset and half the covering's thickness,
/// and is compared with an earlier write of the same covering within a shared tolerance.
/// </summary>
public static class CladdingSurfacePlan
{
    /// <summary>The covering's ends: butt joins at both ends of its wall (DESIGN §3.4).</summary>
    public const string HeldSquareEnd = "butt";

    /// <summary>How close two host measurements must be to count as the same: a micrometre.</summary>
    private const double SameMeters = 0.000001;

    /// <summary>The opening of every refusal to replace a native finish that is already there.</summary>
    public const string RetainedAsItIs =
        "the pinned, rehosted or unreadable native finish must be retained before applying this change";

    /// <summary>
    /// The reason given when a covering's host frame cannot be read.
    /// </summary>
    public const string HostFrameUnreadable = "it is unreadable: its host's frame cannot be read";

    /// <summary>
    /// The reason given when the covering's own wall frame cannot be read.
    /// </summary>
    public const string OwnFrameUnreadable = "it is unreadable: its own wall frame cannot be read";

    /// <summary>The measured patch carrying the cut opening ids of <paramref name="source"/>, where the two agree in face,
    /// column face, outline and openings; any other difference keeps <paramref name="measured"/> unchanged (DESIGN §3.6).</summary>
    public static WallCladdingPatchSpec RetainMeasuredCutEvidence(
        WallCladdingPatchSpec measured, WallCladdingPatchSpec source)
    {
        ArgumentNullException.ThrowIfNull(measured);
        // Openings are compared with start and bottom zeroed, so Normalize subtracts nothing and
        // the holes must agree in raw grid coordinates, as the outer rings do. A null source keeps
        // the measured patch.
        if (source is null || source.Face != measured.Face || source.ColumnFace != measured.ColumnFace
            || !RingsEqual(source.OuterRing, measured.OuterRing)
            || !HolesEqual(source with { StartDistanceMeters = 0, BottomOffsetMeters = 0 },
                measured with { StartDistanceMeters = 0, BottomOffsetMeters = 0 }))
        {
            return measured;
        }

        // Only the cut opening ids come from the source; every measured value stays as measured.
        return measured with { CutOpeningIds = source.CutOpeningIds };
    }

    /// <summary>
    /// The covering's held-back fields for a finish wall's held-back fields: only a held-back
    /// <see cref="HeldFields.BaseLevel"/> carries over, as a held-back <see cref="HeldFields.Level"/>.
    /// </summary>
    public static HeldFields CoveringHeldBack(HeldFields finishWallHeldBack)
    {
        return finishWallHeldBack.HasFlag(HeldFields.BaseLevel) ? HeldFields.Level : HeldFields.None;
    }

    /// <summary>
    /// The covering's finish wall on a host frame, or <c>null</c> where it cannot be built there.
    /// </summary>
    public static CreateWallCommand? Build(
        CreateWallHostedCoveringCommand command, WallPatchHostFrame host, double levelElevation, RevitName levelName)
    {
        return Plan(command, host, levelElevation, levelName).Command;
    }

    /// <summary>
    /// The finish wall, or the reason it cannot be built (DESIGN §3.6), so a refusal names what is wrong.
    /// </summary>
    public static (CreateWallCommand? Command, string? WhyNot) Plan(
        CreateWallHostedCoveringCommand command, WallPatchHostFrame host, double levelElevation, RevitName levelName)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(host);
        // An arced host's centerline is no straight host's: its own plan below (DESIGN §3.4).
        if (host.PointOnArcMeters is not null)
        {
            // An arced host goes to its own plan before any check below, so that plan makes its
            // own refusals, including one for a missing patch.
            return CircularCladdingSurfacePlan.Plan(command, host, levelElevation, levelName);
        }

        var patch = command.Patch;
        if (patch is null)
        {
            return (null, "it states no wall patch");
        }

        if (host.EllipseMeters is not null)
        {
            return (null, "its host is elliptical");
        }

        // A column-face patch needs a column-face host and a wall-face patch a wall-face host (DESIGN §3.3).
        if ((patch.ColumnFace is null) == host.IsColumnFace)
        {
            return (null, patch.ColumnFace is null
                ? "its host is not a straight wall face"
                : "its patch names a column face its host does not have");
        }

        // A patch cannot be built without its extent and its layers (DESIGN §10.3).
        if (WhyNoExtent(command, patch) is { } noExtent)
        {
            return (null, noExtent);
        }

        var vx = host.EndXMeters - host.StartXMeters;
        var vy = host.EndYMeters - host.StartYMeters;
        var length = Math.Sqrt(vx * vx + vy * vy);
        // A zero-length location line is refused here, before it is used as the divisor for the
        // unit direction below.
        if (length <= 0)
        {
            return (null, "its host's location line has no length");
        }

        // The finish face's distance out of the nominal location line (DESIGN §3.4). A column-face patch hugs its own
        // centerline (DESIGN §3.3), so there is no finish face to measure for it.
        var faceDistance = host.IsColumnFace ? 0 : FinishFaceDistance(host, patch.Face);
        // A non-finite distance means the face has no offset for this location line. It is refused
        // rather than building a wall at NaN.
        if (!double.IsFinite(faceDistance))
        {
            return (null, $"its face '{patch.Face}' has no offset from a host located by '{host.LocationLineRef}'");
        }

        // On the exterior face the covering lies further out past the finish face; on the interior face it lies toward
        // the other side.
        var sign = host.IsColumnFace || patch.Face == "exterior" ? 1 : -1;
        // faceDistance already carries its side, and the sign applies only to the patch offset and
        // half thickness. Example: exterior face 0.1, offset 0.02, thickness 0.03 gives 0.1 + 0.02
        // + 0.015 = 0.135. A column face always takes +1.
        var shift = faceDistance + sign * (patch.NormalOffsetMeters + command.ThicknessMeters / 2);

        // Along direction v is (vx, vy)/length and the normal is (-vy, vx)/length (DESIGN §0), and a flipped host mirrors
        // that normal.
        var flip = host.Flipped ? -1 : 1;
        // Example: host (0,0) to (4,0) with shift 0.135, not flipped: v = (1,0), normal = (0,1),
        // so x0 = 0 and y0 = 0.135.
        var x0 = host.StartXMeters - flip * (vy / length) * shift;
        var y0 = host.StartYMeters + flip * (vx / length) * shift;

        // The outline and openings are stated relative to the patch's start and bottom; a patch with neither states none.
        IReadOnlyList<PointXY>? outline = patch.Outline.Count > 0 || patch.Openings.Count > 0
            ? Normalize(patch.OuterRing, patch)
            : null;
        // The ends lie at the patch's start and end distances along v. Height is top minus bottom.
        // The base offset is relative to the level, e.g. base elevation 3 + base offset 0.1 +
        // bottom 0.5 - level 3 = 0.6.
        return (new CreateWallCommand(
            command.SourceName,
            x0 + vx / length * patch.StartDistanceMeters,
            y0 + vy / length * patch.StartDistanceMeters,
            x0 + vx / length * patch.EndDistanceMeters,
            y0 + vy / length * patch.EndDistanceMeters,
            levelElevation,
            patch.TopOffsetMeters - patch.BottomOffsetMeters,
            command.ThicknessMeters,
            patch.Face == "exterior",
            patch.Face,
            command.TypeName,
            FinishFlipped(host, patch.Face),
            host.BaseElevationMeters + host.BaseOffsetMeters + patch.BottomOffsetMeters - levelElevation,
            0.0,
            "wall_centerline",
            HeldSquareEnd,
            false,
            HeldSquareEnd,
            false,
            "",
            "",
            double.NaN,
            outline,
            command.Layers,
            (LevelRef)levelName,
            default(LevelRef),
            double.NaN,
            null,
            null,
            default(StatedShellCounts),
            null,
            new EquatableArray<WallPatchRing>(patch.Openings.Select(hole => new WallPatchRing(
                new EquatableArray<PointXY>(Normalize(hole.Vertices, patch)))).ToArray()),
            ""), null);
    }

    /// <summary>Whether the finish wall is flipped: the host's own flip, inverted for a finish on the interior face of a
    /// wall-face host.</summary>
    public static bool FinishFlipped(WallPatchHostFrame host, string face)
    {
        ArgumentNullException.ThrowIfNull(host);
        // A flip XOR: a flipped host with an interior wall-face finish gives an unflipped finish
        // wall, and a column face keeps the host's flip.
        return host.Flipped != (!host.IsColumnFace && face == "interior");
    }

    /// <summary>The finish face's distance out of the host's nominal location line (DESIGN §3.4).</summary>
    public static double FinishFaceDistance(WallPatchHostFrame host, string face)
    {
        ArgumentNullException.ThrowIfNull(host);
        // Each shell counted on the side it stands on, exterior shells first and then the interior shells (DESIGN §3.5).
        var core = CompoundStructurePlan.CoreBoundary(host.Layers, host.StatedCore, out _);
        // With no core boundary both counts are zero, so both shells sum to nothing.
        var exteriorShell = host.Layers.Take(core?.ExteriorShellLayers ?? 0).Sum(layer => layer.ThicknessMeters);
        // Skip drops all but the last InteriorShellLayers layers; with a count of 0 it skips every
        // layer and sums to zero.
        var interiorShell = host.Layers.Skip(host.Layers.Count - (core?.InteriorShellLayers ?? 0)).Sum(layer => layer.ThicknessMeters);
        return WallLocationLineMapping.FinishFaceOffset(
            WallLocationLineMapping.ToRevitIndex(host.LocationLineRef), host.ThicknessMeters, face,
            exteriorShell, interiorShell);
    }

    /// <summary>
    /// Whether a covering already written builds the same finish wall on the live host frame: both frames must build,
    /// their layers must match, and the built walls must agree coordinate by coordinate within the shared tolerance, with
    /// the same outline and openings (DESIGN §3.4).
    /// </summary>
    public static bool MatchesWritten(CreateWallHostedCoveringCommand? written, CreateWallHostedCoveringCommand live)
    {
        ArgumentNullException.ThrowIfNull(live);
        // A record without a host frame or patch never matches, so it is always treated as
        // changed.
        if (written?.HostFrame is not { } before || live.HostFrame is not { } now
            || written.Patch is not { } writtenPatch || live.Patch is not { } livePatch)
        {
            return false;
        }

        // Both frames must build; the layer stacks are compared verbatim.
        var previous = Build(written, before, 0, default);
        var current = Build(live, now, 0, default);
        if (previous is null || current is null || written.Layers != live.Layers)
        {
            return false;
        }

        double[] from = [previous.StartXMeters, previous.StartYMeters, previous.EndXMeters, previous.EndYMeters,
            previous.BaseOffsetMeters, previous.HeightMeters, previous.ThicknessMeters];
        double[] to = [current.StartXMeters, current.StartYMeters, current.EndXMeters, current.EndYMeters,
            current.BaseOffsetMeters, current.HeightMeters, current.ThicknessMeters];
        // Outline and openings are compared after each is normalized by its own patch. The patch's
        // position along the host is already checked through the built endpoints.
        return from.Zip(to).All(pair => Math.Abs(pair.First - pair.Second) <= SameMeters)
            && ArcPointsEqual(previous.PointOnArcMeters, current.PointOnArcMeters)
            && RingsEqual(Normalize(writtenPatch.OuterRing, writtenPatch), Normalize(livePatch.OuterRing, livePatch))
            && HolesEqual(writtenPatch, livePatch);
    }

    /// <summary>Two arc points within the shared tolerance, or both absent.</summary>
    private static bool ArcPointsEqual(PointXYZ? before, PointXYZ? actual)
    {
        // Both absent counts as equal; exactly one absent never does.
        return before is { X: var bx, Y: var by }
            ? actual is { X: var ax, Y: var ay }
                && Math.Abs(bx - ax) <= SameMeters && Math.Abs(by - ay) <= SameMeters
            : actual is null;
    }

    /// <summary>A ring measured from its patch's start and bottom, so two patches can be compared without the grid's origin
    /// meaning anything (DESIGN §3.4).</summary>
    private static IReadOnlyList<PointXY> Normalize(IReadOnlyList<PointXY> ring, WallCladdingPatchSpec patch)
    {
        // Example: point (1.5, 0.8) on a patch starting at 1.0 with bottom 0.5 becomes (0.5, 0.3).
        return ring.Select(point => new PointXY(
            point.X - patch.StartDistanceMeters, point.Y - patch.BottomOffsetMeters)).ToArray();
    }

    /// <summary>
    /// Order-free matching: duplicate openings each need their own partner, so two equal holes
    /// never pair with one.
    /// </summary>
    private static bool HolesEqual(WallCladdingPatchSpec before, WallCladdingPatchSpec actual)
    {
        // Each opening of the earlier patch consumes one matching opening of the other; none may be left over.
        var inactive = actual.Openings.Select(hole => Normalize(hole.Vertices, actual)).ToList();
        foreach (var hole in before.Openings)
        {
            var at = inactive.FindIndex(ring => RingsEqual(Normalize(hole.Vertices, before), ring));
            if (at < 0)
            {
                return false;
            }

            inactive.RemoveAt(at);
        }

        // Any opening left here means the second patch has more openings than the first.
        return inactive.Count == 0;
    }

    private static bool RingsEqual(IReadOnlyList<PointXY> a, IReadOnlyList<PointXY> b)
    {
        // A ring's walk may start anywhere and run either way round without changing the region it bounds, so the
        // compare accepts any rotation and either direction.
        return a.Count == b.Count && Enumerable.Range(0, b.Count).Any(start => new[] { -1, 1 }.Any(direction =>
            Enumerable.Range(0, a.Count).All(index =>
            {
                // Adding Count keeps the index non-negative for the backward walk, e.g. Count 4,
                // start 0, index 1, direction -1 gives (0 - 1 + 4) % 4 = 3.
                var other = b[(start + direction * index + b.Count) % b.Count];
                return Math.Abs(a[index].X - other.X) <= SameMeters
                    && Math.Abs(a[index].Y - other.Y) <= SameMeters;
            })));
    }

    /// <summary>A refusal to replace the native finish, with its reason (DESIGN §3.6).</summary>
    public static string KeptAsItIs(string why) => $"{RetainedAsItIs}: {why}";

    /// <summary>
    /// Whether a covering already there is refused replacement, with why (DESIGN §3.4, §3.6): a pinned element is never
    /// touched; one with no record of its last write is kept; one re-hosted to another wall since its last write is kept.
    /// </summary>
    public static bool KeepsAsItIs(
        bool pinned, [NotNullWhen(false)] CreateWallHostedCoveringCommand? written,
        CreateWallHostedCoveringCommand command, [NotNullWhen(true)] out string? why)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Pinned is checked first, so a pinned covering is refused even without a record. Reaching
        // the false return proves written is non-null, as NotNullWhen(false) states.
        if (pinned)
        {
            why = "it is pinned";
            return true;
        }

        if (written is null)
        {
            why = "Lanlafen AI holds no record of its last write";
            return true;
        }

        if (written.HostId != command.HostId)
        {
            why = $"its host in the design is '{command.HostId}', not '{written.HostId}' as last written";
            return true;
        }

        why = null;
        return false;
    }

    /// <summary>Why the covering cannot be built on a host frame, or <c>null</c> where it can (DESIGN §3.6).</summary>
    public static string? WhyNoBody(CreateWallHostedCoveringCommand command, WallPatchHostFrame host)
        => Plan(command, host, 0, default).WhyNot;

    /// <summary>Why the host wall in Revit does not carry the covering the design built, naming the host values that differ
    /// and where the finish wall would run on each host (DESIGN §3.4, §3.6); <c>null</c> where the design states no host
    /// frame or both hosts build the same finish wall.</summary>
    public static string? HostFrameDifference(CreateWallHostedCoveringCommand command, WallPatchHostFrame native)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(native);
        // The command is compared with itself on the native frame. Null means either no design
        // frame or both frames build the same wall within tolerance.
        if (command.HostFrame is not { } design || MatchesWritten(command, command with { HostFrame = native }))
        {
            return null;
        }

        // Where the design's own host cannot build the wall, that reason is given instead of a
        // list of differing values.
        if (WhyNoBody(command, design) is { } cannotBeBuilt)
        {
            return $"its finish wall cannot be built on the design's host: {cannotBeBuilt}";
        }

        // On a straight design host a missing patch has already returned above through WhyNoBody's
        // "states no wall patch".
        var values = DifferingHostValues(native, design, command.Patch!.Face);
        // Values can all agree within 1 µm each and still build different walls, e.g. through
        // layers that are not named because swapping them alone does not move the face.
        var named = values.Count == 0
            ? "the host wall in Revit differs from the design's, by no single value of more than 1 µm"
            : $"the host wall in Revit differs from the design's: {string.Join("; ", values)}";
        return $"{named}; the finish wall would run {Run(Build(command, native, 0, default))} on Revit's host "
            + $"and {Run(Build(command, design, 0, default))} on the design's";
    }

    /// <summary>Why a patch has no buildable extent: no layers or no thickness, an end not after its start, or a top not
    /// above its bottom; <c>null</c> where it has one.</summary>
    internal static string? WhyNoExtent(CreateWallHostedCoveringCommand command, WallCladdingPatchSpec patch)
    {
        // Checked in this order: layers and thickness, then length, then height. A refusal names
        // only the first failure.
        if (command.ThicknessMeters <= 0 || command.Layers.Count == 0)
        {
            return $"it states {command.Layers.Count} material layer(s) and a thickness of {Meters(command.ThicknessMeters)}";
        }

        // Equal start and end are refused as well, since the wall would have no length.
        if (patch.EndDistanceMeters <= patch.StartDistanceMeters)
        {
            return $"it ends at {Meters(patch.EndDistanceMeters)}, not after its start at {Meters(patch.StartDistanceMeters)}";
        }

        if (patch.TopOffsetMeters <= patch.BottomOffsetMeters)
        {
            return $"its top at {Meters(patch.TopOffsetMeters)} is not above its bottom at {Meters(patch.BottomOffsetMeters)}";
        }

        return null;
    }

    /// <summary>The values of the two walls that differ, each only where they do, so a refusal names what differs
    /// rather than both walls (DESIGN §3.6).</summary>
    private static List<string> DifferingHostValues(
        WallPatchHostFrame native, WallPatchHostFrame design, string face)
    {
        var values = new List<string>();
        void Differs(bool differs, string name, string inRevit, string inDesign)
        {
            if (differs)
            {
                values.Add($"{name} {inRevit} in Revit, {inDesign} in the design");
            }
        }

        Differs(!SamePoint(native.StartXMeters, native.StartYMeters, design.StartXMeters, design.StartYMeters),
            "start", Point(native.StartXMeters, native.StartYMeters), Point(design.StartXMeters, design.StartYMeters));
        Differs(!SamePoint(native.EndXMeters, native.EndYMeters, design.EndXMeters, design.EndYMeters),
            "end", Point(native.EndXMeters, native.EndYMeters), Point(design.EndXMeters, design.EndYMeters));
        Differs(!SameArcPoint(native.PointOnArcMeters, design.PointOnArcMeters), "arc point",
            ArcPoint(native.PointOnArcMeters), ArcPoint(design.PointOnArcMeters));
        Differs(!Same(native.ThicknessMeters, design.ThicknessMeters), "thickness",
            Meters(native.ThicknessMeters), Meters(design.ThicknessMeters));
        Differs(native.LocationLineRef != design.LocationLineRef, "location line",
            native.LocationLineRef, design.LocationLineRef);
        Differs(native.Flipped != design.Flipped, "flipped", Flag(native.Flipped), Flag(design.Flipped));

        // Base is compared as elevation plus offset, so a level change offset by an equal base
        // offset is not reported.
        var vertical = native.BaseElevationMeters + native.BaseOffsetMeters;
        var designVertical = design.BaseElevationMeters + design.BaseOffsetMeters;
        Differs(!Same(vertical, designVertical), "base", Meters(vertical), Meters(designVertical));

        // Layers and stated core shells are named only where swapping them moves the finish face (DESIGN §3.5).
        var beyondFace = !Same(FaceDistance(native, face),
            FaceDistance(native with { Layers = design.Layers, StatedCore = design.StatedCore }, face))
            || !Same(FaceDistance(design, face),
                FaceDistance(design with { Layers = native.Layers, StatedCore = native.StatedCore }, face));
        Differs(beyondFace && LayerStack(native) != LayerStack(design), "layers",
            LayerStack(native), LayerStack(design));
        Differs(beyondFace && native.StatedCore != design.StatedCore, "stated core shells",
            Shells(native.StatedCore), Shells(design.StatedCore));
        Differs(native.IsColumnFace != design.IsColumnFace, "column face",
            Flag(native.IsColumnFace), Flag(design.IsColumnFace));
        return values;
    }

    /// <summary>
    /// The tolerance is inclusive: a difference of exactly 1 µm still counts as the same.
    /// </summary>
    private static bool Same(double a, double b) => Math.Abs(a - b) <= SameMeters;

    private static bool SamePoint(double ax, double ay, double bx, double by)
        => Same(ax, bx) && Same(ay, by);

    private static bool SameArcPoint(PointXYZ? a, PointXYZ? b)
        => a is { X: var ax, Y: var ay }
            ? b is { X: var bx, Y: var by } && SamePoint(ax, ay, bx, by)
            : b is null;

    private static string Point(double x, double y) => $"({Number(x)}, {Number(y)})";

    private static string ArcPoint(PointXYZ? point) => point is null ? "none" : Point(point.Value.X, point.Value.Y);

    private static string LayerStack(WallPatchHostFrame host)
        => host.Layers.Count == 0 ? "none" : string.Join(" + ", host.Layers.Select(layer => $"{layer.Function} {Meters(layer.ThicknessMeters)}"));

    /// <summary>
    /// A null shell count is spelled "unstated" rather than zero.
    /// </summary>
    private static string Shells(StatedShellCounts core)
        => $"{core.Exterior?.ToString(CultureInfo.InvariantCulture) ?? "unstated"} exterior, {core.Interior?.ToString(CultureInfo.InvariantCulture) ?? "unstated"} interior";

    /// <summary>The face's distance out of the host's nominal location line, zero for a column face (DESIGN §3.4).</summary>
    private static double FaceDistance(WallPatchHostFrame host, string face)
    {
        return host.IsColumnFace ? 0 : FinishFaceDistance(host, face);
    }

    /// <summary>Where the finish wall runs, for a refusal to read: its start, its end and its bottom.</summary>
    private static string Run(CreateWallCommand? wall)
        => wall is not null
            ? $"{Point(wall.StartXMeters, wall.StartYMeters)}-{Point(wall.EndXMeters, wall.EndYMeters)} with its bottom at {Meters(wall.BaseOffsetMeters)}"
            : "nowhere";

    private static string Flag(bool value) => value ? "true" : "false";

    /// <summary>
    /// Six decimals at most, in invariant culture, with trailing zeros dropped: 1.23456789 prints
    /// as "1.234568" and 0.0000004 as "0".
    /// </summary>
    private static string Number(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>Metres in their short invariant spelling.</summary>
    internal static string Meters(double value) => $"{Number(value)} m";

    /// <summary>A check's refusal in one sentence (DESIGN §3.6): which check refused, then the measurement's own
    /// description, where there is one.</summary>
    public static string CreateCheckRefused(string check, CladdingBodyRefusal? body)
        => $"the Revit covering marker or construction did not match the authored patch: the {check} check refused it"
            + (body is null ? "" : $": {body.Describe()}");

    /// <summary>Why a covering is unreadable, from the measurement's own refusal where there is one.</summary>
    public static string WhyUnreadable(CladdingBodyRefusal? body)
        => $"it is unreadable: {body?.Describe() ?? "its geometry cannot be measured against its host"}";
}
