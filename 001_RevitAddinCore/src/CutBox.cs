/*
 * Models an axis-aligned box and checks whether two boxes agree on all six bounds within a
 * tolerance. Encode writes it as six semicolon-separated invariant-culture numbers, and Decode
 * reads that form back into a box, or returns null.
 */
namespace RevitAddin.Core;

public readonly record struct CutBox(double MinX, double MinY, double MinZ, double MaxX, double MaxY, double MaxZ)
{
    public static CutBox Of(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Min and max are swapped per axis, so Of(5, 0, 0, 1, 2, 3) gives MinX 1 and MaxX 5.
        return new CutBox(Math.Min(x0, x1), Math.Min(y0, y1), Math.Min(z0, z1), Math.Max(x0, x1), Math.Max(y0, y1), Math.Max(z0, z1));
    }

    /// <param name="noise">The tolerance each bound may differ by and still match.</param>
    public bool Matches(CutBox other, double noise) =>
        Math.Abs(MinX - other.MinX) <= noise &&
        Math.Abs(MinY - other.MinY) <= noise &&
        Math.Abs(MinZ - other.MinZ) <= noise &&
        Math.Abs(MaxX - other.MaxX) <= noise &&
        Math.Abs(MaxY - other.MaxY) <= noise &&
        Math.Abs(MaxZ - other.MaxZ) <= noise;

    // Six invariant-culture round-trip floating point fields, separated by semicolons.
    public string Encode() => string.Join(";", new[] { MinX, MinY, MinZ, MaxX, MaxY, MaxZ }.Select(value => value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));

    public static CutBox? Decode(string? text)
    {
        var parts = text?.Split(';') ?? [];
        var values = new double[6];
        // The loop runs only on exactly six fields; null text becomes an empty array, fails the
        // count, and ends in null below.
        for (var i = 0; i < parts.Length && parts.Length == 6; i++)
        {
            if (!double.TryParse(parts[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out values[i])) return null;
        }
        // Decoding goes through Of, so swapped stored corners come back ordered.
        return parts.Length == 6 ? Of(values[0], values[1], values[2], values[3], values[4], values[5]) : null;
    }
}
