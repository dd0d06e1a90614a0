using System.Text.RegularExpressions;

namespace RevitAddin.Core;

/// <summary>
/// The derivative type's name — one naming law, three readers.
///
/// An answer MINTS a type for a size its family has no type of. The name carries
/// the size it was minted at, so the builder, the name minter and the incumbent
/// chooser must form the same name for the same family: every disagreement among
/// them makes a request pass mint the same type again.
///
/// The name is BUILT. A size-only derivative is named "Type (size)". A mint that
/// carries BOTH size drivers is named "Type (size1 x size2)": the first size is
/// the width driver, the next is the height, and a third size may follow them.
///
/// A MECHANISM and an I-section override ride after the size.
///</summary>
public static partial class SymbolTypeMint
{
    /// <summary>
    /// Names a type for the loaded symbol. The size payload carries the width, the
    /// height or both, in inches or millimetres, and a third size where both drivers
    /// and a third dimension are given. A non-default OPERATION and an explicit
    /// I-SECTION override ride after the size. Pass no size and the base name comes
    /// back with no size suffix.
    ///
    /// A width-only request names its type at the width, and a height-only request
    /// at the height; a request naming BOTH drivers names ONE type at both, so a
    /// name says the whole size of the slot the model then builds.
    /// </summary>
    public static string MintTypeName(string baseTypeName, double widthMeters, double heightMeters, string operation = "",
        ISectionDimensions? iSection = null, bool inches = false, double thirdMeters = 0.0)
    {
        // A width or height of zero or less counts as not given. With neither given the payload is
        // empty, and the operation and I-section below are then skipped too, leaving the base name
        // unsuffixed.
        var size = SizePayload(widthMeters > 0 ? widthMeters : null, heightMeters > 0 ? heightMeters : null, inches);
        // A third size is written only when width, height and third are all positive. A width-only
        // or height-only mint never carries one.
        if (widthMeters > 0 && heightMeters > 0 && thirdMeters > 0)
        {
            // The millimetre payload ends in a single "mm", so it is cut off, the third size is
            // joined with "x", and the unit is put back once at the end. That is the shape the
            // suffix pattern reads.
            size = inches
                ? $"{size} x {MintedTypeName.Inches(thirdMeters)}"
                : $"{size[..^2]}x{MintedTypeName.Millimeters(thirdMeters)}mm";
        }
        // The operation rides only on a sized name. Any word NamesAMechanism accepts must also be
        // in the operation list of both patterns below, or a minted name stops being recognised
        // and the type is minted again.
        if (size.Length > 0 && DoorPanelOperations.NamesAMechanism(operation))
        {
            size = $"{size}, {operation}";
        }
        if (size.Length > 0 && iSection is not null)
        {
            size = $"{size}, {iSection.MintSuffixIn(inches)}";
        }
        return MintedTypeName.WithSuffix(baseTypeName, MintedSuffix(), size);
    }

    /// <summary>
    /// A height-only payload starts with "x" so a reader can tell it from a width-only one. Inch
    /// sizes are joined by " x ", and millimetre sizes by a bare "x" with one trailing "mm".
    /// </summary>
    private static string SizePayload(double? width, double? height, bool inches) => (width, height, inches) switch
    {
        ({ } w, { } h, true) => $"{MintedTypeName.Inches(w)} x {MintedTypeName.Inches(h)}",
        ({ } w, null, true) => MintedTypeName.Inches(w),
        (null, { } h, true) => $"x {MintedTypeName.Inches(h)}",
        ({ } w, { } h, false) => $"{MintedTypeName.Millimeters(w)}x{MintedTypeName.Millimeters(h)}mm",
        ({ } w, null, false) => $"{MintedTypeName.Millimeters(w)}mm",
        (null, { } h, false) => $"x{MintedTypeName.Millimeters(h)}mm",
        _ => string.Empty,
    };

    /// <summary>
    /// The second size a mint encodes — the height when an answer asks for it, else
    /// the depth. A request naming neither hands back the height as given.
    /// </summary>
    public static double SecondSuffixMeters(double requestedHeightMeters, double? requestedDepthMeters) =>
        !(requestedHeightMeters > 0) && requestedDepthMeters is { } depth ? depth : requestedHeightMeters;

