namespace RevitAddin.Core;

/// <summary>
/// The shape of one footing type's native associated family type: its name, family, type name, and
/// the sizes the footing authored.
/// </summary>
public static class FootingTypeAssociation
{
    /// <summary>
    /// The native description for one footing type. The type name is pinned to the footing type's
    /// name.
    /// </summary>
    public static Dictionary<string, object?> Build(
        string name,
        string familyName,
        double? widthMeters,
        double? depthMeters)
    {
        var association = new Dictionary<string, object?>
        {
            ["name"] = name,
            ["family"] = familyName,
            ["type_name"] = name,
        };

        // Only a size the footing authored: a missing or non-positive length is not a size, and
        // its keyword is left out.
        if (widthMeters is double width && width > 0d)
        {
            association["width"] = width;
        }

        if (depthMeters is double dp && dp > 0d)
        {
            association["depth"] = dp;
        }

        // Name, family and type_name are always present, so the result has three to five entries.
        // A NaN size fails the positive test and is left out like a missing one.
        return association;
    }
}
