/*
 * Decides which landing type a monolithic stair should use for a requested landing thickness, and
 * builds the prefixed names given to new landing types. Choose keeps the current type when no
 * thickness is requested or the current thickness is within tolerance, and flags assembled stairs.
 * Otherwise it picks a base type, reuses an existing type whose name matches a candidate, or asks
 * to copy the base under a new name.
 */
namespace RevitAddin.Core;

public static class StairLandingTypeMint
{
    public const string NamePrefix = "Lanlafen AI Landing ";

    public static string Name(double thicknessMeters, string baseTypeName, bool inches)
    {
        ArgumentNullException.ThrowIfNull(baseTypeName);
        string depth = inches ? MintedTypeName.Inches(thicknessMeters) : MintedTypeName.Millimeters(thicknessMeters) + "mm";
        return NamePrefix + depth + " " + MintedTypeName.BaseSignature(baseTypeName);
    }

    /// <summary>
    /// Both unit spellings are tried, so a type minted earlier in the other unit is still found;
    /// Distinct drops the second name when both spellings are the same.
    /// </summary>
    public static IReadOnlyList<string> Candidates(double thicknessMeters, string baseTypeName, bool inches) =>
        new[] { Name(thicknessMeters, baseTypeName, inches), Name(thicknessMeters, baseTypeName, !inches) }
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// The comparison ignores case, like the name lookup in Choose.
    /// </summary>
    public static bool IsMintedName(string? typeName) =>
        typeName is not null && typeName.StartsWith(NamePrefix, StringComparison.OrdinalIgnoreCase);

    public static LandingTypeChoice Choose(
        double? requestedMeters,
        bool assembledStair,
        LandingTypeRecord current,
        IReadOnlyList<LandingTypeRecord> landingTypes,
        bool inches)
    {
        ArgumentNullException.ThrowIfNull(landingTypes);

        if (requestedMeters is not { } requested)
            return new LandingTypeChoice(LandingTypeAction.Keep, 0, "", 0);

        if (assembledStair)
            return new LandingTypeChoice(LandingTypeAction.AssembledStair, 0, "", 0);

        if (Math.Abs(current.ThicknessMeters - requested) <= RevitLengthUnits.NoOpToleranceMeters)
            return new LandingTypeChoice(LandingTypeAction.Keep, 0, "", 0);

        // Minted types are excluded, so the base is never an earlier copy; taking the lowest Id
        // makes the pick independent of list order.
        if (landingTypes
            .Where(type => type.Monolithic && !IsMintedName(type.Name))
            .OrderBy(type => type.Id)
            .Cast<LandingTypeRecord?>()
            .FirstOrDefault() is not { } baseType)
            return new LandingTypeChoice(LandingTypeAction.NoMonolithicType, 0, "", 0);

        var candidates = Candidates(requested, baseType.Name, inches);
        if (candidates.Select(name => landingTypes.Where(type => string.Equals(type.Name, name, StringComparison.OrdinalIgnoreCase)).Cast<LandingTypeRecord?>().FirstOrDefault())
                .FirstOrDefault(type => type.HasValue) is { } existing)
            return new LandingTypeChoice(LandingTypeAction.Use, existing.Id, existing.Name, existing.ThicknessMeters);

        // candidates[0] is the name written in the requested unit.
        return new LandingTypeChoice(LandingTypeAction.Copy, baseType.Id, candidates[0], requested);
    }
}
