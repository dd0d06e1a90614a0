using System.Text.RegularExpressions;

namespace RevitAddin.Core;

public static partial class StructuralFamilyFit {
    /// <summary>True when minting a sized family was unavailable and the
    /// chosen material is concrete.</summary>
    public static bool TakesOwnFamily(
        SymbolSizeSubstitution? substitution,
        FramingMaterial? choice) =>
        substitution is { Cause: SymbolSizeSubstitutionCause.MintUnavailable }
        && choice?.Class == StructuralMaterialClass.Concrete;

    /// <summary>Drops a smallest-greater-family substitution that recorded
    /// no placed dimension at all; every other substitution passes through
    /// unchanged.</summary>
    public static SymbolSizeSubstitution? PadSizeRow(
        SymbolSizeSubstitution? substitution) =>
        substitution is
        {
            // Dropped only when all three placed dimensions are null. One recorded dimension keeps
            // the row.
            Cause: SymbolSizeSubstitutionCause.SmallestGreaterFamily,
            PlacedWidthMeters: null,
            PlacedHeightMeters: null,
            PlacedDepthMeters: null,
        }
            ? null
            : substitution;

    /// <summary>The stated material when it names a class; otherwise a
    /// material named after the DSL type name when that name implies a
    /// class, else the stated material.</summary>
    public static FramingMaterial? ChoiceMaterial(
        FramingMaterial? stated,
        string dslTypeName) =>
        stated?.Class is not null
        || ClassNamedBy(dslTypeName) is not { } named
            ? stated
            : new(dslTypeName.Trim(), named);

    /// <summary>
    /// Matches whole words only after splitting on runs of non-alphanumerics. "RC-300x600" yields
    /// "rc" and Concrete; "Concrete2" stays one word and does not match. Null or blank gives null.
    /// </summary>
    public static StructuralMaterialClass? ClassNamedBy(string? dslTypeName) =>
        !string.IsNullOrWhiteSpace(dslTypeName)
        && Words().Split(dslTypeName.ToLowerInvariant()).Any(word =>
            word is "rc" or "rcc" or "concrete" or "precast")
            ? StructuralMaterialClass.Concrete
            : null;

    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex Words();
}
