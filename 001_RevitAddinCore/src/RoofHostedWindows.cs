namespace RevitAddin.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// U and V must be held in ascending order, because the face anchors are sorted before they are
/// compared.
/// </summary>
public sealed record RoofGlazingStations(int? EdgeIndex, EquatableArray<double> U, EquatableArray<double> V)
{
    /// <summary>
    /// True when these stations are the sorted local anchors of <paramref name="face"/>.
    /// </summary>
    public bool Matches(RoofGlazingFacePlan face) =>
        EdgeIndex == face.EdgeIndex
        && Same(U, [.. face.UAnchorsMeters.Select(point => face.Local(point).X).Order()])
        && Same(V, [.. face.VAnchorsMeters.Select(point => face.Local(point).Y).Order()]);

    /// <summary>
    /// The count check is needed because Zip stops at the shorter list, so without it a matching
    /// prefix would pass. Each pair goes through SymbolParamPlan.Matches rather than ==.
    /// </summary>
    private static bool Same(IReadOnlyList<double> a, IReadOnlyList<double> b) =>
        a.Count == b.Count && a.Zip(b).All(pair => SymbolParamPlan.Matches(pair.First, pair.Second));

    /// <summary>
    /// True when <paramref name="stations"/> holds exactly one matching row for every face.
    /// </summary>
    public static bool Matches(IReadOnlyList<RoofGlazingStations>? stations, CreateRoofCommand command) =>
        stations is not null
            && stations.Count == command.GlazingFaces.Count
            && command.GlazingFaces.All(face => stations.SingleOrDefault(row => row.EdgeIndex == face.EdgeIndex)?.Matches(face) == true);
}

/// <summary>
/// Decides where a roof-hosted window — a skylight — goes and what is reported when it
/// cannot be placed.
/// </summary>
public static class RoofHostedWindowPlacement
{
    public const string EnvironmentVariable = "FENNORA_ROOF_HOSTED_WINDOWS_ENABLED";

    /// <summary>
    /// Field a held update is reported under, in place of the "create" field used for placement.
    /// </summary>
    public const string UpdateField = "roof_hosted_update";

    private const double MinimumAxisLength = 1e-9;

    /// <summary>
    /// The variable is read on every access, so nothing is cached here. An unset variable reaches
    /// IsEnabled as null.
    /// </summary>
    public static bool Enabled => DefaultEnabledFlag.IsEnabled(
        Environment.GetEnvironmentVariable(EnvironmentVariable));

    /// <summary>
    /// The unit width axis in the plane with normal <paramref name="normal"/> whose plan
    /// direction is at <paramref name="rotationRadians"/>.
    /// </summary>
    public static PointXYZ WidthAxis(double rotationRadians, PointXYZ normal)
    {
        // The axis's Z is solved by dividing by the normal's Z, so only an upward-facing plane is
        // accepted. A vertical or downward normal, or one with Z up to 1e-9, is refused.
        if (normal.Z <= MinimumAxisLength)
        {
            throw new ArgumentOutOfRangeException(nameof(normal), normal, "a roof plane's normal points up");
        }

        double cos = Math.Cos(rotationRadians);
        double sin = Math.Sin(rotationRadians);
        // Z is chosen so the axis is perpendicular to the normal: n.X·cos + n.Y·sin + n.Z·w = 0.
        double width = -(normal.X * cos + normal.Y * sin) / normal.Z;
        // Since cos² + sin² = 1, the length is at least 1 and the division is never by zero. For
        // example, rotation 0 and normal (0.6, 0, 0.8) give w = -0.75, length 1.25 and axis (0.8,
        // 0, -0.6).
        double length = Math.Sqrt((cos * cos) + (sin * sin) + (width * width));

        return new PointXYZ(cos / length, sin / length, width / length);
    }