    /// <summary>
    /// The third size a mint encodes — the depth, but ONLY where a height is named
    /// as well and the depth is positive; otherwise zero, and the suffix names a
    /// width and a height alone.
    /// </summary>
    public static double ThirdSuffixMeters(double requestedHeightMeters, double? requestedDepthMeters) =>
        requestedHeightMeters > 0 && requestedDepthMeters is { } depth && depth > 0 ? depth : 0.0;

    /// <summary>
    /// A null or empty name is never minted. The match is case-insensitive and anchored to the end
    /// of the name.
    /// </summary>
    public static bool IsMintedName(string typeName) =>
        !string.IsNullOrEmpty(typeName) && MintedSuffix().IsMatch(typeName);

    /// <summary>
    /// The derivative's very name — the name a write gives the type it loads.
    /// Exposed so a caller choosing a symbol can recognise a derivative that an
    /// EARLIER pass minted for THIS size and hand it back. Declining to would mint
    /// THE SAME NAME AGAIN, and a name can be given to one type only.
    ///
    /// A PANEL operation riding after the size (", folding") names the derivative an
    /// operation mint wrote — swinging writes none.
    /// </summary>
    public static string MintedDerivativeName(string baseTypeName, double widthMeters, double heightMeters,
        string operation = "", ISectionDimensions? iSection = null, bool inches = false, double thirdMeters = 0.0)
    {
        // Compared in its RevitName form, so the name matched is the one a write gives the type,
        // not the raw minted string.
        return RevitName.FromDsl(MintTypeName(baseTypeName, widthMeters, heightMeters, operation, iSection, inches, thirdMeters)).Value;
    }

    /// <summary>Whether the type name is this derivative's name in either spelling — inches or millimetres.</summary>
    public static bool IsEitherSpelling(string? typeName, string baseTypeName, double widthMeters, double heightMeters, string operation = "", ISectionDimensions? iSection = null, double thirdMeters = 0.0)
        => typeName is not null
            && (typeName == MintedDerivativeName(baseTypeName, widthMeters, heightMeters, operation, iSection, inches: true, thirdMeters)
                || typeName == MintedDerivativeName(baseTypeName, widthMeters, heightMeters, operation, iSection, inches: false, thirdMeters));

    /// <summary>
    /// Whether a type is the derivative that minting THIS base at this size
    /// produced: minted by the add-in, family-equal, and naming the same size in
    /// either spelling.
    ///</summary>
    public static bool IsMintedDerivativeOf(IFamilyIdentity candidate, bool candidateMintedByFennoRa, IFamilyIdentity mintBase, double requestedWidthMeters, double requestedHeightMeters, string requestedOperation = "", ISectionDimensions? requestedISection = null, double requestedThirdMeters = 0.0)
    {
        // Both identities are required. A null one throws rather than reading as "not a
        // derivative".
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(mintBase);

        // Minted-by-the-add-in comes first, so a user's own type whose name happens to spell the
        // same size is never claimed as a derivative.
        return candidateMintedByFennoRa
            && candidate.FamilyName == mintBase.FamilyName
            && IsEitherSpelling(candidate.Name, mintBase.Name, requestedWidthMeters, requestedHeightMeters, requestedOperation, requestedISection, requestedThirdMeters);
    }

    /// <summary>
    /// The live-symbol spelling of the overload above — minted-by-Lanlafen AI
    /// is the symbol's own attribute.
    /// </summary>
    public static bool IsMintedDerivativeOf(OpeningSymbolInfo candidate, IFamilyIdentity mintBase, double requestedWidthMeters, double requestedHeightMeters, string requestedOperation = "", ISectionDimensions? requestedISection = null)
    {
        ArgumentNullException.ThrowIfNull(candidate);

        // No third size is passed, so this overload matches only derivatives whose suffix names no
        // depth.
        return IsMintedDerivativeOf(candidate, candidate.MintedByFennoRa, mintBase, requestedWidthMeters, requestedHeightMeters, requestedOperation, requestedISection);
    }

