using System.Text.Json;

namespace RevitAddin.Core;

/// <summary>
/// A value read back from Revit in its canonical JSON form, and when two such readings say the
/// same: numbers within a micrometre, strings and booleans exactly, objects by their members and
/// arrays element by element.
/// </summary>
public static class ReverseReadValue
{
    /// <summary>Two numbers closer than this count as the same reading.</summary>
    public const double NumberTolerance = 1e-6;

    /// <summary>
    /// The canonical JSON of a read value; false for a value JSON cannot carry (a non-finite number,
    /// an unserializable object).
    /// </summary>
    public static bool TryCanonical(object? value, out JsonElement canonical)
    {
        try
        {
            canonical = value is JsonElement element
                ? element.Clone()
                : JsonSerializer.SerializeToElement(value, value?.GetType() ?? typeof(object));
            return true;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or InvalidOperationException or JsonException)
        {
            canonical = default;
            return false;
        }
    }

    /// <summary>Whether two canonical readings of <paramref name="field"/> say the same.</summary>
    public static bool Equivalent(string field, JsonElement a, JsonElement b)
    {
        if (a.ValueKind == JsonValueKind.Number && b.ValueKind == JsonValueKind.Number)
            return Math.Abs(a.GetDouble() - b.GetDouble()) <= NumberTolerance;
        if (a.ValueKind != b.ValueKind) return false;
        return a.ValueKind switch
        {
            JsonValueKind.String => string.Equals(a.GetString(), b.GetString(), StringComparison.Ordinal),
            JsonValueKind.Object => a.EnumerateObject().Count() == b.EnumerateObject().Count()
                && a.EnumerateObject().All(property =>
                    b.TryGetProperty(property.Name, out var other) && Equivalent(field, property.Value, other)),
            JsonValueKind.Array => a.GetArrayLength() == b.GetArrayLength()
                && a.EnumerateArray().Zip(b.EnumerateArray()).All(pair => Equivalent(field, pair.First, pair.Second)),
            // true, false, null and undefined are equal by kind alone.
            _ => true,
        };
    }

    /// <summary>
    /// The x, y and z of a canonical point object; z may be absent and reads as zero. False when
    /// x or y is missing or a coordinate is not a number.
    /// </summary>
    public static bool TryPoint(JsonElement value, out (double, double, double) coordinates)
    {
        coordinates = default;
        if (value.ValueKind != JsonValueKind.Object
            || !Number(value, "x", out double x)
            || !Number(value, "y", out double y))
            return false;
        double z = 0d;
        if (value.TryGetProperty("z", out _) && !Number(value, "z", out z)) return false;
        coordinates = (x, y, z);
        return true;
    }

    private static bool Number(JsonElement value, string name, out double number)
    {
        number = 0d;
        return value.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.Number
            && property.TryGetDouble(out number);
    }
}
