namespace RevitAddin.Core;

/// <summary>
/// A circle's content, used to recognise it across reads. Planar: center,
/// radius and facing. The coordinates round like a line's, so a hair's
/// breadth of drift cannot separate them; the normal is compared unsigned,
/// so a circle's orientation never breaks the match either. The center may
/// have 2 or 3 coordinates (a plan read drops its height).
/// </summary>
public static class CircleSignature
{
    public static double[] Of(double[] center, double radius, double[] normal)
    {
        ArgumentNullException.ThrowIfNull(center);
        ArgumentNullException.ThrowIfNull(normal);
        int coordinates = center.Length;
        // A plan read gives 6 values and a 3D read gives 7, so the two never match each other.
        if (coordinates is < 2 or > 3 || normal.Length != 3)
        {
            throw new ArgumentException(
                "A circle's center has 2 or 3 coordinates (a plan read drops its height); its normal has 3.");
        }
        // Written as a negation so a NaN radius is rejected too.
        if (!(radius > 0))
        {
            throw new ArgumentException(
                "A circle's radius is positive.", nameof(radius));
        }
        double length = Math.Sqrt(normal.Sum(component => component * component));
        if (length == 0)
        {
            throw new ArgumentException(
                "A circle's normal is not zero.", nameof(normal));
        }
        var unit = normal.Select(component => component / length).ToArray();
        // Negating when PointsTheOtherWay holds is what lets opposite facings share one signature.
        if (LineSignature.PointsTheOtherWay(unit))
        {
            unit = unit.Select(component => -component).ToArray();
        }
        // Order is center, radius, unit normal; center (1, 2), radius 0.5 gives [1, 2, 0.5, nx,
        // ny, nz], each rounded.
        var values = new List<double>();
        values.AddRange(center.Select(LineSignature.Round));
        values.Add(LineSignature.Round(radius));
        values.AddRange(unit.Select(LineSignature.Round));
        return values.ToArray();
    }
}
