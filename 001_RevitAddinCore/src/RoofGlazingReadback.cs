/*
 * Reconciles curtain grids read back from a model against the planned roof glazing faces, then
 * turns the reconciled grid stations into override rows and compares reverse-read evidence. Match
 * assigns each observed grid to exactly one face plane and converts its lines into sorted U and V
 * stations in face-local coordinates. Any ambiguity refuses the whole read with an empty match
 * list rather than a partial result. Overrides consumes stations such as those Match produces, one
 * per accepted face edge index.
 */
using System.Text.Json;

namespace RevitAddin.Core;

public sealed record RoofGlazingLine(
    PointXYZ Start,
    PointXYZ End,
    bool NativeU,
    bool HasSkippedSegments);

public sealed record RoofGlazingGridObservation(
    int GridIndex,
    EquatableArray<PointXYZ> ReferencePoints,
    EquatableArray<RoofGlazingLine> Lines,
    bool HasPhysicalBody,
    int? MullionCount = null,
    int? PanelCount = null);

public sealed record RoofGlazingGridMatch(int GridIndex, int FaceIndex, RoofGlazingStations Stations);

public sealed record RoofGlazingGridRead(IReadOnlyList<RoofGlazingGridMatch> Matches, string? Refusal);

public static class RoofGlazingReadback
{
    public const string ReverseField = "family_type_sloped_glazing";
    /// <summary>
    /// Shared by the axis-alignment test and the coincident-line test, so two stations 0.00005 m
    /// apart count as one.
    /// </summary>
    private const double ToleranceMeters = 1e-4;

    public static RoofGlazingGridRead Match(
        IReadOnlyList<RoofGlazingGridObservation> grids,
        IReadOnlyList<RoofGlazingFacePlan> faces)
    {
        var matches = new List<RoofGlazingGridMatch>();
        foreach (var grid in grids)
        {
            // A skipped grid is never matched, so if a face still needs it, the final count check
            // refuses.
            if (!grid.HasPhysicalBody && grid.Lines.Count == 0) continue;
            var candidates = Enumerable.Range(0, faces.Count)
                .Where(index => faces[index].ContainsPlane(grid.ReferencePoints)).ToArray();
            // The refusal covers two cases: a grid that fits zero or several planes, and a grid
            // whose single face an earlier grid already claimed.
            if (candidates.Length != 1 || matches.Any(match => match.FaceIndex == candidates[0]))
                return new(Array.Empty<RoofGlazingGridMatch>(),
                    "A native curtain grid does not map to exactly one roof face.");

            var faceIndex = candidates[0];
            var face = faces[faceIndex];
            var orientation = RoofGlazingOrientation.Of(face);
            var us = new List<double>();
            var vs = new List<double>();
            foreach (var line in grid.Lines)
            {
                var a = face.Local(line.Start);
                var b = face.Local(line.End);
                var nativeU = orientation.MapLineDirection(line.NativeU);
                // A U line must keep local Y within tolerance while X changes, and a V line the
                // reverse. A diagonal line fails both tests.
                var uDirected = nativeU
                    ? Near(a.Y, b.Y) && !Near(a.X, b.X)
                    : Near(a.X, b.X) && !Near(a.Y, b.Y);
                if (line.HasSkippedSegments || !uDirected || !face.ContainsPlane(new[]
                    { line.Start, line.End, line.Start }))
                    return new(Array.Empty<RoofGlazingGridMatch>(),
                        "A roof grid has skewed lines or removed segments that the design cannot represent.");
                // A U line's near-constant Y becomes a V station. For example, endpoint Y values
                // 2.0 and 2.00004 give a station at 2.00002.
                if (nativeU) vs.Add((a.Y + b.Y) / 2);
                else us.Add((a.X + b.X) / 2);
            }
            us.Sort();
            vs.Sort();
            // The lists must be sorted first, because Duplicates only compares neighbours.
            if (Duplicates(us) || Duplicates(vs))
                return new(Array.Empty<RoofGlazingGridMatch>(),
                    "A roof face has coincident grid lines.");
            var live = new RoofGlazingStations(face.EdgeIndex, new EquatableArray<double>(us.ToArray()),
                new EquatableArray<double>(vs.ToArray()));
            // `&&` binds tighter than `||`, so a count mismatch only refuses when the stations
            // agree with the plan. A null observed count differs from any planned count.
            if (live.Matches(face)
                && (face.MullionCount is { } mullions && grid.MullionCount != mullions
                    || face.PanelCount is { } panels && grid.PanelCount != panels))
                return new(Array.Empty<RoofGlazingGridMatch>(),
                    $"Roof face {face.EdgeIndex} has physical mullions {grid.MullionCount}/{face.MullionCount} and panels {grid.PanelCount}/{face.PanelCount}; missing or extra parts cannot be represented.");
            matches.Add(new(grid.GridIndex, faceIndex, live));
        }
        // Each face can be matched at most once, so equal counts mean every face received a grid.
        return matches.Count != faces.Count
            ? new(Array.Empty<RoofGlazingGridMatch>(),
                "A resolved roof face has no native curtain grid.")
            : new(matches, null);
    }

    /// <summary>
    /// Each accepted face needs exactly one live row with the same edge index, or Single throws.
    /// Rows are emitted only for faces with an explicit override or with stations that differ from
    /// the plan.
    /// </summary>
    public static IReadOnlyList<Dictionary<string, object?>> Overrides(
        IReadOnlyList<RoofGlazingStations> live,
        CreateRoofCommand accepted)
        => accepted.GlazingFaces
            .Select(face => (Face: face, Live: live.Single(row => row.EdgeIndex == face.EdgeIndex)))
            .Where(pair => pair.Face.HasGridOverride || !pair.Live.Matches(pair.Face))
            .Select(pair => new Dictionary<string, object?>
            {
                ["edge_index"] = pair.Face.EdgeIndex,
                ["grid"] = new Dictionary<string, object?>
                {
                    ["u_positions"] = pair.Live.U.Select(LengthValue).ToArray(),
                    ["v_positions"] = pair.Live.V.Select(LengthValue).ToArray(),
                },
            }).ToArray();

    /// <summary>
    /// JsonDocument.Parse throws on malformed evidence. If current has neither glazing field, the
    /// result is true whenever the evidence has the reverse field.
    /// </summary>
    public static bool SameGlazingRead(string evidence, IReadOnlyList<ChangedField> current)
    {
        using var document = JsonDocument.Parse(evidence);
        if (!document.RootElement.TryGetProperty(ReverseField, out _)) return false;
        foreach (var field in current.Where(
            field => field.Field is ReverseField or "grid_overrides"))
        {
            if (!document.RootElement.TryGetProperty(field.Field, out var previous)
                || !ReverseReadValue.TryCanonical(field.Value, out var value)
                || !ReverseReadValue.Equivalent(field.Field, previous, value)) return false;
        }
        return true;
    }

    private static Dictionary<string, double> LengthValue(double meters)
        => new() { ["value"] = meters };

    private static bool Near(double a, double b) => Math.Abs(a - b) <= ToleranceMeters;

    /// <summary>
    /// Math.Max keeps the range empty for zero or one value, so no index goes below zero.
    /// </summary>
    private static bool Duplicates(IReadOnlyList<double> values)
        => Enumerable.Range(1, Math.Max(0, values.Count - 1)).Any(index => Near(values[index], values[index - 1]));
}
