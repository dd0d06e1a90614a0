using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace RevitAddin.Core;

/// <summary>
/// The faithful-copy ownership mark on a minted type's name. A type opted in with <c>tag_payload</c>
/// carries its size payload after the stripped base name — <c>"… (2x3.5)"</c> — so an edit to the size
/// parameter re-mints OVER the prior size rather than needing an element-to-type link Revit's additive
/// API cannot have.
///
/// One implementation, both sides: the add-in's minting renderer (it appends the payload) and the
/// service's group materializer (it strips it), so byte-for-byte agreement is structural rather than
/// tested. Core stays Revit-free.
///
/// The payload must begin with a digit, and the base name fixes its own trailing metric parenthetical
/// (every parameterized table name; the validator refuses one with a trailing parenthetical, ADR 16),
/// so the suffix is always the LAST parenthetical and stripping is unambiguous.
/// </summary>
public static class MintedTypeName
{
    /// <summary>Decimal places of a millimeter payload — the same precision a size column carries
    /// everywhere else (model identity, the provenance regeneration).</summary>
    public const int MillimeterDisplayDecimals = 3;

    // The build payload's own vocabulary: a millimeter number — never more than three decimals —
    // or an inch token, optional whole inches plus a fraction, closed by an inch mark. The
    // validator checks an owning signature against this same set, so any spelling the renderer can
    // emit must appear here.
    internal const string MillimeterNumber = @"\d+(?:\.\d+)?";
    // The inch fraction's denominator: a length rounds to 1/256 inch and its fraction reduces from there.
    public const int InchFractionDenominator = 256;
    /// <summary>
    /// Whole inches with an optional " n/d", or a bare fraction, then the inch mark. This matches
    /// every spelling Inches can return: 4", 3 1/2" and 1/2".
    /// </summary>
    internal const string InchNumber = @"(?:\d+(?: \d+/\d+)?|\d+/\d+)""";
    internal const string SizeToken = "(?:" + MillimeterNumber + @"mm|" + InchNumber + ")";

    /// <summary>The millimeter figure of a metric length: invariant-culture millimeters to at most
    /// three decimals and no unit (<c>Bolt (16.021)</c>).</summary>
    public static string Millimeters(double meters)
    {
        // The "0.###" format keeps at most three decimals and drops trailing zeros. For example,
        // 0.016021 m gives "16.021", 0.0165 m gives "16.5" and 0.016 m gives "16".
        return (meters * 1000d).ToString("0." + new string('#', MillimeterDisplayDecimals), CultureInfo.InvariantCulture);
    }

    /// <summary>The inch figure of a length: the size rounded to
    /// <see cref="InchFractionDenominator"/>ths of an inch, the fraction reduced,
    /// and closed by an inch mark — <c>4"</c>, <c>3 1/2"</c>, or <c>1/2"</c>.</summary>
    public static string Inches(double meters)
    {
        // Round-trip text through decimal BEFORE the scale so the midpoint
        // rounding sees the shortest decimal that round-trips the metres,
        // never the binary product's rounding error.
        var inches32 = (long)decimal.Round(
            decimal.Parse(meters.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture)
                / 0.0254m * InchFractionDenominator,
            MidpointRounding.ToEven);
        // Worked example: 0.0889 m is 3.5 in, which is 896 256ths. That gives whole = 3 and
        // numerator = 128.
        var whole = inches32 / InchFractionDenominator;
        var numerator = inches32 % InchFractionDenominator;
        // Exact whole inches print with no fraction. For example, 0.1016 m is 1024 256ths, which
        // prints as 4".
        if (numerator == 0)
            return $"{whole}\"";
        // The divisor always divides 256, so the reduced denominator stays a power of two. For
        // 128/256 the divisor is 128, giving 1/2.
        var divisor = (long)BigInteger.GreatestCommonDivisor(new BigInteger(numerator), new BigInteger(InchFractionDenominator));
        var fraction = $"{numerator / divisor}/{InchFractionDenominator / divisor}";
        // Under one inch the whole part is dropped. For example, 0.0127 m is 128/256, which prints
        // as 1/2" and never as 0 1/2".
        return whole == 0 ? fraction + "\"" : $"{whole} {fraction}\"";
    }

    /// <summary>The stripped base name — the ownership anchor (ADR 12): the type's name minus its
    /// minted payload.</summary>
    public static string Strip(string typeName, Regex mintedSuffix)
    {
        ArgumentNullException.ThrowIfNull(mintedSuffix);
        // A null name strips to the empty string. Replace removes every match of the suffix
        // pattern, and TrimEnd drops the space that preceded " (payload)".
        return mintedSuffix.Replace(typeName ?? string.Empty, string.Empty).TrimEnd();
    }

    /// <summary>The faithful name: the base name plus the faithful payload, or the bare base name when
    /// the payload is empty (a sizeless copy — nothing to re-mint).</summary>
    public static string WithSuffix(string baseTypeName, Regex mintedSuffix, string payload)
    {
        var stripped = Strip(baseTypeName, mintedSuffix);
        // Stripping first means a name that already carries a payload has it replaced rather than
        // gaining a second parenthetical.
        return string.IsNullOrEmpty(payload) ? stripped : stripped + " (" + payload + ")";
    }

    /// <summary>FNV-1a, 32-bit, over the invariant-uppercased base-type name, as eight lowercase hex
    /// digits — the digest a token'd type's minted payload leads with, so the re-mint is exact per
    /// type. Both sides call this one function.</summary>
    public static string BaseSignature(string baseTypeName)
    {
        ArgumentNullException.ThrowIfNull(baseTypeName);
        // FNV-1a 32-bit offset basis. The prime below is applied after the xor, which is the 1a
        // order. The multiply relies on unchecked uint wraparound mod 2^32.
        var hash = 2166136261u;
        foreach (var c in baseTypeName)
            hash = (hash ^ char.ToUpperInvariant(c)) * 16777619u;
        // "x8" keeps leading zeros, so the signature is always exactly eight hex digits.
        return hash.ToString("x8", CultureInfo.InvariantCulture);
    }
}
