/*
 * Holds the nested helper types that `RevitNativePreservation` uses for rail recovery: a
 * JSON-serialized observation record, an oriented plane frame compared within tolerances, and an
 * index of string-id relations. `RailPathIndex` keeps each relation as two dictionaries, one for
 * each direction. Its lookups go from a rail through its main paths to that path's planes, curves
 * or datums, and its uniqueness checks require a one-to-one rail/path link.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;

namespace RevitAddin;

internal sealed partial class RevitNativePreservation
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    private sealed partial record RecoveryObservation(
        [property: JsonPropertyName("profile")] string Profile,
        [property: JsonPropertyName("state")] IReadOnlyDictionary<string, JsonElement> State,
        [property: JsonPropertyName("phases")] IReadOnlyList<string> Phases,
        [property: JsonPropertyName("joins")] IReadOnlyList<bool> Joins,
        [property: JsonPropertyName("joinedAtEnds")]
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        IReadOnlyList<IReadOnlyList<string>>? JoinedAtEnds = null);

    /// <summary>
    /// A plane placed at one end of a rail, flagged by `End`, with its origin and three direction
    /// vectors.
    /// </summary>
    private sealed record RailPlaneFrame(
        bool End,
        XYZ Origin,
        XYZ Normal,
        XYZ X,
        XYZ Y)
    {
        /// <summary>
        /// `End` must be equal, the origins must lie within a fixed distance tolerance, and each
        /// vector is compared with Revit's default `IsAlmostEqualTo` tolerance.
        /// </summary>
        internal bool Matches(RailPlaneFrame actual)
            => End == actual.End
                && Origin.DistanceTo(actual.Origin) <= 0.003280839895013123
                && Normal.IsAlmostEqualTo(actual.Normal)
                && X.IsAlmostEqualTo(actual.X)
                && Y.IsAlmostEqualTo(actual.Y);
    }

    private sealed class RailPathIndex
    {
        /// <summary>
        /// `MainPaths` maps a rail uid to its path uids, and `Owners` maps a path uid back to its
        /// rails. The pairs below follow the same forward and reverse pattern, all using
        /// case-sensitive ordinal keys.
        /// </summary>
        internal Dictionary<string, HashSet<string>> MainPaths { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, HashSet<string>> Owners { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, HashSet<string>> PlanePaths { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, HashSet<string>> PathPlanes { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, HashSet<string>> CurvePaths { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, HashSet<string>> PathCurves { get; } = new(StringComparer.Ordinal);

        internal Dictionary<string, HashSet<string>> DatumPaths { get; } = new(StringComparer.Ordinal);
        internal Dictionary<string, HashSet<string>> PathDatums { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// An unknown rail, or a path with no datums, adds nothing. `SelectMany` does not remove
        /// duplicates, so a datum shared by two of the rail's paths is yielded twice.
        /// </summary>
        internal IEnumerable<string> DatumsOf(string railUid)
            => MainPaths.GetValueOrDefault(railUid)?.SelectMany(path => PathDatums.GetValueOrDefault(path) ?? []) ?? [];

        /// <summary>
        /// The datum must sit on exactly one path, and that path must be the rail's only path and
        /// be owned by that rail alone.
        /// </summary>
        internal bool IsUniqueDatum(string railUid, string datumUid)
            => DatumPaths.TryGetValue(datumUid, out var paths)
                && paths.Count == 1
                && IsUnique(railUid, paths.Single());

        internal IEnumerable<string> PlanesOf(string railUid)
            => MainPaths.GetValueOrDefault(railUid)?.SelectMany(path => PathPlanes.GetValueOrDefault(path) ?? []) ?? [];

        internal IEnumerable<string> CurvesOf(string railUid)
            => MainPaths.GetValueOrDefault(railUid)?.SelectMany(path => PathCurves.GetValueOrDefault(path) ?? []) ?? [];

        internal bool IsUniqueCurve(string railUid, string curveUid)
            => CurvePaths.TryGetValue(curveUid, out var paths)
                && paths.Count == 1
                && IsUnique(railUid, paths.Single());

        internal bool IsUniquePlane(string railUid, string planeUid)
            => PlanePaths.TryGetValue(planeUid, out var paths)
                && paths.Count == 1
                && IsUnique(railUid, paths.Single());

        /// <summary>
        /// For example, rail R with main paths {P} and P owned by {R} is true. Adding a second
        /// owner or a second main path makes it false.
        /// </summary>
        internal bool IsUnique(string railUid, string pathUid)
            => MainPaths.TryGetValue(railUid, out var mains)
                && mains.Count == 1
                && mains.Contains(pathUid)
                && Owners.TryGetValue(pathUid, out var owners)
                && owners.Count == 1
                && owners.Contains(railUid);
    }
}
