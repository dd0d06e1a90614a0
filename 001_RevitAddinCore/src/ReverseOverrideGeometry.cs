using System.Globalization;

namespace RevitAddin.Core;

/// <summary>
/// The coordinate half of the corrected-override display: a location line's end point, or a location or origin point, rendered in
/// metres as-is. Callers fall back on an unrenderable value.
/// </summary>
public static class ReverseOverrideGeometry
{
    /// <summary>The coordinate's display text, or empty for anything but a coordinate-bearing field — the caller renders the fallback on empty.</summary>
    public static string Format(ChangedField change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // A location_line without an "end" map does not match the next branch either, so it
        // renders empty.
        if (change.Field == "location_line" && AsMap(change.Value) is { } placement
            && AsMap(Get(placement, "end")) is { } end)
            return $"end=({Coord(end, "x")},{Coord(end, "y")},{Coord(end, "z")})";
        return (change.Field is "location" or "origin") && AsMap(change.Value) is { } pointly
            ? $"loc=({Coord(pointly, "x")},{Coord(pointly, "y")},{Coord(pointly, "z")})"
            : string.Empty;
    }

    private static IReadOnlyDictionary<string, object?>? AsMap(object? value) => value as IReadOnlyDictionary<string, object?>;
    private static object? Get(IReadOnlyDictionary<string, object?> map, string key) => map.TryGetValue(key, out var value) ? value : null;
    /// <summary>
    /// Only a boxed double renders; a missing or non-double axis shows "?". F3 with the invariant
    /// culture turns 1.23456 into "1.235", with a dot in every locale.
    /// </summary>
    private static string Coord(IReadOnlyDictionary<string, object?> map, string axis) =>
        Get(map, axis) is double meters ? meters.ToString("F3", CultureInfo.InvariantCulture) : "?";
}
