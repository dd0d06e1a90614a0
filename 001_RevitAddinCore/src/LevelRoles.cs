namespace RevitAddin.Core;

/// <summary>
/// The vocabulary that pairs an elevation property with its level name property by their shared
/// role.
/// </summary>
public static class LevelRoles
{
    /// <summary>The naming suffix of a level reference property, e.g. LevelName.</summary>
    private const string ReferenceSuffix = "LevelName";

    /// <summary>The suffix of a level elevation property, e.g. LevelElevationMeters.</summary>
    private const string ElevationSuffix = "ElevationMeters";

    /// <summary>The role a level reference property names, e.g. LevelName -> Level.</summary>
    public static string OfReference(string propertyName) =>
        propertyName.EndsWith(ReferenceSuffix, StringComparison.Ordinal)
            ? propertyName[..^ReferenceSuffix.Length]
            : propertyName;

    /// <summary>The role a level elevation property carries, e.g. LevelElevationMeters -> Level.</summary>
    public static string OfElevation(string propertyName)
    {
        // BaseLevelElevationMeters gives BaseLevel, then Base, which matches OfReference on
        // BaseLevelName. The bare LevelElevationMeters and LevelName both give an empty role, so
        // they still pair.
        string role = propertyName.EndsWith(ElevationSuffix, StringComparison.Ordinal)
            ? propertyName[..^ElevationSuffix.Length]
            : propertyName;

        return role.EndsWith("Level", StringComparison.Ordinal) ? role[..^"Level".Length] : role;
    }
}
