using System.Text.RegularExpressions;

namespace RevitAddin.Core;

/// <summary>Pure decisions about which wall type serves a command, and how a missing one is named.</summary>
public static partial class WallTypeResolution
{
    /// <summary>
    /// Two thicknesses name the same type when they differ by at most half a millimetre: this is
    /// what keeps a requested <c>199.9997mm</c>
    /// from minting a duplicate of a <c>200mm</c> type. It is a tolerance on a chosen width— never a
    /// criterion for matching a *measured* width.
    /// </summary>
    private const double WidthToleranceMeters = 0.0005;

    /// <summary>
    /// Spliced into SuffixGroup as an alternation and matched case-insensitively there. A function
    /// missing from this list is never read as part of a minted suffix.
    /// </summary>
    private const string FunctionKeyword =
        "interior|exterior|foundation|retaining|soffit|core_shaft";

    /// <summary>
    /// "L", one or more digits, a hyphen, then exactly eight hex digits, such as "L3-0a1b2c3d".
    /// </summary>
    private const string LayerSig = @"L\d+-[0-9a-fA-F]{8}";

    /// <summary>Whether two thicknesses name the same type under the round-trip tolerance.</summary>
    public static bool WidthsMatch(double aMeters, double bMeters) =>
        Math.Abs(aMeters - bMeters) <= WidthToleranceMeters;

    /// <summary>
    /// True when <paramref name="target"/> is what the last forward pass of <paramref name="lastWritten"/>
    /// wrote in every respect except its source reference. A Person-re-selection — the same geometry
    /// and attributes, re-designated as a different object — writes another wall of the same type and
    /// must not retype. Any other command changes one of the compared fields.
    /// <para>
    /// <b>Same design, new source reference</b> is the other case: <see cref="SourceChangeAllowsRetype"/>
    /// for a wall written by <i>this</i> assembly (the next design of the same wall), and
    /// <see cref="CompoundStructurePlan.SameDesign"/> for one written by an older assembly.
    /// </para>
    /// </summary>
    public static bool KeepsItsSourceAssembly(CreateWallCommand target, IElementCommand? lastWritten)
    {
        // A null lastWritten, or one that is not a wall command, returns false rather than
        // throwing.
        ArgumentNullException.ThrowIfNull(target);
        // The equality alone is true when both sources are null. The null check that follows rules
        // that out, so a target without a source reference never keeps its assembly.
        return lastWritten is CreateWallCommand written
            && written.AssemblySource == target.AssemblySource
            && target.AssemblySource is not null
            && SameTypeInputs(written, target);
    }

    /// <summary>
    /// True when <paramref name="target"/> may take over the wall last written by a different source
    /// assembly because <i>the design itself differs</i> — different type, kind, thickness, function,
    /// layers or stated core from what that write recorded. The Person keeps the geometry (matched by
    /// IntentContext, R10), so the next forward pass is meant to retype its type to the new design.
    /// <para>False for a <i>different wall designated at the same element</i>: same type-forming
    /// inputs under another source assembly. Such a write must mint-or-match on its own; changing the
    /// identity alone would retype this wall and strand the one just written on this element.</para>
    /// <para>
    /// The comparison is on the fields <see cref="WallTypeMatch"/>'s assemblage is derived from— the
    /// same ones <see cref="KeepsItsSourceAssembly"/> compares, plus <c>WallKindName</c>: a kind change
    /// is a new assemblage even under an identical model line, and the type an existing label already
    /// names must not survive it.
    /// </para>
    /// </summary>
    public static bool SourceChangeAllowsRetype(CreateWallCommand target, IElementCommand? lastWritten) =>
        lastWritten is not CreateWallCommand written
        || written.AssemblySource == target.AssemblySource
        || !SameTypeInputs(written, target);

    /// <summary>
    /// Only the thickness gets a tolerance; type name, kind, function, layers and stated core must
    /// compare equal with ==.
    /// </summary>
    private static bool SameTypeInputs(CreateWallCommand written, CreateWallCommand target) =>
        written.TypeName == target.TypeName
        && written.WallKindName == target.WallKindName
        && WidthsMatch(written.ThicknessMeters, target.ThicknessMeters)
        && written.Function == target.Function
        && written.Layers == target.Layers
        && written.StatedCore == target.StatedCore;

