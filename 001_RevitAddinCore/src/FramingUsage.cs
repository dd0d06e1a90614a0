using RevitAddin.Core.Wire;

namespace RevitAddin.Core;

/// <summary>
/// A structural framing's Structural Usage: its tokens, the roles that take each, and the findings it
/// draws when Revit holds the element otherwise than the design states.
/// </summary>
public static class FramingUsage
{
    /// <summary>The key an intent or element carries the Structural Usage under.</summary>
    public const string Field = "structural_usage";

    /// <summary>The key a framing element's Structural Type is reported under.</summary>
    public const string KindField = "structural_type";

    /// <summary>
    /// Whether the usage is one the role takes: a beam's Girder, Joist, Purlin, or Horizontal Bracing,
    /// a brace's Vertical or Kicker Bracing, and Other for either.
    /// </summary>
    public static bool BelongsTo(FramingRole role, StructuralFramingUsage usage) => role switch
    {
        FramingRole.Beam => usage is StructuralFramingUsage.Girder
            or StructuralFramingUsage.Joist or StructuralFramingUsage.Purlin
            or StructuralFramingUsage.HorizontalBracing or StructuralFramingUsage.Other,
        FramingRole.Brace => usage is StructuralFramingUsage.VerticalBracing
            or StructuralFramingUsage.KickerBracing or StructuralFramingUsage.Other,
        _ => false,
    };

    /// <summary>
    /// These tokens are the values carried under Field. An enum value outside the named members,
    /// such as a cast integer, throws rather than yielding a token.
    /// </summary>
    public static string Token(StructuralFramingUsage usage) => usage switch
    {
        StructuralFramingUsage.Girder => "girder",
        StructuralFramingUsage.Joist => "joist",
        StructuralFramingUsage.Purlin => "purlin",
        StructuralFramingUsage.HorizontalBracing => "horizontal_bracing",
        StructuralFramingUsage.VerticalBracing => "vertical_bracing",
        StructuralFramingUsage.KickerBracing => "kicker_bracing",
        StructuralFramingUsage.Other => "other",
        _ => throw new ArgumentOutOfRangeException(nameof(usage), usage, "name the usage's token"),
    };

    /// <summary>The usage a beam or a member declares, if its command carries one.</summary>
    public static StructuralFramingUsage? Of(IElementCommand? command) => command switch
    {
        CreateBeamCommand beam => beam.StructuralUsage,
        CreateMemberCommand member => member.StructuralUsage,
        _ => null,
    };

    /// <summary>The design element a beam or a member is, by the command kind the recipe stated.</summary>
    public static FramingRole? RoleOf(string? designKind) => designKind switch
    {
        "beam" => FramingRole.Beam,
        "member" => FramingRole.Brace,
        _ => null,
    };

    /// <summary>
    /// The usage Revit holds on the element, as a changed field: only when the element landed as the
    /// role the design states and the usage is one that role takes. <paramref name="observesRevitsValue"/>
    /// is true exactly when no read for this element failed; without it, the field is reported only when
    /// the last written command declared a usage.
    /// Testable off a transaction, before any element exists.
    /// </summary>
    public static ChangedField? ReverseField(
        string key,
        StructuralFramingUsage? live,
        FramingRole? liveRole,
        FramingRole? designRole,
        IElementCommand? lastWritten,
        bool observesRevitsValue)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        // No field in any of these cases: no live usage, no design role, the element landed as a
        // different role than designed, or the usage is not one its role takes, such as Vertical
        // Bracing on a beam.
        if (live is not { } usage || designRole is not { } role || liveRole != role
            || !FramingUsage.BelongsTo(role, usage))
        {
            return null;
        }

        // With a failed read and no usage declared by the last written command, nothing backs the
        // live value, so no change is reported.
        if (Of(lastWritten) is null && !observesRevitsValue)
        {
            return null;
        }

        // The reported value is the lowercase token, such as "horizontal_bracing", not the enum
        // member name.
        return new ChangedField(key, FramingUsage.Field, FramingUsage.Token(usage), 0);
    }

    /// <param name="sourceName">The design file, as the intent source names it.</param>
    /// <param name="designRole">The role the element was designed as, for naming the elements.</param>
    /// <param name="liveRole">The role Revit places the element as.</param>
    public static InapplicableIntent? KindChangedFinding(
        string sourceName,
        FramingRole designRole,
        FramingRole? liveRole)
    {
        // An element that landed as the role the design named, or whose role is unknown, needs no
        // line; a mismatch draws one.
        if (liveRole is not { } live || live == designRole)
        {
            return null;
        }

        // Every role other than Beam is worded as a brace.
        static string Noun(FramingRole role) => role == FramingRole.Beam ? "beam" : "brace";

        // The design's class comes first. The other is the class matching how Revit now holds the
        // element, offered in the message as the alternative model.
        var (designClass, revitClass) = designRole == FramingRole.Beam
            ? ("BeamInstance", "MemberInstance")
            : ("MemberInstance", "BeamInstance");

        // Reported under KindField with the two nouns as values. A beam Revit holds as a brace
        // gives "beam" and "brace". It is ranked "medium", where a failed write is "high".
        return new InapplicableIntent(
            sourceName,
            FramingUsage.KindField,
            Noun(designRole),
            Noun(live),
            $"Revit holds this {Noun(designRole)} as a {Noun(live)}: its Structural Usage was set to one of a {Noun(live)}'s, " +
            $"which changes its Structural Type. The design keeps it a {designClass}, which takes no such usage; set a " +
            $"{Noun(designRole)} usage back in Revit, or model the element as a {revitClass}",
            "medium");
    }

    /// <summary>
    /// The line for a usage Revit did not store on its framing element; the element keeps the
    /// Structural Type it was placed as.
    /// </summary>
    public static InapplicableIntent WriteFailedFinding(string sourceName, StructuralFramingUsage usage) =>
        new(
            sourceName,
            FramingUsage.Field,
            FramingUsage.Token(usage),
            "(not written)",
            "Revit did not store this Structural Usage (INSTANCE_STRUCT_USAGE_PARAM) on the framing element; its Structural Type was left as placed",
            "high");
}