    /// <summary>The type name with its minted size suffix stripped.</summary>
    public static string BaseTypeName(string typeName) => MintedTypeName.Strip(typeName, MintedSuffix());

    /// <summary>A live type's name as the AUTHORED design names it — a Lanlafen AI derivative sheds its size suffix. Every surface that compares a live type to an authored name derives it here.</summary>
    public static string AuthoredTypeName(string typeName, bool mintedByFennoRa) => mintedByFennoRa ? BaseTypeName(typeName) : typeName ?? string.Empty;

    /// <summary>
    /// Which drivers a type's name ENCODES — whether its minted suffix carries a
    /// width and a height. A name without a minted suffix encodes neither.
    /// </summary>
    public static MintedDimensions EncodedDimensions(string typeName)
    {
        // A null name is read as empty and encodes neither driver.
        var match = EncodedSuffix().Match(typeName ?? string.Empty);
        return match.Success
            ? new MintedDimensions(match.Groups["w"].Success, match.Groups["h"].Success)
            : new MintedDimensions(false, false);
    }

    /// <summary>Whether the name encodes the mint's I-SECTION overrides.</summary>
    public static bool HasISection(string typeName) => EncodedSuffix().Match(typeName ?? string.Empty).Groups["i"].Success;

    /// <summary>
    /// The leading whitespace belongs to the match so that stripping the suffix also removes the
    /// space before the parenthesis. EncodedSuffix has no such prefix because it is only read,
    /// never stripped.
    /// </summary>
    [GeneratedRegex(@"\s*\((?:(?:\d+(?:\.\d+)?(?:x\d+(?:\.\d+)?(?:x\d+(?:\.\d+)?)?)?|x\d+(?:\.\d+)?)mm|(?:(?:\d+(?: \d+/\d+)?|\d+/\d+)""(?: x (?:\d+(?: \d+/\d+)?|\d+/\d+)""(?: x (?:\d+(?: \d+/\d+)?|\d+/\d+)"")?)?|x (?:\d+(?: \d+/\d+)?|\d+/\d+)""))(?:,\s*(?:swinging|double_acting|sliding|folding|revolving|rollingup|fixedpanel))?(?:,\s*I tw(?:(?:\d+(?: \d+/\d+)?|\d+/\d+)""|\d+(?:\.\d+)?) tf(?:(?:\d+(?: \d+/\d+)?|\d+/\d+)""|\d+(?:\.\d+)?) r(?:(?:\d+(?: \d+/\d+)?|\d+/\d+)""|\d+(?:\.\d+)?))?\)$", RegexOptions.IgnoreCase)]
    private static partial Regex MintedSuffix();

    // Reads every suffix the writer produces: a millimetre size, an inch size, or a
    // height-only name, then an optional operation and an optional I-section. The
    // named groups say which drivers the name encodes and whether it carries an
    // I-section.
    [GeneratedRegex(@"\((?:(?<w>\d+(?:\.\d+)?)?(?:x(?<h>\d+(?:\.\d+)?)(?:x\d+(?:\.\d+)?)?)?mm|(?<w>(?:\d+(?: \d+/\d+)?|\d+/\d+)"")(?: x (?<h>(?:\d+(?: \d+/\d+)?|\d+/\d+)"")(?: x (?:\d+(?: \d+/\d+)?|\d+/\d+)"")?)?|x (?<h>(?:\d+(?: \d+/\d+)?|\d+/\d+)""))(?:,\s*(?:swinging|double_acting|sliding|folding|revolving|rollingup|fixedpanel))?(?:,\s*(?<i>I tw(?:(?:\d+(?: \d+/\d+)?|\d+/\d+)""|\d+(?:\.\d+)?) tf(?:(?:\d+(?: \d+/\d+)?|\d+/\d+)""|\d+(?:\.\d+)?) r(?:(?:\d+(?: \d+/\d+)?|\d+/\d+)""|\d+(?:\.\d+)?)))?\)$", RegexOptions.IgnoreCase)]
    private static partial Regex EncodedSuffix();
}
