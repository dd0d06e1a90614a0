namespace RevitAddin.Core;

/// <summary>
/// Symbol matching and the missing-family intent. Name-insensitive, type-keeping
/// fallbacks deliberately DO NOT live here: when the authored family is missing, the
/// placed type is not one the design asked for, and the loss is reported
/// (<see cref="MissingFamilyIntent"/>).
/// </summary>
public static class StructuralSymbolResolution
{
    /// <summary>
    /// The loaded symbol the authored identity names: an exact Family.Name and
    /// Type.Name pair. Two families can own a type with the identical name; picking
    /// by type name alone could place the wrong one, so string-driven creation
    /// goes through here instead.
    /// </summary>
    public static FamilySymbolInfo? Resolve(
        string? authoredFamily,
        string? authoredType,
        IReadOnlyList<FamilySymbolInfo> available)
        => FamilyIdentitySelection.MatchExact(authoredFamily, authoredType, available);

    /// <summary>
    /// The "what the element became instead" intent when the authored
    /// <c>family_type</c> could not be placed and a different type was used instead —
    /// a type the design never asked for. It is reported with "high" confidence.
    /// </summary>
    public static InapplicableIntent MissingFamilyIntent(
        string sourceName,
        RevitName family,
        RevitName typeName,
        string placed)
        => new(
            Element: sourceName,
            Field: "family_type",
            Requested: family.IsEmpty ? typeName.Value : $"{family.Value} : {typeName.Value}",
            Actual: placed,
            Reason: MissingFamilyReason(family.Value, typeName.Value),
            Severity: "high");

    /// <summary>
    /// Names the exact case — family with type not available, family without a type
    /// name, or family-less type unknown or ambiguous — and the user lever for each.
    /// </summary>
    public static string MissingFamilyReason(string? authoredFamily, string? authoredType)
    {
        // Null, empty and whitespace-only names all count as absent.
        var hasFamily = !string.IsNullOrWhiteSpace(authoredFamily);
        var hasType = !string.IsNullOrWhiteSpace(authoredType);
        // There are three cases. With a family and a type, the pair is missing or in another
        // category. With a family but no type, the code never guesses a type. With no family, a
        // bare type name is either unloaded or owned by more than one family. The DSL and IFC keep
        // the element in every case.
        return hasFamily
            ? (hasType
                ? $"the authored structural family '{authoredFamily} : {authoredType}' is not available "
                  + "in the document — either not loaded at all, or loaded under a different Revit category "
                  + "than this element's; Insert → Load Family the exact family (in the matching category) "
                  + "so Revit places the family the design chose, rather than substituting a different one. "
                  + "The DSL and IFC still carry the element, so nothing is lost."
                : $"the authored structural family '{authoredFamily}' names no type_name, and a family "
                  + "has many types — Lanlafen AI never guesses one; author family_type.type_name with the "
                  + "exact type the design intends. The DSL and IFC still carry the element, so nothing is lost.")
            : "the authored structural type '" + authoredType
              + "' is not loaded, or is ambiguous — more than one loaded family owns a type with that "
              + "name; author family_type.family to disambiguate (and Insert → Load Family the intended "
              + "family if it is missing). The DSL and IFC still carry the element, so nothing is lost.";
    }
}