    /// <summary>
    /// Whether a terminal operation should be applied. The one condition change decisions must share:
    /// a name-to-name comparison is the actual question when both names are known, but a caller that
    /// cannot resolve the target name (an unreadable source for a blueprint member, a level that does
    /// not resolve) supplies <paramref name="targetTypeResolvable"/>=false, and no live label may then
    /// mask those findings by proving anything about a name it could not evaluate.
    /// </summary>
    public static bool NeedsRetype(bool currentSatisfiesAttributes, string currentTypeName,
        string targetTypeName, bool targetTypeResolvable) =>
        !currentSatisfiesAttributes
        || (!string.IsNullOrEmpty(targetTypeName)
            && targetTypeResolvable
            && !string.Equals(currentTypeName, targetTypeName, StringComparison.Ordinal));

    // The minted suffix is a wall's designed identity (width + function + layer signature), which
    // makes the suffix on an existing type's name an exact discriminator. A width in either unit
    // (MintedNames), optionally followed by a function, or a function alone counts as minted; any of
    // them may end with ", L<n>-<hex>" when the layer signature joins. A hand-typed decoration that
    // does not fit this form does not match.

    /// <summary>
    /// Builds a type name, in millimetres or feet and inches: <c>…(8 1/4", foundation, L1-0a1b2c3d)</c>. Two
    /// writes computing the same identity in different units would mint twins of one logical type,
    /// so per deployment the unit is one <paramref name="inches"/> flag, not a toggle.
    /// </summary>
    public static string MintTypeName(string baseTypeName, double widthMeters, string function,
        string layerSignature, bool inches = false)
    {
        // Only the millimetre spelling gets its unit appended here. The suffix pattern accepts a
        // width ending either in "mm" or in an inch mark.
        string width = inches ? MintedTypeName.Inches(widthMeters) : MintedTypeName.Millimeters(widthMeters) + "mm";
        // Width 0 is the valid kind=stacked dimension-not-applicable marker: the marker keeps its
        // own identity — a function suffix at most, no width decoration.
        string width_function = widthMeters <= 0.0 ? function : width + ", " + function;
        // An empty signature leaves no trailing separator. If the width renders as 200mm, then
        // "interior" with "L2-0a1b2c3d" decorates as "200mm, interior, L2-0a1b2c3d".
        string decorated = string.IsNullOrEmpty(layerSignature) ? width_function : width_function + ", " + layerSignature;
        return MintedTypeName.WithSuffix(baseTypeName, MintedSuffix(), decorated);
    }

    /// <summary>The same minted wall in both unit conventions, the arriving design's unit first.</summary>
    /// <remarks>A type name is one fact read in whichever unit the CAD session is displaying, and
    /// exactly one spelling holds the wall's layer rows — the other is a genuine duplicate. The
    /// spelling a wall already earned is never overturned for a unit change, and conversion drift is
    /// in the chain's accepted set (<c>LayeringBackbone.md</c>), so the name the wall evidences is the
    /// first thing to check: only an element whose name matches <b>no</b> spelling is created,
    /// typed for the design's arriving unit.</remarks>
    public static IReadOnlyList<string> MintedNames(string baseTypeName, double widthMeters,
        string function, string layerSignature, bool inches) =>
        new[]
        {
            MintTypeName(baseTypeName, widthMeters, function, layerSignature, inches),
            MintTypeName(baseTypeName, widthMeters, function, layerSignature, !inches),
        }.Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Millimetres with an optional decimal part ("200mm", "199.5mm"), or inches as a whole number,
    /// a whole number plus a fraction, or a fraction alone, closed by a double quote ("8", "8 1/4",
    /// "3/4"). A sign or an exponent does not match.
    /// </summary>
    private const string WidthToken = @"(?:\d+(?:\.\d+)?mm|(?:\d+(?: \d+/\d+)?|\d+/\d+)"")";
    /// <summary>
    /// Anchored at the end of the name with $. It takes either a width with an optional function or
    /// a function alone, then an optional layer signature, all inside one pair of parentheses.
    /// </summary>
    private const string SuffixGroup =
        @"\s*\((?:" + WidthToken + @"(?:,\s*(?:" + FunctionKeyword + @"))?"
        + @"|(?:" + FunctionKeyword + @"))(?:,\s*" + LayerSig + @")?\)$";

    /// <summary>
    /// IgnoreCase lets "200MM" or "Interior" count as minted, the same as the lower-case spellings.
    /// </summary>
    [GeneratedRegex(SuffixGroup, RegexOptions.IgnoreCase)]
    private static partial Regex MintedSuffix();
}
