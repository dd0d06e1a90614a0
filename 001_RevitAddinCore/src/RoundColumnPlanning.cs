namespace RevitAddin.Core;

/// <summary>
/// Chooses how a round framing column is obtained. In order, the options are one of our own families already
/// loaded, a loaded circular type of the drawn diameter, a new type made from a loaded circular type whose
/// diameter can be written, and the installed template.
/// </summary>
public static class RoundColumnPlanning
{
    /// <param name="diameterMeters">The drawn section's diameter.</param>
    /// <param name="inches">True when the request uses the imperial size catalogue.</param>
    /// <returns>The plan, or null when the kind cannot produce a round member or nothing can supply one.</returns>
    public static RoundColumnPlan? Decide(
        FramingMaterial? material, double diameterMeters,
        IReadOnlyList<RoundColumnCandidate> loaded, bool templateInstalled, bool inches = false)
    {
        ArgumentNullException.ThrowIfNull(loaded);
        RoundColumnFamily? own = RoundColumnFamily.For(material, diameterMeters, inches);
        // A null own family ends the decision before any loaded type is considered, so no loaded
        // or mintable type can stand in for it.
        if (own is null) return null;

        // Own family names are reserved: a loaded one of ours is placed as it is.
        RoundColumnCandidate? owned = loaded.FirstOrDefault(candidate =>
            candidate.Facts.CreatedByFennoRa
            && candidate.Facts.Material == own.Class
            && own.FamilyNames.Contains(candidate.Facts.FamilyName));
        if (owned is not null) return new RoundColumnPlan.PlaceExact(owned.Facts);

        // With no material given, loaded circular types of every material class qualify.
        StructuralMaterialClass? requiredClass = material?.Class;
        // Ordinal ordering by family, then type, makes the pick among several qualifying types
        // independent of the order they were loaded in.
        RoundColumnCandidate[] candidateChoices = [.. loaded
            .Where(candidate => !candidate.Facts.CreatedByFennoRa && candidate.IsCircularSection
                && (requiredClass is null || candidate.Facts.Material == requiredClass))
            .OrderBy(candidate => candidate.Facts.FamilyName, StringComparer.Ordinal)
            .ThenBy(candidate => candidate.Facts.TypeName, StringComparer.Ordinal)];

        // The diameter is given as both width and depth on each side. Candidates whose diameter
        // could not be read never match here.
        RoundColumnCandidate? exact = candidateChoices.FirstOrDefault(candidate =>
            candidate.DiameterMeters is double diameter
            && StructuralSectionProof.Matches(diameterMeters, diameterMeters, diameter, diameter));
        if (exact is not null) return new RoundColumnPlan.PlaceExact(exact.Facts);

        // A donor need not have the drawn diameter; the first writable one in the ordering above
        // is used.
        RoundColumnCandidate? donor = candidateChoices.FirstOrDefault(candidate => candidate.DiameterWritable);
        if (donor is not null) return new RoundColumnPlan.MintFrom(donor.Facts);

        // The installed template is only the last resort.
        return templateInstalled ? new RoundColumnPlan.Create(own) : null;
    }
}
