namespace RevitAddin.Core;

/// <summary>
/// Recognition of which foundation commands are piles / pile caps, from the stated
/// instance value, falling back to the type's when the instance states none.
/// </summary>
public static class FoundationKinds
{
    public const string IfcPileClass = "IfcPile";
    public const string PileCapPredefinedType = "PILE_CAP";
    /// <summary>
    /// This is stamped on a plain pad whose type says PILE_CAP. Because the instance value
    /// overrides the type, the pad then resolves to "pad" rather than "pile_cap".
    /// </summary>
    public const string NotDefinedPredefinedType = "NOTDEFINED";

    /// <summary>
    /// The instance value wins unless it is null or whitespace. It is trimmed and case-insensitive,
    /// so " ifcpile " counts, but instance "IfcFooting" over type "IfcPile" does not.
    /// </summary>
    public static bool IsPile(string? instanceIfcExportAs, string? typeIfcExportAs) =>
        string.Equals(
            (string.IsNullOrWhiteSpace(instanceIfcExportAs) ? typeIfcExportAs : instanceIfcExportAs)?.Trim(),
            IfcPileClass,
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// "pile_cap" when the resolved <c>PredefinedType</c> (instance, else type) is
    /// <c>PILE_CAP</c>, compared case-insensitively; anything else is a plain "pad".
    /// </summary>
    public static string PointFootingKindOf(string? instancePredefinedType, string? typePredefinedType) =>
        string.Equals(
            (string.IsNullOrWhiteSpace(instancePredefinedType) ? typePredefinedType : instancePredefinedType)?.Trim(),
            PileCapPredefinedType,
            StringComparison.OrdinalIgnoreCase)
            ? "pile_cap"
            : "pad";

    /// <summary>
    /// The predefined type to stamp on a newly created point footing: <c>PILE_CAP</c> for
    /// a pile cap, <c>NOTDEFINED</c> for a plain pad whose type is a pile cap, and
    /// <c>null</c> ("leave it as the type authored it") otherwise.
    /// </summary>
    public static string? PointFootingPredefinedType(string footingKind, string typePredefinedType) =>
        footingKind == "pile_cap"
            ? PileCapPredefinedType
            : PointFootingKindOf(null, typePredefinedType) == "pile_cap"
                ? NotDefinedPredefinedType
                : null;
}