    /// <summary>
    /// The canonical angle about <paramref name="normal"/> from the width axis to
    /// <paramref name="hand"/> projected onto the roof plane.
    /// </summary>
    public static double TurnAboutNormal(
        double rotationRadians,
        PointXYZ normal,
        PointXYZ hand,
        bool handFlipped = false)
    {
        // A flipped hand is taken as pointing the opposite way, a half turn.
        if (handFlipped)
        {
            hand = new PointXYZ(-hand.X, -hand.Y, -hand.Z);
        }

        // Expects a non-zero normal. The unit normal keeps the projection and the sign below
        // independent of its length.
        PointXYZ unitNormal = Unit(normal);
        PointXYZ width = WidthAxis(rotationRadians, unitNormal);
        // Subtracting the part along the normal leaves the hand's projection on the roof plane.
        double outOfPlane = Dot(hand, unitNormal);
        PointXYZ turned = new(
            hand.X - (outOfPlane * unitNormal.X),
            hand.Y - (outOfPlane * unitNormal.Y),
            hand.Z - (outOfPlane * unitNormal.Z));

        // A hand along the normal projects to almost nothing and has no direction in the plane.
        if (Length(turned) <= MinimumAxisLength)
        {
            throw new ArgumentOutOfRangeException(nameof(hand), hand, "the placed width axis is square to the roof plane");
        }

        // The sign of the sine comes from the order turned × width taken about the normal. atan2
        // with the cosine gives the full signed angle before it is made canonical.
        double cross = Dot(Cross(turned, width), unitNormal);
        return PlanRotation.Canonical(Math.Atan2(cross, Dot(turned, width)));
    }

    /// <summary>
    /// The reverse fields for what Revit reports: the position and, when the hand has a plan
    /// direction, its rotation.
    /// </summary>
    public static Dictionary<string, object?> ReverseFields(
        double xMeters,
        double yMeters,
        double handX,
        double handY,
        bool handFlipped)
    {
        // z is always 0; only the plan position is reported.
        Dictionary<string, object?> fields = new()
        {
            ["origin"] = new Dictionary<string, object?>
            {
                ["x"] = xMeters,
                ["y"] = yMeters,
                ["z"] = 0.0,
            },
        };

        // When the hand has no plan direction, the rotation key is left out rather than written as
        // null.
        if (PlanRotationOf(handX, handY, handFlipped) is { } rotation)
        {
            fields["rotation"] = rotation;
        }

        return fields;
    }

    /// <summary>
    /// The plan rotation of the reported width axis, which is what
    /// <see cref="ReverseFields"/> writes as <c>rotation</c>; null when the axis has no plan length.
    /// </summary>
    public static double? PlanRotationOf(double handX, double handY, bool handFlipped)
    {
        // Flipping negates both parts, a half turn in plan. For example, hand (0, 1) flipped gives
        // atan2(-1, 0) = -π/2 before it is made canonical.
        double x = handFlipped ? -handX : handX;
        double y = handFlipped ? -handY : handY;

        // A plan length of 1e-9 or less, as for a vertical hand, has no direction.
        return Math.Sqrt((x * x) + (y * y)) <= MinimumAxisLength
            ? null
            : PlanRotation.Canonical(Math.Atan2(y, x));
    }

    public static InapplicableIntent SwitchedOff(CreateOpeningCommand command) => Hold(
        command,
        $"not placed: roof-hosted window placement is switched off ({EnvironmentVariable})",
        $"Unset the switch to let Lanlafen AI place skylights; the window stays in the design and in its IFC export.");

    /// <summary>
    /// No loaded window family can be set on a roof.
    /// </summary>
    public static InapplicableIntent NoRoofHostedFamily(CreateOpeningCommand command, IReadOnlyList<string> setAside)
        => Hold(
            command,
            setAside.Count == 0
                ? "not placed: no Windows family is loaded"
                : "not placed: no loaded Windows family is roof-hosted (set aside: " + string.Join(", ", setAside) + ")",
            "Load a roof-hosted window (skylight) family; a wall window is never set on a roof.");

    /// <summary>
    /// An empty setAside means no window family is loaded at all and is reported as a missing
    /// family. Otherwise families exist but none is roof-hosted, which needs user input.
    /// </summary>
    public static (CreateResult Result, InapplicableIntent Intent) MissingFamily(
        CreateOpeningCommand command,
        IReadOnlyList<string> setAside)
        => LibraryFamilyMiss.Decide(
            command,
            false,
            (setAside.Count == 0 ? CreateResult.DeferredMissingFamily : CreateResult.DeferredNeedsUserInput,
             NoRoofHostedFamily(command, setAside)));

    /// <summary>
    /// The family does not cut its roof host.
    /// </summary>
    public static InapplicableIntent LeavesRoofUncut(CreateOpeningCommand command, string family) => Hold(
        command,
        $"not placed: family '{family}' does not cut its roof host",
        "Load a roof-hosted window family that cuts its host; Lanlafen AI does not cut a skylight's roof separately.");

    /// <summary>
    /// Revit left the window off its rotation about the roof by <paramref name="missRadians"/>.
    /// </summary>
    public static InapplicableIntent RotationMissed(CreateOpeningCommand command, double missRadians) => Hold(
        command,
        $"not placed: Revit left the window {missRadians:F6} rad off its rotation about the roof",
        "Check that the family can rotate in its roof plane.");

    /// <summary>
    /// A roof-hosted window is not updated in place.
    /// </summary>
    public static InapplicableIntent UpdateNotWritten(CreateOpeningCommand command) => Hold(
        command,
        UpdateField,
        "not updated: Lanlafen AI does not yet update a roof-hosted window in place",
        "Edit the window in Revit; that edit reaches the design. Lanlafen AI keeps the existing window while this update is unsupported.");

    /// <summary>
    /// Placement failures are reported under "create", and only UpdateNotWritten names another
    /// field. The message is the source name, the actual text and then the remediation.
    /// </summary>
    private static InapplicableIntent Hold(CreateOpeningCommand command, string actual, string remediation)
        => Hold(command, "create", actual, remediation);

    private static InapplicableIntent Hold(
        CreateOpeningCommand command,
        string field,
        string actual,
        string remediation)
        => new(
            command.SourceName,
            field,
            $"a window hosted by roof '{command.HostId}'",
            actual,
            $"{command.SourceName}: {actual}. {remediation}",
            "high");

    private static double Dot(PointXYZ a, PointXYZ b) => (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);

    private static PointXYZ Cross(PointXYZ a, PointXYZ b) => new(
        (a.Y * b.Z) - (a.Z * b.Y),
        (a.Z * b.X) - (a.X * b.Z),
        (a.X * b.Y) - (a.Y * b.X));

    private static double Length(PointXYZ a) => Math.Sqrt(Dot(a, a));

    private static PointXYZ Unit(PointXYZ a)
    {
        double length = Length(a);

        return new PointXYZ(a.X / length, a.Y / length, a.Z / length);
    }
}

/// <summary>
/// Marks windows whose host is a commanded roof as roof-hosted.
/// </summary>
public static class RoofHostedWindows
{
    public static List<IElementCommand> Attach(
        IReadOnlyList<IElementCommand> commands,
        RevitAddin.Core.Wire.ModelSnapshot model)
    {
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(model);

        // Roof keys hold both the roof commands' source names and the IFC global ids of model
        // entities with those names, so a window may name its host either way.
        HashSet<string> roofKeys = RoofKeys(commands, model);

        // With no roof commands, every command comes back unchanged in a new list.
        if (roofKeys.Count == 0)
        {
            return [.. commands];
        }

        Dictionary<string, IElementCommand> walls = WallPatchHostFrames.CommandsByHostKey(commands, model);

        // Only matching windows change, and only their HostKind. Every other command keeps its
        // place in the order.
        return
        [
            .. commands.Select(command =>
                command is CreateOpeningCommand window
                    && window.IsWindow
                    && roofKeys.Contains(window.HostId)
                    // A host key that resolves to a wall command keeps its window a wall window.
                    && !(walls.TryGetValue(window.HostId, out IElementCommand? host) && host is CreateWallCommand)
                    ? window with
                    { HostKind = "roof" }
                    : command),
        ];
    }

    private static HashSet<string> RoofKeys(
        IReadOnlyList<IElementCommand> commands,
        RevitAddin.Core.Wire.ModelSnapshot model)
    {
        // Ordinal comparison, so names match case-sensitively.
        HashSet<string> names = new(
            commands.OfType<CreateRoofCommand>().Select(roof => roof.SourceName),
            StringComparer.Ordinal);

        HashSet<string> keys = new(names, StringComparer.Ordinal);

        // Without roof commands, the model's entities are never scanned.
        if (names.Count == 0)
        {
            return keys;
        }

        foreach (RevitAddin.Core.Wire.WireEntity entity in model.Entities)
        {
            // An entity without a name or an IFC global id adds no key.
            if (entity.Name is { } name
                && names.Contains(name)
                && ForwardTranslator.TryGetIfcGlobalId(entity) is { } globalId)
            {
                keys.Add(globalId);
            }
        }

        return keys;
    }
}
